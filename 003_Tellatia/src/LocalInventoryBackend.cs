/*
 * Simulates inventory actions in memory. The constructor builds a pawn inventory of 0.5 cubic
 * metres and 50 megabytes. Callers add or remove containers. Move, Drop and TakeAll shift stacks
 * between compartments with ItemStorage.Transfer. Each action writes a Log line per transfer and
 * fills an ItemReport with summed requested and moved counts and the first refusal. Finish then
 * prunes emptied pouches and raises Notice when ItemNotices produces text.
 */
using System;
using System.Collections.Generic;
using Tellatia.UI;

namespace Tellatia
{
    // Local backend: the pawn's inventory and any added containers move real
    // items through ItemStorage so the window can be driven without a server.
    public sealed class LocalInventoryBackend : IInventoryBackend
    {
        private readonly ItemCatalog _catalog;
        /// <summary>
        /// Nearby targets in insertion order; Drop reuses the first pouch here that still has free
        /// volume.
        /// </summary>
        private readonly List<InventoryTarget> _nearby = new();

        /// <summary>
        /// One entry per transfer attempt, including attempts that moved zero items, because the
        /// result is logged whether or not it was refused.
        /// </summary>
        public readonly List<string> Log = new();
        public event Action<string, string, ToastKind> Notice;

        public LocalInventoryBackend(ItemCatalog catalog = null)
        {
            // Falls back to ItemCatalog.Default, so every storage this backend creates shares one
            // catalog.
            _catalog = catalog ?? ItemCatalog.Default;
            var inventory = ItemStorage.Create("Inventory", 0.5f, 50f, _catalog);
            Player = new InventoryTarget(inventory, InventoryTargetKind.Player, "Inventory",
                new[] { inventory }, new[] { "inventory" });
        }

        /// <summary>
        /// Compartment 0 is the only compartment Player was built with.
        /// </summary>
        public ItemStorage Inventory => Player.Compartment(0);
        public InventoryTarget Player { get; }
        public InventoryTarget Highlighted { get; private set; }

        /// <summary>
        /// Builds a single-compartment target whose one noun is what notices name it by. The loaded
        /// callback is handed to InventoryTarget as given, and is null when omitted.
        /// </summary>
        public InventoryTarget AddContainer(InventoryTargetKind kind, string label,
            float cubicMetres, float megabytes, string noun, Func<bool> loaded = null)
        {
            var storage = ItemStorage.Create("Contents", cubicMetres, megabytes, _catalog);
            var target = new InventoryTarget(storage, kind, label, new[] { storage }, new[] { noun },
                loaded);
            _nearby.Add(target);
            return target;
        }

        /// <summary>
        /// A target that is not in the list is ignored, since List.Remove just returns false.
        /// </summary>
        public void RemoveContainer(InventoryTarget target) => _nearby.Remove(target);

        public void GetNearby(List<InventoryTarget> into)
        {
            // Fills the caller's list rather than exposing _nearby, so the caller can hold it
            // while containers are added or pruned.
            into.Clear();
            into.AddRange(_nearby);
        }

        public void Move(InventoryTarget from, int fromIndex, InventoryTarget to, int toIndex,
            IReadOnlyList<ItemStack> stacks)
        {
            var source = from?.Compartment(fromIndex);
            var destination = to?.Compartment(toIndex);
            // A null target, a null compartment lookup or null stacks end the call with no log,
            // report or notice.
            if (source == null || destination == null || stacks == null) return;
            var report = new ItemReport
            {
                Action = ItemAction.Move,
                Noun = to.NounOf(toIndex),
            };
            // Each stack transfers on its own, so a refused stack does not stop later ones.
            foreach (var st in stacks)
            {
                var r = ItemStorage.Transfer(source, destination, st.ItemId, st.Metadata, st.Count);
                Log.Add($"move {r.Moved} x {st.ItemId} {from.Label}[{fromIndex}] -> "
                        + $"{to.Label}[{toIndex}]");
                Tally(report, st, r);
            }
            Finish(report);
        }

        public void Drop(InventoryTarget from, int fromIndex, IReadOnlyList<ItemStack> stacks)
        {
            var source = from?.Compartment(fromIndex);
            if (source == null || stacks == null) return;
            // Reuses the first nearby pouch with free volume, otherwise creates a 1 cubic metre, 0
            // megabyte pouch. If nothing lands in a new pouch, Finish removes it again.
            var pouch = _nearby.Find(t => t.Kind == InventoryTargetKind.Pouch
                                          && t.Compartment(0).FreeVolume > 0)
                        ?? AddContainer(InventoryTargetKind.Pouch, "Item pouch", 1f, 0f, "item pouch");
            var report = new ItemReport { Action = ItemAction.Drop, Noun = "item pouch" };
            foreach (var st in stacks)
            {
                var r = ItemStorage.Transfer(source, pouch.Compartment(0), st.ItemId, st.Metadata, st.Count);
                Log.Add($"drop {r.Moved} x {st.ItemId} {from.Label}[{fromIndex}]");
                Tally(report, st, r);
            }
            Finish(report);
        }

        public void TakeAll(InventoryTarget from)
        {
            var src = from?.Compartment(0);
            var dest = Inventory;
            // Taking from the pawn's own inventory, or from a first compartment that is read only,
            // is ignored.
            if (src == null || from == Player || from.IsReadOnly(0)) return;
            // Copied before any transfer so that index i keeps matching planned[i], which PlanAll
            // fills per entry of this list.
            var stacks = new List<ItemStack>(src.Stacks);
            var planned = new List<int>();
            var plan = ItemStorage.PlanAll(src, dest, stacks, planned, out var blocking);
            var report = new ItemReport
            {
                Action = ItemAction.PickUp,
                Noun = "inventory",
                Requested = plan.Requested,
                Refusal = plan.Refusal,
            };
            // Names the blocking item when there is a refusal and it is known, otherwise the first
            // stack; with no stacks, ItemId stays unset.
            if (stacks.Count > 0)
                report.ItemId = plan.Refusal != ItemRefusal.None && !string.IsNullOrEmpty(blocking)
                    ? blocking : stacks[0].ItemId;
            for (var i = 0; i < stacks.Count; i++)
            {
                // Only counts PlanAll allowed are moved. Requested and Refusal come from the plan,
                // not from these transfers.
                if (planned[i] <= 0) continue;
                var r = ItemStorage.Transfer(src, dest, stacks[i].ItemId, stacks[i].Metadata, planned[i]);
                Log.Add($"take {r.Moved} x {stacks[i].ItemId} {from.Label}[0]");
                report.Moved += r.Moved;
            }
            Finish(report);
        }

        public void Highlight(InventoryTarget target)
        {
            // The pawn's own target is never highlighted; passing it or null clears Highlighted.
            Highlighted = target != null && target.Kind != InventoryTargetKind.Player
                ? target
                : null;
        }

        /// <summary>
        /// Example: stacks of 5 and 3, where the first moves 5 and the second moves 1 with a
        /// refusal, give Requested 8 and Moved 6. The refusal and item recorded are the second
        /// stack's, as it is the first refused.
        /// </summary>
        private static void Tally(ItemReport report, ItemStack st, ItemTransfer r)
        {
            report.Requested += st.Count;
            report.Moved += r.Moved;
            if (r.Refusal != ItemRefusal.None && report.Refusal == ItemRefusal.None)
            {
                report.Refusal = r.Refusal;
                report.ItemId = st.ItemId;
            }
        }

        // Emptied pouches are removed from the nearby list.
        private void Finish(ItemReport report)
        {
            _nearby.RemoveAll(t => t.Kind == InventoryTargetKind.Pouch && t.Compartment(0).IsEmpty);
            // A notice goes out only when ItemNotices.For returns true.
            if (ItemNotices.For(report, out var text, out var br, out var kind))
                Notice?.Invoke(text, br, kind);
        }
    }
}
