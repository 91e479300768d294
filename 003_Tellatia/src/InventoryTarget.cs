/*
 * Holds one inventory surface: an owner key, a kind, a display label and a fixed list of item
 * storages with details for each compartment. The constructor copies the supplied lists into
 * parallel arrays sized by the compartment count, filling entries that are missing from shorter or
 * null lists with defaults. The per-index accessors read those arrays and return the same defaults
 * instead of throwing when the index is out of range. Whether the surface is ready is left to an
 * optional callback.
 */
using System;
using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>A prepared inventory surface and its compartments.</summary>
    public sealed class InventoryTarget
    {
        public const string PlayerLabel = "Inventory";
        public const string ContainerLabel = "Container";
        private readonly ItemStorage[] _compartments;
        private readonly string[] _nouns;
        private readonly string[] _titles;
        private readonly int[] _containerIndices;
        private readonly bool[] _dataOnly;
        private readonly bool[] _readOnly;
        private readonly Func<bool> _loaded;

        /// <summary>
        /// Only the compartments list sets the array length; each other list may be null or
        /// shorter. A missing or empty noun becomes "container", so three compartments with nouns
        /// {"bag"} give "bag", "container", "container".
        /// </summary>
        public InventoryTarget(
            object key,
            InventoryTargetKind kind,
            string label,
            IReadOnlyList<ItemStorage> compartments,
            IReadOnlyList<string> nouns,
            Func<bool> loaded = null,
            IReadOnlyList<int> containerIndices = null,
            IReadOnlyList<string> titles = null,
            IReadOnlyList<bool> dataOnly = null,
            IReadOnlyList<bool> readOnly = null)
        {
            Key = key;
            _loaded = loaded;
            Kind = kind;
            Label = label ?? "";
            _compartments = new ItemStorage[compartments != null ? compartments.Count : 0];
            _nouns = new string[_compartments.Length];
            _titles = new string[_compartments.Length];
            _containerIndices = new int[_compartments.Length];
            _dataOnly = new bool[_compartments.Length];
            _readOnly = new bool[_compartments.Length];
            for (int index = 0; index < _compartments.Length; index++)
            {
                _compartments[index] = compartments[index];
                _nouns[index] = nouns != null && index < nouns.Count && !string.IsNullOrEmpty(nouns[index])
                    ? nouns[index]
                    : "container";
                // A missing or null title is stored as an empty string.
                _titles[index] = titles != null && index < titles.Count ? titles[index] ?? "" : "";
                // A missing container index defaults to the compartment's own position.
                _containerIndices[index] = containerIndices != null && index < containerIndices.Count
                    ? containerIndices[index]
                    : index;
                _dataOnly[index] = dataOnly != null && index < dataOnly.Count && dataOnly[index];
                _readOnly[index] = readOnly != null && index < readOnly.Count && readOnly[index];
            }
        }

        public object Key { get; }
        public InventoryTargetKind Kind { get; }
        public string Label { get; }
        /// <summary>
        /// With no callback the target always counts as loaded.
        /// </summary>
        public bool Loaded => _loaded == null || _loaded();
        public IReadOnlyList<ItemStorage> Compartments => _compartments;

        public ItemStorage Compartment(int index) =>
            index >= 0 && index < _compartments.Length ? _compartments[index] : null;

        public string NounOf(int index) =>
            index >= 0 && index < _nouns.Length ? _nouns[index] : "container";
        /// <summary>
        /// Returns -1 when the storage is not one of the compartments.
        /// </summary>
        public int IndexOf(ItemStorage storage) => Array.IndexOf(_compartments, storage);
        /// <summary>
        /// Out of range, the index is returned unchanged, matching the constructor's default.
        /// </summary>
        public int ContainerIndexOf(int index) =>
            index >= 0 && index < _containerIndices.Length ? _containerIndices[index] : index;
        public string TitleOf(int index) => index >= 0 && index < _titles.Length ? _titles[index] : "";
        public bool IsDataOnly(int index) => index >= 0 && index < _dataOnly.Length && _dataOnly[index];
        public bool IsReadOnly(int index) => index >= 0 && index < _readOnly.Length && _readOnly[index];
        /// <summary>
        /// Player and Pouch share "pack", Fabricator uses "data", and every other kind uses
        /// "stack".
        /// </summary>
        public string Glyph => Kind == InventoryTargetKind.Player || Kind == InventoryTargetKind.Pouch
            ? "pack"
            : Kind == InventoryTargetKind.Fabricator
                ? "data"
                : "stack";
        public override string ToString() => Label;
    }
}
