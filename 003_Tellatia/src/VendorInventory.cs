using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What a player is selling.
    /// </summary>
    public sealed class VendorSaleRequest : INetworkSerializable
    {
        /// <summary>Bounds one sale so a malformed packet cannot create
        /// unbounded list work on the authority.</summary>
        public const int MaxStacks = 64;

        /// <summary>
        /// Never null after a read: a null or missing vendor id is written and read back as empty.
        /// </summary>
        public string VendorId = "";

        /// <summary>
        /// Sell from this networked crate instead of the pawn's own
        /// inventory. Zero means own inventory.
        /// </summary>
        public ulong SourceNetId;

        public readonly List<ItemStack> Stacks = new List<ItemStack>();

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteString(VendorId ?? "");
            writer.WriteULong(SourceNetId);

            // Stacks past MaxStacks are silently left off the wire, and the cap also keeps the
            // count within the single byte written below.
            int count = Math.Min(Stacks.Count, MaxStacks);
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                writer.WriteString(Stacks[i].ItemId ?? "");
                writer.WriteString(Stacks[i].Metadata ?? "");
                writer.WriteInt(Stacks[i].Count);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            VendorId = reader.ReadString() ?? "";
            SourceNetId = reader.ReadULong();

            // The count byte can claim up to 255, so it is clamped again here; a sender's extra
            // stacks then stay unread in the stream.
            int count = Math.Min((int)reader.ReadByte(), MaxStacks);
            Stacks.Clear();
            for (int i = 0; i < count; i++)
            {
                string item = reader.ReadString() ?? "";
                string meta = reader.ReadString() ?? "";
                int n = reader.ReadInt();
                // A stack with an empty item id or a count of zero or less is read but dropped, so
                // Stacks can come out shorter than the count sent.
                if (item.Length > 0 && n > 0) Stacks.Add(new ItemStack(item, meta, n));
            }
        }

        public override string ToString()
            => $"{VendorId}: " + (SourceNetId == 0 ? "inventory" : SourceNetId.ToString())
             + " " + string.Join(", ", Stacks);
    }

    /// <summary>One crate standing on a vendor's pad: which networked
    /// crate it is, its size, and what it holds.</summary>
    public sealed class VendorPadCrate
    {
        public ulong NetId;
        public CrateSize Size;
        public readonly List<ItemStack> Stacks = new List<ItemStack>();
    }

    /// <summary>
    /// A pad's answer to "what is standing on the pad?": the crates on it
    /// and their contents.
    /// </summary>
    public sealed class VendorPadListing : INetworkSerializable
    {
        /// <summary>Bounds the answer.</summary>
        public const int MaxCrates = 32;

        public string VendorId = "";
        public readonly List<VendorPadCrate> Crates = new List<VendorPadCrate>();

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteString(VendorId ?? "");

            // Crates past MaxCrates are not sent; the cap keeps the count within one byte.
            int count = Math.Min(Crates.Count, MaxCrates);
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                VendorPadCrate crate = Crates[i];
                writer.WriteULong(crate.NetId);
                writer.WriteByte((byte)crate.Size);

                // Each crate's stack count is one byte, so at most 255 stacks per crate are sent.
                int n = Math.Min(crate.Stacks.Count, byte.MaxValue);
                writer.WriteByte((byte)n);
                for (int s = 0; s < n; s++)
                {
                    writer.WriteString(crate.Stacks[s].ItemId ?? "");
                    writer.WriteString(crate.Stacks[s].Metadata ?? "");
                    writer.WriteInt(crate.Stacks[s].Count);
                }
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            VendorId = reader.ReadString() ?? "";

            int count = Math.Min((int)reader.ReadByte(), MaxCrates);
            Crates.Clear();
            for (int i = 0; i < count; i++)
            {
                VendorPadCrate crate = new VendorPadCrate { NetId = reader.ReadULong() };
                byte size = reader.ReadByte();
                // A size byte that does not parse falls back to CrateSize.One instead of failing
                // the whole listing.
                crate.Size = Crate.TryParseSize(size, out CrateSize parsed) ? parsed : CrateSize.One;

                int n = reader.ReadByte();
                for (int s = 0; s < n; s++)
                {
                    string item = reader.ReadString() ?? "";
                    string meta = reader.ReadString() ?? "";
                    int amount = reader.ReadInt();
                    // Empty or non-positive stacks are dropped, as in a sale request, but the
                    // crate itself is still added.
                    if (item.Length > 0 && amount > 0) crate.Stacks.Add(new ItemStack(item, meta, amount));
                }
                Crates.Add(crate);
            }
        }
    }

    /// <summary>
    /// What the authority did with a sale or a purchase, and why if nothing.
    /// </summary>
    public sealed class VendorResult : INetworkSerializable
    {
        public VendorAction Action;
        public VendorRefusal Refusal;

        /// <summary>The item stack a sale touched or a purchase priced,
        /// echoed for the message.</summary>
        public string ItemId = "";

        /// <summary>The crate a sale came out of. Zero on a sale out of
        /// the pawn's own inventory.</summary>
        public ulong SourceNetId;

        public int Count;

        /// <summary>Credits the request put in or took out, per
        /// <seealso cref="Action"/>.</summary>
        public long Credits;

        /// <summary>
        /// Success means no refusal; Action alone says nothing about whether anything happened.
        /// </summary>
        public bool Ok => Refusal == VendorRefusal.None;

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteByte((byte)Action);
            writer.WriteByte((byte)Refusal);
            writer.WriteULong(SourceNetId);
            writer.WriteString(ItemId ?? "");
            writer.WriteInt(Count);
            writer.WriteLong(Credits);
        }

        public void Deserialize(NetworkReader reader)
        {
            // The enums are cast straight from a byte with no range check, so an unknown value
            // comes through as is.
            Action = (VendorAction)reader.ReadByte();
            Refusal = (VendorRefusal)reader.ReadByte();
            SourceNetId = reader.ReadULong();
            ItemId = reader.ReadString() ?? "";
            Count = reader.ReadInt();
            Credits = reader.ReadLong();
        }

        public override string ToString()
            => $"{Action} {ItemId} x{Count} for {Credits}: {(Ok ? "ok" : Refusal.ToString())}";
    }
}
