/*
 * Carries the authority's answer to one craft request over the network: which fabricator and
 * blueprint it concerned, a refusal reason, and on success the product and how many were made. Ok
 * holds only when Refusal is None, and ToString reports either the count made or the refusal.
 */
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>The authority's answer to a craft request.</summary>
    public sealed class CraftResult : INetworkSerializable
    {
        public CraftRefusal Refusal;
        public int Count;
        public string FabricatorId = "";
        public string BlueprintId = "";
        public string ProductId = "";

        /// <summary>
        /// The field order on the wire must match Deserialize exactly, and null strings go out as
        /// empty.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteString(FabricatorId ?? "");
            writer.WriteString(BlueprintId ?? "");
            writer.WriteByte((byte)Refusal);
            writer.WriteString(ProductId ?? "");
            writer.WriteInt(Count);
        }

        public void Deserialize(NetworkReader reader)
        {
            FabricatorId = reader.ReadString() ?? "";
            BlueprintId = reader.ReadString() ?? "";
            Refusal = (CraftRefusal)reader.ReadByte();
            ProductId = reader.ReadString() ?? "";
            Count = reader.ReadInt();
        }

        public bool Ok => Refusal == CraftRefusal.None;
        public override string ToString() => Ok ? $"{BlueprintId}: made {Count} x {ProductId}" : $"{BlueprintId}: {Refusal}";
    }
}
