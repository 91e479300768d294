using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What the job board can offer. All of it is authored: which resources are wanted,
    /// how long an offer stays, and what one pays reward-wise. What it costs is read live, never
    /// snapshotted into an offer (see EconomyCatalog.DeliveryReward).
    ///
    /// The single source of truth is Resources/ContractCatalog.asset; edit that, not a copy.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Contract Catalog", fileName = "ContractCatalog")]
    public sealed class ContractCatalog : ScriptableObject
    {
        public const string ResourcePath = "ContractCatalog";

        /// <summary>
        /// Cached for the whole session; reset by ResetStatics so edits to the asset show up on the
        /// next play without a domain reload.
        /// </summary>
        static ContractCatalog _default;

        /// <summary>The asset at Resources/ContractCatalog, cached. An empty one when there is no asset.</summary>
        public static ContractCatalog Default
        {
            get
            {
                if (_default != null)
                    return _default;
                _default = Resources.Load<ContractCatalog>(ResourcePath);
                // The empty instance is cached too, so the warning is logged once and callers
                // never get null.
                if (_default == null)
                {
                    Debug.LogWarning("[contracts] no Resources/ContractCatalog asset: the job board offers nothing");
                    _default = CreateInstance<ContractCatalog>();
                }
                return _default;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _default = null;

        /// <summary>How many offers the board shows.</summary>
        [Tooltip("How many offers the board shows.")]
        [Min(1)] public int BoardSize = 4;

        /// <summary>How many contracts a crew (or a player without one) can hold at once.</summary>
        [Tooltip("How many contracts a crew (or a player without one) can hold at once.")]
        [Min(1)] public int MaxActive = 2;

        /// <summary>How long an offer stays on the board if nobody takes it, in minutes. Taken offers
        /// are replaced straight away.</summary>
        [Tooltip("How long an offer stays on the board if nobody takes it, in minutes. Taken offers are replaced straight away.")]
        [Min(1f)] public float OfferLifetimeMinutes = 30f;

        /// <summary>A delivery pays this many times what the vendor pays for the same resource (they
        /// bought it elsewhere and brought it here). Rewards round to RoundTo credits.</summary>
        [Tooltip("A delivery pays this many times what the vendor pays for the same resource.")]
        [Min(1f)] public float CreditMultiplier = 1.5f;

        /// <summary>Rewards round up to a multiple of this many credits.</summary>
        [Tooltip("Rewards round up to a multiple of this many credits.")]
        [Min(1)] public int RoundTo = 50;

        /// <summary>Chance (0 to 1) that an offer also rewards a blueprint from the pool below.</summary>
        [Tooltip("Chance (0 to 1) that an offer also rewards a blueprint from the pool.")]
        [Range(0f, 1f)] public float BlueprintChance = 0.25f;

        /// <summary>Blueprints a contract can reward.</summary>
        [Tooltip("Blueprints a contract can reward.")]
        public List<ItemDefinition> BlueprintPool = new List<ItemDefinition>();

        /// <summary>The delivery contracts the board draws from.</summary>
        [Tooltip("The delivery contracts the board draws from.")]
        public List<Delivery> Deliveries = new List<Delivery>();

        // ----- scav camps ---------------------------------------------------------------

        /// <summary>Chance (0 to 1) that a new offer is to clear a scav camp rather than a delivery,
        /// while a camp isn't already on the board.</summary>
        [Header("Clear camp (HVR-36)")]
        [Tooltip("Chance (0 to 1) that a new offer is to clear a scav camp rather than a delivery, while a camp isn't already on the board.")]
        [Range(0f, 1f)] public float ClearCampShare = 0.3f;

        /// <summary>What clearing a camp pays, before the split. A camp of more or fewer
        /// scavengers than ClearCampBaseScavengers pays more or less — see
        /// EconomyCatalog.ClearCampReward.</summary>
        [Tooltip("What clearing a camp pays, before the split.")]
        [Min(0)] public long ClearCampReward = 1_500;

        /// <summary>Chance (0 to 1) that a clear-camp offer also rewards a blueprint from the pool above.</summary>
        [Tooltip("Chance (0 to 1) that a clear-camp offer also rewards a blueprint from the pool.")]
        [Range(0f, 1f)] public float ClearCampBlueprintChance = 0.4f;

        /// <summary>A camp of this many scavengers pays ClearCampReward exactly; each
        /// scavenger more or fewer adds or takes away ClearCampRewardPerScavenger.</summary>
        [Tooltip("HVR-58: a camp of this many scavengers pays the reward above; each scavenger more or fewer adds or takes away Reward Per Scavenger.")]
        [Min(1)] public int ClearCampBaseScavengers = 4;

        /// <summary>What each scavenger more (or fewer) than the base adds to (or takes from) a
        /// clear-camp reward. 0: every camp pays the same.</summary>
        [Tooltip("What each scavenger more (or fewer) than the base adds to (or takes from) a clear-camp reward. 0: every camp pays the same.")]
        [Min(0)] public long ClearCampRewardPerScavenger;

        /// <summary>Only camps within this many metres of a landing zone are offered, so a
        /// crew can land and walk or fly there. 0: any distance.</summary>
        [Tooltip("HVR-58: only camps within this many metres of a landing zone are offered, so a crew can land and walk or fly there. 0: any distance.")]
        [Min(0f)] public float ClearCampMaxZoneDistance = 1_500f;

        [Serializable]
        public sealed class Delivery
        {
            /// <summary>The resource to deliver.</summary>
            [Tooltip("The resource to deliver.")]
            public ItemDefinition Resource;

            /// <summary>Fewest full 1 SSU crates' worth asked for.</summary>
            [Tooltip("Fewest full 1 SSU crates' worth asked for.")]
            [Min(1)] public int MinCrates = 1;

            /// <summary>Most full 1 SSU crates' worth asked for.</summary>
            [Tooltip("Most full 1 SSU crates' worth asked for.")]
            [Min(1)] public int MaxCrates = 2;

            /// <summary>How often this resource comes up, relative to the others.</summary>
            [Tooltip("How often this resource comes up, relative to the others.")]
            [Min(0f)] public float Weight = 1f;
        }

        /// <summary>
        /// At least one minute whatever the asset says, and rounded to whole seconds: 0.5 minutes
        /// gives 60, 2.25 minutes gives 135.
        /// </summary>
        public long OfferLifetimeSeconds =>
            (long)Math.Max(60, Math.Round(OfferLifetimeMinutes * 60));
    }
}
