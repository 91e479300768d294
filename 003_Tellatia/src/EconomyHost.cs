using System;
using System.Diagnostics;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Puts the economy on a worker and keeps it there.
    ///
    /// <para>Read <see cref="EconomySettings"/>, connect to the SpacetimeDB store it points at, and if
    /// there is no store at all say so and fall back to the in-memory one —
    /// <em>"changes are not kept"</em> is a sentence a player can act on, a silence is not.
    /// They still play.</para>
    /// </summary>
    public sealed class EconomyHost : MonoBehaviour
    {
        EconomySettings _settings;
        IEconomyBackend _backend;
        /// <summary>
        /// Started with the host and never reset, so ConnectSeconds limits the whole time across
        /// retries, not each attempt.
        /// </summary>
        readonly Stopwatch _since = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no retry is scheduled.
        /// </summary>
        float _retryAt = -1f;
        int _attempts;

        void Start()
        {
            _settings = EconomySettings.Resolve();
            // An in-memory choice with an empty FallbackReason logs as asked-for rather than as a
            // warning.
            if (_settings.InMemory) { UseMemory(_settings.FallbackReason); return; }

            // A build without the SpacetimeDB backend runs on the in-memory store and says so.
            if (!EconomyBackends.Has("spacetimedb"))
            {
                UseMemory("this build has no SpacetimeDB store");
                return;
            }

            NebulaLog.Info($"[economy] connecting to SpacetimeDB {_settings}");
            Connect();
        }

        void Connect()
        {
            _attempts++;
            var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            var items = EconomyService.CatalogSizes();
            _backend = EconomyBackends.Create("spacetimedb", new EconomyConnectionSettings
            {
                Uri = _settings.Uri,
                Database = _settings.Database,
                WorkerSecret = _settings.Secret,
                WorkerLabel = worker != null && !string.IsNullOrEmpty(worker.WorkerId)
                    ? worker.WorkerId : $"worker-{Process.GetCurrentProcess().Id}",
                Items = items,
            });
            // Losing the connection must not leave the worker pointed at a silent store: on every
            // reconnect the watched containers, players, boards and contracts are asked for afresh.
            if (_backend != null) _backend.Reconnected += Rewatch;
        }

        void UseMemory(string reason)
        {
            if (!string.IsNullOrEmpty(reason))
                NebulaLog.Warn($"[economy] SpacetimeDB is not available ({reason}): using the in-memory store. " +
                               "Inventories, crates and wallets are not kept after this session.");
            else
                NebulaLog.Info("[economy] using the in-memory store (asked for with -tellatia-economy memory)");

            var store = new InMemoryEconomyStore(EconomyService.CatalogSizes());
            EconomyService.Router.Attach(store);
        }

        void Rewatch()
        {
            var router = EconomyService.Router;
            NebulaLog.Info($"[economy] reconnected to {router.Description}; watching {router.Watched.Count} containers again");
            foreach (var id in router.Watched) _backend.Watch(id);
            foreach (var player in router.WatchedPlayers) _backend.WatchPlayer(player);
            foreach (var board in router.WatchedBoards) _backend.WatchBoard(board);
            foreach (var owner in router.WatchedContractOwners) _backend.WatchContracts(owner);
        }

        void Update()
        {
            var router = EconomyService.Router;
            // Until the router is attached, this only drives the connection. After that, only
            // router.Tick runs here.
            if (_backend != null && !router.IsAttached)
            {
                _backend.Tick();
                float elapsed = (float)_since.Elapsed.TotalSeconds;
                if (_backend.State == EconomyBackendState.Ready)
                {
                    router.Attach(_backend);
                    NebulaLog.Info($"[economy] using {_backend.Description} (connected in {elapsed:0.0} s, {_attempts} attempt(s)); " +
                        $"{router.Watched.Count} containers watched");
                }
                else if (_backend.State == EconomyBackendState.Failed)
                {
                    // The reason is read before Dispose.
                    string reason = _backend.Problem;
                    _backend.Dispose();
                    _backend = null;
                    // The store refusing this worker is the server saying no, and retrying changes nothing;
                    // an unreachable one (a refused connection too) might be a server that has not come up yet.
                    if (reason.Contains("refused this worker") || elapsed >= EconomySettings.ConnectSeconds) UseMemory(reason);
                    else _retryAt = elapsed + 1f;
                }
                else if (elapsed >= EconomySettings.ConnectSeconds)
                {
                    string reason = string.IsNullOrEmpty(_backend.Problem)
                        ? $"no answer within {EconomySettings.ConnectSeconds:0} s" : _backend.Problem;
                    _backend.Dispose();
                    _backend = null;
                    UseMemory(reason);
                }
            }
            else if (_backend == null && _retryAt >= 0f && _since.Elapsed.TotalSeconds >= _retryAt)
            {
                // Cleared before connecting, so each failure schedules at most one retry.
                _retryAt = -1f;
                Connect();
            }
            else
            {
                router.Tick();
            }
        }

        void OnDestroy()
        {
            _backend?.Dispose();
            _backend = null;
            // Anything still waiting on the router is failed with this reason.
            EconomyService.Router.FailWaiting("the worker is stopping");
        }
    }
}
