using System;
using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What a container or a downed NPC yields, as a ScriptableObject. The roll is seeded
    /// (LootSeed.Of), so the same seed always rolls the same loot. An entry is an item or
    /// a sub-table: a table entry rolls that table once per yielded unit, continuing the
    /// same random sequence.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Locations/Loot Table", fileName = "LootTable")]
    public sealed class LootTable : ScriptableObject
    {
        /// <summary>The deepest a table may reference tables before rolling stops there.</summary>
        public const int MaxDepth = 8;

        [Serializable]
        public sealed class Entry
        {
            /// <summary>The item. Leave empty to roll a table instead.</summary>
            [Tooltip("The item. Leave empty to roll a table instead.")]
            public ItemDefinition Item;

            /// <summary>A table rolled instead of an item (when Item is empty): Min to Max times.</summary>
            [Tooltip("A table rolled instead of an item (when Item is empty): Min to Max times.")]
            public LootTable Table;

            /// <summary>True when the entry yields an item with an id, or has a table and no item.</summary>
            public bool IsUsable => (Item != null && !string.IsNullOrEmpty(Item.Id)) ||
                (Item == null && Table != null);

            /// <summary>How many of the item (or how many rolls of the table), at least ...</summary>
            [Tooltip("How many of the item (or how many rolls of the table), at least ...")]
            [Min(1)] public int Min = 1;
            /// <summary>... and at most.</summary>
            [Tooltip("... and at most.")]
            [Min(1)] public int Max = 1;

            /// <summary>Picks only: how likely it is to be picked, against the other entries' weights.</summary>
            [Tooltip("Picks only: how likely it is to be picked, against the other entries' weights.")]
            [Min(0f)] public float Weight = 1f;

            /// <summary>The chance (0 to 1) it yields anything once picked (or, for an extra, at all).</summary>
            [Tooltip("The chance (0 to 1) it yields anything once picked (or, for an extra, at all).")]
            [Range(0f, 1f)] public float Chance = 1f;
        }

        /// <summary>How many entries are picked, at least ...</summary>
        [Tooltip("How many entries are picked, at least ...")]
        [Min(0)] public int MinRolls = 1;

        /// <summary>... and at most.</summary>
        [Tooltip("... and at most.")]
        [Min(0)] public int MaxRolls = 1;

        /// <summary>Picked by weight, MinRolls to MaxRolls times.</summary>
        [Tooltip("Picked by weight, MinRolls to MaxRolls times.")]
        public List<Entry> Entries = new List<Entry>();

        /// <summary>Each rolled once on its own, with its chance, besides the picks.</summary>
        [Tooltip("Each rolled once on its own, with its chance, besides the picks.")]
        public List<Entry> Extras = new List<Entry>();

        /// <summary>
        /// Rolls the table: picked entries accumulated, sub-tables rolled out, same item ids
        /// merged. `into` reuses a list (the caller clears it); null allocates one.
        /// </summary>
        public List<ItemAmount> Roll(ulong seed, List<ItemAmount> into = null)
        {
            into ??= new List<ItemAmount>();
            var rng = new LootRandom(seed);
            Roll(ref rng, into, 0);
            return into;
        }

        void Roll(ref LootRandom rng, List<ItemAmount> into, int depth)
        {
            // Depth caps recursion so a table that references itself, directly or through others,
            // stops after MaxDepth levels instead of overflowing the stack.
            if (depth >= MaxDepth) return;
            // Total weight of the usable, non-empty entries.
            var total = 0f;
            if (Entries != null)
                foreach (var entry in Entries)
                    if (entry != null && entry.IsUsable && entry.Weight > 0f)
                        total += entry.Weight;
            if (total > 0f)
            {
                // Both bounds are inclusive: MinRolls 1 and MaxRolls 3 give 1, 2 or 3 picks;
                // MaxRolls below MinRolls gives exactly MinRolls.
                var picks = rng.Range(Math.Max(0, MinRolls), Math.Max(Math.Max(0, MinRolls), MaxRolls));
                for (var p = 0; p < picks; p++)
                {
                    // A weighted pick: the last usable entry is the fallback for float dust.
                    var pick = rng.NextDouble() * total;
                    Entry chosen = null;
                    // The skip conditions must match the total's, or the weights would not add up
                    // to what was drawn against.
                    foreach (var entry in Entries)
                    {
                        if (entry == null || !entry.IsUsable || entry.Weight <= 0f) continue;
                        chosen = entry;
                        pick -= entry.Weight;
                        if (pick < 0d) break;
                    }
                    Yield(chosen, ref rng, into, depth);
                }
            }
            // Extras roll after the picks on the same generator, so changing the entries or roll
            // counts also changes what the extras yield.
            if (Extras != null)
                foreach (var extra in Extras)
                    if (extra != null && extra.IsUsable) Yield(extra, ref rng, into, depth);
        }

        static void Yield(Entry e, ref LootRandom rng, List<ItemAmount> into, int depth)
        {
            if (e == null) return;
            // The chance draw is taken only below certainty; a chance of 1 consumes no random
            // value, so raising a chance to 1 shifts every later roll.
            if (e.Chance < 1f && rng.NextDouble() >= e.Chance) return;
            // The quantity is drawn even for a table entry, where it is the number of sub-table
            // rolls.
            var quantity = rng.Range(Math.Max(1, e.Min), Math.Max(Math.Max(1, e.Min), e.Max));
            if (e.Item != null)
            {
                // Item ids are not null-checked here; IsUsable, checked by every caller,
                // guarantees an id for an item entry.
                Add(into, e.Item.Id, (uint)quantity);
                return;
            }
            if (e.Table != null)
                for (var i = 0; i < quantity; i++)
                    e.Table.Roll(ref rng, into, depth + 1);
        }

        /// <summary>Adds an item to an accumulating list: merged into its entry when already there.</summary>
        public static void Add(List<ItemAmount> list, string itemId, uint quantity)
        {
            // Zero quantities and empty ids are dropped rather than added as entries.
            if (quantity == 0) return;
            if (string.IsNullOrEmpty(itemId)) return;
            for (var i = 0; i < list.Count; i++)
                // An item with metadata keeps its own entry: it never merges with a yield of the same kind.
                if (list[i].ItemId == itemId && list[i].Metadata.Length == 0)
                {
                    // A merged entry is rebuilt from id and quantity only, which relies on
                    // Metadata being empty in the matched entry.
                    list[i] = new ItemAmount(itemId, list[i].Quantity + quantity);
                    return;
                }
            list.Add(new ItemAmount(itemId, quantity));
        }

        /// <summary>The expected quantity of an item in one roll of the table (editor readout).</summary>
        public double Expected(string itemId) => Expected(itemId, 0);

        double Expected(string itemId, int depth)
        {
            if (depth >= MaxDepth) return 0d;
            var total = 0d;
            var weight = 0f;
            if (Entries != null)
                foreach (var entry in Entries)
                    if (entry != null && entry.IsUsable && entry.Weight > 0f) weight += entry.Weight;
            if (weight > 0f)
            {
                var min = Math.Max(0, MinRolls);
                var max = Math.Max(min, MaxRolls);
                // The mean of a uniform inclusive integer range is its midpoint: 1 to 3 picks
                // average 2.
                var picks = (min + max) * 0.5;
                foreach (var e in Entries)
                    if (e != null && e.IsUsable && e.Weight > 0f)
                        total += picks * (e.Weight / weight) * ExpectedOf(e, itemId, depth);
            }
            if (Extras != null)
                foreach (var e in Extras)
                    if (e != null && e.IsUsable) total += ExpectedOf(e, itemId, depth);
            return total;
        }

        static double ExpectedOf(Entry e, string itemId, int depth)
        {
            var qmin = Math.Max(1, e.Min);
            var qmax = Math.Max(qmin, e.Max);
            // Example: Min 2, Max 4, chance 0.5 give (2+4)/2 * 0.5 = 1.5 expected units.
            var per = (qmin + qmax) * 0.5 * Mathf.Clamp01(e.Chance);
            if (e.Item != null)
                return e.Item.Id == itemId ? per : 0d;
            return e.Table != null ? per * e.Table.Expected(itemId, depth + 1) : 0d;
        }

        /// <summary>Every item reachable in the table, sub-tables included.</summary>
        public HashSet<ItemDefinition> Items(HashSet<ItemDefinition> into = null, int depth = 0)
        {
            into ??= new HashSet<ItemDefinition>();
            if (depth >= MaxDepth) return into;
            var all = new[] { Entries, Extras };
            foreach (var list in all)
                if (list != null)
                    foreach (var e in list)
                        if (e == null || !e.IsUsable) continue;
                        else if (e.Item != null) into.Add(e.Item);
                        else e.Table.Items(into, depth + 1);
            return into;
        }
    }
}
