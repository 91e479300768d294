using Tellatia.UI;

namespace Tellatia
{
    /// <summary>What a storage list shows and in which order: a name search, a category (None for
    /// every one), the sort key and its direction.</summary>
    public struct ItemListQuery
    {
        public string Search;
        public ItemCategory Category;
        public ItemSortKey Sort;
        public bool Descending;

        /// <summary>Everything, by name from A.</summary>
        public static ItemListQuery Default => new ItemListQuery
        {
            Search = "",
            Category = ItemCategory.None,
            Sort = ItemSortKey.Name,
            Descending = DefaultDescending(ItemSortKey.Name),
        };

        /// <summary>Names run from A; counts and sizes from the most.</summary>
        public static bool DefaultDescending(ItemSortKey sort) => sort != ItemSortKey.Name;
    }
}
