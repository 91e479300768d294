// Stand-in for Nebula's chunked world: grids, their chunk containers and leases, and the replicated per-chunk object state.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nebula.World
{
    /// <summary>How a scope is cut into chunks.</summary>
    public sealed class ChunkGridDefinition
    {
        public Vector3 CellSize = Vector3.one * 256f;
        /// <summary>One layer of columns (y is always 0) rather than cubes.</summary>
        public bool Planar;
        public int Ring;
        public float RetireSeconds;
        /// <summary>The chunk every activation leases first; its centre is the frame's origin.</summary>
        public Vector3Int Anchor;
    }

    /// <summary>A grid's floating frame: frame = absolute + OriginOffset.</summary>
    public sealed class RuntimeGridFrame
    {
        public Vector3 OriginOffset;
    }

    /// <summary>A scope's chunk grid.</summary>
    public sealed class RuntimeGrid
    {
        public string ScopeKey { get; }
        public Vector3 CellSize { get; }
        public bool Planar { get; }
        public RuntimeGridFrame Frame { get; }
        public ChunkGridDefinition Definition { get; }
        readonly ulong _tag;

        RuntimeGrid(ChunkGridDefinition definition, string scopeKey)
        {
            Definition = definition;
            ScopeKey = scopeKey ?? "";
            CellSize = definition.CellSize;
            Planar = definition.Planar;
            Frame = new RuntimeGridFrame { OriginOffset = -CentreAbsolute(definition.Anchor) };
            _tag = 1 + ScopeKeys.Hash(ScopeKey) % 0x7FFE;
        }

        /// <summary>A grid built from its definition alone (not live on any worker).</summary>
        public static RuntimeGrid From(ChunkGridDefinition definition, string scopeKey) => new RuntimeGrid(definition, scopeKey);

        Vector3 CentreAbsolute(Vector3Int coord) => new Vector3((coord.x + 0.5f) * CellSize.x,
            Planar ? 0f : (coord.y + 0.5f) * CellSize.y, (coord.z + 0.5f) * CellSize.z);

        /// <summary>The centre of a chunk in the frame.</summary>
        public Vector3 CentreOf(Vector3Int coord) => CentreAbsolute(coord) + Frame.OriginOffset;

        public Vector3Int CoordOf(Vector3 framePosition)
        {
            Vector3 a = framePosition - Frame.OriginOffset;
            return new Vector3Int(Mathf.FloorToInt(a.x / CellSize.x), Planar ? 0 : Mathf.FloorToInt(a.y / CellSize.y),
                Mathf.FloorToInt(a.z / CellSize.z));
        }

        /// <summary>Runtime ids: 15 bits of the scope, then x, y and z as 16-bit offsets.</summary>
        public ulong IdOf(Vector3Int coord) => (_tag << 48) | ((ulong)(ushort)(coord.x + 32768) << 32)
            | ((ulong)(ushort)(coord.y + 32768) << 16) | (ushort)(coord.z + 32768);

        public bool TryCoordOf(ulong runtimeId, out Vector3Int coord)
        {
            coord = default;
            if (runtimeId >> 48 != _tag) return false;
            coord = new Vector3Int((int)((runtimeId >> 32) & 0xFFFF) - 32768, (int)((runtimeId >> 16) & 0xFFFF) - 32768,
                (int)(runtimeId & 0xFFFF) - 32768);
            return true;
        }

        public string ContainerIdOf(Vector3Int coord) => ContainerRegistry.RuntimeContainerId(IdOf(coord));

        public bool Owns(Container container) => container != null && container.ScopeKey == ScopeKey && TryCoordOf(container.RuntimeId, out _);
    }

    /// <summary>Which chunks a grid keeps leased: the anchor, its ring, and the pinned ones.</summary>
    public sealed class RuntimeGridAllocator
    {
        readonly RuntimeGrid _grid;
        readonly HashSet<Vector3Int> _pins = new HashSet<Vector3Int>();
        int _ring;

        internal RuntimeGridAllocator(RuntimeGrid grid, int ring)
        {
            _grid = grid;
            _ring = ring;
        }

        /// <summary>Chunks within this many cells of the anchor are leased too.</summary>
        public int Ring
        {
            get => _ring;
            set { _ring = Math.Max(0, value); Demand(); }
        }

        public IReadOnlyCollection<Vector3Int> Pins => _pins;

        public void AddPin(Vector3Int coord)
        {
            if (_pins.Add(coord)) NebulaChunks.EnsureAt(coord, _grid.ScopeKey, null);
        }

        /// <summary>Unpinned chunks stay leased while this worker runs: nothing retires in one process.</summary>
        public void RemovePin(Vector3Int coord) => _pins.Remove(coord);

        internal void Demand()
        {
            Vector3Int a = _grid.Definition.Anchor;
            int ry = _grid.Planar ? 0 : _ring;
            for (int x = -_ring; x <= _ring; x++)
                for (int y = -ry; y <= ry; y++)
                    for (int z = -_ring; z <= _ring; z++)
                        NebulaChunks.Lease(_grid, new Vector3Int(a.x + x, a.y + y, a.z + z));
        }
    }

    /// <summary>What a chunk's content builder is given.</summary>
    public struct ChunkContext
    {
        public string ScopeKey;
        public Vector3Int Coord;
        public RuntimeGrid Grid;
        public Transform Root;
        public Container Container;
        public bool IsHeadless;
    }

    /// <summary>Builds or unloads one chunk's content.</summary>
    public delegate void ChunkContentHandler(in ChunkContext chunk);

    /// <summary>Brings a scope's grid up on the worker of a control plane.</summary>
    public static class NebulaChunkedWorld
    {
        static readonly Dictionary<string, (ChunkContentHandler Build, ChunkContentHandler Unload, Func<string, ChunkGridDefinition> Grids)> Content =
            new Dictionary<string, (ChunkContentHandler, ChunkContentHandler, Func<string, ChunkGridDefinition>)>();

        public static void ActivateGrid(IControlPlane controlPlane, string scopeKey, ChunkGridDefinition grid, string worldName, string preferredWorkerId)
        {
            if (!(controlPlane is ControlPlane plane) || grid == null || string.IsNullOrEmpty(scopeKey)) return;
            NebulaChunks.Activate(plane, scopeKey, grid, worldName);
        }

        /// <summary>
        /// The world's content builder (stand-in hook): build runs when a chunk container of a grid activated under
        /// this world name comes up, before saved entities are restored into it; unload runs before it is destroyed.
        /// grids names the grid of a scope of this world (null: not one of its scopes), for a scope a client joins
        /// before any worker activated it.
        /// </summary>
        public static void RegisterContent(string worldName, ChunkContentHandler build, ChunkContentHandler unload,
            Func<string, ChunkGridDefinition> grids = null) =>
            Content[worldName ?? ""] = (build, unload, grids);

        /// <summary>Brings up on this worker the scope a client joins, when no worker runs it yet; null when no
        /// registered world knows the scope.</summary>
        internal static RuntimeGrid BringUp(string scopeKey)
        {
            if (!(NebulaHost.Worker?.ControlPlane is ControlPlane plane) || string.IsNullOrEmpty(scopeKey)) return null;
            foreach (var world in Content)
            {
                ChunkGridDefinition grid = world.Value.Grids?.Invoke(scopeKey);
                if (grid == null) continue;
                NebulaLog.Info($"[nebula] bringing up scope '{scopeKey}' for a joining client");
                NebulaChunks.Activate(plane, scopeKey, grid, world.Key);
                return NebulaChunks.GridFor(scopeKey);
            }
            return null;
        }

        internal static void Load(string worldName, Container container, RuntimeGrid grid, Vector3Int coord)
        {
            if (worldName == null || !Content.TryGetValue(worldName, out var content)) return;
            ChunkContext chunk = new ChunkContext
            {
                ScopeKey = grid.ScopeKey, Coord = coord, Grid = grid, Root = container.ContentRoot,
                Container = container, IsHeadless = !NebulaRuntime.IsClient,
            };
            if (content.Unload != null) container.Unloading += () => content.Unload(in chunk);
            if (content.Build != null) content.Build(in chunk);
        }
    }

    /// <summary>The live grids and their chunk containers.</summary>
    public static class NebulaChunks
    {
        sealed class Live
        {
            public RuntimeGrid Grid;
            public RuntimeGridAllocator Allocator;
            public ControlPlane Plane;
            /// <summary>The scene its chunks live in: scopes share frame coordinates, so each scope after the
            /// first gets a scene (and physics) of its own.</summary>
            public Scene Scene;
            public string WorldName;
            public readonly Dictionary<Vector3Int, Container> Chunks = new Dictionary<Vector3Int, Container>();
        }

        static readonly Dictionary<string, Live> Grids = new Dictionary<string, Live>();
        static readonly List<Live> Order = new List<Live>();

        internal static void Reset() { Grids.Clear(); Order.Clear(); }

        internal static void Activate(ControlPlane plane, string scopeKey, ChunkGridDefinition definition, string worldName)
        {
            if (!Grids.TryGetValue(scopeKey, out Live live))
            {
                RuntimeGrid grid = RuntimeGrid.From(definition, scopeKey);
                live = new Live { Grid = grid, Plane = plane, WorldName = worldName, Allocator = new RuntimeGridAllocator(grid, definition.Ring) };
                if (Order.Count > 0) live.Scene = SceneManager.CreateScene("scope " + scopeKey, new CreateSceneParameters(LocalPhysicsMode.Physics3D));
                Grids[scopeKey] = live;
                Order.Add(live);
            }
            plane.SetScope(scopeKey, "active");
            live.Allocator.Demand();
        }

        public static RuntimeGrid GridFor(string scopeKey) =>
            scopeKey != null && Grids.TryGetValue(scopeKey, out Live live) ? live.Grid : null;

        /// <summary>The grid of the scope a container is in.</summary>
        public static RuntimeGrid GridOf(Container container) => container != null ? GridFor(container.ScopeKey) : null;

        /// <summary>The allocator of the first grid this worker brought up.</summary>
        public static RuntimeGridAllocator Allocator => Order.Count > 0 ? Order[0].Allocator : null;

        public static RuntimeGridAllocator AllocatorFor(string scopeKey) =>
            scopeKey != null && Grids.TryGetValue(scopeKey, out Live live) ? live.Allocator : null;

        public static IEnumerable<Container> All
        {
            get
            {
                List<Container> all = new List<Container>();
                foreach (Live live in Order)
                    foreach (Container c in live.Chunks.Values) if (c != null) all.Add(c);
                return all;
            }
        }

        /// <summary>Leases the chunk (making its container) and answers with it next frame; null when the scope has no live grid.</summary>
        public static void EnsureAt(Vector3Int coord, string scopeKey, Action<Container> done)
        {
            Container container = scopeKey != null && Grids.TryGetValue(scopeKey, out Live live) ? Lease(live.Grid, coord) : null;
            if (done != null) NebulaHost.Later(() => done(container));
        }

        /// <summary>
        /// Each tick, as Nebula's worker tracks the entities it simulates: one that moved out of its chunk or ship is
        /// handed on, into the ship whose inside it now stands in (a carried container of its scope; ships board no
        /// ships), else into the chunk under it, leased (and its content built) first when nobody holds it. Attached
        /// entities, and those in other containers (an instance's inside), stay where they were put.
        /// </summary>
        internal static void Follow(NetworkIdentity identity)
        {
            Container current = identity.Container;
            RuntimeGrid grid = GridFor(identity.ScopeKey);
            if (!identity.HasAuthority || grid == null || (current != null && !current.IsDynamic && !grid.Owns(current))) return;
            FrameAttachment attachment = identity.GetComponent<FrameAttachment>();
            Vector3 at = identity.transform.position;
            if ((attachment != null && attachment.Attached) || (current != null && current.IsDynamic && current.Contains(at))) return;
            Container target = null;
            if (identity.Carried == null)
                foreach (Container ship in ContainerRegistry.Runtime)
                    if (ship.IsDynamic && ship.Carrier.IsSpawned && ship.isActiveAndEnabled && ship.ScopeKey == identity.ScopeKey
                        && ship.InstanceId == identity.InstanceId && ship.Contains(at)) { target = ship; break; }
            if (target == null) target = Lease(grid, grid.CoordOf(at));
            if (target == null || target == current) return;
            identity.transform.SetParent(target.ContentRoot, true);
            identity.RefreshContainer();
        }

        internal static Container Lease(RuntimeGrid grid, Vector3Int coord)
        {
            if (!Grids.TryGetValue(grid.ScopeKey, out Live live) || live.Grid != grid) return null;
            if (grid.Planar) coord.y = 0;
            if (live.Chunks.TryGetValue(coord, out Container existing) && existing != null) return existing;

            GameObject go = new GameObject($"Chunk {grid.ScopeKey} ({coord.x},{coord.y},{coord.z})");
            go.transform.position = grid.CentreOf(coord);
            if (live.Scene.IsValid()) SceneManager.MoveGameObjectToScene(go, live.Scene);
            Container container = go.AddComponent<Container>();
            container.Configure(grid.IdOf(coord), grid.ScopeKey, 0, new Bounds(Vector3.zero, grid.CellSize));
            NebulaWorker worker = live.Plane.Worker;
            container.Lease(worker, LeaseState.Phase.Owning);
            live.Chunks[coord] = container;
            live.Plane.AddLease(grid.ScopeKey, container.ContainerId);
            NebulaLog.Info($"[nebula] {worker.WorkerId} leased {container.ContainerId} ({grid.ScopeKey} chunk {coord})");
            NebulaChunkedWorld.Load(live.WorldName, container, grid, coord);
            if (worker.Persistence != null) worker.Persistence.RestoreContainer(container);
            return container;
        }
    }

    public enum ChunkStateOutcome
    {
        Refused = 0,
        Applied = 1, Success = 1, Granted = 1,
        Conflict = 2, Conflicted = 2,
        TimedOut = 3,
    }

    /// <summary>One object's state in a chunk: a value and an optional expiry (a lapsed state reads as absent).</summary>
    public readonly struct ObjectState : IEquatable<ObjectState>
    {
        public readonly uint Value;
        public readonly long ExpiresAtUnixMs;
        public readonly byte[] Data;

        public ObjectState(uint value, long expiresAtUnixMs, byte[] data = null)
        {
            Value = value;
            ExpiresAtUnixMs = expiresAtUnixMs;
            Data = data;
        }

        public bool Expires => ExpiresAtUnixMs > 0;
        public bool IsLiveAt(long nowUnixMs) => !Expires || nowUnixMs < ExpiresAtUnixMs;

        public bool Equals(ObjectState other)
        {
            if (Value != other.Value || ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
            int n = Data != null ? Data.Length : 0, m = other.Data != null ? other.Data.Length : 0;
            if (n != m) return false;
            for (int i = 0; i < n; i++) if (Data[i] != other.Data[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is ObjectState other && Equals(other);
        public override int GetHashCode() => (int)Value ^ ExpiresAtUnixMs.GetHashCode();
        public override string ToString() => Expires ? $"{Value} until {ExpiresAtUnixMs}" : Value.ToString();
    }

    public enum ObjectStateChangeKind { Set, Removed, Reset }

    public readonly struct ObjectStateChange
    {
        public readonly ObjectStateChangeKind Kind;
        public readonly string ContainerId;
        public readonly ulong ObjectId;
        public readonly bool HasState;
        public readonly ObjectState State;

        internal ObjectStateChange(ObjectStateChangeKind kind, string containerId, ulong objectId, ObjectState? state)
        {
            Kind = kind;
            ContainerId = containerId;
            ObjectId = objectId;
            HasState = state.HasValue;
            State = state ?? default;
        }
    }

    public delegate void ObjectStateChanged(in ObjectStateChange change);

    /// <summary>The answer to a chunk-state write.</summary>
    public readonly struct ChunkStateResult
    {
        public readonly ChunkStateOutcome Outcome;
        public readonly bool HasState;
        /// <summary>The state after the write, or the current one on a conflict.</summary>
        public readonly ObjectState State;

        internal ChunkStateResult(ChunkStateOutcome outcome, ObjectState? state)
        {
            Outcome = outcome;
            HasState = state.HasValue;
            State = state ?? default;
        }

        public bool Succeeded => Outcome == ChunkStateOutcome.Applied;
        public override string ToString() => Outcome + (HasState ? " (state " + State + ")" : " (no state)");
    }

    /// <summary>The replicated per-chunk object table, as every copy reads it.</summary>
    public static class ChunkState
    {
        internal static readonly Dictionary<string, Dictionary<ulong, ObjectState>> Tables = new Dictionary<string, Dictionary<ulong, ObjectState>>();

        public static event ObjectStateChanged Changed;

        public static long NowUnixMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Whether this copy holds the container's table (its chunk is live).</summary>
        public static bool Holds(string containerId) => ContainerRegistry.FindById(containerId) != null;

        public static bool TryGet(string containerId, ulong objectId, out ObjectState state)
        {
            state = default;
            return containerId != null && Tables.TryGetValue(containerId, out var table) && table.TryGetValue(objectId, out state)
                && state.IsLiveAt(NowUnixMs);
        }

        public static void GetAll(string containerId, List<KeyValuePair<ulong, ObjectState>> into)
        {
            into.Clear();
            long now = NowUnixMs;
            if (containerId != null && Tables.TryGetValue(containerId, out var table))
                foreach (var pair in table) if (pair.Value.IsLiveAt(now)) into.Add(pair);
        }

        internal static void Write(string containerId, ulong objectId, ObjectState? next)
        {
            if (!Tables.TryGetValue(containerId, out var table)) Tables[containerId] = table = new Dictionary<ulong, ObjectState>();
            if (next.HasValue) table[objectId] = next.Value;
            else table.Remove(objectId);
            ObjectStateChange change = new ObjectStateChange(next.HasValue ? ObjectStateChangeKind.Set : ObjectStateChangeKind.Removed,
                containerId, objectId, next);
            Changed?.Invoke(in change);
        }
    }

    /// <summary>A worker's writes to chunk state: compare-and-set on the chunk's owner, answered next frame.</summary>
    public sealed class ChunkStates
    {
        readonly NebulaWorker _worker;
        internal ChunkStates(NebulaWorker worker) { _worker = worker; }

        /// <summary>This worker owns the chunk, so a write applies here without a round trip.</summary>
        public bool CanApplyLocally(string containerId)
        {
            Container c = ContainerRegistry.FindById(containerId);
            return c != null && c.IsOwnedBy(_worker.WorkerId);
        }

        /// <summary>Writes next (null: removes) when the current state equals expected (null: absent or lapsed).</summary>
        public void CompareAndSet(string containerId, ulong objectId, ObjectState? expected, ObjectState? next,
            Action<ChunkStateResult> done, float timeoutSeconds)
        {
            ChunkStateResult result;
            if (!CanApplyLocally(containerId))
                result = new ChunkStateResult(ChunkStateOutcome.Refused, null);
            else
            {
                ObjectState? current = ChunkState.TryGet(containerId, objectId, out ObjectState s) ? s : (ObjectState?)null;
                if (current.HasValue != expected.HasValue || (current.HasValue && !current.Value.Equals(expected.Value)))
                    result = new ChunkStateResult(ChunkStateOutcome.Conflict, current);
                else
                {
                    ChunkState.Write(containerId, objectId, next);
                    result = new ChunkStateResult(ChunkStateOutcome.Applied, next);
                }
            }
            if (done != null) NebulaHost.Later(() => done(result));
        }

        /// <summary>Removes the object's state whatever it is.</summary>
        public void Clear(string containerId, ulong objectId, Action<ChunkStateResult> done, float timeoutSeconds)
        {
            ChunkStateResult result = new ChunkStateResult(ChunkStateOutcome.Refused, null);
            if (CanApplyLocally(containerId))
            {
                ChunkState.Write(containerId, objectId, null);
                result = new ChunkStateResult(ChunkStateOutcome.Applied, null);
            }
            if (done != null) NebulaHost.Later(() => done(result));
        }
    }
}
