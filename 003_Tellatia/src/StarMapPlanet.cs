using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    /// <summary>One site on a planet's local map, named the way the landing
    /// point list names it, so the same row means the same place on both
    /// maps.</summary>
    public sealed class PlanetMapItem
    {
        public MapItemKind Kind;
        public string Id;
        public string Name;
        public Vector2 Position;
        /// <summary>The landing zone at this site, or null where it has none.</summary>
        public LandingZone Zone;
        /// <summary>The nearest landing zone, used as the course target of a
        /// site without a zone of its own. Resolved once, by CourseTarget.</summary>
        public LandingZone CourseZone;
        /// <summary>
        /// Only a site with a zone of its own counts as landable; a CourseZone does not make it
        /// landable.
        /// </summary>
        public bool Landable => Zone != null;

        public LandingZone CourseTarget(PlanetRef planet)
        {
            if (Kind == MapItemKind.You)
            {
                return null;
            }
            if (Zone != null)
            {
                return Zone;
            }
            // The nearest zone is looked up once and stored; a null result is looked up again on
            // the next call.
            return CourseZone != null ? CourseZone : CourseZone = SystemLayout.NearestZone(planet, Position);
        }
    }

    /// <summary>Everything the local map draws, gathered once per planet and
    /// cached until the galaxy is regenerated.</summary>
    public sealed class PlanetMapData
    {
        public PlanetRef Planet;
        public readonly List<PlanetMapItem> Locations = new List<PlanetMapItem>();
        public int LandingZones, ScavCamps, Derelicts, CrashSites;
        public int SettlementCount => ScavCamps + Derelicts + CrashSites;

        static readonly Dictionary<string, PlanetMapData> s_Cache =
            new Dictionary<string, PlanetMapData>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds the system list the cache was built from; comparing by reference detects a
        /// regenerate even when its contents look alike.
        /// </summary>
        static object s_Built;

        public static PlanetMapData Of(PlanetRef planet)
        {
            if (!planet.IsValid)
            {
                return null;
            }
            // A regenerate replaces the system list: everything cached for the
            // old one is stale.
            var systems = Galaxy.Systems;
            // Reference comparison: a new list object clears the cache even when its contents are
            // equal.
            if (!ReferenceEquals(s_Built, systems))
            {
                s_Cache.Clear();
                s_Built = systems;
            }
            if (s_Cache.TryGetValue(planet.Key, out var cached))
            {
                return cached;
            }
            // A built result is cached by planet key, so later calls with the same planet return
            // the same instance until the system list changes.
            var data = Build(planet);
            s_Cache[planet.Key] = data;
            return data;
        }

        public static PlanetMapData Build(PlanetRef planet)
        {
            var data = new PlanetMapData { Planet = planet };

            // One list for both kinds, hand-placed first.
            foreach (var l in Tellatia.Locations.On(planet))
            {
                var kind = KindOf(l.Kind);
                data.Locations.Add(new PlanetMapItem { Kind = kind, Id = l.Id, Name = NameOf(l, kind), Position = l.Point, Zone = l.Zone });
                data.Count(kind, l.Zone != null);
            }

            // Every generated settlement within the world radius, whatever its
            // kind.
            float radius = 8192f;
            foreach (var s in Settlements.InRect(planet, new Rect(-radius, -radius, radius * 2f, radius * 2f)))
            {
                var kind = KindOf(s.LocationKind);
                data.Locations.Add(new PlanetMapItem { Kind = kind, Id = s.Id, Name = NameOf(s.Location, kind), Position = s.Point, Zone = s.Zone });
                data.Count(kind, s.Zone != null);
            }
            return data;
        }

        void Count(MapItemKind kind, bool zone)
        {
            // A landing zone is counted on top of the site's kind, so a zoned scav camp adds to
            // both LandingZones and ScavCamps.
            if (zone)
            {
                LandingZones++;
            }
            switch (kind)
            {
                case MapItemKind.ScavCamp: ScavCamps++; break;
                case MapItemKind.Derelict: Derelicts++; break;
                case MapItemKind.CrashSite: CrashSites++; break;
            }
        }

        public static MapItemKind KindOf(LocationKind kind)
        {
            switch (kind)
            {
                case LocationKind.Settlement: return MapItemKind.Town;
                case LocationKind.ScavCamp: return MapItemKind.ScavCamp;
                case LocationKind.Derelict: return MapItemKind.Derelict;
                case LocationKind.CrashSite: return MapItemKind.CrashSite;
            }
            // Any kind not listed, including plain landing zones, maps to LandingZone.
            return MapItemKind.LandingZone;
        }

        /// <summary>The zone's name, else the authored name, else where the
        /// site sits, so a row and its dot always agree. A generated site and
        /// every scav camp read "Kind near Zone".</summary>
        static string NameOf(PlacedLocation l, MapItemKind kind)
        {
            if (l.Zone != null)
            {
                return l.Zone.DisplayName;
            }
            // Hand-placed scav camps also skip their authored name so every camp reads "Scav camp
            // near …".
            if (!l.IsGenerated && kind != MapItemKind.ScavCamp)
            {
                return l.DisplayName;
            }
            if (l.Camp != null)
            {
                return string.Format(CultureInfo.InvariantCulture, "Scav camp near {0}", l.Camp.ZoneName);
            }
            var nearest = SystemLayout.NearestZone(l.Planet, l.Point);
            if (nearest == null)
            {
                return KindName(kind);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} near {1}", KindName(kind), nearest.DisplayName);
        }

        public static string KindName(MapItemKind kind)
        {
            switch (kind)
            {
                case MapItemKind.Town: return "Settlement";
                case MapItemKind.ScavCamp: return "Scav camp";
                case MapItemKind.Derelict: return "Derelict";
                case MapItemKind.CrashSite: return "Crash site";
                case MapItemKind.Outpost: return "Outpost";
                case MapItemKind.Contract: return "Contract";
                case MapItemKind.You: return "You";
                default: return "Landing zone";
            }
        }

        /// <summary>The zone nearest a point other than <paramref name="except"/>,
        /// with the distance and the compass direction from it to the point.
        /// Null on a planet without zones, which is a legitimate answer.</summary>
        public static LandingZone NearestNamedZone(PlanetRef planet, Vector2 point, LandingZone except, out float distance, out string direction)
        {
            LandingZone found = null;
            // Squared distances are compared, so one square root is taken only for the winner.
            float best = float.MaxValue;
            foreach (var z in SystemLayout.ZonesOf(planet))
            {
                if (z == except)
                {
                    continue;
                }
                float d = (z.Position - point).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    found = z;
                }
            }

            distance = found != null ? Mathf.Sqrt(best) : 0f;
            direction = "";
            // Within 1 unit of the zone no direction is given; direction stays "".
            if (found != null && distance > 1f)
            {
                var d = point - found.Position;
                // Atan2(x, y) measures clockwise from +y, so +y is north and +x east; e.g. d = (1,
                // 1) gives 45, "northeast".
                float a = Mathf.Repeat(Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg, 360f);
                // The % 8 folds 360 back to north; e.g. 350 rounds to 8 and becomes index 0.
                direction = CompassPoints[Mathf.RoundToInt(a / 45f) % 8];
            }
            return found;
        }

        static readonly string[] CompassPoints = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
    }
}
