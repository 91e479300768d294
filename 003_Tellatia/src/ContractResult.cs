/*
 * Carries the answer to a pilot's contract action: the action, a refusal reason or none, the
 * contract concerned, and the delivered count, completion and per-payee credits. Serialize and
 * Deserialize mirror each other field by field, and the contract is embedded through
 * ContractInfo's own Write and Read.
 */
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// The answer to a pilot's contract action: the contract it concerns, or why it was refused.
    /// </summary>
    public sealed class ContractResult : INetworkSerializable
    {
        public ContractAction Action;
        public ContractRefusal Refusal;
        public ContractInfo Contract = new ContractInfo();
        public int Delivered;
        public bool Completed;
        public long CreditsEach;
        public int Payees;
        public int MaxActive;

        /// <summary>
        /// Success depends only on Refusal, whatever the other fields hold.
        /// </summary>
        public bool Ok => Refusal == ContractRefusal.None;

        public void Serialize(NetworkWriter writer)
        {
            // Action and Refusal go as one byte each. A null Contract is written as an empty
            // ContractInfo, so the reader always finds a contract in the stream.
            writer.WriteByte((byte)Action);
            writer.WriteByte((byte)Refusal);
            (Contract ?? new ContractInfo()).Write(writer);
            writer.WriteInt(Delivered);
            writer.WriteBool(Completed);
            writer.WriteLong(CreditsEach);
            writer.WriteInt(Payees);
            writer.WriteInt(MaxActive);
        }

        public void Deserialize(NetworkReader reader)
        {
            Action = (ContractAction)reader.ReadByte();
            Refusal = (ContractRefusal)reader.ReadByte();
            Contract = ContractInfo.Read(reader);
            Delivered = reader.ReadInt();
            Completed = reader.ReadBool();
            CreditsEach = reader.ReadLong();
            Payees = reader.ReadInt();
            MaxActive = reader.ReadInt();
        }

        /// <summary>
        /// Delivery and completion details are added only when they apply.
        /// </summary>
        public override string ToString() =>
            $"{Action} {Contract}: {(Ok ? "ok" : Refusal.ToString())}"
            + (Delivered > 0 ? $", delivered {Delivered}" : "")
            + (Completed ? $", completed, {CreditsEach} each to {Payees}" : "");
    }
}
