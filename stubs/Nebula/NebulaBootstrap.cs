// Stand-in for Nebula's bootstrap: makes this process's worker and client (a host has both) and runs the 60 Hz network tick.
using System;
using System.Collections.Generic;
using Nebula.World;
using UnityEngine;

namespace Nebula
{
    public sealed class NebulaBootstrap : MonoBehaviour
    {
        public static NebulaBootstrap Instance { get; private set; }

        /// <summary>The settings to run with; empty: Resources/NebulaConfig, else defaults.</summary>
        public NebulaConfig Config;

        public NebulaWorker Worker { get; private set; }
        public NebulaClient Client { get; private set; }
        public RunPlan RunPlan { get; } = new RunPlan();

        /// <summary>The scene's game mode, found once the worker starts.</summary>
        internal static NebulaGameMode GameMode { get; private set; }

        const float TickSeconds = 1f / NetworkTime.TickRate;
        const int MaxTicksPerFrame = 8;
        const float SaveEverySeconds = 5f;
        float _accumulator, _nextSave;
        bool _started;

        void Awake()
        {
            Instance = this;
            NebulaRuntime.Config = Config != null ? Config : NebulaConfig.Load() ?? ScriptableObject.CreateInstance<NebulaConfig>();
            bool server = NebulaRuntime.IsServer, client = NebulaRuntime.IsClient;
            RunPlan.Player = server && client ? EditorPlayer.MultiplayerHost : server ? EditorPlayer.Server : EditorPlayer.Client;
            if (server) Worker = new NebulaWorker(CommandLine.Get("nebula-worker-id", "w1"), 0, !CommandLine.Has("nebula-no-persistence"));
            if (client) Client = new NebulaClient();
            NebulaHost.Worker = Worker;
            NebulaHost.Client = Client;
        }

        void Update()
        {
            if (!_started) StartUp();
            NebulaHost.RunLater();
            Worker?.Update();
            Client?.Update(Worker, GameMode);

            _accumulator += Time.deltaTime;
            int ticks = 0;
            while (_accumulator >= TickSeconds && ticks++ < MaxTicksPerFrame)
            {
                _accumulator -= TickSeconds;
                Tick(TickSeconds);
            }
            if (_accumulator >= TickSeconds) _accumulator = 0f;   // too far behind: the rest is dropped

            if (Worker != null && Worker.Persistence != null && Time.unscaledTime >= _nextSave)
            {
                _nextSave = Time.unscaledTime + SaveEverySeconds;
                Worker.Persistence.SaveDirty(false);
            }
        }

        void StartUp()
        {
            _started = true;
            GameMode = FindAnyObjectByType<NebulaGameMode>();
            if (GameMode == null) NebulaLog.Error("[nebula] no NebulaGameMode in the scene: players cannot spawn");
            if (Worker != null)
            {
                Worker.IsRegistered = true;
                Worker.MeshReady = true;
                NebulaLog.Info($"[nebula] worker {Worker.WorkerId} started ({(Client != null ? "host" : "server")})");
                GameMode?.OnWorkerStarted(Worker);
            }
            if (Client != null && Client.ConnectsAutomatically) Client.Connect();
        }

        void Tick(float dt)
        {
            uint tick = ++NetworkTime.Tick;
            List<NetworkIdentity> entities = NebulaHost.Spawned;
            foreach (NetworkIdentity identity in entities)
            {
                if (identity == null || !identity.IsSpawned) continue;
                NebulaChunks.Follow(identity);
                identity.RefreshContainer();
                foreach (NetworkBehaviour behaviour in identity.Behaviours)
                    if (behaviour != null && identity.IsSpawned) behaviour.PredictTick(tick, dt);
            }
            foreach (NetworkIdentity identity in entities)
                if (identity != null && identity.IsSpawned && identity.HasAuthority)
                    foreach (NetworkBehaviour behaviour in identity.Behaviours)
                        if (behaviour != null && identity.IsSpawned) behaviour.NetworkTick(tick, dt);
            FlushSync(tick, entities);
        }

        /// <summary>Sends dirty sync state to the local client when it is in the audience (a full state on joining it);
        /// the client's copy reads it, then the behaviour hears OnSyncStateSent.</summary>
        void FlushSync(uint tick, List<NetworkIdentity> entities)
        {
            bool inWorld = NebulaHost.ClientInWorld;
            ulong clientId = Client != null ? Client.ClientId : 0;
            NetworkIdentity pawn = Client != null ? Client.LocalPlayer : null;
            foreach (NetworkIdentity identity in entities)
            {
                if (identity == null || !identity.IsSpawned) continue;
                foreach (NetworkBehaviour b in identity.Behaviours)
                {
                    if (b == null || !b.HasSyncState) continue;
                    bool member = inWorld && InAudience(b, identity, clientId, pawn, tick);
                    if (member && (!b.SyncMember || b.SyncDirty)) Send(b, tick, !b.SyncMember);
                    else if (b.SyncDirty) { b.SyncDirty = false; b.OnSyncStateSent(); }   // sent to nobody
                    if (!member && b.SyncMember && !identity.HasAuthority) b.OnSyncStateCleared();
                    b.SyncMember = member;
                }
            }
        }

        static void Send(NetworkBehaviour b, uint tick, bool full)
        {
            NetworkWriter writer = new NetworkWriter(64);
            b.WriteSyncState(writer, full);
            b.SyncDirty = false;
            b.ReadSyncState(new NetworkReader(writer.ToArray()), tick, full);
            b.OnSyncStateSent();
        }

        static bool InAudience(NetworkBehaviour b, NetworkIdentity identity, ulong clientId, NetworkIdentity pawn, uint tick)
        {
            bool owner = identity.OwnerClientId != 0 && identity.OwnerClientId == clientId;
            switch (b.SyncAudience)
            {
                case SyncAudience.Owner: return owner;
                case SyncAudience.Interested: return owner || (pawn != null && pawn.ScopeKey == identity.ScopeKey && pawn.InstanceId == identity.InstanceId);
                default:
                    if (owner && b.SyncAudience == SyncAudience.OwnerPlus) return true;
                    uint every = Math.Max(1u, b.SyncAudienceRefreshTicks);
                    return b.SyncMember && tick % every != 0 ? true : b.IsInSyncAudience(clientId, pawn);
            }
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            if (Worker != null && Worker.Persistence != null) Worker.Persistence.SaveDirty(true);
            Instance = null;
            GameMode = null;
            NebulaHost.Reset();
            NebulaChunks.Reset();
            ChunkState.Tables.Clear();
            ContainerRegistry.Reset();
            NetworkPrefabs.Reset();
            NebulaRuntime.Reset();
            NetworkTime.Tick = 0;
        }
    }

    /// <summary>The one process's shared state: the spawned entities, the worker and client, and work deferred to the next frame.</summary>
    static class NebulaHost
    {
        internal static NebulaWorker Worker;
        internal static NebulaClient Client;
        static readonly Dictionary<ulong, NetworkIdentity> ByNetId = new Dictionary<ulong, NetworkIdentity>();
        static readonly List<NetworkIdentity> Order = new List<NetworkIdentity>();
        static List<Action> _later = new List<Action>();
        static ulong _lastNetId;

        internal static ulong NextNetId() => ++_lastNetId;
        internal static ulong LocalClientId => Client != null ? Client.ClientId : 0;
        internal static bool ClientInWorld => Client != null && Client.ConnectionState == NebulaClient.State.Playing;

        /// <summary>A copy of the spawned entities, in spawn order.</summary>
        internal static List<NetworkIdentity> Spawned => new List<NetworkIdentity>(Order);

        internal static NetworkIdentity Find(ulong netId) => ByNetId.TryGetValue(netId, out NetworkIdentity identity) ? identity : null;

        internal static void Add(NetworkIdentity identity)
        {
            ByNetId[identity.NetId] = identity;
            Order.Add(identity);
        }

        internal static void Remove(NetworkIdentity identity)
        {
            ByNetId.Remove(identity.NetId);
            Order.Remove(identity);
        }

        /// <summary>The client left: it is in no audience until it joins again.</summary>
        internal static void ForgetAudience()
        {
            foreach (NetworkIdentity identity in Order)
                foreach (NetworkBehaviour b in identity.Behaviours) if (b != null) b.SyncMember = false;
        }

        /// <summary>Runs an action at the start of the next frame (a reply that crosses the network).</summary>
        internal static void Later(Action action) => _later.Add(action);

        internal static void RunLater()
        {
            if (_later.Count == 0) return;
            List<Action> due = _later;
            _later = new List<Action>();
            foreach (Action action in due) action();
        }

        internal static void Reset()
        {
            Worker = null;
            Client = null;
            ByNetId.Clear();
            Order.Clear();
            _later = new List<Action>();
            _lastNetId = 0;
        }
    }
}
