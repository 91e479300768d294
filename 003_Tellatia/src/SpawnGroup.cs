using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Who stands at a spawn marker, as a ScriptableObject: kinds of NPC and a count of
    /// each. NPCs beyond the marker's child spots stand on a ring around it
    /// (SpawnMarker.SpotOf).
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Locations/Spawn Group", fileName = "SpawnGroup")]
    public sealed class SpawnGroup : ScriptableObject
    {
        /// <summary>One kind of NPC in a group, a count of it.</summary>
        [Serializable]
        public sealed class Entry
        {
            /// <summary>The NPC: a pawn prefab with a Scavenger. Empty: the game mode's scavenger.</summary>
            [Tooltip("The NPC: a pawn prefab with a Scavenger. Empty: the game mode's scavenger.")]
            public GameObject Prefab;
            /// <summary>What it drops in an item pouch when it falls. Empty: nothing.</summary>
            [Tooltip("What it drops in an item pouch when it falls. Empty: nothing.")]
            public LootTable Drop;
            /// <summary>How many of it.</summary>
            [Tooltip("How many of it.")]
            [Min(0)] public int Count = 1;
            /// <summary>The name over its head. Empty: Scavenger.</summary>
            [Tooltip("The name over its head (CONTENT_GUIDE.md). Empty: Scavenger.")]
            public string DisplayName = "";
        }

        /// <summary>Who stands here, in order; spots are assigned in this order.</summary>
        public List<Entry> Entries = new List<Entry>();

        /// <summary>The number of NPCs the group holds, before the spawn cap.</summary>
        public int Count
        {
            get
            {
                var n = 0;
                // Negative counts add nothing here, matching Expand, where a negative count's loop
                // never runs.
                if (Entries != null) foreach (var entry in Entries) if (entry != null) n += Math.Max(0, entry.Count);
                return n;
            }
        }

        /// <summary>The group flattened to one entry per NPC, in order.</summary>
        public List<Entry> Expand()
        {
            var list = new List<Entry>();
            if (Entries == null) return list;
            foreach (var entry in Entries)
                if (entry != null)
                    for (var i = 0; i < entry.Count; i++) list.Add(entry);
            return list;
        }
    }
}
