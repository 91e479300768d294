// Stand-in for Nebula's worker (server side): spawning and despawning, worker messages, entity requests and transfers, all in this process.
using System;
using System.Collections.Generic;
using Nebula.World;
using UnityEngine;

namespace Nebula
{
    public enum Delivery { Reliable, ReliableOrdered, Unreliable }

    /// <summary>What happens to the entities a despawned carrier holds.</summary>
    public enum CargoPolicy
    {
        /// <summary>Riders are set down in the container the carrier stood in.</summary>
        SetDown,
        /// <summary>Cargo (entities no client owns) goes with the carrier and is saved aboard it.</summary>
        WithCarrier,
    }

    public enum EntityRequestStatus
    {
        Ok, Answered = Ok,
        NoSuchEntity, NotFound = NoSuchEntity,
        NoHandler,
        TimedOut,
        Busy,
        Unavailable,
    }

    public readonly struct EntityRequestResult
    {
        public readonly EntityRequestStatus Status;
        public readonly byte[] Reply;

        public EntityRequestResult(EntityRequestStatus status, byte[] reply)
        {
            Status = status;
            Reply = reply ?? Array.Empty<byte>();
        }

        public override string ToString() => Status + " (" + Reply.Length + " bytes)";
    }

    /// <summary>An entity's move into another container, prepared and then committed.</summary>
    public sealed class InstanceTransfer
    {
        public NetworkIdentity Entity { get; internal set; }
        public Container Destination { get; internal set; }
        /// <summary>Why the transfer failed, or null.</summary>
        public string Error { get; internal set; }
        /// <summary>The destination holds a place for the entity: it can be committed.</summary>
        public bool Ready { get; internal set; }
        /// <summary>Committed, failed or expired.</summary>
        public bool Finished { get; internal set; }
    }

    public sealed class NebulaWorker
    {
        public string WorkerId { get; }
        public ushort WorkerIndex { get; }
        /// <summary>The control plane knows this worker (from its first frame on).</summary>
        public bool IsRegistered { get; internal set; }
        public bool MeshReady { get; internal set; }
        public uint CurrentTick => NetworkTime.Tick;
        public IControlPlane ControlPlane { get; }
        /// <summary>The durable store of this worker; null when it runs without one.</summary>
        public NebulaPersistence Persistence { get; }
        public ChunkStates ChunkStates { get; }

        readonly Dictionary<ushort, Action<string, ushort, NetworkReader>> _messageHandlers = new Dictionary<ushort, Action<string, ushort, NetworkReader>>();
        readonly Dictionary<ushort, Action<NetworkIdentity, ArraySegment<byte>, Action<byte[]>>> _requestHandlers = new Dictionary<ushort, Action<NetworkIdentity, ArraySegment<byte>, Action<byte[]>>>();
        readonly List<PendingRequest> _requests = new List<PendingRequest>();
        readonly List<NetworkIdentity> _authoritative = new List<NetworkIdentity>();

        sealed class PendingRequest
        {
            public Action<EntityRequestResult> Done;
            public float Deadline;
            public bool Answered;
        }

        internal NebulaWorker(string workerId, ushort workerIndex, bool withPersistence)
        {
            WorkerId = workerId;
            WorkerIndex = workerIndex;
            ControlPlane = new ControlPlane(this);
            ChunkStates = new ChunkStates(this);
            if (withPersistence) Persistence = new NebulaPersistence(this);
        }

        // ---- entities ----

        public NetworkIdentity Find(ulong netId) => NebulaHost.Find(netId);
        public IEnumerable<NetworkIdentity> Entities => NebulaHost.Spawned;
        public IReadOnlyList<NetworkIdentity> Authoritative
        {
            get
            {
                _authoritative.Clear();
                foreach (NetworkIdentity identity in NebulaHost.Spawned) if (identity.HasAuthority) _authoritative.Add(identity);
                return _authoritative;
            }
        }

        /// <summary>Spawns an entity owned by a client (0: none) in a container; this worker has authority.</summary>
        public void Spawn(NetworkIdentity identity, Container container, ulong ownerClientId) => SpawnEntity(identity, container, ownerClientId, false);

        /// <summary>Spawns an entity no client owns, simulated by this worker.</summary>
        public void SpawnServerDriven(NetworkIdentity identity, Container container) => SpawnEntity(identity, container, 0, true);

        void SpawnEntity(NetworkIdentity identity, Container container, ulong ownerClientId, bool serverDriven)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (identity.IsSpawned) return;
            if (container != null && identity.ContainerAround() != container) identity.transform.SetParent(container.ContentRoot, true);
            NebulaClient client = NebulaHost.Client;
            identity.OwnerClientId = ownerClientId;
            identity.OwnerIdentity = client != null ? client.IdentityOf(ownerClientId) : "";
            identity.IsServerDriven = serverDriven;
            identity.OwnerWorkerIndex = WorkerIndex;
            identity.HasAuthority = true;
            identity.IsSpawned = true;
            if (identity.Epoch == 0) identity.Epoch = 1;
            identity.SpawnedInto(NebulaHost.NextNetId(), container != null ? container.ScopeKey : "");
            NebulaHost.Add(identity);
            foreach (NetworkBehaviour behaviour in identity.Behaviours)
            {
                behaviour.SyncDirty = behaviour.SyncMember = behaviour.SyncEverSent = false;
                behaviour.OnNetworkSpawn();
            }
            foreach (NetworkBehaviour behaviour in identity.Behaviours) behaviour.OnGainedAuthority();
            if (client != null) client.OnSpawned(identity);
        }

        /// <summary>Despawns an entity; userDriven writes its final save first.</summary>
        public void Despawn(NetworkIdentity identity, bool userDriven) => Despawn(identity, userDriven, CargoPolicy.SetDown);

        /// <summary>Despawns an entity: persist writes its final save first, otherwise its record is forgotten.
        /// What it carries is set down where it stood, or (WithCarrier) despawned and saved aboard it.</summary>
        public void Despawn(NetworkIdentity identity, bool persist, CargoPolicy cargo = CargoPolicy.SetDown)
        {
            if (identity == null || !identity.IsSpawned) return;
            Container carried = identity.Carried;
            if (carried != null)
                foreach (NetworkIdentity rider in new List<NetworkIdentity>(carried.Entities))
                {
                    if (rider == null || !rider.IsSpawned) continue;
                    if (cargo == CargoPolicy.WithCarrier && rider.OwnerClientId == 0) { Despawn(rider, persist, cargo); continue; }
                    rider.transform.SetParent(identity.transform.parent, true);
                    rider.RefreshContainer();
                }
            if (Persistence != null) Persistence.AtDespawn(identity, persist);
            foreach (NetworkBehaviour behaviour in identity.Behaviours) behaviour.OnNetworkDespawn();
            identity.IsSpawned = false;
            identity.HasAuthority = false;
            identity.Unregister();
            NebulaHost.Remove(identity);
            NebulaClient client = NebulaHost.Client;
            if (client != null) client.OnDespawned(identity);
            UnityEngine.Object.Destroy(identity.gameObject);
        }

        // ---- worker messages ----

        /// <summary>Peers of this worker: a lone worker has none.</summary>
        public IEnumerable<string> ConnectedWorkerIds => Array.Empty<string>();
        public IEnumerable<ushort> ConnectedWorkerIndices => Array.Empty<ushort>();

        public void RegisterMessageHandler(ushort kind, Action<string, ushort, NetworkReader> handler) => _messageHandlers[kind] = handler;
        public void UnregisterMessageHandler(ushort kind) => _messageHandlers.Remove(kind);

        /// <summary>Sends a message to a worker; only this worker is reachable. Delivered next frame.</summary>
        public bool SendToWorker(string workerId, ushort kind, Action<NetworkWriter> write, Delivery delivery)
        {
            if (workerId != WorkerId) return false;
            NetworkWriter writer = new NetworkWriter(64);
            write?.Invoke(writer);
            byte[] bytes = writer.ToArray();
            NebulaHost.Later(() =>
            {
                if (_messageHandlers.TryGetValue(kind, out var handler)) handler(WorkerId, WorkerIndex, new NetworkReader(bytes));
            });
            return true;
        }

        public bool SendToWorker(ushort workerIndex, ushort kind, Action<NetworkWriter> write, Delivery delivery) =>
            workerIndex == WorkerIndex && SendToWorker(WorkerId, kind, write, delivery);

        // ---- entity requests ----

        public void RegisterEntityRequestHandler(ushort kind, Action<NetworkIdentity, ArraySegment<byte>, Action<byte[]>> handler) =>
            _requestHandlers[kind] = handler;

        /// <summary>Asks the live entity with a persistent key; its worker's handler for the kind answers.</summary>
        public void RequestEntity(string key, ushort kind, byte[] payload, Action<EntityRequestResult> done, float timeoutSeconds)
        {
            PendingRequest pending = new PendingRequest { Done = done, Deadline = Time.unscaledTime + timeoutSeconds };
            byte[] body = payload ?? Array.Empty<byte>();
            NebulaHost.Later(() =>
            {
                NetworkIdentity entity = NebulaPersistence.FindLive(key);
                if (entity == null) { Answer(pending, new EntityRequestResult(EntityRequestStatus.NoSuchEntity, null)); return; }
                if (!_requestHandlers.TryGetValue(kind, out var handler)) { Answer(pending, new EntityRequestResult(EntityRequestStatus.NoHandler, null)); return; }
                _requests.Add(pending);
                handler(entity, new ArraySegment<byte>(body), reply => Answer(pending, new EntityRequestResult(EntityRequestStatus.Ok, reply)));
            });
        }

        void Answer(PendingRequest pending, EntityRequestResult result)
        {
            if (pending.Answered) return;
            pending.Answered = true;
            _requests.Remove(pending);
            pending.Done?.Invoke(result);
        }

        // ---- transfers ----

        /// <summary>Scope of an instance (a dungeon run) → its stable id.</summary>
        public static ulong InstanceKey(string key) => ScopeKeys.Hash("instance/" + (key ?? "")) | 1UL;

        public InstanceTransfer PrepareTransfer(NetworkIdentity entity, Container destination, float timeoutSeconds)
        {
            if (entity == null || !entity.IsSpawned) throw new ArgumentException("the entity is not spawned", nameof(entity));
            if (destination == null) throw new ArgumentException("no destination", nameof(destination));
            InstanceTransfer transfer = new InstanceTransfer { Entity = entity, Destination = destination };
            if (!entity.HasAuthority) transfer.Error = "this worker has no authority over " + entity.name;
            else if (!destination.IsOwnedBy(WorkerId)) transfer.Error = "the destination " + destination.ContainerId + " is not leased here";
            else transfer.Ready = true;
            transfer.Finished = transfer.Error != null;
            return transfer;
        }

        public bool TryCommitTransfer(InstanceTransfer transfer, Vector3 framePosition, Quaternion rotation)
        {
            if (!Committable(transfer)) return false;
            NetworkIdentity entity = transfer.Entity;
            entity.transform.SetParent(transfer.Destination.ContentRoot, true);
            entity.transform.SetPositionAndRotation(framePosition, rotation);
            entity.RefreshContainer();
            transfer.Finished = true;
            return true;
        }

        /// <summary>Commits together: every mover shifts by one offset; riders of a moving carrier stay aboard it.</summary>
        public bool TryCommitTransfers(List<InstanceTransfer> transfers, Vector3 offset)
        {
            if (transfers == null) return false;
            foreach (InstanceTransfer t in transfers) if (!Committable(t)) return false;
            HashSet<NetworkIdentity> movers = new HashSet<NetworkIdentity>();
            foreach (InstanceTransfer t in transfers) movers.Add(t.Entity);
            foreach (InstanceTransfer t in transfers)
            {
                NetworkIdentity entity = t.Entity;
                Container around = entity.Container;
                if (around != null && around.Carrier != null && movers.Contains(around.Carrier)) continue;
                entity.transform.SetParent(t.Destination.ContentRoot, true);
                entity.transform.position += offset;
            }
            foreach (InstanceTransfer t in transfers)
            {
                t.Entity.RefreshContainer();
                t.Finished = true;
            }
            return true;
        }

        bool Committable(InstanceTransfer t) =>
            t != null && t.Ready && !t.Finished && t.Error == null && t.Entity != null && t.Entity.IsSpawned && t.Destination != null;

        /// <summary>Per frame: expires requests and transfers past their deadline.</summary>
        internal void Update()
        {
            float now = Time.unscaledTime;
            foreach (PendingRequest pending in _requests.ToArray())
                if (now > pending.Deadline) Answer(pending, new EntityRequestResult(EntityRequestStatus.TimedOut, null));
        }
    }

    /// <summary>The Despawn spelling whose flag is called release (true: a final save first).</summary>
    public static class NebulaWorkerDespawn
    {
        public static void Despawn(this NebulaWorker worker, NetworkIdentity identity, bool release) =>
            worker.Despawn(identity, release, CargoPolicy.SetDown);
    }
}
