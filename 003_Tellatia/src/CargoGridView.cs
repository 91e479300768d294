using System.Collections.Generic;
using UnityEngine;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// The packing helper's visible half: while anyone holds a crate, if that crate has a berth here,
    /// a translucent cube outline appears at the cell it will lock into.
    /// </summary>
    /// <remarks>
    /// The box is drawn to the placement's cell size, not to the crate's own bounds, so it shows which
    /// cells the crate will take and what shape those cells leave behind.
    ///
    /// The ghost is driven off TractorBeam's own hold event, not off a physics query of its own, so it
    /// shows the same plan the snap reads. The event only fires while the local player is holding a
    /// crate.
    ///
    /// Drawn with a face box and twelve edge boxes rather than a wireframe mesh. Collider-less, like
    /// every piece of feedback.
    /// </remarks>
    public sealed class CargoGridView : MonoBehaviour
    {
        [Tooltip("Material for the ghost (an additive unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.")]
        public Material GhostMaterial;

        // How much the ghost is grown beyond the placement's size, in metres.
        private const float Inflate = 0.02f;

        // The line width: thin enough to read as an outline rather than a bar, thick enough to still be
        // visible at range.
        private const float EdgeWidth = 0.035f;

        // A crate snapping or coming free more than this far from the camera makes no sound. Distance,
        // not line of sight.
        private const float EarshotMetres = 30f;

        // The ghost's face cube and its twelve edge cubes. They share one material and differ only by
        // the colour set through a property block.
        private Transform _ghost;
        private Transform _faces;
        private readonly Transform[] _edges = new Transform[12];

        private Material _runtimeMaterial;
        private MaterialPropertyBlock _block;
        private bool _updatedThisFrame;

        // The colour, not a covariant of the alpha: 0.35 pale blue reads faint and clear, and the
        // brighter line sits on it rather than replacing it, so the berth stays readable over a black
        // hull.
        public static readonly Color GhostFaceColor = new Color(0.25f, 0.85f, 1f, 0.16f);
        public static readonly Color GhostEdgeColor = new Color(0.35f, 1.1f, 1.5f, 0.90f);

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>True while the ghost is showing what <see cref="GhostPlan"/> holds. False between
        /// holds.</summary>
        /// <remarks>
        /// Kept beside the plan rather than derived from it, because a plan's zero value cannot be told
        /// apart from a real plan by itself.
        /// </remarks>
        public static bool GhostShown { get; private set; }

        /// <summary>
        /// What the ghost is currently showing: the crate's placement and the cargo grid it belongs to.
        /// Between holds this is <see cref="CargoGrid.Plan"/>'s zero value.
        /// </summary>
        /// <remarks>
        /// Reset when the runtime subsystems are registered, so a value from an earlier play session
        /// does not carry over.
        /// </remarks>
        public static CargoGrid.Plan GhostPlan { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            GhostShown = false;
            GhostPlan = default;
        }

        private readonly Dictionary<Crate, bool> _snapped = new Dictionary<Crate, bool>();
        private readonly List<Crate> _gone = new List<Crate>();

        private void Start()
        {
            // The world hologram: the host's own machine needs it too, and a headless server has no
            // scene at all to show it in.
            if (!NebulaRuntime.IsClient)
            {
                // Disabled before subscribing, so a non-client never receives hold events or
                // builds the ghost.
                enabled = false;
                return;
            }
            _block = new MaterialPropertyBlock();
            TractorBeam.LocalHoldUpdated += OnHold;
            TractorBeam.LocalHoldEnded += OnHoldEnded;
        }

        private void OnDestroy()
        {
            TractorBeam.LocalHoldUpdated -= OnHold;
            TractorBeam.LocalHoldEnded -= OnHoldEnded;
            // Cleared so the static flag does not keep reporting a ghost that no longer exists.
            GhostShown = false;
            if (_ghost != null) Destroy(_ghost.gameObject);
            // Only the runtime material is destroyed; an assigned GhostMaterial is a shared asset
            // and is left alone.
            if (_runtimeMaterial != null) Destroy(_runtimeMaterial);
        }

        private void OnHold(PlayerController holder, Crate crate, Vector3 position, Quaternion rotation)
        {
            // Only the local owner's hold drives the ghost; events for other holders or a
            // destroyed crate are ignored.
            if (holder == null || !holder.IsOwner || crate == null) return;

            // Set even when no spot is found, so LateUpdate does not also hide the ghost for this
            // frame.
            _updatedThisFrame = true;
            if (CargoGrid.TryFindSpot(crate, position, rotation, out var plan))
            {
                Show(plan);
            }
            else
            {
                Hide();
            }
        }

        private void OnHoldEnded(PlayerController holder, Crate crate)
        {
            // Events arrive on a fixed step, so a frame can pass without either: LateUpdate covers
            // that case instead of this.
            if (holder != null && holder.IsOwner) Hide();
        }

        private void LateUpdate()
        {
            // No hold event this frame means the owner stopped holding (or is out of range, or the
            // crate is otherwise invalid).
            if (!_updatedThisFrame && GhostShown) Hide();
            // Cleared after the check, so the next frame starts out assuming no hold event until
            // OnHold sets it again.
            _updatedThisFrame = false;
            ListenForSnaps();
        }

        private void Show(CargoGrid.Plan plan)
        {
            if (_ghost == null) BuildGhost();

            plan.Grid.ScopePose(plan.Placement, out var position, out var rotation);
            // The position comes from the placement's pose, but the rotation is the grid's own
            // with no turn, so the box lines up with the grid cells rather than with the held
            // crate's orientation.
            _ghost.SetPositionAndRotation(position, plan.Grid.GridToScope(Quaternion.identity));

            // Each side is grown by the full Inflate, so a 1 x 2 x 1 placement gives a 1.02 x 2.02
            // x 1.02 box, a centimetre proud on every face.
            var size = (Vector3)plan.Placement.Size + Vector3.one * Inflate;
            _faces.localScale = size;
            PlaceEdges(size);

            if (!_ghost.gameObject.activeSelf) _ghost.gameObject.SetActive(true);
            // The plan is stored only after the ghost is placed, so GhostPlan and GhostShown
            // always describe the box as drawn.
            GhostPlan = plan;
            GhostShown = true;
        }

        private void Hide()
        {
            if (_ghost != null && _ghost.gameObject.activeSelf) _ghost.gameObject.SetActive(false);
            GhostShown = false;
            // Reset to the zero value, matching the state between holds that GhostShown reports.
            GhostPlan = default;
        }

        private void BuildGhost()
        {
            _ghost = new GameObject("Cargo grid ghost").transform;
            _ghost.SetParent(transform, false);

            _faces = Part("Faces", GhostFaceColor);
            for (int i = 0; i < _edges.Length; i++)
            {
                _edges[i] = Part($"Edge {i}", GhostEdgeColor);
            }

            // Built hidden; Show activates it once the pose and size are set.
            _ghost.gameObject.SetActive(false);
        }

        /// <summary>
        /// One ghost cube with the grid's material, with its collider removed so the ghost cannot
        /// push or block anything.
        /// </summary>
        private Transform Part(string name, Color color)
        {
            var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gameObject.name = name;
            // Destroy is deferred to the end of the frame, so the collider still exists briefly
            // after this line.
            Destroy(gameObject.GetComponent<Collider>());
            gameObject.transform.SetParent(_ghost, false);

            var renderer = gameObject.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Material();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Both colour properties are set, so the colour holds whichever of the two the shader
            // reads.
            _block.Clear();
            _block.SetColor(BaseColorId, color);
            _block.SetColor(ColorId, color);
            renderer.SetPropertyBlock(_block);
            return gameObject.transform;
        }

        /// <summary>
        /// Lays the twelve edge boxes along the ghost's own size: four along each axis, at the corners
        /// of the other two.
        /// </summary>
        private void PlaceEdges(Vector3 size)
        {
            var half = size * 0.5f;
            int index = 0;
            // y and z each take only -1 and 1, so the loop runs four times and writes three edges
            // each pass, filling all twelve slots in order.
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
            {
                // Each edge is lengthened by EdgeWidth so neighbouring edges overlap at the
                // corners; with size.x = 1.02 an x-edge is 1.055 long and reaches half a line
                // width past each corner.
                Edge(index++, new Vector3(0f, y * half.y, z * half.z), new Vector3(size.x + EdgeWidth, EdgeWidth, EdgeWidth));
                Edge(index++, new Vector3(y * half.x, 0f, z * half.z), new Vector3(EdgeWidth, size.y + EdgeWidth, EdgeWidth));
                Edge(index++, new Vector3(y * half.x, z * half.y, 0f), new Vector3(EdgeWidth, EdgeWidth, size.z + EdgeWidth));
            }
        }

        private void Edge(int i, Vector3 position, Vector3 scale)
        {
            _edges[i].localPosition = position;
            _edges[i].localScale = scale;
        }

        /// <summary>
        /// The grid's own material, or a plain unlit one made at runtime when none is assigned.
        /// </summary>
        private Material Material()
        {
            if (GhostMaterial != null) return GhostMaterial;
            if (_runtimeMaterial == null)
            {
                // Falls back to the built-in unlit shader when the URP one cannot be found.
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                _runtimeMaterial = new Material(shader);
            }
            return _runtimeMaterial;
        }

        /// <summary>
        /// Plays a sound when a crate within earshot of the camera snaps into a berth or comes free of
        /// one, at most one of each per frame. A crate seen for the first time is only recorded.
        /// </summary>
        private void ListenForSnaps()
        {
            // With no main camera the origin stands in as the listening point.
            var camera = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            bool heardSnap = false;
            bool heardRelease = false;

            foreach (var crate in Crate.All)
            {
                if (crate == null || !crate.IsSpawned) continue;

                bool snapped = crate.IsSnapped;
                // A crate's first sighting only records its state, so crates already berthed when
                // they spawn or first come into view make no sound.
                if (!_snapped.TryGetValue(crate, out bool wasSnapped))
                {
                    _snapped[crate] = snapped; continue;
                }
                if (wasSnapped == snapped) continue;
                _snapped[crate] = snapped;

                var position = crate.transform.position;
                // Compared as squared distances, so 30 m becomes 900 and no square root is taken.
                if ((position - camera).sqrMagnitude > EarshotMetres * EarshotMetres) continue;

                // At most one snap and one release sound per frame, however many crates change at
                // once; later changes in the same frame are still recorded but make no sound.
                if (snapped && !heardSnap) { GameAudio.CrateSnap(position); heardSnap = true; }
                else if (!snapped && !heardRelease) { GameAudio.CrateFreed(position); heardRelease = true; }
            }

            _gone.Clear();
            foreach (var pair in _snapped)
                if (pair.Key == null || !pair.Key.IsSpawned) _gone.Add(pair.Key);
            // Dead or despawned crates are collected first and removed afterwards, because
            // removing from the dictionary while enumerating it would throw.
            foreach (var crate in _gone) _snapped.Remove(crate);
        }
    }
}
