/*
 * Describes one move of item stacks from a container slot to another container slot, or to the
 * ground when the destination id is 0, and carries it over the network. Serialize and Deserialize
 * share one field order: source id and slot, destination id and slot, a one-byte stack count, then
 * id, metadata and amount for each stack.
 */
using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>A batch of item stacks moved from one container slot to another, or to the ground.</summary>
    public sealed class ItemMoveBatch : INetworkSerializable
    {
        /// <summary>The most stacks one batch carries on the wire.</summary>
        public const int MaxStacks = 64;

        public ulong FromNetId;
        public byte FromIndex;
        /// <summary>The destination container; 0 for the ground.</summary>
        public ulong ToNetId;
        public byte ToIndex;
        public readonly List<ItemStack> Stacks = new();

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteULong(FromNetId);
            writer.WriteByte(FromIndex);
            writer.WriteULong(ToNetId);
            writer.WriteByte(ToIndex);
            // Only the first MaxStacks stacks are written, so the count fits the single byte that
            // follows; a batch of 70 stacks sends 64.
            int written = Math.Min(Stacks.Count, MaxStacks);
            writer.WriteByte((byte)written);
            for (int index = 0; index < written; index++)
            {
                writer.WriteString(Stacks[index].ItemId ?? "");
                writer.WriteString(Stacks[index].Metadata ?? "");
                writer.WriteInt(Stacks[index].Count);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            FromNetId = reader.ReadULong();
            FromIndex = reader.ReadByte();
            ToNetId = reader.ReadULong();
            ToIndex = reader.ReadByte();
            int count = Math.Min((int)reader.ReadByte(), MaxStacks);
            Stacks.Clear();
            for (int i = 0; i < count; i++)
            {
                string itemId = reader.ReadString() ?? "";
                string metadata = reader.ReadString() ?? "";
                int amount = reader.ReadInt();
                // A stack with an empty id or a non-positive amount is read and then dropped, so
                // Stacks can end up shorter than the count on the wire.
                if (itemId.Length > 0 && amount > 0) Stacks.Add(new ItemStack(itemId, metadata, amount));
            }
        }

        public override string ToString()
            => $"{FromNetId}[{FromIndex}] -> {(ToNetId == 0 ? "ground" : $"{ToNetId}[{ToIndex}]")}: {string.Join(", ", Stacks)}";
    }
}
