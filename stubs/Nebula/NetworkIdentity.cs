// Stand-in for Nebula's NetworkIdentity: one per networked object, its ids, owner, container and pose helpers.
using UnityEngine;

namespace Nebula
{
    /// <summary>What an entity records about its own movement (the game moves transforms itself).</summary>
    public sealed class EntityMotion
    {
        public Vector3 Velocity;
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public ulong NetId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool HasAuthority { get; internal set; }
        /// <summary>Spawned without an owning client (SpawnServerDriven).</summary>
        public bool IsServerDriven { get; internal set; }
        /// <summary>The owning client, 0 when no client owns it.</summary>
        public ulong OwnerClientId { get; internal set; }
        /// <summary>The owning account's identity, "" for guests and server-driven entities.</summary>
        public string OwnerIdentity { get; internal set; } = "";
        public ushort OwnerWorkerIndex { get; internal set; } = ushort.MaxValue;
        public uint Epoch { get; internal set; }
        /// <summary>The registered prefab it was made from (NetworkPrefabs id), or 65535.</summary>
        internal ushort PrefabId = ushort.MaxValue;

        string _scopeKey = "";
        /// <summary>The scope the entity is in: its container's, else the one it was spawned into.</summary>
        public string ScopeKey => _container != null ? _container.ScopeKey : _scopeKey;
        public ulong InstanceId => _container != null ? _container.InstanceId : 0;

        Container _container;
        /// <summary>The container the entity is parented in (null: the scope root).</summary>
        public Container Container => _container;
        /// <summary>The physics space it simulates in: in one process every body shares the scope frame.</summary>
        public Container Space => null;
        /// <summary>The container this entity carries (a ship's interior), or null.</summary>
        public Container Carried => GetComponent<Container>();

        public Vector3 LocalPosition => _container != null ? _container.ContentRoot.InverseTransformPoint(transform.position) : transform.position;
        public Quaternion LocalRotation => _container != null ? Quaternion.Inverse(_container.ContentRoot.rotation) * transform.rotation : transform.rotation;

        public EntityMotion Motion { get; } = new EntityMotion();
        public PersistentEntity Persistent => GetComponent<PersistentEntity>();

        /// <summary>The entity's spatial extent in its own space, when it declared one.</summary>
        public Bounds? Extent { get; private set; }

        NetworkBehaviour[] _behaviours;
        public NetworkBehaviour[] Behaviours
        {
            get
            {
                if (_behaviours == null || !IsSpawned) _behaviours = OwnBehaviours();
                return _behaviours;
            }
        }

        /// <summary>The entity's behaviours: its own and its children's, but not those of an entity nested in it.</summary>
        NetworkBehaviour[] OwnBehaviours() =>
            System.Array.FindAll(GetComponentsInChildren<NetworkBehaviour>(true), b => b.Identity == this);

        public PhysicsScene PhysicsScene => gameObject.scene.GetPhysicsScene();

        public Vector3 ToScope(Vector3 worldPosition) => PhysicsFrames.ToScope(worldPosition, Space);
        public Vector3 FromScope(Vector3 scopePosition) => PhysicsFrames.FromScope(scopePosition, Space);

        /// <summary>Teleports within the scope: the container at the spot (or the scope root) takes the entity.</summary>
        public void PlaceInScope(Vector3 framePosition, Quaternion rotation)
        {
            Container carried = Carried;
            Container target = ContainerRegistry.Find(framePosition, carried, 0, InstanceId);
            transform.SetParent(target != null ? target.ContentRoot : null, true);
            transform.SetPositionAndRotation(framePosition, rotation);
            RefreshContainer();
        }

        /// <summary>Puts the entity into a container at a pose relative to it (null: the scope root).</summary>
        public void SetLocalPose(Container container, Vector3 localPosition, Quaternion localRotation)
        {
            transform.SetParent(container != null ? container.ContentRoot : null, false);
            transform.localPosition = localPosition;
            transform.localRotation = localRotation;
            RefreshContainer();
        }

        /// <summary>The pose at a past tick; one process renders the present, so that is the current pose.</summary>
        public bool TryGetPoseAt(uint tick, out Vector3 position, out Quaternion rotation)
        {
            position = transform.position;
            rotation = transform.rotation;
            return IsSpawned;
        }

        public void SetExtent(Bounds localBounds) => Extent = localBounds;
        public void ClearExtent() => Extent = null;

        internal void SpawnedInto(ulong netId, string scopeKey)
        {
            NetId = netId;
            _scopeKey = scopeKey ?? "";
            _behaviours = OwnBehaviours();
            for (int i = 0; i < _behaviours.Length; i++) _behaviours[i].BehaviourIndex = (byte)i;
            _container = ContainerAround();
            if (_container != null) _container.Add(this);
        }

        internal void Unregister()
        {
            if (_container != null) _container.Remove(this);
            _container = null;
        }

        /// <summary>The nearest container above the entity's transform (its own carried container excluded).</summary>
        internal Container ContainerAround()
        {
            Transform parent = transform.parent;
            return parent != null ? parent.GetComponentInParent<Container>() : null;
        }

        /// <summary>Follows the transform: when the entity was moved into another container, the
        /// membership moves and every behaviour hears OnContainerChanged.</summary>
        internal void RefreshContainer()
        {
            if (!IsSpawned) return;
            Container current = ContainerAround();
            if (current == _container) return;
            Container previous = _container;
            if (previous != null) { _scopeKey = previous.ScopeKey; previous.Remove(this); }
            _container = current;
            if (current != null) current.Add(this);
            foreach (NetworkBehaviour behaviour in Behaviours)
                if (behaviour != null) behaviour.OnContainerChanged(previous, current);
        }
    }
}
