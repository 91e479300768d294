/*
 * Drives a player pawn's server-side work outside plain movement. For server-driven scavengers it
 * supplies input from the scav's brain and runs the aggro scan that picks a visible target. For
 * owners it sends requests as server RPCs: going to camps, locations and landing zones, ship
 * travel, dev commands, and vendor trades. The authority checks each request and answers only the
 * owning client through an owner-targeted RPC, which raises a static event for the UI. Moves to
 * town and profile resumes are flagged by SendToTown and ResumeAt and then started from
 * SimulateToTown on each tick, with retries timed in ticks.
 */
using Tellatia.Economy;
using QFSW.QC;
using UnityEngine;
using Nebula;
using Nebula.World;

namespace Tellatia
{
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        /// <summary>
        /// Raised only on the owning client, from RpcCampNotice, once a camp notice reaches it.
        /// </summary>
        public static event System.Action<PlayerController, CampNotice> CampNoticeReceived;

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so handlers left on this
        /// static event from an earlier play session do not fire again when statics outlive the
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetScavStatics()
        {
            CampNoticeReceived = null;
        }

        /// <summary>
        /// Only a server-driven pawn that has a Scav gets brain input. Any other pawn gets default
        /// input, which carries no movement and no fire.
        /// </summary>
        protected override GameInput GatherServerInput(uint tick)
        {
            var scav = Identity != null && Identity.IsServerDriven ? Scav : null;
            if (scav == null) return default;
            // The brain produces the input for this exact tick, so a replayed tick asks the brain
            // again and does not reuse the previous input.
            var input = scav.NextInput(tick);
            input.AimTick = tick;      // the one tick of rewound geometry every client shares
            return input;
        }

        // Takeover: the scav's brain restarts from the current heading, and its fire sequence
        // becomes the cursor this brain's firing continues from.
        private void OnScavGainedAuthority()
        {
            // Nothing happens unless the pawn is a server-driven scav. The heading passed to the
            // brain is relative to the container's space heading, the same basis that OnArrived
            // uses for _inputYaw.
            var scav = Scav;
            if (scav == null || Identity == null || !Identity.IsServerDriven) return;
            scav.Brain.Reset(transform.eulerAngles.y - SpaceHeading(Container));
            _lastFireSeq = scav.Brain.FireSeq;
            // Clears any pending tap so that a tap queued before takeover is not carried into the
            // new brain's firing.
            _tapPending = false;
        }

        /// <summary>The aggro scan: nearest visible target first, with no sorted list and no
        /// per-target allocation. <paramref name="preferNetId"/> picks the target to keep
        /// if it is still in sight; 0 takes the nearest.</summary>
        internal ScavTarget FindVisibleEnemy(Vector3 eye, Vector3 facing, float range, float fovDegrees, ulong preferNetId, bool ignoreFov, uint tick)
        {
            // The check compares a dot product of unit vectors with the cosine of half the field
            // of view. For example, 90 degrees gives cos 45° ≈ 0.707, so a target more than 45°
            // off facing is dropped.
            var cosHalfFov = Mathf.Cos(fovDegrees * 0.5f * Mathf.Deg2Rad);
            // Distances are compared squared throughout to avoid square roots.
            var range2 = range * range;
            var count = 0;
            ScavTarget preferred = null;
            var preferredAt = default(Vector3);

            // Each candidate is aimed at a point 1.2 above its position. The preferred target is
            // kept out to 1.5 times the range, since 2.25 is 1.5 squared, so range 40 keeps it up
            // to 60. It also skips the field-of-view check and never enters the nearest list.
            void Consider(ScavTarget candidate, Vector3 position)
            {
                var to = position + Vector3.up * 1.2f - eye;
                var d2 = to.sqrMagnitude;
                if (preferNetId != 0 && candidate.NetId == preferNetId &&
                    d2 <= range2 * 2.25f)
                {
                    preferred = candidate;
                    preferredAt = position;
                    return;
                }
                if (d2 > range2) return;
                if (!ignoreFov)
                {
                    // The field-of-view test uses only horizontal direction. A target less than 1
                    // unit away horizontally (flat squared length at most 1) passes whatever the
                    // facing.
                    var flat = new Vector3(to.x, 0f, to.z);
                    if (flat.sqrMagnitude > 1f && Vector3.Dot(flat.normalized, facing) < cosHalfFov) return;
                }
                // Insertion sort into the shared static arrays s_Nearest, s_NearestAt and
                // s_NearestDist, kept in ascending distance. While there is room, the new entry
                // starts at slot count. Once the arrays are full, it starts at the last slot and
                // is dropped unless it is closer than the farthest entry kept.
                var i = count < s_Nearest.Length ? count : s_Nearest.Length - 1;
                if (count == s_Nearest.Length && d2 >= s_NearestDist[i]) return;
                // Shifts farther entries up one slot. When the arrays are full, the former last
                // entry is overwritten, which evicts it. For example, with kept distances 10, 30
                // and 90 and a new one of 20, the new one lands in slot 1 and 90 falls off.
                while (i > 0 && s_NearestDist[i - 1] > d2)
                {
                    s_Nearest[i] = s_Nearest[i - 1];
                    s_NearestAt[i] = s_NearestAt[i - 1];
                    s_NearestDist[i] = s_NearestDist[i - 1];
                    i--;
                }
                s_Nearest[i] = candidate;
                s_NearestAt[i] = position;
                s_NearestDist[i] = d2;
                // Only the first count slots belong to this call. Slots past count can still hold
                // entries from earlier scans, and the loop below never reads them.
                if (count < s_Nearest.Length) count++;
            }

            // Players on this worker.
            for (var p = 0; p < All.Count; p++)
            {
                var player = All[p];
                // Skips itself, other scavs, unspawned pawns, and pawns that are down or seated.
                if (player == this || player.IsScav || !player.IsSpawned ||
                    player.IsIncapacitated || player.IsSeated) continue;
                // Dimension gate: no hostile pawn of a different dimension exists for this one.
                if (player.Identity.InstanceId != Identity.InstanceId) continue;
                Consider(ScavTarget.Of(player), player.transform.position);
            }

            // Players in this dimension that live on other workers, from the presence relay
            // (authority only). One already known to this worker is skipped by its net id.
            // Each remote pawn is placed where it was at the given tick.
            var relay = PresenceRelay.Instance;
            // Remote candidates are read only when this worker holds authority over a
            // server-driven pawn. In every other case the relay is not queried.
            var remote = relay != null && Identity.IsServerDriven && HasAuthority
                ? relay.RemoteCandidatesFor(NetId, tick)
                : null;
            if (remote != null)
            {
                var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                foreach (var pawn in remote)
                {
                    if (pawn.InstanceId != Identity.InstanceId) continue;
                    // A pawn this worker can already find by net id was considered in the local
                    // loop, so it is not counted twice.
                    if (worker != null && worker.Find(pawn.NetId) != null) continue;
                    Consider(ScavTarget.Of(pawn), pawn.PositionAt(tick));
                }
            }

            // The preferred target wins if the line of sight to it is clear. Otherwise the scan
            // falls back to the nearest list in distance order, and the first entry with a clear
            // line is returned. Line tests therefore stop at the first unblocked entry.
            if (preferred != null && !Hitscan.LineBlocked(eye, preferredAt + Vector3.up * 1.2f, Identity.InstanceId))
                return preferred;

            for (var i = 0; i < count; i++)
                if (!Hitscan.LineBlocked(eye, s_NearestAt[i] + Vector3.up * 1.2f, Identity.InstanceId))
                    return s_Nearest[i];

            // Returns null when there are no candidates or every line is blocked.
            return null;
        }

        private void ScavLeftTheWorld()
        {
            NebulaLog.Info($"[camps] {name} fell out of the world at {transform.position}; despawned (its camp brings it back)");
            var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // The despawn goes through the worker and happens only while the pawn is still
            // spawned. With no worker, the pawn is only logged.
            if (worker != null && IsSpawned) worker.Despawn(Identity, false);
        }

        /// <summary>Camp side: tell this player's owner something through an owner-targeted RPC.
        /// Nothing for scavengers or server-driven pawns.</summary>
        internal void NotifyCamp(CampNotice notice)
        {
            // Only the authority sends, and only to a real player, never to a scav or a
            // server-driven pawn. A null notice is dropped.
            if (notice == null || !IsSpawned || !HasAuthority || Identity.IsServerDriven || IsScav) return;
            OwnerRpc(RpcCampNotice, notice);
        }

        [ClientRpc]
        private void RpcCampNotice(CampNotice notice)
        {
            // The RPC is owner-targeted, but it also checks IsOwner so that a non-owner copy never
            // raises the event.
            if (!IsOwner || notice == null) return;
            NebulaLog.Info($"[camps] notice for {PlayerName.Value}: {notice}");
            CampNoticeReceived?.Invoke(this, notice);
        }

        /// <summary>Owner asks to be moved to a scav camp. Lands on the ground 70 m out from the site,
        /// facing it, through scope travel; a seated player leaves their seat first.</summary>
        public void RequestGotoCamp(ScavCampSite camp)
        {
            if (!IsOwner || camp == null) return;
            // Only the camp id goes over the wire. The server resolves it again, so a site that is
            // gone by then produces the "no scav camp" answer.
            ServerRpc(RpcGotoCamp, camp.Id);
        }

        [ServerRpc]
        private void RpcGotoCamp(string campId)
        {
            if (!HasAuthority) return;
            var camp = SystemLayout.FindCampById(campId);
            var travel = ScopeTravel.Instance;
            // Each refusal still answers the owner through NotifyGoto, so the client always
            // receives a GotoFinished.
            if (camp == null || travel == null)
            {
                NotifyGoto(false, camp == null ? $"no scav camp '{campId}'" : "this worker cannot move you");
                return;
            }
            if (IsIncapacitated)
            {
                NotifyGoto(false, "you are dead");
                return;
            }
            // The player leaves the seat before travel begins, so the seat is not carried into the
            // new scope.
            if (IsSeated) LeaveSeat();

            var key = camp.Planet.Key;
            var dir = Quaternion.Euler(0, camp.Heading, 0) * Vector3.forward;
            // Vector2.y maps to world z. Heading 0 gives dir (0,0,1), so the spot is 70 along +z
            // from the site, and facing 180 looks back at it. Heading 90 gives dir (1,0,0), which
            // puts the spot at +70 x with facing 270.
            var spot = camp.Position + new Vector2(dir.x, dir.z) * 70f;   // 70 m out from the site along its heading, facing it
            var facing = camp.Heading + 180f;
            // The destination coordinate comes from the horizontal spot with y set to 0. The
            // ground height is worked out later by GroundPose inside the destination container.
            var coord = SystemLayout.CoordOfAbsolute(new Vector3(spot.x, 0, spot.y));
            // Begin receives a pose factory, which is run against the destination container and
            // grid, and a completion callback. OnArrived runs only if this pawn still has
            // authority when the move completes. The owner is told the outcome either way.
            travel.Begin(Identity, key, coord, (container, grid) => ScopeTravel.GroundPose(container, grid, key, spot, facing), result =>
            {
                if (result.Ok && HasAuthority) OnArrived();
                NotifyGoto(result.Ok, result.Ok ? $"arrived by the scav camp near {camp.ZoneName} on {camp.Planet.Name}" : result.Error);
            });
        }

        /// <summary>Owner asks to be moved to a placed location by its id. Lands 70 m out from it,
        /// facing it, the same way as RequestGotoCamp.</summary>
        public void RequestGotoLocation(string locationId)
        {
            // A null or empty id is refused on the client and never sent.
            if (!IsOwner || string.IsNullOrEmpty(locationId)) return;
            ServerRpc(RpcGotoLocation, locationId);
        }

        [ServerRpc]
        private void RpcGotoLocation(string locationId)
        {
            if (!HasAuthority) return;
            var location = Locations.Find(locationId);
            var travel = ScopeTravel.Instance;
            if (location == null || travel == null)
            {
                NotifyGoto(false, location == null ? $"no location '{locationId}'" : "this worker cannot move you");
                return;
            }
            if (IsIncapacitated)
            {
                NotifyGoto(false, "you are dead");
                return;
            }
            if (IsSeated) LeaveSeat();

            // Same landing rule as RpcGotoCamp: 70 out along the location's heading, turned 180 to
            // face it, in the location's own scope key.
            var key = location.ScopeKey;
            var dir = Quaternion.Euler(0, location.Heading, 0) * Vector3.forward;
            var spot = location.Point + new Vector2(dir.x, dir.z) * 70f;   // 70 m out, facing it
            var facing = location.Heading + 180f;
            var coord = SystemLayout.CoordOfAbsolute(new Vector3(spot.x, 0, spot.y));
            travel.Begin(Identity, key, coord, (container, grid) => ScopeTravel.GroundPose(container, grid, key, spot, facing), result =>
            {
                if (result.Ok && HasAuthority) OnArrived();
                NotifyGoto(result.Ok, result.Ok ? $"arrived by {location.Id} ({location.DisplayName}) on {location.Planet.Name}" : result.Error);
            });
        }

        /// <summary>Owner sends a dev command for the camps (<see cref="CampCommand"/>) to the location
        /// director; the answer comes back as a ship notice of the Dev kind.</summary>
        public void RequestCampCommand(CampCommand command, string campId, float value = 0f)
        {
            if (!IsOwner) return;
            // The command travels as a byte. A null camp id is sent as an empty string, and value
            // defaults to 0.
            ServerRpc(RpcCampCommand, (byte)command, campId ?? "", value);
        }

        [ServerRpc]
        private void RpcCampCommand(byte command, string campId, float value)
        {
            if (!HasAuthority) return;
            var director = LocationDirector.Instance;
            // Whatever the director returns, whether an answer or an error, is sent to the owner
            // as a Dev-kind ship notice. A worker with no director sends a fixed message instead.
            var answer = director != null
                ? director.DevCommand((CampCommand)command, campId, value, this)
                : "this worker has no location director";
            NotifyShipNotice(answer, ShipNoticeKind.Dev);
        }

        /// <summary>
        /// Raised on the owning client with success and the message text for every goto request,
        /// whether it succeeded or failed.
        /// </summary>
        public static event System.Action<PlayerController, bool, string> GotoFinished;

        /// <summary>Owner asks to be moved to a landing zone.</summary>
        public void RequestGoto(LandingZone zone)
        {
            if (!IsOwner || zone == null) return;
            ServerRpc(RpcGoto, zone.Id);
        }

        [ServerRpc]
        private void RpcGoto(string zoneId)
        {
            if (!HasAuthority) return;
            var zone = SystemLayout.FindZoneById(zoneId);
            var travel = ScopeTravel.Instance;
            if (zone == null || travel == null)
            {
                NotifyGoto(false, zone == null ? $"no landing zone '{zoneId}'" : "this worker cannot move you");
                return;
            }
            if (IsIncapacitated)
            {
                NotifyGoto(false, "you are dead");
                return;
            }
            if (IsSeated) LeaveSeat();

            var key = zone.Planet.Key;
            // Unlike camps and locations, a landing zone is entered at its exact position with
            // facing 0.
            var coord = SystemLayout.CoordOfAbsolute(new Vector3(zone.Position.x, 0, zone.Position.y));
            travel.Begin(Identity, key, coord, (container, grid) => ScopeTravel.GroundPose(container, grid, key, zone.Position, 0f), result =>
            {
                if (result.Ok && HasAuthority) OnArrived();
                NotifyGoto(result.Ok, result.Ok ? $"arrived at {zone.DisplayName} on {zone.Planet.Name}" : result.Error);
            });
        }

        /// <summary>Authority-side state reset after a move: clears vertical and jetpack state and
        /// velocity, re-bases the input yaw and starts spawn protection.</summary>
        private void OnArrived()
        {
            // Clears vertical motion, jetpack use and grounding, so the player does not keep speed
            // or a mid-air state carried over from the previous scope.
            _verticalVelocity = 0f;
            _jetpackUsed = false;
            IsGrounded = false;
            Identity.Motion.Velocity = Vector3.zero;
            // Input yaw is measured against the new container's space heading, so steering
            // continues from the direction the player now faces.
            _inputYaw = transform.eulerAngles.y - SpaceHeading(Container);
            // Spawn protection ends ProtectionTicks after the current network tick.
            _protectedUntilTick = NetworkTime.Tick + ProtectionTicks;
            NebulaLog.Info($"{PlayerName.Value} arrived in {Identity.ScopeKey} at {transform.position}");
        }

        private void NotifyGoto(bool ok, string text)
        {
            NebulaLog.Info($"[travel] goto for {PlayerName.Value}: {(ok ? "ok" : "failed")}: {text}");
            // Every result is logged. The RPC goes out only from a spawned authority to a real
            // player's owner.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            OwnerRpc(RpcGotoResult, (byte)(ok ? 1 : 0), text ?? "");
        }

        [ClientRpc]
        private void RpcGotoResult(byte ok, string text)
        {
            if (!IsOwner) return;
            NebulaLog.Info($"[travel] goto: {text}");
            // The wire byte is read as success only when it is nonzero.
            GotoFinished?.Invoke(this, ok != 0, text);
        }

        // Ship-travel chat notices: text plus a kind, so UI layers style them (normal wording,
        // refusals). Server-side refusals always reach the console log; these carry the same text.
        public static event System.Action<PlayerController, string, ShipNoticeKind> ShipNoticeReceived;

        /// <summary>Owner asks to drive their ship's travel. Only the seated pilot with access to the
        /// ship may; the travel director runs the command.</summary>
        public void RequestTravel(TravelCommand command, Destination course = default)
        {
            if (!IsOwner) return;
            // The course is serialised with Encode and read back on the server with
            // Destination.Parse. A default course is encoded the same way.
            ServerRpc(RpcTravel, (byte)command, course.Encode());
        }

        [ServerRpc]
        private void RpcTravel(byte command, string course)
        {
            // A player who is down is ignored silently. The other refusals below are sent as
            // Refused notices.
            if (!HasAuthority || IsIncapacitated) return;
            var seat = IsSeated ? Seat : null;
            var ship = seat != null ? seat.Ship : null;
            // The player must be in the pilot seat of a ship and also be the ship's recorded pilot
            // by net id.
            if (ship == null || !seat.IsPilotSeat || ship.PilotNetId.Value != NetId)
            {
                NotifyShipNotice("Only the pilot can set a course.", ShipNoticeKind.Refused);
                return;
            }
            if (!ShipAccess.CanUse(ship, this))
            {
                NotifyShipRefused(ship);
                return;
            }
            var director = TravelDirector.Instance;
            // A null error means the director accepted the command. Any text is sent back as a
            // refusal, including the fixed text used when there is no director.
            var error = director != null ? director.Command(ship, this, (TravelCommand)command, Destination.Parse(course)) : "Jump failed. Try again.";
            if (error != null) NotifyShipNotice(error, ShipNoticeKind.Refused);
        }

        /// <summary>Dev hook: has the travel director move the ship this player is aboard (or sitting in)
        /// straight to the given destination, without the ship-access check.</summary>
        public void RequestDevTravel(Destination where)
        {
            if (!IsOwner) return;
            ServerRpc(RpcDevTravel, where.Encode());
        }

        [ServerRpc]
        private void RpcDevTravel(string where)
        {
            if (!HasAuthority) return;
            // Unlike RpcTravel, this path needs only that a ship can be found aboard. It checks
            // neither the pilot seat nor ShipAccess.
            var ship = ShipAboard();
            if (ship == null)
            {
                NotifyShipNotice("travel failed: board a ship first (or sit in it)", ShipNoticeKind.Dev);
                return;
            }
            var director = TravelDirector.Instance;
            var error = director != null ? director.DevTravel(ship, this, Destination.Parse(where)) : "no travel on this worker";
            if (error != null) NotifyShipNotice($"travel failed: {error}", ShipNoticeKind.Dev);
        }

        /// <summary>The ship this player is boarded on: the one they sit in, or the ship their own dynamic
        /// container is mounted in.</summary>
        public ShipController ShipAboard()
        {
            // Sitting takes precedence. Otherwise the method walks outward through nested dynamic
            // containers.
            var seated = IsSeated ? SeatShip : null;
            if (seated != null) return seated;
            var container = Container;
            // Each hop goes container, then carrier, then the carrier's container. For a player in
            // a vehicle parked inside a ship, the first carrier is the vehicle, which has no
            // ShipController, and the next is the ship. The walk stops after 8 hops, at a static
            // container, or at a missing carrier.
            for (var guard = 0; container != null && container.IsDynamic && guard < 8; guard++)
            {
                var carrier = container.Carrier;
                if (carrier == null) break;
                var ship = carrier.GetComponent<ShipController>();
                if (ship != null) return ship;
                container = carrier.Container;
            }
            return null;
        }

        internal void NotifyShipNotice(string text, ShipNoticeKind kind)
        {
            NebulaLog.Info($"[travel] notice for {PlayerName.Value}: {text}");
            // Same gate as NotifyGoto. The notice is logged on the server even when no RPC is
            // sent.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            OwnerRpc(RpcShipNotice, (byte)kind, text ?? "");
        }

        [ClientRpc]
        private void RpcShipNotice(byte kind, string text)
        {
            if (!IsOwner) return;
            NebulaLog.Info($"[travel] {text}");
            ShipNoticeReceived?.Invoke(this, text, (ShipNoticeKind)kind);
        }

        /// <summary>Stores where to resume this player and flags the move, which runs through the same
        /// pending path as the walk to town. Nothing for a town plan.</summary>
        internal void ResumeAt(ResumePlan plan)
        {
            // A town plan is ignored here, because SendToTown already covers that case.
            if (!HasAuthority || plan.IsTown) return;
            _resumePlan = plan;
            _resumeTries = 0;
            // If a move is already pending or under way, the stored plan is left for StartTownMove
            // to pick up and the flags are not touched.
            if (_toTownPending || _toTownMoving) return;
            _toTownPending = true;
            _toTownRetryTick = 0;
        }

        /// <summary>A resume that left the player in place: resets arrival state and, when a ship is
        /// named, checks a little later that the player is aboard it.</summary>
        internal void OnResumedInPlace(string shipKey)
        {
            // OnArrived runs even with no ship named. The aboard check only arms when shipKey is
            // given.
            if (!HasAuthority) return;
            OnArrived();
            if (string.IsNullOrEmpty(shipKey)) return;
            _resumeCheckShip = shipKey;
            // SimulateToTown calls CheckResumedAboard on each tick, and the check fires once this
            // tick is reached.
            _resumeCheckTick = NetworkTime.Tick + 120;   // give the container members time to come over
        }

        private void CheckResumedAboard(uint tick)
        {
            // A check tick of 0 means no check is armed. It is cleared before the test, so each
            // arming checks at most once.
            if (_resumeCheckTick == 0 || tick < _resumeCheckTick) return;
            _resumeCheckTick = 0;
            if (!HasAuthority || ShipAboard() != null) return;
            // In a space scope, a player who is not aboard the ship is on foot in space and is
            // sent to town. On the ground the player is left where they stand.
            if (SystemLayout.IsSpace(Identity.ScopeKey))
            {
                NebulaLog.Warn($"[profile] fell back to town for {PlayerName.Value} because they are not aboard the ship {_resumeCheckShip} they resumed in, and are on foot in space");
                SendToTown(false);
            }
            else
                NebulaLog.Warn($"[profile] {PlayerName.Value} resumed by the ship {_resumeCheckShip} but not aboard it; left standing where it was");
        }

        /// <summary>Flags this player to be moved to the town (scope travel under the hood) on the
        /// authority worker. Idempotent while already moving. With respawn, the respawn is finished
        /// on arrival.</summary>
        internal void SendToTown(bool respawn)
        {
            if (!HasAuthority) return;
            // The respawn flag is OR-ed in, so a later request without respawn cannot cancel an
            // earlier respawn request. It is cleared only on arrival.
            _toTownRespawn |= respawn;
            if (_toTownPending || _toTownMoving) return;
            _toTownPending = true;
            _toTownRetryTick = 0;
        }

        // Returns true while an authority-side move to town or a resume holds this player still this
        // tick; the move is started once its retry tick is reached.
        private bool SimulateToTown(uint tick)
        {
            if (HasAuthority) CheckResumedAboard(tick);
            // A non-authority copy, or one with nothing pending, returns false and simulates
            // normally.
            if (!HasAuthority || (!_toTownPending && !_toTownMoving)) return false;
            // A move starts only when one is pending, none is running, and the retry tick has
            // come. A retry tick of 0 starts it at once.
            if (_toTownPending && !_toTownMoving && tick >= _toTownRetryTick) StartTownMove(tick);
            // The player is held still on every tick of a pending or running move, so the pose
            // that travel picks up is not drifting.
            Identity.Motion.Velocity = Vector3.zero;
            _verticalVelocity = 0f;
            IsJetpacking = false;
            return true;
        }

        private void StartTownMove(uint tick)
        {
            var travel = ScopeTravel.Instance;
            if (travel == null)
            {
                NebulaLog.Warn($"to town: no scope travel on this worker for {PlayerName.Value}");
                // With no travel service on this worker, the move stays pending and is tried again
                // 120 ticks later.
                _toTownRetryTick = tick + 120;
                return;
            }
            if (IsSeated) LeaveSeat();
            // A stored resume plan is used first. A respawn request overrides it, and the plan is
            // then discarded below.
            if (_resumePlan.HasValue && !_toTownRespawn)
            {
                StartResumeMove(travel, _resumePlan.Value);
                return;
            }
            _resumePlan = null;
            _toTownMoving = true;
            var from = Identity.ScopeKey;
            // Begin reports whether the move was accepted. The pose factory places the player at
            // the game mode's spawn inside the town container.
            var started = travel.Begin(Identity, SystemLayout.PlanetKey, SystemLayout.TownChunk,
                (container, grid) =>
                {
                    // The spawn pose in the town scope
                    TellatiaGameMode.FindSpawn(container, out var pos, out var rot);
                    return new Pose(pos, rot);
                },
                result =>
                {
                    // _toTownMoving is cleared first, so that a failure leaves the move pending
                    // and not running. SimulateToTown can then start it again.
                    _toTownMoving = false;
                    if (!IsSpawned || !HasAuthority) return;
                    if (!result.Ok)
                    {
                        // The move failed; retry after 120 ticks
                        NebulaLog.Warn($"to town: moving {PlayerName.Value} from {from} failed ({result.Error}); trying again");
                        _toTownRetryTick = NetworkTime.Tick + 120;
                        return;
                    }
                    // Only success clears the pending flag. After a respawn, FinishRespawn is run
                    // instead of OnArrived.
                    _toTownPending = false;
                    _inputYaw = transform.eulerAngles.y - SpaceHeading(Container);
                    if (_toTownRespawn) FinishRespawn();
                    else OnArrived();
                    NebulaLog.Info($"to town: {PlayerName.Value} moved from {from} to the town{(_toTownRespawn ? " and respawned" : "")}");
                    // The respawn flag is reset after the log line, because the line reads it.
                    _toTownRespawn = false;
                });
            // A synchronous decline leaves the move pending with its retry tick unchanged, so it
            // starts again on the next tick.
            if (!started) _toTownMoving = false;  // declined synchronously (invalid keys etc.): retried next tick
        }

        private void StartResumeMove(ScopeTravel travel, ResumePlan plan)
        {
            _toTownMoving = true;
            // Every attempt counts, including one Begin declines.
            _resumeTries++;
            var from = Identity.ScopeKey;
            var who = PlayerName.Value;
            var coord = SystemLayout.CoordOfAbsolute(plan.Scope, plan.Absolute);
            // An aboard resume waits until the ship is present in the destination scope.
            System.Func<Container, bool> ready = plan.Kind == ResumeKind.Aboard
                ? _ => TellatiaGameMode.FindShipHere(plan.ShipKey) != null
                : null;
            var started = travel.Begin(Identity, plan.Scope, coord,
                (container, grid) => TellatiaGameMode.ResumePose(plan, container, grid, who), result =>
                {
                    _toTownMoving = false;
                    if (!IsSpawned || !HasAuthority) return;
                    if (!result.Ok)
                    {
                        // After a second failed attempt, the plan is dropped and the retry tick is
                        // set to 0. Because the move is still pending, the next tick takes the
                        // plain town path. For example, the first failure gives tries = 1 and a
                        // retry in 120 ticks, and the second gives tries = 2 and a move to town.
                        if (_resumeTries >= 2)
                        {
                            NebulaLog.Warn($"[profile] fell back to town for {who} because the move to {plan} failed {_resumeTries} times ({result.Error})");
                            _resumePlan = null;
                            _toTownRetryTick = 0;
                        }
                        else
                        {
                            NebulaLog.Warn($"[profile] moving {who} to {plan} failed ({result.Error}); trying again");
                            _toTownRetryTick = NetworkTime.Tick + 120;
                        }
                        return;
                    }
                    _toTownPending = false;
                    _resumePlan = null;
                    OnArrived();
                    NebulaLog.Info($"[profile] resumed {who} {plan} ({plan.Reason}), moved from {from}");
                    // An aboard resume arms the same delayed check as OnResumedInPlace, so a
                    // player who landed off the ship in space is later sent to town.
                    if (plan.Kind == ResumeKind.Aboard)
                    {
                        _resumeCheckShip = plan.ShipKey;
                        _resumeCheckTick = NetworkTime.Tick + 120;
                    }
                }, ready);
            if (!started) _toTownMoving = false;  // declined synchronously (invalid keys): retried next tick
        }

        // Vendor trade window events for the UI.
        public static event System.Action<PlayerController, Vendor> VendorOpened;
        public static event System.Action<PlayerController, VendorPadListing> VendorPadReceived;
        public static event System.Action<PlayerController, VendorResult> VendorResultReceived;

        private InteractionPrompt VendorPrompt(VendorKiosk kiosk) => kiosk.Prompt;

        private void OpenVendor(VendorKiosk kiosk)
        {
            // Opening is local to the owning client. It only raises VendorOpened, and no RPC is
            // sent.
            if (!IsOwner || kiosk == null || kiosk.Vendor == null) return;
            VendorOpened?.Invoke(this, kiosk.Vendor);
        }

        /// <summary>Owner asks what the vendor's trade pad has on it; the listing comes back to the owner.</summary>
        public void RequestVendorPad(string vendorId)
        {
            if (!IsOwner || string.IsNullOrEmpty(vendorId)) return;
            ServerRpc(RpcVendorPad, vendorId);
        }

        /// <summary>Owner asks to sell from their own inventory (crate netId 0) or from a crate on the pad.</summary>
        public void RequestVendorSale(string vendorId, ulong crateNetId, System.Collections.Generic.IReadOnlyList<ItemStack> stacks)
        {
            // Nothing is sent for an empty request.
            if (!IsOwner || string.IsNullOrEmpty(vendorId) || stacks == null || stacks.Count == 0) return;
            var request = new VendorSaleRequest { VendorId = vendorId, SourceNetId = crateNetId };
            foreach (var stack in stacks)
                if (stack.Count > 0 && request.Stacks.Count < 64) request.Stacks.Add(stack);
            if (request.Stacks.Count > 0) ServerRpc(RpcVendorSell, request);
        }

        /// <summary>Owner asks to buy one stack.</summary>
        public void RequestVendorPurchase(string vendorId, string itemId)
        {
            if (!IsOwner || string.IsNullOrEmpty(vendorId) || string.IsNullOrEmpty(itemId)) return;
            ServerRpc(RpcVendorBuy, vendorId, itemId);
        }

        [ServerRpc]
        private void RpcVendorPad(string vendorId)
        {
            if (!HasAuthority) return;
            var vendor = Vendor.Find(vendorId);
            var listing = new VendorPadListing { VendorId = vendorId ?? "" };
            // A player out of trade range gets an empty listing, like RpcVendorSell's refusal.
            if (vendor != null && vendor.InTradeRange(this, 1.5f))
                foreach (var crate in vendor.CratesOnPad(null))
                {
                    // The listing stops at 32 crates. Each entry carries the crate's item net id,
                    // which the client passes back as SourceNetId in a sale.
                    if (listing.Crates.Count >= 32) break;
                    var entry = new VendorPadCrate { NetId = crate.Items.NetId, Size = crate.Size };
                    var storage = crate.Contents;
                    if (storage != null) entry.Stacks.AddRange(storage.Stacks);
                    listing.Crates.Add(entry);
                }
            // The listing is sent even when empty, but never to an unspawned or server-driven
            // pawn.
            if (!IsSpawned || Identity.IsServerDriven) return;
            OwnerRpc(RpcVendorPadListing, listing);
        }

        [ServerRpc]
        private void RpcVendorSell(VendorSaleRequest request)
        {
            if (!HasAuthority || request == null) return;
            // The result carries the action, the source and the first requested item id from the
            // start, so even a refusal tells the UI what was asked.
            var result = new VendorResult { Action = VendorAction.Sell, SourceNetId = request.SourceNetId };
            if (request.Stacks.Count > 0) result.ItemId = request.Stacks[0].ItemId;
            var vendor = Vendor.Find(request.VendorId);
            var wallet = Wallet;
            ItemContainer sourceContainer = null;
            var sourceIndex = 0;
            // The checks run in order and the first refusal found is kept. A player who is down or
            // seated, a missing vendor, or a wallet with no owner all count as Unavailable.
            if (IsIncapacitated || IsSeated || vendor == null || wallet == null || wallet.Owner.IsNone)
                result.Refusal = VendorRefusal.Unavailable;
            else if (!vendor.InTradeRange(this, 1.5f))
                result.Refusal = VendorRefusal.OutOfReach;
            else if (request.SourceNetId == 0)
            {
                // A source net id of 0 means the player's own inventory, at slot InventoryIndex.
                sourceContainer = Items;
                sourceIndex = InventoryIndex;
            }
            else
            {
                // Any other source must be a container carrying a Crate that the vendor counts as
                // on its pad.
                sourceContainer = ItemContainer.Find(request.SourceNetId);
                var crate = sourceContainer != null ? sourceContainer.GetComponent<Crate>() : null;
                if (crate == null)
                {
                    sourceContainer = null;
                    result.Refusal = VendorRefusal.NoSource;
                }
                else if (!vendor.IsOnPad(crate))
                {
                    sourceContainer = null;
                    result.Refusal = VendorRefusal.NotOnPad;
                }
            }
            var storage = sourceContainer != null ? sourceContainer.Storage(sourceIndex) : null;
            // The economy container the sold stacks are taken from.
            var cost = sourceContainer != null ? sourceContainer.ContainerIdOf(sourceIndex) : ContainerId.None;
            // Even with no refusal so far, both the storage and its economy container id are
            // required. Without either, the sale is refused as NoSource.
            if (result.Refusal == VendorRefusal.None && (storage == null || cost.IsNone))
                result.Refusal = VendorRefusal.NoSource;
            var lines = new System.Collections.Generic.List<Tellatia.Economy.SaleLine>();
            long total = 0;
            if (result.Refusal == VendorRefusal.None)
                result.Refusal = VendorRules.PlanSale(VendorCatalog.Default, storage, request.Stacks, lines, out total);
            if (result.Refusal != VendorRefusal.None)
            {
                SendVendorResult(result, $"sell {request}");
                return;
            }
            var soldItems = 0;
            // Item counts are summed over the planned lines, not the requested stacks. What is
            // reported is what the plan sells.
            foreach (var line in lines) soldItems += (int)line.Items.Quantity;
            var sold = $"sold {soldItems} items at vendor {vendor.VendorId}";
            // One economy call sells the whole plan; the result is reported when it completes.
            EconomyService.Store.SellMany(cost, wallet.Owner, lines, sold).Then(r =>
            {
                result.Refusal = VendorRules.RefusalOf(r);
                if (result.Ok)
                {
                    result.Count = soldItems;
                    result.Credits = total;
                }
                SendVendorResult(result, $"sell {request} ({string.Join(", ", lines)}): {r}");
            });
        }
    }
}
