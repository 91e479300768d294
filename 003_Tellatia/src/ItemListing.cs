using System;
using System.Collections.Generic;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// One storage's stacks as a list shows them. A stack belongs to the data list when its item
    /// takes data storage, to the volume list otherwise (an item the catalog does not know
    /// included), so every stack shows in exactly one of the two.
    /// </summary>
    public static class ItemListing
    {
        /// <summary>Fills <paramref name="into"/> with the stacks of <paramref name="kind"/> that
        /// <paramref name="query"/> lets through, in its order.</summary>
        public static void Build(ItemStorage storage, ItemListKind kind, ItemListQuery query, ItemCatalog catalog,
            List<ItemStack> into)
        {
            into.Clear();
            if (storage == null) return;
            string search = query.Search?.Trim() ?? "";
            foreach (ItemStack stack in storage.Stacks)
            {
                if (KindOf(stack.ItemId, catalog) != kind) continue;
                ItemDefinition definition = catalog?.Find(stack.ItemId);
                if (query.Category != ItemCategory.None
                    && (definition != null ? definition.Category : ItemCategory.None) != query.Category)
                    continue;
                if (search.Length > 0 && NameOf(stack.ItemId, catalog).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                into.Add(stack);
            }
            into.Sort((a, b) =>
            {
                int order = 0;
                if (query.Sort == ItemSortKey.Count) order = a.Count.CompareTo(b.Count);
                else if (query.Sort == ItemSortKey.Size) order = SizeOf(a, kind, catalog).CompareTo(SizeOf(b, kind, catalog));
                else order = string.Compare(NameOf(a.ItemId, catalog), NameOf(b.ItemId, catalog), StringComparison.OrdinalIgnoreCase);
                if (query.Descending) order = -order;
                // Ties fall back to the name, then the metadata, so equal rows keep one order.
                if (order == 0) order = string.Compare(NameOf(a.ItemId, catalog), NameOf(b.ItemId, catalog), StringComparison.OrdinalIgnoreCase);
                return order != 0 ? order : string.CompareOrdinal(a.Metadata, b.Metadata);
            });
        }

        /// <summary>The room the whole stack takes on the list's axis: its volume, or its data size.</summary>
        public static long SizeOf(ItemStack stack, ItemListKind kind, ItemCatalog catalog)
        {
            if (catalog == null || !catalog.TryGetSize(stack.ItemId, out long volume, out long data)) return 0L;
            return (kind == ItemListKind.Data ? data : volume) * stack.Count;
        }

        /// <summary>How many stacks of <paramref name="kind"/> the storage holds, whatever a query
        /// would hide.</summary>
        public static int CountOf(ItemStorage storage, ItemListKind kind, ItemCatalog catalog)
        {
            int n = 0;
            if (storage != null)
                foreach (ItemStack stack in storage.Stacks)
                    if (KindOf(stack.ItemId, catalog) == kind) n++;
            return n;
        }

        static ItemListKind KindOf(string itemId, ItemCatalog catalog) =>
            catalog != null && catalog.TryGetSize(itemId, out _, out long data) && data > 0
                ? ItemListKind.Data : ItemListKind.Volume;

        static string NameOf(string itemId, ItemCatalog catalog) => catalog != null ? catalog.NameOf(itemId) : itemId;
    }
}
