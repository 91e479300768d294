using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Cross-worker hitscan: the glue that makes a shot work when the shooter and the
    /// target are simulated by DIFFERENT workers.
    ///
    /// Nebula's fire-and-forget worker query pattern — "request data from nearby workers
    /// in parallel ... treat absence as no data, not an error". Hitscan is exactly fanout:
    /// one shot can cross several boundaries, so `Fire` rings every worker whose territory
    /// the ray passes through, and every worker tests its own authoritative pawns and
    /// raycasts its own colliders.
    ///
    /// Each worker raycasting its own scene of its own geometry is what the topology had to
    /// look like anyway: every ship has its own physics scene, and a streaming worker
    /// simulates its copies inside that scene.
    ///
    /// The chosen hit is the SHORTEST across all answers, with the shooter's own worker
    /// answering too. e.g.
    ///   outdoor shooter, target on a ship:  ring = target's ship worker.
    ///   ship shooter, target outdoors:      ring = the outdoor worker.
    ///
    /// **Blink-window caveat:** a victim aged between the shooter's rewind moment and the
    /// remote worker's own record may be missed — rare, and the POC's consistency window.
    ///
    /// Supplementary traffic by Nebula's RPC policy (doc/RPCS.md): lost or late replies
    /// are resolved without, and the mirrored health catches up at the next tick.
    /// </summary>
    public sealed class ShotRelay : MonoBehaviour
    {
        public const ushort ShotQueryKind = 1;
        public const ushort ShotResultKind = 2;

        /// <summary>
        /// Margin around the ray, in metres, when gathering the containers (and so the
        /// workers) it passes through.
        /// </summary>
        public const float ContainerMargin = 1.5f;

        /// <summary>
        /// How long Fire waits for remote workers before resolving without them.
        /// Raised 0.05 → 0.3 after the probe showed answers cost 0.16 s — the old window
        /// expired ON them, so they counted as silence.
        /// </summary>
        public const float ReplyTimeoutSeconds = 0.3f;

        private NebulaWorker _worker;
        private WorkerQuery _query;

        /// <summary>The relay in the scene, for callers that fire shots.</summary>
        public static ShotRelay Instance { get; private set; }

        public int ShotsForwarded { get; private set; }
        public int ShotsAnswered { get; private set; }
        public int ForeignHits { get; private set; }
        public int RepliesTimedOut { get; private set; }

        /// <summary>
        /// Targets are keyed by worker index. A set means a worker with several containers on the
        /// ray is asked once.
        /// </summary>
        private readonly HashSet<ushort> _targets = new HashSet<ushort>();
        private readonly List<Container> _along = new List<Container>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            _query?.Dispose();
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // Bind lazily: fixed --boundaries workers build the world before the NodeSystem
            // handshake, so CreateWorker() can legitimately lose the race against a
            // PlayerController's Awake. Everything below no-ops until then.
            if (_worker == null)
            {
                Bind();
                return;
            }
            // From here on, Bind has created _query.
            _query.Update();
        }

        private bool Bind()
        {
            if (_worker != null)
                return true;

            _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (_worker == null)
                return false;

            _query = new WorkerQuery(_worker, ShotQueryKind, ShotResultKind, OnShotQuery);
            return true;
        }

        /// <summary>Fire `origin + dir * range` as seen by `shooter`, wherever the victim lives.</summary>
        public void Fire(PlayerController shooter, uint tick, uint rewindTick, Vector3 origin, Vector3 dir, float range, float damage)
        {
            // Bind may fail. _worker then stays null and the shot resolves locally only.
            Bind();

            // The level raycast runs in the shooter's OWN physics scene, so the shot is
            // clipped by the geometry the shooter actually stands in.
            float localT = Hitscan.LevelDistance(origin, dir, range, shooter.Identity.PhysicsScene);
            // The level distance is saved before NearestPawn shortens localT to a local victim.
            float levelT = localT;
            PawnFilter filter = Hitscan.TargetsOf(shooter);
            PlayerController localVictim = Hitscan.NearestPawn(PlayerController.All, origin, dir, ref localT,
                shooter, rewindTick, true, filter, null, shooter.Identity);
            Vector3 scopeOrigin = shooter.Identity.ToScope(origin);
            Vector3 scopeDir = PhysicsFrames.DirectionToScope(dir, shooter.Identity.Space);

            _targets.Clear();
            if (_worker != null)
            {
                // Only workers the ray might actually pass through — a box around the whole
                // shot would wake every worker on a long diagonal.
                _along.Clear();
                // The gather stops at localT, so it covers only the part of the ray before our own
                // wall or victim. A worker beyond that point can't win.
                ContainerRegistry.Along(scopeOrigin, scopeOrigin + scopeDir * localT, ContainerMargin,
                    _along, shooter.Identity.InstanceId);
                for (int i = 0; i < _along.Count; i++)
                {
                    Container c = _along[i];
                    // A container counts only if it has an owner and that owner is not this
                    // worker, checked by both index and id. An unowned or self-owned container is
                    // never asked.
                    if (c.OwnerWorkerIndex != ushort.MaxValue
                        && c.OwnerWorkerIndex != _worker.WorkerIndex
                        && !string.IsNullOrEmpty(c.OwnerWorkerId)
                        && c.OwnerWorkerId != _worker.WorkerId)
                    {
                        _targets.Add(c.OwnerWorkerIndex);
                    }
                }

                // A foreign pawn (one another worker is simulating) that the container gather
                // missed may still be on the ray; ring its owner too. Its position is a few
                // ticks stale, but a wrongly-woken worker just answers "miss".
                float foreignT = localT;
                PlayerController foreignVictim = Hitscan.NearestPawn(PlayerController.All, origin, dir, ref foreignT,
                    shooter, rewindTick, false, filter, null, shooter.Identity);
                // A victim this worker has authority over is already covered by localVictim.
                if (foreignVictim != null && !foreignVictim.HasAuthority)
                    _targets.Add(foreignVictim.Identity.OwnerWorkerIndex);
            }

            var shot = new PendingShot
            {
                Shooter = shooter,
                Origin = origin,
                Dir = dir,
                LocalVictim = localVictim,
                LocalT = localT,
                LevelT = levelT,
                Damage = damage,
            };

            if (_worker == null)
            {
                // This shot resolves immediately with the local result.
                ApplyAndBroadcast(shot); // single-process play / editor tests
                return;
            }

            uint sent = _query.Send(_targets,
                writer =>
                {
                    writer.WriteULong(shooter.NetId);
                    // The shooter's instance travels with the shot, so the answering worker
                    // raycasts in that instance rather than its own.
                    writer.WriteULong(shooter.Identity.InstanceId);
                    writer.WriteString(shooter.PlayerName.Value);
                    writer.WriteFloat(damage);
                    writer.WriteVector3(scopeOrigin);
                    writer.WriteVector3(scopeDir);
                    // The remaining range sent is the local best distance, so a remote worker only
                    // reports hits closer than ours.
                    writer.WriteFloat(shot.LocalT);
                    writer.WriteUInt(rewindTick);
                    writer.WriteByte((byte)filter);
                },
                (fromId, fromIndex, r) => OnShotResult(shot, r),
                answered =>
                {
                    // The completion callback runs once with every reply that arrived. It always
                    // ends in ApplyAndBroadcast, whether or not a reply timed out.
                    if (!answered)
                    {
                        RepliesTimedOut = _query.RepliesTimedOut;
                        NebulaLog.Warn($"shot by {(shot.Shooter != null ? shot.Shooter.PlayerName.Value : "?")}: " +
                            "a worker did not answer; resolving without it");
                    }

                    ApplyAndBroadcast(shot);
                },
                ReplyTimeoutSeconds);

            // Only shots that actually reached at least one worker are counted.
            if (sent > 0)
                ShotsForwarded++;
        }

        /// <summary>
        /// Resolve the shot with every reply that arrived in time and hand the result to the
        /// shooter, which drives the visible shot on this worker.
        /// </summary>
        private void ApplyAndBroadcast(PendingShot shot)
        {
            PlayerController shooter = shot.Shooter;
            float damage = shot.Damage;
            float bestT = shot.LocalT;
            var outcome = PlayerController.HitOutcome.None;
            bool hitSomething = false;

            // A remote answer wins only if it is closer than our own pawn (or ours missed).
            if (shot.ForeignT < shot.LocalT && (shot.ForeignBlocked || shot.ForeignOutcome != PlayerController.HitOutcome.None))
            {
                bestT = shot.ForeignT;
                outcome = shot.ForeignOutcome;
                hitSomething = true;
                if (outcome != PlayerController.HitOutcome.None)
                    ForeignHits++;
            }
            else if (shot.LocalVictim != null && shot.LocalVictim.IsSpawned)
            {
                hitSomething = true;
                // A victim this worker owns takes damage directly. A non-authoritative one gets a
                // claim instead.
                if (shot.LocalVictim.HasAuthority)
                {
                    outcome = shot.LocalVictim.ApplyDamage(damage,
                        shooter != null ? shooter.NetId : 0,
                        shooter != null ? shooter.PlayerName.Value : "",
                        shot.Origin);
                }
                else
                {
                    shot.LocalVictim.ClaimDamage(damage,
                        shooter != null ? shooter.NetId : 0,
                        shooter != null ? shooter.PlayerName.Value : "",
                        shot.Origin);
                }
            }

            // If the shooter despawned, the damage is still applied, but there is no visual.
            if (shooter == null || !shooter.IsSpawned)
                return;

            shooter.OnShotResolved(shot.Origin, shot.Origin + shot.Dir * bestT, hitSomething, outcome);
        }

        /// <summary>On a worker that OWNS the target: test the shot against every pawn this worker owns and answer if one is hit.</summary>
        private void OnShotQuery(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r, NetworkWriter reply)
        {
            // Fields must be read in exactly the order Fire writes them.
            ulong shooterNetId = r.ReadULong();
            ulong instanceId = r.ReadULong();
            string shooterName = r.ReadString();
            float damage = r.ReadFloat();
            Vector3 origin = r.ReadVector3();
            Vector3 dir = r.ReadVector3();
            float remainingDistance = r.ReadFloat();
            uint rewind = r.ReadUInt();
            PawnFilter filter = (PawnFilter)r.ReadByte();

            ShotsAnswered++;

            // Our OWN wall may stop the shot before the remainder reaches a pawn.
            float t = Mathf.Min(remainingDistance, Hitscan.LevelDistance(origin, dir, remainingDistance, instanceId));

            PlayerController shooter = null;
            NetworkIdentity shooterIdentity = _worker.Find(shooterNetId);
            if (shooterIdentity != null)
                shooter = shooterIdentity.GetComponent<PlayerController>();

            // The shooter can be null here if this worker doesn't know it. In that case the
            // instance id comes from the query, so the shooter fallback is never needed.
            PlayerController hit = Hitscan.NearestPawn(PlayerController.All, origin, dir, ref t,
                shooter, rewind, true, filter, instanceId);

            var outcome = PlayerController.HitOutcome.None;
            if (hit != null)
            {
                outcome = hit.ApplyDamage(damage, shooterNetId, shooterName, origin);
                NebulaLog.Info($"cross-worker hit: {shooterName} (via {fromWorkerId}) -> {hit.PlayerName.Value} {outcome}");
            }

            // The reply's field order must match what OnShotResult reads.
            reply.WriteBool(hit != null || t < remainingDistance);
            reply.WriteFloat(t);
            reply.WriteByte((byte)outcome);
        }

        // On the shooter: keep the nearest answer that actually registered a hit.
        private static void OnShotResult(PendingShot shot, NetworkReader r)
        {
            bool hitSomething = r.ReadBool();
            float t = r.ReadFloat();
            var outcome = (PlayerController.HitOutcome)r.ReadByte();
            // With several replies, the closest hit wins. Misses are ignored even when their t is
            // shorter.
            if (hitSomething && t < shot.ForeignT)
            {
                shot.ForeignT = t;
                shot.ForeignOutcome = outcome;
                shot.ForeignBlocked = true;
            }
        }

        private sealed class PendingShot
        {
            public PlayerController Shooter;
            public Vector3 Origin;
            public Vector3 Dir;
            public PlayerController LocalVictim;
            public float LocalT;
            public float LevelT;
            public float Damage;

            /// <summary>
            /// MaxValue means "no remote hit yet". Any real hit replaces it.
            /// </summary>
            public float ForeignT = float.MaxValue;
            public PlayerController.HitOutcome ForeignOutcome;
            public bool ForeignBlocked;
        }
    }
}
