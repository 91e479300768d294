// Stand-in for Nebula's client: connects by logging in to this process's worker (Connecting, Joining, Playing) and tracks the local player;
// the host may add players on connections of their own and act as any of them (AddPlayer, ActAs).
using System;
using System.Collections.Generic;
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

        /// <summary>One player's connection to this process's worker: the first one, and those the host adds (`join NAME`).</summary>
        sealed class Connection
        {
            internal ulong ClientId;
            internal string Identity = "", PlayerName, AuthToken = "", SessionToken = "", ScopeKey, LastError = "", Address = "127.0.0.1";
            internal bool WantsConnection;
            internal State ConnectionState;
            internal JoinState Join;
            internal int JoinEstimatedSeconds, Port;
            internal NetworkIdentity LocalPlayer;
            /// <summary>RPCs that reached this client while the host acted as another; run when it acts as this one.</summary>
            internal readonly List<Action> Inbox = new List<Action>();
        }

        readonly List<Connection> _connections = new List<Connection>();
        /// <summary>The connection the host acts as: the one this client's members, IsOwner, the UI and the input see.</summary>
        Connection _acting;
        /// <summary>The connection being served (the acting one, but for the per-frame login of each).</summary>
        Connection _c;

        /// <summary>The connection's id: new for every connection.</summary>
        public ulong ClientId { get => _c.ClientId; private set => _c.ClientId = value; }
        /// <summary>The signed-in account of this connection ("" for a guest).</summary>
        public string Identity { get => _c.Identity; private set => _c.Identity = value; }
        public string PlayerName { get => _c.PlayerName; private set => _c.PlayerName = value; }
        public string AuthToken { get => _c.AuthToken; set => _c.AuthToken = value; }
        public string SessionToken { get => _c.SessionToken; set => _c.SessionToken = value; }
        /// <summary>The scope to join (-nebula-scope), read at login.</summary>
        public string ScopeKey { get => _c.ScopeKey; set => _c.ScopeKey = value; }
        public NebulaConfig Config => NebulaRuntime.Config;
        /// <summary>A scripted client (-nebula-bot) connects by itself.</summary>
        public bool ConnectsAutomatically { get; }
        /// <summary>True from Connect until Disconnect (or a refusal): dialling, backing off or in.</summary>
        public bool WantsConnection { get => _c.WantsConnection; private set => _c.WantsConnection = value; }
        public string LastError { get => _c.LastError; private set => _c.LastError = value; }
        public State ConnectionState { get => _c.ConnectionState; private set => _c.ConnectionState = value; }
        public JoinState Join { get => _c.Join; private set => _c.Join = value; }
        public int JoinEstimatedSeconds { get => _c.JoinEstimatedSeconds; private set => _c.JoinEstimatedSeconds = value; }
        public string Address { get => _c.Address; private set => _c.Address = value; }
        public int Port { get => _c.Port; private set => _c.Port = value; }

        public NetworkIdentity LocalPlayer { get => _c.LocalPlayer; private set => _c.LocalPlayer = value; }
        public event Action<NetworkIdentity> LocalPlayerSpawned;
        public event Action<NetworkIdentity> EntityDespawned;

        float _nextTry;

        internal NebulaClient()
        {
            _connections.Add(_acting = _c = new Connection());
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
            _c.Inbox.Clear();
            NebulaHost.ForgetAudience();
            NebulaLog.Info($"[nebula] client {id} disconnected");
        }

        /// <summary>Stand-in only: another player logs in on a connection of its own, to the scope this client joins;
        /// the worker spawns it through the game mode as any join. The host acts as it with ActAs. False: a player of
        /// that name is here already.</summary>
        public bool AddPlayer(string name)
        {
            if (Named(name) != null) return false;
            Connection c = new Connection { PlayerName = name, ScopeKey = _acting.ScopeKey };
            _connections.Add(c);
            Serve(c, Connect);
            return true;
        }

        Connection Named(string name) => _connections.Find(x => string.Equals(x.PlayerName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Stand-in only: from now on this client is the named player's connection (its members, IsOwner, the
        /// RPCs it hears, the UI and the input); what reached that player meanwhile arrives now. False: no such player.</summary>
        public bool ActAs(string name)
        {
            Connection c = Named(name);
            if (c == null) return false;
            _acting = _c = c;
            NebulaHost.ForgetAudience();
            if (c.LocalPlayer != null) LocalPlayerSpawned?.Invoke(c.LocalPlayer);
            List<Action> inbox = new List<Action>(c.Inbox);
            c.Inbox.Clear();
            foreach (Action rpc in inbox) rpc();
            return true;
        }

        /// <summary>An RPC to clients: every player in the world (0) or one, within radius metres of `at` (0: any distance).
        /// The acting client runs it now; another runs it when the host acts as it.</summary>
        internal void Deliver(ulong onlyClientId, Vector3 at, float radius, Action call)
        {
            foreach (Connection c in _connections.ToArray())
            {
                if (c.ConnectionState != State.Playing || (onlyClientId != 0 && c.ClientId != onlyClientId)) continue;
                if (radius > 0f && c.LocalPlayer != null && (c.LocalPlayer.transform.position - at).sqrMagnitude > radius * radius) continue;
                if (c == _acting) call();
                else c.Inbox.Add(call);
            }
        }

        /// <summary>A player in the world on one of this process's connections.</summary>
        internal bool IsPlaying(ulong clientId) =>
            clientId != 0 && _connections.Exists(c => c.ClientId == clientId && c.ConnectionState == State.Playing);

        internal string IdentityOf(ulong clientId) => clientId != 0 ? _connections.Find(c => c.ClientId == clientId)?.Identity ?? "" : "";

        /// <summary>Runs an action for one connection: this client's members read and write its state meanwhile.</summary>
        void Serve(Connection c, Action action)
        {
            Connection was = _c;
            _c = c;
            try { action(); }
            finally { _c = was; }
        }

        /// <summary>Per frame: carries each connection's login forward.</summary>
        internal void Update(NebulaWorker worker, NebulaGameMode mode)
        {
            foreach (Connection c in _connections.ToArray())
                Serve(c, () =>
                {
                    if (ConnectionState == State.Connecting && Time.unscaledTime >= _nextTry) TryLogin(worker);
                    if (ConnectionState == State.Joining) TryJoin(worker, mode);
                });
        }

        void TryLogin(NebulaWorker worker)
        {
            if (worker == null || !worker.IsRegistered)
            {
                LastError = $"could not reach {Address}:{Port}";
                _nextTry = Time.unscaledTime + 2f;
                return;
            }
            // A signed-in join: the gateway checks the token (Gateway.cs), and its subject is this client's identity.
            string identity = "";
            if (!string.IsNullOrEmpty(AuthToken) && (identity = Gateway.Admit(AuthToken, Config, out string refusal)) == null)
            {
                LastError = "join rejected: " + refusal;
                WantsConnection = false;
                ConnectionState = State.Disconnected;
                NebulaLog.Warn("[nebula] " + LastError);
                return;
            }
            ClientId = ++_lastClientId;
            Identity = identity;
            LastError = "";
            ConnectionState = State.Joining;
            NebulaLog.Info($"[nebula] client {ClientId} '{PlayerName}' logged in to {worker.WorkerId}" + (identity.Length > 0 ? $" as account {identity}" : ""));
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
            Connection joining = _c;
            PlayerInfo player = new PlayerInfo(id, PlayerName, Identity, ConnectsAutomatically);
            mode.BeginSpawnPlayer(worker, player, container, factory => Serve(joining, () =>
            {
                if (completed) return;
                completed = true;
                if (ClientId != id || ConnectionState != State.Playing) return;   // left meanwhile
                NetworkIdentity pawn = factory != null ? factory() : null;
                if (pawn != null && !pawn.IsSpawned) worker.Spawn(pawn, container, id);
                if (pawn != null && pawn.IsSpawned && LocalPlayer == null && pawn.OwnerClientId == id) BecomeLocalPlayer(pawn);
            }));
        }

        internal void OnSpawned(NetworkIdentity identity)
        {
            foreach (Connection c in _connections)
                if (c.LocalPlayer == null && c.Join == JoinState.AwaitingSnapshot && c.ClientId != 0 && identity.OwnerClientId == c.ClientId)
                    Serve(c, () => BecomeLocalPlayer(identity));
        }

        internal void OnDespawned(NetworkIdentity identity)
        {
            foreach (Connection c in _connections) if (identity == c.LocalPlayer) c.LocalPlayer = null;
            EntityDespawned?.Invoke(identity);
        }

        void BecomeLocalPlayer(NetworkIdentity pawn)
        {
            LocalPlayer = pawn;
            Join = JoinState.None;
            JoinEstimatedSeconds = 0;
            if (_c == _acting) LocalPlayerSpawned?.Invoke(pawn);
        }
    }
}
