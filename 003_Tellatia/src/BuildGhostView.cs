using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Draws the LOCAL player's building ghost, client side: ONE instance of the chosen
    /// piece's prefab at the targeted spot, without colliders, lights or shadows, tinted
    /// with the claim colours (own when the placement is valid, other when not). The
    /// placement itself lives on the player (<see cref="PlayerController.BuildGhost"/>);
    /// this behaviour only shows it, and hides it the moment no spot is targeted or the
    /// build mode closes.
    /// </summary>
    public sealed class BuildGhostView : MonoBehaviour
    {
        [Tooltip("Material for the ghost (an additive unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.")]
        public Material GhostMaterial;

        private const float Strength = 0.8f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private MaterialPropertyBlock _block;
        private Material _runtimeMaterial;
        private NebulaClient _client;

        // One ghost instance per piece type, built the first time that piece is chosen:
        // switching pieces shows the new ghost and hides the last.
        private readonly Dictionary<byte, (GameObject root, Renderer[] renderers)> _ghosts =
            new Dictionary<byte, (GameObject, Renderer[])>();
        private byte _shown;

        private void Start()
        {
            if (!NebulaRuntime.IsClient) { enabled = false; return; }
            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            foreach (var ghost in _ghosts.Values)
                if (ghost.root != null) Destroy(ghost.root);
            if (_runtimeMaterial != null) Destroy(_runtimeMaterial);
        }

        private void LateUpdate()
        {
            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            var local = _client != null ? _client.LocalPlayer : null;
            var player = local != null ? local.GetComponent<PlayerController>() : null;
            // Only the owned local player's placement is drawn; otherwise a default placement
            // hides the ghost.
            var placement = player != null && player.IsOwner ? player.BuildGhost : default;
            bool show = placement.Active && placement.HasSpot && placement.Def != null
                        && player.InBuildMode && !player.IsSeated && !player.IsIncapacitated;

            // Type 0 never belongs to a piece (ids run 1 to 255), so it stands for nothing shown.
            byte type = show ? placement.Def.Type : (byte)0;
            // Switching pieces or hiding deactivates the last ghost, which is kept for reuse.
            if (_shown != type && _shown != 0 && _ghosts.TryGetValue(_shown, out var last) && last.root != null)
                last.root.SetActive(false);
            _shown = type;
            if (!show) return;

            var ghost = GhostFor(placement.Def);
            if (ghost.root == null) return;
            ghost.root.SetActive(true);
            ghost.root.transform.SetPositionAndRotation(placement.Position, placement.Pose);

            // Both the URP _BaseColor and the legacy _Color are set so either shader family takes
            // the tint.
            var tint = (placement.Valid ? ClaimBoundaryView.OwnColor : ClaimBoundaryView.OtherColor) * Strength;
            _block.Clear();
            _block.SetColor(BaseColorId, tint);
            _block.SetColor(ColorId, tint);
            foreach (var renderer in ghost.renderers)
                if (renderer != null) renderer.SetPropertyBlock(_block);
        }

        private (GameObject root, Renderer[] renderers) GhostFor(BuildPieceDefinition def)
        {
            // A cached ghost whose root was destroyed is rebuilt.
            if (_ghosts.TryGetValue(def.Type, out var ghost) && ghost.root != null) return ghost;
            if (def.Prefab == null) return default;
            var root = Instantiate(def.Prefab, transform);
            root.name = "Build ghost (" + def.Id + ")";
            // Colliders go so the ghost cannot block the very placement it previews; lights go so
            // it does not light the scene.
            foreach (var collider in root.GetComponentsInChildren<Collider>(true)) Destroy(collider);
            foreach (var light in root.GetComponentsInChildren<Light>(true)) Destroy(light);
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var material = Material();
            foreach (var renderer in renderers)
            {
                var mats = new Material[renderer.sharedMaterials.Length];
                // Every submesh slot gets the ghost material so the property block tints the whole
                // model.
                for (int k = 0; k < mats.Length; k++) mats[k] = material;
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            ghost = (root, renderers);
            _ghosts[def.Type] = ghost;
            return ghost;
        }

        private Material Material()
        {
            if (GhostMaterial != null) return GhostMaterial;
            if (_runtimeMaterial == null)
            {
                // Falls back to the built-in unlit shader when the URP one is not found.
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                _runtimeMaterial = new Material(shader);
            }
            return _runtimeMaterial;
        }
    }
}
