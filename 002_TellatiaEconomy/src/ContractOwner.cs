using System;

namespace Tellatia.Economy
{
    /// <summary>Who owns a contract.</summary>
    public readonly struct ContractOwner : IEquatable<ContractOwner>
    {
        /// <summary>The prefix of a crew's key.</summary>
        public const string CrewPrefix = "crew:";
        /// <summary>The prefix of a captain's key.</summary>
        public const string SoloPrefix = "player:";

        public readonly string Value;
        /// <summary>
        /// Null is stored as empty. default(ContractOwner) still holds null, which Equals and
        /// GetHashCode coalesce.
        /// </summary>
        public ContractOwner(string value) { Value = value ?? ""; }

        public bool IsNone { get { return string.IsNullOrEmpty(Value); } }

        /// <summary>
        /// The prefix is compared ordinally, so culture cannot change the answer. A key built by
        /// Solo starts with "player:" and is never taken for a crew.
        /// </summary>
        public bool IsCrew { get { return Value != null && Value.StartsWith(CrewPrefix, StringComparison.Ordinal); } }

        /// <summary>The key of a crew.</summary>
        public static ContractOwner Crew(string crewId)
        {
            // An empty crew id gives the none owner, not a bare "crew:" key.
            return string.IsNullOrEmpty(crewId) ? default(ContractOwner) : new ContractOwner(CrewPrefix + crewId);
        }

        /// <summary>The key of a captain.</summary>
        public static ContractOwner Solo(PlayerKey player)
        {
            // A none player likewise gives the none owner.
            return player.IsNone ? default(ContractOwner) : new ContractOwner(SoloPrefix + player.Value);
        }

        /// <summary>The key for <paramref name="player"/> serving as the crew they are named in (Given crew, may be empty).</summary>
        public static ContractOwner For(PlayerKey player, string crewId)
        {
            // Any non-empty crewId wins, and the player is then ignored.
            return string.IsNullOrEmpty(crewId) ? Solo(player) : Crew(crewId);
        }

        public bool Equals(ContractOwner other) { return (Value ?? "") == (other.Value ?? ""); }
        public override bool Equals(object obj) { return obj is ContractOwner && Equals((ContractOwner)obj); }
        public override int GetHashCode() { return (Value ?? "").GetHashCode(); }
        /// <summary>
        /// Only the first twenty characters are shown, so the prefix may be all that shows of a
        /// long key.
        /// </summary>
        public override string ToString() { return IsNone ? "(none)" : (Value.Length > 20 ? Value.Substring(0, 20) : Value); }
    }
}
