/*
 * Holds every label the star map shows, the helpers that turn numbers into those labels, and two
 * small immutable values: the current selection and the button under the Details panel. The
 * helpers fill the format constants with the invariant culture, so numbers read the same on every
 * locale, and About hands its rounded time to Duration. StarMapSelection builds its Destination
 * from the most specific thing chosen: a marker first, then a planet, then the system. A default
 * StarMapAction has a null label, so it counts as none.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// Every word the full screen star map shows, in one file.
    ///
    /// The surface is the <b>Galaxy</b>, its stars are <b>star systems</b> and their planets
    /// are <b>worlds</b>, and a planet you can drop onto is a <b>landing zone</b> no matter
    /// where it is written. The identifiers behind them (<c>PlanetRef</c>, <c>CourseTarget</c>,
    /// the store lines) keep their own names.
    /// </summary>
    public static class StarMapText
    {
        /// <summary>
        /// The constants are composite format strings in which each {n} is filled by string.Format;
        /// a crumb of "{0}" prints the system name unchanged.
        /// </summary>
        public const string Galaxy        = "Galaxy";
        public const string SystemCrumb   = "{0}";

        public const string DirectoryTitle     = "Directory";
        public const string SearchPlaceholder  = "Search by name";
        public const string FilterAll          = "All";
        public const string FilterSystems      = "Systems";
        public const string FilterPlanets      = "Planets";
        public const string FilterZones        = "Landing zones";
        public const string NoResultsTitle     = "No matches";
        public const string NoResultsText      = "Check the spelling, or try the start of a name.";
        public const string ResultsCount       = "{0}";
        public const string ResultsCountMore   = "{0}+";

        public const string KindSystem      = "Star system";
        public const string KindPlanet      = "Planet";
        public const string KindLandingZone = "Landing zone";
        public const string KindTown        = "Settlement";
        public const string KindScavCamp    = "Scav camp";
        public const string KindDerelict    = "Derelict";
        public const string KindCrashSite   = "Crash site";
        public const string KindOutpost     = "Outpost";
        public const string KindContract    = "Contract";
        public const string KindYou         = "You";

        public const string DetailsTitle       = "Details";
        public const string NothingSelectedTitle  = "Nothing selected";
        public const string NothingSelectedGalaxy = "Choose a star to see its planets and how far it is.";
        public const string NothingSelectedSystem = "Choose a planet to see what's on it.";
        public const string NothingSelectedPlanet = "Choose a landing zone or a settlement to see where it is.";

        public const string StarClassText  = "Class {0} star";
        public const string SystemSubtitle = "{0}, {1}";

        public const string StatDistance    = "Distance";
        public const string StatJumps       = "Jumps";
        public const string StatJumpRange   = "Jump range";
        public const string StatJumpTime    = "Jump time";
        public const string StatTravelTime  = "Travel time";
        public const string StatPlanets     = "Planets";
        public const string StatLandingZones= "Landing zones";
        public const string StatScavCamps   = "Scav camps";
        public const string StatDerelicts   = "Derelicts";
        public const string StatCrashSites  = "Crash sites";
        public const string StatNear        = "Near";
        public const string StatPlanet      = "Planet";
        public const string StatSystem      = "System";

        public const string InRange        = "In range";
        public const string OutOfRange     = "Out of range";
        public const string HereValue      = "You're here";
        public const string LightYears     = "{0} ly";
        public const string LightYearsTimed= "{0} · {1}";
        public const string Seconds        = "{0} s";
        public const string Minutes        = "{0} min";
        public const string MinutesSeconds = "{0} min {1} s";
        public const string AboutText      = "about {0}";
        public const string AboutValue     = "About {0}";
        public const string OneJumpAway    = "1 jump away";
        public const string JumpsAway      = "{0} jumps away";
        public const string Unreachable    = "Can't be reached";
        public const string DistanceAway   = "{0} away";
        /// <summary>
        /// The placeholders are out of reading order: argument 0 is printed last, so the arguments
        /// ("X", "2 km", "north") give "2 km north of X".
        /// </summary>
        public const string NearZone       = "{1} {2} of {0}";
        public const string NearZoneClose  = "Beside {0}";

        public const string ViewSystem  = "View system";
        public const string ViewPlanet  = "View planet";
        public const string PlanetSubtitle = "{0} in the {1} system";
        public const string ItemSubtitle   = "{0} on {1}";
        public const string PlanetsHeading = "Planets";

        public const string CampName       = "Scav camp near {0}";
        public const string SettlementName = "{0} near {1}";
        public const string HereTag  = "You're here";
        public const string CourseTag= "Course";

        /// <summary>
        /// PlanetLine fills this with the surface sentence and the town name, giving for example
        /// "Rough, hot and hazy with ash. X is here."
        /// </summary>
        public const string TownHereText  = "{0} {1} is here.";
        public const string OneLandingZone = "1 landing zone";
        public const string LandingZones   = "{0} landing zones";
        public const string OneScavCamp    = "1 scav camp";
        public const string ScavCamps      = "{0} scav camps";

        public const string LegendTitle    = "Legend";
        public const string LegendInRange  = "In jump range";
        public const string LegendRoute    = "Course";
        public const string LegendLandable = "Gold marks: you can land there";
        public const string HintPan     = "Pan";
        public const string HintZoom    = "Zoom";
        public const string HintOpen    = "Open";
        public const string HintBack    = "Back";
        public const string HintDirectory = "Directory";
        public const string MouseHint   = "Drag to pan. Scroll to zoom. Double-click to open.";

        /// <summary>The name of a kind of planet, for the Planet panel.</summary>
        public static string ArchetypeName(string archetype)
        {
            // Any archetype not listed falls to the default, and so does null, since a switch on a
            // null string takes the default branch.
            switch (archetype)
            {
                case "volcanic":    return "Volcanic planet";
                case "ice":         return "Ice planet";
                case "desert":      return "Desert planet";
                case "barren-moon": return "Barren moon";
                default:            return "Temperate planet";
            }
        }

        /// <summary>"Snow, slate rock and pine woods under a clear sky."</summary>
        public static string PlanetLine(string archetype, string town)
        {
            string surface;
            // This uses the same archetype keys and the same temperate default as ArchetypeName,
            // so the panel's name and its description stay paired.
            switch (archetype)
            {
                case "volcanic":    surface = "Rough, hot and hazy with ash."; break;
                case "ice":         surface = "Cold and bright: glacier rock, ice spires and steady snow."; break;
                case "desert":      surface = "Long dunes and sandstone mesas, hot, with blowing sand."; break;
                case "barren-moon": surface = "Cratered grey rock under a black sky. No weather, no wind."; break;
                default:            surface = "Snow, slate rock and pine woods under a clear sky."; break;
            }

            // A null or empty town returns the surface sentence alone; otherwise TownHereText
            // appends the town sentence after it.
            return string.IsNullOrEmpty(town)
                ? surface
                : string.Format(CultureInfo.InvariantCulture, TownHereText, surface, town);
        }

        /// <summary>"3 scav camps" or "1 scav camp".</summary>
        public static string Count(int n, string one, string many)
        {
            // Only exactly 1 takes the singular; zero and negative counts use the plural form, so
            // Count(0, OneScavCamp, ScavCamps) gives "0 scav camps".
            return n == 1 ? one : string.Format(CultureInfo.InvariantCulture, many, n);
        }

        public static string Ly(float lightYears)
        {
            // The value is shown with one decimal place and a dot as the separator on every
            // locale, so 12.34 becomes "12.3 ly".
            return string.Format(CultureInfo.InvariantCulture, LightYears,
                lightYears.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>"2 min 40 s", or "40 s", or "3 min".</summary>
        public static string Duration(float seconds)
        {
            // The value is rounded to whole seconds and negatives are clamped to zero, so -3 gives
            // "0 s".
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            if (total < 60)
            {
                return string.Format(CultureInfo.InvariantCulture, Seconds, total);
            }

            // The time splits into minutes and leftover seconds: 160 gives "2 min 40 s" and 180
            // gives "3 min". There is no hours unit, so 7200 gives "120 min".
            int minutes = total / 60;
            int rest = total % 60;
            return rest == 0
                ? string.Format(CultureInfo.InvariantCulture, Minutes, minutes)
                : string.Format(CultureInfo.InvariantCulture, MinutesSeconds, minutes, rest);
        }

        /// <summary>A rounded time: "about 3 min".</summary>
        public static string About(float seconds, bool value = false)
        {
            // The step grows with the size of the time: 5 s under a minute, 10 s under ten
            // minutes, and a whole minute beyond that.
            float snap = seconds < 60f ? 5f
                       : seconds < 600f ? 10f
                       : 60f;
            // The time is rounded to the nearest step, and Max keeps it at one step or more so it
            // never reads "about 0 s". For example, 2 s gives Round(0.4) * 5 = 0, which is raised
            // to 5, giving "about 5 s"; 163 s gives 16 * 10 = 160, giving "about 2 min 40 s". When
            // value is true the capitalised AboutValue form is used.
            float step = Mathf.Max(snap, Mathf.Round(seconds / snap) * snap);
            return string.Format(CultureInfo.InvariantCulture, value ? AboutValue : AboutText, Duration(step));
        }

        public static string Jumps(int hops)
        {
            // A negative hop count means no route exists, and zero means the current system, so
            // both are checked before the count is formatted.
            if (hops < 0) { return Unreachable; }
            if (hops == 0) { return HereValue; }
            return hops == 1 ? OneJumpAway : string.Format(CultureInfo.InvariantCulture, JumpsAway, hops);
        }

        // Rounded to 10 m below a kilometre, to 100 m above it.
        public static string Metres(float metres)
        {
            // For example, 987 m becomes 990 and 1234 m becomes 1200 before Hud.FormatDistance
            // formats the value.
            float snap = metres < 1000f ? 10f : 100f;
            return Hud.FormatDistance(Mathf.Round(metres / snap) * snap);
        }
    }

    /// <summary>
    /// Where the choosing has got to. An immutable value, so the panel and the lists are each
    /// drawn from the same place and can never disagree about what is selected.
    /// </summary>
    public readonly struct StarMapSelection
    {
        /// <summary>
        /// Level says how deep the choosing has gone; System, Planet and Item are the choices made
        /// so far.
        /// </summary>
        public readonly StarMapLevel Level;
        public readonly GalaxySystem System;
        public readonly PlanetRef Planet;
        public readonly PlanetMapItem Item;

        public StarMapSelection(StarMapLevel level, GalaxySystem system, PlanetRef planet, PlanetMapItem item)
        {
            Level = level;
            System = system;
            Planet = planet;
            Item = item;
        }

        /// <summary>
        /// Emptiness depends on System alone, so a default selection, whose System is null, is
        /// empty whatever Planet and Item hold.
        /// </summary>
        public bool IsEmpty
        {
            get { return System == null; }
        }

        /// <summary>
        /// The thing the course plotter is handed. A marker is opened at its own course
        /// target, then a planet, then the system.
        /// </summary>
        public Destination Destination
        {
            get
            {
                // A chosen marker wins, and its course target is worked out with the selection's
                // Planet passed in.
                if (Item != null)
                {
                    return Tellatia.Destination.Of(Item.CourseTarget(Planet));
                }
                if (Planet.IsValid)
                {
                    return Tellatia.Destination.Of(Planet);
                }
                // This is reached when there is no marker and Planet is not valid. System is
                // passed without a null check here; IsEmpty reports the case where it is null.
                return Tellatia.Destination.Of(System);
            }
        }
    }

    /// <summary>
    /// The button under the Details panel.
    /// </summary>
    public readonly struct StarMapAction
    {
        /// <summary>
        /// The default value has a null label, Enabled false, a null note and Refused false, so
        /// IsNone is true for it.
        /// </summary>
        public static readonly StarMapAction None = default(StarMapAction);

        public readonly string Label;
        public readonly bool Enabled;
        public readonly string Note;
        public readonly bool Refused;

        /// <summary>
        /// Callers may leave out note and refused, which then default to null and false.
        /// </summary>
        public StarMapAction(string label, bool enabled, string note = null, bool refused = false)
        {
            Label = label;
            Enabled = enabled;
            Note = note;
            Refused = refused;
        }

        public bool IsNone
        {
            // A label that is an empty string also counts as none, not only the default value.
            get { return string.IsNullOrEmpty(Label); }
        }
    }
}
