using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A pouch of dropped items lying on the ground: what a player drags out of a window, or a
    /// fallen scavenger's loot. Its items live in the <see cref="ItemContainer"/> beside it; once
    /// that is emptied the pouch is taken away.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(ItemContainer))]
    [DisallowMultipleComponent]
    public sealed class ItemPouch : NetworkBehaviour
    {
        /// <summary>How near a drop an existing pouch with room takes the items, metres.</summary>
        public const float GatherRadius = 1.5f;

        public static readonly List<ItemPouch> All = new List<ItemPouch>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();

        ItemContainer _items;
        bool _removing;

        public ItemContainer Items
        {
            get
            {
                if (_items == null) _items = GetComponent<ItemContainer>();
                return _items;
            }
        }

        public ItemStorage Contents => Items == null ? null : Items.Primary;

        /// <summary>The pouch a collider belongs to, or null.</summary>
        public static ItemPouch ForCollider(Collider collider)
        {
            return collider == null ? null : collider.GetComponentInParent<ItemPouch>();
        }

        /// <summary>The nearest spawned pouch within <see cref="GatherRadius"/> of
        /// <paramref name="position"/> that still has room, or null.</summary>
        public static ItemPouch NearestWithRoom(Vector3 position)
        {
            ItemPouch nearest = null;
            float best = GatherRadius;
            foreach (var pouch in All)
            {
                if (pouch == null || !pouch.IsSpawned || pouch._removing || pouch.Contents == null
                    || pouch.Contents.FreeVolume <= 0 || pouch.Items.ContainerIdOf(0).IsNone)
                    continue;
                float distance = Vector3.Distance(pouch.transform.position, position);
                if (distance > best) continue;
                best = distance;
                nearest = pouch;
            }
            return nearest;
        }

        /// <summary>
        /// A new pouch from the game mode's pouch prefab, not yet spawned: the caller gives it a
        /// container and items, then <see cref="Spawn"/>s it. Null when there is no prefab.
        /// </summary>
        public static ItemPouch Create(Vector3 position, Quaternion rotation)
        {
            TellatiaGameMode gameMode = TellatiaGameMode.Instance;
            GameObject prefab = gameMode != null ? gameMode.PouchPrefab : null;
            if (prefab == null || !NetworkPrefabs.TryGetId(prefab, out ushort prefabId))
            {
                NebulaLog.Warn("[inventory] cannot drop an item pouch: " + (prefab == null ? "no pouch prefab on TellatiaGameMode" : prefab.name + " is not in NebulaConfig.NetworkPrefabs"));
                return null;
            }
            NetworkIdentity identity = NetworkPrefabs.Instantiate(prefabId, position, rotation, null);
            if (identity == null) return null;
            identity.name = "Item pouch";
            return identity.GetComponent<ItemPouch>();
        }

        /// <summary>Spawns this pouch on the worker, server-driven in <paramref name="container"/>.
        /// False when it could not be.</summary>
        public bool Spawn(Container container)
        {
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null || Identity == null) return false;
            worker.SpawnServerDriven(Identity, container);
            if (IsSpawned) NebulaLog.Info($"[inventory] dropped {Items.Describe()} at {transform.position}");
            return IsSpawned;
        }

        public override void OnNetworkSpawn()
        {
            if (!All.Contains(this)) All.Add(this);
            if (Items != null) Items.Changed += OnItemsChanged;
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            if (Items != null) Items.Changed -= OnItemsChanged;
        }

        void OnDestroy() => All.Remove(this);

        /// <summary>On the authority, an emptied pouch leaves the store and the world.</summary>
        void OnItemsChanged(ItemContainer items)
        {
            if (_removing || !IsSpawned || !HasAuthority || !items.ContentsKnown || Contents == null || !Contents.IsEmpty)
                return;
            _removing = true;
            items.DeleteIfEmptyFromStore(r =>
            {
                if (this == null || !IsSpawned) return;
                NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                // A refusal means something arrived meanwhile: the pouch stays.
                if (!r.Ok || worker == null) { _removing = false; return; }
                NebulaLog.Info($"[inventory] {name} emptied; taken away");
                worker.Despawn(Identity, userDriven: false);
            });
        }
    }
}
