namespace Tellatia
{
    /// <summary>
    /// A count of one kind of item: its id and metadata (a collapsed crate's container id, say)
    /// together name the kind, so two stacks of one id with different metadata stay apart.
    /// </summary>
    public readonly struct ItemStack
    {
        public readonly string ItemId;
        /// <summary>Never null: a null given is kept as empty.</summary>
        public readonly string Metadata;
        public readonly int Count;

        public ItemStack(string itemId, string metadata, int count)
        {
            ItemId = itemId ?? "";
            Metadata = metadata ?? "";
            Count = count;
        }

        /// <summary>True when this stack is of the kind <c>(itemId, metadata)</c>; a null metadata
        /// reads as empty.</summary>
        public bool IsKind(string itemId, string metadata) =>
            ItemId == (itemId ?? "") && Metadata == (metadata ?? "");

        /// <summary>"3 x iron_ore", with the metadata in brackets when there is any, so a list of
        /// stacks prints as a readable line in the logs.</summary>
        public override string ToString() =>
            Metadata.Length == 0 ? $"{Count} x {ItemId}" : $"{Count} x {ItemId} [{Metadata}]";
    }
}
