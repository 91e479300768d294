using Nebula;

namespace Tellatia
{
    /// <summary>
    /// The server → clients announcement that a hostile camp has been cleared.
    ///
    /// Game facts only (what happened, what was paid out): what a client
    /// chooses to do with them (print, toast, nothing) is its own policy.
    /// </summary>
    public sealed class CampNotice : INetworkSerializable
    {
        public string CampId = "";

        /// <summary>Minutes until the camp refills.</summary>
        public int RepopulatesInMinutes;

        /// <summary>How many contracts the clear finished; <see cref="Payees"/> each
        /// got <see cref="CreditsEach"/>.</summary>
        public int ContractsFinished;

        public long CreditsEach;

        /// <summary>How many players were paid.</summary>
        public int Payees;

        /// <summary>
        /// The display name of a blueprint granted with the clear, or empty.
        /// </summary>
        public string Blueprint = "";

        /// <summary>
        /// Field order must match Deserialize exactly, since the wire format carries no tags.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            // Null strings go out as empty, so a reader never has to handle null.
            writer.WriteString(CampId ?? "");
            writer.WriteInt(RepopulatesInMinutes);
            writer.WriteInt(ContractsFinished);
            writer.WriteLong(CreditsEach);
            writer.WriteInt(Payees);
            writer.WriteString(Blueprint ?? "");
        }

        public void Deserialize(NetworkReader reader)
        {
            CampId = reader.ReadString() ?? "";
            RepopulatesInMinutes = reader.ReadInt();
            ContractsFinished = reader.ReadInt();
            CreditsEach = reader.ReadLong();
            Payees = reader.ReadInt();
            Blueprint = reader.ReadString() ?? "";
        }

        public override string ToString()
        {
            // The contract part is shown only when contracts were finished, and the blueprint only
            // when one was granted.
            return string.Format("{0} cleared, repopulates in {1} min{2}", CampId, RepopulatesInMinutes,
                ContractsFinished > 0 ? string.Format(", {0} contract(s): {1} each to {2}{3}", ContractsFinished, CreditsEach, Payees, Blueprint.Length > 0 ? " + " + Blueprint : "") : "");
        }
    }
}
