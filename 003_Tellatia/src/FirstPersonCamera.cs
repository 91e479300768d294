/*
 * Drives the client's main camera each frame from the local player's pawn. With no pawn it shows a
 * spectator view, while incapacitated an overhead follow view, and when seated the seat's eye
 * anchor; otherwise it shows a first-person view. Client spawn and despawn events set and clear
 * the pawn, and PlayerController's static shot and damage events feed the hit jolts. In first
 * person, LateUpdate applies a decaying settle rotation after space changes, then adds the
 * movement feel from UpdateFeel and the step lag from UpdateStep. GameControls holds the actions
 * found in one input asset, which Start installs and Update reads for cursor locking.
 */
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    // Attach to the client's scene camera.
    public sealed class FirstPersonCamera : MonoBehaviour
    {
        /// <summary>
        /// World position the camera takes, looking at the origin, whenever there is no local pawn.
        /// </summary>
        public Vector3 SpectatorPosition = new Vector3(0f, 28f, -34f);
        /// <summary>
        /// Given to GameControls.Use in Start; a null is ignored there, so the asset already
        /// installed stays in use.
        /// </summary>
        [Tooltip("The game's input actions. Empty = whatever the local PlayerController handed to GameControls.")]
        public InputActionAsset Controls;

        [Tooltip("How quickly the view settles after the pawn's up changes at once (stepping into or out of a tilted ship), in seconds.")]
        public float SettleSeconds = 0.18f;
        [Tooltip("How the view moves on foot: the walking bob, the sprint's wider view, and the landing and hit jolts.")]
        public ViewFeelSettings Feel = new ViewFeelSettings();

        // Damage feedback shake, in degrees (amplitude). Driven by whoever wants
        // the camera to react to damage. Not synced.
        public static float ShakeDegrees;

        /// <summary>
        /// Fallback settings for the step lag, which still runs when Feel is null and the rest of
        /// the feel is skipped.
        /// </summary>
        static readonly ViewFeelSettings DefaultFeel = new ViewFeelSettings();

        Camera _camera;
        PlayerController _player;
        NebulaClient _client;
        Quaternion _settle = Quaternion.identity;   // The rotation left over from the last space change, decaying to identity.
        /// <summary>
        /// Camera rotation of the previous first-person frame, taken before feel and shake; a
        /// settle starts from it and hit directions are measured in it.
        /// </summary>
        Quaternion _lastView = Quaternion.identity;
        Container _lastSpace;
        /// <summary>
        /// Cleared whenever the last frame was not first person, so a space change never settles
        /// from a seat or spectator view.
        /// </summary>
        bool _hasView;
        /// <summary>
        /// A value of -1 means no base field of view has been captured yet (see ApplyFov).
        /// </summary>
        float _baseFov = -1f, _writtenFov = -1f;

        // The movement feel.
        bool _wasGrounded = true;
        /// <summary>
        /// Spring state for the sprint widening of the field of view, in degrees.
        /// </summary>
        float _fovOffset, _fovVelocity;
        /// <summary>
        /// Previous local position and its container for MeasureSpeed; while _hasLocal is false,
        /// the next frame only records a position.
        /// </summary>
        Vector3 _lastLocal; Container _lastLocalContainer; bool _hasLocal;
        /// <summary>
        /// Smoothed speed across the pawn's up plane, and its part along the pawn's forward.
        /// </summary>
        float _speed, _forwardSpeed;
        float _bobWeight, _bobPhase;
        /// <summary>
        /// Jolt springs: position in body space, rotation as Euler degrees.
        /// </summary>
        Vector3 _joltPos, _joltPosVelocity, _joltRot, _joltRotVelocity;
        /// <summary>
        /// _lowestFall holds the most negative vertical velocity seen while airborne, so it is the
        /// fastest fall.
        /// </summary>
        float _airborneSince, _lowestFall;
        /// <summary>
        /// Set while UpdateFeel runs and cleared by ResetFeel; hits are ignored while it is false.
        /// </summary>
        bool _feelActive;
        Quaternion _lastBody = Quaternion.identity;

        // The last hitting shot by another player that landed near the local player, matched to DamageTaken for the direction.
        const float ShotMatchSeconds = 0.75f;
        /// <summary>
        /// Starting at -10 keeps a damage event early in play from matching a shot, because
        /// Time.time + 10 exceeds ShotMatchSeconds.
        /// </summary>
        float _lastShotAt = -10f;
        Vector3 _lastShotFrom, _lastShotTo;

        // The step lag: the floor jumped under the feet, and the view follows it with a lag.
        float _stepLag;
        /// <summary>
        /// Local position of the previous frame, used to measure how far the floor height jumped.
        /// </summary>
        Vector3 _stepLast;
        Container _stepContainer;
        bool _hasStep;
        bool _stepWasGrounded;

        // True while the local player is in control and the cursor is free or the console is open.
        public bool CursorFree => _player != null && !_player.Autopilot
            && (Cursor.lockState != CursorLockMode.Locked || DevConsole.IsOpen);

        /// <summary>
        /// Runs at each play start, including when the editor skips domain reload, so a shake value
        /// does not carry over between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { ShakeDegrees = 0f; }

        /// <summary>
        /// Perlin noise centred on 0.5 is shifted and doubled, so pitch and yaw swing about
        /// ±ShakeDegrees and roll about half that; ShakeDegrees 2 gives up to roughly ±2° of pitch.
        /// Unscaled time keeps the shake moving while the time scale is zero, and the different
        /// sample offsets decorrelate the axes.
        /// </summary>
        static Quaternion Shake()
        {
            if (ShakeDegrees <= 0f) return Quaternion.identity;
            float t = Time.unscaledTime * 22f;
            return Quaternion.Euler(
                (Mathf.PerlinNoise(t, 0.1f) - 0.5f) * 2f * ShakeDegrees,
                (Mathf.PerlinNoise(0.3f, t) - 0.5f) * 2f * ShakeDegrees,
                (Mathf.PerlinNoise(t, 0.7f) - 0.5f) * ShakeDegrees);
        }

        void Start()
        {
            // Without a client the component disables itself, so neither Update nor LateUpdate
            // runs.
            if (!NebulaRuntime.IsClient) { enabled = false; return; }   // Dedicated
            _camera = Camera.main;
            GameControls.Use(Controls);

            // With no bootstrap instance no spawn event is heard, _player stays null, and
            // LateUpdate keeps the spectator view.
            _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            if (_client != null)
            {
                _client.LocalPlayerSpawned += OnLocalPlayer;
                _client.EntityDespawned += OnDespawned;
                if (_client.LocalPlayer != null) OnLocalPlayer(_client.LocalPlayer);    // Already here.
            }
            // These static events are subscribed whether or not a client exists, and OnDestroy
            // removes them to match.
            PlayerController.ShotFired += OnShotFired;
            PlayerController.DamageTaken += OnDamageTaken;

            if (_camera != null)
            {
                _camera.transform.position = SpectatorPosition;
                _camera.transform.LookAt(Vector3.zero);
            }
        }

        void OnDestroy()
        {
            if (_client != null)
            {
                _client.LocalPlayerSpawned -= OnLocalPlayer;
                _client.EntityDespawned -= OnDespawned;
            }
            PlayerController.ShotFired -= OnShotFired;
            PlayerController.DamageTaken -= OnDamageTaken;
            // Puts back the captured base so the sprint widening does not stay on the camera; this
            // is skipped if no base was ever captured.
            if (_camera != null && _baseFov > 0f) _camera.fieldOfView = _baseFov;
        }

        void OnLocalPlayer(NetworkIdentity identity)
        {
            _player = identity.GetComponent<PlayerController>();
            // Grabs the cursor on spawn unless the pawn is on autopilot.
            if (!_player.Autopilot) Cursor.lockState = CursorLockMode.Locked;
        }

        void OnDespawned(NetworkIdentity identity)
        {
            // Only the despawn of the local pawn clears it; other entities are ignored.
            if (_player != null && identity == _player.Identity) _player = null;
        }

        void Update()
        {
            // Cancel frees the cursor unless the game menu takes it; a click grabs it
            // again while the player is in control and the console is closed. Nothing
            // changes while the game menu or the join screen is up.
            if (GameControls.Ready && !GameMenu.IsOpen && !JoinScreen.IsVisible)
            {
                if (!GameMenu.Available && GameControls.Cancel.WasPressedThisFrame())
                    Cursor.lockState = CursorLockMode.None;
                else if (GameControls.Click.WasPressedThisFrame() && Cursor.lockState != CursorLockMode.Locked
                    && _player != null && !_player.Autopilot && !DevConsole.IsOpen) Cursor.lockState = CursorLockMode.Locked;
            }
            // Visibility follows the lock every frame, even while menus are open, so any code that
            // sets lockState also shows or hides the cursor.
            Cursor.visible = Cursor.lockState != CursorLockMode.Locked;
        }

        /// <summary>
        /// Unity calls this after every Update of the frame. The cases are checked in order: no
        /// pawn, incapacitated, seated with an anchor, then first person.
        /// </summary>
        void LateUpdate()
        {
            if (_camera == null) return;

            if (_player == null || _player.IsIncapacitated || _player.IsSeated)
            {
                _hasView = false;   // A seat or a fresh pawn: nothing to settle from.
                ResetStep();
            }

            if (_player == null)
            {
                ResetFeel();
                _camera.transform.position = SpectatorPosition;
                _camera.transform.LookAt(Vector3.zero);
                return;
            }

            if (_player.IsIncapacitated)
            {
                ResetFeel();
                // Fixed world offset, 6 units up and 6 back, looking at a point one unit above the
                // pawn.
                _camera.transform.position = _player.transform.position + new Vector3(0f, 6f, -6f);
                _camera.transform.LookAt(_player.transform.position + Vector3.up);
                return;
            }

            // Seated, the camera sits on the seat's eye anchor.
            ShipSeat seat = _player.IsSeated ? _player.Seat : null;
            // A seated pawn without an anchor falls through to the first-person path, where
            // UpdateFeel stands down because IsSeated is true.
            if (seat != null && seat.CameraAnchor != null)
            {
                ResetFeel();
                _camera.transform.position = seat.CameraAnchor.position;
                _camera.transform.rotation = seat.CameraAnchor.rotation * Quaternion.Euler(_player.ViewPitch, 0f, 0f) * Shake();
                return;
            }

            // Yaw and up come from the pawn's transform, and pitch from ViewPitch.
            Quaternion body = _player.transform.rotation * Quaternion.Euler(_player.ViewPitch, 0f, 0f);

            // Settle: when the pawn's space changes, the old view composed with the
            // inverse of the new one is kept and decays to nothing over SettleSeconds,
            // so the view eases rather than snaps. The lowest fall speed resets too.
            Container space = _player.Identity.Space;
            if (space != _lastSpace)
            {
                // This makes _settle * body equal _lastView on the frame of the change, so the
                // first frame still shows the old view; stepping into a ship tilted 20° leaves a
                // 20° settle that then decays.
                if (_hasView) _settle = _lastView * Quaternion.Inverse(body);
                _lastSpace = space;
                _lowestFall = 0f;
            }
            // The factor does not depend on frame rate. At 60 fps and 0.18 s it is about 0.088 per
            // frame; after 0.18 s about 37% of the offset remains, and after 0.54 s about 5%.
            // Max(0.01) avoids dividing by zero.
            _settle = Quaternion.Slerp(_settle, Quaternion.identity,
                1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, SettleSeconds)));

            // This rotation has no pitch, so feel offsets follow the pawn's yaw and up but not
            // looking up or down.
            Quaternion bodyWorld = _settle * _player.transform.rotation;
            _lastBody = bodyWorld;   // The reference a hit is measured against: the body, not the camera.
            // The feel uses a frame step capped at 0.1 s so one hitch does not throw the springs;
            // the settle above uses the uncapped deltaTime.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            UpdateFeel(dt, out Vector3 feelOffset, out Vector3 feelEuler);
            // The view lags a sudden step in the floor's height.
            feelOffset.y += UpdateStep(dt);

            // The feel offset is in body space and is turned into world space here.
            _camera.transform.position = _player.EyePosition + bodyWorld * feelOffset;
            _camera.transform.rotation = _settle * body;
            // Stored before feel and shake are added, so settles and hit directions use the steady
            // view.
            _lastView = _camera.transform.rotation;
            _camera.transform.rotation *= Quaternion.Euler(feelEuler) * Shake();
            _hasView = true;
        }

        void UpdateFeel(float dt, out Vector3 offset, out Vector3 euler)
        {
            offset = Vector3.zero;
            euler = Vector3.zero;
            // The feel is reset every frame while it may not run, which also returns the field of
            // view to its base. Feel is checked first because the lines below read it.
            if (Feel == null || Feel.ReduceMotion || _player.Autopilot || _player.IsSeated || Travelling())
            {
                ResetFeel();
                return;
            }
            _feelActive = true;
            MeasureSpeed(dt);

            bool grounded = _player.IsGrounded;
            float walk = _player.WalkSpeed, sprint = _player.SprintSpeed;
            float vy = _player.Identity.Motion.Velocity.y;

            if (!grounded)
            {
                // On the take-off frame, record the time and restart fall tracking.
                if (_wasGrounded) { _airborneSince = Time.time; _lowestFall = 0f; }
                // Falling speeds are negative: samples -3, -9 and -7 leave -9.
                _lowestFall = Mathf.Min(_lowestFall, vy);
            }
            else if (!_wasGrounded && Time.time - _airborneSince >= Feel.LandingMinAirSeconds
                && ViewFeel.LandingKick(-_lowestFall, Feel, out float dip, out float dipith))
            {
                // A landing counts only after LandingMinAirSeconds aloft. LandingKick gets the
                // fall as a positive speed (9 for -9), and when it returns true the dip and dipith
                // values are added to the spring velocities, so the springs shape the jolt.
                _joltPosVelocity.y -= dip;
                _joltRotVelocity.x += dipith;
            }
            _wasGrounded = grounded;

            // In the air the target amplitude is zero, so the bob fades out over BobFadeSeconds
            // instead of stopping.
            float amplitude = grounded ? ViewFeel.BobAmplitude(_speed, walk, sprint, Feel) : 0f;
            _bobWeight = ViewFeel.Approach(_bobWeight, amplitude, Feel.BobFadeSeconds, dt);
            // Once the bob has fully faded the phase returns to 0, so the next walk starts at the
            // cycle start. Otherwise it advances by π per step, so one 2π cycle spans two steps,
            // and it is wrapped to stay small.
            if (amplitude <= 0f && _bobWeight < 0.001f) _bobPhase = 0f;
            else _bobPhase = Mathf.Repeat(_bobPhase + Mathf.PI * ViewFeel.StepsPerSecond(_speed, walk, sprint, Feel) * dt, Mathf.PI * 2f);
            ViewFeel.Bob(_bobPhase, _bobWeight, Feel, out Vector3 bob, out float rocking, out float tilt);

            // Both springs pull their jolt back toward zero; the impulses come from landings and
            // hits.
            ViewFeel.StepSpring(ref _joltPos, ref _joltPosVelocity, Vector3.zero, Feel.PositionFrequency, Feel.PositionDamping, dt);
            ViewFeel.StepSpring(ref _joltRot, ref _joltRotVelocity, Vector3.zero, Feel.RotationFrequency, Feel.RotationDamping, dt);
            // Position is capped by length, rotation by each axis separately.
            _joltPos = Vector3.ClampMagnitude(_joltPos, Feel.MaxJoltOffset);
            float rotCap = Feel.MaxJoltDegrees;
            _joltRot = new Vector3(
                Mathf.Clamp(_joltRot.x, -rotCap, rotCap),
                Mathf.Clamp(_joltRot.y, -rotCap, rotCap),
                Mathf.Clamp(_joltRot.z, -rotCap, rotCap));

            offset = bob + _joltPos;
            // Rocking goes on pitch (x), tilt on roll (z).
            euler = new Vector3(rocking, 0f, tilt) + _joltRot;

            // No widening in build mode or with the game menu open; otherwise SprintFovDegrees is
            // scaled by how far forward speed sits into the sprint range.
            float target = _player.InBuildMode || GameMenu.IsOpen
                ? 0f : Feel.SprintFovDegrees * ViewFeel.SprintBlend(_forwardSpeed, walk, sprint);
            ViewFeel.StepSpring(ref _fovOffset, ref _fovVelocity, target, Feel.FovFrequency, 1f, dt);
            // Clamping keeps spring overshoot from narrowing below the base or going past full
            // widening; Max(0) keeps the range valid if the setting is negative.
            _fovOffset = Mathf.Clamp(_fovOffset, 0f, Mathf.Max(0f, Feel.SprintFovDegrees));
            ApplyFov(_fovOffset);
        }

        /// <summary>
        /// Speed comes from positions local to the pawn's container, so the motion of a ship
        /// carrying the pawn does not count as walking.
        /// </summary>
        void MeasureSpeed(float dt)
        {
            NetworkIdentity identity = _player.Identity;
            Container container = identity.Container;
            Vector3 local = identity.LocalPosition;
            Quaternion localRot = identity.LocalRotation;
            float speed = _speed, forward = _forwardSpeed;

            // Measured only with a previous sample in the same container; otherwise the previous
            // smoothed values stay the target.
            if (_hasLocal && container == _lastLocalContainer && dt > 0f)
            {
                // Projecting onto the plane normal to the pawn's up removes vertical motion, so
                // jumps and falls do not count as speed.
                Vector3 velocity = Vector3.ProjectOnPlane(local - _lastLocal, localRot * Vector3.up) / dt;
                // A correction to the position (a snapshot) must not read as a burst of speed.
                if (velocity.sqrMagnitude < 30f * 30f)
                {
                    speed = velocity.magnitude;
                    forward = Vector3.Dot(velocity, localRot * Vector3.forward);
                }
            }
            _lastLocal = local;
            _lastLocalContainer = container;
            _hasLocal = true;

            // Both values ease toward their targets over SpeedSmoothingSeconds.
            _speed = ViewFeel.Approach(_speed, speed, Feel.SpeedSmoothingSeconds, dt);
            _forwardSpeed = ViewFeel.Approach(_forwardSpeed, forward, Feel.SpeedSmoothingSeconds, dt);
        }

        /// <summary>
        /// Returns the vertical lag added to the camera offset. A height change feeds the lag only
        /// when the container is unchanged and the pawn was grounded, not jetpacking, on both
        /// frames.
        /// </summary>
        float UpdateStep(float dt)
        {
            NetworkIdentity identity = _player.Identity;
            Container container = identity.Container;
            Vector3 local = identity.LocalPosition;
            bool grounded = _player.IsGrounded && !_player.IsJetpacking;
            float stepUp = 0f, stepSpan = 0f;
            bool sameSpan = _hasStep && container == _stepContainer;
            if (sameSpan)
            {
                Vector3 step = local - _stepLast;
                stepUp = step.y;
                stepSpan = new Vector2(step.x, step.z).magnitude;
            }
            // Feel ?? DefaultFeel is needed because this runs even when Feel is null.
            _stepLag = ViewFeel.StepLag(_stepLag, stepUp, stepSpan, sameSpan && grounded && _stepWasGrounded, Feel ?? DefaultFeel, dt);
            _stepLast = local;
            _stepContainer = container;
            _stepWasGrounded = grounded;
            _hasStep = true;
            return _stepLag;
        }

        void ResetStep() { _stepLag = 0f; _hasStep = false; _stepContainer = null; }

        // While the ship aboard travels (other than warping), the view feel stands down.
        bool Travelling()
        {
            // The feel stands down only in a travel phase other than Idle and Warping.
            ShipController ship = _player.ShipAboard();
            return ship != null && ship.TravelPhase != TravelPhase.Idle && ship.TravelPhase != TravelPhase.Warping;
        }

        void ResetFeel()
        {
            _feelActive = false;
            _hasLocal = false;
            _speed = _forwardSpeed = 0f;
            _bobWeight = _bobPhase = 0f;
            _joltPos = _joltPosVelocity = _joltRot = _joltRotVelocity = Vector3.zero;
            _wasGrounded = true;
            _lowestFall = 0f;
            _fovOffset = _fovVelocity = 0f;
            // An offset of 0 writes the bare base field of view back.
            ApplyFov(0f);
        }

        // Writes the sprint widening on top of the camera's base field of view. A
        // field of view other than the one last written is taken as a new base.
        void ApplyFov(float offset)
        {
            if (_camera == null) return;
            // With base 60 and 64 written, a field of view set elsewhere to 75 does not match 64,
            // so 75 becomes the base and the widening goes on top of it. Approximately tolerates
            // float round-off of the value read back.
            if (_baseFov < 0f || !Mathf.Approximately(_camera.fieldOfView, _writtenFov)) _baseFov = _camera.fieldOfView;
            _writtenFov = _baseFov + offset;
            _camera.fieldOfView = _writtenFov;
        }

        // Remembers a hitting shot by another player that landed near the local
        // player, so the next hit taken gets its direction.
        void OnShotFired(PlayerController shooter, Vector3 from, Vector3 to, bool hit)
        {
            // Misses, shots by the local player, and shots fired with no pawn are ignored.
            if (!hit || _player == null || shooter == _player) return;
            Vector3 aimPoint = _player.transform.position + _player.transform.up;
            // Only shots ending within 1.5 units of a point one unit along the pawn's up from its
            // pivot are kept.
            if ((to - aimPoint).sqrMagnitude > 1.5f * 1.5f) return;
            _lastShotFrom = from;
            _lastShotTo = to;
            _lastShotAt = Time.time;
        }

        void OnDamageTaken(PlayerController victim, float amount)
        {
            if (!_feelActive || victim == null || victim != _player) return;
            float scale = ViewFeel.HitScale(amount, Feel);
            if (scale <= 0f) return;
            // Shooter-to-impact direction if the stamp is at most 0.75 s old; otherwise a zero
            // vector.
            Vector3 attacker = Time.time - _lastShotAt <= ShotMatchSeconds ? _lastShotTo - _lastShotFrom : Vector3.zero;
            _lastShotAt = -10f;                      // One hit, one stamp.
            // The turn is measured against the view, the push against the body.
            ViewFeel.HitKick(Quaternion.Inverse(_lastView) * attacker, scale, Feel, out Vector3 rotCam, out _);
            ViewFeel.HitKick(Quaternion.Inverse(_lastBody) * attacker, scale, Feel, out _, out Vector3 posBody);
            // Added as velocities, so the jolt springs shape and cap the hit.
            _joltRotVelocity += rotCam;
            _joltPosVelocity += posBody;
        }
    }

    // The game's input actions, looked up by path in the active asset.
    public static class GameControls
    {
        /// <summary>
        /// The asset that was last installed; null until Use succeeds.
        /// </summary>
        public static InputActionAsset Asset { get; private set; }
        public static bool Ready => Asset != null;

        public static InputAction Move { get; private set; }
        public static InputAction Look { get; private set; }
        public static InputAction Attack { get; private set; }
        public static InputAction Interact { get; private set; }
        public static InputAction Jump { get; private set; }
        public static InputAction Sprint { get; private set; }
        public static InputAction CrewInvite { get; private set; }
        public static InputAction ToolWeapon { get; private set; }
        public static InputAction ToolTractorBeam { get; private set; }
        public static InputAction ToolMiningLaser { get; private set; }
        public static InputAction ToolBuild { get; private set; }
        public static InputAction BuildMenu { get; private set; }
        public static InputAction BuildTakeDown { get; private set; }
        public static InputAction ToolCycle { get; private set; }
        public static InputAction TractorDistance { get; private set; }
        public static InputAction TractorRotate { get; private set; }
        public static InputAction PlaceCancel { get; private set; }
        public static InputAction FlightMove { get; private set; }
        public static InputAction FlightLift { get; private set; }
        public static InputAction FlightRoll { get; private set; }
        public static InputAction FlightLook { get; private set; }
        public static InputAction StandUp { get; private set; }
        public static InputAction ToggleGear { get; private set; }
        public static InputAction ToggleRamp { get; private set; }
        public static InputAction NavMap { get; private set; }
        public static InputAction Travel { get; private set; }
        public static InputAction Cancel { get; private set; }
        public static InputAction Click { get; private set; }
        public static InputAction MenuToggle { get; private set; }
        public static InputAction MenuMap { get; private set; }
        public static InputAction MenuBack { get; private set; }
        public static InputAction MenuPreviousTab { get; private set; }
        public static InputAction MenuNextTab { get; private set; }
        public static InputAction MenuQuit { get; private set; }
        public static InputAction MenuConfirm { get; private set; }
        public static InputAction MenuDrop { get; private set; }
        public static InputAction MenuTakeAll { get; private set; }
        public static InputAction Chat { get; private set; }

        /// <summary>
        /// Clears the asset and every action at each play start, so references from an earlier
        /// session are not kept when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Asset = null;
            Move = Look = Attack = Interact = Jump = Sprint = CrewInvite =
                ToolWeapon = ToolTractorBeam = ToolMiningLaser = ToolBuild = BuildMenu = BuildTakeDown = ToolCycle = TractorDistance = TractorRotate = PlaceCancel =
                FlightMove = FlightLift = FlightRoll = FlightLook = StandUp = ToggleGear = ToggleRamp = NavMap = Travel = Cancel = Click =
                MenuToggle = MenuMap = MenuBack = MenuPreviousTab = MenuNextTab = MenuQuit = MenuConfirm = MenuDrop = MenuTakeAll = Chat = null;
        }

        // Switches to the given asset and enables it; a null or the current asset is ignored.
        public static void Use(InputActionAsset asset)
        {
            // Repeat calls with the same asset do nothing, so its actions are not looked up or
            // enabled twice.
            if (asset == null || Asset == asset) return;
            // The old asset is disabled so its actions stop firing.
            if (Asset != null) Asset.Disable();

            Asset = asset;
            // Passing true makes FindAction throw when a path is absent from the asset.
            Move = asset.FindAction("Player/Move", true);
            Look = asset.FindAction("Player/Look", true);
            Attack = asset.FindAction("Player/Attack", true);
            Interact = asset.FindAction("Player/Interact", true);
            Jump = asset.FindAction("Player/Jump", true);
            Sprint = asset.FindAction("Player/Sprint", true);
            CrewInvite = asset.FindAction("Player/CrewInvite", true);
            ToolWeapon = asset.FindAction("Player/ToolWeapon", true);
            ToolTractorBeam = asset.FindAction("Player/ToolTractorBeam", true);
            ToolMiningLaser = asset.FindAction("Player/ToolMiningLaser", true);
            ToolBuild = asset.FindAction("Player/ToolBuild", true);
            BuildMenu = asset.FindAction("Player/BuildMenu", true);
            BuildTakeDown = asset.FindAction("Player/BuildTakeDown", true);
            ToolCycle = asset.FindAction("Player/ToolCycle", true);
            TractorDistance = asset.FindAction("Player/TractorDistance", true);
            TractorRotate = asset.FindAction("Player/TractorRotate", true);
            // Left null when the asset has no such action.
            PlaceCancel = asset.FindAction("Player/PlaceCancel", false);   // Optional.
            FlightMove = asset.FindAction("Flight/Move", true);
            FlightLift = asset.FindAction("Flight/Lift", true);
            FlightRoll = asset.FindAction("Flight/Roll", true);
            FlightLook = asset.FindAction("Flight/Look", true);
            StandUp = asset.FindAction("Flight/StandUp", true);
            ToggleGear = asset.FindAction("Flight/ToggleGear", true);
            ToggleRamp = asset.FindAction("Flight/ToggleRamp", true);
            NavMap = asset.FindAction("Flight/NavMap", true);
            Travel = asset.FindAction("Flight/Travel", true);
            Cancel = asset.FindAction("UI/Cancel", true);
            Click = asset.FindAction("UI/Click", true);
            MenuToggle = asset.FindAction("Menu/Toggle", true);
            MenuMap = asset.FindAction("Menu/Map", true);
            MenuBack = asset.FindAction("Menu/Back", true);
            MenuPreviousTab = asset.FindAction("Menu/PreviousTab", true);
            MenuNextTab = asset.FindAction("Menu/NextTab", true);
            MenuQuit = asset.FindAction("Menu/Quit", true);
            MenuConfirm = asset.FindAction("Menu/Confirm", true);
            MenuDrop = asset.FindAction("Menu/Drop", true);
            MenuTakeAll = asset.FindAction("Menu/TakeAll", true);
            Chat = asset.FindAction("Menu/Chat", true);
            // Enabling the asset turns on every one of its action maps at once.
            asset.Enable();
        }
    }
}
