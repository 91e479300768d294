/*
 * Snapshots a job board for a pilot: its offers, the item counts standing on its delivery pad, and
 * how many crates are there. Serialize caps offers at 16 and stock entries at 32, writing each
 * count as one byte before its entries. Deserialize reads the same layout and applies the same
 * caps.
 */
using System;
using System.Collections.Generic;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// What a job board shows a pilot: its offers and what stands on its delivery pad.
    /// </summary>
    public sealed class JobBoardListing : INetworkSerializable
    {
        public const int MaxOffers = 16;
        public const int MaxStock = 32;

        public string BoardId = "";
        public readonly List<ContractInfo> Offers = new List<ContractInfo>();
        public readonly List<ItemStack> PadStock = new List<ItemStack>();
        public int CratesOnPad;

        /// <summary>How many of itemId stand on the pad.</summary>
        public int OnPad(string itemId)
        {
            int total = 0;
            // Several entries can share an item id, so all of them are summed: stacks of 3 and 4
            // give 7. Returns 0 when none match.
            foreach (ItemStack stack in PadStock)
                if (stack.ItemId == itemId)
                    total += stack.Count;
            return total;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteString(BoardId ?? "");
            // Offers past MaxOffers are not sent. The cap also keeps the count within one byte.
            int offers = Math.Min(Offers.Count, MaxOffers);
            writer.WriteByte((byte)offers);
            for (int i = 0; i < offers; i++)
                Offers[i].Write(writer);
            // The same applies to pad stock past MaxStock.
            int stock = Math.Min(PadStock.Count, MaxStock);
            writer.WriteByte((byte)stock);
            for (int i = 0; i < stock; i++)
            {
                writer.WriteString(PadStock[i].ItemId ?? "");
                writer.WriteInt(PadStock[i].Count);
            }
            writer.WriteInt(CratesOnPad);
        }

        public void Deserialize(NetworkReader reader)
        {
            BoardId = reader.ReadString() ?? "";
            Offers.Clear();
            int offers = Math.Min((int)reader.ReadByte(), MaxOffers);
            for (int i = 0; i < offers; i++)
                Offers.Add(ContractInfo.Read(reader));
            PadStock.Clear();
            int stock = Math.Min((int)reader.ReadByte(), MaxStock);
            for (int i = 0; i < stock; i++)
            {
                string itemId = reader.ReadString() ?? "";
                int count = reader.ReadInt();
                // Entries with an empty id or a count of zero or less are read but not kept.
                // PadStock can therefore hold fewer entries than were sent.
                if (itemId.Length > 0 && count > 0)
                    PadStock.Add(new ItemStack(itemId, "", count));
            }
            CratesOnPad = reader.ReadInt();
        }
    }
}
