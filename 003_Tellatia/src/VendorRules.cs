using System;
using System.Collections.Generic;
using Tellatia.Economy;

namespace Tellatia
{
    /// <summary>
    /// The vendor trade's pure rules, on their own so they hold without a scene.
    /// </summary>
    public static class VendorRules
    {
        /// <summary>"The whole stack": a requested count that means everything the source holds.</summary>
        public const int All = int.MaxValue;

        /// <summary>
        /// Totals what is being sold, one priced line per (item id, metadata) pair in the order first
        /// asked, plus the summed credits. Refusals by precedence: NoSource (no catalog, source or line
        /// buffer), NothingToSell (an empty request), NotSellable (an id the catalog has no price for),
        /// NotEnoughItems (more asked than the source holds), and NothingToSell when no line is left.
        /// Counts of <see cref="All"/> take what is there; pairs are summed and capped at int.MaxValue.
        /// </summary>
        public static VendorRefusal PlanSale(VendorCatalog catalog, ItemStorage source,
            IReadOnlyList<ItemStack> requested, List<SaleLine> lines, out long total)
        {
            // Outputs are reset before any refusal, so a refused plan never leaves stale lines or
            // a stale total.
            total = 0;
            lines?.Clear();

            if (catalog == null || source == null || lines == null)
                return VendorRefusal.NoSource;

            if (requested == null || requested.Count == 0)
                return VendorRefusal.NothingToSell;

            // The dictionary sums repeated pairs, and the list keeps them in the order first
            // asked, which dictionary iteration does not promise.
            var asked = new Dictionary<(string ItemId, string Metadata), long>();
            var order = new List<(string ItemId, string Metadata)>();
            foreach (ItemStack stack in requested)
            {
                // Blank ids and non-positive counts are skipped without refusing. A request made
                // only of these ends as NothingToSell.
                if (string.IsNullOrEmpty(stack.ItemId) || stack.Count <= 0)
                    continue;

                (string ItemId, string Metadata) pair = (stack.ItemId, stack.Metadata ?? "");
                // This refuses on the first unpriced id, before any count is checked.
                if (!catalog.TryGetBuyPrice(stack.ItemId, out _))
                    return VendorRefusal.NotSellable;

                int have = source.Count(stack.ItemId, stack.Metadata ?? "");
                // All resolves to what is held right now. With 10 held, a request for All plus 5
                // more of the same pair asks 15 and gets NotEnoughItems.
                long want = stack.Count == All ? have : stack.Count;
                if (!asked.ContainsKey(pair))
                {
                    asked[pair] = 0;
                    order.Add(pair);
                }

                // The sum is a long, so it cannot wrap. It is capped at int.MaxValue so the uint
                // cast and the comparison with an int count hold.
                asked[pair] = Math.Min(int.MaxValue, asked[pair] + want);
            }

            foreach ((string ItemId, string Metadata) pair in order)
            {
                long want = asked[pair];
                int have = source.Count(pair.ItemId, pair.Metadata);
                if (want <= 0)
                    continue; // a whole-stack request for an item the source no longer holds: sells nothing

                // One short line refuses the whole sale; nothing is sold in part.
                if (want > have)
                {
                    lines.Clear();
                    total = 0;
                    return VendorRefusal.NotEnoughItems;
                }

                // This cannot fail: the first pass refused any id without a price.
                catalog.TryGetBuyPrice(pair.ItemId, out long unit);
                var line = new SaleLine(new ItemAmount(pair.ItemId, pair.Metadata, (uint)want), unit);
                lines.Add(line);
                // An overflowing total throws OverflowException instead of wrapping.
                total = checked(total + line.Total);
            }

            return lines.Count > 0 ? VendorRefusal.None : VendorRefusal.NothingToSell;
        }

        /// <summary>The stacks of a source this catalog buys, each as a whole-stack request, for
        /// "Everything here". Stacks the catalog has no price for are left out.</summary>
        public static List<ItemStack> SellableStacks(VendorCatalog catalog, ItemStorage source, List<ItemStack> into = null)
        {
            into = into ?? new List<ItemStack>();
            into.Clear();

            if (catalog == null || source == null)
                return into;

            foreach (ItemStack stack in source.Stacks)
            {
                // Metadata is kept, so stacks with different metadata stay separate pairs. Repeats
                // merge in PlanSale.
                if (stack.Count > 0 && catalog.TryGetBuyPrice(stack.ItemId, out _))
                    into.Add(new ItemStack(stack.ItemId, stack.Metadata, All));
            }

            return into;
        }

        /// <summary>The credits the catalog would pay for a source's stacks; stacks without a price
        /// count nothing.</summary>
        public static long ValueOf(VendorCatalog catalog, ItemStorage source)
        {
            long total = 0;
            if (catalog == null || source == null)
                return 0;

            foreach (ItemStack stack in source.Stacks)
            {
                if (stack.Count > 0 && catalog.TryGetBuyPrice(stack.ItemId, out long unit))
                    total = checked(total + unit * stack.Count);
            }

            return total;
        }

        /// <summary>Whether an offered item is on sale and whether the balance covers it; the matched
        /// offer line is handed back so the caller needs no second catalog lookup (NotForSale, then
        /// NotEnoughCredits).</summary>
        public static VendorRefusal CheckPurchase(VendorCatalog catalog, string itemId, long credits,
            out VendorCatalog.Offer offer)
        {
            // A missing catalog reads as NotForSale.
            offer = catalog != null ? catalog.FindOffer(itemId) : null;
            if (offer == null)
                return VendorRefusal.NotForSale;

            // Credits equal to the price are enough, and a price of 0 always passes.
            if (credits < offer.Price)
                return VendorRefusal.NotEnoughCredits;

            return VendorRefusal.None;
        }

        /// <summary>The refusal for an economy result: short funds, missing items, no space, no data
        /// space, a missing source or an unsellable item; anything else reads as unavailable.</summary>
        public static VendorRefusal RefusalOf(EconomyResult result)
        {
            switch (result.Error)
            {
                case EconomyError.None:
                    return VendorRefusal.None;
                case EconomyError.InsufficientFunds:
                    return VendorRefusal.NotEnoughCredits;
                case EconomyError.NotEnoughItems:
                    return VendorRefusal.NotEnoughItems;
                case EconomyError.NoSpace:
                case EconomyError.TooBig:
                    return VendorRefusal.NoSpace;
                case EconomyError.NoDataSpace:
                case EconomyError.NoDataStorage:
                    return VendorRefusal.NoDataSpace;
                case EconomyError.NoContainer:
                    return VendorRefusal.NoSource;
                case EconomyError.UnknownItem:
                    return VendorRefusal.NotSellable;
                // This covers any error added later, so it shows the generic retry text.
                default:
                    return VendorRefusal.Unavailable;
            }
        }
    }
}
