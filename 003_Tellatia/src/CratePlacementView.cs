/*
 * While the local player's own pawn is placing a crate and has a spot, LateUpdate shows a cube at
 * the placement's centre, rotation and cell size, tinted by validity. Otherwise it hides the cube.
 * The cube is built on first use under this object and reused afterwards.
 */
using Nebula;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// Shows a crate being deployed: while the local player's pawn is placing a crate, a ghost
    /// box at its target, coloured by whether the placement is valid.
    /// </summary>
    public sealed class CratePlacementView : MonoBehaviour
    {
        /// <summary>The ghost's material (an additive unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.</summary>
        [Tooltip("The ghost's material (an additive unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.")]
        public Material GhostMaterial;

        /// <summary>
        /// Both colour properties are set so the tint reaches a URP Unlit shader (_BaseColor) or
        /// Unlit/Color (_Color).
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Scales the claim colour's RGB and sets its alpha, so a valid ghost gets OwnColor times
        /// 0.6 with alpha 0.6.
        /// </summary>
        private const float Strength = 0.6f;

        private GameObject _ghost;
        private Renderer _renderer;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Set only when no GhostMaterial is assigned, so OnDestroy frees only the material this
        /// component made.
        /// </summary>
        private Material _runtimeMaterial;
        private NebulaClient _client;

        private void Start()
        {
            // On non-clients the component disables itself, so LateUpdate never runs with a null
            // _block.
            if (!NebulaRuntime.IsClient) { enabled = false; return; }
            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            if (_ghost != null) Destroy(_ghost);
            if (_runtimeMaterial != null) Destroy(_runtimeMaterial);
        }

        private void LateUpdate()
        {
            // The client is cached once found and looked up again each frame until then.
            if (_client == null) _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            var me = _client != null ? _client.LocalPlayer : null;
            var pawn = me != null ? me.GetComponent<PlayerController>() : null;
            var placement = pawn != null && pawn.IsOwner ? pawn.CratePlacing : default;
            if (!placement.Active || !placement.HasSpot)
            {
                // The ghost is hidden rather than destroyed, so the next placement reuses it.
                if (_ghost != null) _ghost.SetActive(false);
                return;
            }
            var ghost = Ghost();
            ghost.SetActive(true);
            ghost.transform.SetPositionAndRotation(placement.Center, placement.Rotation);
            // The primitive cube is one unit per side, so this scale gives it the crate's cell
            // dimensions.
            ghost.transform.localScale = (Vector3)Crate.CellsOf(placement.Size);
            var colour = (placement.Valid ? ClaimBoundaryView.OwnColor : ClaimBoundaryView.OtherColor) * Strength;
            colour.a = Strength;
            _block.Clear();
            _block.SetColor(BaseColorId, colour);
            _block.SetColor(ColorId, colour);
            _renderer.SetPropertyBlock(_block);
        }

        private GameObject Ghost()
        {
            if (_ghost != null) return _ghost;
            _ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _ghost.name = "Crate ghost";
            _ghost.transform.SetParent(transform, false);
            // DestroyImmediate removes the collider at once, so the ghost never takes part in
            // physics in the frame it is made.
            Object.DestroyImmediate(_ghost.GetComponent<Collider>());
            _renderer = _ghost.GetComponent<Renderer>();
            _renderer.sharedMaterial = GhostMaterial != null
                ? GhostMaterial
                : _runtimeMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color"));
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            return _ghost;
        }
    }
}
