/*
 * Plain value types for item stacks, priced sale lines and per-item sizes. Their constructors turn
 * null strings into empty, so lookups and formatting never meet null.
 */
namespace Tellatia.Economy
{
    /// <summary>How much of one stack.</summary>
    public readonly struct ItemAmount
    {
        public readonly string ItemId;
        public readonly string Metadata;
        public readonly uint Quantity;

        public ItemAmount(string itemId, string metadata, uint quantity)
        {
            ItemId = itemId ?? "";
            Metadata = metadata ?? "";
            Quantity = quantity;
        }
        /// <summary>
        /// A stack without metadata carries the empty string, which is what ContainerSnapshot.Count
        /// matches by default.
        /// </summary>
        public ItemAmount(string itemId, uint quantity) : this(itemId, "", quantity) { }

        public override string ToString()
        {
            // The bracketed metadata is only printed when there is some.
            return Metadata.Length == 0
                ? string.Format("{0} x {1}", Quantity, ItemId)
                : string.Format("{0} x {1} [{2}]", Quantity, ItemId, Metadata);
        }
    }

    /// <summary>Credits earned by selling <see cref="Items"/>.</summary>
    public readonly struct SaleLine
    {
        public readonly ItemAmount Items;
        public readonly long UnitPrice;
        /// <summary>
        /// Total multiplies in a checked context, so a product past long's range throws
        /// OverflowException instead of wrapping; for example, 5 units at 12 give 60.
        /// </summary>
        public SaleLine(ItemAmount items, long unitPrice) { Items = items; UnitPrice = unitPrice; }

        /// <summary>The credits earned by the whole.</summary>
        public long Total { get { return checked(UnitPrice * Items.Quantity); } }

        public override string ToString() { return string.Format("{0} at {1}", Items, UnitPrice); }
    }

    /// <summary>What one unit of one item weighs, in whole units.</summary>
    public readonly struct ItemSize
    {
        public readonly string ItemId;
        public readonly ulong Volume;
        public readonly ulong Data;

        public ItemSize(string itemId, ulong volume, ulong data)
        {
            ItemId = itemId ?? "";
            Volume = volume;
            Data = data;
        }
    }
}
