using Tellatia.Economy;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// The keys a connection opens into that outlive it.
    ///
    /// The pawn record and the wallet use the game mode's keys
    /// (<see cref="PawnKey"/>, <see cref="EconomyKey"/>). A ship is keyed
    /// on the account's identity when it has one, and on the display name
    /// when it does not.
    /// </summary>
    public static class PlayerProfile
    {
        /// <summary>
        /// These two delegate to the game mode so a pawn record and a wallet resolve the same way
        /// everywhere.
        /// </summary>
        public static string PawnKey(in PlayerInfo player) => TellatiaGameMode.PlayerKey(in player);

        public static PlayerKey EconomyKey(in PlayerInfo player) => TellatiaGameMode.EconomyKey(in player);

        /// <summary>What a ship records itself as owned by.</summary>
        public static string ShipOwner(in PlayerInfo player)
            => string.IsNullOrEmpty(player.Identity) ? "name:" + player.Name : player.Identity;

        /// <summary>The crew key a ship owner opens.</summary>
        public static string ShipKey(in PlayerInfo player) => ShipOwnership.ShipKey(ShipOwner(in player));

        /// <summary>
        /// One debug line naming what this connection resolved to.
        /// </summary>
        public static string Describe(in PlayerInfo player, PlayerController pawn, bool hadRecord)
        {
            // Only the first 12 characters of the identity are shown in the debug line.
            string identity = string.IsNullOrEmpty(player.Identity) ? "none (name only)" : player.Identity.Substring(0, System.Math.Min(12, player.Identity.Length)) + "…";
            string crew = pawn != null && !string.IsNullOrEmpty(pawn.CrewId.Value) ? pawn.CrewId.Value : "none";
            // The economy key is shortened the same way, to at most 12 characters.
            return $"[profile] {player.Name}: identity {identity}, pawn record {PawnKey(in player)} ({(hadRecord ? "found" : "new")}), economy {EconomyKey(in player).Value.Substring(0, System.Math.Min(12, EconomyKey(in player).Value.Length))}…, ship {ShipKey(in player)}, crew {crew}";
        }
    }
}
