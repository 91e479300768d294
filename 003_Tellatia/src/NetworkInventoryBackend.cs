/*
 * Forwards inventory actions to a PlayerController as move, drop and take-all requests, and turns
 * item reports for that same pawn into Notice events. Targets are built from ItemContainer
 * compartments on demand and cached: Player and Fabricator for the pawn's own items, and one
 * target per nearby container in _targets. Setting Pawn to a new value discards all of them. Make
 * and Fabricator fill shared scratch lists before building each InventoryTarget. The constructor
 * subscribes to a static PlayerController event, so Dispose is what unsubscribes and clears the
 * highlight.
 */
using System;
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;

namespace Tellatia
{
    // Content lists arrive over the network for the pawn's own inventory and
    // whatever containers are in reach; a container counts as loaded once its
    // contents are known.
    public sealed class NetworkInventoryBackend : IInventoryBackend, IDisposable
    {
        public event Action<string, string, ToastKind> Notice;

        private PlayerController _pawn;
        private InventoryTarget _player;
        private InventoryTarget _fabricator;
        /// <summary>
        /// Gives each container one target, so repeated GetNearby calls return the same
        /// InventoryTarget objects; entries out of reach stay until GetNearby prunes them.
        /// </summary>
        private readonly Dictionary<ItemContainer, InventoryTarget> _targets = new();
        /// <summary>
        /// Refilled by ItemContainer.InReach on every GetNearby call.
        /// </summary>
        private readonly List<ItemContainer> _inReach = new();
        /// <summary>
        /// Scratch lists shared by Make and Fabricator and cleared at the start of each build.
        /// </summary>
        private readonly List<ItemStorage> _storages = new();
        private readonly List<string> _nouns = new();
        private readonly List<int> _indices = new();
        private readonly List<string> _titles = new();
        private readonly List<bool> _readOnlyList = new();

        public NetworkInventoryBackend()
        {
            // The event is static, so this backend keeps receiving reports until Dispose runs.
            PlayerController.ItemReportReceived += OnReport;
        }

        public void Dispose()
        {
            PlayerController.ItemReportReceived -= OnReport;
            ContainerHighlight.Clear();
        }

        public PlayerController Pawn
        {
            get => _pawn;
            set
            {
                // Reassigning the same pawn keeps the caches; a different pawn drops them because
                // the cached targets wrap the old pawn's containers.
                if (_pawn == value) return;
                _pawn = value;
                _player = null;
                _fabricator = null;
                _targets.Clear();
            }
        }

        public InventoryTarget Player
        {
            get
            {
                if (_pawn == null || _pawn.Items == null) return null;
                // Built once per pawn and reused until Pawn changes; while the pawn or its Items
                // is missing, null is returned and nothing is cached.
                return _player ??= Make(_pawn.Items, InventoryTargetKind.Player, "Inventory");
            }
        }

        public InventoryTarget Fabricator
        {
            get
            {
                if (_pawn == null || _pawn.Items == null) return null;
                if (_fabricator != null) return _fabricator;
                var container = _pawn.Items;
                _storages.Clear();
                _nouns.Clear();
                _indices.Clear();
                _titles.Clear();
                _readOnlyList.Clear();
                // Parts the pawn has no compartment for, with an index below zero, are left out,
                // so the target can hold fewer sections than Parts lists.
                foreach (var part in Tellatia.Fabricator.Parts)
                {
                    var index = _pawn.FabricatorIndex(part);
                    if (index < 0) continue;
                    _storages.Add(container.Storage(index));
                    _nouns.Add("Fabricator");
                    _indices.Add(index);
                    // Here the list holds the data-only flags, which only the Blueprints section has.
                    _readOnlyList.Add(part == FabricatorPart.Data);
                    _titles.Add(part switch
                    {
                        FabricatorPart.Input => "Input",
                        FabricatorPart.Data => "Blueprints",
                        _ => "Output",
                    });
                }
                // A local copy, so the loaded check keeps reading this pawn even after Pawn is
                // reassigned.
                var pawn = _pawn;
                // The fabricator counts as loaded while FabricatorInUse holds a non-empty value.
                return _fabricator = new InventoryTarget(
                    container, InventoryTargetKind.Fabricator, "Fabricator",
                    _storages, _nouns,
                    () => pawn != null && !string.IsNullOrEmpty(pawn.FabricatorInUse.Value),
                    _indices, _titles, _readOnlyList, null);
            }
        }

        public void GetNearby(List<InventoryTarget> into)
        {
            into.Clear();
            if (_pawn == null) return;
            ItemContainer.InReach(_pawn, _inReach);
            foreach (var container in _inReach)
            {
                if (container == null) continue;
                if (!_targets.TryGetValue(container, out var target))
                {
                    var crate = container.GetComponent<Crate>();
                    var pouch = container.GetComponent<ItemPouch>();
                    // The checks run in order: Crate, then ItemPouch, then ScavCache, then a plain
                    // Container. A container with both a Crate and an ItemPouch is therefore
                    // treated as a crate.
                    target = crate != null ? Make(container, InventoryTargetKind.Crate, crate.DisplayName)
                        : pouch != null ? Make(container, InventoryTargetKind.Pouch, "Item pouch")
                        : container.GetComponent<ScavCache>() is { } cache
                            ? Make(container, InventoryTargetKind.Container, cache.DisplayName)
                            : Make(container, InventoryTargetKind.Container, "Container");
                    _targets[container] = target;
                }
                into.Add(target);
            }
            // Pruning runs only when the cache holds more than eight entries beyond those in
            // reach, for example 12 cached with 3 in reach. Destroyed or unspawned keys are
            // collected first because a Dictionary cannot be changed while it is enumerated.
            if (_targets.Count > into.Count + 8)
            {
                var dead = new List<ItemContainer>();
                foreach (var kv in _targets)
                    if (kv.Key == null || !kv.Key.IsSpawned) dead.Add(kv.Key);
                foreach (var key in dead) _targets.Remove(key);
            }
        }

        // Mounted gear is read only and listed in its own named section.
        private InventoryTarget Make(ItemContainer c, InventoryTargetKind kind, string label)
        {
            _storages.Clear();
            _nouns.Clear();
            _indices.Clear();
            _titles.Clear();
            _readOnlyList.Clear();
            // Bound compartments are skipped, so section i need not be compartment i. _indices
            // keeps the container index that Move and Drop map back through ContainerIndexOf.
            for (var i = 0; i < c.CompartmentCount; i++)
            {
                if (c.IsBoundCompartment(i)) continue;
                var gear = PlayerController.IsGearCompartment(c, i);
                _storages.Add(c.Storage(i));
                _nouns.Add(c.NounOf(i));
                _indices.Add(i);
                // Ordinary compartments get an empty title; gear is also flagged read only.
                _titles.Add(gear ? "Equipped" : "");
                _readOnlyList.Add(gear);
            }
            return new InventoryTarget(
                c, kind, label,
                _storages, _nouns,
                () => c != null && c.ContentsKnown,
                _indices, _titles, null, _readOnlyList);
        }

        public void Move(InventoryTarget from, int fromIndex, InventoryTarget to, int toIndex,
            IReadOnlyList<ItemStack> stacks)
        {
            // Both targets must be keyed by an ItemContainer; anything else, or a missing pawn, is
            // ignored without a notice.
            if (_pawn == null || from?.Key is not ItemContainer f || to?.Key is not ItemContainer t) return;
            _pawn.RequestMoveItems(f, from.ContainerIndexOf(fromIndex),
                t, to.ContainerIndexOf(toIndex), stacks);
        }

        public void Drop(InventoryTarget from, int fromIndex, IReadOnlyList<ItemStack> stacks)
        {
            if (_pawn == null || from?.Key is not ItemContainer f) return;
            _pawn.RequestDropItems(f, from.ContainerIndexOf(fromIndex), stacks);
        }

        public void TakeAll(InventoryTarget from)
        {
            // The pawn's own inventory and the fabricator cannot be targets of take-all.
            if (_pawn == null || from?.Key is not ItemContainer source || from.Kind == InventoryTargetKind.Player
                || from.Kind == InventoryTargetKind.Fabricator) return;
            _pawn.RequestTakeAll(source);
        }

        public void Highlight(InventoryTarget target)
        {
            // Only nearby containers are highlighted; any other target, or a key that is not an
            // ItemContainer, clears the highlight through null.
            var c = target != null && target.Kind != InventoryTargetKind.Player
                    && target.Kind != InventoryTargetKind.Fabricator
                ? target.Key as ItemContainer : null;
            ContainerHighlight.Show(c != null ? c.gameObject : null);
        }

        private void OnReport(PlayerController pawn, ItemReport report)
        {
            // The static event carries the reporting pawn, so reports for any pawn other than the
            // current one are dropped.
            if (pawn != _pawn || report == null) return;
            // Only move, drop and pick-up reports can become notices.
            if (report.Action is not (ItemAction.Move or ItemAction.Drop or ItemAction.PickUp)) return;
            if (ItemNotices.For(report, out var t, out var b, out var k)) Notice?.Invoke(t, b, k);
        }
    }
}
