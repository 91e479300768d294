/*
 * Holds the settlement-placement settings as an editor asset and records each settlement once it
 * is placed. SettlementRules carries a list of kinds, each with a relative weight, a prefab pool,
 * extra spacing and landing-zone options, plus planet-wide density, spacing, relief, keep-away and
 * zone sizing and naming values. A Settlement is built once through its internal constructor and
 * is read-only afterwards. The constructor wraps the footprint in a PlacedLocation, attaches a
 * ScavCampSite for scav-camp locations, and works out the flat areas the heightfield levels and
 * the clear areas other placements must avoid. Editing the asset outside play mode calls
 * Locations.Invalidate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The content asset for settlement placement: what <b>kinds</b> of settlement a planet gets, from
    /// which location prefabs, with how much to expect and what each kind asks of the ground beneath it.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Settlement Rules", fileName = "SettlementRules")]
    public sealed class SettlementRules : ScriptableObject
    {
        /// <summary>
        /// One settlement kind, edited inline in the Kinds list because the class is serializable.
        /// </summary>
        [Serializable]
        public sealed class Kind
        {
            [Tooltip("Stable name of the kind (lower case, dashes), for logs and dev commands. Not shown to players.")]
            public string Id = "scav-camp";
            [Tooltip("What players call it (CONTENT_GUIDE.md), lower case as in a sentence: 'scav camp'.")]
            public string DisplayName = "scav camp";
            [Tooltip("How likely a settlement is to be this kind, against the other kinds.")]
            [Min(0f)]
            public float Weight = 1f;
            [Tooltip("The location prefabs a settlement of this kind is picked from.")]
            public SettlementPool Pool;
            [Tooltip("Metres kept between the points of two settlements of this kind (on top of the planet's " +
                     "minimum spacing). At most the cell size.")]
            [Min(0f)]
            public float MinSpacing = 0f;
            [Tooltip("Metres of open ground between the settlement's flat ground and the zone's. A scav " +
                     "camp's keeps the ship out of its guards' sight.")]
            [Min(0f)]
            public float ZoneGap = 12f;

            [Tooltip("HVR-58: settlements of this kind offer a landing zone beside them, on their open side (+z), " +
                     "just outside their footprint. A variant whose LocationDefinition has its own zone always " +
                     "offers that one.")]
            public bool LandingZone = false;
            [Tooltip("Only settlements whose flat ground reaches at least this many metres from their point get a zone " +
                     "(0: all of the kind). Large scav camps are 28 m and up.")]
            [Min(0f)]
            public float ZoneMinRadius = 0f;
        }

        /// <summary>
        /// The kinds a planet's settlements are chosen among, weighted by each Kind's Weight.
        /// </summary>
        public List<Kind> Kinds = new List<Kind>();

        [Tooltip("Expected settlements rolled per cell (1 km by 1 km) before any is turned down for its " +
                 "ground, spacing or keep-away.")]
        [Min(0f)]
        public float Density = 1f;
        [Tooltip("At most this many are rolled per cell.")]
        [Range(1, 16)]
        public int MaxPerCell = 5;

        [Tooltip("Metres kept between the points of any two settlements. Their ground (flat plus blend) " +
                 "never overlaps either way. At most the cell size.")]
        [Min(0f)]
        public float MinSpacing = 350f;
        [Tooltip("A site is turned down when its ground (the flat footprint and half its blend) rises and " +
                 "falls more than this many metres, highest to lowest.")]
        [Min(0f)]
        public float MaxRelief = 10f;
        [Tooltip("Metres kept between a settlement's ground and anything an authored placement takes " +
                 "(its flattened ground, kept-clear areas, landing zone and claim).")]
        [Min(0f)]
        public float AuthoredKeepAway = 250f;
        [Tooltip("Metres kept between a settlement's ground and the edge of the planet's usable area.")]
        [Min(0f)]
        public float EdgeKeepAway = 512f;
        [Tooltip("A settlement's point stays at least this many metres inside its chunk, so its NPCs on " +
                 "their leash stay with the worker that holds the chunk (the rule authored camps follow).")]
        [Range(0f, 120f)]
        public float ChunkEdgeMargin = 60f;

        [Header("Landing zones (HVR-58)")]
        [Tooltip("A settlement's landing zone: metres from its point to the edge of its flat ground (the " +
                 "beacons stand 22 m out).")]
        [Min(10f)]
        public float ZoneRadius = 30f;
        [Tooltip("Beyond the zone's flat ground, the terrain eases back over this many metres.")]
        [Min(1f)]
        public float ZoneBlend = 30f;
        [Tooltip("Scatter is kept this many metres beyond the zone's flat ground.")]
        [Min(0f)]
        public float ZoneClearMargin = 8f;
        [Tooltip("Zone names are one of these, a space, and one of the next list ('Slag Mesa'), picked " +
                 "from the planet's key and the zone's id, unique on the planet. Proper nouns, natural " +
                 "case (CONTENT_GUIDE.md). Empty: a built-in list.")]
        public List<string> ZoneNameFirst = new List<string>();
        [Tooltip("The second word of a zone's name: a landform ('Mesa', 'Hollow').")]
        public List<string> ZoneNameSecond = new List<string>();

        /// <summary>
        /// Unity calls this in the editor when a serialized value changes or the asset loads, so
        /// edits made outside play mode reach Locations.
        /// </summary>
        private void OnValidate()
        {
            if (!Application.isPlaying) Locations.Invalidate();
        }
    }

    /// <summary>
    /// A placed settlement: the location's footprint and kept-clear areas, its ground, its landing zone
    /// and its claim on the table (<see cref="PlacedLocation"/>), and the things a scav camp adds.
    /// </summary>
    public sealed class Settlement
    {
        /// <summary>
        /// Each field is assigned only in the constructor.
        /// </summary>
        public readonly string Id;
        public readonly PlanetRef Planet;
        public readonly Vector2Int Cell;
        public readonly int Index;

        public readonly string KindId;
        public readonly string KindName;
        public readonly GameObject Prefab;
        public readonly LocationDefinition Definition;

        /// <summary>
        /// A horizontal position whose y is world z, as Ground below shows when it builds the
        /// Vector3.
        /// </summary>
        public readonly Vector2 Point;
        public readonly float Heading;
        public readonly float GroundHeight;
        public readonly float Reach;

        /// <summary>The location on the table: its place, chunk and footprint.</summary>
        public readonly PlacedLocation Location;
        /// <summary>The scav camp's encounter site, or null for another kind.</summary>
        public ScavCampSite Camp => Location.Camp;
        /// <summary>
        /// Null when the ZoneSpec passed to the constructor is disabled.
        /// </summary>
        public readonly LandingZone Zone;

        /// <summary>This settlement's ground, for the heightfield.</summary>
        internal readonly FlatArea[] Flats;
        /// <summary>Where else things are kept off, for the others looking for theirs.</summary>
        internal readonly ClearArea[] Clears;

        public Vector3 Ground => new Vector3(Point.x, GroundHeight, Point.y);
        public Vector3Int Chunk => Location.Chunk;
        public LocationFootprint Footprint => Location.Footprint;
        public LocationKind LocationKind => Location.Kind;

        internal Settlement(string id, PlanetRef planet, Vector2Int cell, int index, string kindId,
            string kindName, GameObject prefab, LocationDefinition definition, in LocationFootprint footprint,
            LocationArea[] keepClear, Vector2 point, float heading, float ground, float reach,
            in Settlements.ZoneSpec zone)
        {
            Id = id;
            Planet = planet;
            Cell = cell;
            Index = index;
            KindId = kindId;
            KindName = kindName;
            Prefab = prefab;
            Definition = definition;
            Point = point;
            Heading = heading;
            GroundHeight = ground;
            Reach = reach;

            // The PlacedLocation has to exist first, because the camp check, ToAbsolute for
            // keep-clear and zone centres, and the Zone link below all go through it.
            Location = new PlacedLocation(this, footprint);
            if (Location.Kind == LocationKind.ScavCamp) Location.Camp = new ScavCampSite(Location);

            // The capacity of 2 covers the settlement's own flat plus at most one landing-zone
            // flat.
            var flats = new List<FlatArea>(2);
            flats.Add(FlatArea.Of(id, footprint, point, heading, ground));

            // The footprint's clear area is the footprint grown by its ClearMargin, for example a
            // circle of radius 20 with margin 5 becomes a circle of radius 25. A rectangle grows
            // each half extent by the margin and turns with the heading. Any other shape adds no
            // clear area here.
            var clears = new List<ClearArea>();
            if (footprint.Shape == FootprintShape.Circle)
                clears.Add(ClearArea.Circle(id, point, footprint.Radius + footprint.ClearMargin));
            else if (footprint.Shape == FootprintShape.Rectangle)
                clears.Add(ClearArea.Box(id, point, footprint.HalfExtents + Vector2.one * footprint.ClearMargin,
                    heading));
            // keepClear may be null. Each entry's centre is local to the location and is moved to
            // world space through ToAbsolute. Entries without a name take the settlement's id.
            // Their radius and half extents are used as given, with no ClearMargin added.
            // Rectangles take the settlement's heading.
            if (keepClear != null)
                foreach (var k in keepClear)
                {
                    if (k.Shape == FootprintShape.Circle)
                        clears.Add(ClearArea.Circle(string.IsNullOrEmpty(k.Name) ? id : k.Name,
                            Location.ToAbsolute(k.Center), k.Radius));
                    else if (k.Shape == FootprintShape.Rectangle)
                        clears.Add(ClearArea.Box(string.IsNullOrEmpty(k.Name) ? id : k.Name,
                            Location.ToAbsolute(k.Center), k.HalfExtents, heading));
                }

            // The landing zone is flat too, and is kept clear the same way.
            if (zone.Enabled)
            {
                // The zone's offset is local to the location. Its heading is the settlement's
                // heading plus the zone's own, and it sits at the same ground height, so both
                // flats level to one height.
                var center = Location.ToAbsolute(zone.Offset);
                // The zone id is the settlement id with "/zone" appended, for example "a/zone" for
                // settlement "a".
                Zone = new LandingZone(Location, id + "/zone", center, ground,
                    heading + zone.Heading, zone.Marker, zone.Footprint);
                // Linking the zone back onto the PlacedLocation lets code holding only the table
                // entry reach it.
                Location.Zone = Zone;
                flats.Add(FlatArea.Of(Zone.Id, zone.Footprint, center, heading + zone.Heading, ground));
                // The zone's clear area is always a circle of Radius plus ClearMargin, whatever
                // the shape of the zone footprint.
                clears.Add(ClearArea.Circle(Zone.Id, center, zone.Footprint.Radius + zone.Footprint.ClearMargin));
            }

            // Both lists become fixed arrays here, so the flat and clear areas cannot change after
            // construction.
            Flats = flats.ToArray();
            Clears = clears.ToArray();
        }

        /// <summary>
        /// Coordinates are rounded to whole metres, for example "a (scav-camp, CampPrefab,
        /// PlanetName, 1204, -337)". Prefab and Planet must be non-null for this to format.
        /// </summary>
        public override string ToString()
            => $"{Id} ({KindId}, {Prefab.name}, {Planet.Name}, {Point.x:0}, {Point.y:0})";
    }
}
