using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// Player-facing text for a cleared camp's notice (<see cref="CampNotice"/>): its toast's title and line,
    /// and the line of the contract it paid. A dungeon run's clear reads as the run's (<see cref="DungeonText"/>).
    /// </summary>
    public static class ScavCampText
    {
        public const string ClearedTitleFormat = "Scav camp near {0} cleared";
        public const string ClearedPlaceTitleFormat = "{0} cleared";
        public const string ClearedFormat = "The scavengers are back in {0}.";
        public const string SomewhereName = "the camp";

        public static string ClearedTitleOf(CampNotice notice)
        {
            string id = notice != null ? notice.CampId : "";
            if (Dungeons.TryParse(id, out DungeonRun run)) return DungeonText.ClearedTitle(Dungeons.StyleOf(run));
            ScavCampSite camp = SystemLayout.FindCampById(id);
            if (camp != null) return string.Format(CultureInfo.InvariantCulture, ClearedTitleFormat, camp.ZoneName);
            PlacedLocation location = Locations.Find(id);
            return string.Format(CultureInfo.InvariantCulture, ClearedPlaceTitleFormat, location != null ? location.DisplayName : SomewhereName);
        }

        public static string Cleared(CampNotice notice)
        {
            if (notice != null && Dungeons.TryParse(notice.CampId, out DungeonRun run))
                return DungeonText.Cleared(Dungeons.StyleOf(run), run.Party.StartsWith(Dungeons.CrewPartyPrefix, System.StringComparison.Ordinal));
            return string.Format(CultureInfo.InvariantCulture, ClearedFormat, Dungeons.Minutes(notice != null ? notice.RepopulatesInMinutes : 0));
        }

        /// <summary>What the clear's finished contracts paid each payee, worded as a finished delivery's is.</summary>
        public static string ContractPaid(CampNotice notice)
        {
            if (notice == null) return "";
            string award = string.Format(CultureInfo.InvariantCulture, notice.Payees > 1 ? ContractText.CompletedCrewFormat : ContractText.CompletedSoloFormat,
                VendorText.Credits(notice.CreditsEach));
            return string.IsNullOrEmpty(notice.Blueprint)
                ? award
                : string.Format(CultureInfo.InvariantCulture, ContractText.CompletedBlueprintFormat, award, ItemCatalog.Default.NameOf(notice.Blueprint));
        }
    }
}
