// Stand-in for Nebula's NetworkBehaviour and PredictedBehaviour: lifecycle callbacks, RPC sends, sync and persistent state hooks.
using System;
using System.Reflection;
using UnityEngine;

namespace Nebula
{
    /// <summary>Who receives a behaviour's sync state.</summary>
    public enum SyncAudience { Owner, OwnerPlus, Nearby, Interested }

    /// <summary>Runs on the entity's authority; sent by the owning client.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute { }

    /// <summary>Runs on clients: every client in range (ClientRpc) or the owner only (OwnerRpc).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
        /// <summary>Only clients whose player is within this many metres hear it (0: every client).</summary>
        public float Radius { get; set; }
    }

    /// <summary>Runs on whoever has authority over the entity.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AuthorityRpcAttribute : Attribute { }

    /// <summary>A NetworkVariable field whose value is saved into the entity's record and restored from it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistAttribute : Attribute { }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity _identity;
        public NetworkIdentity Identity => _identity != null ? _identity : (_identity = GetComponentInParent<NetworkIdentity>());

        public Container Container => Identity != null ? Identity.Container : null;
        public ulong NetId => Identity != null ? Identity.NetId : 0;
        public byte BehaviourIndex { get; internal set; }
        public bool IsSpawned => Identity != null && Identity.IsSpawned;
        public bool HasAuthority => Identity != null && Identity.HasAuthority;
        public bool IsOwner => IsSpawned && Identity.OwnerClientId != 0 && NebulaHost.LocalClientId == Identity.OwnerClientId;
        public bool IsServer => NebulaRuntime.IsServer;
        public bool IsClient => NebulaRuntime.IsClient;

        // ---- lifecycle ----
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedAuthority() { }
        public virtual void OnLostAuthority() { }
        public virtual void NetworkTick(uint tick, float deltaTime) { }
        public virtual void OnContainerChanged(Container previous, Container current) { }
        public virtual void OnOriginShifted(Vector3 delta) { }

        /// <summary>Called every tick before NetworkTick; predicted behaviours gather input and simulate here.</summary>
        internal virtual void PredictTick(uint tick, float deltaTime) { }

        // ---- sync state ----
        internal bool SyncDirty, SyncMember, SyncEverSent;

        public virtual bool HasSyncState => false;
        public virtual SyncAudience SyncAudience => SyncAudience.Interested;
        public virtual uint SyncAudienceRefreshTicks => 15;
        protected internal virtual bool IsInSyncAudience(ulong clientId, NetworkIdentity pawn) => true;
        public virtual void WriteSyncState(NetworkWriter writer, bool full) { }
        public virtual void ReadSyncState(NetworkReader reader, uint tick, bool full) { }
        protected internal virtual void OnSyncStateSent() { }
        public virtual void OnSyncStateCleared() { }

        /// <summary>Sends this behaviour's sync state at the end of the tick.</summary>
        public void MarkSyncDirty() => SyncDirty = true;

        // ---- handover and persistence ----
        public virtual void WriteHandoverState(NetworkWriter writer) { }
        public virtual void ReadHandoverState(NetworkReader reader) { }
        public virtual void WritePersistentState(NetworkWriter writer) { }
        public virtual void ReadPersistentState(NetworkReader reader) { }

        public void MarkPersistDirty()
        {
            PersistentEntity persistent = Identity != null ? Identity.Persistent : null;
            if (persistent != null) persistent.MarkDirty();
        }

        // ---- RPC sends: in one process the call goes straight to the receiving copy ----
        enum Route { Server, Authority, Owner, Clients }

        /// <summary>Server and authority RPCs run on this (the authority's) copy; owner and client RPCs reach the clients
        /// in the world (the owner's, or those within the attribute's radius): the acting one now, another when the host acts as it.</summary>
        void Send(Route route, Delegate rpc, Action call)
        {
            if (!IsSpawned) return;
            if (route == Route.Server || route == Route.Authority)
            {
                if (HasAuthority) call();
                return;
            }
            NebulaClient client = NebulaHost.Client;
            if (client == null || (route == Route.Owner && Identity.OwnerClientId == 0)) return;
            ClientRpcAttribute attribute = route == Route.Clients ? rpc.Method.GetCustomAttribute<ClientRpcAttribute>() : null;
            client.Deliver(route == Route.Owner ? Identity.OwnerClientId : 0, transform.position, attribute != null ? attribute.Radius : 0f, call);
        }

        protected internal void ServerRpc(Action rpc) => Send(Route.Server, rpc, rpc);
        protected internal void ServerRpc<T1>(Action<T1> rpc, T1 a) => Send(Route.Server, rpc, () => rpc(Wire<T1>.Copy(a)));
        protected internal void ServerRpc<T1, T2>(Action<T1, T2> rpc, T1 a, T2 b) => Send(Route.Server, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b)));
        protected internal void ServerRpc<T1, T2, T3>(Action<T1, T2, T3> rpc, T1 a, T2 b, T3 c) => Send(Route.Server, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b), Wire<T3>.Copy(c)));

        protected internal void AuthorityRpc(Action rpc) => Send(Route.Authority, rpc, rpc);
        protected internal void AuthorityRpc<T1>(Action<T1> rpc, T1 a) => Send(Route.Authority, rpc, () => rpc(Wire<T1>.Copy(a)));
        protected internal void AuthorityRpc<T1, T2>(Action<T1, T2> rpc, T1 a, T2 b) => Send(Route.Authority, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b)));
        protected internal void AuthorityRpc<T1, T2, T3>(Action<T1, T2, T3> rpc, T1 a, T2 b, T3 c) => Send(Route.Authority, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b), Wire<T3>.Copy(c)));
        protected internal void AuthorityRpc<T1, T2, T3, T4>(Action<T1, T2, T3, T4> rpc, T1 a, T2 b, T3 c, T4 d) => Send(Route.Authority, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b), Wire<T3>.Copy(c), Wire<T4>.Copy(d)));

        protected internal void OwnerRpc(Action rpc) => Send(Route.Owner, rpc, rpc);
        protected internal void OwnerRpc<T1>(Action<T1> rpc, T1 a) => Send(Route.Owner, rpc, () => rpc(Wire<T1>.Copy(a)));
        protected internal void OwnerRpc<T1, T2>(Action<T1, T2> rpc, T1 a, T2 b) => Send(Route.Owner, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b)));
        protected internal void OwnerRpc<T1, T2, T3>(Action<T1, T2, T3> rpc, T1 a, T2 b, T3 c) => Send(Route.Owner, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b), Wire<T3>.Copy(c)));

        protected internal void ClientRpc(Action rpc) => Send(Route.Clients, rpc, rpc);
        protected internal void ClientRpc<T1>(Action<T1> rpc, T1 a) => Send(Route.Clients, rpc, () => rpc(Wire<T1>.Copy(a)));
        protected internal void ClientRpc<T1, T2>(Action<T1, T2> rpc, T1 a, T2 b) => Send(Route.Clients, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b)));
        protected internal void ClientRpc<T1, T2, T3>(Action<T1, T2, T3> rpc, T1 a, T2 b, T3 c) => Send(Route.Clients, rpc, () => rpc(Wire<T1>.Copy(a), Wire<T2>.Copy(b), Wire<T3>.Copy(c)));
    }

    /// <summary>A behaviour simulated tick by tick from an input: the owner gathers it, the authority simulates.</summary>
    public abstract class PredictedBehaviour<TInput> : NetworkBehaviour
        where TInput : struct, INetworkInput, INetworkSerializable
    {
        /// <summary>True while a client re-simulates after a correction; one process never replays.</summary>
        public bool IsReplaying { get; private set; }

        TInput _lastInput;

        protected internal virtual TInput GatherInput() => default;
        protected internal virtual TInput GatherServerInput(uint tick) => default;
        protected internal abstract void Simulate(uint tick, in TInput input, float dt);
        protected internal virtual void WriteState(NetworkWriter writer) { }
        protected internal virtual void ReadState(NetworkReader reader) { }

        internal override void PredictTick(uint tick, float deltaTime)
        {
            if (!HasAuthority) return;
            TInput input;
            if (IsOwner) _lastInput = input = Wire<TInput>.Copy(GatherInput());   // the owner's row, as the server receives it
            else if (Identity.IsServerDriven) input = GatherServerInput(tick);
            else if (NebulaHost.Client != null && NebulaHost.Client.IsPlaying(Identity.OwnerClientId))
                input = _lastInput;                                      // a player the host does not act as now sends what it last sent
            else return;                                                 // no input from an absent owner
            Simulate(tick, in input, deltaTime);
        }
    }
}
