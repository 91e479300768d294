using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula.World;
using Tellatia.Economy;

namespace Tellatia
{
    /// <summary>
    /// A camp's (or a dungeon run's) recorded state and the rules around it. The state is one object on the
    /// camp's chunk: its value holds a bit per fallen spawn slot and, once every slot has fallen, the cleared
    /// bit; its expiry is when the fallen regroup, or, for a cleared camp, when it repopulates. No state, or a
    /// lapsed one, is a camp at full strength.
    /// </summary>
    public static class ScavCampRules
    {
        /// <summary>The value's top bit: every slot fell and the camp stands cleared until the expiry.</summary>
        public const uint ClearedBit = 1u << 31;

        /// <summary>Slots a state can tell apart (a location holds at most 16, LocationBlocks.Resolve).</summary>
        public const int MaxSlots = 31;

        /// <summary>
        /// The low 56 bits: camp ids stay below <see cref="LocationStates.ContainerObjectIdBase"/> and, with the
        /// top byte clear, apart from resource node ids (whose top byte is their layer key, never 0).
        /// </summary>
        const ulong IdMask = (1UL << 56) - 1;

        /// <summary>The object a camp's or a run's state is recorded under on its chunk.</summary>
        public static ulong ObjectIdOf(string locationOrRunId)
            => LootSeed.Hash(14695981039346656037UL, "camp/" + locationOrRunId) & IdMask;

        static bool Live(ObjectState? state, long now) => state != null && state.Value.IsLiveAt(now);

        /// <summary>Whether the state says the camp stands cleared right now.</summary>
        public static bool IsCleared(ObjectState? state, long now)
            => Live(state, now) && (state.Value.Value & ClearedBit) != 0;

        /// <summary>Whether the scavenger of this slot should be standing: no fall recorded for it, or its
        /// fall has regrouped.</summary>
        public static bool IsAlive(ObjectState? state, int slot, long now)
        {
            if (!Live(state, now)) return true;
            if ((state.Value.Value & ClearedBit) != 0) return false;
            return slot < 0 || slot >= MaxSlots || (state.Value.Value & (1u << slot)) == 0;
        }

        /// <summary>How many of <paramref name="total"/> slots stand by the state.</summary>
        public static int AliveCount(ObjectState? state, int total, long now)
        {
            int alive = 0;
            for (int slot = 0; slot < total; slot++) if (IsAlive(state, slot, now)) alive++;
            return alive;
        }

        /// <summary>
        /// The state after the scavenger of <paramref name="slot"/> falls, given the state seen before:
        /// its bit set and the fallen regrouping <paramref name="regroupMs"/> after this fall; when it was
        /// the last one standing, the camp cleared for <paramref name="campMs"/>. Null when there is nothing
        /// to write: the camp is already cleared or this slot already counted.
        /// </summary>
        public static ObjectState? AfterFall(ObjectState? seen, int slot, int total, long now, long regroupMs, long campMs, out bool cleared)
        {
            cleared = false;
            if (slot < 0 || slot >= MaxSlots || slot >= total) return null;
            uint fallen = Live(seen, now) ? seen.Value.Value : 0u;
            if ((fallen & ClearedBit) != 0 || (fallen & (1u << slot)) != 0) return null;
            fallen |= 1u << slot;

            for (int s = 0; s < total && s < MaxSlots; s++)
            {
                if ((fallen & (1u << s)) == 0) return new ObjectState(fallen, now + regroupMs, null);
            }
            cleared = true;
            return new ObjectState(fallen | ClearedBit, now + campMs, null);
        }

        /// <summary>How long after a fall the fallen regroup, never longer than the camp takes to repopulate.</summary>
        public static long RegroupMs(float regroupMinutes, long campMs)
            => Math.Min(campMs, Math.Max(1000L, (long)Math.Round(regroupMinutes * 60000.0)));

        /// <summary>
        /// How long a cleared camp stays cleared: the mesh setting's seconds (<see cref="LocationDirector.RepopulateSecondsSetting"/>)
        /// when it holds a positive number, else the camp's own minutes; at least a second.
        /// </summary>
        public static long RepopulateMs(float minutes, string overrideSeconds = null)
        {
            if (double.TryParse(overrideSeconds, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0)
                return Math.Max(1000L, (long)Math.Round(seconds * 1000.0));
            return Math.Max(1000L, (long)Math.Round(minutes * 60000.0));
        }

        /// <summary>The id one clear is recorded under: the site and the clear's expiry, the same for every
        /// report of the same clear.</summary>
        public static string ClearId(string siteId, long expiresAtMs)
            => siteId + "@" + expiresAtMs.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Who a clear pays: one credit per contract owner among the witnesses (a crew, or a player on their
        /// own), paying the crew's members and every witness of it, the blueprint going to the first
        /// witness's inventory.
        /// </summary>
        public static List<CampCredit> Credits(List<CampWitness> witnesses)
        {
            var owners = new List<ContractOwner>();
            var payees = new List<List<PlayerKey>>();
            var into = new List<ContainerId>();
            if (witnesses != null)
            {
                foreach (CampWitness witness in witnesses)
                {
                    if (witness == null || string.IsNullOrEmpty(witness.Identity)) continue;
                    var player = new PlayerKey(witness.Identity);
                    ContractOwner owner = ContractOwner.For(player, witness.CrewId);
                    int at = owners.IndexOf(owner);
                    if (at < 0)
                    {
                        owners.Add(owner);
                        payees.Add(new List<PlayerKey>());
                        into.Add(EconomyIds.PlayerInventory(player));
                        at = owners.Count - 1;
                    }
                    // A crew's members share it, as a delivery is shared; the witness is always among them.
                    var crew = string.IsNullOrEmpty(witness.CrewId) ? null : witness.CrewMembers;
                    foreach (PlayerKey key in ContractRules.Payees(crew, player))
                        if (!payees[at].Contains(key)) payees[at].Add(key);
                }
            }
            var credits = new List<CampCredit>(owners.Count);
            for (int i = 0; i < owners.Count; i++) credits.Add(new CampCredit(owners[i], payees[i], into[i]));
            return credits;
        }
    }
}
