/*
 * Carries the authority's account of one item action back over the network: the action, the
 * container and direction, the item, how many moved out of how many were asked for, and a refusal
 * reason with the container's display noun. RefusalText turns the refusal into player-facing text
 * through the item catalog and ItemRefusals.
 */
using System;
using Nebula;

namespace Tellatia
{
    /// <summary>The authority's report on one item action: what moved, and why not when refused.</summary>
    public sealed class ItemReport : INetworkSerializable
    {
        public ItemAction Action;
        public ulong ContainerNetId;
        public bool ToContainer;
        public string ItemId = "";
        public string Metadata = "";
        public int Moved;
        public int Requested;
        public ItemRefusal Refusal;
        public string Noun = "";

        /// <summary>Refusal text, sized by the item's data size when there was no data
        /// space, else by its size; 0 when the item is unknown.</summary>
        public string RefusalText
        {
            get
            {
                // Size stays 0 when the catalog does not know the item; a NoDataSpace refusal uses
                // the item's data size, and any other refusal uses its magnitude.
                long size = 0L;
                if (ItemCatalog.Default.TryGetSize(ItemId, out long magnitude, out long dataSize))
                    size = Refusal == ItemRefusal.NoDataSpace
                        ? dataSize
                        : magnitude;
                // An empty Noun reads as "container" in the text.
                return ItemRefusals.Text(Refusal, string.IsNullOrEmpty(Noun) ? "container" : Noun, size);
            }
        }

        /// <summary>
        /// Deserialize reads the fields back in this same order, with enums as single bytes and
        /// null strings as empty.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteByte((byte)Action);
            writer.WriteULong(ContainerNetId);
            writer.WriteBool(ToContainer);
            writer.WriteString(ItemId ?? "");
            writer.WriteString(Metadata ?? "");
            writer.WriteInt(Moved);
            writer.WriteInt(Requested);
            writer.WriteByte((byte)Refusal);
            writer.WriteString(Noun ?? "");
        }

        public void Deserialize(NetworkReader reader)
        {
            Action = (ItemAction)reader.ReadByte();
            ContainerNetId = reader.ReadULong();
            ToContainer = reader.ReadBool();
            ItemId = reader.ReadString() ?? "";
            Metadata = reader.ReadString() ?? "";
            Moved = reader.ReadInt();
            Requested = reader.ReadInt();
            Refusal = (ItemRefusal)reader.ReadByte();
            Noun = reader.ReadString() ?? "";
        }

        public override string ToString()
            => $"{Action} {ItemId}: {Moved}/{Requested}{(Refusal != ItemRefusal.None ? $" ({Refusal})" : "")}";
    }
}
