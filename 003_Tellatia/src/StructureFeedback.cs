/*
 * Plays client-side build effects by diffing each section's pieces against the last snapshot it
 * saw. On every StructureSection.Changed it rebuilds a per-section map keyed by the masked Packed
 * value and compares it with the old map. From that comparison it fills added, removed and
 * switched lists, then plays effects and sounds at each changed piece's box, turned into world
 * space by the section's PiecesRoot. Update drops sections that are gone, so snapshots don't
 * outlive them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The shared feedback for a standing build: a piece built, removed or switched plays its effect right where the change
    /// lands.
    /// </summary>
    public sealed class StructureFeedback : MonoBehaviour
    {
        // Place is teal, remove is warm.
        public static readonly Color PlaceColor = new Color(0.45f, 1.4f, 2.2f, 0.9f);
        public static readonly Color PlaceLight = new Color(0.45f, 0.85f, 1f);
        public static readonly Color RemoveColor = new Color(2.2f, 1.1f, 0.35f, 1f);
        public static readonly Color RemoveDust = new Color(0.6f, 0.56f, 0.5f, 0.55f);

        /// <summary>A single change touching more pieces than this plays no effects at all.</summary>
        private const int MaxChangesWithEffects = 6;
        /// <summary>
        /// Pieces are matched between snapshots by the low 48 bits of Packed alone, so a piece
        /// found under the same key with a different State counts as switched rather than removed
        /// and re-added.
        /// </summary>
        private const ulong PlaceMask = 0xFFFFFFFFFFFFUL;

        // Per section: its pieces as last seen, keyed by place stamp.
        private readonly Dictionary<StructureSection, Dictionary<ulong, StructurePiece>> _known = new Dictionary<StructureSection, Dictionary<ulong, StructurePiece>>();
        private readonly List<StructurePiece> _added = new List<StructurePiece>();
        private readonly List<StructurePiece> _removed = new List<StructurePiece>();
        private readonly List<StructurePiece> _switched = new List<StructurePiece>();
        /// <summary>
        /// These lists are scratch space, cleared before each use instead of reallocated per
        /// change.
        /// </summary>
        private readonly List<StructureSection> _stale = new List<StructureSection>();

        private void OnEnable()
        {
            // Cosmetic only: a worker box has no use for these effects.
            if (!global::Nebula.NebulaRuntime.IsClient)
            {
                // Disabling here also runs OnDisable, which removes a handler that was never
                // added; in C# removing an absent delegate does nothing.
                enabled = false;
                return;
            }
            StructureSection.Changed += OnChanged;
        }

        private void OnDisable()
        {
            StructureSection.Changed -= OnChanged;
        }

        private void Update()
        {
            // Pruning runs only on every 60th frame, so a vanished section can sit in _known for
            // up to a second or so of frames.
            if (Time.frameCount % 60 != 0)
                return;
            _stale.Clear();
            foreach (StructureSection section in _known.Keys)
                if (section == null || !section.IsSpawned)
                    _stale.Add(section);
            // Removal happens in a second pass because a dictionary can't be changed while its
            // Keys are being enumerated.
            foreach (StructureSection s in _stale)
                _known.Remove(s);
        }

        private void OnChanged(StructureSection section)
        {
            if (section == null)
                return;

            IReadOnlyList<StructurePiece> pieces = section.List;
            bool first = !_known.TryGetValue(section, out Dictionary<ulong, StructurePiece> old);
            var current = new Dictionary<ulong, StructurePiece>(pieces.Count);
            foreach (StructurePiece p in pieces)
                current[p.Packed & PlaceMask] = p;
            // The snapshot is stored before any early return, so the next change is always diffed
            // against this one.
            _known[section] = current;

            // Without a PiecesRoot there is no transform to place effects with, but the snapshot
            // above is still kept.
            if (first || section.PiecesRoot == null)
                return; // the first snapshot is the standing build being streamed in, not anything built

            _added.Clear();
            _removed.Clear();
            _switched.Clear();
            foreach (KeyValuePair<ulong, StructurePiece> kv in current)
            {
                // Example: old {A, B}, current {B with a new State, C} gives added C, switched B
                // and removed A: three changes, so effects play.
                if (!old.TryGetValue(kv.Key, out StructurePiece was))
                    _added.Add(kv.Value);
                else if (was.State != kv.Value.State)
                    _switched.Add(kv.Value);
            }
            foreach (KeyValuePair<ulong, StructurePiece> kv in old)
                if (!current.ContainsKey(kv.Key))
                    _removed.Add(kv.Value);

            // Seven or more changes play nothing at all, and because the snapshot is already
            // updated they are not replayed later.
            if (_added.Count + _removed.Count + _switched.Count > MaxChangesWithEffects)
                return;

            var catalog = BuildPieceCatalog.Default;
            Matrix4x4 toWorld = section.PiecesRoot.localToWorldMatrix;
            foreach (StructurePiece p in _added)
                Placed(StructurePieces.Collider(p, catalog.Find(p.Type)), toWorld);
            foreach (StructurePiece p in _removed)
                Removed(StructurePieces.Collider(p, catalog.Find(p.Type)), toWorld);
            foreach (StructurePiece p in _switched)
            {
                Bounds box = StructurePieces.Collider(p, catalog.Find(p.Type));
                // The box is in the section's local space; only its centre is moved to world space
                // for the sound.
                GameAudio.PlayAt(GameAudio.BuildToggle, toWorld.MultiplyPoint3x4(box.center), 0.5f, 2f, 25f, 1f);
            }
        }

        private static void Placed(Bounds box, Matrix4x4 toWorld)
        {
            Vector3 c = toWorld.MultiplyPoint3x4(box.center);
            float size = box.size.magnitude;
            // A 1x1x1 box has a size of about 1.73, giving 24 motes and 8 sparks; a 4x3x0.2 wall,
            // about 5.0, gives 70.
            int n = Mathf.Clamp(Mathf.RoundToInt(size * 14f), 20, 90);
            GameFx.EmitInBox(GameFx.Style.Motes, box, toWorld, n, PlaceColor, 0.12f, 0.9f, Vector3.up * 1.2f, 0.4f);
            GameFx.EmitInBox(GameFx.Style.Sparks, box, toWorld, n / 3, PlaceColor, 0.05f, 0.5f, Vector3.up * 1.5f, 1.2f);
            // The flash range never drops below 4, and its last argument is capped at 5.
            GameFx.Flash(c, PlaceLight, Mathf.Max(4f, size * 1.2f), 2.5f, 0.45f, Mathf.Min(size * 0.8f, 5f));
            GameAudio.PlayAt(GameAudio.BuildPlace, c, 0.6f, 3f, 45f, Random.Range(0.96f, 1.04f));
        }

        private static void Removed(Bounds box, Matrix4x4 toWorld)
        {
            Vector3 c = toWorld.MultiplyPoint3x4(box.center);
            float size = box.size.magnitude;
            // A 1x1x1 box gives 17 sparks here, and n/3 = 5 dust puffs is raised to the floor of
            // 6.
            int n = Mathf.Clamp(Mathf.RoundToInt(size * 10f), 16, 70);
            GameFx.EmitInBox(GameFx.Style.Sparks, box, toWorld, n, RemoveColor, 0.06f, 0.8f, Vector3.zero, 2.5f);
            GameFx.EmitInBox(GameFx.Style.Dust, box, toWorld, Mathf.Clamp(n / 3, 6, 20), RemoveDust, Mathf.Clamp(size * 0.25f, 0.6f, 2f), 1.6f, Vector3.up * 0.3f, 0.6f);
            GameFx.Flash(c, new Color(1f, 0.6f, 0.3f), Mathf.Max(4f, size), 2f, 0.3f, 0f);
            GameAudio.PlayAt(GameAudio.BuildRemove, c, 0.6f, 3f, 45f, Random.Range(0.96f, 1.04f));
        }
    }
}
