using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// Plays a transition over the local pawn whose ship has started a journey: a FORWARD JUMP flies the authored
    /// hyperspace tunnel (VattalusAssets' URP hyperspace prefab and its loop) around the ship until the stars return
    /// at the far end; a RE-ENTRY shakes the ship, glows it orange and holds an arrival fade over the new area.
    /// Verbs are never gameplay (sim_spec §5), so this is presentation over data the server already publishes
    /// (TravelPhase, GalaxySystem.Star); the tunnel prefab is authored content wired by WorldSetup.
    ///
    /// Transitions, never an always-displayed veil: because TravelPhase alone cannot tell a forward jump's end from
    /// its start (both are Idle, at different places), each transition remembers where it began and ends only once
    /// the ship is no longer there, after a hold proportional to its own complexity.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class TravelOverlay : MonoBehaviour
    {
        /// <summary>The forward-jump tunnel, a URP prefab of builtin-shader particle shells around a light volume.</summary>
        [Tooltip("A URP hyperspace prefab (VattalusAssets/HyperspaceEffects/_URP/Prefabs). WorldSetup fills it.")]
        public GameObject TunnelPrefab;

        /// <summary>The tunnel's own engine loop.</summary>
        [Tooltip("The tunnel's loop (VattalusAssets/HyperspaceEffects/SoundEffects/Hyperspace_Loop1.wav). WorldSetup fills it.")]
        public AudioClip TunnelLoop;

        /// <summary>The tunnel's reach into the star's colour, over the asset's own one-colour-per-pair look.</summary>
        public const float WarpTint = 0.55f;

        /// <summary>The longest a jump or arrival is allowed to run before the overlay gives up on it.</summary>
        public const float TimeoutSeconds = 25f;

        /// <summary>The shortest re-entry that counts as arriving: long enough to have left the last scope.</summary>
        public const float ReEntryMinSeconds = 1.5f;

        // Duration tokens (docs/ui-design/02-motion-and-speed.md); the literals below are the fallbacks when the
        // sheet is not visible. The tunnel and the re-entry heat take over when the theme defines them.
        private const string TokenFade = "--hv-dur-travel-fade";
        private const string TokenFlash = "--hv-dur-travel-flash";
        private const string TokenTunnel = "--hv-dur-travel-tunnel";
        private const string TokenHold = "--hv-dur-travel-hold";
        private const string TokenHeat = "--hv-dur-reentry-heat";
        private const string TokenShake = "--hv-reentry-shake";

        private NebulaClient _client;
        private VisualElement _root;
        private VisualElement _fade, _flash, _heat;

        private Mode _mode = Mode.None;
        private Stage _stage;
        private float _started;
        private string _fromScope;
        private Vector3 _fromAbsolute;
        private bool _hasFromAbsolute;

        /// <summary>Real-space distance that counts as having left the place the transition began in.</summary>
        private const float ArrivedDistance = 500f;

        /// <summary>How long the ship may sit Idle off any course before the transition is judged over.</summary>
        private const float IdleGraceSeconds = 1f;
        private float _idleSince = -1f;

        // Levels 0..1, moved toward their stage's target each frame; nothing resets, nothing is "always on".
        private float _tunnel, _heatLevel, _fadeLevel, _flashLevel;

        /// <summary>The tunnel loop's full volume.</summary>
        [Range(0f, 1f)]
        public float TunnelVolume = 0.8f;

        [Tooltip("The loop's volume during a warp between systems, as a share of TunnelVolume: a quiet bed the crew can talk over.")]
        [Range(0f, 1f)]
        public float WarpLoopShare = 0.4f;

        private Tunnel _shell;
        private AudioSource _loop;
        private bool _warping;

        /// <summary>The star a forward jump is going toward, as tunnel tint.</summary>
        private Color _tint;

        /// <summary>True while a transition is running or winding down.</summary>
        public bool Playing => _mode != Mode.None;

        private void Awake()
        {
            // Outside a client, or on a bot run, the document and the overlay are both switched
            // off, so no UI or effect is ever built.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        private void OnDisable()
        {
            // Clearing the shake here means a disabled overlay leaves no trembling camera. The
            // tunnel is destroyed so it is rebuilt fresh on the next jump.
            FirstPersonCamera.ShakeDegrees = 0f;
            _shell?.Destroy();
            _shell = null;
        }

        private bool Bind()
        {
            UIDocument document = GetComponent<UIDocument>();
            _root = document.rootVisualElement?.Q("travel");
            if (_root == null)
            {
                return false;
            }
            _fade = _root.Q("travel-fade");
            _flash = _root.Q("travel-flash");
            _heat = _root.Q("travel-heat");
            // Opacity is changed every frame on these elements, so they are hinted as dynamic.
            foreach (VisualElement element in new[] { _fade, _flash, _heat })
            {
                element.usageHints = UsageHints.DynamicTransform;
            }
            // Rebinding to a new panel drops any running transition and zeroes every level, so the
            // UI starts hidden.
            _mode = Mode.None;
            _tunnel = _heatLevel = _fadeLevel = _flashLevel = 0f;
            Apply();
            return true;
        }

        /// <summary>A duration token off the theme, in seconds; the given fallback when the sheet hides it.</summary>
        private float Token(string token, float fallback)
        {
            // A token that is missing or not positive gives the fallback, so no duration is ever
            // zero. That keeps the dt / duration divisions in Update finite.
            float value = _root != null ? MotionTokens.Seconds(_root, token) : 0f;
            return value > 0f ? value : fallback;
        }

        private void Update()
        {
            if (_root == null || _root.panel == null)
            {
                // The panel may not exist yet or may have been rebuilt. Binding is retried every
                // frame until the root element is found.
                if (!Bind())
                {
                    return;
                }
            }

            if (_client == null)
            {
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            }
            NetworkIdentity pawn = _client != null ? _client.LocalPlayer : null;
            PlayerController player = pawn != null ? pawn.GetComponent<PlayerController>() : null;
            // A ship the pawn is aboard and steering. The pilot's autopilot clears the travel course locally the
            // instant jump/hyperspace is pressed, but the crew replicate the same destination, so a crewmate's menu
            // must not hide a transition its pilot's ship is still flying.
            ShipController local = player != null && !player.Autopilot ? player.ShipAboard() : null;
            TravelPhase phase = local != null ? local.TravelPhase : TravelPhase.Idle;
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;

            switch (_mode)
            {
                case Mode.None:
                    // A null player starts nothing. A re-entry phase picks the ReEntry mode, and
                    // Jumping or Warping picks Jump.
                    if (player != null && (phase == TravelPhase.Jumping || phase == TravelPhase.Warping || phase == TravelPhase.ReEntering))
                    {
                        Begin(phase == TravelPhase.ReEntering ? Mode.ReEntry : Mode.Jump, player, now);
                    }
                    break;
                default:
                    Advance(player, phase, now);
                    break;
            }

            // This is read by the tunnel loop in the same frame to lower its volume while warping.
            _warping = phase == TravelPhase.Warping;

            // Levels walk toward their stage's targets; the easing reads elapsed time, so frame rate cannot change
            // how a transition runs.
            float tunnelTarget = _mode == Mode.Jump && _stage == Stage.Travelling ? 1f : 0f;
            // The step is dt divided by the duration, so a level crosses 0..1 in that many seconds
            // whatever the frame rate. At 60 fps with a 0.9 s tunnel, each frame moves it about
            // 0.0185.
            _tunnel = Mathf.MoveTowards(_tunnel, tunnelTarget, dt / Token(TokenTunnel, 0.9f));

            float heatTarget = _mode == Mode.ReEntry && _stage == Stage.Travelling ? 1f : 0f;
            // Heat rises over the heat duration but falls over the shorter fade duration, so the
            // glow leaves faster than it builds.
            float heatDuration = heatTarget > _heatLevel ? Token(TokenHeat, 1.2f) : Token(TokenFade, 0.4f);
            _heatLevel = Mathf.MoveTowards(_heatLevel, heatTarget, dt / heatDuration);

            float fadeTarget = _mode == Mode.ReEntry && _stage == Stage.Arriving ? 1f : 0f;
            // The arrival veil closes in half the fade time (0.2 s by default) and opens over the
            // full time (0.4 s), so the new area is covered quickly.
            float fadeDuration = fadeTarget > _fadeLevel ? Token(TokenFade, 0.4f) * 0.5f : Token(TokenFade, 0.4f);
            _fadeLevel = Mathf.MoveTowards(_fadeLevel, fadeTarget, dt / fadeDuration);

            _flashLevel = Mathf.MoveTowards(_flashLevel, 0f, dt / Token(TokenFlash, 0.4f));

            // The new area arrives once it is fully hidden, and its veil lifts from behind the flash.
            if (_mode == Mode.ReEntry && _stage == Stage.Arriving && _fadeLevel >= 1f)
            {
                _stage = Stage.Revealing;
            }

            // A transition goes back to None only after every level has reached zero. If it
            // returned early, Begin could restart it while the old tunnel, heat or flash was still
            // showing.
            if (_mode != Mode.None && (_stage == Stage.Revealing || _stage == Stage.WindingDown)
                && _tunnel <= 0f && _heatLevel <= 0f && _fadeLevel <= 0f && _flashLevel <= 0f)
            {
                _mode = Mode.None;
            }
            Apply();
        }

        private enum Mode { None, Jump, ReEntry }
        private enum Stage { Travelling, Arriving, Revealing, WindingDown }

        private void Begin(Mode mode, PlayerController pawn, float now)
        {
            _mode = mode;
            _stage = Stage.Travelling;
            _started = now;
            _idleSince = -1f;
            _fromScope = pawn.Identity.ScopeKey;
            ShipController ship = pawn.ShipAboard();
            _hasFromAbsolute = ship != null;
            if (ship != null)
            {
                _fromAbsolute = TravelRules.AbsoluteOf(ship);
            }
            // The star's authored colour does not itself glow, and nothing authored in this loop turns it into
            // light; so the tunnel is painted with it instead.
            GalaxySystem destination = ship != null && ship.PendingTravelAction == TravelAction.SystemJump
                ? ship.CourseStep.System : null;
            _tint = destination != null ? destination.Star.Color : Color.clear;
            // If a tunnel already exists, it is repainted here. A tunnel made later takes _tint
            // when it is created.
            _shell?.SetTint(_tint, WarpTint);
            NebulaLog.Info($"[travel] transition: {mode} from {_fromScope}");
        }

        private void Advance(PlayerController pawn, TravelPhase phase, float now)
        {
            // Only the Travelling stage waits on the world. The later stages finish from the level
            // easing in Update alone.
            if (_stage != Stage.Travelling)
            {
                return;
            }
            // Warping restarts the clock every frame, so both the timeout and the arrival hold
            // count only from the frame the warp stops. Clearing _idleSince keeps a warp from
            // being treated as idle time.
            if (phase == TravelPhase.Warping)
            {
                // A flight between systems is steered for minutes; it must not be judged on the arrival clock,
                // so the clock holds until the warp ends.
                _started = now;
                _idleSince = -1f;
                return;
            }

            // A jump or a re-entry is over once the pawn is a different ship in a different scope, or the same
            // ship has moved clear of where it began, and it has stayed there a moment; after a hold that
            // guarantees the transition its complexity.
            ShipController ship = pawn != null ? pawn.ShipAboard() : null;
            // Arrival has two routes: a change of scope alone is enough, or the same ship in the
            // pawn's own scope has moved more than ArrivedDistance from where the transition
            // began. Squared lengths are compared (500² = 250000) so no square root is taken each
            // frame.
            bool arrived = pawn != null
                && (pawn.Identity.ScopeKey != _fromScope
                    || (_hasFromAbsolute && ship != null && pawn.Identity.ScopeKey == ship.Identity.ScopeKey
                        && (TravelRules.AbsoluteOf(ship) - _fromAbsolute).sqrMagnitude > ArrivedDistance * ArrivedDistance));
            float elapsed = now - _started;
            if (arrived)
            {
                // A jump must have lasted its hold (2 s by default) and a re-entry at least
                // ReEntryMinSeconds before either may end. An arrival seen earlier is rechecked on
                // later frames rather than dropped.
                float hold = _mode == Mode.Jump ? Token(TokenHold, 2f) : ReEntryMinSeconds;
                if (elapsed < hold)
                {
                    return;
                }
                // A jump ends with a full flash that then fades on its own. A re-entry goes to
                // Arriving instead, where the fade has to cover the screen completely before the
                // new area is shown.
                if (_mode == Mode.Jump)
                {
                    _flashLevel = 1f;
                    _stage = Stage.Revealing;
                }
                else
                {
                    _stage = Stage.Arriving;
                }
                NebulaLog.Info($"[travel] transition: arrived in {pawn.Identity.ScopeKey} after {elapsed:0.0}s");
                return;
            }

            // A forward jump that never starts (you do not move), a journey with no destination or no ship, and a
            // slow charge all end the transition too; so does one that has been Idle off any course for a moment,
            // which is what a lost transfer or a player who turned back without jumping looks like.
            bool idle = phase == TravelPhase.Idle || phase == TravelPhase.Charging;
            if (!idle)
            {
                _idleSince = -1f;
            }
            else if (_idleSince < 0f)
            {
                _idleSince = now;
            }
            // A missing pawn ends the transition at once. Otherwise the transition ends after more
            // than IdleGraceSeconds of unbroken idle, or after TimeoutSeconds since the clock was
            // last restarted.
            if (pawn == null || (idle && now - _idleSince > IdleGraceSeconds) || elapsed > TimeoutSeconds)
            {
                _stage = Stage.WindingDown;
                NebulaLog.Info($"[travel] transition: {_mode} ended without arriving; winding down");
            }
        }

        private void Apply()
        {
            SetOpacity(_fade, Ease(_fadeLevel));
            SetOpacity(_flash, Ease(_flashLevel));
            // The heat is not an even glow: a slow flicker over it keeps hull and void reading as natural light.
            SetOpacity(_heat, Ease(_heatLevel) * (0.85f + 0.15f * Mathf.PerlinNoise(Time.unscaledTime * 3f, 0.5f)));
            // The trembling is the re-entry's, wherever it happens.
            FirstPersonCamera.ShakeDegrees = _root != null
                ? Ease(_heatLevel) * MotionTokens.Number(_root, TokenShake)
                : 0f;
            ApplyTunnel();
        }

        /// <summary>S-curve eased 0→1 input into a value whose ends meet zero and one with no jump in speed.</summary>
        private static float Ease(float t)
        {
            // Smoothstep: 0 → 0, 0.25 → 0.156, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        private static void SetOpacity(VisualElement element, float opacity)
        {
            // The style is written only when the value has changed, which avoids restyling the
            // panel every frame.
            if (element != null && !Mathf.Approximately(element.resolvedStyle.opacity, opacity))
            {
                element.style.opacity = opacity;
            }
        }

        /// <summary>Shows or hides the tunnel and its loop in step with the forward jump's level.</summary>
        private void ApplyTunnel()
        {
            float level = Ease(_tunnel);
            // At zero level the tunnel is hidden and the loop stopped, but both are kept so the
            // next jump can reuse them.
            if (level <= 0f)
            {
                if (_shell != null)
                {
                    _shell.Show(false);
                }
                if (_loop != null && _loop.isPlaying)
                {
                    _loop.Stop();
                }
                return;
            }
            Camera camera = Camera.main;
            // Without a main camera there is nowhere to place the tunnel, so the loop is also left
            // alone for that frame.
            if (camera == null)
            {
                return;
            }
            if (_shell == null && TunnelPrefab != null)
            {
                _shell = Tunnel.Create(TunnelPrefab);
                _shell.SetTint(_tint, WarpTint);
            }
            if (_shell != null)
            {
                _shell.Show(true);
                // In local space, from the camera onwards, the way the prefab was authored.
                PlayerController player = _client != null && _client.LocalPlayer != null
                    ? _client.LocalPlayer.GetComponent<PlayerController>() : null;
                ShipController ship = player != null ? player.ShipAboard() : null;
                // The tunnel is centred on the camera but turned with the ship when there is one,
                // so it runs along the ship's heading rather than the view direction.
                _shell.Place(camera.transform.position, ship != null ? ship.transform.rotation : camera.transform.rotation);
                _shell.SetLevel(level);
            }

            if (TunnelLoop != null)
            {
                if (_loop == null)
                {
                    // The source is added once and kept for the overlay's life. After that it is
                    // only started, stopped and turned up or down.
                    _loop = gameObject.AddComponent<AudioSource>();
                    _loop.clip = TunnelLoop;
                    _loop.loop = true;
                    _loop.playOnAwake = false;
                    _loop.spatialBlend = 0f;       // The ship's hum, heard played inside it.
                    _loop.dopplerLevel = 0f;       // The ship moves about itself; nothing goes past it.
                }
                if (!_loop.isPlaying)
                {
                    _loop.Play();
                }
                // At full level while warping, the volume is 0.8 × 0.4 = 0.32. Otherwise it scales
                // with the eased level up to TunnelVolume.
                _loop.volume = level * TunnelVolume * (_warping ? WarpLoopShare : 1f);
            }
        }

        /// <summary>
        /// The forward jump's hyperspace, built from VattalusAssets' authored URP prefab: particle shells around a
        /// light volume. The prefab's HyperspaceEffectController (whose only job is a one-second scripted fade) is
        /// removed; its shell renderer and light source are driven here on TravelPhase.
        /// </summary>
        private sealed class Tunnel
        {
            // Over the game's own clouds and transparent materials (2500), under its UI (3000): the tunnel is the
            // world around you, nothing placed in it draws through it.
            private const int ShellRenderQueue = 2900;

            private GameObject _root;
            private Renderer _renderer;
            private Material _material;
            private Light _light;
            private float _opacity = 0.5f;
            private Color _light1, _light2, _lightColor;
            private Color _tint1, _tint2, _tintLight;

            public static Tunnel Create(GameObject prefab)
            {
                // The shell is built inside a parent that is switched off, so nothing's Awake runs before the
                // controller is removed.
                GameObject holder = new GameObject("Hyperspace (building)");
                holder.SetActive(false);
                GameObject root = Object.Instantiate(prefab, holder.transform);
                Tunnel tunnel = new Tunnel { _root = root };
                HyperspaceEffectController controller = root.GetComponentInChildren<HyperspaceEffectController>(true);
                if (controller != null)
                {
                    tunnel._renderer = controller.hyperspaceShellRenderer;
                    tunnel._light = controller.hyperspaceLightSource;
                    // DestroyImmediate is used, not Destroy: a deferred Destroy would leave the
                    // controller in place until the end of the frame, after the root has been
                    // activated.
                    Object.DestroyImmediate(controller);   // Its one-second scripted fade would fight this overlay's.
                }
                if (tunnel._renderer == null)
                {
                    tunnel._renderer = root.GetComponentInChildren<Renderer>(true);
                }
                if (tunnel._light == null)
                {
                    tunnel._light = root.GetComponentInChildren<Light>(true);
                }
                // Kept, but let loose: it stops being a flight effect and becomes a backdrop around the viewer.
                root.transform.SetParent(null, false);
                root.name = "Hyperspace tunnel";
                Object.Destroy(holder);

                if (tunnel._renderer != null)
                {
                    // A private copy of the shell material: the shader's own authoring is where the look comes from,
                    // and the colour and level below are driven on that copy alone.
                    tunnel._material = tunnel._renderer.material;
                    // The render queue sits above transparent geometry (2500) and below overlays
                    // (3000), so world transparents draw under the tunnel.
                    tunnel._material.renderQueue = ShellRenderQueue;
                    if (tunnel._material.HasProperty("_ShellOpacity_Value"))
                    {
                        // The authored opacity is read before anything is driven, because SetLevel
                        // scales from it. If the property is missing, it stays 0.5.
                        tunnel._opacity = tunnel._material.GetFloat("_ShellOpacity_Value");
                    }
                    if (tunnel._material.HasProperty("_Light1_Color"))
                    {
                        tunnel._light1 = tunnel._material.GetColor("_Light1_Color");
                    }
                    if (tunnel._material.HasProperty("_Light2_Color"))
                    {
                        tunnel._light2 = tunnel._material.GetColor("_Light2_Color");
                    }
                    if (tunnel._material.HasProperty("_FlashingColor"))
                    {
                        // The shell's own in-and-out flash, which the transition here does not ask for.
                        tunnel._material.SetColor("_FlashingColor", Color.black);
                    }
                }
                if (tunnel._light != null)
                {
                    tunnel._lightColor = tunnel._light.color;
                }
                // This starts untinted so that _tint1 and _tint2 hold the authored colours before
                // any SetLevel call.
                tunnel.SetTint(Color.clear, 0f);

                // The tunnel is created hidden. ApplyTunnel shows it only while the level is above
                // zero.
                root.SetActive(false);
                return tunnel;
            }

            /// <summary>Paints the authored pair at an amount between themselves and the given colour.</summary>
            public void SetTint(Color color, float amount)
            {
                // A clear colour or a zero amount keeps the authored colours exactly. It also
                // covers a jump with no destination star.
                bool keep = color.a <= 0f || amount <= 0f;
                _tint1 = keep ? _light1 : Toward(_light1, color, amount);
                _tint2 = keep ? _light2 : Toward(_light2, color, amount);
                _tintLight = keep ? _lightColor : Toward(_lightColor, color, amount);
            }

            /// <summary>
            /// Shifts a shell colour toward another at the first one's own brightness, so a dim star still reads
            /// next to the other pair.
            /// </summary>
            private static Color Toward(Color from, Color to, float amount)
            {
                float reference = Mathf.Max(from.r, Mathf.Max(from.g, from.b));
                // The floor of 0.001 avoids dividing by zero for a black target.
                float scale = Mathf.Max(0.001f, Mathf.Max(to.r, Mathf.Max(to.g, to.b)));
                // The target hue is rescaled to the source's brightest channel. For example, from
                // (0.2, 0.4, 0.8) toward (1, 0.5, 0) gives (0.8, 0.4, 0), and at 0.55 this lerps
                // to about (0.53, 0.4, 0.36).
                Color adjusted = new Color(to.r / scale * reference, to.g / scale * reference, to.b / scale * reference, from.a);
                return Color.Lerp(from, adjusted, amount);
            }

            /// <summary>Shows or hides the whole tunnel.</summary>
            public void Show(bool show)
            {
                if (_root != null && _root.activeSelf != show)
                {
                    _root.SetActive(show);
                }
            }

            /// <summary>Positions the tunnel, in the same space it was authored in.</summary>
            public void Place(Vector3 position, Quaternion rotation)
            {
                if (_root != null)
                {
                    _root.transform.SetPositionAndRotation(position, rotation);
                }
            }

            /// <summary>Sets how full the effect is: 0 nothing to 1 authored.</summary>
            public void SetLevel(float level)
            {
                if (_material != null)
                {
                    // The shell reads as nothing at its inner threshold (-1) and as the authored streaks at its
                    // outer one (0), with nothing beyond; the opacity fades it as a whole between the two.
                    _material.SetFloat("_Transition", Mathf.Lerp(-1f, 0f, level));
                    _material.SetFloat("_ShellOpacity_Value", Mathf.Clamp01(_opacity * level));
                    // Colours are scaled by level as well as opacity, so the shell and its light
                    // dim together.
                    _material.SetColor("_Light1_Color", _tint1 * level);
                    _material.SetColor("_Light2_Color", _tint2 * level);
                }
                if (_light != null)
                {
                    _light.color = _tintLight * level;
                }
            }

            /// <summary>Destroys the tunnel and its private material.</summary>
            public void Destroy()
            {
                if (_root != null)
                {
                    Object.Destroy(_root);
                }
                if (_material != null)
                {
                    Object.Destroy(_material);
                }
            }
        }
    }
}
