using System;
using System.Collections;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tellatia
{
    /// <summary>
    /// The Tellatia rules: one corvette per player, who is aboard what, and who flies it. The process is
    /// server, client or dedicated; in every process the same script instance runs, so code for the wrong
    /// process guards on NebulaRuntime and the rest is shared.
    /// </summary>
    public sealed class TellatiaGameMode : NebulaGameMode
    {
        public GameObject PlayerPrefab;

        /// <summary>The starhopper (Tellatia &gt; Ships &gt; Build Starhopper Prefab). The pad button calls one per player; the 'ship' console command spawns more.</summary>
        [Tooltip("The flyable ship (Tellatia > Ships > Build Starhopper Prefab). The pad button calls one per player; the 'ship' console command spawns more.")]
        public GameObject ShipPrefab;

        /// <summary>The Minerva corvette (Tellatia > Ships > Build Minerva Prefab): the large multicrew ship, one per player, called with the pad picker.</summary>
        [Tooltip("The Minerva corvette (Tellatia > Ships > Build Minerva Prefab): the large multicrew ship, one per player, called with the pad picker.")]
        public GameObject MinervaPrefab;

        /// <summary>Material for the shot bolts on clients (Assets/Tellatia/Materials/Tracer.mat).</summary>
        [Tooltip("Material for the shot bolts on clients (Assets/Tellatia/Materials/Tracer.mat).")]
        public Material TracerMaterial;

        /// <summary>The item pouch prefab: where dropped items land. WorldSetup fills it.</summary>
        [Tooltip("The item pouch prefab (NEB-275): where dropped items land. WorldSetup fills it.")]
        public GameObject PouchPrefab;

        /// <summary>The scavenger prefab: a server-driven pawn of a scav camp. Tellatia > Scavs > Build Scav Prefabs fills it.</summary>
        [Tooltip("The scavenger prefab (HVR-36): a server-driven pawn of a scav camp. Tellatia > Scavs > Build Scav Prefabs fills it.")]
        public GameObject ScavengerPrefab;

        /// <summary>A scav camp's cache. Tellatia > Scavs > Build Scav Prefabs fills it.</summary>
        [Tooltip("A scav camp's cache (HVR-36). Tellatia > Scavs > Build Scav Prefabs fills it.")]
        public GameObject ScavCachePrefab;

        /// <summary>A placed claim beacon. Tellatia > Claims > Build Claim Assets fills it.</summary>
        [Tooltip("A placed claim beacon (HVR-35). Tellatia > Claims > Build Claim Assets fills it.")]
        public GameObject ClaimBeaconPrefab;

        /// <summary>An outpost's structure section, one per planet chunk it touches. Tellatia > Structures > Build Structure Assets fills it.</summary>
        [Tooltip("An outpost's structure section, one per planet chunk it touches (HVR-49). Tellatia > Structures > Build Structure Assets fills it.")]
        public GameObject StructureSectionPrefab;

        /// <summary>The crate prefabs, one per size in Crate.Sizes order (1, 2, 4 and 8 SSU). WorldSetup fills it.</summary>
        [Tooltip("The crate prefabs, one per size in Crate.Sizes order (1, 2, 4 and 8 SSU). WorldSetup fills it.")]
        public GameObject[] CratePrefabs = new GameObject[0];

        /// <summary>Longest a join waits for the login listing (readable for profiles) before
        /// spawning in town: the answer normally lands in milliseconds.</summary>
        public const float ProfileLoadTimeoutSeconds = 5f;

        /// <summary>How long a join waits for the chunk its profile is resuming in to be leased to
        /// this worker before spawning in town: only when the chunk is missing or owned elsewhere.</summary>
        public const float ResumeLeaseTimeoutSeconds = 8f;

        /// <summary>Longest a resume to a ship waits for the ship to be live on this worker: it has to
        /// be placed and brought up before the pilot can board, and never longer than the
        /// pad wait the ship would have used.</summary>
        public const float ResumeShipWaitSeconds = 6f;

        /// <summary>Radius of the standing check: a capsule of this radius around a resumed spot must
        /// not overlap solid level geometry.</summary>
        const float StandCheckRadius = 0.35f;

        /// <summary>Joins being prepared: the login reply arrives (and the resume chunk leases) before
        /// the player spawns, by client id.</summary>
        readonly Dictionary<ulong, PendingJoin> _joins = new Dictionary<ulong, PendingJoin>();

        /// <summary>One player's arriving prepared on the server: loaded from the store, the place that
        /// decides where they spawn (or null: town), and the ship or chunk it resumes in already leased
        /// and live when there is one: spawning straight into the mounted ship or the
        /// leased chunk reads them and their age exactly once instead of spawning in town and waiting
        /// out a second read on the video.</summary>
        sealed class PendingJoin
        {
            /// <summary>The login reply came back in time (so the profile read already finished).</summary>
            public bool Loaded;
            public PersistedEntityRecord Record;
            public ResumePlace Place;
            /// <summary>
            /// This holds until PrepareJoinRoutine stores its final plan.
            /// </summary>
            public ResumePlan Plan = ResumePlan.Town("not decided");
            /// <summary>The container the player resumes in directly: the mounted ship hull, or the chunk
            /// tile answering the resumed spot. Null: spawn on the pad / in town as before.</summary>
            public Container Direct;
            /// <summary>Where that container spawns the player (<see cref="Direct"/>), in its frame.</summary>
            public Pose DirectPose;
        }

        /// <summary>The ship prefab for a kind: the Minerva or the starhopper.</summary>
        public GameObject PrefabFor(ShipKind kind)
        {
            // Every kind other than Minerva gets the starhopper prefab.
            return kind == ShipKind.Minerva ? MinervaPrefab : ShipPrefab;
        }

        /// <summary>The crate prefab of a size, or null when none is set.</summary>
        public GameObject CratePrefab(CrateSize size)
        {
            // The first prefab whose Crate has the size wins. Null entries and prefabs without a
            // Crate are skipped.
            if (CratePrefabs == null) return null;
            foreach (GameObject prefab in CratePrefabs)
            {
                Crate crate = prefab != null ? prefab.GetComponent<Crate>() : null;
                if (crate != null && crate.Size == size) return prefab;
            }
            return null;
        }

        /// <summary>The game mode instance of this process (the one the boot flows publish data on).
        /// Set in Awake.</summary>
        public static TellatiaGameMode Instance { get; private set; }

        // ---- scope: planets and system spaces ----

        /// <summary>A joining client with no -nebula-scope joins the starting planet. Set once on the first
        /// <see cref="Update"/>: <see cref="NebulaClient.ScopeKey"/> is read at login time, which is
        /// after Start and before Update.</summary>
        bool _scopeDefaulted;

        // ---- logs ----
        /// <summary>Next time the server log lists who owns which planet chunk.</summary>
        float _nextOwnersLog;

        /// <summary>The last chunk owner line logged.</summary>
        string _lastOwners = "";

        /// <summary>
        /// This list is reused between runs rather than allocated every 2 s.
        /// </summary>
        readonly List<string> _owners = new List<string>();

        /// <summary>The physics layer a vehicle's mesh colliders are baked on (the project's "Vehicle"
        /// user layer).</summary>
        public static int VehicleLayer
        {
            // NameToLayer returns -1 for an unknown layer, so without a "Vehicle" layer the lookup
            // repeats on every read and callers see -1.
            get { if (_vehicleLayer < 0) _vehicleLayer = LayerMask.NameToLayer("Vehicle"); return _vehicleLayer; }
        }
        static int _vehicleLayer = -1;

        /// <summary>Reload hygiene: statics leaking into a new play session on a kept domain
        /// are reset here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // This runs before scene load, so a play session without a domain reload does not keep
            // the last session's instance or layer.
            Instance = null;
            _vehicleLayer = -1;
        }

        void Awake()
        {
            // The instance is published first because EnsureExtraPrefabs reads it.
            Instance = this;
            EnsureExtraPrefabs();

            // Measurement headroom, not a target (vSync and this rate are a saturation experiment's
            // property): the old auto-burn beat without a target rate spent ~100% main thread at an
            // uncapped rate.
            if (NebulaRuntime.IsClient && Application.isBatchMode && Application.targetFrameRate <= 0)
            {
                QualitySettings.vSyncCount = 0;
                // Max(30, Ceil(60)) is 60. This is applied only for a batch-mode client with no
                // rate set.
                Application.targetFrameRate = Mathf.Max(30, Mathf.CeilToInt(60f));
            }

            // The headless simulation maker (workflow-only handle): a client that joins,
            // plays with real input and a real camera. A normal client never carries it.
            if (NebulaRuntime.IsClient && CommandLine.Has("nebula-bot"))
                gameObject.AddComponent<TellatiaBot>();

            // Ship hulls belong to the ship layer (KinematicPhaseRange): pawns and hulls ignore each
            // other's collisions, level geometry still stops both.
            if (VehicleLayer >= 0 && PlayerController.PawnLayer > 0)
                Physics.IgnoreLayerCollision(PlayerController.PawnLayer, VehicleLayer, true);

            // The heart lives on the server only: it owns the wallets, the trade host and the save. A
            // client asks through PlayerWallet and TradeComponent; nothing on a client reaches for
            // EconomyHost.Instance outside the economy's own code.
            if (NebulaRuntime.IsServer)
            {
                // These services are added only on the server. Clients reach them through their
                // networked components.
                gameObject.AddComponent<EconomyHost>();
                gameObject.AddComponent<ShotRelay>();
                gameObject.AddComponent<PresenceRelay>();
                gameObject.AddComponent<ShipDirector>();
                gameObject.AddComponent<PadBooking>();
                gameObject.AddComponent<ShipRecall>();
                gameObject.AddComponent<PadClearing>();
                gameObject.AddComponent<CrewService>();
                gameObject.AddComponent<ChatService>();
                gameObject.AddComponent<ScopeDemand>();
                gameObject.AddComponent<ScopeTravel>();
                gameObject.AddComponent<TravelDirector>();
                gameObject.AddComponent<LocationDirector>();
                gameObject.AddComponent<DungeonDirector>();
                gameObject.AddComponent<ClaimService>();
                gameObject.AddComponent<StructureService>();
            }

            // The world presentation has to be idempotent: a hot reload or a second Boot in one process builds
            // a second one otherwise, and a second set of body and marker views.
            if (NebulaRuntime.IsClient && GetComponent<WorldPresentation>() == null)
                gameObject.AddComponent<WorldPresentation>();

            // The claims on the planet under the player: a client asks, the server answers.
            if (NebulaRuntime.IsClient && GetComponent<ClaimTracker>() == null)
                gameObject.AddComponent<ClaimTracker>();

            // Tracers for every shot per snapshot.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<CombatFeedback>() == null)
                gameObject.AddComponent<CombatFeedback>().TracerMaterial = TracerMaterial;

            // A salvage shot travels to the wreck: one beam per client, same material.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<TractorBeamView>() == null)
                gameObject.AddComponent<TractorBeamView>().BeamMaterial = TracerMaterial;

            // The mining laser draws a beam per cutting miner: the snapshot's target flag
            // names the rock the ore comes out of.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<MiningLaserView>() == null)
                gameObject.AddComponent<MiningLaserView>().BeamMaterial = TracerMaterial;

            // The ghost of what the player is stowing into the hold they are looking at: one per client.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<CargoGridView>() == null)
                gameObject.AddComponent<CargoGridView>().GhostMaterial = TracerMaterial;

            // The ring around the claim the player is pointed at: one per client.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<ClaimBoundaryView>() == null)
                gameObject.AddComponent<ClaimBoundaryView>().RingMaterial = TracerMaterial;

            // The ghost of a crate being placed: one per client.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<CratePlacementView>() == null)
                gameObject.AddComponent<CratePlacementView>().GhostMaterial = TracerMaterial;

            // The placement ghost of the multitool's build panel: what the build would touch.
            if (NebulaRuntime.IsClient && FindAnyObjectByType<BuildGhostView>() == null)
                gameObject.AddComponent<BuildGhostView>().GhostMaterial = TracerMaterial;

            // The multitool's tuning cues (HVR-"Multitool sound pack"): hum, beams and the swap click.
            if (NebulaRuntime.IsClient && GetComponent<MultitoolSounds>() == null)
                gameObject.AddComponent<MultitoolSounds>();

            if (NebulaRuntime.IsClient && GetComponent<StructureFeedback>() == null)
                gameObject.AddComponent<StructureFeedback>();

            // The ship foley: the spawn gush, the breach alarm, the crew chime.
            if (NebulaRuntime.IsClient && GetComponent<ShipEffects>() == null)
                gameObject.AddComponent<ShipEffects>();

            // The planet's air.
            if (NebulaRuntime.IsClient && GetComponent<Ambience>() == null)
                gameObject.AddComponent<Ambience>();
        }

        void Start()
        {
            EnsureExtraPrefabs();
        }

        /// <summary>
        /// Append and register the tellatia network prefabs (scav camp, claim beacon, structure section,
        /// location blocks) if they are not in the list already. Idempotent: <see cref="NetworkPrefabs.Ids"/>
        /// ids are positions in this exact registration list, so a fresh registration after connect would
        /// break the client's prefab-id validation.
        /// </summary>
        public static bool EnsureExtraPrefabs()
        {
            // Before Awake has published the instance, or while the runtime has no config, nothing
            // can be registered and the caller gets false. Start calls this again as a second
            // chance.
            TellatiaGameMode instance = Instance;
            NebulaConfig config = NebulaRuntime.Config;
            if (instance == null || config == null) return false;
            // The extras list is the contract: scav camps spawn server-owned scene objects from
            // tellatia-assets prefabs, and the load gate's fingerprint covers the network prefab list,
            // so both roles must list the same files in the same order (ci/testing/scav_camp_runtime.sh).
            List<GameObject> extras = new List<GameObject> {
                instance.ScavengerPrefab,
                instance.ScavCachePrefab,
                instance.ClaimBeaconPrefab,
                instance.StructureSectionPrefab,
            };
            // Location blocks follow the four fixed prefabs in the order the block list yields
            // them. Duplicates are skipped so the list, and with it every id, is the same on every
            // role.
            foreach (GameObject block in LocationBlocks.NetworkPrefabs())
                if (!extras.Contains(block)) extras.Add(block);
            bool missing = false;
            foreach (GameObject prefab in extras)
                if (prefab != null && !NetworkPrefabs.TryGetId(prefab, out _)) missing = true;
            if (missing)
            {
                // Pre-connect only (the registration invariant: register before connect, never after).
                List<GameObject> prefabs = new List<GameObject>(config.NetworkPrefabs ?? new List<GameObject>());
                foreach (GameObject prefab in extras)
                    if (prefab != null && !prefabs.Contains(prefab)) prefabs.Add(prefab);
                NetworkPrefabs.Register(prefabs);
            }
            // Registration is checked again afterwards: the method returns true only when every
            // non-null extra has an id.
            foreach (GameObject prefab in extras)
                if (prefab != null && !NetworkPrefabs.TryGetId(prefab, out _)) return false;
            return true;
        }

        void OnDestroy()
        {
            // The static is cleared only when it still points at this object, so a newer instance
            // is left in place.
            if (Instance == this) Instance = null;
        }

        // ---- per-process setup ----

        public override void OnWorkerStarted(NebulaWorker worker)
        {
            // Every planet and every system's space, activated on every worker.
            foreach (string key in SystemLayout.StartupScopes())
                ActivateScope(worker, key);
        }

        /// <summary>Activates one planet's or a system space's scope key on a worker (docs/world-space.md): the anchor
        /// container every tile always has, the tiling from its floating origin, and through
        /// <see cref="SystemLayout.GridFor"/> the ring back. Workers can spawn these containers
        /// concurrently.</summary>
        public static void ActivateScope(NebulaWorker worker, string key, string preferredWorkerId = "")
        {
            PlanetRef planet = SystemLayout.PlanetOf(key);
            if (planet.IsValid)
            {
                ChunkGridDefinition grid = SystemLayout.PlanetGrid(planet);
                NebulaChunkedWorld.ActivateGrid(worker.ControlPlane, key,
                    grid, "tellatia", preferredWorkerId);
                NebulaLog.Info($"[planet] activated {planet.Name} ({key}): cell 256 m, ring 2, anchor {grid.Anchor}"
                    + (planet == SystemLayout.StartingPlanet
                        ? $", town in chunk {SystemLayout.TownChunk}" : ""));
                return;
            }
            GalaxySystem system = Galaxy.SpaceOf(key);
            // A key that names neither a planet nor a system space is logged and does nothing.
            if (system == null)
            {
                NebulaLog.Warn($"[planet] no planet or system space has the key '{key}': not activated");
                return;
            }
            ChunkGridDefinition skyGrid = SystemLayout.SpaceGrid(system);
            NebulaChunkedWorld.ActivateGrid(worker.ControlPlane, key,
                skyGrid, "tellatia", preferredWorkerId);
            NebulaLog.Info($"[planet] activated {system.Name} space ({key}): cell 2048 m cubes, ring 1, anchor {skyGrid.Anchor}");
        }

        /// <summary>
        /// The allocator runs planet ring 0, the server logs chunk ownership on a timer, and a client
        /// with no -nebula-scope joins its starting planet.
        /// </summary>
        void Update()
        {
            // The client default applies in whichever scene a client runs, dedicated or not.
            DefaultClientScope();

            // Publish policy (product-plan: the public world is exploratory planet chunks, never every
            // streamed neighbor): the allocator demands one container per planet cell among
            // the ones a join or travel asked for, and the cell ring is streamed interest, not
            // ownership. So ring 0 here.
            RuntimeGridAllocator allocator = NebulaChunks.Allocator;
            // This is re-forced every frame, so anything that raises the ring is undone on the
            // next Update.
            if (allocator != null && allocator.Ring != 0)
            {
                allocator.Ring = 0;
                NebulaLog.Info("[planet] public world: anchor chunk only (allocator ring 0)");
            }
            if (NebulaRuntime.IsServer) LogChunkOwners();
        }

        /// <summary>
        /// The server logs which worker owns each planet chunk, once when the answer changes (checked every two
        /// seconds): the lease flow only logs transitions, and a missing or surprising owner is the first
        /// thing to look at.
        /// </summary>
        void LogChunkOwners()
        {
            // The 2 s timer runs on unscaled time, so a paused timescale does not stop the log.
            if (Time.unscaledTime < _nextOwnersLog) return;
            _nextOwnersLog = Time.unscaledTime + 2f;
            RuntimeGrid grid = SystemLayout.Grid;
            if (grid == null) return;
            _owners.Clear();
            foreach (Container container in NebulaChunks.All)
            {
                // Containers outside the planet grid are left out.
                if (container == null || !grid.TryCoordOf(container.RuntimeId, out Vector3Int coord)) continue;
                _owners.Add($"({coord.x},{coord.z})="
                    + (string.IsNullOrEmpty(container.OwnerWorkerId) ? "-" : container.OwnerWorkerId));
            }
            // An ordinal sort makes the same ownership give the same line whatever the enumeration
            // order, which the comparison below needs. For example: "(0,0)=w1 (1,0)=-".
            _owners.Sort(StringComparer.Ordinal);
            string line = string.Join(" ", _owners);
            if (line == _lastOwners) return;
            _lastOwners = line;
            NebulaLog.Info("[planet] chunk owners: " + line);
        }

        /// <summary>
        /// A joining client with no -nebula-scope joins its starting planet. Applied once, on the first
        /// Update (before the overlay reads the scope for its initial select).
        /// </summary>
        void DefaultClientScope()
        {
            if (_scopeDefaulted || !NebulaRuntime.IsClient) return;
            NebulaClient client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            // Until the client exists, this is retried every frame. The flag is set only once a
            // client is found.
            if (client == null) return;
            _scopeDefaulted = true;
            // A scope given on the command line is kept.
            if (!string.IsNullOrEmpty(client.ScopeKey)) return;
            client.ScopeKey = SystemLayout.PlanetKey;
            NebulaLog.Info("[planet] no -nebula-scope given: joining '" + client.ScopeKey + "'");
        }

        /// <summary>
        /// One server-side hop past interest: profile loads are store reads, so the spawn container
        /// is whatever is leased on the deciding worker right now.
        /// </summary>
        public override void BeginSpawnPlayer(NebulaWorker worker, PlayerInfo player,
            Container container, Action<Func<NetworkIdentity>> complete)
        {
            // No durable store on this worker: town spawn.
            if (worker.Persistence == null)
            {
                // Without a durable store, no profile is read; the player spawns in town.
                BeginTownSpawn(worker, player, container, complete);
                return;
            }

            // A durable store: prepare the stored profile first.
            PrepareJoin(worker, player, container, () =>
            {
                // Resumed straight into the mounted ship (it is live on this worker already) or the leased
                // chunk near the saved spot: spawn on the spot directly.
                if (_joins.TryGetValue(player.ClientId, out PendingJoin join) && join.Direct != null)
                {
                    // The container found is passed on unchanged; OnSpawnPlayer swaps in
                    // join.Direct and its pose.
                    complete(() => OnSpawnPlayer(worker, player, container));
                    return;
                }
                BeginTownSpawn(worker, player, container, complete);
            });
        }

        /// <summary>Spawn in the town of the scope's own planet or wherever the container found is.</summary>
        void BeginTownSpawn(NebulaWorker worker, PlayerInfo player, Container container,
            Action<Func<NetworkIdentity>> complete)
        {
            // A missing container gives an empty key, which skips the town lease.
            string key = container != null ? container.ScopeKey : "";
            PlayerInfo subject = player;
            if (!SystemLayout.IsStartingPlanet(key) || NebulaChunks.GridFor(key) == null)
            {
                complete(() => OnSpawnPlayer(worker, subject, container));
                return;
            }
            // Own lease: spawning into a stranger's chunk is a cross-worker edit.
            // On lease failure the fallback spawns inside whatever chunk was found.
            NebulaChunks.EnsureAt(SystemLayout.TownChunk, key, town =>
                {
                    // If leasing the town chunk yields nothing, the container found is used.
                    complete(() => OnSpawnPlayer(worker, subject, town ?? container));
                });
        }

        /// <summary>Registers a join being prepared and starts reading its profile.</summary>
        void PrepareJoin(NebulaWorker worker, PlayerInfo player, Container container, Action then)
        {
            PendingJoin join = new PendingJoin();
            // A second join for the same client id replaces the first. OnSpawnPlayer consumes only
            // the entry present at spawn time.
            _joins[player.ClientId] = join;
            StartCoroutine(PrepareJoinRoutine(worker, player, container, join, then));
        }

        /// <summary>
        /// Reads the player's record, locates a ship they were aboard, decides the resume plan and, when
        /// the plan stays in this scope, leases the chunk and finds the spot or the ship to spawn in
        /// directly. Calls <paramref name="then"/> once decided (or on a timeout, for a town spawn).
        /// </summary>
        IEnumerator PrepareJoinRoutine(NebulaWorker worker, PlayerInfo player, Container container,
            PendingJoin join, Action then)
        {
            string who = player.Name;
            bool answered = false;
            bool failed = false;
            PersistedEntityRecord record = null;
            worker.Persistence.Load(PlayerKey(in player), r =>
            {
                record = r;
                // The failure flag is read inside the callback, so it describes the answer being
                // delivered.
                failed = PersistenceAnswer.Failed;
                answered = true;
            });
            // Polled once per frame on unscaled time, so a paused or slowed timescale does not
            // stretch the 5 s wait.
            float until = Time.unscaledTime + ProfileLoadTimeoutSeconds;
            while (!answered && Time.unscaledTime < until)
                yield return null;
            // On a timeout or a failed read, Loaded stays false. OnSpawnPlayer then spawns in town
            // and reads the record after the spawn.
            if (!answered || failed)
            {
                NebulaLog.Warn("[profile] " + who + ": the store "
                    + (failed ? "failed to read" : "did not answer within " + ProfileLoadTimeoutSeconds.ToString() + " s for")
                    + " " + PlayerKey(in player) + "; spawning in town and reading it after the spawn");
                then();
                yield break;
            }

            join.Loaded = true;
            join.Record = record;
            join.Place = ResumePlace.FromRecord(record);

            // This is the default for players who were not aboard, or who died. It is also the
            // input Decide gets when no lookup runs.
            ShipLocation ship = new ShipLocation(ShipWhereabouts.None, "", default(Vector3), false);
            if (join.Place != null && join.Place.IsAboard && !join.Place.Dead)
            {
                bool located = false;
                ShipLocator.LocateKey(join.Place.ShipKey, l =>
                {
                    ship = l;
                    located = true;
                });
                // The ship lookup gets 3 s more than the profile read: 3 + 5 = 8 s.
                until = Time.unscaledTime + 3f + ProfileLoadTimeoutSeconds;
                while (!located && Time.unscaledTime < until)
                    yield return null;
                if (!located)
                    ship = new ShipLocation(ShipWhereabouts.Unknown, "", default(Vector3), false);
            }

            ResumePlan plan = ResumeRules.Decide(join.Place, ship, SystemLayout.IsKnownScope);
            // The spot is checked against terrain height alone before any lease is asked for, so a
            // spot that is already unsafe does not cost a lease wait.
            if (plan.Kind == ResumeKind.Spot && !PrecheckSpot(in plan, out string unsafeReason))
                plan = ResumePlan.Town(unsafeReason);

            // Only a plan in the scope of the container found can spawn there directly. A plan for
            // another scope keeps Direct null and is reached after the spawn.
            if (!plan.IsTown && container != null && plan.Scope == container.ScopeKey)
            {
                Vector3Int coord = SystemLayout.CoordOfAbsolute(plan.Scope, plan.Absolute);
                Container target = null;
                bool leased = false;
                NebulaChunks.EnsureAt(coord, plan.Scope, c =>
                {
                    target = c;
                    leased = true;
                });
                until = Time.unscaledTime + ResumeLeaseTimeoutSeconds;
                // The wait needs the lease callback, a container, an owning lease state and a
                // named owner, for up to 8 s. A lease that resolves to a chunk owned elsewhere
                // also ends the wait, and is then rejected just below.
                while ((!leased || target == null || !LeaseState.IsOwning(target.LeaseState)
                        || string.IsNullOrEmpty(target.OwnerWorkerId))
                       && Time.unscaledTime < until)
                    yield return null;

                // The lease counts only if this worker is the owner. A chunk leased by another
                // worker never becomes the direct container, and the player is moved there after a
                // town spawn instead.
                bool owned = target != null && target.OwnerWorkerId == worker.WorkerId
                    && LeaseState.IsOwning(target.LeaseState);
                RuntimeGrid grid = NebulaChunks.GridFor(plan.Scope);
                if (owned && grid != null && plan.Kind == ResumeKind.Spot)
                {
                    if (TryStand(target, grid, in plan, true, out Pose pose, out string reason))
                    {
                        join.Direct = target;
                        join.DirectPose = pose;
                    }
                    else
                    {
                        plan = ResumePlan.Town(reason);
                    }
                }
                else if (owned && grid != null && plan.Kind == ResumeKind.Aboard)
                {
                    ShipController hull = null;
                    until = Time.unscaledTime + ResumeShipWaitSeconds;
                    // Polled once per frame for up to 6 s, while the ship is placed and brought up
                    // on this worker.
                    while ((hull = FindShipHere(plan.ShipKey)) == null && Time.unscaledTime < until)
                        yield return null;
                    Container hullContainer = hull != null ? hull.Container : null;
                    if (hull == null)
                    {
                        plan = ResumePlan.Town(string.Format("the ship {0} did not come back on this worker within {1:0} s",
                            plan.ShipKey, ResumeShipWaitSeconds));
                    }
                    else if (hull.HasAuthority && hullContainer != null && !hullContainer.IsDynamic
                             && hullContainer.OwnerWorkerId == worker.WorkerId)
                    {
                        join.Direct = hullContainer;
                        join.DirectPose = AboardPose(hull, in plan);
                    }
                }
                else if (target == null)
                {
                    // The plan is kept. FinishJoin moves the player to the resumed place after the
                    // town spawn.
                    NebulaLog.Warn(string.Format("[profile] {0}: chunk {1} of '{2}' was not leased within {3:0} s; moving them there after the spawn",
                        who, coord, plan.Scope, ResumeLeaseTimeoutSeconds));
                }
            }

            // The plan is stored only once it is final. Until then the join holds Town("not
            // decided").
            join.Plan = plan;
            // Every path through the routine calls then exactly once, either here or on the early
            // exit above.
            then();
        }

        /// <summary>Checks a resumed spot against the terrain height alone, before any chunk is leased.</summary>
        static bool PrecheckSpot(in ResumePlan plan, out string reason)
        {
            float ground = SystemLayout.Height(plan.Scope, plan.Absolute.x, plan.Absolute.z);
            // Collider checks are off, so only the saved height against the terrain height
            // decides.
            return ResumeRules.CheckSpot(false, false, false, 0f, plan.Absolute.y, ground, out _, out reason);
        }

        /// <summary>The store key of a player's one record.</summary>
        public static string PlayerKey(in PlayerInfo player)
        {
            // The record key prefers the account identity and falls back to the name. For example,
            // a blank identity and the name "pilot" give "player:pilot".
            return "player:" + (string.IsNullOrEmpty(player.Identity) ? player.Name : player.Identity);
        }

        /// <summary>The durable ledger's owner key: the same account span the store addresses
        /// their one record by, so the wallet persisted under it reads back on every
        /// machine.</summary>
        public static PlayerKey EconomyKey(in PlayerInfo player)
        {
            // The ledger key uses the identity as it is, or "name:" plus the name. This is not the
            // "player:" record key.
            return new PlayerKey(string.IsNullOrEmpty(player.Identity) ? "name:" + player.Name : player.Identity);
        }

        public override NetworkIdentity OnSpawnPlayer(NebulaWorker worker, in PlayerInfo player, Container container)
        {
            // Fresh join or relogin: the connection id is new, the account may not be.
            ulong clientId = player.ClientId;
            // The prepared join is removed as it is used, so it applies to exactly one spawn.
            _joins.TryGetValue(clientId, out PendingJoin join);
            if (join != null) _joins.Remove(clientId);

            Vector3 spawnPosition;
            Quaternion spawnRotation;
            // The mounted ship or the leased chunk being the container: spawn on the saved pose.
            if (join != null && join.Direct != null)
            {
                container = join.Direct;
                spawnPosition = join.DirectPose.position;
                spawnRotation = join.DirectPose.rotation;
            }
            else
            {
                if (join != null) join.Direct = null;
                FindGroundedSpawn(worker, ref container, out spawnPosition, out spawnRotation, player.Name);
            }

            NetworkIdentity identity = NetworkPrefabs.Instantiate(NetworkPrefabs.IdOf(PlayerPrefab), spawnPosition,
                spawnRotation, container.transform); // spawn where it will stand and parent into its container
            RuntimeGrid grid = NebulaChunks.GridOf(container);
            NebulaLog.Info("[planet] spawning " + player.Name + " in " + container.ScopeKey + " " + container.ContainerId
                + " chunk " + (grid != null ? grid.CoordOf(spawnPosition).ToString() : "-")
                + " "
                + $"at {spawnPosition} (absolute {SystemLayout.ToAbsolute(grid, spawnPosition)}), chunk owner {container.OwnerWorkerId}, this worker {worker.WorkerId}");
            // "Player <name> (<id>)" (bot harness resolves the name through its own connection).
            identity.name = $"Player {player.Name} ({clientId})";

            PlayerController controller = identity.GetComponent<PlayerController>();
            // A blank name falls back to the client id, for example "player7".
            string displayName = string.IsNullOrEmpty(player.Name) ? $"player{clientId}" : player.Name;
            controller.PlayerName.Value = displayName;

            // The wallet and the pocket ride the player's identity, set before persistence
            // apply or spawn.
            PlayerKey economyKey = EconomyKey(in player);
            ItemContainer pocket = identity.GetComponent<ItemContainer>();
            // The pocket and wallet keys are set before any apply, so saved inventory and balance
            // land under the same account key the ledger uses.
            if (pocket != null) pocket.AssignContainerId(EconomyIds.PlayerInventory(economyKey), economyKey);
            PlayerWallet wallet = identity.GetComponent<PlayerWallet>();
            if (wallet != null) wallet.Owner = economyKey;
            PersistentEntity store = identity.GetComponent<PersistentEntity>();
            string recordKey = PlayerKey(in player);
            // The record key is set only when this worker has a durable store.
            if (store != null && worker.Persistence != null) store.Key = recordKey;

            // Profile already here (the join was prepared):
            // apply and spawn in the same frame.
            if (join != null && join.Loaded)
            {
                // The record is applied before Spawn, so the first replicated state already
                // carries the saved profile.
                if (store != null && join.Record != null) worker.Persistence.Apply(join.Record, identity, false);
                worker.Spawn(identity, container, clientId);
                // Only a player with a saved record is told they were restored. A new player skips
                // this.
                if (join.Record != null)
                    controller.OnRestoredFromPersistence();
                FinishJoin(join, player, identity, controller, container);
                return identity;
            }

            // The saved record can arrive in two ways. If the load answers synchronously, the
            // callback runs before the spawn below, so ApplySaved returns early on the unspawned
            // identity and the apply after the spawn does the work. If it answers later, the
            // callback applies it on the spawned identity and the check after the spawn sees no
            // answer yet. Either way the record is applied once.
            PersistedEntityRecord record = null;
            bool answered = false;
            if (store != null && worker.Persistence != null)
                worker.Persistence.Load(recordKey, saved =>
                {
                    record = saved;
                    answered = true;
                    ApplySaved(worker, identity, controller, saved);
                });

            worker.Spawn(identity, container, clientId);
            // A late-read join outside the starting planet is sent to the town.
            if (!SystemLayout.IsStartingPlanet(container.ScopeKey))
            {
                NebulaLog.Info("[planet] " + player.Name + " joined in " + container.ScopeKey + "; taking them to the town");
                controller.SendToTown(false);
            }
            // Apply here when the reply already came (the loop delivers loads synchronously).
            if (answered && record != null) ApplySaved(worker, identity, controller, record);
            return identity;
        }

        /// <summary>
        /// Applies a late record reply, only while the spawned identity still has authority.
        /// </summary>
        static void ApplySaved(NebulaWorker worker, NetworkIdentity identity, PlayerController controller, PersistedEntityRecord record)
        {
            if (record == null || identity == null || controller == null) return;
            // A reply arriving after the identity was despawned, or after authority moved away, is
            // dropped.
            if (!identity.IsSpawned || !identity.HasAuthority) return;
            worker.Persistence.Apply(record, identity, false);
            controller.OnRestoredFromPersistence();
        }

        /// <summary>Logs the prepared join and carries out its plan: resumed in place, moved to the
        /// resumed place, or in town.</summary>
        void FinishJoin(PendingJoin join, in PlayerInfo player, NetworkIdentity identity, PlayerController controller, Container container)
        {
            NebulaLog.Info(PlayerProfile.Describe(in player, controller, join.Record != null));
            ResumePlan plan = join.Plan;
            string saved = join.Place != null ? join.Place.ToString() : "nothing saved";
            if (join.Direct != null)
            {
                // Only an aboard resume is placed again on the hull pose. A spot resume already
                // spawned on its pose.
                if (plan.Kind == ResumeKind.Aboard)
                    ScopePlacement.Place(identity, join.DirectPose.position, join.DirectPose.rotation);
                controller.OnResumedInPlace(plan.Kind == ResumeKind.Aboard ? plan.ShipKey : "");
                NebulaLog.Info(string.Format("[profile] resumed {0} {1} ({2}); saved: {3}",
                    player.Name, plan, plan.Reason, saved));
                return;
            }
            // A non-town plan without a direct container is carried out after the spawn.
            if (!plan.IsTown)
            {
                NebulaLog.Info(string.Format("[profile] resuming {0} {1} ({2}): moving them there from {3}; saved: {4}",
                    player.Name, plan, plan.Reason, container.ScopeKey, saved));
                controller.ResumeAt(plan);
                return;
            }
            if (join.Record == null)
                NebulaLog.Info("[profile] new player " + player.Name + ": starting in town");
            else
                NebulaLog.Info("[profile] fell back to town for " + player.Name + " because " + plan.Reason + "; saved: " + saved);
            // A town plan that spawned off the starting planet is sent on to the town.
            if (!SystemLayout.IsStartingPlanet(container.ScopeKey))
            {
                NebulaLog.Info("[planet] " + player.Name + " joined in " + container.ScopeKey + "; taking them to the town");
                controller.SendToTown(false);
            }
        }

        /// <summary>Where a resumed player stands in the destination: aboard the ship when it is here,
        /// on the saved spot when it is safe, else on the ground there.</summary>
        internal static Pose ResumePose(in ResumePlan plan, Container destination, RuntimeGrid grid, string who)
        {
            if (plan.Kind == ResumeKind.Aboard)
            {
                ShipController ship = FindShipHere(plan.ShipKey);
                if (ship != null) return AboardPose(ship, in plan);
                NebulaLog.Warn("[profile] " + who + ": the ship " + plan.ShipKey + " has no copy on this worker; putting them where it stood");
                // Without a local copy of the ship, the player stands at the saved absolute
                // position with the saved yaw.
                return new Pose(SystemLayout.ToFrame(grid, plan.Absolute), Quaternion.Euler(0f, plan.Yaw, 0f));
            }
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // Colliders are trusted only in a chunk this worker owns. Elsewhere TryStand relies on
            // terrain height.
            bool collidersHere = destination != null && worker != null && destination.OwnerWorkerId == worker.WorkerId;
            if (TryStand(destination, grid, in plan, collidersHere, out Pose pose, out string reason))
                return pose;
            // An unsafe spot still resumes in the same place, on the ground there.
            NebulaLog.Warn("[profile] " + who + ": " + reason + "; standing them on the ground there instead");
            return ScopeTravel.GroundPose(destination, grid, plan.Scope,
                new Vector2(plan.Absolute.x, plan.Absolute.z), plan.Yaw);
        }

        /// <summary>Whether the resumed spot can be stood on: the ground under it (when this worker has
        /// its colliders) must be found and clear, and the terrain height must agree.</summary>
        static bool TryStand(Container container, RuntimeGrid grid, in ResumePlan plan, bool collidersHere,
            out Pose pose, out string reason)
        {
            Vector3 spot = SystemLayout.ToFrame(grid, plan.Absolute);
            bool checkColliders = collidersHere && container != null;
            bool grounded = false;
            bool blocked = false;
            float floor = 0f;
            if (checkColliders)
            {
                PhysicsScene physics = container.gameObject.scene.GetPhysicsScene();
                // The ray starts 1 m above the spot and reaches 31 m down, covering from 1 m above
                // to 30 m below it.
                Vector3 feet = SnapToGround(physics, spot + Vector3.up * 1f, 31f, out grounded);
                floor = feet.y;
                // Blocking is tested only on a found floor; without one, CheckSpot decides from
                // grounded alone.
                if (grounded) blocked = Blocked(physics, feet);
            }
            float height = SystemLayout.Height(plan.Scope, plan.Absolute.x, plan.Absolute.z);
            // The terrain height is converted into the grid frame so it compares with spot.y in
            // the same frame.
            float terrain = SystemLayout.ToFrame(grid, new Vector3(plan.Absolute.x, height, plan.Absolute.z)).y;
            if (!ResumeRules.CheckSpot(checkColliders, blocked, grounded, floor, spot.y, terrain, out float standY, out reason))
            {
                pose = default(Pose);
                return false;
            }
            // The stand height is lifted 0.05 m so the capsule starts just clear of the floor.
            pose = new Pose(new Vector3(spot.x, standY + 0.05f, spot.z), Quaternion.Euler(0f, plan.Yaw, 0f));
            return true;
        }

        /// <summary>
        /// This buffer is shared by every check. Overlaps beyond 32 are not seen.
        /// </summary>
        static readonly Collider[] OverlapHits = new Collider[32];

        /// <summary>Whether solid level geometry overlaps a standing capsule on the given feet.</summary>
        static bool Blocked(PhysicsScene physics, Vector3 feet)
        {
            // With a radius of 0.35, the capsule spans from 0.25 m to 2.0 m above the feet. The
            // floor under the feet is never counted as an overlap.
            Vector3 bottom = feet + Vector3.up * 0.6f;
            Vector3 top = feet + Vector3.up * 1.65f;
            int count = physics.OverlapCapsule(bottom, top, StandCheckRadius, OverlapHits,
                PlayerController.LevelMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = OverlapHits[i];
                if (hit == null) continue;
                Rigidbody body = hit.attachedRigidbody;
                // Dynamic bodies can be pushed aside and do not block. Kinematic ones do.
                if (body != null && !body.isKinematic) continue;
                // Other pawns never block a spot.
                if (hit.GetComponentInParent<PlayerController>() != null) continue;
                return true;
            }
            return false;
        }

        /// <summary>The saved seat on a ship, in the ship's scope frame.</summary>
        static Pose AboardPose(ShipController ship, in ResumePlan plan)
        {
            NetworkIdentity identity = ship.Identity;
            Vector3 position = identity.ToScope(ship.transform.position);
            Quaternion rotation = PhysicsFrames.Convert(ship.transform.rotation, identity.Space, null);
            // The seat offset plus a 0.05 m lift is rotated by the hull's rotation in the scope
            // frame, and the yaw comes from the hull's rotation and the saved local yaw.
            return new Pose(position + rotation * (plan.LocalPosition + Vector3.up * 0.05f),
                Quaternion.Euler(0f, ResumeRules.AboardYaw(rotation, plan.LocalYaw), 0f));
        }

        /// <summary>The spawned ship with the given hull key on this worker, or null.</summary>
        internal static ShipController FindShipHere(string key)
        {
            // An empty key never matches a ship.
            if (string.IsNullOrEmpty(key)) return null;
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // The store's index is tried first. The scan over every ship, matched by hull id, runs
            // only when that finds nothing spawned.
            NetworkIdentity identity = worker != null && worker.Persistence != null ? worker.Persistence.Find(key) : null;
            ShipController found = identity != null && identity.IsSpawned ? identity.GetComponent<ShipController>() : null;
            if (found != null) return found;
            foreach (ShipController ship in FindObjectsByType<ShipController>())
                if (ship != null && ship.IsSpawned && ship.HullId.Value == key) return ship;
            return null;
        }

        // The one rule for every place a player steps onto or into a container (single-player, spawn, join,
        // the take-over warp): a free marked pad wins; otherwise a random point inside the container's
        // bounds.
        public const float SpawnClearance = 12f;

        /// <summary>
        /// Free marked pad in the container, else a random bounds point (the ground's height, clamped into
        /// the bounds). Only the ground's height varies.
        /// </summary>
        public static bool FindSpawn(Container container, out Vector3 position, out Quaternion rotation)
        {
            SpawnPoint spot = SpawnPoint.PickIn(container, PlayerController.All, SpawnClearance);
            if (spot != null)
            {
                // Ground under the pad, not the pad's own height: a floating Y puts the pawn in the air
                // and the fall race beats the first mover tick every time.
                position = SnapToGround(spot.gameObject.scene.GetPhysicsScene(),
                    spot.transform.position + Vector3.up, 3f, out bool padGrounded);
                rotation = Quaternion.Euler(0f, spot.transform.eulerAngles.y, 0f);
                // No floor under an indoor pad (a ship bay): fall back to the pad's own position.
                if (!padGrounded) position = spot.transform.position;
                return true;
            }
            Bounds b = container.WorldBounds;
            Vector3 p = container.RandomPointIn(2f);
            position = SnapToGround(container.gameObject.scene.GetPhysicsScene(),
                new Vector3(p.x, b.max.y, p.z), b.size.y, out bool grounded);
            rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // A pad always counts as success. A random point succeeds only when it found ground;
            // otherwise its y is 0.
            return grounded;
        }

        /// <summary>
        /// Spawn pose, plus the container the player spawns in: if the scope has a town, the
        /// player joins in it, near its spawn point, whoever won ownership of the anchor chunk. Without
        /// one, if the chosen container has no ground under it (the 9-tile grid's corner tiles hold no
        /// terrain) and another scope container does, the player spawns in that one. Only when no
        /// container in the scope has ground does the pose stand at y=0.
        /// </summary>
        public static void FindGroundedSpawn(NebulaWorker worker, ref Container container,
            out Vector3 position, out Quaternion rotation, string who)
        {
            // The starting planet has a town: spawn there every time, before any legacy ground
            // search can pick the first chunk that happens to have ground.
            RuntimeGrid scopeGrid = container != null ? NebulaChunks.GridOf(container) : null;
            // On the starting planet the town chunk replaces the container found, but only when
            // that chunk is registered here.
            if (scopeGrid != null && SystemLayout.IsStartingPlanet(scopeGrid.ScopeKey))
            {
                Container town = ContainerRegistry.GetRuntime(scopeGrid.IdOf(SystemLayout.TownChunk));
                if (town != null) container = town;
            }

            if (FindSpawn(container, out position, out rotation)) return;

            // Without a worker, the fallback search is skipped.
            Container grounded = worker != null ? GroundedContainerOn(worker) : null;
            if (grounded != null && grounded != container)
            {
                NebulaLog.Info($"spawn: {container.ContainerId} has no ground under the chosen point; putting {who} in {grounded.ContainerId} instead");
                container = grounded;
                // The second attempt's result is not checked; its pose is used as it stands.
                FindSpawn(container, out position, out rotation);
                return;
            }
            NebulaLog.Warn($"spawn: no grounded container on this worker; {who} starts in {container.ContainerId} at y=0");
        }

        /// <summary>A container on this worker that actually has ground under it (a SpawnPoint stands in one).</summary>
        public static Container GroundedContainerOn(NebulaWorker worker)
        {
            for (int i = 0; i < SpawnPoint.All.Count; i++)
            {
                SpawnPoint spawn = SpawnPoint.All[i];
                if (spawn == null) continue;
                // A spawn point outside any container hierarchy is matched to a container by its
                // position.
                Container owner = spawn.GetComponentInParent<Container>()
                    ?? ContainerRegistry.Find(spawn.transform.position, exceptContainer: null, exceptRuntimeId: 0);
                // The first spawn point that lies in a container owned by this worker decides it,
                // in SpawnPoint.All order.
                if (owner != null && owner.OwnerWorkerId == worker.WorkerId) return owner;
            }
            return null;
        }

        /// <summary>
        /// Drops a point onto the ground via a sweeping raycast, so the pawn stands on whatever
        /// collider is under it (e.g. the corvette hull) instead of a fixed level-collider layer.
        /// Falls back to y=0 when nothing is found within maxDrop.
        /// </summary>
        public static Vector3 SnapToGround(Vector3 from, float maxDrop)
        {
            return SnapToGround(from, maxDrop, out _);
        }

        /// <summary>
        /// As <see cref="SnapToGround(Vector3,float)"/>, reporting whether the ray met ground: churn spawns
        /// must land on a floor they can wire, since Nebula does not persist late spawns.
        /// </summary>
        public static Vector3 SnapToGround(Vector3 from, float maxDrop, out bool grounded)
        {
            // This casts against the default physics scene only.
            return SnapToGround(Physics.defaultPhysicsScene, from, maxDrop, out grounded);
        }

        /// <summary>
        /// Hits beyond 32 along one ray are not seen.
        /// </summary>
        static readonly RaycastHit[] SnapHits = new RaycastHit[32];

        /// <summary>The per-scene twin: physics scenes are per scene, so a spawn in a level container
        /// must cast against its own.</summary>
        public static Vector3 SnapToGround(PhysicsScene scene, Vector3 from, float maxDrop, out bool grounded)
        {
            // Triggers are ignored: a detector pad reports occupancy and is no floor. Pick the nearest
            // remaining hit; the hits land in a reused static array.
            int count = scene.Raycast(from, Vector3.down, SnapHits, maxDrop,
                ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = SnapHits[i];
                // Any collider with a rigidbody is skipped, kinematic or not.
                if (hit.collider.attachedRigidbody != null) continue;
                // Standing on another pawn is no ground.
                if (hit.collider.GetComponentInParent<PlayerController>() != null) continue;
                // Colliders also cover vertical and overhanging faces (a terrain's steep normal points
                // sideways even at the top), and standing on one launched the fresh pawn from the crater
                // rim. Only flat-enough hits are floor.
                if (hit.normal.y < 0.5f) continue;
                // Raycast hits arrive unordered, so the nearest accepted hit is kept.
                if (!found || hit.distance < nearest)
                {
                    nearest = hit.distance;
                    found = true;
                }
            }
            grounded = found;
            // With no floor found, x and z are kept and y is 0.
            return new Vector3(from.x, found ? from.y - nearest : 0f, from.z);
        }

        public override void OnPlayerDespawn(NebulaWorker worker, NetworkIdentity player)
        {
            NebulaLog.Info("player left: " + player.name);
        }
    }
}
