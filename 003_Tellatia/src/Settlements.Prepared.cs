using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    public static partial class Settlements
    {
        /// <summary>
        /// One planet's prepared data: its keys and seeds, its terrain, its rules' prepared copy (none: the
        /// planet generates nothing), and what its authored locations take, which settlements keep away from
        /// and which its ground and clear buckets start with.
        /// </summary>
        private static PlanetData PrepareOne(State state, GalaxyPlanet info)
        {
            var d = new PlanetData
            {
                Planet = info.Ref,
                Key = info.Key,
                // The settlements' own seed, apart from the terrain's, from the planet's key alone.
                Seed = Mix(LootSeed.Hash(14695981039346656037UL, "settlements/" + info.Key)),
                TerrainSeed = SystemLayout.TerrainSeed(info.Key),
                Shape = info.Terrain,
            };

            SettlementRules rules = RulesOf(info);
            if (rules != null)
            {
                // A planet prepared after Prepare (on first query) may name rules Prepare never saw.
                if (!state.Rules.TryGetValue(rules, out RulesData r)) r = PrepareRules(rules);
                d.Rules = rules;
                d.Density = r.Density;
                d.MinSpacing = r.MinSpacing;
                d.MaxRelief = r.MaxRelief;
                d.KeepAway = r.KeepAway;
                d.EdgeKeepAway = r.EdgeKeepAway;
                d.Margin = r.Margin;
                d.MaxReach = r.MaxReach;
                d.KindWeight = r.KindWeight;
                d.MaxPerCell = r.MaxPerCell;
                d.Kinds = r.Kinds;
            }

            d.AuthoredFlats = Locations.AreasOf(d.Planet);
            IReadOnlyList<ClearArea> clears = ClearGround.AreasOf(d.Planet);
            d.AuthoredClears = new ClearArea[clears.Count];
            for (int i = 0; i < clears.Count; i++) d.AuthoredClears[i] = clears[i];

            // Each authored location as its point and the farthest anything of it reaches: its flat ground
            // with blend or clear margin, its kept-clear areas, its landing zone and its claim.
            var exclusions = new List<Vector3>();
            foreach (PlacedLocation location in Locations.On(d.Planet))
            {
                LocationDefinition def = location.Definition;
                LocationFootprint f = def.Footprint;
                float reach = f.Flattens
                    ? (f.Shape == FootprintShape.Circle ? f.Radius : f.HalfExtents.magnitude) + Mathf.Max(f.Blend, f.ClearMargin)
                    : 0f;
                if (def.KeepClear != null)
                {
                    foreach (LocationArea area in def.KeepClear)
                        reach = Mathf.Max(reach, area.Center.magnitude + Mathf.Max(area.Radius, area.HalfExtents.magnitude));
                }
                if (def.Zone.Enabled)
                    reach = Mathf.Max(reach, new ZoneSpec(def.Zone.Offset, def.Zone.Heading, def.Zone.Marker, def.Zone.Footprint).Reach);
                reach = Mathf.Max(reach, f.ClaimRadius);
                exclusions.Add(new Vector3(location.Point.x, location.Point.y, reach));
            }
            d.Exclusions = exclusions.ToArray();
            return d;
        }

        /// <summary>
        /// The flat areas that reach one bucket: the authored ones, then each settlement's that can touch it,
        /// in the order <see cref="AllFlats"/> has them, so a height read from the bucket equals
        /// <see cref="HeightBruteForce"/>.
        /// </summary>
        private static FlatArea[] BuildFlats(PlanetData d, int bx, int bz)
        {
            Rect bucket = BucketRect(bx, bz);
            List<FlatArea> flats = null;
            foreach (FlatArea area in d.AuthoredFlats)
            {
                if (!Reaches(in area, bucket)) continue;
                if (flats == null) flats = new List<FlatArea>();
                flats.Add(area);
            }
            foreach (Settlement settlement in Reaching(d, bucket))
            {
                foreach (FlatArea area in settlement.Flats)
                {
                    if (!Reaches(in area, bucket)) continue;
                    if (flats == null) flats = new List<FlatArea>();
                    flats.Add(area);
                }
            }
            return flats == null ? NoFlats : flats.ToArray();
        }

        /// <summary>A shapeless area changes no height; the others only inside their bounds.</summary>
        private static bool Reaches(in FlatArea area, Rect bucket)
            => area.Shape != FootprintShape.None && area.Bounds.Overlaps(bucket);

        /// <summary>The settlements' one order everywhere: by cell x, then cell z, then index in the cell.</summary>
        private static int Order(Settlement a, Settlement b)
        {
            if (a.Cell.x != b.Cell.x) return a.Cell.x.CompareTo(b.Cell.x);
            if (a.Cell.y != b.Cell.y) return a.Cell.y.CompareTo(b.Cell.y);
            return a.Index.CompareTo(b.Index);
        }

        public readonly partial struct ZoneSpec
        {
            /// <summary>How far from the settlement's point the zone's ground reaches: its offset, its flat
            /// ground, and the larger of its blend and clear margin. 0 without a zone.</summary>
            public float Reach => Enabled
                ? Offset.magnitude + (Footprint.Shape == FootprintShape.Rectangle ? Footprint.HalfExtents.magnitude : Footprint.Radius)
                  + Mathf.Max(Footprint.Blend, Footprint.ClearMargin)
                : 0f;
        }
    }
}
