using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A lootable scav cache placed at a camp's or a dungeon floor's container marker.
    /// Its loot lives in the <see cref="ItemContainer"/> beside it; <see cref="CampId"/>
    /// and <see cref="MarkerId"/> tie it to its camp and marker.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(ItemContainer))]
    [DisallowMultipleComponent]
    public sealed class ScavCache : NetworkBehaviour
    {
        /// <summary>Volume capacity of a cache.</summary>
        public const float Volume = 1.5f; // m³

        /// <summary>
        /// Data capacity alongside the volume, passed to the spec in megabytes.
        /// </summary>
        public const float DataStorage = 20f; // MB

        /// <summary>Which camp this cache belongs to. Network-synced, so an opened
        /// cache on a client can be traced back to the camp without an RPC for
        /// every container interaction.</summary>
        public NetworkVariable<string> CampId = new NetworkVariable<string>("");

        /// <summary>The marker that spawned this cache.</summary>
        public NetworkVariable<string> MarkerId = new NetworkVariable<string>("");

        /// <summary>
        /// Whether this cache stays shut until its camp (or dungeon run) is cleared.
        /// When false the cache is open from spawn.
        /// </summary>
        public NetworkVariable<bool> OpensWhenCleared = new NetworkVariable<bool>(true);

        ItemContainer _items;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();

        public ItemContainer Items
        {
            get
            {
                if (_items == null) _items = GetComponent<ItemContainer>();
                return _items;
            }
        }

        public ItemStorage Contents => Items == null ? null : Items.Primary;

        /// <summary>The camp this cache belongs to.</summary>
        public PlacedLocation Location => Locations.Find(CampId.Value);

        /// <summary>
        /// Whether the cache can be opened: always when it does not wait for a clear,
        /// otherwise once its camp (or, for a dungeon cache, its run) has been cleared.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (!OpensWhenCleared.Value) return true;
                // Camp ids that parse as a dungeon run are cleared by the run, everything else by
                // its world camp.
                if (!Dungeons.TryParse(CampId.Value, out var run)) return LocationStates.IsCleared(Location);
                return Dungeons.IsCleared(run);
            }
        }

        /// <summary>What the prompt calls this cache: the marker's own name, or the
        /// generic stash.</summary>
        public string DisplayName
        {
            get
            {
                var location = Location;
                ContainerMarker marker;
                // Dungeon caches look up their marker through the run's blocks; world
                // camps through the camp's blocks.
                if (Dungeons.TryParse(CampId.Value, out var run))
                    marker = Dungeons.BlocksOf(run).ContainerOf(MarkerId.Value)?.Marker;
                else
                    marker = location != null ? LocationBlocks.Of(location).ContainerOf(MarkerId.Value)?.Marker : null;
                // Falls back to the generic name when the marker is missing or has no name; Noun
                // relies on this exact string.
                return marker != null && !string.IsNullOrEmpty(marker.DisplayName) ? marker.DisplayName : "Scav cache";
            }
        }

        /// <summary>The prompt's object name: the display name in lower case.</summary>
        public string Noun => DisplayName == "Scav cache" ? "scav cache" : DisplayName.ToLowerInvariant();

        public static readonly List<ScavCache> All = new List<ScavCache>();

        /// <summary>
        /// The cache a collider belongs to, or null.
        /// </summary>
        public static ScavCache ForCollider(Collider collider)
        {
            return collider == null ? null : collider.GetComponentInParent<ScavCache>();
        }

        public static ScavCache Of(string locationId, string markerId)
        {
            foreach (var cache in All)
            {
                // Caches that are destroyed or not spawned are skipped; the first match wins if
                // ids repeat.
                if (cache != null && cache.IsSpawned && cache.CampId.Value == locationId && cache.MarkerId.Value == markerId)
                    return cache;
            }

            return null;
        }

        public static ContainerSpec Spec => new ContainerSpec(
            ContainerKind.Crate,
            default(PlayerKey),
            EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres(ScavCache.Volume)),
            (ulong)ItemUnits.FromMegabytes(ScavCache.DataStorage));

        public override void OnNetworkSpawn()
        {
            // Guarded so a repeated spawn does not add the cache twice.
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnNetworkDespawn() => All.Remove(this);

        /// <summary>
        /// Also removed on destroy, in case the object goes away without a despawn.
        /// </summary>
        void OnDestroy() => All.Remove(this);

    }
}
