using System;
using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// A place a plan can send a guild: a star system, a planet, or a guild hall. We store a
    /// small kind plus a key instead of a game object (so it can be saved, and held in a plan).
    /// </summary>
    public readonly struct Destination : IEquatable<Destination>
    {
        /// <summary>No destination chosen.</summary>
        public static readonly Destination None = default;

        /// <summary>
        /// Each prefix names the kind in the saved string, and Parse tells the kinds apart by it,
        /// so changing one makes saved destinations of that kind read back as None.
        /// </summary>
        const string SystemPrefix = "system:";
        const string PlanetPrefix = "planet:";
        const string ZonePrefix = "zone:";

        /// <summary>What kind of place it is.</summary>
        public readonly DestinationKind Kind;
        /// <summary>Which one of that kind: a system's id, a LandingZone's Id, or a planet's key.</summary>
        public readonly string Key;

        Destination(DestinationKind kind, string key)
        {
            // An empty or null key always collapses to None with a null Key. This keeps every
            // empty destination equal to default, whatever kind was asked for.
            Kind = string.IsNullOrEmpty(key) ? DestinationKind.None : kind;
            Key = Kind == DestinationKind.None ? null : key;
        }

        /// <returns>A star system destination (null gives None).</returns>
        public static Destination Of(GalaxySystem system) =>
            system == null ? None : new Destination(DestinationKind.System, system.Id.ToString(CultureInfo.InvariantCulture));

        /// <returns>A planet destination.</returns>
        public static Destination Of(PlanetRef planet) =>
            planet.IsValid ? new Destination(DestinationKind.Planet, planet.Key) : None;

        /// <returns>A guild hall (null gives None).</returns>
        public static Destination Of(LandingZone zone) =>
            zone == null ? None : new Destination(DestinationKind.Zone, zone.Id);

        /// <summary>The string saved for this destination.</summary>
        public string Encode()
        {
            switch (Kind)
            {
                case DestinationKind.System: return SystemPrefix + Key;
                case DestinationKind.Planet: return PlanetPrefix + Key;
                case DestinationKind.Zone: return ZonePrefix + Key;
                // None saves as the empty string, and Parse reads that back as None.
                default: return "";
            }
        }

        /// <returns>The destination from a saved string, or None if it cannot be read.</returns>
        public static Destination Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return None;
            if (text.StartsWith(SystemPrefix, StringComparison.Ordinal))
            {
                string raw = text.Substring(SystemPrefix.Length);
                // Only the canonical digits are kept, so a system has one saved form. "system:7"
                // parses, but "system:007", "system:+7" and " 7" give None because re-printing the
                // number does not reproduce the text.
                return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                       && id.ToString(CultureInfo.InvariantCulture) == raw
                    ? new Destination(DestinationKind.System, raw)
                    : None;
            }
            // Planet and zone keys are not checked here. An unknown key still parses, and IsValid
            // reports false later when no system is found for it.
            if (text.StartsWith(PlanetPrefix, StringComparison.Ordinal))
                return new Destination(DestinationKind.Planet, text.Substring(PlanetPrefix.Length));
            if (text.StartsWith(ZonePrefix, StringComparison.Ordinal))
                return new Destination(DestinationKind.Zone, text.Substring(ZonePrefix.Length));
            return None;
        }

        /// <summary>The guild hall's landing zone, or null.</summary>
        public LandingZone Zone => Kind == DestinationKind.Zone ? SystemLayout.FindZoneById(Key) : null;

        /// <summary>
        /// The planet this destination belongs to: a planet, or a guild hall on one
        /// (no planet for a zone that is not found). Empty otherwise.
        /// </summary>
        public PlanetRef Planet
        {
            get
            {
                switch (Kind)
                {
                    case DestinationKind.Planet:
                        return PlanetRef.Of(Key);
                    case DestinationKind.Zone:
                        return Zone?.Planet ?? PlanetRef.None;
                    default:
                        return PlanetRef.None;
                }
            }
        }

        /// <summary>
        /// The star system this destination is in: any destination's planet's, or the system
        /// itself. Null for an empty destination, or a system not in the galaxy.
        /// </summary>
        public GalaxySystem System
        {
            get
            {
                if (Kind == DestinationKind.System)
                    return int.TryParse(Key, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                        ? Galaxy.SystemById(id)
                        : null;

                // Planets and zones both resolve through Planet, so a zone whose landing zone is
                // not found has no system.
                return Planet.System;
            }
        }

        /// <summary>Whether this points at a place.</summary>
        public bool IsValid => Kind != DestinationKind.None && System != null;

        /// <summary>The display name of the place (the system's, the planet's, or the hall's).</summary>
        public string Name
        {
            get
            {
                switch (Kind)
                {
                    case DestinationKind.System: return System?.Name ?? "";
                    case DestinationKind.Planet: return Planet.Name;
                    case DestinationKind.Zone: return Zone?.DisplayName ?? "";
                    default: return "";
                }
            }
        }

        public bool Equals(Destination other) =>
            Kind == other.Kind && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is Destination other && Equals(other);

        /// <summary>
        /// The key hash is combined with the kind by multiplying by 397. None has a null Key and
        /// hashes to 0 for its key part.
        /// </summary>
        public override int GetHashCode() => unchecked(((int)Kind * 397) ^ (Key != null ? Key.GetHashCode() : 0));

        public static bool operator ==(Destination a, Destination b) => a.Equals(b);
        public static bool operator !=(Destination a, Destination b) => !a.Equals(b);

        public override string ToString() => Kind == DestinationKind.None ? "(no destination)" : Encode();
    }
}
