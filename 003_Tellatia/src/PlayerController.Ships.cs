/*
 * Holds this part of a networked third-person pawn: its tuning, the replicated state used by its
 * other parts, and the warp, seat, ship, damage-mode and respawn actions. Each public Request
 * method does nothing unless called on the owner and forwards to a server RPC, and each server RPC
 * shown returns at once without authority, so the authority applies every change. Ship lookups
 * answer later: RpcLocateShip asks ShipLocator, whose callback runs SendShipLocation, which sends
 * an owner RPC that stores the answer and raises ShipLocated. Respawn places the pawn and ends in
 * FinishRespawn, which resets its motion, health and protection.
 */
using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Third-person pawn, networked: movement, jump, gravity, a jetpack, a hitscan
    /// weapon, seats, ships and crews.
    /// </summary>
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        [Tooltip("Degrees of look per pixel of pointer movement on foot.")]
        public float LookSensitivity = 0.08f;
        [Tooltip("Flight axis per pixel of pointer movement in the pilot seat (accumulated over a tick, then clamped to -1..1).")]
        public float FlightLookSensitivity = 0.02f;

        [Header("Movement")]
        public float WalkSpeed = 6f;
        public float SprintSpeed = 9.5f;
        public float JumpSpeed = 5.5f, Gravity = 20f;

        [Header("Jetpack")]
        [Tooltip("Upward acceleration (m/s²) while Jump is held in the air, on top of cancelling gravity.")]
        public float JetpackThrust = 18f;
        [Tooltip("Top climbing speed (m/s) under thrust.")]
        public float JetpackMaxRiseSpeed = 7.0f;
        [Tooltip("Fastest fall (m/s) once the jetpack has fired, until the pawn lands.")]
        public float JetpackGlideFallSpeed = 2.5f;
        public float Radius = 0.4f, EyeHeight = 1.6f;

        [Header("Weapon")]
        public float Damage = 25f;
        public float FireIntervalSeconds = 0.15f;
        public float Range = 100f;
        public float RespawnSeconds = 3f;
        /// <summary>A pawn below this height has left the authored world and is put
        /// back on the ground.</summary>
        [Tooltip("A pawn below this height has left the authored world and is put back on the ground.")]
        public float FallOutHeight = -50f;
        /// <summary>A freshly (re)spawned pawn cannot be hurt for this long, or until it fires.</summary>
        [Tooltip("A freshly (re)spawned pawn cannot be hurt for this long, or until it fires.")]
        public float SpawnProtectionSeconds = 1.5f;

        [Header("Presence")]
        [Tooltip("How far a server-driven pawn notices pawns on neighbouring workers (the radius PresenceRelay asks them about).")]
        public float SightRange = 40f;

        /// <summary>
        /// Kills, Deaths and CrewId carry the Persist attribute; OnRestoredFromPersistence resets
        /// health, death and downed state but leaves these three untouched.
        /// </summary>
        public NetworkVariable<string> PlayerName = new(string.Empty);
        public NetworkVariable<float> Health = new(MaxHealth);
        public NetworkVariable<bool> IsDead = new(false);
        [Persist] public NetworkVariable<int> Kills = new(0);
        [Persist] public NetworkVariable<int> Deaths = new(0);
        /// <summary>The crew this character belongs to; empty when none.</summary>
        [Persist] public NetworkVariable<string> CrewId = new("");
        public string LastStructureClaim { get; private set; } = "";

        /// <summary>Who made the most recent kill this pawn heard about.</summary>
        public string LastKillerName { get; private set; } = "";
        float _diedAt = -1f;

        /// <summary>Which ship and seat we are in; -1 = on foot.</summary>
        public NetworkVariable<ulong> SeatShipNetId = new(0);
        public NetworkVariable<int> SeatIndex = new(-1);
        int _seatIndexCached = -1;

        public float FlightOverrideUntil = -1f;

        public struct BeaconPlacement
        {
            public bool          Active;
            public bool          HasSpot;
            public bool          Valid;
            public Vector3       Position;
            public Vector3       Absolute;
            public float         Yaw;
            public float         Radius;
            public string        Refusal;
        }

        public struct BuildPlacement
        {
            public bool          Active;
            public bool          HasSpot;
            public bool          Valid;
            public BuildPieceDefinition Def;
            public Vector3Int    Origin;    // cell of the footprint's minimum corner
            public byte          Rotation;  // quarter-turns
            public Vector3       Position;
            public Quaternion    Pose;
            public string        Refusal;   // set when there is no spot or it is blocked
        }

        public struct CratePlacement
        {
            public bool          Active;
            public string        ItemId;
            public string        Metadata;
            public CrateSize     Size;
            public bool          HasSpot;
            public bool          Valid;
            public Vector3       Center;
            public Quaternion    Rotation;
            public string        Refusal;
        }

        /// <summary>
        /// Reasons passed to RefreshCrew; a restore from persistence uses Login.
        /// </summary>
        public enum CrewRefresh : byte { Login, Changed, Quiet, Seconds }

        public enum HitOutcome : byte { None, Hit, Kill }

        /// <summary>
        /// Values start at 1, so a zero byte names no command.
        /// </summary>
        enum ShipCommand : byte { ToggleGear = 1, ToggleRamp }

        // --- Warp, restore, seats ------------------------------------------

        public void RequestWarp(Vector3 position)
        {
            if (!IsOwner) return;
            ServerRpc(RpcWarp, position);
        }

        [ServerRpc]
        void RpcWarp(Vector3 position)
        {
            if (!HasAuthority) return;
            if (IsSeated) LeaveSeat();
            // The requested point is put into the frame of the pawn's scope grid, and the pose
            // comes from the current rotation converted out of the pawn's space, so the warp keeps
            // the pawn's heading.
            position = SystemLayout.ToFrame(Nebula.World.NebulaChunks.GridFor(Identity.ScopeKey), position);
            Quaternion pose = PhysicsFrames.Convert(transform.rotation, Identity.Space, null);
            ScopePlacement.Place(Identity, position, pose);
            // Falling speed and jetpack use are cleared so the pawn carries no fall, and no glide
            // limit, into its new spot.
            _verticalVelocity = 0f;
            _jetpackUsed = false;
            NebulaLog.Info($"{PlayerName.Value} warped to {position}");
        }

        internal void OnRestoredFromPersistence()
        {
            if (!HasAuthority) return;
            _verticalVelocity = 0f;
            // Restoration grants spawn protection for ProtectionTicks ticks from now. It also
            // recomputes the input yaw as the body's world yaw minus the container's heading: a
            // body at 120 degrees in a container heading 30 gives an input yaw of 90.
            _protectedUntilTick = NetworkTime.Tick + ProtectionTicks;
            Health.Value = MaxHealth;
            IsDead.Value = false;
            IsDown.Value = false;
            _inputYaw = transform.eulerAngles.y - SpaceHeading(Container);
            NebulaLog.Info($"{PlayerName.Value} restored at {transform.position} ({Kills.Value} kills, {Deaths.Value} deaths)");
            RefreshCrew(CrewRefresh.Login);
        }

        public void RequestSit()
        {
            if (!IsOwner) return;
            ServerRpc(RpcSitNearest);
        }

        public void RequestStand()
        {
            if (!IsOwner || !IsSeated) return;
            ServerRpc(RpcLeaveSeat);
        }

        /// <summary>Sits the pawn in the nearest free seat it may use, if one is within reach.</summary>
        [ServerRpc]
        void RpcSitNearest()
        {
            if (!HasAuthority || IsDead.Value || IsSeated) return;
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null) return;
            // Scans every behaviour of every entity on this worker for a ShipSeat that is free and
            // whose ship lets this pawn use it, keeping the one nearest the pawn's eyes. Distance
            // is measured from the seat's camera anchor when it has one, else from the seat
            // itself, after converting that point out of scope coordinates.
            ShipSeat best = null;
            float bestSqr = float.MaxValue;
            foreach (var identity in worker.Entities)
            foreach (var behaviour in identity.Behaviours)
            {
                if (behaviour is not ShipSeat seat || seat.IsOccupied || !ShipAccess.CanUse(seat.Ship, this)) continue;
                float sqr = (Identity.FromScope(seat.CameraAnchor != null ? seat.CameraAnchor.position : seat.transform.position) - EyePosition).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = seat; }
            }
            // Only the nearest usable seat is tested against its own Reach, compared as squares: a
            // seat 4 away with a Reach of 3 gives 16 > 9, and nothing is sat in even if a farther
            // seat has a longer reach.
            if (best == null || bestSqr > best.Reach * best.Reach)
            {
                NebulaLog.Info(PlayerName.Value + ": no free seat within reach");
                return;
            }
            // TrySit is called inside the log line, so its result is only reported as ok or
            // refused.
            NebulaLog.Info(PlayerName.Value + " sits in " + best.name + " (" + (best.TrySit(this) ? "ok" : "refused") + ")");
        }

        // --- Ships ---------------------------------------------------------

        public void RequestScrapShip()
        {
            if (!IsOwner) return;
            ServerRpc(RpcScrapShip);
        }

        [ServerRpc]
        void RpcScrapShip()
        {
            if (!HasAuthority) return;
            // Three outcomes, in order: a ship with no owner identity is scrapped, one owned by
            // this pawn's owner key is stowed, and otherwise each ship key of the owner is asked
            // through the worker to store itself.
            ShipController ship = ShipAboardOrNear();
            string ownerKey = ShipOwnership.OwnerOf(this);
            // An ownerless ship is scrapped whoever asks.
            if (ship != null && string.IsNullOrEmpty(ship.OwnerIdentity.Value))
            {
                ship.Scrap();
                return;
            }
            // Your own ship: store it.
            if (ship != null && ShipOwnership.IsOwnedBy(ship, ownerKey))
            {
                ship.Stow($"{PlayerName.Value} stored it");
                return;
            }
            if (ship != null)
                NebulaLog.Info($"{PlayerName.Value}: {ship.name} is someone else's ship; looking for their own to store");
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null) return;
            // Each of the owner's ship keys is asked to store itself.
            var payload = new NetworkWriter(32);
            // The request payload is just the asker's name; the name is also copied into who for
            // the reply callbacks.
            payload.WriteString(PlayerName.Value);
            string who = PlayerName.Value;
            byte[] bytes = payload.ToArray();
            // Each callback logs one key's outcome: a first reply byte of 1 means stored and any
            // other reply means refused. A NoSuchEntity status means no live ship under that key,
            // and any other status means no answer.
            foreach (string key in ShipOwnership.ShipKeys(ownerKey))
                worker.RequestEntity(key, 3103, bytes, r => NebulaLog.Info(
                    $"{who}: storing ship {key}: " + (r.Status == EntityRequestStatus.Ok
                        ? (r.Reply.Length > 0 && r.Reply[0] == 1 ? "stored" : "refused")
                        : r.Status == EntityRequestStatus.NoSuchEntity ? "no live ship (already stored or parked)" : "no answer")), 5f);
        }

        /// <summary>The ship you are standing in; else the nearest hull within reach.</summary>
        ShipController ShipAboardOrNear()
        {
            // The container chain is walked outward through Parent; a carrier without a
            // ShipController leaves best null, so the walk goes on to the next container up.
            ShipController best = null;
            // You can be standing on the hull rather than inside it: the nearest
            // dynamic container with a carrier says which ship it is.
            for (Container c = Container; c != null && best == null; c = c.Parent)
                if (c.IsDynamic && c.Carrier != null) best = c.Carrier.GetComponent<ShipController>();
            // Off any hull, this falls back to the nearest spawned ship within 60, compared as
            // squared distances (3600) in scope space.
            if (best == null)
            {
                Vector3 here = Identity.ToScope(transform.position);
                float bestDist = 60f * 60f;
                foreach (var ship in FindObjectsByType<ShipController>())
                {
                    if (ship.Identity == null || !ship.IsSpawned) continue;
                    float dist = (ship.Identity.ToScope(ship.transform.position) - here).sqrMagnitude;
                    if (dist < bestDist) { bestDist = dist; best = ship; }
                }
            }
            return best;
        }

        /// <summary>Where the owner's ship was last reported to be.</summary>
        public ShipLocation LastShipLocation { get; private set; }

        /// <summary>
        /// Unscaled time of the last report; it stays -1 until the first report arrives, which
        /// RpcShipLocation counts as a change.
        /// </summary>
        public float LastShipLocationAt { get; private set; } = -1f;

        /// <summary>
        /// Raised on the owning client for every report, changed or not.
        /// </summary>
        public static event Action<PlayerController, ShipLocation> ShipLocated;

        public void RequestShipLocation()
        {
            if (!IsOwner) return;
            ServerRpc(RpcLocateShip);
        }

        [ServerRpc]
        void RpcLocateShip()
        {
            if (!HasAuthority) return;
            string ownerKey = ShipOwnership.OwnerOf(this);
            // The answer comes through the callback, so SendShipLocation checks again that the
            // pawn is still spawned with authority.
            ShipLocator.LocateAny(ownerKey, where => SendShipLocation(where));
        }

        /// <summary>Tells the owner where its ship is; a pawn no longer spawned here
        /// with authority is not told.</summary>
        void SendShipLocation(ShipLocation where)
        {
            if (!IsSpawned || !HasAuthority) return;
            // Packs the whereabouts into the low seven bits and HasPosition into the top bit:
            // whereabouts 3 with a position gives 0x83.
            byte packed = (byte)((byte)where.Whereabouts | (where.HasPosition ? 0x80 : 0));
            OwnerRpc(RpcShipLocation, packed, where.ScopeKey ?? "", where.Absolute);
        }

        [ClientRpc]
        void RpcShipLocation(byte packed, string scopeKey, Vector3 absolute)
        {
            if (!IsOwner) return;
            // Unpacks the byte that SendShipLocation packed: 0x83 gives whereabouts 3 with a
            // position.
            var where = new ShipLocation((ShipWhereabouts)(packed & 0x7f), scopeKey, absolute, (packed & 0x80) != 0);
            // Only the first report, or a new whereabouts or scope, is logged; every report still
            // replaces the stored location and raises ShipLocated.
            bool changed = LastShipLocationAt < 0f
                || LastShipLocation.Whereabouts != where.Whereabouts
                || LastShipLocation.ScopeKey != where.ScopeKey;
            LastShipLocation = where;
            LastShipLocationAt = Time.unscaledTime;
            if (changed) NebulaLog.Info($"[ship] {PlayerName.Value}'s ship: {where}");
            ShipLocated?.Invoke(this, where);
        }

        public void RequestShip(ShipKind kind = ShipKind.Starhopper)
        {
            if (!IsOwner) return;
            ServerRpc(RpcSpawnShip, (byte)kind);
        }

        [ServerRpc]
        void RpcSpawnShip(byte kindByte)
        {
            // An arbitrary byte from any connection; anything unknown is refused.
            if (!HasAuthority || !ShipKinds.IsDefined(kindByte)) return;
            ShipKind kind = (ShipKind)kindByte;
            TellatiaGameMode mode = TellatiaGameMode.Instance;
            ShipDirector spawner = mode != null ? mode.GetComponent<ShipDirector>() : null;
            GameObject prefab = mode != null ? mode.PrefabFor(kind) : null;
            if (prefab == null || spawner == null)
            {
                NebulaLog.Warn($"ship: no {ShipKinds.DisplayName(kind)} prefab on TellatiaGameMode");
                return;
            }
            // The facing is taken into scope space and flattened onto its horizontal plane;
            // looking straight up or down leaves almost nothing, so the world forward axis stands
            // in.
            Vector3 localForward = PhysicsFrames.DirectionToScope(transform.forward, Identity.Space);
            Vector3 flatForward = new Vector3(localForward.x, 0.0f, localForward.z).normalized;
            if (flatForward.sqrMagnitude < 1e-6f) flatForward = Vector3.forward;
            // A Minerva appears 40 ahead and every other kind 22 ahead, and the ship is turned to
            // face back toward the pawn.
            Vector3 scopePosition = Identity.ToScope(transform.position) + flatForward * (kind == ShipKind.Minerva ? 40f : 22f);
            // The parent skips outward past any dynamic containers to the first one that is not,
            // so the ship is not parented to a moving body. With none, the registry is asked for a
            // container at the spawn point.
            Container parent = Container;
            while (parent != null && parent.IsDynamic) parent = parent.Enclosing;
            NetworkIdentity ship = spawner.Spawn(prefab, scopePosition, Quaternion.LookRotation(-flatForward),
                parent ?? ContainerRegistry.Find(scopePosition, null, Identity.InstanceId),
                $"{ShipKinds.DisplayName(kind)} (for {PlayerName.Value})");
            if (ship != null) NebulaLog.Info($"{PlayerName.Value} spawned {ship}");
        }

        public void RequestDamageMode(string mode)
        {
            if (!IsOwner) return;
            // A null mode is sent as "all".
            ServerRpc(RpcSetDamageMode, mode ?? "all");
        }

        [ServerRpc]
        void RpcSetDamageMode(string mode)
        {
            if (!HasAuthority) return;
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null) return;
            // Anything but "none" becomes "all", so "off" or "" both set damage for all. The
            // setting lives on the worker's control plane, not on this pawn.
            mode = mode == "none" ? mode : "all";
            NebulaLog.Info($"{PlayerName.Value} set damage to {mode} (was {worker.ControlPlane.GetSetting(DamageSetting, "all")})");
            worker.ControlPlane.SetSetting(DamageSetting, mode);
        }

        // --- Respawn -------------------------------------------------------

        void Respawn()
        {
            if (!HasAuthority) return;
            // Order matters: an outpost respawn wins, off the starting planet the pawn is sent to
            // town, and otherwise it is placed on the ground near its current container.
            if (TryRespawnAtOutpost()) return;
            if (!SystemLayout.IsStartingPlanet(Identity.ScopeKey))
            {
                SendToTown(true);
                return;
            }
            // Respawning is leaving whatever you were in.
            if (IsSeated) LeaveSeat();
            // Climb out of any dynamic bodies to the container that holds them.
            Container c = Container;
            while (c != null && c.IsDynamic) c = c.Enclosing;
            // With no container around the pawn, the container with the smallest signed distance
            // to it is used.
            if (c == null) c = NearestStaticContainer(transform.position);
            if (c != null)
            {
                NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                // FindGroundedSpawn may replace c through ref and supplies the ground position and
                // pose. The input yaw is then taken relative to the heading of the container the
                // pawn is in after placement.
                TellatiaGameMode.FindGroundedSpawn(worker, ref c, out Vector3 p, out Quaternion pose, PlayerName.Value);
                ScopePlacement.Place(Identity, p, pose);
                _inputYaw = pose.eulerAngles.y - SpaceHeading(Container);
            }
            else
            {
                NebulaLog.Warn($"respawn: no container for {PlayerName.Value}; putting it at the origin");
                // This fallback sets the transform directly instead of going through
                // ScopePlacement.
                transform.position = Vector3.zero;
            }
            FinishRespawn();
        }

        /// <summary>
        /// Ends Respawn's placement path. It clears vertical motion and jetpack use, and marks the
        /// pawn airborne so grounding is decided afresh. It restores full health, clears the dead
        /// and downed state and who downed it, and starts spawn protection for ProtectionTicks
        /// ticks.
        /// </summary>
        void FinishRespawn()
        {
            _verticalVelocity = 0f;
            _jetpackUsed = false;
            IsGrounded = false;
            Health.Value = MaxHealth;
            IsDead.Value = false;
            IsDown.Value = false;
            _downedBy = "";
            _protectedUntilTick = NetworkTime.Tick + ProtectionTicks;
        }

        /// <summary>The container with the smallest signed distance to the position:
        /// the spawn point of last resort.</summary>
        static Container NearestStaticContainer(Vector3 position)
        {
            Container best = null;
            float bestSigned = float.MaxValue;
            foreach (Container c in ContainerRegistry.All)
            {
                // Returns null when the registry holds no containers.
                float signed = c.SignedDistance(position);
                if (signed < bestSigned) { bestSigned = signed; best = c; }
            }
            return best;
        }

        // --- RPCs ----------------------------------------------------------

        [ClientRpc(Radius = 150f)]
        void RpcShotFired(Vector3 origin, Vector3 end, bool hit)
        {
            // The owner returns early, so only other clients raise ShotFired for this pawn's
            // shots; the end points are first converted through the pawn's space when it has one.
            if (IsOwner) return;
            Container frame = Identity.Space;
            if (frame != null) { origin = PhysicsFrames.Convert(origin, frame); end = PhysicsFrames.Convert(end, frame); }
            ShotFired?.Invoke(this, origin, end, hit);
        }

        [ClientRpc]
        void RpcHitConfirmed(bool kill) { if (IsOwner) HitConfirmed?.Invoke(this, kill); }

        [ClientRpc]
        void RpcDied(string killer)
        {
            // Only the owner records its killer and raises Died.
            if (!IsOwner) return;
            LastKillerName = killer;
            Died?.Invoke(this, killer);
        }

        [ClientRpc]
        void RpcKillFeed(string killer, string victim)
        {
            // Every pawn hears this.
            LastKillerName = killer;
            KillFeed?.Invoke(killer, victim);
        }

        // --- Building ------------------------------------------------------

        readonly Dictionary<string, int> _buildStock = new();
        readonly List<PlacedPiece> _placedScratch = new();

        readonly ChatRateLimiter _chatLimiter = new();

        // --- Crews ---------------------------------------------------------

        public NetworkVariable<string> CrewSummary = new("");

        string _inviteCrewId = "";
        string _inviteFromIdentity = "";
        string _inviteFromName = "";

        readonly List<CrewRoster.SummaryMember> _crewMembers = new();

        public string PendingCrewInviteFrom { get; private set; } = "";

        float _crewKeyDownAt = -1f;

        // --- Downed and revive ---------------------------------------------

        public NetworkVariable<bool> IsDown = new(false);

        public NetworkVariable<ulong> ReviveTargetNetId = new(0);

        /// <summary>0..1 of the revive hold's elapsed time.</summary>
        public NetworkVariable<float> ReviveProgress = new(0f);

        string _downedBy = "";

        // --- Fabricators and mining ----------------------------------------

        public NetworkVariable<string> FabricatorInUse = new("");

        public NetworkVariable<bool> MiningLaserOn = new(false);

        int _depletedMinutesShown = -1;

        string _depletedRefusal = "";

        float _mineInFlightSince = -1f;

        float _fullNoticeAt = -100f;

        public NetworkVariable<byte> ToolMode = new(0);

        // --- Held cargo box ------------------------------------------------

        public NetworkVariable<ulong> HeldCrateNetId = new(0);

        public NetworkVariable<float> HeldDistance = new(4f);

        public NetworkVariable<byte> HeldYawSteps = new(0);

        public NetworkVariable<float> AimPitch = new(0f);

        float _tractorDistance = 4f;

        float _grabbedAt = -1f;

        float _heldCrateMissingSince = -1f;

        // --- Outposts ------------------------------------------------------

        readonly List<OutpostEntry> _outposts = new List<OutpostEntry>();
        float _nextOutpostRefresh = -1f;

        string _resumeCheckShip = "";

        // --- Shared buffers and registry ------------------------------------

        static readonly Dictionary<string, float> s_BoardStockedAt = new Dictionary<string, float>();

        /// <summary>
        /// These statics are shared by every PlayerController in the process, so their contents
        /// hold only from the call that fills them until the next one.
        /// </summary>
        static readonly Collider[] CrateOverlaps = new Collider[16];

        static readonly List<ResourceNode> NodeScratch = new List<ResourceNode>();

        static readonly List<OutpostEntry> s_KnownOutposts = new List<OutpostEntry>();

        static readonly ScavTarget[] s_Nearest = new ScavTarget[4];
        static readonly Vector3[] s_NearestAt = new Vector3[4];
        static readonly float[] s_NearestDist = new float[4];

        public static readonly List<PlayerController> All = new List<PlayerController>();

        static int _pawnLayer = -1;

        static readonly RaycastHit[] HitBuffer = new RaycastHit[16];
        static readonly Collider[] OverlapBuffer = new Collider[8];
    }

    /// <summary>The outcome of one mining attempt: the item, how many, and the node kind.</summary>
    public readonly struct MiningNotice
    {
        public readonly string ItemId;
        public readonly int Count;
        public readonly MineOutcome Outcome;
        public readonly ResourceNodeKind Kind;

        public MiningNotice(string itemId, int count, MineOutcome outcome, ResourceNodeKind kind)
        {
            // A null item id is stored as empty.
            ItemId = itemId ?? "";
            Count = count;
            Outcome = outcome;
            Kind = kind;
        }

        /// <summary>
        /// A yield of 3 ore reads "+3 ore"; any other outcome reads as the outcome's name followed
        /// by the item in parentheses.
        /// </summary>
        public override string ToString() => Outcome != MineOutcome.Yield
            ? $"{Outcome} ({ItemId})"
            : $"+{Count} {ItemId}";
    }
}
