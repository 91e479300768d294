using System;
using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Tellatia's economy on a worker: the <see cref="EconomyRouter"/> everything talks
    /// to, and the mirrors that carry the store into the player-visible inventories.
    /// </summary>
    public static class EconomyService
    {
        /// <summary>
        /// Created on first read of Router, and again after ResetStatics clears it, so every new
        /// router gets its own two subscriptions.
        /// </summary>
        static EconomyRouter _router;

        // The statics go back between sessions: the editor keeps its domain, so play → stop → play
        // starts again from no router and no mirrors.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _router = null;
            Mirrors.Clear();
        }

        /// <summary>The worker's game layer on the store: the <see cref="EconomyHost"/> attaches the store it
        /// connects once it knows which one that is.</summary>
        public static EconomyRouter Router
        {
            get
            {
                if (_router != null) return _router;
                _router = new EconomyRouter();
                // These two subscriptions are made only here, once per router, so the mirrors
                // never hear a change twice.
                _router.ContainerChanged += OnContainerChanged;
                _router.Attached += OnAttached;
                return _router;
            }
        }

        public static IEconomy Current => Router;
        public static IEconomyStore Store => Router;
        public static IEconomyView View => Router;

        // --- Mirroring: the store computes, inventories keep --------------------------------------
        //
        // A store container that stands beside an ItemContainer copies into it: every change of the
        // store is applied to the same slots of the mirror, and when the store attaches every mirror
        // takes the store's figures again.

        static readonly Dictionary<ContainerId, List<(ItemContainer container, int index)>> Mirrors = new();

        public static void Mirror(ContainerId id, ItemContainer container, int index)
        {
            // A None id or a null container is ignored, so nothing is registered.
            if (id.IsNone || container == null) return;
            if (!Mirrors.TryGetValue(id, out var list)) Mirrors[id] = list = new();
            // Entries for containers that are gone, and any earlier entry for this same container,
            // are dropped first. Mirroring a container again therefore moves it to the new index
            // rather than adding a second copy.
            list.RemoveAll(m => m.container == null || m.container == container);
            list.Add((container, index));
            // The store may not know the container yet. The mirror then keeps its own figures
            // until the store attaches or the container changes.
            if (Router.TryGetContainer(id, out var snapshot)) container.ApplyStoreSnapshot(index, snapshot);
        }

        public static void Unmirror(ContainerId id, ItemContainer container)
        {
            if (!Mirrors.TryGetValue(id, out var list)) return;
            list.RemoveAll(m => m.container == null || m.container == container);
            if (list.Count == 0) Mirrors.Remove(id);
        }

        /// <summary>True if some worker-visible inventory mirrors this container right now.</summary>
        public static bool IsMirrored(ContainerId id) =>
            Mirrors.TryGetValue(id, out var list) && list.Exists(m => m.container != null);

        static void OnContainerChanged(ContainerSnapshot snapshot)
        {
            // Changes to containers nobody mirrors are ignored.
            if (snapshot == null || !Mirrors.TryGetValue(snapshot.Id, out var list)) return;
            list.RemoveAll(m => m.container == null);
            // The key is dropped once its last mirror is gone, so IsMirrored and later changes
            // skip it.
            if (list.Count == 0) { Mirrors.Remove(snapshot.Id); return; }
            // A copy is iterated, so an inventory that mirrors or unmirrors while applying a
            // snapshot does not break the loop.
            foreach (var mirror in list.ToArray()) mirror.container.ApplyStoreSnapshot(mirror.index, snapshot);
        }

        /// <summary>The store attached (startup, or a reconnect): every mirror takes the store's figures.</summary>
        static void OnAttached()
        {
            // The dictionary is copied for the same reason: applying a snapshot may add or remove
            // mirrors.
            foreach (var pair in new List<KeyValuePair<ContainerId, List<(ItemContainer container, int index)>>>(Mirrors))
            {
                // A container the attached store does not know keeps its mirrors' current figures.
                if (!Router.TryGetContainer(pair.Key, out var snapshot)) continue;
                foreach (var mirror in pair.Value.ToArray())
                    if (mirror.container != null) mirror.container.ApplyStoreSnapshot(mirror.index, snapshot);
            }
        }

        /// <summary>The game's whole catalogue as the store knows it: a volume from cubic centimetres,
        /// data as its own figure.</summary>
        public static List<ItemSize> CatalogSizes()
        {
            var sizes = new List<ItemSize>();
            foreach (var item in ItemCatalog.Default.All)
                sizes.Add(new ItemSize(item.Id,
                    EconomyUnits.SizeFromCubicCentimetres(item.VolumeUnits),
                    (ulong)Math.Max(0L, item.DataUnits)));
            return sizes;
        }

        /// <summary>What reason a refusal gets on the game's wording.</summary>
        public static ItemRefusal RefusalOf(EconomyResult result)
        {
            switch (result.Error)
            {
                case EconomyError.None: return ItemRefusal.None;
                case EconomyError.NoSpace: return ItemRefusal.NoSpace;
                case EconomyError.NoDataSpace: return ItemRefusal.NoDataSpace;
                case EconomyError.NoDataStorage: return ItemRefusal.NoDataStorage;
                case EconomyError.TooBig: return ItemRefusal.TooBig;
                case EconomyError.NotEnoughItems: return ItemRefusal.NotInSource;
                case EconomyError.UnknownItem: return ItemRefusal.UnknownItem;
                case EconomyError.NoContainer: return ItemRefusal.NoContainer;
                case EconomyError.InvalidArgument: return ItemRefusal.InvalidCount;
                // Any error not listed here reaches the game as Unavailable.
                default: return ItemRefusal.Unavailable;
            }
        }
    }
}
