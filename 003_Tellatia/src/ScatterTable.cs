using System;
using UnityEngine;

namespace Tellatia
{
    // What a region is wearing: layers of scattered props, each picked from a list of prefab variants.
    [CreateAssetMenu(menuName = "Tellatia/Scatter Table", fileName = "Scatter")]
    public sealed class ScatterTable : ScriptableObject
    {
        public ScatterLayer[] Layers = Array.Empty<ScatterLayer>();
    }

    [Serializable]
    public sealed class ScatterLayer
    {
        [Tooltip("For logs and the inspector.")]
        public string Name = "layer";
        [Tooltip("The variants, picked at random. Each is a prefab of meshes (the first MeshFilter/MeshRenderer pairs in it) and, for a collider layer, its mesh, box or capsule colliders (its first mesh when it has none).")]
        public GameObject[] Prefabs = Array.Empty<GameObject>();
        [Tooltip("Draw every variant with this material instead of its own (a biome's palette). Empty keeps the prefab's.")]
        public Material Material;

        [Header("Spread")]
        [Tooltip("Candidates per hectare (100 by 100 m), one per cell of a jittered grid, before clustering, slope and spacing thin them out.")]
        public float Density = 1f;
        [Tooltip("Wavelength (metres) of the noise that clusters this layer into patches. 0 spreads it evenly.")]
        public float ClusterScale;
        [Tooltip("Which noise field this layer clusters by. Layers with the same value share one.")]
        public int ClusterSeed;
        [Tooltip("Noise value (0-1, spread so that roughly that share of the ground lies below it) where the layer starts to appear (x) and where it is at full density (y). x > y inverts it: the layer grows where the noise is low. Layers with the same Cluster Seed share one noise field, so a meadow layer and a rocky one can take turns.")]
        public Vector2 ClusterRange = new Vector2(0.4f, 0.6f);
        [Tooltip("Wavelength (metres) of a second, smaller noise of this layer's own that gathers it into clumps within its patches (rocks in groups, flowers in beds). 0 turns it off.")]
        public float ClumpScale;
        [Tooltip("As Cluster Range, for the clump noise.")]
        public Vector2 ClumpRange = new Vector2(0.5f, 0.7f);
        [Tooltip("Steepest ground (degrees) this layer grows on, and the gentlest (x).")]
        public Vector2 SlopeRange = new Vector2(0f, 35f);

        [Header("Shape")]
        [Tooltip("Uniform scale, from x to y.")]
        public Vector2 Scale = Vector2.one;
        [Tooltip("Turn each one to a random heading.")]
        public bool RandomYaw = true;
        [Tooltip("Tilt with the ground: 0 stands upright, 1 follows the slope.")]
        [Range(0f, 1f)]
        public float AlignToSlope;
        [Tooltip("Random tilt, degrees, either way.")]
        public float Tilt;
        [Tooltip("Metres (at scale 1) sunk below the lowest ground under the footprint, so an edge never floats.")]
        public float Sink = 0.1f;

        [Header("Room")]
        [Tooltip("Radius (metres, at scale 1) this prop takes up on the ground. 0 measures it from the mesh.")]
        public float Footprint;
        [Tooltip("Metres kept between this prop's footprint and every collider prop's placed before it. Negative lets them overlap that much (grass up against a rock).")]
        public float Spacing = 1f;
        [Tooltip("Only within this many metres of the footprint of a collider prop placed before it (scree round boulders). 0: anywhere.")]
        public float NearColliders;

        [Header("Role")]
        [Tooltip("Rocks, spikes, cliffs: a collider on every role (workers too). Off: drawn on clients only, with no collider.")]
        public bool Collider;
        [Tooltip("Metres beyond which it is not drawn.")]
        public float DrawDistance = 150f;
        public bool CastShadows = true;

        public float CellSize
        {
            // Side of one jittered-grid cell in metres, holding one candidate per cell. Density 1
            // gives 100 m and density 4 gives 50 m. Density 0 or below is clamped to 0.001, which
            // gives about 3162 m.
            get { return Mathf.Sqrt(10000f / Mathf.Max(0.001f, Density)); }
        }
    }

    /// <summary>
    /// What a scope's demand hook tells its owner to do this poll — the pure half of the hook, so the
    /// decision table is something a test can walk through without a connection.
    /// <list type="bullet">
    /// <item><description><see cref="Ready"/>: the scope's answer is usable.</description></item>
    /// <item><description><see cref="Unknown"/>: the scope is none this worker keeps.</description></item>
    /// <item><description><see cref="Activate"/>: missing, or retired — activate it again.</description></item>
    /// <item><description><see cref="Waiting"/>: known, and not ready yet — wait.</description></item>
    /// </list>
    /// </summary>
    public enum ScopeReadiness : byte { Ready, Unknown, Activate, Waiting }

    /// <summary>
    /// Keeps the planet scope's leases fresh every PinSeconds and limits how often each scope is
    /// re-activated. The last instance to wake becomes Instance.
    /// </summary>
    public sealed class ScopeDemand : MonoBehaviour
    {
        // How long a move waits for its destination scope to become ready before it gives up.
        public const float ReadyTimeoutSeconds = 40f;
        // How often a missing or retired destination is activated again.
        public const float ActivateRetrySeconds = 2f;
        public static ScopeDemand Instance { get; private set; }

        // The closest a scope's containers may go stale before this worker refreshes them itself.
        public const float TouchSeconds = 15f;

        // How often the permanent scopes are pinned.
        const float PinSeconds = 5f;

        Nebula.NebulaWorker _worker;
        float _nextPin;

        // Per scope, the last time it was activated: at most one activation per retry interval.
        readonly System.Collections.Generic.Dictionary<string, float> _activated =
            new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal);

        void Awake() { Instance = this; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The discard gate is installed only when nothing has set one, so a gate set elsewhere is
        /// kept. The worker is looked up lazily because the bootstrap may not have one yet.
        /// </summary>
        void Update()
        {
            // Which entities a retiring scope may discard is decided by the retirement rules.
            if (Nebula.NebulaLifecycle.DiscardOnRetire == null)
                Nebula.NebulaLifecycle.DiscardOnRetire = ScopeRetireRules.MayDiscard;
            if (_worker == null)
                _worker = Nebula.NebulaBootstrap.Instance != null ? Nebula.NebulaBootstrap.Instance.Worker : null;
            if (_worker == null || Time.unscaledTime < _nextPin) return;
            // The next pin is scheduled before the connection check, so a disconnected worker also
            // waits PinSeconds before trying again.
            _nextPin = Time.unscaledTime + PinSeconds;

            var control = _worker.ControlPlane;
            if (control == null || !control.IsConnected) return;
            // One pin per permanent scope: its containers' leases are kept fresh.
            foreach (var key in ScopeRetireRules.PinnedScopes())
                KeepHot(control, key);
        }

        /// <summary>
        /// Reads a scope row off the control plane and runs the demand hook. Returns what the hook
        /// decided this poll.
        /// </summary>
        public static ScopeReadiness Poll(Nebula.NebulaWorker worker, string scopeKey)
        {
            var cp = worker != null ? worker.ControlPlane : null;
            // With no control plane the answer is Waiting, not Unknown, so a move keeps waiting
            // until its own timeout.
            if (cp == null) return ScopeReadiness.Waiting;
            var scope = Nebula.ControlPlaneExtensions.FindScope(cp, scopeKey);
            var readiness = Evaluate(SystemLayout.IsKnownScope(scopeKey), scope != null, scope != null ? scope.State : null,
                scope != null && Nebula.ControlPlaneExtensions.IsScopeReady(cp, scope, TouchSeconds), Nebula.World.NebulaChunks.GridFor(scopeKey) != null);

            switch (readiness)
            {
                case ScopeReadiness.Activate:
                    // A missing or retired scope is activated again — at most once per retry interval
                    // while a ScopeDemand is running.
                    if (Instance != null) Instance.Activate(worker, scopeKey);
                    else TellatiaGameMode.ActivateScope(worker, scopeKey, worker.WorkerId);
                    break;

                case ScopeReadiness.Ready:
                case ScopeReadiness.Waiting:
                    // An active scope's stale container leases are touched.
                    if (scope != null && scope.State == "active")
                        KeepHot(cp, scope);
                    break;
            }
            return readiness;
        }

        /// <summary>
        /// The decision table: an unknown scope is unknown, a missing or retired row is activated, and
        /// a known scope is ready only once it admits clients, its leases are owned and its grid is here.
        /// </summary>
        public static ScopeReadiness Evaluate(bool known, bool hasRow, string state, bool leasesOwned, bool gridHere)
        {
            // Order matters. An unknown key is never activated, even when it has no row, and a
            // retired row is activated before its state is asked whether it admits clients.
            if (!known) return ScopeReadiness.Unknown;
            if (!hasRow || state == "retired") return ScopeReadiness.Activate;
            if (!Nebula.ScopeState.AdmitsClients(state)) return ScopeReadiness.Waiting;
            return leasesOwned && gridHere ? ScopeReadiness.Ready : ScopeReadiness.Waiting;
        }

        void Activate(Nebula.NebulaWorker worker, string key)
        {
            float now = Time.unscaledTime;
            // Per-key throttle on unscaled time, so the time scale does not stretch it. An
            // activation at 10 s blocks that key until 12 s.
            if (_activated.TryGetValue(key, out float then) && now - then < ActivateRetrySeconds) return;
            _activated[key] = now;
            TellatiaGameMode.ActivateScope(worker, key, worker.WorkerId);
        }

        // Only active scopes have their containers touched.
        static void KeepHot(Nebula.IControlPlane cp, string key)
        {
            var scope = Nebula.ControlPlaneExtensions.FindScope(cp, key);
            if (scope != null && scope.State == "active") KeepHot(cp, scope);
        }

        // Touch the scope's containers whose lease has not been updated for TouchSeconds.
        static void KeepHot(Nebula.IControlPlane cp, Nebula.ScopeInfo scope)
        {
            // A scope without a container list has nothing to touch.
            if (scope.ContainerIds == null) return;
            foreach (var id in scope.ContainerIds)
            {
                var lease = Nebula.ControlPlaneExtensions.FindLease(cp, id);
                // A lease updated 15 s ago or longer is touched, and one updated 14.9 s ago is
                // left alone. Containers without a lease row are skipped.
                if (lease != null && (cp.Now - lease.UpdatedAt).TotalSeconds >= TouchSeconds) cp.TouchContainer(id);
            }
        }
    }

    // Which retirements may drop entities.
    public static class ScopeRetireRules
    {
        // The world's permanent scopes, pinned while this worker runs.
        public static System.Collections.Generic.List<string> PinnedScopes()
        {
            // A new list on every call, so callers may change it. IsPinned builds one per check.
            var list = new System.Collections.Generic.List<string>();
            list.Add(SystemLayout.PlanetKey);
            return list;
        }

        public static bool IsPinned(string scopeKey)
        {
            // A null key is never pinned.
            return scopeKey != null && PinnedScopes().Contains(scopeKey);
        }

        // The gate a retiring scope uses: location residents — scavengers and their caches — are
        // discarded with it.
        public static bool MayDiscard(Nebula.NetworkIdentity entity)
        {
            // A null entity is never discarded.
            return entity != null
                && MayDiscard(entity.GetComponent<Scavenger>() != null, entity.GetComponent<ScavCache>() != null);
        }

        // What the gate reduces to once the two families are told apart — which also keeps the rule
        // itself runnable without spawning a network identity.
        public static bool MayDiscard(bool isLocationNpc, bool isLocationContainer)
        {
            // Either family alone is enough to be discarded.
            return isLocationNpc | isLocationContainer;
        }
    }

    // Places an entity in its scope and, where physics frames are not rendered, moves its transform
    // into the space of the container it stands in.
    public static class ScopePlacement
    {
        public static void Place(Nebula.NetworkIdentity identity, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
        {
            if (identity == null) return;
            identity.PlaceInScope(position, rotation);

            var space = identity.Space;
            // With no space, or when physics frames are rendered, the transform stays where
            // PlaceInScope put it. Otherwise the rotation is converted from scope space (null)
            // into the container's space.
            if (space == null || Nebula.PhysicsFrames.RendersFrames) return;
            identity.transform.SetPositionAndRotation(
                Nebula.PhysicsFrames.FromScope(position, space),
                Nebula.PhysicsFrames.Convert(rotation, null, space));
        }
    }

    // A scope change as a worker-side pipeline, so no caller repeats the wiring: the destination scope
    // is readied, its container leased, the transfer prepared and then committed.
    public sealed class ScopeTravel : MonoBehaviour
    {
        // How long the preparation may run before the move is given up.
        public const float PrepareTimeoutSeconds = 12f;
        // How long the committed move may wait for the destination worker to take the entity.
        public const float ArrivalWaitSeconds = 8f;
        // How long the destination container may take to be leased once the scope is ready.
        public const float LeaseTimeoutSeconds = 10f;

        Nebula.NebulaWorker _worker;

        public static ScopeTravel Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // One move per entity at a time: the second would prepare the same destination and race the
        // first.
        public bool IsMoving(Nebula.NetworkIdentity entity)
        {
            for (int i = 0; i < _moves.Count; i++)
            {
                if (_moves[i].Entity == entity) return true;
            }
            return false;
        }

        // Walk an entity through a move between scopes. Begin answers false on a bad argument (done is
        // still called and gets the reason); everything after runs on the update loop and ends in
        // exactly one done call.
        public bool Begin(Nebula.NetworkIdentity entity, string scopeKey, UnityEngine.Vector3 absolute,
            UnityEngine.Quaternion rotation, System.Action<Result> done)
        {
            // The chunk coordinate is fixed now, but the pose is only worked out at commit, from
            // the destination grid found then.
            return Begin(entity, scopeKey, SystemLayout.CoordOfAbsolute(scopeKey, absolute),
                (destination, grid) => new UnityEngine.Pose(SystemLayout.ToFrame(grid, absolute), rotation), done);
        }

        // The pose chosen in the destination space, once its container and grid are known.
        public delegate UnityEngine.Pose PoseResolver(Nebula.Container destination, Nebula.World.RuntimeGrid grid);

        // arrivalReady, when given, must answer true for the destination container before the
        // transfer is prepared.
        public bool Begin(Nebula.NetworkIdentity entity, string scopeKey, UnityEngine.Vector3Int coord,
            PoseResolver resolve, System.Action<Result> done, System.Func<Nebula.Container, bool> arrivalReady = null)
        {
            string refusal = null;
            // Checked in this order, so an entity without authority is refused before its key is
            // checked. On refusal, done runs before Begin returns false.
            if (entity == null || !entity.IsSpawned || !entity.HasAuthority) refusal = "not simulated on this worker";
            else if (!SystemLayout.IsKnownScope(scopeKey)) refusal = "'" + scopeKey + "' is no planet or system space";
            else if (IsMoving(entity)) refusal = "already moving";
            if (refusal != null)
            {
                if (done != null) done(new Result(false, refusal, null));
                return false;
            }
            var move = new Move
            {
                Entity = entity, Scope = scopeKey, Coord = coord,
                Resolve = resolve, Done = done, ArrivalReady = arrivalReady, Started = Time.unscaledTime,
            };
            // Nothing more happens here. The move advances only on the following updates.
            _moves.Add(move);
            Nebula.NebulaLog.Info("[travel] " + entity.name + ": " + entity.ScopeKey + " -> " + scopeKey
                + " chunk " + coord + "; readying the destination");
            return true;
        }

        readonly System.Collections.Generic.List<Move> _moves = new System.Collections.Generic.List<Move>();

        void Update()
        {
            if (_moves.Count == 0) return;
            if (_worker == null)
                _worker = Nebula.NebulaBootstrap.Instance != null ? Nebula.NebulaBootstrap.Instance.Worker : null;
            // Without a worker, Advance is not called, so no move times out or finishes.
            if (_worker == null) return;

            // Walked backwards so that RemoveAt does not skip the next move.
            for (int i = _moves.Count - 1; i >= 0; i--)
            {
                var move = _moves[i];
                Result? outcome;
                // An exception thrown here, including one from the caller's Resolve or
                // ArrivalReady, ends only this move, as a failure carrying its message.
                try { outcome = Advance(move); }
                catch (Exception exception) { outcome = new Result(false, exception.Message, null); }
                // Null means the move is still under way.
                if (outcome == null) continue;

                _moves.RemoveAt(i);
                if (outcome.Value.Ok)
                    Nebula.NebulaLog.Info("[travel] " + Name(move) + ": " + outcome.Value.ToString() + " ("
                        + move.Scope + ") after " + (Time.unscaledTime - move.Started).ToString("0.0") + "s");
                else Nebula.NebulaLog.Warn("[travel] " + Name(move) + " -> " + move.Scope + ": " + outcome.Value);
                // Done runs after the move is removed, so it may start a new move for the same
                // entity without being refused as already moving.
                if (move.Done != null) move.Done(outcome.Value);
            }
        }

        static string Name(Move move)
        {
            return move.Entity != null ? move.Entity.name : "?";
        }

        Result? Advance(Move move)
        {
            var entity = move.Entity;
            // Losing the entity or its authority ends the move in any phase.
            if (entity == null || !entity.IsSpawned || !entity.HasAuthority) return new Result(false, "the entity is no longer simulated here", null);

            // Started is reset when the lease is asked for. The 40 s readiness limit counts from
            // Begin, and the 10 s lease and 18 s arrival limits both count from the lease request.
            float elapsed = Time.unscaledTime - move.Started;
            if (!move.Leasing)
            {
                // Wait for the destination scope to be ready, then ask for the destination container.
                var kind = ScopeDemand.Poll(_worker, move.Scope);
                if (kind == ScopeReadiness.Unknown)
                    return new Result(false, "'" + move.Scope + "' is no planet or system space", null);
                // Activate and Waiting both keep waiting. Poll has already re-activated a missing
                // or retired scope.
                if (kind != ScopeReadiness.Ready)
                    return elapsed > ScopeDemand.ReadyTimeoutSeconds
                        ? new Result(false, "'" + move.Scope + "' was not ready in time (" + kind + ")", null) : default(Result?);
                move.Leasing = true;
                if (elapsed > 0.5f)
                    Nebula.NebulaLog.Info("[travel] " + entity.name + ": '" + move.Scope + "' ready after "
                        + elapsed.ToString("0.0") + "s; leasing the destination");
                move.Started = Time.unscaledTime; // the lease's own clock starts when it is asked for
                // The callback may run later and fills in Destination on this move. Until then the
                // lease check below keeps waiting.
                var captured = move;
                Nebula.World.NebulaChunks.EnsureAt(move.Coord, move.Scope, container => captured.Destination = container);
                return default(Result?);
            }

            if (move.Transfer == null)
            {
                // Refreshed like the readiness poll, so the destination scope stays active while its
                // lease is awaited.
                ScopeDemand.Poll(_worker, move.Scope);
                var destination = move.Destination;
                if (destination == null || !Nebula.LeaseState.IsOwning(destination.LeaseState)
                    || string.IsNullOrEmpty(destination.OwnerWorkerId))
                    return elapsed > LeaseTimeoutSeconds ? new Result(false, "the destination was not leased in time", null) : default(Result?);
                // Checked only once the destination is leased, so arrivalReady never sees an
                // unleased container. A lease at 9 s leaves 9 s more before the 18 s limit.
                if (move.ArrivalReady != null && !move.ArrivalReady(destination))
                    return elapsed > 18f ? new Result(false, "what the move needed at the destination did not turn up in time", null) : default(Result?);
                // Prepared once. Later updates skip straight to the transfer's status.
                move.Transfer = _worker.PrepareTransfer(entity, destination, PrepareTimeoutSeconds);
                Nebula.NebulaLog.Info("[travel] " + entity.name + ": preparing into " + destination.ContainerId + " owned by " + destination.OwnerWorkerId);
            }
            var transfer = move.Transfer;
            // An error wins over expiry. A transfer that finished without becoming ready reports
            // "expired".
            if (transfer.Error != null || (transfer.Finished && !transfer.Ready))
                return new Result(false, "preparation failed: " + (transfer.Error ?? "expired"), null);
            if (!transfer.Ready) return default(Result?);

            // The grid is fetched at commit time, so a grid lost since readiness fails the move
            // here.
            var grid = Nebula.World.NebulaChunks.GridFor(move.Scope);
            if (grid == null) return new Result(false, "no grid for " + move.Scope, null);
            var pose = move.Resolve(transfer.Destination, grid);
            if (!_worker.TryCommitTransfer(transfer, pose.position, pose.rotation))
                return new Result(false, "commit refused", null);
            return new Result(true, null, transfer.Destination);
        }

        // The pose of a ground site on a system's grid: the height the system's generation puts there,
        // snapped onto the destination container's colliders below a raised point where they are hit,
        // and the yaw the caller chose.
        public static UnityEngine.Pose GroundPose(Nebula.Container destination, Nebula.World.RuntimeGrid grid,
                                                    string scopeKey, UnityEngine.Vector2 absoluteXZ, float yaw)
        {
            float height = SystemLayout.Height(scopeKey, absoluteXZ.x, absoluteXZ.y);
            var position = SystemLayout.ToFrame(grid, new UnityEngine.Vector3(absoluteXZ.x, height, absoluteXZ.y));
            var rotation = UnityEngine.Quaternion.Euler(0f, yaw, 0f);

            if (destination != null)
            {
                // The ray starts 30 m above the generated height and reaches 60 m, so colliders
                // between 30 m above and 30 m below it are found.
                var probe = position + UnityEngine.Vector3.up * 30f;
                var snapped = TellatiaGameMode.SnapToGround(destination.gameObject.scene.GetPhysicsScene(), probe, 60f, out bool hit);
                if (hit) return new UnityEngine.Pose(snapped + UnityEngine.Vector3.up * 0.1f, rotation);
            }
            // With no destination, or no hit, the pose is the generated height raised 1 m. A hit
            // is raised only 0.1 m.
            return new UnityEngine.Pose(position + UnityEngine.Vector3.up * 1f, rotation);
        }

        public readonly struct Result
        {
            public readonly bool Ok;
            public readonly string Error;
            public readonly Nebula.Container Destination;
            public Result(bool ok, string error, Nebula.Container destination)
            {
                Ok = ok;
                // A null error becomes empty, so a successful result has Error "" and ToString
                // never prints null.
                Error = error ?? "";
                Destination = destination;
            }
            public override string ToString() { return Ok ? "arrived in " + (Destination != null ? Destination.ContainerId : "?") : "failed: " + Error; }
        }

        /// <summary>
        /// Leasing false means the move is waiting for readiness. Once it is true, Started times
        /// the lease and arrival waits instead.
        /// </summary>
        sealed class Move
        {
            public Nebula.NetworkIdentity Entity;
            public string Scope;
            public UnityEngine.Vector3Int Coord;
            public PoseResolver Resolve;
            public Action<Result> Done;
            public System.Func<Nebula.Container, bool> ArrivalReady;
            public bool Leasing;
            public Nebula.Container Destination;
            public Nebula.InstanceTransfer Transfer;
            public float Started;
        }
    }
}
