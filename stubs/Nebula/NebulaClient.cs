// Stand-in for Nebula's client: connects by logging in to this process's worker (Connecting, Joining, Playing) and tracks the local player.
using System;
using UnityEngine;
using Nebula.World;

namespace Nebula
{
    /// <summary>Where a join stands once playing.</summary>
    public enum JoinState { None, AwaitingSnapshot }

    public sealed class NebulaClient
    {
        public enum State { Disconnected, Connecting, Joining, Playing, Connected = Playing }

        static ulong _lastClientId;

        /// <summary>The connection's id: new for every connection.</summary>
        public ulong ClientId { get; private set; }
        /// <summary>The signed-in account of this connection ("" for a guest).</summary>
        public string Identity { get; private set; } = "";
        public string PlayerName { get; private set; }
        public string AuthToken { get; set; } = "";
        public string SessionToken { get; set; } = "";
        /// <summary>The scope to join (-nebula-scope), read at login.</summary>
        public string ScopeKey { get; set; }
        public NebulaConfig Config => NebulaRuntime.Config;
        /// <summary>A scripted client (-nebula-bot) connects by itself.</summary>
        public bool ConnectsAutomatically { get; }
        /// <summary>True from Connect until Disconnect (or a refusal): dialling, backing off or in.</summary>
        public bool WantsConnection { get; private set; }
        public string LastError { get; private set; } = "";
        public State ConnectionState { get; private set; }
        public JoinState Join { get; private set; }
        public int JoinEstimatedSeconds { get; private set; }
        public string Address { get; private set; } = "127.0.0.1";
        public int Port { get; private set; }

        public NetworkIdentity LocalPlayer { get; private set; }
        public event Action<NetworkIdentity> LocalPlayerSpawned;
        public event Action<NetworkIdentity> EntityDespawned;

        float _nextTry;

        internal NebulaClient()
        {
            PlayerName = CommandLine.Get("nebula-name", "Guest");
            ScopeKey = CommandLine.Get("nebula-scope") ?? "";
            ConnectsAutomatically = CommandLine.Has("nebula-bot");
            AuthToken = CommandLine.Get("nebula-auth-token", "");
        }

        public NetworkIdentity Find(ulong netId) => NebulaHost.Find(netId);

        public void ConnectTo(string address, int port, string name)
        {
            Address = address ?? "";
            Port = port;
            if (!string.IsNullOrEmpty(name)) PlayerName = name;
            Connect();
        }

        public void Connect()
        {
            if (ConnectionState != State.Disconnected) return;
            WantsConnection = true;
            LastError = "";
            ConnectionState = State.Connecting;
            _nextTry = 0f;
        }

        /// <summary>Leaves: the pawn (and whatever else this connection owns) is saved and despawned.</summary>
        public void Disconnect()
        {
            WantsConnection = false;
            if (ConnectionState == State.Disconnected) return;
            NebulaWorker worker = NebulaHost.Worker;
            ulong id = ClientId;
            ConnectionState = State.Disconnected;
            Join = JoinState.None;
            if (worker != null)
                foreach (NetworkIdentity owned in NebulaHost.Spawned)
                    if (owned.OwnerClientId == id)
                    {
                        worker.Despawn(owned, true);
                        NebulaBootstrap.GameMode?.OnPlayerDespawn(worker, owned);
                    }
            LocalPlayer = null;
            NebulaHost.ForgetAudience();
            NebulaLog.Info($"[nebula] client {id} disconnected");
        }

        /// <summary>Per frame: carries a login forward.</summary>
        internal void Update(NebulaWorker worker, NebulaGameMode mode)
        {
            if (ConnectionState == State.Connecting && Time.unscaledTime >= _nextTry) TryLogin(worker);
            if (ConnectionState == State.Joining) TryJoin(worker, mode);
        }

        void TryLogin(NebulaWorker worker)
        {
            if (worker == null || !worker.IsRegistered)
            {
                LastError = $"could not reach {Address}:{Port}";
                _nextTry = Time.unscaledTime + 2f;
                return;
            }
            // This host has no identity provider to check a sign-in token against: a signed-in join is refused.
            if (!string.IsNullOrEmpty(AuthToken))
            {
                LastError = "join rejected: the identity provider cannot verify sign-in tokens on this host";
                WantsConnection = false;
                ConnectionState = State.Disconnected;
                NebulaLog.Warn("[nebula] " + LastError);
                return;
            }
            ClientId = ++_lastClientId;
            Identity = "";
            LastError = "";
            ConnectionState = State.Joining;
            NebulaLog.Info($"[nebula] client {ClientId} '{PlayerName}' logged in to {worker.WorkerId}");
        }

        void TryJoin(NebulaWorker worker, NebulaGameMode mode)
        {
            RuntimeGrid grid = NebulaChunks.GridFor(ScopeKey) ?? NebulaChunkedWorld.BringUp(ScopeKey);
            Container container = grid != null ? ContainerRegistry.GetRuntime(grid.IdOf(grid.Definition.Anchor)) : null;
            if (container == null || mode == null) return;   // the scope (or the game) is not up yet
            ConnectionState = State.Playing;
            Join = JoinState.AwaitingSnapshot;
            JoinEstimatedSeconds = 1;
            ulong id = ClientId;
            bool completed = false;
            PlayerInfo player = new PlayerInfo(id, PlayerName, Identity, ConnectsAutomatically);
            mode.BeginSpawnPlayer(worker, player, container, factory =>
            {
                if (completed) return;
                completed = true;
                if (ClientId != id || ConnectionState != State.Playing) return;   // left meanwhile
                NetworkIdentity pawn = factory != null ? factory() : null;
                if (pawn != null && !pawn.IsSpawned) worker.Spawn(pawn, container, id);
                if (pawn != null && pawn.IsSpawned && LocalPlayer == null && pawn.OwnerClientId == id) BecomeLocalPlayer(pawn);
            });
        }

        internal void OnSpawned(NetworkIdentity identity)
        {
            if (LocalPlayer == null && Join == JoinState.AwaitingSnapshot && ClientId != 0 && identity.OwnerClientId == ClientId)
                BecomeLocalPlayer(identity);
        }

        internal void OnDespawned(NetworkIdentity identity)
        {
            if (identity == LocalPlayer) LocalPlayer = null;
            EntityDespawned?.Invoke(identity);
        }

        void BecomeLocalPlayer(NetworkIdentity pawn)
        {
            LocalPlayer = pawn;
            Join = JoinState.None;
            JoinEstimatedSeconds = 0;
            LocalPlayerSpawned?.Invoke(pawn);
        }
    }
}
