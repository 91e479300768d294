/*
 * Drives a networked kinematic ship. The authority turns the pilot's axes into per-axis velocity
 * and angular rate every network tick. The axes arrive either directly or through an authority
 * RPC. It sets the hull down on ground found by a downward raycast and publishes landed state and
 * a thrust bit mask as replicated variables. Every client's Update reads that mask to light
 * thrusters, ease the cockpit joystick and throttle, and drive the engine sound inputs. Travel
 * phase, course, charge and warp ticks are replicated values the authority writes through
 * change-only setters, and remaining seconds and progress are derived from tick differences.
 * Upgrades are a persisted flags word whose speed and thrust factors are recomputed only when that
 * word changes.
 */
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A flyable ship: a <see cref="NetworkBehaviour"/> on the ship's root, alongside its
    /// <see cref="NetworkIdentity"/> and a kinematic Rigidbody (physics never moves it - the
    /// authority moves its transform every network tick).
    ///
    /// The authority integrates the pilot's axes (<see cref="RpcPilotInput"/>) into per-axis
    /// speeds and turn rates, sets the ship down on the ground under it and publishes the
    /// <see cref="ThrustMask"/>. Every client drives the Vattalus <see cref="Thrusters"/>, the
    /// cockpit joystick/throttle and the engine sounds from that replicated mask.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity), typeof(Container), typeof(Rigidbody))]
    public sealed class ShipController : NetworkBehaviour
    {
        /// <summary>
        /// Kind also supplies the prefix of a freshly generated hull id in EnsureHullId: its
        /// display name, lowercased.
        /// </summary>
        [Header("Kind (set by the Tellatia > Ships builders)")]
        [Tooltip("Which ship this prefab is. A player owns at most one of each kind (ShipOwnership).")]
        public ShipKind Kind;

        [Header("Ship parts (filled by the Tellatia > Ships builders)")]
        public ShipSeat PilotSeat;

        /// <summary>
        /// CloseRamp writes this ramp's Active value to false whenever the ship is in space. A null
        /// ramp skips that entirely.
        /// </summary>
        public ShipInteractable Ramp;

        /// <summary>
        /// Rotated each Update from the eased pitch, roll and yaw deflections. When null, the
        /// joystick is not animated.
        /// </summary>
        public Transform Joystick;
        /// <summary>
        /// Tilted about its local x axis by up to 33 degrees either way, following the eased
        /// forward/reverse throttle.
        /// </summary>
        public Transform ThrottleControl;

        /// <summary>The cockpit engine sound buses - fed from the same thrust mask as the thrusters,
        /// so the sound always matches the engines. Local audio only - nothing replicates.</summary>
        public VattalusEngineSoundController IdlingSound;

        /// <summary>
        /// Fed the forward part of the mask's throttle, 0 or 1.
        /// </summary>
        public VattalusEngineSoundController ThrustSound;

        /// <summary>
        /// Fed the reverse part of the mask's throttle: 1 while Reverse is set, otherwise 0.
        /// </summary>
        public VattalusEngineSoundController RevThrustSound;

        /// <summary>
        /// Fed the clamped sum of turn deflections and lateral or vertical burns, and only while
        /// the ship is powered.
        /// </summary>
        public VattalusEngineSoundController ManeuverSound;

        /// <summary>This client's throttle, as the local pilot last reported it.</summary>
        private float _localThrottle;

        /// <summary>
        /// Cached on spawn. EnsureKinematic fetches it again if it is still null.
        /// </summary>
        private Rigidbody _body;
        /// <summary>
        /// Degrees per second about the ship's own x, y and z. Each tick it is applied as
        /// Quaternion.Euler(_angularVelocity * dt) multiplied on the right, so turns happen in the
        /// ship's local frame. It survives an authority change through the handover state.
        /// </summary>
        private Vector3 _angularVelocity;
        /// <summary>
        /// The last pilot frame the authority holds. It is cleared when the warp starts, on
        /// arrival, on a pad recall and when the pilot leaves.
        /// </summary>
        private PilotInput _input;
        /// <summary>
        /// Tick the held frame is stamped with, 0 meaning none. NetworkTick uses the frame only
        /// while _inputTick + 1 &gt;= tick, so a frame stamped 100 steers ticks up to 101 and is
        /// then dropped as stale.
        /// </summary>
        private uint _inputTick;
        /// <summary>
        /// Eased -1..1 cockpit deflections that Update turns into local rotations. They are purely
        /// visual and never replicated.
        /// </summary>
        private float _joystickPitch, _joystickRoll, _joystickYaw, _throttleAngle;
        /// <summary>
        /// Set on spawn so the first Update places the gear instantly instead of animating it from
        /// its authored pose.
        /// </summary>
        private bool _gearSnap;
        /// <summary>
        /// Null until the first Update, which only records the scope. Gear forcing starts on later
        /// scope changes only.
        /// </summary>
        private string _scope;                             // what the ship's scope was last time we looked

        /// <summary>Network ticks per second, for converting tick spans to seconds.</summary>
        private const float TicksPerSecond = 60f;

        // ------ travel (all authority-only handoffs; behaviour lives in TravelRules) ------

        /// <summary>Phase of a requested trip, replicated (values: Tellatia.TravelPhase).</summary>
        public Nebula.NetworkVariable<byte> TravelPhaseValue = new Nebula.NetworkVariable<byte>((byte)0);

        /// <summary>What the trip is for: Tellatia.TravelAction.</summary>
        public Nebula.NetworkVariable<byte> TravelActionValue = new Nebula.NetworkVariable<byte>((byte)0);

        /// <summary>The course in its serialised form - see <see cref="Destination.Encode"/>.</summary>
        public Nebula.NetworkVariable<string> CourseValue = new Nebula.NetworkVariable<string>("");

        /// <summary>Tick the engine charge ends (0 = not charging).</summary>
        public Nebula.NetworkVariable<uint> ChargeEndTick = new Nebula.NetworkVariable<uint>(0);

        /// <summary>Tick the warp began (0 = not warping).</summary>
        public Nebula.NetworkVariable<uint> WarpStartTick = new Nebula.NetworkVariable<uint>(0);

        /// <summary>Tick the warp completes (0 = not warping).</summary>
        public Nebula.NetworkVariable<uint> WarpEndTick = new Nebula.NetworkVariable<uint>(0);

        /// <summary>The replicated travel phase.</summary>
        public TravelPhase TravelPhase => (TravelPhase)TravelPhaseValue.Value;

        /// <summary>The replicated purpose of the pending trip.</summary>
        public TravelAction PendingTravelAction => (TravelAction)TravelActionValue.Value;

        /// <summary>True while a trip is in any phase but idle.</summary>
        public bool IsTravelling => TravelPhase != TravelPhase.Idle;

        /// <summary>The chosen destination, parsed from <see cref="CourseValue"/>.</summary>
        public Destination Course => Destination.Parse(CourseValue.Value);

        public PlanetRef CoursePlanet => Course.Planet;

        public bool HasCourse => Course.IsValid;

        public LandingZone CourseLandingZone => Course.Zone;

        /// <summary>The travel step this ship would take toward its course.</summary>
        public TravelStep CourseStep => TravelRules.Step(this, Course);

        /// <summary>Seconds left in the engine charge (0 when not charging) - for the cockpit readout.</summary>
        public float ChargeSecondsLeft
        {
            // Returns 0 both when not charging and when the end tick is unset, so the cockpit
            // never shows a stale countdown.
            get
            {
                if (TravelPhase != TravelPhase.Charging || ChargeEndTick.Value == 0) return 0f;
                // The subtraction is done in double so a tick already past the end gives a
                // negative count instead of wrapping the uint. For example, end 600 at tick 540
                // gives 60 ticks, which is 1 s; at tick 650 it gives -50, which clamps to 0.
                float ticks = (float)((double)ChargeEndTick.Value - NetworkTime.Tick);
                return Mathf.Max(0f, ticks / Mathf.Max(1f, TicksPerSecond));
            }
        }

        /// <summary>True while the warp effect is playing (between the two ticks above).</summary>
        public bool IsWarping => TravelPhase == TravelPhase.Warping;

        /// <summary>Seconds left in the warp (0 when not warping).</summary>
        public float WarpSecondsLeft
        {
            get
            {
                if (!IsWarping || WarpEndTick.Value == 0) return 0f;
                // Same signed arithmetic as the charge countdown. At 60 ticks per second, an end
                // tick 150 ahead reads 2.5 s.
                float ticks = (float)((double)WarpEndTick.Value - NetworkTime.Tick);
                return Mathf.Max(0f, ticks / Mathf.Max(1f, TicksPerSecond));
            }
        }

        /// <summary>Length of the warp in seconds (0 when not warping).</summary>
        public float WarpTotalSeconds
        {
            get
            {
                // When the end is not after the start, this returns 0. That guard keeps the uint
                // subtraction from wrapping and lets WarpProgress avoid a divide by zero. For
                // example, start 1000 and end 1300 give 300 ticks, which is 5 s.
                if (!IsWarping || WarpEndTick.Value <= WarpStartTick.Value) return 0f;
                return (WarpEndTick.Value - WarpStartTick.Value) / Mathf.Max(1f, TicksPerSecond);
            }
        }

        /// <summary>0..1 progress through the current warp (0 when not warping/unknown).</summary>
        public float WarpProgress
        {
            get
            {
                float total = WarpTotalSeconds;
                // With a 5 s warp and 2 s left this gives 1 - 0.4 = 0.6. The clamp holds it within
                // 0..1 if the current tick is still before the start.
                return total > 0f ? Mathf.Clamp01(1f - WarpSecondsLeft / total) : 0f;
            }
        }

        /// <summary>Publish the warp boundaries (authority only).</summary>
        internal void SetWarp(uint startTick, uint endTick)
        {
            // Non-authority calls are ignored, and each boundary is assigned only when it differs
            // from the current value.
            if (!HasAuthority) return;
            if (WarpStartTick.Value != startTick) WarpStartTick.Value = startTick;
            if (WarpEndTick.Value != endTick) WarpEndTick.Value = endTick;
        }

        /// <summary>Authority: the warp just began - stop all motion and drop the pilot's input.</summary>
        internal void OnWarpStarted()
        {
            // Zeroing _inputTick as well as _input makes NetworkTick ignore input until a fresh
            // frame arrives, not just this one tick.
            if (!HasAuthority) return;
            Identity.Motion.Velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
            _input = default;
            _inputTick = 0;
        }

        /// <summary>Publish the trip state (authority): phase, purpose and when the charge ends.
        /// Writes only what changed.</summary>
        internal void SetTravel(TravelPhase phase, TravelAction action, uint chargeEndTick)
        {
            if (!HasAuthority) return;
            // The enums are stored as bytes. Each variable is compared and assigned on its own, so
            // unchanged fields are never reassigned.
            if (TravelPhaseValue.Value != (byte)phase) TravelPhaseValue.Value = (byte)phase;
            if (TravelActionValue.Value != (byte)action) TravelActionValue.Value = (byte)action;
            if (ChargeEndTick.Value != chargeEndTick) ChargeEndTick.Value = chargeEndTick;
        }

        /// <summary>Publish the chosen destination (authority). Writes only when it differs.</summary>
        internal void SetCourse(Destination course)
        {
            if (!HasAuthority) return;
            // The comparison is on the encoded string, so two destinations that encode identically
            // count as no change.
            string encoded = course.Encode();
            if (CourseValue.Value != encoded) CourseValue.Value = encoded;
        }

        /// <summary>Close the ramp behind a departing ship (only if it is open).</summary>
        internal void CloseRamp()
        {
            // Also returns when the ramp is already closed, so NetworkTick calling this every tick
            // in space writes the value at most once per opening.
            if (!HasAuthority || Ramp == null || !Ramp.Active.Value) return;
            Ramp.Active.Value = false;
        }

        /// <summary>The arrival handoff: take the given rotation and stop dead.</summary>
        internal void OnTravelArrived(Quaternion rotation)
        {
            if (!HasAuthority) return;
            // Only the rotation is taken here; the position is not touched. Clearing the input and
            // zeroing its tick stops any pre-trip stick from steering after arrival.
            transform.rotation = rotation;
            Identity.Motion.Velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
            _input = default;
            _inputTick = 0;
            Landed.Value = false;                         // up off the pad; the flight loop sets down again
        }

        /// <summary>
        /// The upgrades aboard, a flags word (<see cref="ShipUpgrades"/>) the authority owns and
        /// every client reads. Installed through <see cref="RequestInstall"/> -> <see cref="Install"/>.
        /// </summary>
        [Persist]
        public Nebula.NetworkVariable<int> Upgrades = new Nebula.NetworkVariable<int>(0);

        /// <summary>The speed and thrust factors the upgrades aboard compose into, cached per
        /// Upgrades word.</summary>
        private float _speedFactor = 1f;
        /// <summary>
        /// Starts at 1, the neutral factor, so a ship with no upgrades flies at base rates.
        /// </summary>
        private float _thrustFactor = 1f;
        /// <summary>
        /// Starts at -1 so the first read of SpeedFactor or ThrustFactor composes the factors.
        /// </summary>
        private int _factorsFor = -1;                     // the Upgrades word the factors compose over

        /// <summary>The product of the installed upgrades' speed multipliers.</summary>
        public float SpeedFactor
        {
            // Every read first calls RefreshFactors. That call returns at once while the Upgrades
            // word is unchanged.
            get { RefreshFactors(); return _speedFactor; }
        }

        /// <summary>The product of the installed upgrades' thrust multipliers.</summary>
        public float ThrustFactor
        {
            get { RefreshFactors(); return _thrustFactor; }
        }

        /// <summary>True if <paramref name="upgrade"/> is fitted (flags-style, so a combination
        /// reads the same as its parts).</summary>
        public bool Has(ShipUpgrades upgrade) =>
            (Upgrades.Value & (int)upgrade) == (int)upgrade && upgrade != ShipUpgrades.None;

        /// <summary>
        /// Walks every ShipUpgrades value, skipping None, values not fitted and values with no
        /// crafting definition, and multiplies their factors together. For example, fitted speed
        /// multipliers of 1.2 and 1.1 compose to 1.32.
        /// </summary>
        private void RefreshFactors()
        {
            // This cache check is what makes the per-tick reads in NetworkTick cheap.
            if (_factorsFor == Upgrades.Value) return;
            _factorsFor = Upgrades.Value;
            // Reset to 1 before multiplying, so removing bits from the word also removes their
            // effect.
            _speedFactor = _thrustFactor = 1f;
            foreach (ShipUpgrades one in System.Enum.GetValues(typeof(ShipUpgrades)))
            {
                if (one == ShipUpgrades.None || !Has(one)) continue;
                ShipUpgradeDefinition d = Crafting.Default.ShipUpgradeFor(one);
                if (d == null) continue;
                _speedFactor *= d.SpeedMultiplier;
                _thrustFactor *= d.ThrustMultiplier;
            }
        }

        /// <summary>Every client shows the fitted upgrades and follows later changes.</summary>
        private void HookUpgrades()
        {
            // Subscribes first, then applies once, so the state present at spawn shows without
            // waiting for a change.
            Upgrades.OnValueChanged += OnUpgradesChanged;
            ApplyUpgradeVisuals();
        }

        /// <summary>
        /// Called from OnNetworkDespawn, so a later respawn does not subscribe a second handler.
        /// </summary>
        private void UnhookUpgrades() => Upgrades.OnValueChanged -= OnUpgradesChanged;

        /// <summary>
        /// Both values are ignored; the visuals are re-read from the current Upgrades word.
        /// </summary>
        private void OnUpgradesChanged(int before, int now) => ApplyUpgradeVisuals();

        /// <summary>Name of the child a fitted cargo rack shows (off until the rack is fitted).</summary>
        public const string CargoRackName = "Cargo Rack";

        /// <summary>
        /// transform.Find looks only at direct children by name. A ship without that child simply
        /// shows nothing.
        /// </summary>
        private void ApplyUpgradeVisuals()
        {
            Transform rack = transform.Find(CargoRackName);
            // SetActive is called only when the child's state differs from what the flag requires.
            if (rack != null && rack.gameObject.activeSelf != Has(ShipUpgrades.CargoRack))
                rack.gameObject.SetActive(Has(ShipUpgrades.CargoRack));
        }

        /// <summary>Install an upgrade on this ship. The authority installs directly; anyone else
        /// asks the authority over the reliable authority RPC.</summary>
        public void RequestInstall(ShipUpgrades upgrade)
        {
            // Before spawn the request is dropped without effect.
            if (!IsSpawned) return;
            if (HasAuthority) { Install(upgrade); return; }
            // Non-authority callers send the flag as an int; RpcInstallUpgrade casts it back.
            AuthorityRpc<int>(RpcInstallUpgrade, (int)upgrade);
        }

        [AuthorityRpc]
        private void RpcInstallUpgrade(int upgrade)
        {
            // Re-checked because authority may have moved between sending and receiving.
            if (!HasAuthority) return;
            Install((ShipUpgrades)upgrade);
        }

        private void Install(ShipUpgrades upgrade)
        {
            // Bits are ORed in, so installing an already-fitted upgrade leaves the word unchanged.
            // Nothing in this class clears a bit.
            Upgrades.Value |= (int)upgrade;
            NebulaLog.Info($"[ship] {name} ({HullId.Value}) has {(ShipUpgrades)Upgrades.Value} now");
        }

        /// <summary>The ship's velocity - Nebula's motion velocity. A ship is kinematic, so a raw
        /// Rigidbody velocity is zero; consumers read this.</summary>
        public Vector3 Velocity => Identity != null ? Identity.Motion.Velocity : Vector3.zero;

        /// <summary>Angular velocity in degrees per second - local state, carried on the authority handoff.</summary>
        public Vector3 AngularVelocity => _angularVelocity;

        /// <summary>True while someone is flying the ship (the pilot NetId is non-zero).</summary>
        public bool IsPowered => PilotNetId.Value != 0;

        /// <summary>The ship's carried contents (its cargo space).</summary>
        public Container Interior => Identity != null ? Identity.Carried : null;

        /// <summary>Current speed (m/s).</summary>
        public float Speed => Velocity.magnitude;

        /// <summary>Speed along the ship's nose (m/s, negative when reversing).</summary>
        public float ForwardSpeed => Vector3.Dot(Velocity, transform.forward);

        /// <summary>Top forward speed with the upgrades aboard.</summary>
        public float CruiseCap => MaxForwardSpeed * SpeedFactor;

        // Per-axis speeds and accelerations (m/s, m/s²) - zero-G: the ship accelerates
        // toward the commanded speed per axis and BRAKES toward rest when an axis is released.
        [Header("Speeds (m/s)")]
        public float MaxForwardSpeed = 60f;
        /// <summary>
        /// Used instead of MaxForwardSpeed whenever the throttle is negative. Both are multiplied
        /// by SpeedFactor.
        /// </summary>
        public float MaxReverseSpeed = 20f;
        public float MaxStrafeSpeed = 25f;
        public float MaxLiftSpeed = 20f;

        [Header("Accelerations (m/s²)")]
        [Tooltip("How fast the main thrusters close the gap between the commanded and the actual forward speed.")]
        public float ForwardAcceleration = 18f;
        /// <summary>
        /// Lateral and lift accelerations apply only while their axis is held, and both are
        /// multiplied by ThrustFactor.
        /// </summary>
        public float LateralAcceleration = 12f;
        public float LiftAcceleration = 12f;
        /// <summary>
        /// BrakingAcceleration is never scaled by ThrustFactor. Upgrades change how fast the ship
        /// speeds up but not how fast it stops.
        /// </summary>
        [Tooltip("Deceleration when the pilot lets go of every axis (the flight computer nulls the velocity).")]
        public float BrakingAcceleration = 14f;

        [Header("Rotation (degrees/s and degrees/s²)")]
        public float MaxPitchRate = 45f;
        public float MaxYawRate = 35f;
        public float MaxRollRate = 80f;
        /// <summary>
        /// One rate limit shared by all three turn axes and not scaled by upgrades. At 120 deg/s² a
        /// stop from 45 deg/s takes 0.375 s.
        /// </summary>
        public float AngularAcceleration = 120f;

        /// <summary>
        /// The gear state picks the clearance each tick and in Altitude. With ground at y = 10 and
        /// gear down, the origin rests at 12.9; with the gear up, at 12.
        /// </summary>
        [Header("Landing")]
        [Tooltip("Height of the ship's origin above the ground when resting on its landing gear.")]
        public float GearClearance = 2.9f;
        [Tooltip("Same, with the gear retracted (the ship rests on its belly).")]
        public float BellyClearance = 2f;
        [Tooltip("How quickly a landed ship rolls level, in degrees per second.")]
        public float LevelingRate = 40f;
        /// <summary>
        /// TryGroundHeight further removes the ship's own layer and intersects this mask with
        /// PlayerController.LevelMask.
        /// </summary>
        [Tooltip("Layers the ground ray can hit: the level, never pawns or the ship itself.")]
        public LayerMask GroundMask = ~0;
        /// <summary>
        /// FloorY clamps only outside space and only when the ray finds no ground under the next
        /// position.
        /// </summary>
        [Tooltip("Lowest altitude of the ship's origin where there is no ground at all (past the " +
                 "edge of the level), so a ship cannot sink into the void for ever.")]
        public float FloorY = -30f;

        [Tooltip("Ship-local points (y ignored) the ground is sampled under before the ship is " +
                 "set down: its origin, landing feet and ends.")]
        public Vector3[] GroundFootprint = { Vector3.zero,
                                             new Vector3(2.5f, 0f, -3f), new Vector3(-2.5f, 0f, -3f),
                                             new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, -7f) };
        /// <summary>
        /// A single static buffer shared by every ship. Its contents are meaningful only within one
        /// TryGroundHeight call, and hits past eight are not seen.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[8];

        /// <summary>The ship's landing gear parts, driven to the <see cref="GearDown"/> state.</summary>
        public System.Collections.Generic.List<VattalusInteractable> LandingGear =
            new System.Collections.Generic.List<VattalusInteractable>();

        /// <summary>
        /// The engines - the Vattalus kit's thruster controllers. Each frame every thruster is lit
        /// when the replicated <see cref="ThrustMask"/> holds a move it is flagged as used for.
        /// </summary>
        public System.Collections.Generic.List<VattalusThrusterController> Thrusters =
            new System.Collections.Generic.List<VattalusThrusterController>();

        /// <summary>When the local pilot last reported its throttle (unscaled time).</summary>
        private float _localThrottleAt = -10f;

        /// <summary>When the landing gear is next forced to its state (negative = not pending), and
        /// the one follow-up after that.</summary>
        private float _gearForceAt = -1f;
        /// <summary>
        /// Once the first forced pass fires, this value moves into _gearForceAt; -1 afterwards ends
        /// the sequence.
        /// </summary>
        private float _gearForceAgainAt = -1f;

        /// <summary>-1..1 throttle: the pilot's input on the authority, the local pilot's own
        /// recent report, and the thrust mask's forward/reverse everywhere else.</summary>
        public float Throttle
        {
            // The authority reports the pilot's raw throttle, or 0 when unpowered. The local pilot
            // sees its own report for half a second after sending it. Everyone else gets ±1 or 0
            // from the mask, with Forward checked before Reverse.
            get
            {
                if (HasAuthority) return IsPowered ? _input.Throttle : 0f;
                if (IsLocalPilot && Time.unscaledTime - _localThrottleAt < 0.5f)
                    return _localThrottle;
                Thrust m = (Thrust)ThrustMask.Value;
                if ((m & Thrust.Forward) != 0) return 1f;
                if ((m & Thrust.Reverse) != 0) return -1f;
                return 0f;
            }
        }

        /// <summary>Height of the ship above the ground under it (m, minus its clearance), -1 when
        /// there is no ground or the ship is in space - the dash's altitude.</summary>
        public float Altitude
        {
            get
            {
                // Returns -1 in space or without ground, so the dash can tell "no reading" from a
                // true 0.
                if (Identity == null || TravelRules.IsSpace(Identity.ScopeKey)) return -1f;
                if (!TryGroundHeight(transform.position, out float gy)) return -1f;
                float clearance = GearDown.Value ? GearClearance : BellyClearance;
                // For example, an origin at y = 20 over ground at 10 with the gear down gives 20 -
                // 10 - 2.9 = 7.1 m. Sinking below the clearance reads 0, not a negative value.
                return Mathf.Max(0f, transform.position.y - gy - clearance);
            }
        }

        /// <summary>True when this client's local player is the ship's pilot.</summary>
        public bool IsLocalPilot
        {
            get
            {
                // An empty seat is never the local pilot, even before the local player's NetId is
                // known.
                ulong pilot = PilotNetId.Value;
                if (pilot == 0) return false;
                // With no bootstrap or client, this reports false rather than throwing.
                NebulaClient client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
                return client != null && client.LocalPlayer != null && client.LocalPlayer.NetId == pilot;
            }
        }

        /// <summary>The local pilot's own throttle, shown by <see cref="Throttle"/> for a short while.</summary>
        internal void ReportLocalThrottle(float throttle)
        {
            // Clamped so a stray input outside -1..1 cannot push the displayed throttle off scale.
            _localThrottle = Mathf.Clamp(throttle, -1f, 1f);
            _localThrottleAt = Time.unscaledTime;
        }

        /// <summary>The pilot's avatar NetId, 0 = empty ship (replicated).</summary>
        public NetworkVariable<ulong> PilotNetId = new NetworkVariable<ulong>(0);

        /// <summary>True = landing gear down.</summary>
        public NetworkVariable<bool> GearDown = new NetworkVariable<bool>(true);

        /// <summary><see cref="Thrust"/> flags the pilot is commanding (everyone reads the engine glow off this).</summary>
        public NetworkVariable<int> ThrustMask = new NetworkVariable<int>(0);

        /// <summary>True while the ship rests on the ground (written by the authority's flight loop).</summary>
        public NetworkVariable<bool> Landed = new NetworkVariable<bool>(true);

        /// <summary>Which identity owns this ship (persisted). Empty = no owner recorded.</summary>
        [Persist] public NetworkVariable<string> OwnerIdentity = new NetworkVariable<string>("");

        /// <summary>The crew this ship is listed under (persisted).</summary>
        [Persist] public NetworkVariable<string> CrewId = new NetworkVariable<string>("");

        /// <summary>
        /// Stable hull id: the ship's persistence key, frozen at first authority so the ship keeps
        /// one identity across travel and restarts.
        /// </summary>
        [Persist] public NetworkVariable<string> HullId = new NetworkVariable<string>("");

        /// <summary>
        /// Runs on every peer. It makes the body kinematic before anything else, hooks the gear and
        /// upgrade handlers, and attempts the hull id freeze, which only the authority performs.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _body = GetComponent<Rigidbody>();
            EnsureKinematic();
            _gearSnap = true;                                 // snap the gear to its state on the first frame
            GearDown.OnValueChanged += OnGearChanged;
            HookUpgrades();
            EnsureHullId();
            // Falls back to every thruster controller under the ship, including inactive children.
            if (Thrusters.Count == 0)                          // ships whose thruster list was left empty
                Thrusters.AddRange(GetComponentsInChildren<VattalusThrusterController>(true));
        }

        /// <summary>
        /// Unhooks exactly what OnNetworkSpawn hooked, so a respawned ship holds one handler of
        /// each.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            GearDown.OnValueChanged -= OnGearChanged;
            UnhookUpgrades();
        }

        /// <summary>
        /// Zeroing _inputTick makes a frame stamped under the previous owner stale here. A ship
        /// that first gains authority after spawning gets its hull id frozen now.
        /// </summary>
        public override void OnGainedAuthority()
        {
            EnsureKinematic();
            _inputTick = 0;
            EnsureHullId();
        }

        /// <summary>
        /// Freeze the ship's stable hull id (authority only, and only while it is empty): the
        /// persistent entity's key, or - when there is none - a fresh "&lt;kind&gt;:&lt;12 hex&gt;" key,
        /// which a not-yet-saved entity takes as its key too.
        /// </summary>
        private void EnsureHullId()
        {
            if (!HasAuthority || !string.IsNullOrEmpty(HullId.Value)) return;   // non-authority + restored ships
            PersistentEntity pkg = GetComponent<PersistentEntity>();
            string key = pkg != null ? pkg.Key : "";
            // With no entity key, a fresh key is built from the lowercased kind name and the first
            // 12 of the 32 hex digits of a hyphen-free GUID.
            if (string.IsNullOrEmpty(key))
            {
                // The hull id and an unset entity key must be the SAME string.
                key = $"{ShipKinds.DisplayName(Kind).ToLowerInvariant()}:{System.Guid.NewGuid().ToString("N").Substring(0, 12)}";
                // Only an entity that has never been saved adopts the generated key, keeping it
                // equal to HullId.
                if (pkg != null && !pkg.HasBeenSaved) pkg.Key = key;
            }
            HullId.Value = key;
        }

        /// <summary>
        /// Safe to call repeatedly; it both re-fetches a missing body and reasserts kinematic,
        /// gravity-free, non-interpolated settings. Interpolation is off because the transform is
        /// placed directly each tick.
        /// </summary>
        private void EnsureKinematic()
        {
            if (_body == null) _body = GetComponent<Rigidbody>();
            if (_body == null) return;
            _body.isKinematic = true;
            _body.useGravity = false;
            _body.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// Only the angular rate crosses the handover. The linear velocity is kept on
        /// Identity.Motion, and both methods must agree on this single Vector3.
        /// </summary>
        public override void WriteHandoverState(NetworkWriter writer) => writer.WriteVector3(_angularVelocity);
        public override void ReadHandoverState(NetworkReader reader) => _angularVelocity = reader.ReadVector3();

        /// <summary>
        /// One pilot frame in normalised -1..1 axes - <c>Throttle</c> signed along the ship's own
        /// forward (negative reverses), <c>Strafe</c> sideways, <c>Lift</c> up, plus the three turn axes.
        /// On the wire a frame is two packed ints (move, rotate).
        /// </summary>
        public struct PilotInput
        {
            /// <summary>
            /// Throttle is signed along the ship's forward axis. Any counts any non-zero axis,
            /// however small, which the Up-jet rule in NetworkTick relies on.
            /// </summary>
            public float Throttle, Strafe, Lift;
            public float Pitch, Yaw, Roll;
            /// <summary>True when any axis is held.</summary>
            public bool Any => Throttle != 0 || Strafe != 0 || Lift != 0 ||
                               Pitch != 0 || Yaw != 0 || Roll != 0;
        }

        /// <summary>The engine moves a pilot can command, one bit each.</summary>
        [System.Flags]
        public enum Thrust
        {
            /// <summary>
            /// The mask is replicated as an int in ThrustMask, so each move must keep its own bit.
            /// </summary>
            None = 0,
            Forward = 1,
            Reverse = 2,
            StrafeLeft = 4,
            StrafeRight = 8,
            Up = 16,
            Down = 32,
            RollLeft = 64,
            RollRight = 128,
            PitchUp = 256,
            PitchDown = 512,
            YawLeft = 1024,
            YawRight = 2048,
        }

        /// <summary>
        /// Only runs on a server process that has the ship spawned. The authority keeps the frame
        /// with the caller's tick, and any other server packs it and forwards it to the authority.
        /// </summary>
        public void SetPilotInput(uint tick, in PilotInput input)
        {
            if (!IsSpawned || !IsServer) return;
            if (HasAuthority)
            {
                _input = input;
                _inputTick = tick;
                return;
            }
            // Movement and rotation travel as two ints of three packed axes each.
            AuthorityRpc<uint, int, int>(RpcPilotInput, tick, Pack(input.Throttle, input.Strafe, input.Lift),
                                          Pack(input.Pitch, input.Yaw, input.Roll));
        }

        /// <summary>
        /// Three axes in -1..1 into one byte each, low slot first: enough resolution for a key or
        /// a stick, and three axes are one int on the wire.
        /// </summary>
        private static int Pack(float a, float b, float c) =>
            (byte)GameInput.Axis(a) | (byte)GameInput.Axis(b) << 8 | (byte)GameInput.Axis(c) << 16;

        /// <summary>
        /// Sign-extends one byte and scales by 127. For example, 0x7F reads 127/127 = 1, while 0xFF
        /// reads -1/127, about -0.008. A byte of 0x80 reads slightly beyond -1.
        /// </summary>
        private static float Unpack(int packed, int slot) =>
            (sbyte)(packed >> (8 * slot) & 0xFF) / 127f;

        [AuthorityRpc]
        private void RpcPilotInput(uint tick, int move, int rotate)
        {
            if (!HasAuthority) return;
            // Slot order matches Pack: slot 0 is the low byte, holding throttle or pitch.
            _input = new PilotInput
            {
                Throttle = Unpack(move, 0), Strafe = Unpack(move, 1), Lift = Unpack(move, 2),
                Pitch = Unpack(rotate, 0), Yaw = Unpack(rotate, 1), Roll = Unpack(rotate, 2),
            };
            // A received frame is fresh by definition, whatever client clock it came from: stamp it
            // with the authority's own tick so the staleness check in NetworkTick accepts it.
            _inputTick = NetworkTime.Tick + 1;
        }

        /// <summary>
        /// Seat the ship (pilot <see cref="NetworkIdentity"/> NetId, 0 for empty). Called by
        /// the pilot seat when its avatar boards/exits; sent to the ship's authority.
        /// </summary>
        public void SetPilot(ulong pawnNetId) => AuthorityRpc<ulong>(RpcSetPilot, pawnNetId);

        /// <summary>
        /// Scrap the ship: the authority despawns it without releasing what it carries, so the
        /// carried identities are set down where the ship was.
        /// </summary>
        public void Scrap() => AuthorityRpc(RpcScrap);

        /// <summary>
        /// Stow the ship in storage. <paramref name="why"/> is logged.
        /// </summary>
        public void Stow(string why) => AuthorityRpc<string>(RpcStow, why ?? "");

        /// <summary>
        /// Handing storage null for the last argument is the only use shown here.
        /// </summary>
        [AuthorityRpc]
        private void RpcStow(string why)
        {
            if (!HasAuthority) return;
            ShipStorage.Stow(this, why, null);
        }

        /// <summary>
        /// Seated avatars are stood up before the despawn. Despawning with release: false leaves
        /// the carried identities where the ship was rather than releasing them.
        /// </summary>
        [AuthorityRpc]
        private void RpcScrap()
        {
            if (!HasAuthority) return;
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // Without a worker nothing is despawned, and the ship stays.
            if (worker == null) return;
            ShipStorage.StandUpSeated(this);
            Container mine = Identity.Carried;
            NebulaLog.Info($"{name} scrapped with {(mine != null ? mine.Entities.Count : 0)} aboard; they are set down in {(Identity.Container != null ? Identity.Container.ContainerId : "no container")}");
            worker.Despawn(Identity, release: false);
        }

        /// <summary>
        /// Put the hull on a pad (authority, unpiloted ships only): rest it on the ground at the
        /// pad's position and heading, stop all motion and lower the gear. Returns what the pad
        /// should show.
        /// </summary>
        public PadResult RecallTo(Vector3 absolute, float yaw, string padId)
        {
            // A piloted ship is refused with InUse and left untouched.
            if (!HasAuthority) return PadResult.Unavailable;
            if (IsPowered) return PadResult.InUse;
            // The pad's absolute position is converted into the frame of the ship's current scope
            // grid, which PlaceInScope expects.
            Vector3 framePosition = SystemLayout.ToFrame(NebulaChunks.GridFor(Identity.ScopeKey), absolute);
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 before = transform.position;
            // RestPosition is given the ship's own physics scene and the target frame pose, so the
            // hull lands on whatever ground that scene holds at the pad.
            Vector3 placed = ShipDirector.RestPosition(transform.gameObject.scene.GetPhysicsScene(), this,
                                                       framePosition, rotation);
            Identity.PlaceInScope(placed, rotation);                  // scope's positions are frame-space
            Identity.Motion.Velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
            _input = default;
            // The gear is lowered only when it is up. Landed is set so clients see the ship
            // resting before the next tick runs.
            if (!GearDown.Value) GearDown.Value = true;
            Landed.Value = true;
            NebulaLog.Info($"[pad] {name} recalled to pad '{padId}': {before} -> {placed} (absolute {absolute}), {(Interior != null ? Interior.Entities.Count : 0)} aboard");
            return PadResult.Recalled;
        }

        [AuthorityRpc]
        private void RpcSetPilot(ulong pawnNetId)
        {
            // Any peer can send this; only the authority applies it.
            if (!HasAuthority) return;
            PilotNetId.Value = pawnNetId;
            // Leaving the seat clears the held input and darkens the engines at once instead of
            // waiting for the next tick.
            if (pawnNetId == 0)
            {
                _input = default;
                ThrustMask.Value = (int)Thrust.None;
            }
        }

        /// <summary>Toggle the landing gear (the pilot seat's key).</summary>
        public void ToggleGear() => AuthorityRpc(RpcToggleGear);

        [AuthorityRpc]
        private void RpcToggleGear()
        {
            if (!HasAuthority) return;
            // GearDown's change handler then animates the gear on every client.
            GearDown.Value = !GearDown.Value;
        }

        /// <summary>
        /// The input is taken only when powered, fresh and allowed by the travel phase. The method
        /// integrates velocity and rate, moves the hull, settles it on the ground, then writes
        /// Landed and the thrust mask.
        /// </summary>
        public override void NetworkTick(uint tick, float dt)
        {
            bool powered = IsPowered;
            // For example, at tick 101 a frame stamped 100 is used, but at tick 102 the ship flies
            // as if released and brakes toward rest.
            PilotInput input = (powered && _inputTick != 0 && _inputTick + 1 >= tick) ? _input : default;
            if (!TravelRules.CanSteer(TravelPhase)) input = default;   // no steering while the trip forbids it
            // In space there is no ground probe or floor, and the ramp is shut every tick.
            bool space = TravelRules.IsSpace(Identity.ScopeKey);
            if (space) CloseRamp();

            Transform t = transform;
            Quaternion rotation = t.rotation;

            // ZERO-G: the ship accelerates toward the pilot's commanded speeds per axis and
            // BRAKES toward rest when an axis is released.
            Vector3 velocity = Identity.Motion.Velocity;
            // Velocity is moved into the ship's frame so each axis can approach its own setpoint,
            // then rotated back afterwards.
            Vector3 locals = Quaternion.Inverse(rotation) * velocity;

            float sf = SpeedFactor;                       // upgrades raise the speed caps
            float thrustFactor = ThrustFactor;            // ... and the accelerations
            // For example, throttle 0.5 with a cap of 60 and SpeedFactor 1.2 gives 36 m/s forward;
            // throttle -0.5 with a reverse cap of 20 gives -12 m/s.
            float forwardSetpoint = input.Throttle >= 0f ? input.Throttle * MaxForwardSpeed * sf
                                                         : input.Throttle * MaxReverseSpeed * sf;
            Vector3 setpoint = new Vector3(input.Strafe * MaxStrafeSpeed * sf, input.Lift * MaxLiftSpeed * sf, forwardSetpoint);

            // Per axis, in the ship's frame: accelerate when commanded, brake to rest when free.
            locals.x = Approach(locals.x, setpoint.x, (input.Strafe != 0f ? LateralAcceleration * thrustFactor : BrakingAcceleration) * dt);
            locals.y = Approach(locals.y, setpoint.y, (input.Lift != 0f ? LiftAcceleration * thrustFactor : BrakingAcceleration) * dt);
            locals.z = Approach(locals.z, setpoint.z, (input.Throttle != 0f ? ForwardAcceleration * thrustFactor : BrakingAcceleration) * dt);
            velocity = rotation * locals;

            // Turning is rate-based: pitch/yaw/roll approach a commanded angular rate and brake
            // to stillness when released.
            Vector3 targetAngular = new Vector3(-input.Pitch * MaxPitchRate,
                                                input.Yaw * MaxYawRate,
                                                -input.Roll * MaxRollRate);
            // Each rate steps at most AngularAcceleration * dt per tick toward its target. At 120
            // deg/s² and 60 ticks per second that is 2 deg/s per tick.
            _angularVelocity.x = Approach(_angularVelocity.x, targetAngular.x, AngularAcceleration * dt);
            _angularVelocity.y = Approach(_angularVelocity.y, targetAngular.y, AngularAcceleration * dt);
            _angularVelocity.z = Approach(_angularVelocity.z, targetAngular.z, AngularAcceleration * dt);
            if (_angularVelocity != Vector3.zero)
                rotation *= Quaternion.Euler(_angularVelocity * dt);

            // Position is integrated with the already-updated velocity of this tick.
            Vector3 next = t.position + velocity * dt;

            // Ground: a raycast down outside space, with the floor at FloorY as the fallback; the
            // clearance to stand at follows the gear.
            float clearance = GearDown.Value ? GearClearance : BellyClearance;
            // Rest becomes true only when the ship is at or below standing height without lift
            // being pressed.
            bool rest = false;

            // The ground is probed at the next position, not the current one, so the ship never
            // ends a tick below the ground.
            if (!space && TryGroundHeight(next, out float y))
            {
                float standing = y + clearance;
                // There is a 1 cm tolerance. With ground at 10 and gear down, next.y = 12.905
                // snaps to 12.9 and counts as touching.
                if (next.y <= standing + 0.01f)
                {
                    next.y = standing;
                    // Only downward vertical speed is removed; an upward speed is kept so the ship
                    // can lift off.
                    if (velocity.y < 0f) velocity.y = 0f;
                    rest = input.Lift <= 0f;              // pressing up is flight, not a landing -
                }                                         //  otherwise it would fight the thrusters
            }
            else if (!space && next.y < FloorY)           // no ground at all: the floor fallback
            {
                // The same clamp is applied at the void floor, but the ship never counts as
                // resting there.
                next.y = FloorY;
                if (velocity.y < 0f) velocity.y = 0f;
            }

            if (rest)
            {
                // Landed: an unpiloted ship stops dead; roll and pitch ease level while the
                // heading survives.
                if (!powered) velocity = Vector3.zero;
                // Pitch and roll rates stop while landed; the yaw rate is kept so a piloted ship
                // can still turn on the ground.
                _angularVelocity.x = 0f;
                _angularVelocity.z = 0f;
                Vector3 euler = rotation.eulerAngles;
                Quaternion level = Quaternion.Euler(0f, euler.y, 0f);
                // At LevelingRate 40 and dt = 1/60 the tilt shrinks by about 0.67 degrees per
                // tick, keeping the heading.
                rotation = Quaternion.RotateTowards(rotation, level, LevelingRate * dt);
            }

            // The transform is written directly; the kinematic body is never asked to move.
            t.SetPositionAndRotation(next, rotation);
            Identity.Motion.Velocity = velocity;
            // Written every tick, unlike ThrustMask below.
            Landed.Value = rest;

            Thrust now = Thrust.None;
            // An unpowered ship always publishes None.
            if (powered)
            {
                // A 0.05 dead zone keeps tiny stick noise from lighting engines, although that
                // noise still changes the velocity setpoints above.
                if (input.Throttle > 0.05f) now |= Thrust.Forward;
                if (input.Throttle < -0.05f) now |= Thrust.Reverse;
                if (input.Strafe > 0.05f) now |= Thrust.StrafeRight;
                if (input.Strafe < -0.05f) now |= Thrust.StrafeLeft;
                // The up-jets burn under a held lift key, and in the air whenever any other axis is held.
                if (input.Lift > 0.05f || (!rest && input.Lift == 0f && input.Any))
                    now |= Thrust.Up;
                if (input.Lift < -0.05f) now |= Thrust.Down;
                if (input.Roll > 0.05f) now |= Thrust.RollRight;
                if (input.Roll < -0.05f) now |= Thrust.RollLeft;
                if (input.Pitch > 0.05f) now |= Thrust.PitchUp;
                if (input.Pitch < -0.05f) now |= Thrust.PitchDown;
                if (input.Yaw > 0.05f) now |= Thrust.YawRight;
                if (input.Yaw < -0.05f) now |= Thrust.YawLeft;
            }
            if ((int)now != ThrustMask.Value) ThrustMask.Value = (int)now;   // write only on change
        }

        /// <summary>
        /// Never overshoots the target, so axes settle exactly at the setpoint or at rest.
        /// </summary>
        private static float Approach(float value, float target, float maxDelta) =>
            Mathf.MoveTowards(value, target, maxDelta);

        /// <summary>Height above the probed point the ground ray starts from.</summary>
        private const float GroundSearchHalf = 5f;

        /// <summary>
        /// Ground height at <paramref name="position"/>: the highest hit of one ray cast down from
        /// just above it, ignoring the ship's own colliders and moving bodies that are not carrier geometry.
        /// </summary>
        private bool TryGroundHeight(Vector3 position, out float y)
        {
            y = 0f;
            Vector3 up = Vector3.up * GroundSearchHalf;
            // The own-layer bit is removed, and the result is also limited to the level mask.
            int mask = (int)GroundMask & ~(1 << gameObject.layer) & PlayerController.LevelMask;
            // The ray starts 5 m above the probed point and reaches 505 m, so it finds ground up
            // to 500 m below. Trigger colliders are ignored.
            int hits = transform.gameObject.scene.GetPhysicsScene().Raycast(position + up, Vector3.down,
                                                                            GroundHits, 505f, mask,
                                                                            QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int h = 0; h < hits; h++)
            {
                RaycastHit hit = GroundHits[h];
                if (hit.collider.transform.IsChildOf(transform)) continue;   // never our own hull/gear
                // Moving bodies are not ground, unless they are a carrier's geometry.
                if (hit.collider.attachedRigidbody != null && !Container.IsCarrierGeometry(hit.collider)) continue;
                // The highest surviving hit is kept, so overhangs above the point win over ground
                // further down.
                if (!any || hit.point.y > y) { y = hit.point.y; any = true; }
            }
            return any;
        }

        /// <summary>
        /// A synced change animates the gear. Only the spawn snap in Update places it instantly.
        /// </summary>
        private void OnGearChanged(bool _, bool down) => ApplyGear(down, instant: false);

        /// <summary>
        /// Null entries in LandingGear are skipped.
        /// </summary>
        private void ApplyGear(bool down, bool instant)
        {
            foreach (VattalusInteractable gear in LandingGear)
                if (gear != null) gear.InteractForceToState(down, instant);
        }

        /// <summary>
        /// Client visuals: parts follow the synced state (landing gear, joystick, throttle)
        /// and the engine glow and sound follow the thrust mask.
        /// </summary>
        private void Update()
        {
            // Nothing runs before spawn, because the replicated state and Identity are not yet
            // usable.
            if (!IsSpawned) return;

            // Runs once, on the first frame after spawn.
            if (_gearSnap)
            {
                _gearSnap = false;
                ApplyGear(GearDown.Value, instant: true);
            }

            // After a scope change, force the gear to its state now and once more a second later.
            if (Identity.ScopeKey != _scope)
            {
                // The first scope seen only initialises _scope and does not force the gear.
                if (_scope != null)
                {
                    _gearForceAt = Time.unscaledTime;
                    _gearForceAgainAt = Time.unscaledTime + 1f;
                }
                _scope = Identity.ScopeKey;
            }
            // A scope change at t = 5 s forces the gear at 5 s and again at 6 s. The second pass
            // copies the -1 into _gearForceAt, which ends the sequence.
            if (_gearForceAt >= 0f && Time.unscaledTime >= _gearForceAt)
            {
                _gearForceAt = _gearForceAgainAt;
                _gearForceAgainAt = -1f;
                ShipInteractable.ForceGroup(LandingGear, GearDown.Value);
            }

            Thrust mask = (Thrust)ThrustMask.Value;
            bool powered = IsPowered;

            // A thruster burns at full when the mask holds any move it is flagged as used for.
            foreach (VattalusThrusterController thruster in Thrusters)
            {
                // Each check only raises useFor to 1, so one matching move is enough and several
                // matches still burn at full.
                if (thruster == null) continue;
                float useFor = 0f;
                if ((mask & Thrust.Forward) != 0 && thruster.usedForAcceleration) useFor = 1f;
                if ((mask & Thrust.Reverse) != 0 && thruster.usedForDeceleration) useFor = 1f;
                if ((mask & Thrust.StrafeRight) != 0 && thruster.usedForStrafeRight) useFor = 1f;
                if ((mask & Thrust.StrafeLeft) != 0 && thruster.usedForStrafeLeft) useFor = 1f;
                if ((mask & Thrust.Up) != 0 && thruster.usedForMoveUp) useFor = 1f;
                if ((mask & Thrust.Down) != 0 && thruster.usedForMoveDown) useFor = 1f;
                if ((mask & Thrust.RollRight) != 0 && thruster.usedForRollRight) useFor = 1f;
                if ((mask & Thrust.RollLeft) != 0 && thruster.usedForRollLeft) useFor = 1f;
                if ((mask & Thrust.PitchUp) != 0 && thruster.usedForPitchUp) useFor = 1f;
                if ((mask & Thrust.PitchDown) != 0 && thruster.usedForPitchDown) useFor = 1f;
                if ((mask & Thrust.YawRight) != 0 && thruster.usedForYawRight) useFor = 1f;
                if ((mask & Thrust.YawLeft) != 0 && thruster.usedForYawLeft) useFor = 1f;
                // A piloted ship in the air keeps its lift thrusters at a low idle; landed, they stand down.
                if (useFor == 0f && powered && !Landed.Value && thruster.usedForMoveUp)
                    useFor = 0.35f;
                // Every thruster is set every frame, including back to 0 when nothing matches.
                thruster.SetThrust(useFor);
            }

            // Cockpit controls: eased toward the commanded deflection.
            float targetPitch = (mask & Thrust.PitchUp) != 0 ? 1f : (mask & Thrust.PitchDown) != 0 ? -1f : 0f;
            float targetRoll = (mask & Thrust.RollRight) != 0 ? 1f : (mask & Thrust.RollLeft) != 0 ? -1f : 0f;
            float targetYaw = (mask & Thrust.YawRight) != 0 ? 1f : (mask & Thrust.YawLeft) != 0 ? -1f : 0f;
            float targetThrottle = (mask & Thrust.Forward) != 0 ? 1f : (mask & Thrust.Reverse) != 0 ? -1f : 0f;
            // The lerp factor depends on the frame time. At 60 fps about 8% of the remaining gap
            // closes each frame.
            float ease = 5f * Time.deltaTime;
            _joystickPitch = Mathf.Lerp(_joystickPitch, targetPitch, ease);
            _joystickRoll = Mathf.Lerp(_joystickRoll, targetRoll, ease);
            _joystickYaw = Mathf.Lerp(_joystickYaw, targetYaw, ease);
            _throttleAngle = Mathf.Lerp(_throttleAngle, targetThrottle, ease);
            if (Joystick != null)
                Joystick.localRotation = Quaternion.Euler(-25f * _joystickPitch, 20f * _joystickRoll, 19f * _joystickYaw);
            if (ThrottleControl != null)
                ThrottleControl.localRotation = Quaternion.Euler(33f * _throttleAngle, 0f, 0f);

            // Engine sound: the idling loop fades as the throttle rises; the maneuver loop follows the
            // summed turn deflections plus any lateral or vertical burn.
            float maneuver = Mathf.Clamp01(Mathf.Abs(targetPitch) + Mathf.Abs(targetRoll) + Mathf.Abs(targetYaw) +
                                            ((mask & (Thrust.StrafeLeft | Thrust.StrafeRight | Thrust.Up | Thrust.Down)) != 0 ? 1f : 0f));
            // Idling plays at 1 when powered with no throttle and falls to 0 at full forward or
            // reverse. Unpowered it is silent.
            if (IdlingSound != null)   IdlingSound.SetInput(powered ? 1f - Mathf.Abs(targetThrottle) : 0f);
            if (ThrustSound != null)   ThrustSound.SetInput(Mathf.Clamp01(targetThrottle));
            if (RevThrustSound != null) RevThrustSound.SetInput(Mathf.Clamp01(-targetThrottle));
            if (ManeuverSound != null) ManeuverSound.SetInput(powered ? maneuver : 0f);
        }
    }
}
