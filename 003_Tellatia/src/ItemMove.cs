using Nebula;

namespace Tellatia
{
    /// <summary>One stack moved between the pawn's inventory and another container's compartment.</summary>
    public sealed class ItemMove : INetworkSerializable
    {
        /// <summary>The other container: the one moved into or taken from.</summary>
        public ulong OtherNetId;
        /// <summary>The other container's compartment.</summary>
        public byte ToIndex;
        public string ItemId = "";
        public string Metadata = "";
        public int Count;

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteULong(OtherNetId);
            writer.WriteByte(ToIndex);
            writer.WriteString(ItemId ?? "");
            writer.WriteString(Metadata ?? "");
            writer.WriteInt(Count);
        }

        public void Deserialize(NetworkReader reader)
        {
            OtherNetId = reader.ReadULong();
            ToIndex = reader.ReadByte();
            ItemId = reader.ReadString() ?? "";
            Metadata = reader.ReadString() ?? "";
            Count = reader.ReadInt();
        }
    }
}
