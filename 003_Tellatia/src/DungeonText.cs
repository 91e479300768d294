/*
 * Builds the player-facing dungeon messages with invariant culture. The noun comes from
 * Dungeons.NounOf and the reset delay from Dungeons.Minutes, so a solo cave clear reads "The cave
 * fills up again 10 minutes after you leave."
 */
using System;
using System.Globalization;

namespace Tellatia
{
    public static class DungeonText
    {
        public const string BunkerNoun = "bunker";
        public const string CaveNoun = "cave";
        public const string StrongboxName = "Strongbox";
        public const string StrongboxLockedFormat = "Clear the {0} first";
        public const string ClearedTitleFormat = "{0} cleared";
        public const string ClearedFormat = "The strongbox is open. "
                                          + "The {0} fills up again {1} after your crew leaves.";
        public const string ClearedSoloFormat = "The strongbox is open. "
                                          + "The {0} fills up again {1} after you leave.";

        /// <summary>
        /// Capitalises the noun for the title, so a cave gives "Cave cleared".
        /// </summary>
        public static string ClearedTitle(DungeonStyle style)
            => string.Format(CultureInfo.InvariantCulture, ClearedTitleFormat, Capitalise(Dungeons.NounOf(style)));

        /// <summary>
        /// The crew flag only picks the wording. The delay is always ResetMinutes rounded up to
        /// whole minutes.
        /// </summary>
        public static string Cleared(DungeonStyle style, bool crew)
            => string.Format(CultureInfo.InvariantCulture, crew ? ClearedFormat : ClearedSoloFormat,
                             Dungeons.NounOf(style), Dungeons.Minutes(Dungeons.ResetMinutes));

        public static string StrongboxLocked(DungeonStyle style)
            => string.Format(CultureInfo.InvariantCulture, StrongboxLockedFormat, Dungeons.NounOf(style));

        /// <summary>
        /// Null or empty input is returned as it is rather than indexed at position zero.
        /// </summary>
        static string Capitalise(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
