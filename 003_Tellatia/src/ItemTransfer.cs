namespace Tellatia
{
    /// <summary>
    /// The plan, or the outcome, of one move between storages: how many of those asked for moved,
    /// and the refusal that stopped the rest (<see cref="ItemRefusal.None"/> when nothing did).
    /// </summary>
    public readonly struct ItemTransfer
    {
        public readonly int Moved;
        public readonly int Requested;
        public readonly ItemRefusal Refusal;

        public ItemTransfer(int moved, int requested, ItemRefusal refusal)
        {
            Moved = moved;
            Requested = requested;
            Refusal = refusal;
        }

        /// <summary>Nothing moved, for <paramref name="refusal"/>.</summary>
        public static ItemTransfer Refused(int requested, ItemRefusal refusal) =>
            new ItemTransfer(0, requested, refusal);
    }
}
