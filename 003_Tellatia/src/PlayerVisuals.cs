using Nebula;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// Everything a player's body does that is cosmetic.
    ///
    /// Nothing in here feeds back into anything authoritative:
    ///
    ///  - The body pose (leaned back, face down) is a local rotation of a
    ///    child transform, driven by the replicated dead and down flags.
    ///  - The hit flash is a property block, set when a health loss
    ///    arrives on a client.
    ///  - The worker attribution tint shows which worker owns the body
    ///    right now, only while debug worker colors are on.
    /// </summary>
    public sealed class PlayerVisuals : NetworkBehaviour
    {
        /// <summary>
        /// Both color names are set so the tint shows on URP Lit (_BaseColor) and on shaders that
        /// use _Color.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static bool _debugWorkerColors;
        static int _debugVersion;

        public Renderer Body;
        public Transform BodyRoot;
        public float HitFlashSeconds = 0.12f;

        PlayerController _controller;
        MaterialPropertyBlock _block;
        int _lastPose;
        float _flashUntil;
        bool _flashing;
        /// <summary>
        /// Starts at a value no worker index is expected to hold, so the first LateUpdate always
        /// applies a block.
        /// </summary>
        ushort _lastWorker = 65534;
        /// <summary>
        /// Starts at -1 while the version starts at 0, so the first frame always refreshes the
        /// tint.
        /// </summary>
        int _appliedDebugVersion = -1;

        /// <summary>
        /// World-space worker ownership display.
        ///
        /// Off by default, so normal rendered bodies keep their authored
        /// colors.
        /// </summary>
        public static bool DebugWorkerColors
        {
            get => _debugWorkerColors;
            set
            {
                _debugWorkerColors = value;
                // Bumping the version makes every body reapply its block on its next LateUpdate,
                // even though no per-body state changed.
                _debugVersion++;
            }
        }

        /// <summary>
        /// Resets the statics when a play session starts, so the toggle does not carry over when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _debugWorkerColors = false;
            _debugVersion = 0;
        }

        public override void OnNetworkSpawn()
        {
            _controller = GetComponent<PlayerController>();
            _block = new MaterialPropertyBlock();
            if (Body == null) Body = GetComponentInChildren<Renderer>();
            if (BodyRoot == null && Body != null) BodyRoot = Body.transform;

            // Subscribed here and unsubscribed on despawn, so a despawned body keeps no handler on
            // its controller.
            if (_controller != null)
                _controller.Health.OnValueChanged += OnHealthChanged;

            // The owner's own body is not drawn, but still casts its
            // shadow.
            if (IsOwner)
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                    renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }

        public override void OnNetworkDespawn()
        {
            if (_controller != null)
                _controller.Health.OnValueChanged -= OnHealthChanged;
        }

        private void OnHealthChanged(float from, float to)
        {
            // Only a loss reads as a hit.
            if (IsClient && to < from) _flashUntil = Time.time + HitFlashSeconds;
        }

        private void LateUpdate()
        {
            if (!IsClient || !IsSpawned || _block == null || Body == null || Identity == null) return;

            // Flash first: a hit blown out white, a worker tint when
            // worker attribution is on. A hit that happens while you are
            // looking at the tint (or with it off) still reads — the
            // flash overrides for a couple of frames and the attribution
            // returns the instant it ends.
            bool flashing = Time.time < _flashUntil;
            // The block is rebuilt only when the worker, the flash state or the debug toggle
            // changes, not every frame.
            if (Identity.OwnerWorkerIndex != _lastWorker || flashing != _flashing || _appliedDebugVersion != _debugVersion)
            {
                _lastWorker = Identity.OwnerWorkerIndex;
                _flashing = flashing;
                _appliedDebugVersion = _debugVersion;
                if (!flashing && !_debugWorkerColors)
                {
                    // Clearing the block brings back the material's authored colors.
                    Body.SetPropertyBlock(null);
                }
                else
                {
                    // Components above 1 blow the body out past white for the flash.
                    Color tint = flashing ? new Color(2f, 2f, 2f) : NebulaDebugOverlay.ColorForWorker(_lastWorker);
                    _block.Clear();
                    _block.SetColor(BaseColorId, tint);
                    _block.SetColor(ColorId, tint);
                    Body.SetPropertyBlock(_block);
                }
            }

            // The pose follows the replicated dead and down flags.
            bool dead = _controller != null && _controller.IsDead.Value;
            bool down = _controller != null && _controller.IsDown.Value;
            // Dead wins over down: 2 is dead, 1 is down, 0 is standing.
            int pose = dead ? 2 : down ? 1 : 0;
            // With no BodyRoot, _lastPose stays unchanged, so the check is repeated every frame.
            if (pose != _lastPose && BodyRoot != null)
            {
                _lastPose = pose;
                BodyRoot.localRotation = pose == 2 ? Quaternion.Euler(90f, 0f, 0f)
                                       : pose == 1 ? Quaternion.Euler(50f, 0f, 0f)
                                       : Quaternion.identity;
                BodyRoot.localPosition = pose == 2 ? new Vector3(0f, 0.4f, 0f)
                                       : pose == 1 ? new Vector3(0f, 0.6f, 0f)
                                       : new Vector3(0f, 1f, 0f);
            }
        }
    }
}
