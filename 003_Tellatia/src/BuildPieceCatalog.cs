using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Every BuildPieceDefinition a section resolves, wire type -> def. A second asset that reuses an existing type id is ignored
    /// here (and warned about): everyone has to agree on which kinds exist.
    /// </summary>
    public sealed class BuildPieceCatalog
    {
        /// <summary>
        /// Definitions are loaded from Resources/BuildPieces, so a piece asset outside that folder
        /// never reaches Default.
        /// </summary>
        public const string ResourcesFolder = "BuildPieces";

        private static BuildPieceCatalog _default;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so entering play mode without a
        /// domain reload still rebuilds the catalog from the current assets.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _default = null;
        }

        /// <summary>The project's catalog, built once from the definitions that ship in Resources.</summary>
        public static BuildPieceCatalog Default =>
            _default ?? (_default = new BuildPieceCatalog(Resources.LoadAll<BuildPieceDefinition>(ResourcesFolder)));

        /// <summary>
        /// Indexed by the byte type id: all 256 possible ids have a slot, so Find(byte) can never
        /// go out of range.
        /// </summary>
        private readonly BuildPieceDefinition[] _byType = new BuildPieceDefinition[256];
        private readonly Dictionary<string, BuildPieceDefinition> _byId = new Dictionary<string, BuildPieceDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly List<BuildPieceDefinition> _all = new List<BuildPieceDefinition>();

        /// <summary>Split out so tests and tools can build one without Resources.</summary>
        public BuildPieceCatalog(IEnumerable<BuildPieceDefinition> pieces)
        {
            if (pieces == null)
                return;
            foreach (BuildPieceDefinition d in pieces)
            {
                if (d == null)
                    continue;
                // The first definition the enumeration yields for a type keeps it, so which
                // duplicate survives depends on load order.
                if (_byType[d.Type] != null)
                {
                    Debug.LogWarning($"[structures] build pieces {_byType[d.Type].name} and {d.name} share type id {d.Type}; {d.name} is ignored");
                    continue;
                }
                _byType[d.Type] = d;
                // Ids match case-insensitively, and a later piece with the same id replaces an
                // earlier one here while both stay in All.
                if (!string.IsNullOrEmpty(d.Id))
                    _byId[d.Id] = d;
                _all.Add(d);
            }
            // All is sorted by type id whatever order the assets came in, so ForItem returns the
            // lowest type when two pieces share an item.
            _all.Sort((a, b) => a.Type.CompareTo(b.Type));
        }

        /// <summary>True when `itemId` is some piece's crafted-item id; lets the inventory spot a piece asking to be placed.</summary>
        public bool IsPieceItem(string itemId)
        {
            return ForItem(itemId) != null;
        }

        /// <summary>Every piece, ordered by type id.</summary>
        public IReadOnlyList<BuildPieceDefinition> All => _all;

        public BuildPieceDefinition Find(byte type) => _byType[type];

        public BuildPieceDefinition Find(string id)
        {
            return !string.IsNullOrEmpty(id) && _byId.TryGetValue(id, out BuildPieceDefinition d) ? d : null;
        }

        /// <summary>The piece a crafted item places, or null when `itemId` isn't one of ours.</summary>
        public BuildPieceDefinition ForItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return null;
            foreach (BuildPieceDefinition d in _all)
                if (d.Item != null && d.Item.Id == itemId)
                    return d;
            return null;
        }
    }
}
