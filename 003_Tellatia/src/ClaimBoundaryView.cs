/*
 * Draws claim boundaries for the local owning player on each LateUpdate. It reads the tracker's
 * outpost claims in the player's planet scope and gives each visible one a LineRenderer kept in a
 * dictionary by claim id; rings not seen in a frame are destroyed. A ring's circle is sampled only
 * when its scope, centre or radius changes, while Place runs every frame to move the line into the
 * grid's frame and tint it through one shared property block. The placement preview uses a
 * separate ring with a reserved id and a lazily built ghost of the beacon model.
 */
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// Client-side rings around colony claims in the local player's scope: own and crew claims in
    /// <see cref="OwnColor"/>, strangers' in <see cref="OtherColor"/>. Normally rings fade in near their
    /// boundary; while placing or building, claims within <see cref="PlacingShowDistance"/> show in full.
    /// While placing a beacon, a preview ring and a ghost of the beacon show the planned claim.
    /// </summary>
    public sealed class ClaimBoundaryView : MonoBehaviour
    {
        [Tooltip("Material for the rings and the ghost (an additive unlit URP material; the shot tracer's). " +
            "Empty = a plain unlit material made at runtime.")]
        public Material RingMaterial;

        public static readonly Color OwnColor = new Color(1f, 0.72f, 0.3f, 1f);
        public static readonly Color OtherColor = new Color(1f, 0.32f, 0.26f, 1f);

        /// <summary>
        /// Both colour properties are set, so URP shaders that use _BaseColor and shaders that use
        /// _Color both pick up the tint.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>Ring lift above the surface.</summary>
        private const float Lift = 0.35f;

        /// <summary>Ring line width.</summary>
        private const float Width = 0.12f;

        /// <summary>Ring samples around a claim.</summary>
        private const int Segments = 128;

        /// <summary>Brightness of a ring at full strength.</summary>
        private const float Strength = 0.8f;

        /// <summary>How far from the spot a claim still shows while placing or building.</summary>
        private const float PlacingShowDistance = 150f;

        /// <summary>
        /// The preview ring is held outside _rings, so this reserved id never clashes with a real
        /// claim's entry there.
        /// </summary>
        private const ulong PreviewId = ulong.MaxValue;

        private readonly Dictionary<ulong, Ring> _rings = new Dictionary<ulong, Ring>();
        /// <summary>
        /// Scratch list of ring ids to drop, because the dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<ulong> _gone = new List<ulong>();
        /// <summary>
        /// Crew identities, rebuilt every frame, used to tell crew claims from strangers' claims.
        /// </summary>
        private readonly HashSet<string> _crew = new HashSet<string>();

        private Ring _preview;
        private GameObject _ghost;
        private Renderer[] _ghostRenderers;
        /// <summary>
        /// Shared by Place and Tint and cleared before each use; it is created only on clients.
        /// </summary>
        private MaterialPropertyBlock _block;
        private Material _runtimeMaterial;
        private NebulaClient _client;

        private void Start()
        {
            if (!NebulaRuntime.IsClient)
            {
                // On non-clients the component is disabled before _block exists, so LateUpdate and
                // Place never run without it.
                enabled = false;
                return;
            }
            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            foreach (Ring ring in _rings.Values)
            {
                if (ring.Line != null)
                {
                    Destroy(ring.Line.gameObject);
                }
            }
            if (_preview != null && _preview.Line != null)
            {
                Destroy(_preview.Line.gameObject);
            }
            if (_ghost != null)
            {
                Destroy(_ghost);
            }
            // Only a material made here at runtime is destroyed; a RingMaterial asset is left
            // alone.
            if (_runtimeMaterial != null)
            {
                Destroy(_runtimeMaterial);
            }
        }

        private void LateUpdate()
        {
            if (_client == null)
            {
                // The client is looked up each frame until the bootstrap provides one, then kept.
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            }
            NetworkIdentity local = _client != null ? _client.LocalPlayer : null;
            PlayerController player = local != null ? local.GetComponent<PlayerController>() : null;
            ClaimTracker tracker = ClaimTracker.Instance;

            // All rings start the frame unseen; RingFor marks the ones still shown, and the rest
            // are destroyed below.
            foreach (Ring ring in _rings.Values)
            {
                ring.Seen = false;
            }

            // Placement and build mode count only for the owning pawn, and a seated player is
            // never treated as building.
            bool placing = player != null && player.IsOwner && player.IsPlacing;
            bool building = player != null && player.IsOwner && player.InBuildMode && !player.IsSeated;
            PlayerController.BeaconPlacement placement =
                placing ? player.Placement : default(PlayerController.BeaconPlacement);
            string scope = player != null && player.Identity != null ? player.Identity.ScopeKey ?? "" : "";
            RuntimeGrid grid = scope.Length > 0 ? NebulaChunks.GridFor(scope) : null;

            // If any of these is missing, no ring is marked seen, so every ring is destroyed this
            // frame.
            if (player != null && grid != null && tracker != null && SystemLayout.IsAnyPlanet(scope))
            {
                // The player's position is converted to absolute coordinates so it can be compared
                // with claim centres.
                Vector3 absolute = SystemLayout.ToAbsolute(grid, player.Identity.ToScope(player.transform.position));
                _crew.Clear();
                foreach (CrewRoster.SummaryMember member in player.CrewMembers)
                {
                    if (!string.IsNullOrEmpty(member.Identity))
                    {
                        _crew.Add(member.Identity);
                    }
                }
                // The fade distance is floored at 0.01 so the division below cannot be by zero.
                float fadeDistance = Mathf.Max(0.01f, ClaimCatalog.Default.BoundaryShowDistance);
                foreach (KnownClaim claim in tracker.Claims)
                {
                    if (claim.Kind != ClaimKind.Outpost || claim.Scope != scope)
                    {
                        continue;
                    }
                    float strength;
                    if (placing && placement.HasSpot)
                    {
                        // This is the gap between the edges of the two circles. For example, a
                        // claim 200 m away with radius 50 and a placement radius of 20 leaves a
                        // gap of 130, which is within 150, so the ring shows in full.
                        strength = claim.DistanceFrom(placement.Absolute.x, placement.Absolute.z) - claim.Radius -
                                   placement.Radius <= PlacingShowDistance ? 1f : 0f;
                    }
                    else if (building)
                    {
                        // The gap is measured from the player to the claim's edge; the ring is all
                        // or nothing.
                        strength = claim.DistanceFrom(absolute.x, absolute.z) - claim.Radius <= PlacingShowDistance
                            ? 1f
                            : 0f;
                    }
                    else
                    {
                        // The ring fades with distance from the edge, inside or outside. For
                        // example, with a fade distance of 20, a player 5 m from the edge gets
                        // strength 0.75, and one 20 m or more away gets 0.
                        strength = 1f - Mathf.Clamp01(
                            Mathf.Abs(claim.DistanceFrom(absolute.x, absolute.z) - claim.Radius) / fadeDistance);
                    }
                    // A skipped ring is not marked seen, so a ring that fades out is destroyed and
                    // later rebuilt.
                    if (strength <= 0.01f)
                    {
                        continue;
                    }
                    // Every relation except Stranger, such as an own or crew claim, uses OwnColor.
                    Color color = ClaimRules.RelationOf(in claim, player.CrewIdentity, _crew) == ClaimRelation.Stranger
                        ? OtherColor
                        : OwnColor;
                    // Y is passed as 0, because Shape takes each sample's height from the terrain.
                    Ring ring = RingFor(claim.Id, claim.Scope, new Vector3(claim.X, 0f, claim.Z), claim.Radius);
                    Place(ring, grid, color, strength);
                }
            }

            _gone.Clear();
            foreach (KeyValuePair<ulong, Ring> pair in _rings)
            {
                if (pair.Value.Seen)
                {
                    continue;
                }
                if (pair.Value.Line != null)
                {
                    Destroy(pair.Value.Line.gameObject);
                }
                _gone.Add(pair.Key);
            }
            foreach (ulong id in _gone)
            {
                _rings.Remove(id);
            }

            // The preview needs a chosen spot and a grid; otherwise it is hidden.
            UpdatePreview(placing && placement.HasSpot && grid != null, placement, scope, grid);
        }

        /// <summary>Shows or hides the planned claim's ring and the beacon ghost.</summary>
        private void UpdatePreview(bool show, PlayerController.BeaconPlacement placement, string scope, RuntimeGrid grid)
        {
            if (!show)
            {
                if (_preview != null && _preview.Line != null)
                {
                    // The preview ring and ghost are disabled rather than destroyed, so they are
                    // reused the next time a spot is chosen.
                    _preview.Line.enabled = false;
                }
                if (_ghost != null)
                {
                    _ghost.SetActive(false);
                }
                return;
            }
            Color color = placement.Valid ? OwnColor : OtherColor;
            if (_preview == null || _preview.Line == null)
            {
                _preview = new Ring { Line = CreateLine("Claim preview"), ClaimId = PreviewId };
            }
            Vector3 center = new Vector3(placement.Absolute.x, 0f, placement.Absolute.z);
            // The square of 0.0025 is a 5 cm change in centre, which is the threshold for
            // resampling.
            if (_preview.Scope != scope || (_preview.Center - center).sqrMagnitude > 0.0025f ||
                !Mathf.Approximately(_preview.Radius, placement.Radius))
            {
                Shape(_preview, scope, center, placement.Radius);
            }
            _preview.Line.enabled = true;
            Place(_preview, grid, color, 1f);

            GameObject ghost = Ghost();
            if (ghost == null)
            {
                return;
            }
            ghost.SetActive(true);
            ghost.transform.SetPositionAndRotation(placement.Position, Quaternion.Euler(0f, placement.Yaw, 0f));
            // The ghost uses the same valid or invalid colour as the ring, at 60% brightness.
            Tint(_ghostRenderers, color * 0.6f);
        }

        /// <summary>The ring for a claim, made or reshaped as needed, and marked seen this frame.</summary>
        private Ring RingFor(ulong claimId, string scope, Vector3 center, float radius)
        {
            // A ring whose line has been destroyed is rebuilt in the same way as a new ring.
            if (!_rings.TryGetValue(claimId, out Ring ring) || ring.Line == null)
            {
                ring = new Ring
                {
                    Line = CreateLine(string.Format("Claim boundary {0:x16}", claimId)),
                    ClaimId = claimId
                };
                _rings[claimId] = ring;
                Shape(ring, scope, center, radius);
            }
            else if (ring.Scope != scope || (ring.Center - center).sqrMagnitude > 0.0025f ||
                     !Mathf.Approximately(ring.Radius, radius))
            {
                Shape(ring, scope, center, radius);
            }
            ring.Seen = true;
            return ring;
        }

        /// <summary>Samples the ring's circle on the ground, relative to its centre.</summary>
        private static void Shape(Ring ring, string scope, Vector3 center, float radius)
        {
            ring.Scope = scope;
            ring.Center = center;
            ring.Radius = radius;
            LineRenderer line = ring.Line;
            line.positionCount = Segments;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                // Sin drives x and cos drives z, so the first sample lies straight along +z from
                // the centre.
                float x = center.x + Mathf.Sin(angle) * radius;
                float z = center.z + Mathf.Cos(angle) * radius;
                float y = SystemLayout.Height(scope, x, z) + Lift;
                // X and z are relative to the centre, but y is the absolute ground height plus
                // Lift; Place supplies the matching vertical offset.
                line.SetPosition(i, new Vector3(x - center.x, y, z - center.z));
            }
        }

        /// <summary>Moves the ring into the grid's frame and tints it.</summary>
        private void Place(Ring ring, RuntimeGrid grid, Color color, float strength)
        {
            Vector3 framed = SystemLayout.ToFrame(grid, ring.Center);
            // The transform takes the framed centre minus the centre's height, so the absolute
            // sample heights land in the grid's frame.
            ring.Line.transform.position = new Vector3(framed.x, framed.y - ring.Center.y, framed.z);
            // For example, strength 0.5 scales the colour by 0.4 and sets alpha to 0.5.
            Color tint = color * (Strength * Mathf.Clamp01(strength));
            tint.a = Mathf.Clamp01(strength);
            _block.Clear();
            _block.SetColor(BaseColorId, tint);
            _block.SetColor(ColorId, tint);
            ring.Line.SetPropertyBlock(_block);
        }

        private LineRenderer CreateLine(string lineName)
        {
            GameObject go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Material();
            // Loop closes the circle between the last sample and the first.
            line.loop = true;
            // Local-space points let Place move the whole ring without sampling it again.
            line.useWorldSpace = false;
            line.widthMultiplier = Width;
            line.numCornerVertices = 0;
            line.numCapVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>A collider-free copy of the beacon prefab's model in the ring material, or null.</summary>
        private GameObject Ghost()
        {
            if (_ghost != null)
            {
                return _ghost;
            }
            TellatiaGameMode mode = TellatiaGameMode.Instance;
            GameObject prefab = mode != null ? mode.ClaimBeaconPrefab : null;
            // The ghost needs a child named "Model" on the prefab; without one, only the preview
            // ring shows.
            Transform model = prefab != null ? prefab.transform.Find("Model") : null;
            if (model == null)
            {
                return null;
            }
            _ghost = Instantiate(model.gameObject, transform);
            _ghost.name = "Claim beacon ghost";
            // Colliders are removed so the ghost does not take part in physics or raycasts.
            foreach (Collider collider in _ghost.GetComponentsInChildren<Collider>(true))
            {
                Destroy(collider);
            }
            _ghostRenderers = _ghost.GetComponentsInChildren<Renderer>(true);
            Material material = Material();
            foreach (Renderer ghostRenderer in _ghostRenderers)
            {
                // Every material slot is replaced by the ring material, so the tint covers the
                // whole model.
                Material[] materials = new Material[ghostRenderer.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = material;
                }
                ghostRenderer.sharedMaterials = materials;
                ghostRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            return _ghost;
        }

        private void Tint(Renderer[] renderers, Color color)
        {
            if (renderers == null)
            {
                return;
            }
            _block.Clear();
            _block.SetColor(BaseColorId, color);
            _block.SetColor(ColorId, color);
            foreach (Renderer target in renderers)
            {
                if (target != null)
                {
                    target.SetPropertyBlock(_block);
                }
            }
        }

        private Material Material()
        {
            if (RingMaterial != null)
            {
                return RingMaterial;
            }
            if (_runtimeMaterial == null)
            {
                // Falls back to a built-in unlit shader when the URP one cannot be found.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                _runtimeMaterial = new Material(shader);
            }
            return _runtimeMaterial;
        }

        /// <summary>
        /// Stores the shape parameters that the ring was last sampled with, so callers can tell
        /// when to resample. Seen is the per-frame keep-alive mark.
        /// </summary>
        private sealed class Ring
        {
            public LineRenderer Line;
            public ulong ClaimId;
            public string Scope;
            public Vector3 Center;
            public float Radius;
            public bool Seen;
        }
    }
}
