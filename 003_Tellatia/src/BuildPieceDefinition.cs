using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A buildable piece's definition: ONE data asset per piece, from which its preview,
    /// placement, collision, gameplay functions and cost are read.
    ///
    /// What's stored per placed piece is its TYPE id (<see cref="Type"/>, a stable byte
    /// unique per piece), so that id must never change once shipped.
    ///
    /// <see cref="Footprint"/> gives the cells it takes before it is turned;
    /// <see cref="Sockets"/> are written by the setup from the footprint.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Build Piece", fileName = "BuildPiece")]
    public sealed class BuildPieceDefinition : ScriptableObject
    {
        [Tooltip("Stable string id (lower case, underscores), for data and logs. Never change it once shipped.")]
        public string Id = "";

        [Tooltip("Stable 1-255 id saved in every section's piece list (one byte a piece). Never change or reuse it once shipped.")]
        [Range(1, 255)] public int TypeId = 1;

        [Tooltip("What players call it, in natural case (\"Foundation\").")]
        public string DisplayName = "";

        public BuildPieceCategory Category;

        [Tooltip("Cells it takes on the 1 m grid (x, y, z) before it's turned.")]
        public Vector3Int Footprint = Vector3Int.one;

        [Tooltip("The model: its pivot at the footprint's min corner on the floor, no colliders.")]
        public GameObject Prefab;

        [Tooltip("Its collider box in footprint space (metres). A zero size means the whole footprint.")]
        public Vector3 ColliderCenter;
        public Vector3 ColliderSize;

        public BuildPieceFeatures Features;

        [Tooltip("Snap sockets in footprint space (written by the setup from the footprint).")]
        public List<BuildSocket> Sockets = new List<BuildSocket>();

        [Tooltip("Terrain rule: how far (m) the ground may fall away under its centre, and how far above its floor the ground may reach at its corners, when it isn't on a floor.")]
        public float GroundGap = 0.75f;
        public float GroundBury = 0.75f;

        [Tooltip("A landing pad: the pad's origin (the ship's resting spot) in footprint space, the pad volume's half extents, and where its call button stands.")]
        public Vector3 PadOrigin;
        public Vector3 PadHalfExtents = new Vector3(7f, 4f, 12f);
        public Vector3 ButtonPosition;

        [Tooltip("How the section builds its collision: the collider box, or the model's own collision mesh.")]
        public BuildPieceCollision Collision;

        [Tooltip("The model's collision in footprint space, baked by the setup from the Synty model's collider (Collision = Mesh).")]
        public Mesh CollisionMesh;

        [Tooltip("An openable piece: the door leaf's box in footprint space, solid while shut.")]
        public Vector3 DoorCenter;
        public Vector3 DoorSize;

        [Tooltip("What it does in the outpost (HVR-18).")]
        public BuildPieceFunction Functions;

        /// <summary>The answer shorthand: does this data asset declare the function?</summary>
        public bool Has(BuildPieceFunction function) => (Functions & function) != 0;

        [Tooltip("Its top is a floor other pieces stand on (a foundation, a pad).")]
        public bool Surface;

        [Tooltip("A cargo grid piece: its size in cells, and the centre of the grid's floor in footprint space.")]
        public Vector3Int GridCells;
        public Vector3 GridFloor;

        [Tooltip("The Synty model's measured size (m) before it was fitted to the footprint, for the record.")]
        public Vector3 MeasuredSize;

        [Tooltip("The collapsed item it's placed from and deconstructs back into (Chunk 10). The Fabricator makes it from Blueprint (HVR-17).")]
        public ItemDefinition Item;

        [Tooltip("The blueprint that crafts its collapsed item (HVR-17). A new piece needs only data: this asset, its collapsed item and its blueprint.")]
        public BlueprintDefinition Blueprint;

        /// <summary>The type id the section records store (one byte, 1-255).</summary>
        public byte Type => (byte)Mathf.Clamp(TypeId, 1, 255);

        /// <summary>The footprint as snap cells, enforced >= 1 on every axis.</summary>
        public Vector3Int Cells => new Vector3Int(
            Mathf.Max(1, Footprint.x), Mathf.Max(1, Footprint.y), Mathf.Max(1, Footprint.z));

        /// <summary>Its collider box in footprint space: the set box, or the whole
        /// footprint when no size is set.</summary>
        public Bounds ColliderBox
        {
            get
            {
                var size = Cells;
                // Any non-positive axis of ColliderSize falls back to the whole footprint.
                if (ColliderSize.x > 0f && ColliderSize.y > 0f && ColliderSize.z > 0f)
                    return new Bounds(ColliderCenter, ColliderSize);
                var f = new Vector3(size.x, size.y, size.z);
                // The footprint box starts at the min corner: a 2x1x3 footprint gives a box
                // centred at (1, 0.5, 1.5).
                return new Bounds(f * 0.5f, f);
            }
        }

        /// <summary>The door leaf's footprint-space box (solid while shut).</summary>
        public Bounds DoorBox => new Bounds(DoorCenter, DoorSize);
    }

    /// <summary>One snap socket: a point where another piece may attach, with the outward
    /// normal it faces.</summary>
    [System.Serializable]
    public struct BuildSocket
    {
        public Vector3 Position;
        public Vector3Int Normal;

        public BuildSocket(Vector3 position, Vector3Int normal)
        {
            Position = position;
            Normal = normal;
        }

        public override string ToString() => $"{Position} facing {Normal}";
    }
}
