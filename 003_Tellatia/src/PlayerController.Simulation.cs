/*
 * Drives a networked player avatar's owner input, predicted movement, seating in ships, ship and
 * pad interactions, and shooting and damage. The owning client gathers a GameInput each tick in
 * GatherInput, and Simulate runs it both on the authority and in the owner's prediction, branching
 * through the town, fall-out, dead, down and seated states before walking, jumping, jetpacking and
 * firing. Owner requests travel to the authority as ServerRpcs, which re-check reach, seat state
 * and ShipAccess before acting. Results come back through OwnerRpcs that raise static events for
 * UI listeners. Movement state that prediction must restore is written and read in a fixed order
 * by WriteState and ReadState.
 */
using QFSW.QC;
using Tellatia.Economy;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        #region Interaction and ship-pad buttons

        /// <summary>
        /// Ask the server to interact with anything pressable. This handles
        /// seats as well as the ship's other interactables.
        /// </summary>
        public void RequestInteract(NetworkBehaviour target)
        {
            // Only the owning client may send the request, and only for a spawned target, since
            // the target is sent as its NetId plus its behaviour index on that entity.
            if (!IsOwner || target == null || !target.IsSpawned)
            {
                return;
            }

            ServerRpc<ulong, byte>(RpcInteract, target.NetId, target.BehaviourIndex);
        }

        /// <summary>
        /// Raised when this player presses a pad's button and a flight-pad menu
        /// should open for it.
        /// </summary>
        public static event System.Action<PlayerController, ShipPadButton> ShipPickerRequested;

        /// <summary>
        /// Show the flight-pad menu for a pad's button; with nobody listening,
        /// press the button directly for the default ship.
        /// </summary>
        private void OpenShipPicker(ShipPadButton button)
        {
            // The default-ship fallback means a pad button still works when no UI has subscribed
            // to ShipPickerRequested.
            if (ShipPickerRequested != null)
            {
                ShipPickerRequested(this, button);
            }
            else
            {
                RequestPressPadButton(button.Pad.PadId, ShipKind.Starhopper);
            }
        }

        /// <summary>
        /// Press a pad's button under this avatar's own identity.
        /// </summary>
        public void RequestPressPadButton(string padId, ShipKind kind = ShipKind.Starhopper)
        {
            // The ship kind travels as a byte; the authority checks it with ShipKinds.IsDefined
            // before casting it back.
            if (!IsOwner || string.IsNullOrEmpty(padId))
            {
                return;
            }

            ServerRpc<string, byte>(RpcPressPadButton, padId, (byte)kind);
        }

        /// <summary>
        /// Pilot-seat hotkeys. They do not read any key; the client owns those.
        /// </summary>
        public void RequestToggleGear()
        {
            // Gear and ramp requests are filtered here by the owner's seat state; RpcShipCommand
            // checks again against the authority's own seat state.
            if (IsOwner && IsSeated)
            {
                ServerRpc<byte>(RpcShipCommand, (byte)ShipCommand.ToggleGear);
            }
        }

        public void RequestToggleRamp()
        {
            if (IsOwner && IsSeated)
            {
                ServerRpc<byte>(RpcShipCommand, (byte)ShipCommand.ToggleRamp);
            }
        }

        #endregion

        #region Ship seats and interactables

        /// <summary>
        /// The ship seat the replicated seat state currently names, on any
        /// player, local or remote.
        /// </summary>
        public ShipSeat Seat
        {
            // Resolves the seat from the two replicated values, SeatShipNetId and SeatIndex, so it
            // works the same for any copy of the player.
            get
            {
                ulong shipNetId = SeatShipNetId.Value;
                int index = SeatIndex.Value;
                // A net id of 0 or a negative index means "not seated"; the cached seat and ship
                // are cleared so a later seat is looked up fresh.
                if (shipNetId == 0 || index < 0)
                {
                    _seat = null;
                    _seatShip = null;
                    _seatShipCached = 0;
                    return null;
                }

                // Re-resolve only when the replicated link changes; the cached
                // behaviour is reused while it still names the same seat.
                if (_seat != null && _seatShipCached == shipNetId && _seatIndexCached == index)
                {
                    return _seat;
                }

                // The seat is the behaviour at SeatIndex on the ship's identity; an index past the
                // end or a behaviour that is not a ShipSeat gives null. The ShipController is
                // cached alongside it.
                NetworkIdentity ship = FindEntity(shipNetId);
                _seat = ship != null && index < ship.Behaviours.Length
                    ? ship.Behaviours[index] as ShipSeat
                    : null;
                _seatShip = ship != null ? ship.GetComponent<ShipController>() : null;
                _seatShipCached = shipNetId;
                _seatIndexCached = index;
                return _seat;
            }
        }

        /// <summary>
        /// Find any replicated entity on this machine, authoritative or predicted.
        /// </summary>
        private static NetworkIdentity FindEntity(ulong netId)
        {
            // Returns null when there is no bootstrap, so every caller has to handle a missing
            // entity.
            NebulaBootstrap bootstrap = NebulaBootstrap.Instance;
            if (bootstrap == null)
            {
                return null;
            }

            // The worker's registry is searched first; the client's registry is used only when
            // there is no worker.
            if (bootstrap.Worker != null)
            {
                return bootstrap.Worker.Find(netId);
            }

            return bootstrap.Client != null ? bootstrap.Client.Find(netId) : null;
        }

        /// <summary>
        /// Use a seat or an interactable on another entity, if the player is
        /// within reach of it.
        /// </summary>
        [ServerRpc]
        private void RpcInteract(ulong netId, byte behaviourIndex)
        {
            // Dead or already seated players cannot interact, which also keeps a seated player
            // from taking a second seat.
            if (!HasAuthority || IsDead.Value || IsSeated)
            {
                return;
            }

            NetworkIdentity entity = FindEntity(netId);
            // The index comes from the client, so it is bounds-checked before the behaviour array
            // is indexed.
            if (entity == null || behaviourIndex >= entity.Behaviours.Length)
            {
                return;
            }

            NetworkBehaviour behaviour = entity.Behaviours[behaviourIndex];

            // A pilot seat works like anywhere else: walk up and sit.
            if (behaviour is ShipSeat seat)
            {
                // Only pilot seats check ship access; any other seat is offered to TrySit without
                // an access check and with no reach test here.
                if (seat.IsPilotSeat && seat.Ship != null && !ShipAccess.CanUse(seat.Ship, this))
                {
                    NotifyShipRefused(seat.Ship);
                    return;
                }

                seat.TrySit(this);
                return;
            }

            if (!(behaviour is ShipInteractable item))
            {
                return;
            }

            // Reach is measured from the eye to the interactable's nearest point, converted into
            // and back out of the identity's scope. The limit compares squared distances against
            // (2 × Reach)², so with Reach 1.5 the eye may be up to 3 units away (squared 9).
            Vector3 anchor = Identity.FromScope(item.NearestPointTo(Identity.ToScope(EyePosition)));
            if ((EyePosition - anchor).sqrMagnitude > item.Reach * item.Reach * 4f)
            {
                return;
            }

            // The access check comes after the reach check, so an out-of-reach press is dropped
            // silently and never produces a refusal notice.
            if (!ShipAccess.CanUse(item.Ship, this))
            {
                NotifyShipRefused(item.Ship);
                return;
            }

            // A ramp-like item that refuses to open in space sends a notice and is not toggled.
            if (item.OpeningRefusedInSpace)
            {
                NotifyShipNotice("Can't open the ramp in space.", ShipNoticeKind.Refused);
                return;
            }

            item.Toggle();
        }

        /// <summary>
        /// Press a pad button identified by its stable
        /// <see cref="ShipPadButton.PadId"/>, as this player.
        /// </summary>
        [ServerRpc]
        private void RpcPressPadButton(string padId, byte kind)
        {
            // The kind byte is validated before anything else so an undefined ShipKind is never
            // passed to Press.
            if (!HasAuthority || IsDead.Value || IsSeated || !ShipKinds.IsDefined(kind))
            {
                return;
            }

            // Buttons are looked up by their string PadId rather than by a network id.
            ShipPadButton button = ShipPadButton.Find(padId);
            if (button == null)
            {
                return;
            }

            // The same doubled-reach rule as RpcInteract, measured to the button's transform
            // position instead of a nearest point.
            Vector3 anchor = Identity.FromScope(button.transform.position);
            if ((EyePosition - anchor).sqrMagnitude > button.Reach * button.Reach * 4f)
            {
                return;
            }

            button.Press(this, (ShipKind)kind);
        }

        /// <summary>
        /// Raised on the local owner of this machine once the authority has
        /// handled a pad press.
        /// </summary>
        public static event System.Action<PlayerController, string, PadResult, string> PadButtonResult;

        /// <summary>
        /// Send the result of a pad press back to the owning client, which shows
        /// its own local feedback.
        /// </summary>
        internal void NotifyPadResult(string padId, PadResult result, string freePadId = "")
        {
            // Only the authority's spawned copy sends results; nulls become empty strings before
            // serialization.
            if (!IsSpawned || !HasAuthority)
            {
                return;
            }

            OwnerRpc<string, byte, string>(RpcPadResult, padId ?? "", (byte)result, freePadId ?? "");
        }

        [ClientRpc]
        private void RpcPadResult(string padId, byte result, string freePadId)
        {
            // A client only ever holds its own player's behaviours, but keep
            // the guard anyway.
            if (!IsOwner)
            {
                return;
            }

            PadResult outcome = (PadResult)result;
            // For a Busy result the log also names the free pad, or "none" when none was supplied.
            NebulaLog.Info($"[pad] result for {PlayerName.Value} at '{padId}': {outcome}{(outcome == PadResult.Busy ? " (free pad: " + (string.IsNullOrEmpty(freePadId) ? "none" : freePadId) + ")" : "")}");
            // Busy and CrewAboard set a refusal message tied to the pad that stays up for 3
            // seconds of unscaled time, so pausing or time scaling does not stretch it.
            if (outcome == PadResult.Busy || outcome == PadResult.CrewAboard)
            {
                _padRefusalPad = padId;
                _padRefusalText = outcome == PadResult.Busy
                    ? ShipPadButton.BusyText(freePadId)
                    : "Your ship has crew aboard. It can't be recalled.";
                _padRefusalUntil = UnityEngine.Time.unscaledTime + 3f;
            }

            // Listeners get every outcome, including those that set no refusal text.
            PadButtonResult?.Invoke(this, padId, outcome, freePadId);
        }

        /// <summary>Raised on the local owner of this machine when a ship interactable refuses its access policy.</summary>
        public static event System.Action<PlayerController, string> ShipAccessRefused;

        /// <summary>
        /// The authority has refused access; tell the client that owns this player.
        /// </summary>
        internal void NotifyShipRefused(ShipController ship)
        {
            // The refusal is logged on whichever copy calls this, but only a spawned authority
            // copy forwards it to the owner.
            string name = ship != null ? ship.name : "";
            NebulaLog.Info($"[ship] {PlayerName.Value} may not use {name}");
            if (!IsSpawned || !HasAuthority)
            {
                return;
            }

            OwnerRpc<string>(RpcShipRefused, name);
        }

        [ClientRpc]
        private void RpcShipRefused(string shipName)
        {
            if (!IsOwner)
            {
                return;
            }

            NebulaLog.Info($"[ship] refused for {PlayerName.Value} on {shipName}: Not your ship");
            ShipAccessRefused?.Invoke(this, shipName);
        }

        #endregion

        #region Seats

        /// <summary>
        /// Standing up goes through LeaveSeat, which also checks authority and the seat state.
        /// </summary>
        [ServerRpc]
        private void RpcLeaveSeat()
        {
            if (!HasAuthority)
            {
                return;
            }

            LeaveSeat();
        }

        [ServerRpc]
        private void RpcShipCommand(byte command)
        {
            // Still re-check here: the authority's own seat state is the truth.
            if (!HasAuthority || !IsSeated)
            {
                return;
            }

            // The seat is re-resolved on the authority, and only a pilot seat with a ship may
            // issue commands.
            ShipSeat seat = Seat;
            if (seat == null || !seat.IsPilotSeat || seat.Ship == null)
            {
                return;
            }

            // Access is re-checked on every command, so a pilot who loses access while seated is
            // refused here too.
            if (!ShipAccess.CanUse(seat.Ship, this))
            {
                NotifyShipRefused(seat.Ship);
                return;
            }

            // An unknown command byte matches no case and does nothing.
            switch ((ShipCommand)command)
            {
                case ShipCommand.ToggleGear:
                    seat.Ship.ToggleGear();
                    break;

                case ShipCommand.ToggleRamp:
                    // A ship without a ramp ignores ToggleRamp.
                    if (seat.Ship.Ramp != null)
                    {
                        // The ramp stays shut in space and says so.
                        if (seat.Ship.Ramp.OpeningRefusedInSpace)
                        {
                            NotifyShipNotice("Can't open the ramp in space.", ShipNoticeKind.Refused);
                            break;
                        }

                        seat.Ship.Ramp.Toggle();
                    }
                    break;
            }
        }

        /// <summary>
        /// Stand up from the current seat, on the authority.
        /// </summary>
        internal void LeaveSeat()
        {
            if (!HasAuthority || !IsSeated)
            {
                return;
            }

            // Stand and the exit position have to come before the replicated seat values are
            // cleared, because Seat resolves from those values and would return null afterwards.
            ShipSeat seat = Seat;
            if (seat != null)
            {
                seat.Stand(this);

                // The exit offset is a physical location in the ship.
                transform.position = Identity.FromScope(seat.ExitWorldPosition);
                // The stored yaw takes the seat's facing, so the avatar keeps looking the way it
                // sat.
                _inputYaw = seat.FacingYawLocal;
            }

            // Writing 0 and -1 is the "not seated" state the Seat getter recognises.
            SeatShipNetId.Value = 0;
            SeatIndex.Value = -1;

            // Leave the avatar in the same condition as a normal step-off.
            _verticalVelocity = 0f;
            _jetpackUsed = false;
            IsGrounded = false;
        }

        /// <summary>
        /// A seated player's whole simulation: stationary and mounted on the seat.
        /// </summary>
        private void SimulateSeated(uint tick, in GameInput input)
        {
            // Motion is zeroed before the null check, so a seat that cannot be resolved still
            // leaves the avatar stationary.
            ShipSeat seat = Seat;
            Identity.Motion.Velocity = Vector3.zero;
            _verticalVelocity = 0f;
            IsGrounded = true;
            IsJetpacking = false;
            if (seat == null)
            {
                return;
            }

            ShipController ship = seat.Ship;
            Nebula.Container interior = ship != null ? ship.Interior : null;

            float bodyYaw = seat.FacingYawLocal;

            Vector3 anchor = seat.PawnAnchorLocal(EyeHeight);

            // Inside a ship's interior container the pose is set relative to the interior.
            // Otherwise the anchor is placed through the seat's root transform as a world-space
            // fallback.
            if (interior != null)
            {
                Identity.SetLocalPose(interior, anchor, Quaternion.Euler(0f, bodyYaw, 0f));
            }
            else
            {
                transform.SetPositionAndRotation(
                    seat.transform.root.TransformPoint(anchor),
                    seat.transform.root.rotation * Quaternion.Euler(0f, bodyYaw, 0f));
            }

            // Pilots always look straight ahead, because their pitch input drives the ship rather
            // than the view.
            ViewPitch = seat.IsPilotSeat ? 0f : input.Pitch;
            // Flight input reaches the ship only on the authority; predicted copies still place
            // the avatar but do not drive the ship.
            if (HasAuthority && seat.IsPilotSeat && ship != null)
            {
                ship.SetPilotInput(tick, input.Flight);
            }
        }

        #endregion

        #region Input and simulation

        protected override GameInput GatherInput()
        {
            // The aim tick records the rendered tick the player saw when aiming; ServerFire later
            // rewinds to it within a bounded window.
            uint aimTick = (uint)System.Math.Round(NetworkTime.RenderTick);

            var input = new GameInput
            {
                Yaw = _inputYaw,
                Pitch = _inputPitch,
                AimTick = aimTick,
                Frame = _frame
            };

            // Keyboard and mouse are read only when no autopilot, console or menu is blocking and
            // the cursor is locked. Overrides are applied whether or not these hold.
            bool gameInput =
                !Autopilot &&
                GameControls.Ready &&
                !DevConsole.IsOpen &&
                Cursor.lockState == CursorLockMode.Locked &&
                !GameMenu.BlocksGameplay;

            if (IsSeated)
            {
                bool isPiloting = IsPiloting;
                // A timed flight override takes priority over live controls while it lasts.
                if (isPiloting && UnityEngine.Time.unscaledTime < FlightOverrideUntil)
                {
                    input.Throttle = GameInput.Axis(FlightOverride.Throttle);
                    input.Strafe = GameInput.Axis(FlightOverride.Strafe);
                    input.Lift = GameInput.Axis(FlightOverride.Lift);
                    input.FlightPitch = GameInput.Axis(FlightOverride.Pitch);
                    input.FlightYaw = GameInput.Axis(FlightOverride.Yaw);
                    input.FlightRoll = GameInput.Axis(FlightOverride.Roll);
                }
                else if (isPiloting && gameInput)
                {
                    Vector2 rawMovement = GameControls.FlightMove.ReadValue<Vector2>();
                    input.Throttle = GameInput.Axis(rawMovement.y);
                    // The raw throttle is remembered so it can keep being applied while a menu is
                    // open.
                    _heldThrottle = rawMovement.y;
                    input.Strafe = GameInput.Axis(rawMovement.x);
                    input.Lift = GameInput.Axis(GameControls.FlightLift.ReadValue<float>());
                    input.FlightRoll = GameInput.Axis(GameControls.FlightRoll.ReadValue<float>());
                    input.FlightPitch = GameInput.Axis(_flightPitch);
                    input.FlightYaw = GameInput.Axis(_flightYaw);
                }
                else if (isPiloting && GameMenu.IsOpen)
                {
                    // With a menu open the held throttle keeps going.
                    input.Throttle = GameInput.Axis(_heldThrottle);
                }
                else
                {
                    // When not piloting, or when input is blocked without a menu open, the held
                    // throttle is dropped so it cannot resume later.
                    _heldThrottle = 0f;
                }

                if (isPiloting && SeatShip != null)
                {
                    // The reported throttle is the axis divided by sbyte.MaxValue, so an axis of
                    // 127 reports 1.
                    SeatShip.ReportLocalThrottle(input.Throttle / (float)sbyte.MaxValue);
                }

                // The pitch and yaw fields are zeroed once read, so each value feeds a single
                // gathered input.
                _flightPitch = 0f;
                _flightYaw = 0f;

                // Seated players do not advance _fireSeq, and presses made while seated are
                // discarded rather than carried to the next walking tick.
                _firePressedSinceTick = false;
                _jumpPressedSinceTick = false;
                input.FireSeq = _fireSeq;
                WriteMultitoolInput(ref input);

                return input;
            }

            if (UnityEngine.Time.unscaledTime < WalkOverrideUntil)
            {
                input.Move = WalkOverride;
                if (WalkOverrideYaw.HasValue)
                {
                    // The override yaw is a heading; subtracting the container's heading turns it
                    // into the yaw relative to the container that Simulate expects.
                    _inputYaw = WalkOverrideYaw.Value - ContainerHeading(Container);
                    input.Yaw = _inputYaw;
                }

                if (WalkOverrideJump)
                {
                    // Bit 1 marks jump, bit 2 fire and bit 4 sprint in Buttons.
                    input.Buttons |= 1;
                }
            }
            else if (gameInput)
            {
                // Clamping keeps diagonal stick or key input from moving faster than straight
                // input.
                input.Move = UnityEngine.Vector2.ClampMagnitude(
                    GameControls.Move.ReadValue<UnityEngine.Vector2>(), 1f);
                if (GameControls.Sprint.IsPressed())
                {
                    input.Buttons |= 4;
                }

                // A press between ticks is held until the tick; see _jumpPressedSinceTick.
                if (_jumpPressedSinceTick || GameControls.Jump.IsPressed())
                {
                    input.Buttons |= 1;
                }
            }

            if (_firePressedSinceTick)
            {
                // Each press seen since the last tick raises the sequence number once. Simulate
                // treats any change of FireSeq as a tap, so a click shorter than a tick still
                // fires.
                _fireSeq++;
            }

            if (_firePressedSinceTick || _fireHeld)
            {
                input.Buttons |= 2;
            }

            input.FireSeq = _fireSeq;
            // The between-tick flags are cleared only after they have been written into this
            // tick's input.
            _firePressedSinceTick = false;
            _jumpPressedSinceTick = false;
            WriteMultitoolInput(ref input);

            return input;
        }

        protected override void Simulate(uint tick, in GameInput input, float dt)
        {
            // The yaw is read first, while the tool simulation runs on the authority before any
            // early return, so the tool keeps updating even when the avatar is dead, down or
            // seated.
            float yaw = InputYaw(in input);
            if (HasAuthority)
            {
                SimulateMultitoolAuthority(in input);
            }

            if (SimulateToTown(tick))
            {
                return;
            }

            // Only an unseated authority outside any space checks the fall-out floor. A scav
            // leaving the world is handed to ScavLeftTheWorld rather than respawned, and the
            // respawning flag guards against falling out during an outpost respawn.
            if (HasAuthority && !IsSeated && Identity.Space == null &&
                transform.position.y < FallOutFloor() && !_outpostRespawning)
            {
                if (IsScav)
                {
                    ScavLeftTheWorld();
                    return;
                }

                NebulaLog.Info($"{PlayerName.Value} fell out of the world at {transform.position}; respawning");
                Respawn();
                return;
            }

            if (HasAuthority && IsDead.Value)
            {
                // Once the tick passes _respawnAtTick a non-scav respawns and carries on into the
                // IsDead check below. A scav, or a player still waiting, stays still and ends the
                // tick.
                if (tick >= _respawnAtTick && !IsScav)
                {
                    Respawn();
                }
                else
                {
                    Identity.Motion.Velocity = Vector3.zero;
                    return;
                }
            }

            // This also covers non-authority copies, which only freeze the dead avatar's motion
            // and jetpack state.
            if (IsDead.Value)
            {
                Identity.Motion.Velocity = Vector3.zero;
                IsJetpacking = false;
                return;
            }

            if (HasAuthority)
            {
                SimulateRecoveryAuthority(tick, dt);
            }

            // Recovery runs on the authority before the down check, so a down player keeps
            // recovering while SimulateDown replaces movement.
            if (IsDown.Value)
            {
                SimulateDown(dt);
                return;
            }

            if (IsSeated)
            {
                SimulateSeated(tick, in input);
                return;
            }

            // The body's world rotation is the container's space heading plus the relative yaw.
            transform.rotation = Quaternion.Euler(0f, SpaceHeading(Container) + yaw, 0f);
            ViewPitch = input.Pitch;

            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            float speed = input.Sprint ? SprintSpeed : WalkSpeed;
            Vector3 move = (forward * input.Move.y + right * input.Move.x) * speed;
            // The body is pushed out of level geometry before any move is applied.
            Vector3 position = Depenetrate(transform.position);

            IsJetpacking = false;
            if (input.Jump)
            {
                // A grounded jump sets a fixed upward speed; holding jump in the air uses the
                // jetpack instead.
                if (IsGrounded)
                {
                    _verticalVelocity = JumpSpeed;
                    IsGrounded = false;
                }
                else
                {
                    _jetpackUsed = true;
                    IsJetpacking = true;
                    // Gravity is added to the thrust here because it is subtracted below, so the
                    // net gain is JetpackThrust × dt. The rise is capped at JetpackMaxRiseSpeed
                    // but never below the current speed, so a faster jump is not slowed. Example:
                    // speed 2, thrust 20, dt 1/60 gives 2 + 0.333 after gravity.
                    _verticalVelocity = Mathf.Min(
                        _verticalVelocity + (JetpackThrust + Gravity) * dt,
                        Mathf.Max(_verticalVelocity, JetpackMaxRiseSpeed));
                }
            }

            position = MoveHorizontal(position, move * dt);

            _verticalVelocity -= Gravity * dt;
            // After the jetpack has been used, releasing jump limits the fall to
            // JetpackGlideFallSpeed until the player lands.
            if (_jetpackUsed && !input.Jump)
            {
                _verticalVelocity = Mathf.Max(_verticalVelocity, -JetpackGlideFallSpeed);
            }

            position = MoveVertical(position, _verticalVelocity * dt);
            if (IsGrounded)
            {
                _jetpackUsed = false;
            }

            transform.position = position;
            // The reported velocity is the intended move plus vertical speed, not the distance
            // actually covered after collisions.
            Identity.Motion.Velocity = new Vector3(move.x, _verticalVelocity, move.z);

            // Any tool but the gun mines instead of shooting.
            if (Multitool.FromByte(input.Tool) != MultitoolMode.Weapon)
            {
                // Non-weapon tools consume the fire sequence so that switching back to the gun
                // does not fire a stale tap.
                _lastFireSeq = input.FireSeq;
                _tapPending = false;
                if (HasAuthority)
                {
                    SimulateMiningAuthority(tick, in input);
                }
                return;
            }

            if (input.FireSeq != _lastFireSeq)
            {
                _lastFireSeq = input.FireSeq;
                _tapPending = true;
            }

            // The fire interval in seconds becomes ticks at 60 per tick-second, rounded up.
            // Example: 0.25 s gives 15 ticks, so the next shot waits for tick + 15.
            if ((input.Fire || _tapPending) && tick >= _nextFireTick)
            {
                _tapPending = false;
                _nextFireTick = tick + (uint)Mathf.CeilToInt(FireIntervalSeconds * 60f);
                // Clearing _protectedUntilTick means ApplyDamage no longer ignores damage to a
                // player who has just fired.
                _protectedUntilTick = 0u;
                if (HasAuthority)
                {
                    ServerFire(tick, input.AimTick);
                    return;
                }

                // Only the owner's first run of a tick shows a local shot; replayed ticks would
                // otherwise repeat the effect.
                if (IsOwner && !IsReplaying)
                {
                    PlayerController target = TraceShot(out Vector3 end);
                    ShotFired?.Invoke(this, Identity.ToScope(MuzzlePosition), Identity.ToScope(end), target != null);
                }
            }
        }

        #endregion

        #region Movement

        /// <summary>Static geometry, carrier geometry, or a collider standing in for another source.</summary>
        private static bool IsLevel(Collider c)
        {
            // A collider counts as level if it has no rigidbody, is carrier geometry, or has a
            // physics-frame source that is a different collider.
            return c != null &&
                   (c.attachedRigidbody == null ||
                    Nebula.Container.IsCarrierGeometry(c) ||
                    !ReferenceEquals(PhysicsFrames.SourceOf(c), c));
        }

        /// <summary>Push the body out of any level geometry it overlaps, a bounded amount per tick.</summary>
        private Vector3 Depenetrate(Vector3 pos)
        {
            if (_collider == null)
            {
                return pos;
            }

            // The overlap capsule spans from the feet at pos up to two units above them.
            Vector3 bottom = pos + Vector3.up * Radius;
            Vector3 top = pos + Vector3.up * (2f - Radius);
            int count = Identity.PhysicsScene.OverlapCapsule(
                bottom, top, Radius, OverlapBuffer, LevelMask, QueryTriggerInteraction.Ignore);
            if (count == 0)
            {
                return pos;
            }

            Vector3 push = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                Collider other = OverlapBuffer[i];
                if (IsLevel(other) && other != _collider &&
                    Physics.ComputePenetration(
                        _collider, pos, transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out Vector3 direction, out float depth))
                {
                    // Pushes from every overlapping level collider are summed, so being wedged
                    // between two surfaces can cancel out.
                    push += DepenetrationPush(direction, depth);
                }
            }

            if (push.sqrMagnitude < 1e-08f)
            {
                return pos;
            }

            // The total push is capped at MaxDepenetrationPerTick, so deep overlaps are resolved
            // over several ticks instead of in one jump.
            if (push.magnitude > MaxDepenetrationPerTick)
            {
                push = push.normalized * MaxDepenetrationPerTick;
            }

            return pos + push;
        }

        /// <summary>Shallow overlaps are left alone; deeper ones push out along the penetration.</summary>
        public static Vector3 DepenetrationPush(Vector3 direction, float depth)
        {
            // Overlaps of 0.05 or less are ignored, so resting contact does not jitter. Example:
            // depth 0.03 gives no push, depth 0.2 pushes 0.2 along the direction.
            if (!(depth > 0.05f))
            {
                return Vector3.zero;
            }

            return direction * depth;
        }

        /// <summary>Cast the body's capsule and return the nearest level hit.</summary>
        private bool Sweep(Vector3 pos, Vector3 dir, float distance, out RaycastHit nearest)
        {
            // The cast uses a capsule 0.05 thinner with a bottom raised by 0.05. This skin keeps
            // surfaces the body already touches, such as the floor, from stopping a horizontal
            // sweep.
            float radius = Radius - 0.05f;
            Vector3 bottom = pos + Vector3.up * (Radius + 0.05f);
            Vector3 top = pos + Vector3.up * (2f - Radius);
            int count = Identity.PhysicsScene.CapsuleCast(
                bottom, top, radius, dir, HitBuffer, distance, LevelMask, QueryTriggerInteraction.Ignore);

            nearest = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                // Only level colliders count, and the nearest is picked because the hit buffer is
                // not assumed to be in order.
                if (IsLevel(HitBuffer[i].collider) && (!found || HitBuffer[i].distance < nearest.distance))
                {
                    nearest = HitBuffer[i];
                    found = true;
                }
            }

            return found;
        }

        /// <summary>Move and slide along what is hit, up to three times, staying horizontal.</summary>
        private Vector3 Slide(Vector3 pos, Vector3 delta)
        {
            // At most three sweeps are made, so a corner or a narrow gap ends the move instead of
            // looping.
            for (int i = 0; i < 3 && delta.sqrMagnitude > 1e-08f; i++)
            {
                float length = delta.magnitude;
                Vector3 dir = delta / length;
                if (!Sweep(pos, dir, length + 0.05f, out RaycastHit hit))
                {
                    pos += delta;
                    break;
                }

                // The body stops 0.05 short of the hit. The leftover movement is projected onto
                // the hit surface and flattened, so walking into a slope slides sideways rather
                // than climbing. Example: a 1-unit move hitting at 0.45 travels 0.4 and slides the
                // remaining 0.6 along the surface.
                float travel = Mathf.Max(hit.distance - 0.05f, 0f);
                pos += dir * travel;
                delta = Vector3.ProjectOnPlane(delta - dir * travel, hit.normal);
                delta.y = 0f;
            }

            return pos;
        }

        /// <summary>Horizontal move, stepping up over low obstacles while grounded.</summary>
        private Vector3 MoveHorizontal(Vector3 pos, Vector3 delta)
        {
            if (delta.sqrMagnitude < 1e-10f)
            {
                return pos;
            }

            Vector3 slid = Slide(pos, delta);
            float progress = Vector3.Dot(slid - pos, delta.normalized);
            // Stepping is tried only when grounded and the plain slide fell short of the full
            // move.
            if (!IsGrounded || progress >= delta.magnitude - 0.0001f)
            {
                return slid;
            }

            // A ceiling within StepHeight above the body rules out a step.
            if (Sweep(pos, Vector3.up, StepHeight, out _))
            {
                return slid;
            }

            Vector3 raised = pos + Vector3.up * StepHeight;
            Vector3 stepped = Slide(raised, delta);
            // The raised slide has to get at least 0.001 further than the plain one, or the plain
            // result is kept.
            if (Vector3.Dot(stepped - raised, delta.normalized) <= progress + 0.001f)
            {
                return slid;
            }

            if (Identity.PhysicsScene.SphereCast(
                    stepped + Vector3.up * Radius, Radius - 0.05f, Vector3.down, out RaycastHit ground,
                    0.5f, LevelMask, QueryTriggerInteraction.Ignore) &&
                IsLevel(ground.collider))
            {
                // The ground cast starts with the sphere's bottom 0.05 above the raised feet, so
                // subtracting the hit distance and adding back 0.05 puts the feet exactly on the
                // surface found.
                return new Vector3(stepped.x, stepped.y - ground.distance + 0.05f, stepped.z);
            }

            return slid;
        }

        /// <summary>Vertical move; snaps to the ground when falling or standing.</summary>
        private Vector3 MoveVertical(Vector3 pos, float dy)
        {
            // Rising stops 0.05 below any ceiling and kills vertical speed, so a head bump ends a
            // jump or jetpack climb.
            if (dy > 0f)
            {
                if (Sweep(pos, Vector3.up, dy + 0.05f, out RaycastHit ceiling))
                {
                    pos.y += Mathf.Max(ceiling.distance - 0.05f, 0f);
                    _verticalVelocity = 0f;
                }
                else
                {
                    pos.y += dy;
                }

                IsGrounded = false;
                return pos;
            }

            // When grounded the cast reaches 0.5 further down, which keeps a walking player
            // snapped to ground that drops slightly. Example: grounded with dy -0.01 casts 0.56.
            float distance = -dy + (IsGrounded ? 0.5f : 0f) + 0.05f;
            Vector3 origin = pos + Vector3.up * (Radius + 0.05f);
            int count = Identity.PhysicsScene.SphereCast(
                origin, Radius - 0.05f, Vector3.down, HitBuffer, distance, LevelMask, QueryTriggerInteraction.Ignore);

            bool found = false;
            RaycastHit nearest = default(RaycastHit);
            for (int i = 0; i < count; i++)
            {
                if (IsLevel(HitBuffer[i].collider) && (!found || HitBuffer[i].distance < nearest.distance))
                {
                    nearest = HitBuffer[i];
                    found = true;
                }
            }

            if (found)
            {
                // The sphere's bottom starts 0.1 above the feet, so this puts the feet at the
                // contact height and marks the player grounded.
                pos.y = origin.y - nearest.distance - (Radius - 0.05f);
                _verticalVelocity = 0f;
                IsGrounded = true;
            }
            else
            {
                pos.y += dy;
                IsGrounded = false;
            }

            return pos;
        }

        #endregion

        #region Shooting and damage

        /// <summary>
        /// The eye follows transform.up, so it tilts with the body.
        /// </summary>
        public Vector3 EyePosition => transform.position + transform.up * EyeHeight;

        public Vector3 AimDirection =>
            transform.rotation * Quaternion.Euler(ViewPitch, 0f, 0f) * Vector3.forward;

        public Vector3 MuzzlePosition
        {
            get
            {
                Quaternion aim = transform.rotation * Quaternion.Euler(ViewPitch, 0f, 0f);
                // The muzzle sits 0.28 to the right, 0.22 below and 0.55 ahead of the eye, in the
                // aim's own frame.
                return EyePosition + aim * new Vector3(0.28f, -0.22f, 0.55f);
            }
        }

        /// <summary>The owner's local trace of a shot, for its own feedback only.</summary>
        private PlayerController TraceShot(out Vector3 end)
        {
            Vector3 origin = EyePosition;
            Vector3 direction = AimDirection;
            // The level distance limits the pawn search, which shortens it further through ref
            // when a pawn is nearer.
            float distance = Hitscan.LevelDistance(origin, direction, Range, Identity.PhysicsScene);
            PlayerController hit = Hitscan.NearestPawn(
                All, origin, direction, ref distance, this, 0u, false, Hitscan.TargetsOf(this), null, Identity);
            end = origin + direction * distance;
            return hit;
        }

        /// <summary>
        /// These fields carry prediction state across rollback; ReadState has to read them in
        /// exactly this order and type.
        /// </summary>
        protected override void WriteState(NetworkWriter writer)
        {
            base.WriteState(writer);
            writer.WriteFloat(_verticalVelocity);
            writer.WriteBool(IsGrounded);
            writer.WriteBool(_jetpackUsed);
            writer.WriteUInt(_nextFireTick);
            writer.WriteByte(_lastFireSeq);
            writer.WriteBool(_tapPending);
        }

        protected override void ReadState(NetworkReader reader)
        {
            base.ReadState(reader);
            _verticalVelocity = reader.ReadFloat();
            IsGrounded = reader.ReadBool();
            _jetpackUsed = reader.ReadBool();
            _nextFireTick = reader.ReadUInt();
            _lastFireSeq = reader.ReadByte();
            _tapPending = reader.ReadBool();
        }

        /// <summary>How far the last shot rewound, for the report.</summary>
        public uint LastRewindTicks { get; private set; }

        /// <summary>The server's resolution of a shot, with a bounded aim rewind.</summary>
        private void ServerFire(uint tick, uint aimTick)
        {
            ShotsFired++;

            const uint maxRewindTicks = 30u;
            // An aim tick of 0, or one later than the current tick, means no rewind. The rewind is
            // capped at 30 ticks. Example: tick 1000 with aim 950 rewinds only to 970, so
            // LastRewindTicks is 30.
            uint aimAt = aimTick == 0u || aimTick > tick ? tick : aimTick;
            if (tick - aimAt > maxRewindTicks)
            {
                aimAt = tick - maxRewindTicks;
            }

            LastRewindTicks = tick - aimAt;

            ShotRelay relay = ShotRelay.Instance;
            if (relay == null)
            {
                NebulaLog.Warn("no ShotRelay in the scene (TellatiaGameMode creates one on workers); shot dropped");
                return;
            }

            // Damage is the base damage times WeaponDamageFactor, and the shot is resolved by the
            // relay rather than here.
            relay.Fire(this, tick, aimAt, EyePosition, AimDirection, Range, Damage * WeaponDamageFactor);
        }

        internal void OnShotResolved(Vector3 origin, Vector3 end, bool blocked, HitOutcome outcome)
        {
            if (!IsSpawned)
            {
                return;
            }

            // A copy without authority only forwards the hit credit to the authority, and only
            // when something was hit.
            if (!HasAuthority)
            {
                if (outcome != HitOutcome.None)
                {
                    AuthorityRpc<bool>(CreditShot, outcome == HitOutcome.Kill);
                }
                return;
            }

            // The shot is broadcast in the space's local frame so clients outside the simulation
            // frame can place it.
            ClientRpc<Vector3, Vector3, bool>(RpcShotFired, ToSpaceLocal(MuzzlePosition), ToSpaceLocal(end), blocked);
            if (outcome != HitOutcome.None)
            {
                CreditShot(outcome == HitOutcome.Kill);
            }
        }

        private Vector3 ToSpaceLocal(Vector3 position)
        {
            PhysicsFrame frame = Identity.Space != null ? Identity.Space.Frame : null;
            if (frame == null)
            {
                return position;
            }

            return frame.SimulationToLocal(position);
        }

        [AuthorityRpc]
        private void CreditShot(bool kill)
        {
            if (!HasAuthority)
            {
                return;
            }

            if (kill)
            {
                // Kills count only a Kill outcome, which ApplyDamage also returns when a non-scav
                // goes down.
                Kills.Value += 1;
            }

            // The hit confirmation goes to the owner only when the identity is not server driven.
            if (!Identity.IsServerDriven)
            {
                OwnerRpc<bool>(RpcHitConfirmed, kill);
            }
        }

        internal HitOutcome ApplyDamage(float amount, ulong attackerNetId, string attackerName, Vector3 from, bool skipDown = false)
        {
            // Dead or down players, and a disabled damage setting, take no damage and report no
            // hit.
            if (!HasAuthority || IsDead.Value || IsDown.Value || !DamageAllowed())
            {
                return HitOutcome.None;
            }

            if (NetworkTime.Tick < _protectedUntilTick)
            {
                return HitOutcome.None;
            }

            // Health never drops below zero, and each hit records the attacker and tick and
            // cancels any revive in progress.
            Health.Value = Mathf.Max(0f, Health.Value - amount);
            _lastAttacker = attackerNetId;
            _lastDamageTick = NetworkTime.Tick;
            CancelRevive();
            if (IsScav)
            {
                Scav.OnHurt(attackerNetId, from);
            }

            if (Health.Value > 0f)
            {
                return HitOutcome.Hit;
            }

            // A non-scav at zero health goes down rather than dying, unless skipDown is set. Scavs
            // and skipDown callers die at once.
            if (!IsScav && !skipDown)
            {
                GoDown(attackerName);
                return HitOutcome.Kill;
            }

            Die(attackerNetId, attackerName);
            return HitOutcome.Kill;
        }

        private void Die(ulong attackerNetId, string attackerName)
        {
            Health.Value = 0f;
            CancelRevive();
            IsDead.Value = true;
            Deaths.Value += 1;
            // The respawn delay converts seconds to ticks at 60 each. Example: 5 seconds gives
            // tick + 300.
            _respawnAtTick = NetworkTime.Tick + (uint)(RespawnSeconds * 60f);
            Identity.Motion.Velocity = Vector3.zero;
            // A dying player is taken out of any seat so the replicated seat is freed.
            if (IsSeated)
            {
                LeaveSeat();
            }

            string killer = string.IsNullOrEmpty(attackerName) ? "someone" : attackerName;
            NebulaLog.Info("kill: " + killer + " killed " + PlayerName.Value);
            ClientRpc<string, string>(RpcKillFeed, killer, PlayerName.Value);
            if (IsScav)
            {
                Scav.OnFell(attackerNetId, attackerName);
            }

            if (!Identity.IsServerDriven)
            {
                OwnerRpc<string>(RpcDied, killer);
            }
        }

        internal void ClaimDamage(float amount, ulong attackerNetId, string attackerName, Vector3 from)
        {
            // Damage claimed on a non-authority copy is routed to the authority, which decides the
            // outcome in ApplyDamage.
            AuthorityRpc<float, ulong, string, Vector3>(TakeDamage, amount, attackerNetId, attackerName, from);
        }

        [AuthorityRpc]
        private void TakeDamage(float amount, ulong attackerNetId, string attackerName, Vector3 from)
        {
            ApplyDamage(amount, attackerNetId, attackerName, from, false);
        }

        /// <summary>The worker's damage setting; "none", "0" or "off" disables damage.</summary>
        private static bool DamageAllowed()
        {
            // With no worker the setting defaults to "all", so damage is allowed.
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            string setting = worker != null ? worker.ControlPlane.GetSetting(DamageSetting, "all") : "all";
            if (setting == "none" || setting == "0" || setting == "off")
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
