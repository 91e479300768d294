/*
 * Handles the player's multitool and outposts. On the owner, UpdateMultitool reads tool and
 * tractor input, predicts grabs and releases through _tractorPending and _tractorReleased, and
 * sends RPCs; the authority checks each grab, sets the replicated held-crate state, and keeps it
 * valid with every simulated input. UpdateTractorLocal reconciles the prediction with the synced
 * state and raises the local hold events. For outposts, the authority regularly loads the entries
 * of the player's crew, merges them and sends them to the owner, which fills a static list and HUD
 * markers. It also covers respawning at an outpost's respawn point, capturing where to resume the
 * player, and finding the Scavenger component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Nebula;
using Nebula.World;

namespace Tellatia
{
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        /// <summary>
        /// Collects the resource nodes within radius into the shared NodeScratch and asks the
        /// worker to clear each one's chunk state, passing 5f with every request. Each reply is
        /// counted, and the owner gets a single answer when the last one arrives: with 3 nodes of
        /// which 2 clear, RpcRegrowAnswered gets (3, 2).
        /// </summary>
        [ServerRpc]
        void RpcRegrowNodes(float radius)
        {
            if (!HasAuthority) return;
            var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null) return;
            ResourceNodes.Near(transform.position, radius, NodeScratch);
            int asked = NodeScratch.Count, answered = 0, cleared = 0;
            NebulaLog.Info($"[mining] {PlayerName.Value}: regrow {asked} nodes within {radius:0} m");
            // With no nodes no callback would ever arrive, so the owner is answered at once with
            // (0, 0).
            if (asked == 0) { if (!Identity.IsServerDriven) OwnerRpc<int, int>(RpcRegrowAnswered, 0, 0); return; }
            foreach (var n in NodeScratch)
                worker.ChunkStates.Clear(n.ContainerId, n.ObjectId, result =>
                {
                    answered++;
                    if (result.Succeeded) cleared++;
                    // The replies arrive later, so this checks again that the object still exists,
                    // is spawned and has authority before answering.
                    if (answered == asked && this != null && IsSpawned && HasAuthority && !Identity.IsServerDriven)
                        OwnerRpc<int, int>(RpcRegrowAnswered, asked, cleared);
                }, 5f);
        }

        /// <summary>
        /// The owner reads its own choice at once; other peers see the replicated byte, which lags
        /// by a round trip.
        /// </summary>
        public MultitoolMode CurrentTool => IsOwner ? _toolMode : Multitool.FromByte(ToolMode.Value);

        public bool IsHoldingCrate => TractorCrateNetId != 0;

        /// <summary>
        /// On the owner, a pending grab counts as held straight away, and after a release the
        /// synced id, while it still equals the released one, counts as 0. For example, after
        /// releasing crate 42 while HeldCrateNetId still reads 42, this returns 0 until the server
        /// clears it.
        /// </summary>
        public ulong TractorCrateNetId
        {
            get
            {
                if (!IsOwner) return HeldCrateNetId.Value;
                if (_tractorPending != 0) return _tractorPending;
                ulong synced = HeldCrateNetId.Value;
                return synced == 0 || synced == _tractorReleased ? 0UL : synced;
            }
        }

        public float TractorDistanceSetting => _tractorDistance;

        public static event Action<PlayerController, string> TractorRefused;

        /// <summary>
        /// Switching to any tool other than the tractor beam first releases a held crate, so the
        /// beam never holds a crate while another tool is active.
        /// </summary>
        public void SelectTool(MultitoolMode mode)
        {
            if (!IsOwner || mode == _toolMode) return;
            if (mode != MultitoolMode.TractorBeam && IsHoldingCrate) RequestTractorRelease();
            _toolMode = mode;
            NebulaLog.Info("[tractor] " + PlayerName.Value + " switched the multitool to " + Multitool.Label(mode));
        }

        /// <summary>
        /// Predicts the grab locally before sending it. The hold distance is the clamped distance
        /// from the eye to the crate, and the crate's yaw relative to the player's heading becomes
        /// the base yaw steps. _tractorTurns is recorded so that later turns count from this point:
        /// if the crate's yaw is 100° and the player faces 10°, the local yaw is 90°.
        /// </summary>
        public void RequestTractorGrab(Crate crate)
        {
            if (!IsOwner || crate == null || !crate.IsSpawned) return;
            if (_toolMode != MultitoolMode.TractorBeam) SelectTool(MultitoolMode.TractorBeam);
            _tractorDistance = TractorBeam.ClampDistance(Vector3.Distance(EyePosition, crate.transform.position));
            // Atan2 of forward's x and z gives the player's heading in degrees around the vertical
            // axis, the same convention as eulerAngles.y.
            float crateLocalYaw = crate.transform.eulerAngles.y - Mathf.Atan2(transform.forward.x, transform.forward.z) * Mathf.Rad2Deg;
            _localBaseSteps = (byte)Crate.YawStepsOf(crateLocalYaw);
            _turnsAtGrabLocal = _tractorTurns;
            _tractorPending = crate.NetId;
            _tractorReleased = 0;
            _tractorPendingSince = Time.unscaledTime;
            ServerRpc(RpcTractorGrab, crate.NetId, _tractorDistance, _tractorTurns);
        }

        /// <summary>
        /// Records the synced id as released so TractorCrateNetId returns 0 straight away, before
        /// the server answers.
        /// </summary>
        public void RequestTractorRelease()
        {
            if (!IsOwner) return;
            _tractorReleased = HeldCrateNetId.Value;
            _tractorPending = 0;
            ServerRpc(RpcTractorRelease);
        }

        public void RequestTractorTurn()
        {
            // The turn count is a byte and wraps past 255; readers only use differences taken as
            // bytes, so the wrap does no harm.
            if (IsOwner) _tractorTurns++;
        }

        public void SetTractorDistance(float metres)
        {
            if (IsOwner) _tractorDistance = TractorBeam.ClampDistance(metres);
        }

        public void SetLookPitch(float pitch)
        {
            // Limits pitch to ±85° so the aim never reaches straight up or straight down.
            if (IsOwner) _inputPitch = Mathf.Clamp(pitch, -85f, 85f);
        }

        void UpdateMultitool(bool locked)
        {
            // When locked is false, any held crate is released and no tool input is read this
            // frame.
            if (!locked)
            {
                if (IsHoldingCrate) RequestTractorRelease();
                return;
            }

            // Resolve picks the mode from this frame's presses and the current mode; ToolBuild is
            // checked for null because that binding may be absent.
            MultitoolMode pressed = Multitool.Resolve(_toolMode,
                GameControls.ToolWeapon.WasPressedThisFrame(),
                GameControls.ToolTractorBeam.WasPressedThisFrame(),
                GameControls.ToolMiningLaser.WasPressedThisFrame(),
                GameControls.ToolBuild != null && GameControls.ToolBuild.WasPressedThisFrame(),
                GameControls.ToolCycle.WasPressedThisFrame());
            if (pressed != _toolMode) SelectTool(pressed);

            if (_toolMode == MultitoolMode.Build) return;
            if (_toolMode != MultitoolMode.TractorBeam) return;

            InputAction attack = GameControls.Attack;
            if (!IsHoldingCrate)
            {
                // A grab starts only on a fresh press while a crate is under the crosshair and its
                // prompt is not refused.
                if (attack.WasPressedThisFrame() && _lookingAtCrate != null && !Prompt.IsRefused)
                    RequestTractorGrab(_lookingAtCrate);
                return;
            }

            if (attack.WasPressedThisFrame()) { RequestTractorRelease(); return; }

            InputAction reach = GameControls.TractorDistance;
            float adjust = reach.ReadValue<float>();
            if (adjust != 0f)
            {
                // A mouse wheel moves in whole steps, signed, at least one per frame: an adjust of
                // -0.4 becomes -1 step and 3 stays 3. Other devices change the distance in
                // proportion to how long they are held.
                bool scroll = reach.activeControl != null && reach.activeControl.device is UnityEngine.InputSystem.Mouse;
                _tractorDistance = scroll
                    ? TractorBeam.DistanceAfterScroll(_tractorDistance, Mathf.Sign(adjust) * Mathf.Max(1f, Mathf.Round(Mathf.Abs(adjust))))
                    : TractorBeam.DistanceAfterHold(_tractorDistance, adjust, Time.unscaledDeltaTime);
            }
            if (GameControls.TractorRotate.WasPressedThisFrame()) RequestTractorTurn();
        }

        void UpdateTractorLocal()
        {
            // A pending grab ends once the server confirms it or after 2 s with no confirmation,
            // so a lost reply cannot leave a phantom hold.
            if (_tractorPending != 0)
            {
                if (HeldCrateNetId.Value == _tractorPending || Time.unscaledTime - _tractorPendingSince > 2f)
                    _tractorPending = 0;
            }
            // The released marker is cleared as soon as the synced id differs from it, so a later
            // grab of the same crate is not hidden.
            if (_tractorReleased != 0 && HeldCrateNetId.Value != _tractorReleased) _tractorReleased = 0;

            ulong netId = TractorCrateNetId;
            Crate held = netId != 0 ? FindEntity(netId)?.GetComponent<Crate>() : null;
            // When the held crate changes, the previous one gets its end event before the new one
            // is tracked.
            if (held != _localHeld)
            {
                if (_localHeld != null) TractorBeam.RaiseLocalHoldEnded(this, _localHeld);
                _localHeld = held;
            }
            if (held == null) return;

            Vector3 want = TractorBeam.HoldPoint(EyePosition, AimDirection, _tractorDistance);
            // Rotation is the base steps plus the turns since the grab, taken as a byte so a turn
            // count that has wrapped still gives the right number of steps.
            Quaternion rotation = TractorBeam.HoldRotation(transform.forward, _localBaseSteps + (byte)(_tractorTurns - _turnsAtGrabLocal));
            TractorBeam.RaiseLocalHold(this, held, want, rotation);
        }

        // --- Multitool replication and simulation ---

        void WriteMultitoolInput(ref GameInput input)
        {
            // These values go into every input, and SimulateMultitoolAuthority reads them back on
            // the authority to drive the held crate.
            input.Tool = (byte)_toolMode;
            input.TractorDistance = TractorBeam.EncodeDistance(_tractorDistance);
            input.TractorTurns = _tractorTurns;
        }

        /// <summary>
        /// Nearest crate whose box the aim ray hits, within reach and nearer than any piece of the
        /// level.
        /// </summary>
        public Crate CrateUnderCrosshair()
        {
            Vector3 from = EyePosition, aim = AimDirection;
            // Distance to the first level geometry along the aim, looked up to 12 m; crates behind
            // it are skipped below.
            float level = Hitscan.LevelDistance(from, aim, 12f, Identity.PhysicsScene);
            Crate best = null;
            float bestDistance = 12f;
            foreach (var crate in Crate.All)
            {
                if (crate == null || !crate.IsSpawned) continue;
                Vector3 position = crate.transform.position;
                // A coarse 14 m sphere test on the crate's centre, wider than the 12 m ray, so a
                // large crate whose centre is past 12 m but whose box is within reach is still
                // tested.
                float shellReach = 14f;
                if ((position - from).sqrMagnitude > shellReach * shellReach) continue;
                // The ray's limit is the best distance so far, so each later hit must be nearer
                // and the nearest crate wins.
                if (!TractorBeam.RayHitsBox(from, aim, position, crate.transform.rotation,
                        crate.Extents * 0.5f, bestDistance, out float distance)) continue;
                // The 0.1 m allowance keeps a crate resting against geometry hittable even when
                // the level ray stops a hair before its box.
                if (distance > level + 0.1f) continue;

                bestDistance = distance;
                best = crate;
            }
            return best;
        }

        /// <summary>Tractor-shape prompt for the crate. A refused grab shows its reason.</summary>
        InteractionPrompt TractorPromptFor(Crate crate)
        {
            string refusal = crate.GrabRefusal(this);
            // A "Held by another player" refusal stored by RpcTractorRefused keeps showing for 2 s
            // even if the crate itself reports no refusal.
            if (refusal == null && _tractorRefusal != null && Time.unscaledTime < _tractorRefusalUntil)
                refusal = _tractorRefusal;
            return new InteractionPrompt(TractorGrabAction, "Pick up", crate.DisplayName,
                refusal ?? "");
        }

        // --- Authority ---

        [ServerRpc]
        void RpcTractorGrab(ulong crateNetId, float clientDistance, byte turns)
        {
            // Checks the grab on the authority: the holder's state, the crate's own refusal, range
            // and line of sight. On success it sets the replicated hold state and asks the crate
            // to attach. Every failure goes back to the owner through RefuseGrab.
            if (!HasAuthority) return;
            if (IsIncapacitated || IsSeated) { RefuseGrab("unavailable"); return; }
            // Grabbing a different crate while holding one lets go of the first.
            if (HeldCrateNetId.Value != 0 && HeldCrateNetId.Value != crateNetId) ReleaseHeld(TractorReleaseReason.LetGo);

            Crate crate = FindEntity(crateNetId)?.GetComponent<Crate>();
            if (crate == null) { RefuseGrab("unavailable"); return; }
            string holderRefusal = crate.GrabRefusal(this);
            if (holderRefusal != null) { RefuseGrab(holderRefusal); return; }

            // Is the crate in our beam, and do we have line of sight to it?
            Vector3 from = EyePosition;
            // The crate's position is taken through scope space into the player's space, since the
            // two may be in different physics spaces.
            Vector3 crateWorld = Identity.FromScope(crate.Identity.ToScope(crate.transform.position));
            Vector3 toCrate = crateWorld - from;
            float distance = toCrate.magnitude;
            float radius = crate.Extents.magnitude * 0.5f;
            // The range is 14 m plus half the crate's diagonal: a crate with extents (2, 2, 1) has
            // a diagonal of 3, so it can be grabbed at up to 15.5 m.
            if (distance > 14f + radius) { RefuseGrab("out of range"); return; }

            // A ray hit blocks the grab only if it lies before the crate's near side, is static
            // (no rigidbody) and is not carrier geometry; moving bodies and carriers do not block
            // the beam.
            if (distance > 0.001f && Identity.PhysicsScene.Raycast(from, toCrate / distance, out RaycastHit hit,
                    distance, LevelMask, QueryTriggerInteraction.Ignore)
                && hit.distance < distance - radius
                && hit.collider.attachedRigidbody == null
                && !Container.IsCarrierGeometry(hit.collider))
            { RefuseGrab("no line of sight (" + hit.collider.name + ")"); return; }

            HeldCrateNetId.Value = crateNetId;
            HeldDistance.Value = TractorBeam.ClampDistance(distance);
            AimPitch.Value = TractorBeam.QuantizePitch(ViewPitch);
            // The holder's forward is converted into the crate's space before the yaw is measured,
            // so the base steps are relative to the crate's own frame.
            Vector3 holderForward = PhysicsFrames.DirectionFromScope(PhysicsFrames.DirectionToScope(transform.forward, Identity.Space), crate.Identity.Space);
            float crateLocalYaw = crate.transform.eulerAngles.y - Mathf.Atan2(holderForward.x, holderForward.z) * Mathf.Rad2Deg;
            _heldBaseSteps = (byte)Crate.YawStepsOf(crateLocalYaw);
            _turnsAtGrab = turns;
            HeldYawSteps.Value = _heldBaseSteps;
            _grabbedAt = Time.unscaledTime;
            // -1 marks the crate as not missing, which restarts the missing-crate grace period.
            _heldCrateMissingSince = -1f;
            crate.RequestHold(this);
            NebulaLog.Info($"[tractor] {PlayerName.Value} grabs {crate.name} at {distance:0.0} m");
        }

        [ServerRpc]
        void RpcTractorRelease()
        {
            if (!HasAuthority) return;
            ReleaseHeld(TractorReleaseReason.LetGo);
        }

        void RefuseGrab(string why)
        {
            NebulaLog.Info($"[tractor] {PlayerName.Value}: grab refused ({why})");
            // The reason reaches the owner only when the player is spawned, has authority and is
            // not server-driven; otherwise it is only logged.
            if (IsSpawned && HasAuthority && !Identity.IsServerDriven) OwnerRpc<string>(RpcTractorRefused, why);
        }

        [ClientRpc]
        void RpcTractorRefused(string why)
        {
            // Clears the pending grab so the owner stops predicting the hold at once. Only the
            // "Held by another player" reason is kept for the prompt, for 2 s.
            if (!IsOwner) return;
            _tractorPending = 0;
            if (why == "Held by another player") { _tractorRefusal = why; _tractorRefusalUntil = Time.unscaledTime + 2f; }
            NebulaLog.Info($"[tractor] {PlayerName.Value}: grab refused: {why}");
            TractorRefused?.Invoke(this, why);
        }

        void ReleaseHeld(TractorReleaseReason reason)
        {
            // Does nothing without authority or when no crate is held. The synced id is cleared
            // first, so the crate is told to release even if it cannot be found.
            ulong netId = HeldCrateNetId.Value;
            if (!HasAuthority || netId == 0) return;
            HeldCrateNetId.Value = 0;
            _grabbedAt = -1f;
            Crate crate = FindEntity(netId)?.GetComponent<Crate>();
            if (crate != null) crate.RequestRelease(this, reason);
            NebulaLog.Info($"[tractor] {PlayerName.Value} lets go of {(crate != null ? crate.name : netId.ToString())} ({reason})");
        }

        /// <summary>
        /// Runs on the authority for every input. The mining laser fires only in that mode and
        /// while the player can act. A held crate is let go if the player is incapacitated, seated
        /// or has left the tractor beam, or if the crate has been missing for more than 1 s, is
        /// held by someone else after the 1.5 s grace period, or is more than 15 m from the eye.
        /// </summary>
        void SimulateMultitoolAuthority(in GameInput input)
        {
            MultitoolMode mode = Multitool.FromByte(input.Tool);
            ToolMode.Value = (byte)mode;

            bool firing = mode == MultitoolMode.MiningLaser && input.Fire && !IsIncapacitated && !IsSeated;
            MiningLaserOn.Value = firing;
            if (firing) AimPitch.Value = TractorBeam.QuantizePitch(input.Pitch);

            if (HeldCrateNetId.Value == 0) return;
            if (IsIncapacitated || IsSeated || mode != MultitoolMode.TractorBeam)
            {
                ReleaseHeld(TractorReleaseReason.HolderGone);
                return;
            }

            HeldDistance.Value = TractorBeam.DecodeDistance(input.TractorDistance);
            // The turns since the grab are taken as a byte, so wrapping is harmless: grabbed at
            // 254 and now at 1 gives (byte)(1 - 254) = 3 steps.
            HeldYawSteps.Value = (byte)Crate.NormalizeYawSteps(_heldBaseSteps + (byte)(input.TractorTurns - _turnsAtGrab));
            AimPitch.Value = TractorBeam.QuantizePitch(input.Pitch);

            float now = Time.unscaledTime;
            Crate held = FindEntity(HeldCrateNetId.Value)?.GetComponent<Crate>();
            if (held == null)
            {
                if (_heldCrateMissingSince < 0f) _heldCrateMissingSince = now;
                // A crate that cannot be found is kept for up to 1 s, then let go.
                if (now - _heldCrateMissingSince > 1.0f) ReleaseHeld(TractorReleaseReason.HolderGone);
                return;
            }
            _heldCrateMissingSince = -1f;

            // Just after a grab the crate may not report us as its holder yet; past that grace
            // period a crate held by someone else is let go.
            if ((_grabbedAt < 0f || now - _grabbedAt > 1.5f) && held.HolderNetId.Value != NetId)
            {
                // Only the id is cleared here and the crate's RequestRelease is not called,
                // because the crate reports another holder.
                HeldCrateNetId.Value = 0;
                _grabbedAt = -1f;
                NebulaLog.Info($"[tractor] {PlayerName.Value}: {held.name} is not held by us; letting go");
                return;
            }

            Vector3 crateScope = held.Identity.ToScope(held.transform.position);
            // Let go past 15 m between the eye and the crate, measured in scope space, which is 1
            // m more than the 14 m base range for a grab.
            if (Vector3.Distance(Identity.ToScope(EyePosition), crateScope) > 15f)
                ReleaseHeld(TractorReleaseReason.TooFar);
        }

        void WriteMultitoolHandover(NetworkWriter writer)
        {
            // Carries the hold's base steps and turn count when the player is handed over;
            // ReadMultitoolHandover reads the same two bytes in the same order.
            writer.WriteByte(_heldBaseSteps);
            writer.WriteByte(_turnsAtGrab);
        }

        void ReadMultitoolHandover(NetworkReader reader)
        {
            _heldBaseSteps = reader.ReadByte();
            _turnsAtGrab = reader.ReadByte();
            // A hold that is handed over starts a new grace period, so the new authority does not
            // let go before the crate has named it as holder.
            _grabbedAt = HeldCrateNetId.Value != 0 ? Time.unscaledTime : -1f;
            _heldCrateMissingSince = -1f;
        }

        // --- View ---

        /// <summary>Where the beam leaves the multitool, in world space, for the given pitch.</summary>
        public Vector3 TractorMuzzle(float pitch)
        {
            // The muzzle offset is taken in the player's pitched local frame: 0.28 m right, 0.22 m
            // down and 0.55 m ahead of the eye.
            Quaternion aim = transform.rotation * Quaternion.Euler(pitch, 0f, 0f);
            return EyePosition + aim * new Vector3(0.28f, -0.22f, 0.55f);
        }

        // --- Outposts ---

        public IReadOnlyList<OutpostEntry> Outposts => _outposts;
        /// <summary>
        /// Static and shared by all players; the owner's RpcOutposts refills the list, and the
        /// version goes up each time, so readers can tell when to rebuild.
        /// </summary>
        public static IReadOnlyList<OutpostEntry> KnownOutposts => s_KnownOutposts;
        public static int KnownOutpostsVersion { get; private set; }

        /// <summary>
        /// Clears the statics when the subsystems register, so a play session without a domain
        /// reload does not keep the last session's outposts.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOutpostStatics() { s_KnownOutposts.Clear(); KnownOutpostsVersion = 0; }

        /// <summary>
        /// A piece counts only if it can be switched or opened and the nearest point of its
        /// collider is within a squared distance of 18.375 from the eye, about 4.29 m.
        /// </summary>
        bool SwitchablePieceUnderCrosshair(out StructureSection section, out int index, out StructurePiece piece)
        {
            if (!PieceUnderCrosshair(out section, out index, out piece)) return false;
            BuildPieceDefinition definition = BuildPieceCatalog.Default.Find(piece.Type);
            if (definition == null || (definition.Features & (BuildPieceFeatures.Switchable | BuildPieceFeatures.Openable)) == 0) return false;

            Bounds collider = StructurePieces.Collider(piece, definition);
            Vector3 center = section.PiecesRoot != null ? section.PiecesRoot.TransformPoint(collider.center) : transform.position;
            Vector3 nearestLocal = collider.ClosestPoint(section.PiecesRoot != null ? section.PiecesRoot.InverseTransformPoint(EyePosition) : EyePosition);
            Vector3 nearest = section.PiecesRoot != null ? section.PiecesRoot.TransformPoint(nearestLocal) : center;
            return (nearest - EyePosition).sqrMagnitude <= 18.375f;
        }

        static InteractionPrompt PiecePrompt(in StructurePiece piece)
        {
            BuildPieceDefinition definition = BuildPieceCatalog.Default.Find(piece.Type);
            if (definition == null) return InteractionPrompt.None;
            // A piece that can be opened gets a door prompt; anything else gets a switch prompt
            // named after the piece's display name in lower case.
            if ((definition.Features & BuildPieceFeatures.Openable) != 0)
                return new InteractionPrompt("Player/Interact", piece.Has(BuildPieceState.Open) ? "Close" : OpenVerb, "door", "");
            return new InteractionPrompt("Player/Interact", piece.Has(BuildPieceState.On) ? "Switch off" : "Switch on", ItemUseText.Lower(definition.DisplayName), "");
        }

        /// <summary>
        /// Runs only for players that are not server-driven or scavs. The first call schedules a
        /// refresh 2 s later, then one every 20 s, and none starts while loads are still running.
        /// </summary>
        void UpdateOutpostsAuthority()
        {
            if (Identity == null || Identity.IsServerDriven || IsScav) return;
            if (_nextOutpostRefresh < 0f) _nextOutpostRefresh = Time.unscaledTime + 2f;
            if (Time.unscaledTime < _nextOutpostRefresh || _outpostLoads > 0) return;
            _nextOutpostRefresh = Time.unscaledTime + 20f;
            RefreshOutposts();
        }

        /// <summary>
        /// Loads the outpost entries of the player and of each crew member, skipping duplicates,
        /// and merges them. The list is replaced only when every load has answered and none has
        /// failed, so a partial result never replaces a complete one. With no claimants nothing is
        /// loaded.
        /// </summary>
        internal void RefreshOutposts()
        {
            var claimants = new List<string>();
            string own = CrewIdentity;
            if (!string.IsNullOrEmpty(own)) claimants.Add(own);
            foreach (CrewRoster.SummaryMember member in CrewMembers)
            {
                string identity = member.Identity;
                if (!string.IsNullOrEmpty(identity) && !claimants.Contains(identity)) claimants.Add(identity);
            }
            if (claimants.Count == 0) return;

            var merged = new List<OutpostEntry>();
            bool anyFailed = false;
            _outpostLoads = claimants.Count;
            foreach (string claimant in claimants)
                OutpostDirectory.Load(claimant, (entries, failed) =>
                {
                    anyFailed |= failed;
                    merged.AddRange(entries);
                    // Decrements the outstanding count first, so every answer is counted even if
                    // the object is gone; only the last answer goes on to publish.
                    if (--_outpostLoads > 0 || this == null || !IsSpawned || !HasAuthority) return;
                    if (anyFailed) return;
                    _outposts.Clear();
                    _outposts.AddRange(merged);
                    SendOutposts();
                });
        }

        void SendOutposts()
        {
            string encoded = Convert.ToBase64String(OutpostDirectory.Encode(_outposts));
            // The encoded string is compared with the last one sent, so an unchanged list is not
            // sent again.
            if (encoded == _outpostsSent) return;
            _outpostsSent = encoded;
            NebulaLog.Info($"[outposts] {PlayerName.Value}: {_outposts.Count} outpost(s) of theirs and their crew's");
            OwnerRpc<string>(RpcOutposts, encoded);
        }

        [ClientRpc]
        void RpcOutposts(string encoded)
        {
            if (!IsOwner) return;
            List<OutpostEntry> entries;
            // Text that is not valid Base64 throws FormatException, and the message is then
            // ignored, leaving the current list and markers as they are.
            try { entries = OutpostDirectory.Decode(Convert.FromBase64String(encoded ?? "")); }
            catch (FormatException) { return; }
            s_KnownOutposts.Clear();
            s_KnownOutposts.AddRange(entries);
            KnownOutpostsVersion++;

            HudMarkers.ClearKind(HudMarkerKind.Outpost);
            foreach (var entry in entries)
            {
                var copy = entry;
                // Each marker's key is the prefix plus the claim id as 16 hex digits, so every
                // claim has exactly one marker.
                HudMarkers.Set(OutpostMarkerPrefix + copy.ClaimId.ToString("x16"),
                    HudMarkerKind.Outpost, copy.Scope, copy.Center, copy.Name);
            }
        }

        bool TryRespawnAtOutpost()
        {
            // While a move is already under way this returns true, so Respawn does not start a
            // second one.
            if (_outpostRespawning) return true;
            // After a failed outpost attempt the flag makes exactly one call skip outposts, so
            // that Respawn falls back to town.
            if (_townRespawnOnce) { _townRespawnOnce = false; return false; }
            if (IsScav || _outposts.Count == 0) return false;
            string where = Identity.ScopeKey ?? "";
            RuntimeGrid grid = NebulaChunks.GridFor(where);
            Vector3 frame = grid != null ? SystemLayout.ToAbsolute(grid, Identity.ToScope(transform.position)) : Vector3.zero;
            // Inside a dungeon, which has no grid, the position used to pick an outpost is the
            // dungeon's outside point at its hub.
            if (grid == null && Dungeons.TryParse(where, out var run) && Dungeons.TryOutside(run, out string hub, out Vector3 hubFrame, out float hubYaw)) { where = hub; frame = hubFrame; }
            if (!OutpostDirectory.PickRespawn(_outposts, where, frame, out OutpostEntry pick)) return false;

            ScopeTravel travel = ScopeTravel.Instance;
            if (travel == null || !SystemLayout.IsKnownScope(pick.Scope)) return false;
            if (IsSeated) LeaveSeat();
            _outpostRespawning = true;
            string who = PlayerName.Value;
            Vector3Int destination = SystemLayout.CoordOfAbsolute(pick.Scope, pick.Respawn);
            // The pose callback puts the player on the ground by casting down from 2 m above the
            // respawn point over 4 m; without ground the player is placed 0.5 m above the point.
            bool started = travel.Begin(Identity, pick.Scope, destination,
                (container, g) =>
                {
                    Vector3 local = SystemLayout.ToFrame(g, pick.Respawn);
                    Vector3 sunk = TellatiaGameMode.SnapToGround(container.gameObject.scene.GetPhysicsScene(),
                        local + Vector3.up * 2f, 4f, out bool grounded);
                    return new Pose(grounded ? sunk + Vector3.up * 0.05f : local + Vector3.up * 0.5f,
                        Quaternion.Euler(0f, pick.RespawnYaw, 0f));
                },
                result =>
                {
                    _outpostRespawning = false;
                    if (this == null || !IsSpawned || !HasAuthority) return;
                    if (!result.Ok)
                    {
                        NebulaLog.Warn($"[outposts] {who} could not be moved to {pick.Name}'s respawn point ({result.Error}); respawning in town");
                        _townRespawnOnce = true;
                        Respawn();
                        return;
                    }
                    // The position is checked again after the move. If the respawn point is gone,
                    // the entry loses its respawn locally and in its owner's directory, and the
                    // player respawns in town.
                    if (StructureFunctions.RespawnPointAt(pick.Scope, pick.Respawn) == false)
                    {
                        NebulaLog.Info($"[outposts] {pick.Name}'s respawn point is gone; {who} respawns in town");
                        _outposts.RemoveAll(e => e.ClaimId == pick.ClaimId && e.HasRespawn);
                        if (!string.IsNullOrEmpty(pick.Owner)) OutpostDirectory.Edit(pick.Owner, entries =>
                        {
                            for (int i = 0; i < entries.Count; i++)
                                if (entries[i].ClaimId == pick.ClaimId && entries[i].HasRespawn)
                                { var e = entries[i]; e.HasRespawn = false; entries[i] = e; return true; }
                            return false;
                        });
                        _townRespawnOnce = true;
                        Respawn();
                        return;
                    }
                    // Yaw is taken relative to the heading of the space the player is in, so the
                    // view faces the same way as the body.
                    _inputYaw = transform.eulerAngles.y - SpaceHeading(Container);
                    FinishRespawn();
                    NebulaLog.Info($"[outposts] {who} respawned at {pick.Name}'s respawn point");
                },
                null);
            // If the move cannot start the flag is cleared, so a later respawn can try again.
            if (!started) _outpostRespawning = false;
            return started;
        }

        public void RequestDevDie()
        {
            if (IsOwner) ServerRpc(RpcDevDie);
        }

        [ServerRpc]
        void RpcDevDie()
        {
            if (!HasAuthority || IsDead.Value) return;
            // A downed player dies straight away; otherwise spawn protection is cleared and 1000
            // damage is applied.
            if (IsDown.Value) { IsDown.Value = false; Die(_lastAttacker, _downedBy); return; }
            _protectedUntilTick = 0;
            ApplyDamage(1000f, NetId, PlayerName.Value, transform.position, true);
        }

        internal void NoteOutpost(OutpostEntry entry, bool placed)
        {
            string claimant = CrewIdentity;
            if (string.IsNullOrEmpty(claimant)) return;
            // Adds or removes the entry in this player's own directory, then moves the next
            // refresh to 1 s from now so the change shows soon.
            OutpostDirectory.Edit(claimant, entries =>
                placed ? OutpostDirectory.Upsert(entries, entry, true) : OutpostDirectory.Remove(entries, entry.ClaimId));
            _nextOutpostRefresh = Time.unscaledTime + 1f;
        }

        public override void WritePersistentState(NetworkWriter writer)
        {
            ResumePlace place = CaptureResumePlace();
            // When no place can be captured, nothing is written.
            if (place != null) place.Write(writer);
        }

        internal ResumePlace CaptureResumePlace()
        {
            // Gives null when there is no identity, no grid for the scope, or a dungeon without an
            // outside point. Inside a dungeon the player resumes outside it at the hub. Otherwise
            // the position is stored as absolute coordinates, and when the player is aboard a ship
            // with a hull id, the ship's pose and the player's position relative to it are added.
            if (Identity == null) return null;

            string scope = Identity.ScopeKey;
            if (Dungeons.TryParse(scope, out DungeonRun run))
            {
                if (!Dungeons.TryOutside(run, out string hub, out Vector3 hubFrame, out float hubYaw)) return null;
                return new ResumePlace { Scope = hub, Absolute = hubFrame, Yaw = hubYaw, Dead = IsDead.Value };
            }

            RuntimeGrid grid = NebulaChunks.GridFor(scope);
            if (grid == null) return null;
            Vector3 scopePosition = Identity.ToScope(transform.position);
            Quaternion scopeRotation = PhysicsFrames.Convert(transform.rotation, Identity.Space, null);
            var place = new ResumePlace { Scope = scope, Absolute = SystemLayout.ToAbsolute(grid, scopePosition), Yaw = scopeRotation.eulerAngles.y, Dead = IsDead.Value };

            ShipController ship = ShipAboard();
            NetworkIdentity shipIdentity = ship != null ? ship.Identity : null;
            string hullId = ship != null ? ship.HullId.Value : "";
            if (shipIdentity == null || string.IsNullOrEmpty(hullId)) return place;

            Vector3 shipScope = shipIdentity.ToScope(ship.transform.position);
            Quaternion shipRotation = PhysicsFrames.Convert(ship.transform.rotation, shipIdentity.Space, null);
            ShipSeat seat = IsSeated ? Seat : null;
            Vector3 exitScope = seat != null ? shipIdentity.ToScope(seat.ExitWorldPosition) : scopePosition;
            place.ShipKey = hullId;
            place.Seated = seat != null;
            place.ShipAbsolute = SystemLayout.ToAbsolute(grid, shipScope);
            place.ShipRotation = shipRotation;
            // The resume point is a seat's exit when seated, otherwise the player's own position,
            // given relative to the ship without its rotation.
            place.LocalPosition = Quaternion.Inverse(shipRotation) * (exitScope - shipScope);
            place.LocalYaw = seat != null ? seat.FacingYawLocal : ResumeRules.LocalYaw(shipRotation, scopeRotation);
            // && binds before ||, so this is true while warping, or while jumping with a system
            // jump pending.
            place.InWarp = ship.IsWarping || ship.TravelPhase == TravelPhase.Jumping && ship.PendingTravelAction == TravelAction.SystemJump;
            return place;
        }

        // --- Scavenger ---

        /// <summary>
        /// Whether this player is a scav loader. The component is found once and cached.
        /// </summary>
        public bool IsScav => Scav != null;

        /// <summary>
        /// Looked up once; _scavLooked also remembers a missing component, so GetComponent is never
        /// called twice.
        /// </summary>
        public Scavenger Scav
        {
            get
            {
                if (!_scavLooked) { _scav = GetComponent<Scavenger>(); _scavLooked = true; }
                return _scav;
            }
        }
    }
}
