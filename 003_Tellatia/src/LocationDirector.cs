using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Keeps every placed location THIS worker holds online: its respawn markers keep scavengers present,
    /// and it restocks a location's restocking containers once their timer runs out.
    ///
    /// Only the client HOLDING a location's chunk applies work to it: a fall toward a clear and a restock
    /// are compare-and-swaps on the chunk's recorded state, and the rewards of a clear go to the players
    /// that witnessed it.
    /// </summary>
    public sealed class LocationDirector : MonoBehaviour
    {
        // Mesh-wide runtime override of the cleared-camp repopulation time, in SECONDS (0 = each marker's
        // own). Applies to every camp cleared after it lands.
        public const string RepopulateSecondsSetting = "tellatia.campRepopulateSeconds";

        const float ReconcileSeconds = 1f;
        // A worker can be handed a chunk before this worker's registry has it; check a few seconds later.
        const float SettleSeconds = 3f;

        // A camp's defenders take up any fight within this of the one hitting them, even ones who never saw it.
        const int FallWriteTriesPlaceholderGuard = 0;
        /// <summary>
        /// Compared squared against the distance, so 60 means a squared distance of 3,600.
        /// </summary>
        const float AlertRadius = 60f;

        // A fall is recorded with a compare-and-swap, retried this many times on conflicts.
        const int FallWriteTries = 4;

        NebulaWorker _worker;
        Site[] _sites;
        float _nextReconcile;

        // Locations stamped onto a generated location cell, by id. Reconciled on the same timer as the
        // hand-placed sites.
        readonly Dictionary<string, Site> _generated = new Dictionary<string, Site>();
        readonly List<Site> _generatedList = new List<Site>();
        /// <summary>
        /// Each distinct warning text is logged once for the director's lifetime.
        /// </summary>
        readonly HashSet<string> _warned = new HashSet<string>();

        public static LocationDirector Instance { get; private set; }

        // Everything reconciled FOR one location: its markers, the chunk that has them, and the container
        // markers being restocked on the control plane (so a slow write isn't started twice).
        sealed class Site
        {
            public PlacedLocation Location;
            public LocationBlocks Blocks;
            public string ChunkId;
            public ulong ObjectId;
            /// <summary>
            /// -1 means the chunk isn't held now.
            /// </summary>
            public float HeldSince = -1f;
            /// <summary>
            /// Network ids that hurt or felled a defender. They are credited with the clear even
            /// when far away.
            /// </summary>
            public readonly HashSet<ulong> Attackers = new();
            /// <summary>
            /// Marker ids with a restock write in flight. Each is removed in that write's callback.
            /// </summary>
            public readonly HashSet<string> Restocking = new();

            // The location's own id, the key every other file keys it by.
            public string Id => Location.Id;

            public string Name => Location.Camp != null ? Location.Camp.ZoneName : Location.DisplayName;
        }

        void Awake() => Instance = this;

        void OnDestroy()
        {
            // Only the live instance clears the static, so destroying a second director leaves the
            // first in place.
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // The worker is looked up lazily. Until the bootstrap has one, nothing runs.
            if (_worker == null)
            {
                _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                if (_worker == null) return;
            }

            // Hand-placed sites are gathered once, on the first update with a worker. A location
            // added later isn't picked up, and one without markers is skipped.
            if (_sites == null)
            {
                var all = new List<Site>();
                foreach (PlacedLocation location in Locations.All)
                {
                    LocationBlocks blocks = LocationBlocks.Of(location);
                    if (blocks.IsEmpty) continue;
                    all.Add(new Site
                    {
                        Location = location,
                        Blocks = blocks,
                        ChunkId = LocationStates.ChunkContainerId(location),
                        ObjectId = LocationStates.ObjectIdOf(location),
                    });
                }
                _sites = all.ToArray();
                NebulaLog.Info($"[locations] director: {_sites.Length} location(s) with markers: " +
                    string.Join(", ", Array.ConvertAll(_sites, s => $"{s.Id} ({s.Blocks.Spawns.Count} NPCs, {s.Blocks.Containers.Count} containers)")));
            }

            // Reconciles at most once per ReconcileSeconds of unscaled time. The next run is timed
            // from now, so a long frame never causes a burst of catch-up runs.
            if (Time.unscaledTime < _nextReconcile) return;
            _nextReconcile = Time.unscaledTime + ReconcileSeconds;

            foreach (Site site in _sites) Reconcile(site);

            // Settlements in generated cells this worker holds: find them and reconcile them with the rest.
            FindGenerated();
            foreach (Site site in _generatedList) Reconcile(site);
        }

        /// <summary>
        /// Adopts every settlement inside a generated location cell whose chunk this worker holds.
        /// </summary>
        void FindGenerated()
        {
            foreach (Container chunk in ContainerRegistry.Runtime)
            {
                // Only chunks this worker owns, on a valid planet, and mapped to a coordinate of a
                // grid that owns them.
                if (chunk == null || !chunk.IsOwnedBy(_worker.WorkerId)) continue;
                PlanetRef planet = SystemLayout.PlanetOf(chunk.ScopeKey);
                if (!planet.IsValid) continue;
                RuntimeGrid grid = NebulaChunks.GridFor(chunk.ScopeKey);
                if (grid == null || !grid.Owns(chunk) || !grid.TryCoordOf(chunk.RuntimeId, out Vector3Int coord)) continue;
                foreach (Settlement settlement in Settlements.InChunk(planet, coord)) AddGenerated(settlement.Location);
            }
        }

        Site AddGenerated(PlacedLocation location)
        {
            if (location == null) return null;
            // Each settlement is adopted once per id. Empty ones are remembered as well, so later
            // scans don't rebuild them.
            if (_generated.TryGetValue(location.Id, out Site existing)) return existing;
            LocationBlocks blocks = LocationBlocks.Of(location);
            var site = new Site
            {
                Location = location,
                Blocks = blocks,
                ChunkId = LocationStates.ChunkContainerId(location),
                ObjectId = LocationStates.ObjectIdOf(location),
            };
            _generated[location.Id] = site;
            // Only settlements with markers join the reconciled list.
            if (!blocks.IsEmpty)
            {
                _generatedList.Add(site);
                NebulaLog.Info($"[locations] director: settlement {location.Id} ({location.Generated?.KindId}, " +
                    $"{location.Prefab.name}) at {location.Point.x:0}, {location.Point.y:0}: " +
                    $"{blocks.Spawns.Count} NPCs, {blocks.Containers.Count} containers");
            }
            return site;
        }

        Site Find(string locationId)
        {
            // Nothing resolves before the first site scan.
            if (_sites == null || string.IsNullOrEmpty(locationId)) return null;
            foreach (Site s in _sites) if (s.Id == locationId) return s;
            if (_generated.TryGetValue(locationId, out Site known)) return known;
            // A settlement not seen by the last scan: adopt it.
            return Settlements.IsGeneratedId(locationId) ? AddGenerated(Settlements.Find(locationId)?.Location) : null;
        }

        // The chunk container this worker holds with its content loaded, or null. A chunk whose state
        // can't be applied locally counts as not held.
        Container HeldChunk(Site site)
        {
            Container container = ContainerRegistry.FindById(site.ChunkId);
            // Content must be loaded and the chunk's state applicable here. Otherwise no work is
            // done on it.
            if (container == null || !container.IsOwnedBy(_worker.WorkerId) || !NebulaWorld.IsContentLoaded(container)) return null;
            if (!_worker.ChunkStates.CanApplyLocally(site.ChunkId)) return null;
            return container;
        }

        /// <summary>
        /// The spawn slots that should be alive by the recorded state but have no scavenger present, in
        /// marker order.
        /// </summary>
        public static List<int> Missing(LocationBlocks blocks, ObjectState? state, long nowUnixMs, Func<int, bool> present)
        {
            var missing = new List<int>();
            // Null blocks give no missing slots. A null presence check counts every alive slot as
            // missing.
            if (blocks == null) return missing;
            foreach (LocationBlocks.Spawn spawn in blocks.Spawns)
            {
                if (!ScavCampRules.IsAlive(state, spawn.Slot, nowUnixMs)) continue;
                if (present != null && present(spawn.Slot)) continue;
                missing.Add(spawn.Slot);
            }
            return missing;
        }

        /// <summary>Whether a container opens only once the camp is cleared — as its marker says, on a
        /// location with spawns.</summary>
        public static bool OpensWhenCleared(LocationBlocks blocks, LocationBlocks.Container container)
        {
            // A location without spawns never has a container that waits for a clear, whatever its
            // marker says.
            if (blocks == null || !blocks.HasSpawns) return false;
            if (container?.Marker != null) return container.Marker.OpensWhenCleared;
            return false;
        }

        /// <summary>
        /// Whether a container's restock timer has run out: an expired state holds nothing live and a
        /// missing one has never been written.
        /// </summary>
        public static bool RestockDue(ObjectState? timer, long nowUnixMs) => timer == null || !timer.Value.IsLiveAt(nowUnixMs);

        /// <summary>How long between a container's restocks, in milliseconds (its <c>RestockMinutes</c>,
        /// floored at a second).</summary>
        public static long RestockMs(LocationBlocks blocks, LocationBlocks.Container container)
        {
            // Without blocks the marker's own minutes are used, and without a marker 20 minutes.
            float minutes = blocks != null ? blocks.RestockMinutesOf(container) : container?.Marker != null ? container.Marker.RestockMinutes : 20f;
            // Floored at one second. 20 minutes gives 1,200,000 ms; 0.005 minutes gives 300 ms,
            // raised to 1,000.
            return Math.Max(1000L, (long)Math.Round(minutes * 60000.0));
        }

        /// <summary>The stock a container's loot table rolls for one round: seeded by
        /// <see cref="LootSeed"/> from the location, marker and generation, so the same round always rolls
        /// the same items. Empty without a loot table.</summary>
        public static List<ItemAmount> Stock(string locationId, LocationBlocks.Container container, long generation)
        {
            var table = container?.Loot;
            // No loot table means an empty stock. The seed is fixed by location, marker and
            // generation.
            if (table == null) return new List<ItemAmount>();
            return table.Roll(LootSeed.Of(locationId, container.MarkerId, generation));
        }

        // Reconciles a site against its chunk's recorded state: top the camp up with whoever it's missing,
        // spawn its containers and restock the restocking ones. Runs only on the worker that holds the chunk.
        void Reconcile(Site site)
        {
            Container chunk = HeldChunk(site);
            // A chunk not held here resets the settle timer. Nothing is spawned or restocked for
            // it.
            if (chunk == null) { site.HeldSince = -1f; return; }

            if (site.HeldSince < 0) site.HeldSince = Time.unscaledTime;
            // Act only after holding the chunk continuously for SettleSeconds. Losing it resets
            // the wait.
            if (Time.unscaledTime - site.HeldSince < SettleSeconds) return;

            long now = ChunkState.NowUnixMs;

            if (site.Blocks.HasSpawns)
            {
                ObjectState? state = LocationStates.StateOf(site.Location);
                int total = site.Blocks.Spawns.Count;

                // With no recorded state the camp is back to full: forget its attackers, unless a defender
                // is still fighting.
                if (state == null && site.Attackers.Count > 0 && !AnyFighting(site)) site.Attackers.Clear();

                int spawned = 0;
                foreach (int slot in Missing(site.Blocks, state, now, s => FindScavenger(site.Id, s) != null))
                {
                    // Slot numbers are used here as indexes into Spawns.
                    if (SpawnScavenger(site, site.Blocks.Spawns[slot], chunk)) spawned++;
                }
                // Logged only when at least one scavenger actually spawned.
                if (spawned > 0)
                {
                    NebulaLog.Info($"[camps] {site.Id}: spawned {spawned} scavenger(s); " +
                        $"{ScavCampRules.AliveCount(state, total, now)} of {total} standing");
                }
            }

            foreach (LocationBlocks.Container c in site.Blocks.Containers)
            {
                // One cache per marker: spawn it if it isn't there yet.
                if (ScavCache.Of(site.Id, c.MarkerId) == null) SpawnContainer(site, c, chunk);

                // A camp's loot cache is stocked by its clear and never restocked.
                if (!OpensWhenCleared(site.Blocks, c)) CheckRestock(site, c, now);
            }
        }

        static Scavenger FindScavenger(string locationId, int slot)
        {
            foreach (Scavenger scav in Scavenger.All)
            {
                if (scav != null && scav.IsSpawned && scav.Slot.Value == slot && scav.CampId.Value == locationId) return scav;
            }
            return null;
        }

        /// <summary>
        /// Only scavengers this worker has authority over count as fighting.
        /// </summary>
        static bool AnyFighting(Site site)
        {
            foreach (Scavenger scav in Scavenger.All)
            {
                if (scav != null && scav.IsSpawned && scav.HasAuthority && scav.CampId.Value == site.Id && scav.Brain.IsFighting) return true;
            }
            return false;
        }

        bool TryPrefabId(GameObject prefab, string what, out ushort prefabId)
        {
            prefabId = 0;
            if (prefab != null && TellatiaGameMode.EnsureExtraPrefabs() && NetworkPrefabs.TryGetId(prefab, out prefabId)) return true;
            WarnOnce(prefab == null
                ? $"no {what} prefab on TellatiaGameMode (Tellatia > Scavs > Build Scav Prefabs)"
                : $"{prefab.name} isn't a network prefab");
            return false;
        }

        /// <summary>
        /// One scavenger, with its camp and slot, spawned at its marker onto the server driver.
        /// </summary>
        bool SpawnScavenger(Site site, LocationBlocks.Spawn spawn, Container container)
        {
            TellatiaGameMode placeholders = TellatiaGameMode.Instance;
            GameObject prefab = spawn.Prefab != null ? spawn.Prefab : placeholders != null ? placeholders.ScavengerPrefab : null;
            if (!TryPrefabId(prefab, "scavenger", out ushort prefabId)) return false;

            // The marker's position is converted into the worker's current frame before instantiation.
            Vector3 point = SystemLayout.ToFrame(NebulaChunks.GridFor(site.Location.ScopeKey), spawn.Position) + Vector3.up * 0.2f;
            // Parented under the chunk's container, so the scavenger lives with that chunk.
            NetworkIdentity identity = NetworkPrefabs.Instantiate(prefabId, point, spawn.Rotation, container.transform);
            if (identity == null) return false;

            identity.name = $"Scavenger {site.Id}#{spawn.Slot}";
            var scav = identity.GetComponent<Scavenger>();
            var pawn = identity.GetComponent<PlayerController>();
            if (scav == null || pawn == null)
            {
                WarnOnce($"{prefab.name} has no Scavenger or PlayerController: only scavengers can be spawned");
                // Destroyed before it is handed to the server driver.
                Destroy(identity.gameObject);
                return false;
            }

            // Camp and slot are set before the spawn call, so the instance carries them from the
            // start. FindScavenger matches on exactly these values.
            scav.CampId.Value = site.Id;
            scav.Slot.Value = spawn.Slot;
            pawn.PlayerName.Value = spawn.DisplayName;
            _worker.SpawnServerDriven(identity, container);
            return true;
        }

        /// <summary>One of a location's containers onto the server driver, tied to its economy container.</summary>
        void SpawnContainer(Site site, LocationBlocks.Container c, Container container)
        {
            TellatiaGameMode placeholders = TellatiaGameMode.Instance;
            GameObject prefab = c.Prefab != null ? c.Prefab : placeholders != null ? placeholders.ScavCachePrefab : null;
            if (!TryPrefabId(prefab, "scav cache", out ushort prefabId)) return;

            // The position is converted into the worker's current frame.
            RuntimeGrid grid = NebulaChunks.GridFor(site.Location.ScopeKey);
            NetworkIdentity identity = NetworkPrefabs.Instantiate(prefabId, SystemLayout.ToFrame(grid, c.Position), c.Rotation, container.transform);
            if (identity == null) return;

            identity.name = "Container " + site.Id + "/" + c.MarkerId;
            var cache = identity.GetComponent<ScavCache>();
            if (cache == null || cache.Items == null)
            {
                WarnOnce(prefab.name + " has no ScavCache and ItemContainer: it can't be a location's container");
                Destroy(identity.gameObject);
                return;
            }

            cache.CampId.Value = site.Id;
            cache.MarkerId.Value = c.MarkerId;
            cache.OpensWhenCleared.Value = OpensWhenCleared(site.Blocks, c);
            // Stamped on the instance before it spawns.
            cache.Items.AssignContainerId(EconomyIds.LocationContainer(site.Id, c.MarkerId));
            _worker.SpawnServerDriven(identity, container);
            NebulaLog.Info($"[camps] {site.Id}: spawned its container '{c.MarkerId}' ({(cache.IsOpen ? "open" : "locked")})");
        }

        /// <summary>
        /// Restocks a container whose restock timer has run out: one compare-and-swap refreshes the timer,
        /// and the winner stocks the next round (deterministic in the location, marker and new expiry).
        /// </summary>
        void CheckRestock(Site site, LocationBlocks.Container c, long now)
        {
            ulong objectId = LocationStates.ContainerObjectIdOf(site.Id, c.MarkerId);
            ObjectState? state = ChunkState.TryGet(site.ChunkId, objectId, out ObjectState s) ? s : null;
            // Add runs only once the timer is due, and returns false while a write for this marker
            // is still in flight, so one restock is never started twice.
            if (!RestockDue(state, now) || !site.Restocking.Add(c.MarkerId)) return;

            long ms = RestockMs(site.Blocks, c);
            // The new expiry is both the next restock time and the generation the loot is rolled
            // from. With now = 1,000,000 and a 20-minute interval, the expiry and the seed
            // generation are both 2,200,000.
            var next = new ObjectState(1u, now + ms, null);
            _worker.ChunkStates.CompareAndSet(site.ChunkId, objectId, state, next, result =>
            {
                // The marker is released before the outcome is checked, so a failed or raced write
                // is tried again on a later reconcile.
                site.Restocking.Remove(c.MarkerId);
                if (result.Outcome != ChunkStateOutcome.Success) return;
                StockContainer(site, c, next.ExpiresAtUnixMs, "restocked");
            }, 5f);
        }

        /// <summary>
        /// Stocks a container's next round of loot in the economy store. The round is deterministic in the
        /// location, marker and generation.
        /// </summary>
        static void StockContainer(Site site, LocationBlocks.Container c, long generation, string why)
        {
            List<ItemAmount> loot = Stock(site.Id, c, generation);
            EconomyService.Store.StockContainer(EconomyIds.LocationContainer(site.Id, c.MarkerId), ScavCache.Spec, loot)
                .Then(r => NebulaLog.Info($"[camps] {site.Id}: container '{c.MarkerId}' {why} with " +
                    $"{string.Join(", ", loot)}: {r}"));
        }

        void WarnOnce(string text)
        {
            if (_warned.Add(text)) NebulaLog.Warn("[camps] " + text);
        }

        // Scav hooks: a defender gets hurt (its camp remembers the attacker, and every campmate in earshot
        // takes the fight up), and a scav falls.
        internal void OnScavengerHurt(Scavenger scav, ulong attackerNetId, Vector3 from)
        {
            Site site = Find(scav.CampId.Value);
            // An attacker id of 0 is never recorded, and AlertCamp ignores it.
            if (site != null && attackerNetId != 0) site.Attackers.Add(attackerNetId);
            AlertCamp(scav, attackerNetId, from);
        }

        /// <summary>Calls the campmates within the alert radius that this worker has authority over onto
        /// a target.</summary>
        internal void AlertCamp(Scavenger scav, ulong targetNetId, Vector3 at)
        {
            if (scav == null || targetNetId == 0) return;
            Vector3 self = scav.transform.position;
            foreach (Scavenger other in Scavenger.All)
            {
                // Only campmates this worker has authority over are alerted.
                if (other == null || other == scav || !other.IsSpawned || !other.HasAuthority) continue;
                if (other.CampId.Value != scav.CampId.Value) continue;
                if ((other.transform.position - self).sqrMagnitude > AlertRadius * AlertRadius) continue;
                other.AlertFromCampmate(targetNetId, at);
            }
        }

        internal void OnScavengerFell(Scavenger scav, ulong attackerNetId, string attackerName)
        {
            // A dungeon run's scavengers are handed off whole. No camp state is recorded here for
            // them.
            if (Dungeons.IsRun(scav.CampId.Value))
            {
                DungeonDirector.Instance?.OnScavengerFell(scav, attackerNetId, attackerName);
                return;
            }
            Site site = Find(scav.CampId.Value);
            if (site == null) return;

            if (attackerNetId != 0) site.Attackers.Add(attackerNetId);
            NebulaLog.Info($"[camps] {site.Id}: scavenger #{scav.Slot.Value} fell to {(string.IsNullOrEmpty(attackerName) ? "someone" : attackerName)}");
            // Loot drops before the fall is written and whatever the write's outcome, so a fall
            // that isn't counted still drops its pouch.
            DropLoot(site, scav);
            // The state passed in is the one known locally when the scavenger falls, and it is the
            // expected value of the compare-and-swap.
            RecordFall(site, scav.Slot.Value, LocationStates.StateOf(site.Location), FallWriteTries);
        }

        /// <summary>
        /// Drops a pouch of the fallen scavenger's marker loot where it fell.
        /// </summary>
        void DropLoot(Site site, Scavenger scav)
        {
            DropLoot(site.Id, site.Blocks.SpawnAt(scav.Slot.Value), scav);
        }

        /// <summary>
        /// Drops one spawn marker's loot where its scavenger fell: a pouch of whatever its Drop table rolled
        /// (seeded by the location, marker, slot and the scavenger's network id), stocked on its own
        /// container before the pouch spawns. Nothing drops when the roll is empty.
        /// </summary>
        internal static void DropLoot(string locationId, LocationBlocks.Spawn spawn, Scavenger scav)
        {
            // A spawn without a marker or without a Drop table drops nothing.
            if (spawn?.Drop == null || scav == null) return;

            // The scavenger's network id is part of the seed. It is what varies the roll between
            // scavengers of the same marker and slot.
            ulong seed = LootSeed.Of(locationId, $"{spawn.MarkerId}#{spawn.Slot}", (long)scav.NetId);
            List<ItemAmount> loot = spawn.Drop.Roll(seed);
            if (loot.Count == 0) return;
            PlayerController pawn = scav.Pawn;
            Vector3 feet = scav.transform.position;
            // Cast from 1.5 above the feet, 4 down, so ground up to 2.5 below the feet is found.
            // With no hit the pouch lands at the feet.
            var start = new Vector3(feet.x, feet.y + 1.5f, feet.z);
            Vector3 drop = pawn.Identity.PhysicsScene.Raycast(start, Vector3.down, out RaycastHit hit, 4f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : feet;
            // The facing comes from the same seed as the loot, so one roll always gives the same
            // facing.
            float yaw = (float)(new LootRandom(seed).NextDouble() * 360.0);
            var pouch = ItemPouch.Create(drop, Quaternion.Euler(0, yaw, 0));
            if (pouch == null || pouch.Items == null) return;
            pouch.Items.AssignContainerId(EconomyIds.NewRandom());
            pouch.Items.AttachToStore();
            ContainerId peer = pouch.Items.ContainerIdOf(0);
            Container spawnOn = pawn.Container;
            // A loot container with no owning player and one cubic metre of capacity.
            ContainerSpec spec = new ContainerSpec(ContainerKind.Pouch, default(PlayerKey),
                EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres(1f)), 0);
            EconomyService.Store.StockContainer(peer, spec, loot).Then(r =>
            {
                // The pouch may be gone by the time the store answers.
                if (pouch == null) return;
                if (r.Ok)
                {
                    pouch.Items.PrimeFromStore();
                    // A pouch that fails to spawn falls through to the cleanup below.
                    if (pouch.Spawn(spawnOn)) return;
                }
                else NebulaLog.Warn($"[camps] {locationId}: a scavenger's loot wasn't stocked ({r}); no pouch");
                // No spawned pouch owns this container, so delete it.
                EconomyService.Store.DeleteContainer(peer, null);
                pouch.Items.DetachFromStore();
                Destroy(pouch.gameObject);
            });
        }

        /// <summary>
        /// Records one more dead scavenger in the camp's recorded state with a compare-and-swap: a raced
        /// write is retried against whatever state the conflict returned, so the same scavenger is never
        /// counted twice and a camp another worker has since cleared isn't revived.
        /// </summary>
        void RecordFall(Site site, int slot, ObjectState? seen, int triesLeft)
        {
            LocationBlocks.Spawn spawn = site.Blocks.SpawnAt(slot);
            if (spawn == null) return;
            long now = ChunkState.NowUnixMs;
            // The regroup window comes from the marker's minutes and the camp's repopulation time.
            long campMs = RepopulateMs(site);
            long regroupMs = ScavCampRules.RegroupMs(site.Blocks.RegroupMinutesOf(spawn), campMs);
            ObjectState? next = ScavCampRules.AfterFall(seen, slot, site.Blocks.Spawns.Count, now, regroupMs, campMs, out bool cleared);
            // When AfterFall yields nothing to write, the fall isn't recorded.
            if (next == null) return;

            _worker.ChunkStates.CompareAndSet(site.ChunkId, site.ObjectId, seen, next, result =>
            {
                switch (result.Outcome)
                {
                    case ChunkStateOutcome.Success:
                        // Only the writer whose swap succeeds runs the clear, and it runs it once,
                        // so a raced or retried fall never credits a clear twice.
                        if (cleared) OnCleared(site, next.Value);
                        break;
                    case ChunkStateOutcome.Conflict:
                        // A conflict retries against the state the conflict returned, or against
                        // no state when it returned none. Four tries means the first write plus
                        // three retries, after which the fall goes uncounted.
                        if (triesLeft > 1) RecordFall(site, slot, result.HasState ? result.State : (ObjectState?)null, triesLeft - 1);
                        else NebulaLog.Warn($"[camps] {site.Id}: gave up counting scavenger #{slot} after {FallWriteTries} conflicts");
                        break;
                    default:
                        NebulaLog.Warn($"[camps] {site.Id}: scavenger #{slot}'s fall wasn't counted ({result})");
                        break;
                }
            }, 5f);
        }

        long RepopulateMs(Site site)
        {
            // The mesh-wide override is read fresh per clear; a camp's own minutes are the fallback.
            string seconds = _worker != null ? _worker.ControlPlane.GetSetting(RepopulateSecondsSetting) : null;
            return ScavCampRules.RepopulateMs(site.Blocks.RepopulateMinutes, seconds);
        }

        /// <summary>
        /// Handles a camp's clear: stocks its containers that open when cleared, credits the players nearby
        /// or among its attackers, records the clear in the economy store and notifies those players.
        /// </summary>
        void OnCleared(Site site, ObjectState state)
        {
            long now = ChunkState.NowUnixMs;
            // The clear id comes from the site and its expiry, so every path that reports this
            // same clear produces the same id.
            string clearId = ScavCampRules.ClearId(site.Id, state.ExpiresAtUnixMs);
            LocationStates.RecordClear(site.Id, state.ExpiresAtUnixMs);
            // Rounded up and floored at one minute. An expiry 90,000 ms away gives 1.5, reported
            // as 2 min; one already past gives 1 min.
            int minutes = (int)Math.Max(1, Math.Ceiling((state.ExpiresAtUnixMs - now) / 60000.0));

            // The clear's own loot: stock the containers that open when the camp is cleared.
            foreach (LocationBlocks.Container c in site.Blocks.Containers)
            {
                // The generation is the clear's expiry, so each clear rolls its own stock and the
                // same clear always rolls the same items.
                if (OpensWhenCleared(site.Blocks, c)) StockContainer(site, c, state.ExpiresAtUnixMs, "stocked");
            }

            string scopeKey = site.Location.ScopeKey;
            Vector3 center = SystemLayout.ToFrame(NebulaChunks.GridFor(scopeKey), site.Location.Ground);
            // The camp's credit radius, squared.
            float creditRadius = site.Location.Definition.CreditRadius;
            // Squared, to compare against squared distances. A radius of 50 gives 2,500.
            float range = creditRadius * creditRadius;

            // Players in the same scope that are close by OR among the camp's attackers.
            var witnesses = new List<CampWitness>();
            var witnessPawns = new List<PlayerController>();
            foreach (PlayerController other in PlayerController.All)
            {
                // Scavengers, unspawned pawns and players in another scope are never witnesses.
                if (other == null || other.IsScav || !other.IsSpawned || other.Identity.ScopeKey != scopeKey) continue;
                bool nearby = other.Identity.ToScope(other.transform.position) - center is { sqrMagnitude: var d } && d <= range;
                if (!nearby && !site.Attackers.Contains(other.NetId)) continue;

                var crewOf = new List<string>();
                foreach (CrewRoster.SummaryMember member in other.CrewMembers) crewOf.Add(member.Identity);
                witnesses.Add(new CampWitness(other.CrewIdentity, other.CrewId.Value, crewOf));
                witnessPawns.Add(other);
            }
            // Attackers are dropped only after the witnesses are collected. A later clear of the
            // repopulated camp counts only new attackers.
            site.Attackers.Clear();
            // The credited identities and each one's payees.
            List<CampCredit> credits = ScavCampRules.Credits(witnesses);

            // Notices are built before the clear is recorded: the active kill contracts on THIS camp each
            // witness this worker has authority over finishes, with the share of their reward.
            var notices = new List<(PlayerController pawn, CampNotice notice)>();
            foreach (PlayerController pawn in witnessPawns)
            {
                // Only pawns this worker has authority over get a notice.
                if (!pawn.HasAuthority) continue;
                var notice = new CampNotice { CampId = site.Id, RepopulatesInMinutes = minutes };
                PlayerContracts contracts = pawn.Contracts;
                // The share's denominator is the payee count of the credit whose owner holds these
                // contracts, at least 1. It is 1 when no credit matches. With 3 payees, a
                // 300-credit contract adds ContractRules.Share(300, 3).
                int shareDen = 1;
                foreach (CampCredit c in credits)
                {
                    if (contracts != null && c.Owner.Equals(contracts.Owner)) shareDen = Math.Max(1, c.Payees.Count);
                }
                // An owner of None finishes no contracts.
                if (contracts != null && !contracts.Owner.IsNone)
                {
                    // Active kill contracts naming THIS camp (its clear is what finishes them).
                    foreach (ContractInfo con in contracts.Active)
                    {
                        if (con == null || con.Kind != ContractKind.ClearCamp || con.Target != site.Id) continue;
                        notice.ContractsFinished++;
                        notice.CreditsEach += ContractRules.Share(con.RewardCredits, shareDen);
                        // Only the first finished contract that carries a blueprint names it.
                        if (string.IsNullOrEmpty(notice.Blueprint) && con.HasBlueprint) notice.Blueprint = con.RewardBlueprint;
                    }
                }
                notice.Payees = shareDen;
                notices.Add((pawn, notice));
            }

            NebulaLog.Info($"[camps] {site.Id} cleared ({clearId}); repopulates in {minutes} min; credited {credits.Count} owner(s): {string.Join(", ", credits)}");

            // The clear is recorded once under its clear id, with the credits it pays.
            EconomyService.Store.ClearCamp(site.Id, clearId, credits).Then(r =>
            {
                NebulaLog.Info($"[camps] {site.Id}: clear recorded: {r}");
                foreach ((PlayerController pawn, CampNotice notice) in notices)
                {
                    // The pawn may have been destroyed before the store answered.
                    if (pawn == null) continue;
                    // The clear didn't pay out: report no finished contracts.
                    if (!r.Ok)
                    {
                        // A failed clear still notifies every player, but with nothing finished or
                        // paid.
                        notice.ContractsFinished = 0;
                        notice.CreditsEach = 0;
                        notice.Blueprint = "";
                    }
                    pawn.NotifyCamp(notice);
                }
            });
        }

        /// <summary>
        /// Describes the restock timers of a location's restocking containers: their interval when the
        /// chunk's state isn't known here, otherwise when each restocks next.
        /// </summary>
        internal static string RestockText(PlacedLocation location, LocationBlocks blocks, long now)
        {
            var parts = new List<string>();
            string chunkId = LocationStates.ChunkContainerId(location);
            foreach (LocationBlocks.Container c in blocks.Containers)
            {
                if (OpensWhenCleared(blocks, c)) continue;
                // Whole seconds, truncated: 90,500 ms shows as 90 s.
                long cooldown = RestockMs(blocks, c) / 1000;
                // Without this chunk's state here, only the interval can be told.
                if (!ChunkState.Holds(chunkId)) { parts.Add($"{c.MarkerId} restocks every {cooldown} s"); continue; }
                // A timer that isn't live restocks on the next reconcile of whoever holds the
                // chunk.
                bool stocked = ChunkState.TryGet(chunkId, LocationStates.ContainerObjectIdOf(location.Id, c.MarkerId), out ObjectState s) && s.IsLiveAt(now);
                parts.Add(stocked
                    ? $"{c.MarkerId} restocks in {Math.Max(0, (s.ExpiresAtUnixMs - now) / 1000)} s (every {cooldown} s)"
                    : $"{c.MarkerId} restocks when next loaded (every {cooldown} s)");
            }
            return string.Join(", ", parts);
        }

        static string RestockText(Site site, long now) => RestockText(site.Location, site.Blocks, now);

        List<Site> Listed()
        {
            // The system's camps first, then the other sites with spawns, then the generated settlements.
            var camps = new List<Site>();
            foreach (ScavCampSite definition in SystemLayout.Camps)
            {
                Site site = Find(definition.Id);
                if (site != null && site.Blocks.HasSpawns) camps.Add(site);
            }
            foreach (Site site in _sites)
            {
                // Hand-placed sites already listed as system camps aren't listed twice.
                if (site.Blocks.HasSpawns && !camps.Contains(site)) camps.Add(site);
            }
            foreach (Site site in _generatedList)
            {
                if (site.Blocks.HasSpawns) camps.Add(site);
            }
            return camps;
        }

        /// <summary>The camps as 'camps' numbers them (null before the first site scan).</summary>
        internal ScavCampSite[] ListedCamps() =>
            _sites == null ? null : Listed().ConvertAll(s => s.Location.Camp ?? new ScavCampSite(s.Location)).ToArray();

        string List()
        {
            var sb = new StringBuilder();
            long now = ChunkState.NowUnixMs;
            List<Site> camps = Listed();

            for (int i = 0; i < camps.Count; i++)
            {
                Site site = camps[i];
                PlacedLocation location = site.Location;
                bool held = HeldChunk(site) != null;
                // Holding the chunk and knowing its state are separate. A camp is shown as not
                // loaded only when neither is true.
                bool holds = LocationStates.IsKnown(location);
                ObjectState? state = LocationStates.StateOf(location);
                int total = site.Blocks.Spawns.Count;

                string standing = !holds && !held
                    ? "not loaded here"
                    : ScavCampRules.IsCleared(state, now)
                        ? $"cleared, repopulates in {Math.Max(0, (state.Value.ExpiresAtUnixMs - now) / 1000)} s"
                        : $"{ScavCampRules.AliveCount(state, total, now)} of {total} standing" +
                          (state != null ? $", back to full in {Math.Max(0, (state.Value.ExpiresAtUnixMs - now) / 1000)} s" : "");

                sb.Append($"{i + 1}. {site.Id} near {site.Name} on {location.Planet.Name} at {location.Point.x:0}, {location.Point.y:0}: " +
                    $"{standing}; repopulates {RepopulateMs(site) / 1000} s after a clear" +
                    $"{(held ? " (this worker holds it)" : "")}");
                string restocks = RestockText(site, now);
                if (restocks.Length > 0) sb.Append("; ").Append(restocks);
                if (i < camps.Count - 1) sb.Append('\n');
            }

            // With no camps the list is a fixed line.
            return sb.Length > 0 ? sb.ToString() : "no scav camps";
        }

        // Stages the mesh-wide repopulation override, lists the camps, or repopulates / defeats one camp now.
        internal string DevCommand(CampCommand command, string campId, float value, PlayerController caller)
        {
            // No commands run before the worker and the site list exist.
            if (_worker == null || _sites == null) return "the location director isn't running yet";

            if (command == CampCommand.RepopulateSeconds)
            {
                // Zero or less is stored as "0", which restores each marker's own time.
                // InvariantCulture keeps the decimal point a '.' on every locale.
                string text = value > 0 ? value.ToString("0.###", CultureInfo.InvariantCulture) : "0";
                _worker.ControlPlane.SetSetting(RepopulateSecondsSetting, text);
                return value > 0
                    ? $"cleared camps now repopulate after {text} s (mesh-wide; camps cleared before keep their time)"
                    : $"cleared camps repopulate after their own time again (their spawn markers')";
            }

            if (command == CampCommand.List) return List();

            // Looked up as a system camp first, then as any location. An unknown name resolves to
            // no site.
            string id = SystemLayout.FindCamp(campId)?.Id ?? Locations.Find(campId)?.Id;
            Site site = Find(id);
            if (site == null || !site.Blocks.HasSpawns) return $"no scav camp '{campId}' ('camps' lists them)";

            switch (command)
            {
                case CampCommand.Repopulate:
                    // Whoever holds the camp's chunk brings its scavengers back on their next reconcile.
                    _worker.ChunkStates.Clear(site.ChunkId, site.ObjectId, r =>
                        NebulaLog.Info($"[camps] {site.Id}: repopulate asked by {(caller != null ? caller.PlayerName.Value : "?")}: {r}"), 5f);
                    // The reply comes before the clear has been applied anywhere.
                    return $"{site.Id}: repopulating (its scavengers stand again within a few seconds of whoever holds its chunk seeing it)";

                case CampCommand.Kill:
                    // Defeats the standing scavengers this worker has authority over; the others are counted.
                    int slain = 0;
                    int away = 0;
                    // The loop walks a copy, since a kill can change Scavenger.All.
                    foreach (Scavenger scav in new List<Scavenger>(Scavenger.All))
                    {
                        if (scav == null || !scav.IsSpawned || scav.CampId.Value != site.Id || scav.IsDead) continue;
                        // Scavengers on another worker aren't damaged, only counted.
                        if (!scav.HasAuthority) { away++; continue; }
                        Vector3 from = caller != null ? caller.transform.position : scav.transform.position;
                        if (scav.Pawn.ApplyDamage(10000f, caller != null ? caller.NetId : 0, caller != null ? caller.PlayerName.Value : "", from, false) == PlayerController.HitOutcome.Kill) slain++;
                    }
                    return $"{site.Id}: defeated {slain} scavenger(s)" +
                        (away > 0 ? $"; {away} are on another worker (go closer)" : "") +
                        (slain == 0 && away == 0 ? " (none standing here: is the camp loaded, or cleared?)" : "");
            }

            return "unknown camp command";
        }
    }
}
