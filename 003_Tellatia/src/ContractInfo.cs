/*
 * Holds one contract in plain, mutable fields for boards and panels, whether it is an offer still
 * on the board or a contract in progress. Both snapshot kinds funnel through one From overload,
 * which clamps the unsigned quantity and progress into int range and turns a null board id into an
 * empty string. Terms rebuilds the terms from these fields, flooring a negative quantity at zero
 * before the unsigned cast. Write and Read must keep the same field order and types, because
 * neither writes any field names or tags. SameAs compares every field, so callers can tell whether
 * anything on the contract changed.
 */
using System;
using Tellatia.Economy;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// A contract as boards and panels show it: an offer on the board or one being worked on.
    /// </summary>
    public sealed class ContractInfo
    {
        public ulong Id;
        public ContractKind Kind;
        public string BoardId = "";
        public string ItemId = "";
        public int Quantity;
        public int Progress;
        public long RewardCredits;
        public string RewardBlueprint = "";
        public string Target = "";

        /// <summary>
        /// Never negative: with Quantity 5 and Progress 7 this gives 0, not -2.
        /// </summary>
        public int Remaining => Math.Max(0, Quantity - Progress);

        public bool HasBlueprint => !string.IsNullOrEmpty(RewardBlueprint);

        public ContractTerms Terms =>
            new ContractTerms(Kind, ItemId, (uint)Math.Max(0, Quantity), RewardCredits, RewardBlueprint, Target);

        /// <summary>
        /// An offer has not been worked on yet, so its progress always starts at zero.
        /// </summary>
        public static ContractInfo From(ContractOfferSnapshot offer) =>
            From(offer.Id, offer.BoardId, offer.Terms, 0u);

        public static ContractInfo From(ContractSnapshot contract) =>
            From(contract.Id, contract.BoardId, contract.Terms, contract.Progress);

        /// <summary>
        /// Values above int.MaxValue are clamped rather than wrapped: a quantity of 3,000,000,000
        /// becomes 2,147,483,647.
        /// </summary>
        public static ContractInfo From(ulong id, string boardId, ContractTerms terms, uint progress) =>
            new ContractInfo
            {
                Id = id,
                Kind = terms.Kind,
                BoardId = boardId ?? "",
                ItemId = terms.ItemId,
                Quantity = (int)Math.Min((uint)int.MaxValue, terms.Quantity),
                Progress = (int)Math.Min((uint)int.MaxValue, progress),
                RewardCredits = terms.RewardCredits,
                RewardBlueprint = terms.RewardBlueprint,
                Target = terms.Target,
            };

        /// <summary>
        /// Kind goes as a single byte. Null strings are written as empty ones, so Read always gets
        /// a string back.
        /// </summary>
        public void Write(NetworkWriter w)
        {
            w.WriteULong(Id);
            w.WriteByte((byte)Kind);
            w.WriteString(BoardId ?? "");
            w.WriteString(ItemId ?? "");
            w.WriteInt(Quantity);
            w.WriteInt(Progress);
            w.WriteLong(RewardCredits);
            w.WriteString(RewardBlueprint ?? "");
            w.WriteString(Target ?? "");
        }

        public static ContractInfo Read(NetworkReader r) =>
            new ContractInfo
            {
                Id = r.ReadULong(),
                Kind = (ContractKind)r.ReadByte(),
                BoardId = r.ReadString() ?? "",
                ItemId = r.ReadString() ?? "",
                Quantity = r.ReadInt(),
                Progress = r.ReadInt(),
                RewardCredits = r.ReadLong(),
                RewardBlueprint = r.ReadString() ?? "",
                Target = r.ReadString() ?? "",
            };

        /// <summary>
        /// Progress is compared too, so a change in progress alone makes two copies differ. A null
        /// argument always counts as different.
        /// </summary>
        public bool SameAs(ContractInfo o) =>
            o != null && o.Id == Id && o.Kind == Kind && o.BoardId == BoardId && o.ItemId == ItemId
            && o.Quantity == Quantity && o.Progress == Progress && o.RewardCredits == RewardCredits
            && o.RewardBlueprint == RewardBlueprint && o.Target == Target;

        public override string ToString() =>
            $"#{Id} {Kind} {Progress}/{Quantity} {ItemId} at {Target} for {RewardCredits}{(HasBlueprint ? " + " + RewardBlueprint : "")}";
    }
}
