/*
 * Runs a server-side loop for dungeon runs. Each frame, Update polls scope demand for recently
 * occupied runs. Once a second it collects owned dungeon containers into _runs, keyed by scope
 * key, and passes each run through Reconcile. Reconcile checks ownership, counts occupants, pins
 * or unpins the entrance chunk, waits out the settle time, then spawns missing scavengers and
 * crates, restocks crates and extends the run state. Scavenger deaths arrive through
 * OnScavengerFell and are counted with compare-and-set writes that retry on conflict. The
 * Refreshing and Restocking flags on each run stop a second write from starting while one is still
 * pending.
 */
using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    // Server-side keeper of the dungeon runs this worker holds: finds them among the runtime
    // containers, spawns their scavengers and crates, restocks the crates, renews a run's state
    // while someone is inside, and keeps the entrance chunk pinned until the run has stood empty
    // for UnpinAfterSeconds.
    public sealed class DungeonDirector : MonoBehaviour
    {
        /// <summary>
        /// Interval between full reconcile passes; between passes, Update does only the cheap
        /// per-frame demand poll.
        /// </summary>
        private const float ReconcileSeconds = 1f;

        // How long a freshly held container settles before anything is spawned into it.
        private const float SettleSeconds = 2f;

        // How long a run may stand empty before its entrance chunk is unpinned.
        private const float UnpinAfterSeconds = 30f;

        // How many times a fall's count write is retried on conflict.
        private const int FallWriteTries = 4;

        /// <summary>
        /// Set in Awake, so the last director to wake wins; OnDestroy clears it only if it still
        /// points at this one.
        /// </summary>
        public static DungeonDirector Instance { get; private set; }

        /// <summary>
        /// Found lazily in Update from NebulaBootstrap; until it exists, Update does nothing.
        /// </summary>
        private NebulaWorker _worker;
        /// <summary>
        /// Unscaled time at which the next reconcile pass may run.
        /// </summary>
        private float _nextReconcile;

        // Everything this worker holds a dungeon container for, by scope key.
        private sealed class Run
        {
            public DungeonRun Id;
            public Container Container;
            public LocationBlocks Blocks;
            /// <summary>
            /// -1 means the container is not currently held, which re-arms the settle wait;
            /// otherwise it is the unscaled time the hold began.
            /// </summary>
            public float HeldSince = -1;
            /// <summary>
            /// -1 means nobody has been seen inside yet; otherwise it is the last unscaled time a
            /// pass counted an occupant.
            /// </summary>
            public float LastOccupied = -1;
            /// <summary>
            /// Earliest unscaled time Refresh may run again; it only advances after a refresh write
            /// is applied.
            /// </summary>
            public float NextRefresh;
            /// <summary>
            /// True while a refresh compare-and-set is pending, so that only one is in flight per
            /// run.
            /// </summary>
            public bool Refreshing;
            /// <summary>
            /// Marker ids of crates whose restock write is pending; an id in here is skipped until
            /// its callback removes it.
            /// </summary>
            public readonly HashSet<string> Restocking = new HashSet<string>();

            // Whether this run holds a pin on PinnedChunk in PinnedScope's allocator.
            public bool Pinned;
            /// <summary>
            /// Stays empty until the first pin, so the per-frame demand poll skips runs that were
            /// never pinned.
            /// </summary>
            public string PinnedScope = "";
            public Vector3Int PinnedChunk;

            public string Name => Id.ScopeKey;
        }
        /// <summary>
        /// Keyed by DungeonRun.ScopeKey, which is also what Run.Name returns, so Forget can remove
        /// a run by its name.
        /// </summary>
        private readonly Dictionary<string, Run> _runs = new Dictionary<string, Run>();
        /// <summary>
        /// Reconcile can call Forget, which removes from _runs, so passes iterate over this copy
        /// instead of the dictionary.
        /// </summary>
        private readonly List<Run> _scratch = new List<Run>();
        /// <summary>
        /// Warning texts already logged, so a repeated identical warning is written only once.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();

        private void Awake() => Instance = this;
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (_worker == null)
            {
                // Looked up every frame until the bootstrap has a worker.
                _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                if (_worker == null) return;
            }

            // Runs every frame, not once per reconcile, for each run occupied within
            // UnpinAfterSeconds that has pinned a scope.
            foreach (Run run in _runs.Values)
                if (run.LastOccupied >= 0 && Time.unscaledTime - run.LastOccupied < UnpinAfterSeconds && run.PinnedScope.Length > 0)
                    ScopeDemand.Poll(_worker, run.PinnedScope);

            // Throttles the rest of Update to one pass per ReconcileSeconds.
            if (Time.unscaledTime < _nextReconcile) return;
            _nextReconcile = Time.unscaledTime + ReconcileSeconds;

            // Discovery comes first, so a container picked up this pass is reconciled in the same
            // pass.
            FindRuns();
            _scratch.Clear();
            foreach (Run run in _runs.Values) _scratch.Add(run);
            foreach (Run run in _scratch) Reconcile(run);
        }

        // A run is any non-dynamic runtime container this worker owns whose scope key parses as a
        // dungeon run and whose container id is the one derived from that key.
        private void FindRuns()
        {
            foreach (Container container in ContainerRegistry.Runtime)
            {
                // Skips dynamic containers and containers owned by another worker.
                if (container == null || container.IsDynamic || !container.IsOwnedBy(_worker.WorkerId)) continue;
                string scope = container.ScopeKey;
                // The container id must equal the one derived from the parsed key, so other
                // containers sharing a parsable scope key are ignored.
                if (!Dungeons.TryParse(scope, out DungeonRun run) || container.ContainerId != run.ContainerId)
                    continue;

                // A known run keeps its state; only its container reference is replaced with the
                // one found now.
                if (_runs.TryGetValue(scope, out Run held)) { held.Container = container; continue; }

                // Blocks come from Dungeons.BlocksOf when the run is first seen and are not
                // reloaded on later passes.
                var fresh = new Run { Id = run, Container = container, Blocks = Dungeons.BlocksOf(run) };
                _runs[scope] = fresh;
                NebulaLog.Info($"[dungeons] {scope}: this worker holds it ({fresh.Blocks.Spawns.Count} NPCs, {fresh.Blocks.Containers.Count} crates)");
            }
        }

        // The run's container, if this worker still owns it and may apply chunk state to it.
        private Container Held(Run run)
        {
            Container c = run.Container;
            // Ownership alone is not enough: the worker must also be able to apply chunk state for
            // the container locally.
            if (c == null || !c.IsOwnedBy(_worker.WorkerId)) return null;
            return _worker.ChunkStates.CanApplyLocally(c.ContainerId) ? c : null;
        }

        private void Reconcile(Run run)
        {
            Container container = Held(run);
            if (container == null)
            {
                run.HeldSince = -1; // re-arm the settle wait for the next bringup
                // The run is dropped, along with its pin, only when the container is gone or owned
                // elsewhere; if it is owned but state can't be applied locally yet, the run is
                // kept and retried next pass.
                if (run.Container == null || !run.Container.IsOwnedBy(_worker.WorkerId)) Forget(run);
                return;
            }
            if (run.HeldSince < 0) run.HeldSince = Time.unscaledTime;

            // Occupancy and pinning happen before the settle check, so the entrance is pinned even
            // during the settle wait.
            int occupants = Occupants(container.InstanceId);
            if (occupants > 0) run.LastOccupied = Time.unscaledTime;

            KeepWayOut(run, occupants > 0);

            // For example, if the hold began at 50.0 s, spawning and restocking start on the first
            // pass at or after 52.0 s.
            if (Time.unscaledTime - run.HeldSince < SettleSeconds) return;

            long now = ChunkState.NowUnixMs;
            ObjectState? state = Dungeons.StateOf(run.Id);

            // Runs without spawn blocks skip scavenger refilling entirely.
            if (run.Blocks.HasSpawns)
            {
                int posted = 0;

                // Refill exactly the slots that have no live state and nobody standing in them.
                foreach (int slot in LocationDirector.Missing(run.Blocks, state, now,
                             s => FindScavenger(run.Name, s) != null))
                {
                    if (SpawnScavenger(run, run.Blocks.Spawns[slot], container)) posted++;
                }

                if (posted > 0)
                    NebulaLog.Info($"[dungeons] {run.Name}: spawned {posted} scavenger(s); {ScavCampRules.AliveCount(state, run.Blocks.Spawns.Count, now)} of {run.Blocks.Spawns.Count} standing");
            }

            // A crate is spawned whenever ScavCache.Of finds none for this run and marker, so a
            // crate that disappears is spawned again on a later pass.
            foreach (LocationBlocks.Container crate in run.Blocks.Containers)
            {
                ScavCache spawned = ScavCache.Of(run.Name, crate.MarkerId);
                if (spawned == null)
                    SpawnContainer(run, crate, container);

                // Crates that open on clearing are not restocked here; OnCleared stocks them.
                if (!LocationDirector.OpensWhenCleared(run.Blocks, crate))
                    CheckRestock(run, crate, now, occupied: occupants > 0);
            }

            // A run with people inside keeps its state from running out.
            if (occupants > 0 && Time.unscaledTime >= run.NextRefresh)
                Refresh(run, state, now);
        }

        // Occupancy by instance membership: spawned, non-scav players whose identity is in the run's instance.
        private static int Occupants(ulong instanceId)
        {
            // Counts through PlayerController.All, so a player counts only while spawned and not a
            // scavenger.
            int count = 0;
            foreach (PlayerController candidate in PlayerController.All)
            {
                if (candidate == null || !candidate.IsSpawned || candidate.IsScav) continue;
                NetworkIdentity identity = candidate.Identity;
                if (identity != null && identity.InstanceId == instanceId) count++;
            }
            return count;
        }

        // Pins the entrance chunk while the run was occupied within UnpinAfterSeconds, and
        // releases the pin once it has stood empty that long.
        private void KeepWayOut(Run run, bool occupied)
        {
            // For example, with LastOccupied at 100 s the pin holds at 125 s, and this turns false
            // at 130 s.
            bool should = run.LastOccupied >= 0 && Time.unscaledTime - run.LastOccupied < UnpinAfterSeconds;
            if (should && !run.Pinned)
            {
                PlacedLocation host = Dungeons.HostOf(run.Id);
                // With no host, Pinned stays false and the pin is tried again on the next pass.
                if (host == null) return;

                RuntimeGridAllocator allocator = NebulaChunks.AllocatorFor(host.ScopeKey);
                run.PinnedScope = host.ScopeKey;
                run.PinnedChunk = host.Chunk;
                // Pinned is set even when no allocator is found, so that case is not retried until
                // the run unpins.
                allocator?.AddPin(host.Chunk);
                run.Pinned = true;
                NebulaLog.Info($"[dungeons] {run.Name}: keeping {host.ScopeKey} chunk {host.Chunk} (the entrance) leased while it's occupied");
            }
            else if (!should && run.Pinned)
            {
                Unpin(run);
            }
        }

        private void Unpin(Run run)
        {
            // Clearing the flag first means this run is no longer counted as a holder in the loop
            // below.
            if (!run.Pinned) return;
            run.Pinned = false;

            // Never release a chunk another run still holds a pin on.
            foreach (Run other in _runs.Values)
                if (!ReferenceEquals(other, run) && other.Pinned && other.PinnedScope == run.PinnedScope && other.PinnedChunk == run.PinnedChunk) return;

            // Reached only when no other run holds the same scope and chunk.
            NebulaChunks.AllocatorFor(run.PinnedScope)?.RemovePin(run.PinnedChunk);
            NebulaLog.Info($"[dungeons] {run.Name}: nobody inside for {UnpinAfterSeconds:0} s; {run.PinnedScope} chunk {run.PinnedChunk} released to the usual rules");
        }

        private void Forget(Run run)
        {
            // Unpinning before removal means a forgotten run releases its pin instead of leaving
            // it held.
            Unpin(run);
            _runs.Remove(run.Name);
        }

        // Pushes a live run state's expiry out to a full reset period when it is running short.
        private void Refresh(Run run, ObjectState? state, long now)
        {
            // Nothing is written without a live state or while an earlier refresh is still
            // pending.
            if (state == null || !state.Value.IsLiveAt(now) || run.Refreshing) return;

            long next = now + Dungeons.ResetMs;
            // For example, with now at 0 an expiry of ResetMs − 20,000 is skipped, while ResetMs −
            // 40,000 is rewritten to expire at ResetMs.
            if (state.Value.ExpiresAtUnixMs >= next - 30_000) return; // no worthwhile headroom to buy

            run.Refreshing = true;
            // Only the expiry changes; the stored value is carried over unchanged.
            var body = new ObjectState(state.Value.Value, next, null);
            // The write is compared against the state read this pass, so a concurrent change makes
            // it fail without retrying; because NextRefresh stays put, the next pass tries again.
            _worker.ChunkStates.CompareAndSet(run.Id.ContainerId, ScavCampRules.ObjectIdOf(run.Name), state, body,
                result =>
                {
                    run.Refreshing = false;
                    if (result.Outcome == ChunkStateOutcome.Applied)
                        run.NextRefresh = Time.unscaledTime + UnpinAfterSeconds;
                }, 5f);
        }

        private static Scavenger FindScavenger(string runId, int slot)
        {
            foreach (Scavenger existing in Scavenger.All)
            {
                // Matches on the spawned scavenger's slot and on a camp id equal to the run's
                // scope key.
                if (existing != null && existing.IsSpawned && existing.Slot.Value == slot && existing.CampId.Value == runId)
                    return existing;
            }
            return null;
        }

        // A position in the interior's local layout, in world space.
        internal static Vector3 FrameOf(Container container, Vector3 interiorLocal) =>
            container.transform.position + interiorLocal;

        private bool TryPrefabId(GameObject prefab, string what, out ushort prefabId)
        {
            // prefabId stays 0 whenever this returns false.
            prefabId = 0;
            if (prefab != null && TellatiaGameMode.EnsureExtraPrefabs() && NetworkPrefabs.TryGetId(prefab, out prefabId))
                return true;
            WarnOnce(prefab == null ? "no " + what + " prefab on TellatiaGameMode" : prefab.name + " isn't a network prefab");
            return false;
        }

        private bool SpawnScavenger(Run run, LocationBlocks.Spawn spawn, Container container)
        {
            var mode = TellatiaGameMode.Instance;
            // A spawn's own prefab wins; otherwise the game mode's default scavenger prefab is
            // used, if a mode exists.
            GameObject prefab = spawn.Prefab != null ? spawn.Prefab : mode != null ? mode.ScavengerPrefab : null;
            if (!TryPrefabId(prefab, "scavenger", out ushort id)) return false;

            // Lifted a little so the body settles onto the floor.
            Vector3 position = FrameOf(container, spawn.Position) + Vector3.up * 0.2f;
            NetworkIdentity identity = NetworkPrefabs.Instantiate(id, position, spawn.Rotation, container.transform);
            if (identity == null) return false;
            identity.name = $"Scavenger {run.Name}#{spawn.Slot}";

            var scav = identity.GetComponent<Scavenger>();
            var player = identity.GetComponent<PlayerController>();
            // An instantiated object that lacks either component is destroyed, so no half-made
            // scavenger is left behind.
            if (scav == null || player == null)
            {
                WarnOnce(prefab.name + " has no Scavenger or PlayerController");
                UnityEngine.Object.Destroy(identity.gameObject);
                return false;
            }

            // These values link the scavenger to FindScavenger and OnScavengerFell; they are set
            // before the worker takes over the object.
            scav.CampId.Value = run.Name;
            scav.Slot.Value = spawn.Slot;
            player.PlayerName.Value = spawn.DisplayName;

            _worker.SpawnServerDriven(identity, container);
            return true;
        }

        private void SpawnContainer(Run run, LocationBlocks.Container c, Container container)
        {
            var mode = TellatiaGameMode.Instance;
            // The crate's own prefab wins; otherwise the game mode's scav cache prefab is used.
            GameObject prefab = c.Prefab != null ? c.Prefab : mode != null ? mode.ScavCachePrefab : null;
            if (!TryPrefabId(prefab, "scav cache", out ushort id)) return;

            NetworkIdentity instance = NetworkPrefabs.Instantiate(id, FrameOf(container, c.Position), c.Rotation, container.transform);
            if (instance == null) return;

            instance.name = "Container " + run.Name + "/" + c.MarkerId;
            var cache = instance.GetComponent<ScavCache>();
            if (cache == null || cache.Items == null)
            {
                WarnOnce((prefab != null ? prefab.name : "scav cache") + " has no ScavCache and ItemContainer");
                UnityEngine.Object.Destroy(instance.gameObject);
                return;
            }

            cache.CampId.Value = run.Name;
            cache.MarkerId.Value = c.MarkerId;
            cache.OpensWhenCleared.Value = LocationDirector.OpensWhenCleared(run.Blocks, c);
            // The item container's economy id comes from the run name and marker id, the same id
            // StockContainer later fills.
            cache.Items.AssignContainerId(Tellatia.Economy.EconomyIds.LocationContainer(run.Name, c.MarkerId), default(PlayerKey));

            _worker.SpawnServerDriven(instance, container);
            NebulaLog.Info($"[dungeons] {run.Name}: spawned its crate '{c.MarkerId}' ({(cache.IsOpen ? "open" : "locked")})");
        }

        // Restocks a crate whose state is due; while the run is occupied, also rewrites a state
        // whose expiry falls well short of a full reset period.
        private void CheckRestock(Run run, LocationBlocks.Container c, long now, bool occupied)
        {
            ulong objectId = LocationStates.ContainerObjectIdOf(run.Name, c.MarkerId);
            // A missing stored state is passed on as null.
            ObjectState? state = ChunkState.TryGet(run.Id.ContainerId, objectId, out ObjectState stored) ? stored : (ObjectState?)null;
            bool due = LocationDirector.RestockDue(state, now);

            // When no restock is due but the run is occupied and the crate's expiry is more than
            // 30 s short of a full reset from now, the state's expiry is rewritten without
            // stocking the crate.
            bool forged = !due && occupied && state.Value.ExpiresAtUnixMs < now + Dungeons.ResetMs - 30_000;

            if (!due && !forged) return;
            // Add returns false if this crate already has a write pending, so the same crate never
            // has two writes at once.
            if (!run.Restocking.Add(c.MarkerId)) return;

            // Both cases write value 1 with an expiry one reset period from now.
            var next = new ObjectState(1, now + Dungeons.ResetMs, null);
            _worker.ChunkStates.CompareAndSet(run.Id.ContainerId, objectId, state, next, result =>
            {
                run.Restocking.Remove(c.MarkerId);
                // Stocking follows only an applied write that was due; a write that only extends
                // the expiry leaves the loot alone.
                if (result.Outcome != ChunkStateOutcome.Applied || !due) return;
                // The new expiry serves as the generation passed to LocationDirector.Stock.
                StockContainer(run, c, next.ExpiresAtUnixMs, "stocked");
            }, 5f);
        }

        private static void StockContainer(Run run, LocationBlocks.Container c, long generation, string why)
        {
            // The loot list is built by LocationDirector.Stock from the run name, the crate and
            // the generation.
            List<ItemAmount> loot = LocationDirector.Stock(run.Name, c, generation);

            EconomyService.Store.StockContainer(Tellatia.Economy.EconomyIds.LocationContainer(run.Name, c.MarkerId), ScavCache.Spec, loot)
                .Then(r => NebulaLog.Info($"[dungeons] {run.Name}: crate '{c.MarkerId}' {why} with {string.Join(", ", loot)}: {r}"));
        }

        private void WarnOnce(string text)
        {
            if (_warned.Add(text)) NebulaLog.Warn("[dungeons] " + text);
        }

        // Called when a scavenger of a dungeon run dies: drops its loot and counts the fall.
        internal void OnScavengerFell(Scavenger scav, ulong attackerNetId, string attackerName)
        {
            if (!Dungeons.TryParse(scav.CampId.Value, out DungeonRun parsed)) return;
            // A run this worker doesn't hold gets a temporary Run with no container; it is not
            // added to _runs.
            if (!_runs.TryGetValue(parsed.ScopeKey, out Run run))
                run = new Run { Id = parsed, Blocks = Dungeons.BlocksOf(parsed) };

            NebulaLog.Info($"[dungeons] {run.Name}: scavenger #{scav.Slot.Value} fell to {(string.IsNullOrEmpty(attackerName) ? "someone" : attackerName)}");
            LocationDirector.DropLoot(run.Name, run.Blocks.SpawnAt(scav.Slot.Value), scav);

            // The first write is compared against the state as Dungeons.StateOf reads it now.
            RecordFall(run, scav.Slot.Value, Dungeons.StateOf(run.Id), FallWriteTries);
        }

        private void RecordFall(Run run, int slot, ObjectState? seen, int triesLeft)
        {
            if (run.Blocks.SpawnAt(slot) == null) return; // dropped from the layout

            long now = ChunkState.NowUnixMs;
            // AfterFall returning null means there is nothing to write for this fall.
            ObjectState? next = ScavCampRules.AfterFall(seen, slot, run.Blocks.Spawns.Count, now, Dungeons.ResetMs, Dungeons.ResetMs, out bool cleared);
            if (next == null) return;

            _worker.ChunkStates.CompareAndSet(run.Id.ContainerId, ScavCampRules.ObjectIdOf(run.Name), seen, next, result =>
            {
                switch (result.Outcome)
                {
                    case ChunkStateOutcome.Applied:
                        // The cleared flag from AfterFall matters only once the write has been
                        // applied.
                        if (cleared) OnCleared(run, next.Value);
                        break;

                    case ChunkStateOutcome.Conflicted:
                        // Another write landed first: re-derive from the new state, a bounded number of times.
                        if (triesLeft > 1) RecordFall(run, slot, result.HasState ? (ObjectState?)result.State : null, triesLeft - 1);
                        else NebulaLog.Warn($"[dungeons] {run.Name}: gave up counting scavenger #{slot} after {FallWriteTries} conflicts");
                        break;

                    // Any other outcome is logged and not retried.
                    default:
                        NebulaLog.Warn($"[dungeons] {run.Name}: scavenger #{slot}'s fall wasn't counted ({result})");
                        break;
                }
            }, 5f);
        }

        // Every spawn has fallen: stocks the crates that open on clearing and tells the players inside.
        private void OnCleared(Run run, ObjectState state)
        {
            foreach (LocationBlocks.Container crate in run.Blocks.Containers)
                if (LocationDirector.OpensWhenCleared(run.Blocks, crate))
                    StockContainer(run, crate, state.ExpiresAtUnixMs, "stocked");

            DungeonStyle style = Dungeons.StyleOf(run.Id);
            ulong instanceId = run.Id.InstanceId;
            int heard = 0;
            foreach (PlayerController candidate in PlayerController.All)
            {
                // Only spawned non-scavenger players with HasAuthority are notified.
                if (candidate == null || candidate.IsScav || !candidate.IsSpawned || !candidate.HasAuthority) continue;
                NetworkIdentity identity = candidate.Identity;
                if (identity == null || identity.InstanceId != instanceId) continue;
                // The notice always reports 10 minutes, whatever Dungeons.ResetMs is.
                candidate.NotifyCamp(new CampNotice { CampId = run.Name, RepopulatesInMinutes = 10 });
                heard++;
            }
            NebulaLog.Info($"[dungeons] {run.Name} cleared ({style}); told {heard} player(s) inside; resets 10 min after the last of them leaves");
        }

        // One line per run: what's standing, the clock, and who's inside.
        internal string List()
        {
            if (_runs.Count == 0) return "this worker holds no dungeon runs";

            var lines = new List<string>();
            long now = ChunkState.NowUnixMs;
            foreach (Run run in _runs.Values)
            {
                ObjectState? state = Dungeons.StateOf(run.Id);
                int spawns = run.Blocks.Spawns.Count;
                // A cleared run shows "cleared"; otherwise it shows the alive count against the
                // number of spawn slots.
                string standing = ScavCampRules.IsCleared(state, now)
                    ? "cleared"
                    : $"{ScavCampRules.AliveCount(state, spawns, now)} of {spawns} standing";
                // Integer division truncates and Math.Max clamps at zero, so 12,345 ms left shows
                // as 12 s and an expiry already passed shows as 0 s.
                string clock = state != null ? $", resets in {Math.Max(0, (state.Value.ExpiresAtUnixMs - now) / 1000)} s unless someone's inside" : "";
                lines.Add($"{run.Name}: {standing}{clock}; {Occupants(run.Id.InstanceId)} inside");
            }
            return string.Join("\n", lines);
        }
    }
}
