using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Canonical item ids: the single source for every string id the game uses,
    /// so a typo in one place can't silently orphan another. The string VALUES
    /// are save-data identity - never rename one; add new IDs instead.
    /// </summary>
    public static class ItemIds
    {
        public const string IronOre = "iron_ore";
        public const string CopperOre = "copper_ore";
        public const string PlantFiber = "plant_fiber";
        public const string TitaniumOre = "titanium_ore";
        public const string QuartzCrystal = "quartz_crystal";
        public const string Sulfur = "sulfur";

        public const string CopperWire = "copper_wire";
        public const string AlloyPlate = "alloy_plate";
        public const string PowerCell = "power_cell";
        public const string QuartzGlass = "quartz_glass";
        public const string FiberComposite = "fiber_composite";
        public const string CircuitBoard = "circuit_board";
        public const string ClaimBeacon = "claim_beacon";

        /// <summary>Canonical raw resource ids.</summary>
        public static readonly string[] Resources =
        {
            IronOre, CopperOre, PlantFiber, TitaniumOre, QuartzCrystal, Sulfur
        };

        /// <summary>Refined components.</summary>
        public static readonly string[] Components =
        {
            CopperWire, AlloyPlate, PowerCell, QuartzGlass, FiberComposite, CircuitBoard
        };
    }

    /// <summary>
    /// All item definitions, indexed by Id. Definitions without an id, or with
    /// an id already taken, are skipped with a warning.
    /// </summary>
    public sealed class ItemCatalog : IItemSizes
    {
        public const string ResourcesFolder = "Items";

        /// <summary>
        /// The game's catalog, lazily built from Resources/Items on first use.
        /// Reset at every new domain load.
        /// </summary>
        static ItemCatalog _default;
        /// <summary>
        /// Built once per domain load; a later addition to Resources/Items is not seen until
        /// ResetStatics runs.
        /// </summary>
        public static ItemCatalog Default => _default ?? (_default = new ItemCatalog(
            Resources.LoadAll<ItemDefinition>(ResourcesFolder)));

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs before scene load so a reload with domain reload disabled rebuilds the catalog
            // from current assets.
            _default = null;
        }

        readonly Dictionary<string, ItemDefinition> _byId = new Dictionary<string, ItemDefinition>();
        readonly List<ItemDefinition> _all = new List<ItemDefinition>();

        /// <summary>All definitions in a stable, ordinal id-sorted order, so a
        /// consumer looping this reads the same rows in the same order every
        /// time.</summary>
        public IReadOnlyList<ItemDefinition> All => _all;

        public ItemCatalog(IEnumerable<ItemDefinition> definitions)
        {
            // A null source yields an empty catalog rather than throwing.
            if (definitions == null) return;
            foreach (ItemDefinition d in definitions)
            {
                if (d == null) continue;
                if (string.IsNullOrEmpty(d.Id))
                {
                    Nebula.NebulaLog.Warn($"[inventory] item {d.name} has no id; skipped");
                    continue;
                }
                // First definition wins on a duplicate id, in enumeration order, and the later one
                // is absent from both All and lookups.
                if (_byId.ContainsKey(d.Id))
                {
                    Nebula.NebulaLog.Warn($"[inventory] item id '{d.Id}' is used by both {_byId[d.Id].name} and {d.name}; {d.name} skipped");
                    continue;
                }
                _byId.Add(d.Id, d);
                _all.Add(d);
            }
            // Sorting after filtering makes All independent of the order Resources.LoadAll
            // returns; ordinal compare avoids culture-dependent ordering.
            _all.Sort((ItemDefinition a, ItemDefinition b) => string.CompareOrdinal(a.Id, b.Id));
        }

        public bool TryGet(string itemId, out ItemDefinition definition)
        {
            definition = null;
            // Null or empty ids are rejected before the dictionary, which would throw on a null
            // key.
            return !string.IsNullOrEmpty(itemId) && _byId.TryGetValue(itemId, out definition);
        }

        /// <summary>The definition for itemId, or null if unknown.</summary>
        public ItemDefinition Find(string itemId) => TryGet(itemId, out ItemDefinition def) ? def : null;

        /// <summary>Display name for a UI: the item's DisplayName if set, else
        /// the raw itemId (so an unconfigured item still shows a useful label
        /// instead of a blank row).</summary>
        public string NameOf(string itemId)
        {
            // An unknown id, and a known one with no display name, both fall back to the id
            // itself.
            if (!TryGet(itemId, out ItemDefinition def) || string.IsNullOrEmpty(def.DisplayName))
                return itemId;
            return def.DisplayName;
        }

        /// <summary>The item's volume and data size. False, with both zero, for
        /// an id this catalog doesn't know.</summary>
        public bool TryGetSize(string itemId, out long volume, out long data)
        {
            if (TryGet(itemId, out ItemDefinition def))
            {
                volume = def.VolumeUnits;
                data = def.DataUnits;
                return true;
            }
            // Both outs are set to zero because out parameters must be assigned on every path.
            volume = data = 0;
            return false;
        }
    }

    /// <summary>
    /// One kind of item: its save identity, what players call it, and how much room a unit takes,
    /// in volume or in data storage. The assets live in Resources/Items, where
    /// <see cref="ItemCatalog"/> finds them.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Item", fileName = "Item")]
    public class ItemDefinition : ScriptableObject
    {
        [Tooltip("Save identity: unique, and never renamed once players have the item (see ItemIds).")]
        public string Id = "";
        public string DisplayName = "";
        public string Description = "";
        public Tellatia.UI.ItemCategory Category = Tellatia.UI.ItemCategory.None;

        [Tooltip("m³ one unit takes up.")]
        [Min(0)] public float Volume;

        [Tooltip("MB one unit takes in data storage. Above 0 makes it a data item (a blueprint, a manual).")]
        [Min(0)] public float DataSize;

        /// <summary>One unit's volume, in <see cref="ItemUnits"/>.</summary>
        public long VolumeUnits => ItemUnits.FromCubicMetres(Volume);

        /// <summary>One unit's data size, in <see cref="ItemUnits"/>.</summary>
        public long DataUnits => ItemUnits.FromMegabytes(DataSize);

        /// <summary>Kept in data storage rather than by volume.</summary>
        public bool IsData => DataUnits > 0;
    }
}
