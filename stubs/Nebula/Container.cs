// Stand-in for Nebula's containers: Container, ContainerRegistry, LeaseState, FrameAttachment, physics frames and instances.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nebula
{
    /// <summary>A container's lease on its worker.</summary>
    public readonly struct LeaseState
    {
        public enum Phase { None, Requested, Owning, Released }

        public readonly Phase Value;
        public LeaseState(Phase value) { Value = value; }

        public static bool IsOwning(LeaseState state) => state.Value == Phase.Owning;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A space entities live in: a chunk tile, a ship's interior, a dungeon's inside.</summary>
    public class Container : MonoBehaviour
    {
        string _containerId = "", _scopeKey, _ownerWorkerId = "";
        ulong _instanceId;
        ushort _ownerWorkerIndex = ushort.MaxValue;
        LeaseState _lease;
        Bounds _localBounds;
        bool _hasBounds;
        readonly List<NetworkIdentity> _entities = new List<NetworkIdentity>();

        public ulong RuntimeId { get; private set; }
        public string ContainerId => _containerId;
        /// <summary>A carried container takes its scope and instance from where it stands.</summary>
        public string ScopeKey => _scopeKey ?? (Carrier != null ? Carrier.ScopeKey : Parent != null ? Parent.ScopeKey : "");
        public ulong InstanceId => _scopeKey != null ? _instanceId : Parent != null ? Parent.InstanceId : 0;

        public NetworkIdentity Carrier => GetComponent<NetworkIdentity>();
        public bool IsDynamic => Carrier != null;

        /// <summary>The worker holding the lease: a carried container follows its carrier's authority.</summary>
        public string OwnerWorkerId => IsDynamic ? (Carrier.HasAuthority && NebulaHost.Worker != null ? NebulaHost.Worker.WorkerId : "") : _ownerWorkerId;
        public ushort OwnerWorkerIndex => IsDynamic ? (Carrier.HasAuthority && NebulaHost.Worker != null ? NebulaHost.Worker.WorkerIndex : ushort.MaxValue) : _ownerWorkerIndex;
        public LeaseState LeaseState => IsDynamic ? new LeaseState(Carrier.HasAuthority ? LeaseState.Phase.Owning : LeaseState.Phase.None) : _lease;
        public bool IsOwnedBy(string workerId) => !string.IsNullOrEmpty(workerId) && OwnerWorkerId == workerId && LeaseState.IsOwning(LeaseState);

        public Transform ContentRoot => transform;
        public Quaternion Rotation => transform.rotation;
        /// <summary>Bodies share one physics space per scope here: no inner spaces, no frames.</summary>
        public Container InnerSpace => null;
        public PhysicsFrame Frame => null;
        public Container Parent => transform.parent != null ? transform.parent.GetComponentInParent<Container>() : null;
        public Container Enclosing => Parent;

        public IReadOnlyCollection<NetworkIdentity> Entities => _entities;
        internal void Add(NetworkIdentity identity) { if (!_entities.Contains(identity)) _entities.Add(identity); }
        internal void Remove(NetworkIdentity identity) => _entities.Remove(identity);

        /// <summary>Its bounds: the tile's cell, or for a carried container the colliders it is made of (not those of
        /// the entities aboard).</summary>
        public Bounds WorldBounds
        {
            get
            {
                if (_hasBounds) return new Bounds(transform.TransformPoint(_localBounds.center), _localBounds.size);
                Bounds bounds = new Bounds(transform.position, Vector3.zero);
                NetworkIdentity carrier = Carrier;
                foreach (Collider c in GetComponentsInChildren<Collider>())
                    if (c.enabled && c.GetComponentInParent<Container>() == this && c.GetComponentInParent<NetworkIdentity>() == carrier)
                        bounds.Encapsulate(c.bounds);
                return bounds;
            }
        }

        public bool Contains(Vector3 position) => WorldBounds.Contains(position);

        /// <summary>Distance from the bounds' surface: negative inside.</summary>
        public float SignedDistance(Vector3 position)
        {
            Bounds b = WorldBounds;
            Vector3 d = position - b.center;
            Vector3 q = new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)) - b.extents;
            Vector3 outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }

        public Vector3 RandomPointIn(float margin)
        {
            Bounds b = WorldBounds;
            Vector3 e = new Vector3(Mathf.Max(0f, b.extents.x - margin), Mathf.Max(0f, b.extents.y - margin), Mathf.Max(0f, b.extents.z - margin));
            return b.center + new Vector3(UnityEngine.Random.Range(-e.x, e.x), UnityEngine.Random.Range(-e.y, e.y), UnityEngine.Random.Range(-e.z, e.z));
        }

        /// <summary>Whether a collider belongs to the body of an entity that carries a container (a hull).</summary>
        public static bool IsCarrierGeometry(Collider collider)
        {
            NetworkIdentity owner = collider != null ? collider.GetComponentInParent<NetworkIdentity>() : null;
            return owner != null && owner.Carried != null;
        }

        /// <summary>Makes this a runtime container of a scope (a chunk tile or an instance's inside), leased to a worker.</summary>
        internal void Configure(ulong runtimeId, string scopeKey, ulong instanceId, Bounds localBounds)
        {
            RuntimeId = runtimeId;
            _containerId = ContainerRegistry.RuntimeContainerId(runtimeId);
            _scopeKey = scopeKey ?? "";
            _instanceId = instanceId;
            _localBounds = localBounds;
            _hasBounds = true;
        }

        internal void Lease(NebulaWorker worker, LeaseState.Phase phase)
        {
            _lease = new LeaseState(phase);
            _ownerWorkerId = worker != null && phase == LeaseState.Phase.Owning ? worker.WorkerId : "";
            _ownerWorkerIndex = worker != null && phase == LeaseState.Phase.Owning ? worker.WorkerIndex : ushort.MaxValue;
        }

        protected virtual void Awake()
        {
            // A carried container gets a runtime id of its own when it comes alive.
            if (RuntimeId == 0 && IsDynamic)
            {
                RuntimeId = ContainerRegistry.NextDynamicId();
                _containerId = ContainerRegistry.RuntimeContainerId(RuntimeId);
            }
            ContainerRegistry.Register(this);
        }

        /// <summary>Raised before the container goes (a chunk's content unloads).</summary>
        internal event Action Unloading;

        protected virtual void OnDestroy()
        {
            Unloading?.Invoke();
            ContainerRegistry.Unregister(this);
        }

        public override string ToString() => ContainerId;
    }

    /// <summary>Every live container of this process.</summary>
    public static class ContainerRegistry
    {
        const string RuntimePrefix = "rt-";
        static readonly List<Container> Live = new List<Container>();
        static ulong _nextDynamic;

        internal static void Register(Container c) { if (!Live.Contains(c)) Live.Add(c); }
        internal static void Unregister(Container c) => Live.Remove(c);
        internal static void Reset() { Live.Clear(); _nextDynamic = 0; }

        /// <summary>Carried containers take ids with the top bit set; grid tiles never do.</summary>
        internal static ulong NextDynamicId() => 0x8000_0000_0000_0000UL | ++_nextDynamic;

        public static IEnumerable<Container> All => Live.FindAll(c => c != null);
        /// <summary>The containers made at run time (tiles, carried, instances): those with a runtime id.</summary>
        public static IEnumerable<Container> Runtime => Live.FindAll(c => c != null && c.RuntimeId != 0);

        public static string RuntimeContainerId(ulong runtimeId) => RuntimePrefix + runtimeId.ToString("x16", CultureInfo.InvariantCulture);

        public static bool TryParseRuntimeId(string containerId, out ulong runtimeId)
        {
            runtimeId = 0;
            return containerId != null && containerId.StartsWith(RuntimePrefix, StringComparison.Ordinal)
                && ulong.TryParse(containerId.Substring(RuntimePrefix.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out runtimeId);
        }

        public static Container FindById(string containerId)
        {
            if (string.IsNullOrEmpty(containerId)) return null;
            foreach (Container c in Live) if (c != null && c.ContainerId == containerId) return c;
            return null;
        }

        public static Container GetRuntime(ulong runtimeId)
        {
            foreach (Container c in Live) if (c != null && runtimeId != 0 && c.RuntimeId == runtimeId) return c;
            return null;
        }

        /// <summary>The innermost container holding a position (the smallest that contains it).</summary>
        public static Container Find(Vector3 position, Container exceptContainer, ulong exceptRuntimeId) =>
            Find(position, exceptContainer, exceptRuntimeId, null);

        internal static Container Find(Vector3 position, Container exceptContainer, ulong exceptRuntimeId, ulong? instanceId)
        {
            Container best = null;
            float bestVolume = float.MaxValue;
            foreach (Container c in Live)
            {
                if (c == null || c == exceptContainer || (exceptRuntimeId != 0 && c.RuntimeId == exceptRuntimeId)) continue;
                if (instanceId.HasValue && c.InstanceId != instanceId.Value) continue;
                if (!c.isActiveAndEnabled || !c.Contains(position)) continue;
                Vector3 size = c.WorldBounds.size;
                float volume = size.x * size.y * size.z;
                if (volume < bestVolume) { bestVolume = volume; best = c; }
            }
            return best;
        }

        /// <summary>Every container of an instance the segment passes within margin of.</summary>
        public static void Along(Vector3 from, Vector3 to, float margin, List<Container> into, ulong instanceId)
        {
            Vector3 d = to - from;
            float length = d.magnitude;
            Ray ray = new Ray(from, length > 0f ? d / length : Vector3.forward);
            foreach (Container c in Live)
            {
                if (c == null || c.InstanceId != instanceId) continue;
                Bounds b = c.WorldBounds;
                b.Expand(margin * 2f);
                if (b.Contains(from) || (b.IntersectRay(ray, out float distance) && distance <= length)) into.Add(c);
            }
        }
    }

    /// <summary>Content of containers.</summary>
    public static class NebulaWorld
    {
        /// <summary>A tile's content is in once its container is made; other containers always hold theirs.</summary>
        public static bool IsContentLoaded(Container container) => container != null;
    }

    /// <summary>A rigid attachment of an entity to a container at a local pose.</summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class FrameAttachment : MonoBehaviour
    {
        public bool Attached { get; private set; }
        public event Action<bool> AttachedChanged;

        public bool Attach(Container container, Vector3 localPosition, Quaternion localRotation, bool preserveWorldPose)
        {
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            if (container == null || identity == null || !identity.HasAuthority) return false;
            if (preserveWorldPose)
            {
                transform.SetParent(container.ContentRoot, true);
                identity.RefreshContainer();
            }
            else identity.SetLocalPose(container, localPosition, localRotation);
            SetAttached(true);
            return true;
        }

        /// <summary>Lets go where it stands: the enclosing container (or the scope root) takes it.</summary>
        public void Detach()
        {
            if (!Attached) return;
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            Container enclosing = identity != null && identity.Container != null ? identity.Container.Enclosing : null;
            transform.SetParent(enclosing != null ? enclosing.ContentRoot : null, true);
            if (identity != null) identity.RefreshContainer();
            SetAttached(false);
        }

        /// <summary>Asks the authority to detach; in one process that is this copy.</summary>
        public void RequestDetach()
        {
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            if (identity != null && identity.HasAuthority) Detach();
        }

        bool _wasKinematic;

        void SetAttached(bool attached)
        {
            if (Attached == attached) return;
            Attached = attached;
            // Held rigidly at its pose: its body does not simulate while attached.
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null && attached) { _wasKinematic = body.isKinematic; body.isKinematic = true; }
            else if (body != null) body.isKinematic = _wasKinematic;
            AttachedChanged?.Invoke(attached);
        }
    }

    /// <summary>Converts between containers' physics frames. Here every body simulates in its scope's
    /// frame, so each conversion keeps the value (a null container is the scope root).</summary>
    public static class PhysicsFrames
    {
        public static bool RendersFrames => false;
        public static Vector3 Convert(Vector3 position, Container from, Container to) => position;
        public static Quaternion Convert(Quaternion rotation, Container from, Container to) => rotation;
        public static Vector3 Convert(Vector3 position, Container frame) => position;
        public static Quaternion Convert(Quaternion rotation, Container frame) => rotation;
        public static Vector3 ToScope(Vector3 position, Container frame) => position;
        public static Vector3 FromScope(Vector3 position, Container frame) => position;
        public static Vector3 DirectionToScope(Vector3 direction, Container frame) => direction;
        public static Vector3 DirectionFromScope(Vector3 direction, Container frame) => direction;
        public static bool InSimulationPose(Container frame) => false;
        /// <summary>The collider a physics proxy stands for; without proxies, the collider itself.</summary>
        public static Collider SourceOf(Collider collider) => collider;
    }

    /// <summary>A container's simulation frame.</summary>
    public sealed class PhysicsFrame
    {
        public Vector3 SimulationToLocal(Vector3 position) => position;
    }

    /// <summary>Physics scenes of instances: an instance's own scene; chunks share their scope's.</summary>
    public static class InstanceScenes
    {
        public static PhysicsScene PhysicsFor(ulong instanceId) =>
            Instances.SceneOf(instanceId, out Scene scene) ? scene.GetPhysicsScene() : Physics.defaultPhysicsScene;
    }

    /// <summary>The template an instance is built from: its parts, each a prefab built into a container of its own.</summary>
    [Serializable]
    public sealed class InstanceTemplate
    {
        public string TemplateId = "";
        public List<InstancePart> Parts = new List<InstancePart>();
    }

    /// <summary>One part of an instance: its id (the container's is the instance's scope, a slash and this) and its content.</summary>
    [Serializable]
    public sealed class InstancePart
    {
        public string PartId = "";
        public GameObject Prefab;
    }

    /// <summary>
    /// A door into instances, on a collider: an entity this worker simulates that walks into it is given a key
    /// (ResolveKey; none: no entry), checked (CanEnter) and moved into the instance of the template and that key (scope
    /// "template id/key", one instance per key), arriving at its first part's origin. A door with no template is the way
    /// out of the instance it stands in: an entity that came in by a door is put back where it stood outside that door.
    /// </summary>
    public sealed class InstanceBoundary : MonoBehaviour
    {
        public InstanceTemplate Template;
        public Func<NetworkIdentity, string> ResolveKey;
        public Func<NetworkIdentity, string, bool> CanEnter;

        /// <summary>Where each entity of this door's scene was last seen outside it: only walking in counts.</summary>
        readonly Dictionary<NetworkIdentity, Vector3> _outside = new Dictionary<NetworkIdentity, Vector3>();

        void Update()
        {
            Collider area = GetComponent<Collider>();
            if (NebulaHost.Worker == null || area == null) return;
            Bounds bounds = area.bounds;
            foreach (NetworkIdentity entity in NebulaHost.Spawned)
            {
                if (entity == null) continue;
                if (!entity.HasAuthority || entity.gameObject.scene != gameObject.scene) { _outside.Remove(entity); continue; }
                Vector3 at = entity.transform.position;
                if (!bounds.Contains(at)) _outside[entity] = at;
                else if (_outside.Remove(entity, out Vector3 from))
                {
                    if (Template != null && !string.IsNullOrEmpty(Template.TemplateId)) Instances.Enter(this, entity, from);
                    else Instances.Leave(entity);
                }
            }
        }
    }

    /// <summary>This worker's instances by scope: their parts' containers, in a scene (and physics) of their own well
    /// away from every grid's chunks, and where each entity that came in by a door goes back to.</summary>
    static class Instances
    {
        sealed class Live
        {
            public ulong Id;
            public Scene Scene;
            public Container Entry;
            public readonly Dictionary<NetworkIdentity, (Transform Door, Vector3 Local)> Returns =
                new Dictionary<NetworkIdentity, (Transform, Vector3)>();
        }

        static readonly Dictionary<string, Live> ByScope = new Dictionary<string, Live>();

        internal static bool SceneOf(ulong instanceId, out Scene scene)
        {
            foreach (Live live in ByScope.Values)
                if (live.Id == instanceId && live.Entry != null) { scene = live.Scene; return true; }
            scene = default;
            return false;
        }

        internal static void Enter(InstanceBoundary door, NetworkIdentity entity, Vector3 from)
        {
            string key = door.ResolveKey != null ? door.ResolveKey(entity) : null;
            if (key == null || (door.CanEnter != null && !door.CanEnter(entity, key))) return;
            string scope = door.Template.TemplateId + "/" + key;
            Live live = Open(door.Template, scope);
            if (live == null) return;
            live.Returns[entity] = (door.transform, door.transform.InverseTransformPoint(from));
            Move(entity, live.Entry, live.Entry.ContentRoot.position);
            NebulaLog.Info($"[nebula] {entity.name} went through {door.name} into {scope}");
        }

        internal static void Leave(NetworkIdentity entity)
        {
            Container inside = entity.Container;
            if (inside == null || !ByScope.TryGetValue(inside.ScopeKey, out Live live)
                || !live.Returns.TryGetValue(entity, out var back) || back.Door == null) return;
            Container outside = back.Door.GetComponentInParent<Container>();
            if (outside == null) return;
            live.Returns.Remove(entity);
            Move(entity, outside, back.Door.TransformPoint(back.Local));
            NebulaLog.Info($"[nebula] {entity.name} left {inside.ScopeKey} by {back.Door.name}");
        }

        static void Move(NetworkIdentity entity, Container into, Vector3 position)
        {
            entity.transform.SetParent(into.ContentRoot, true);
            entity.transform.position = position;
            entity.RefreshContainer();
        }

        /// <summary>The instance of a scope, made the first time: a container per part, leased here, its content built in it.</summary>
        static Live Open(InstanceTemplate template, string scope)
        {
            if (ByScope.TryGetValue(scope, out Live live) && live.Entry != null) return live;
            NebulaWorker worker = NebulaHost.Worker;
            live = new Live { Id = NebulaWorker.InstanceKey(scope), Scene = SceneManager.CreateScene("instance " + scope,
                new CreateSceneParameters(LocalPhysicsMode.Physics3D)) };
            Vector3 origin = new Vector3(2048f * ByScope.Count, -10000f, 0f);
            foreach (InstancePart part in template.Parts)
            {
                GameObject go = new GameObject("Instance " + scope + "/" + part.PartId);
                go.transform.position = origin;
                SceneManager.MoveGameObjectToScene(go, live.Scene);
                Container container = go.AddComponent<Container>();
                if (part.Prefab != null) UnityEngine.Object.Instantiate(part.Prefab, go.transform, false);
                Bounds bounds = new Bounds(origin, Vector3.zero);
                foreach (Collider c in go.GetComponentsInChildren<Collider>()) bounds.Encapsulate(c.bounds);
                bounds.Expand(8f);
                container.Configure(NebulaWorker.InstanceKey(scope + "/" + part.PartId), scope, live.Id,
                    new Bounds(bounds.center - origin, bounds.size));
                container.Lease(worker, LeaseState.Phase.Owning);
                ((ControlPlane)worker.ControlPlane).AddLease(scope, container.ContainerId);
                if (live.Entry == null) live.Entry = container;
            }
            if (live.Entry == null) { NebulaLog.Warn($"[nebula] template {template.TemplateId} has no parts: no instance {scope}"); return null; }
            ByScope[scope] = live;
            NebulaLog.Info($"[nebula] {worker.WorkerId} opened instance {scope} ({template.Parts.Count} part(s))");
            return live;
        }
    }
}
