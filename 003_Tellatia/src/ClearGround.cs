using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    // Where nothing must be built, derived once per planet from everything placed there: the
    // flattened footprint of each location with its margin, the areas a location asks to keep
    // clear, and the flattened footprint of its landing zone. Placement asks this in a single
    // call instead of restating its own rule.
    public static class ClearGround
    {
        /// <summary>
        /// Runs before the first scene loads, so a play session started without a domain reload
        /// never reads areas built in the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Invalidate(); }
        /// <summary>
        /// Swaps in a new dictionary rather than clearing the old one, so a caller that already
        /// took the old reference keeps a consistent set.
        /// </summary>
        internal static void Invalidate() { _areas = new ConcurrentDictionary<string, List<ClearArea>>(); }

        public static IReadOnlyList<ClearArea> AreasOf(PlanetRef planet)
        {
            if (!planet.IsValid) return Array.Empty<ClearArea>();
            // Read into a local once, so a concurrent Invalidate cannot split the lookup and the
            // insert across two dictionaries.
            var cache = _areas;
            if (cache.TryGetValue(planet.Key, out var areas)) return areas;
            // Build runs before GetOrAdd, so two threads can both build the same planet; the first
            // list stored wins and both callers get that one.
            return cache.GetOrAdd(planet.Key, Build(planet));
        }

        // Held off anything the ground must not be, by `radius` of its own. A radius of up to
        // 64 metres is answered from the one bucket the point lies in; a larger one looks at
        // every bucket it spans.
        public static bool IsClear(PlanetRef planet, Vector2 xz, float radius = 0f)
        {
            // Ground off any planet has no clear areas, so every point there counts as clear.
            if (!planet.IsValid) return true;
            if (radius <= 64f)
            {
                var local = Settlements.ClearAreasAt(planet, Settlements.BucketIndex(xz.x), Settlements.BucketIndex(xz.y));
                for (int i = 0; i < local.Length; i++) if (local[i].Overlaps(xz, radius)) return false;
                return true;
            }
            // The buckets spanned by the square around the point, e.g. a radius of 100 covers
            // every bucket from x-100 to x+100 on each axis.
            int x0 = Settlements.BucketIndex(xz.x - radius), x1 = Settlements.BucketIndex(xz.x + radius);
            int z0 = Settlements.BucketIndex(xz.y - radius), z1 = Settlements.BucketIndex(xz.y + radius);
            for (int bz = z0; bz <= z1; bz++)
                for (int bx = x0; bx <= x1; bx++)
                {
                    var areas = Settlements.ClearAreasAt(planet, bx, bz);
                    for (int i = 0; i < areas.Length; i++) if (areas[i].Overlaps(xz, radius)) return false;
                }
            return true;
        }
        public static bool IsClear(string scopeKey, Vector2 xz, float radius = 0f) => IsClear(PlanetRef.Of(scopeKey), xz, radius);

        // What it lies on, so a refusal can say *on what*: first the planet's own areas, then
        // those of the settlements near enough to reach the point.
        public static ClearArea? Blocking(PlanetRef planet, Vector2 xz, float radius = 0f)
        {
            // Empty for an invalid planet, so this loop does nothing and the method returns null
            // just below.
            var own = AreasOf(planet);
            for (int i = 0; i < own.Count; i++) if (own[i].Overlaps(xz, radius)) return own[i];
            if (!planet.IsValid) return null;
            // A metre beyond the furthest any settlement on the planet reaches.
            foreach (var settlement in Settlements.Near(planet, xz, radius + Settlements.MaxReach(planet) + 1f))
                foreach (var area in settlement.Clears)
                    if (area.Overlaps(xz, radius)) return area;
            return null;
        }

        // Whether any area overlaps the rectangle, tested against the rectangle as a whole rather
        // than at any one point of it.
        public static bool TouchesAny(PlanetRef planet, Rect bounds)
        {
            if (!planet.IsValid) return false;
            int x0 = Settlements.BucketIndex(bounds.xMin), x1 = Settlements.BucketIndex(bounds.xMax);
            int z0 = Settlements.BucketIndex(bounds.yMin), z1 = Settlements.BucketIndex(bounds.yMax);
            for (int bz = z0; bz <= z1; bz++)
                for (int bx = x0; bx <= x1; bx++)
                {
                    var areas = Settlements.ClearAreasAt(planet, bx, bz);
                    for (int i = 0; i < areas.Length; i++) if (areas[i].Overlaps(bounds)) return true;
                }
            return false;
        }

        /// <summary>
        /// One entry per flattened footprint, per named keep-clear area and per flattened landing
        /// zone; a location with none of these adds nothing.
        /// </summary>
        static List<ClearArea> Build(PlanetRef planet)
        {
            var list = new List<ClearArea>();
            foreach (var placed in Locations.On(planet))
            {
                var def = placed.Definition;
                var f = def.Footprint;
                // The margin widens both shapes: it is added to the radius and to each half
                // extent, so a box grows by the margin on every side.
                if (f.Flattens) list.Add(Of(placed.Id, f.Shape, placed.Point, f.Radius + f.ClearMargin, f.HalfExtents + Vector2.one * f.ClearMargin, placed.Heading));
                if (def.KeepClear != null)
                    foreach (var area in def.KeepClear)
                        if (area.Shape != FootprintShape.None)
                            list.Add(Of(string.IsNullOrEmpty(area.Name) ? placed.Id : area.Name, area.Shape, placed.ToAbsolute(area.Center), area.Radius, area.HalfExtents, placed.Heading));
                var zone = placed.Zone;
                // The zone's footprint comes from the definition, while its position and heading
                // come from the placed zone.
                if (zone != null && def.Zone.Footprint.Flattens)
                {
                    var f2 = def.Zone.Footprint;
                    list.Add(Of(zone.Id, f2.Shape, zone.Position, f2.Radius + f2.ClearMargin, f2.HalfExtents + Vector2.one * f2.ClearMargin, zone.Heading));
                }
            }
            return list;
        }

        /// <summary>
        /// Any shape other than Circle is treated as a box.
        /// </summary>
        static ClearArea Of(string name, FootprintShape shape, Vector2 center, float radius, Vector2 halfExtents, float heading)
            => shape == FootprintShape.Circle ? ClearArea.Circle(name, center, radius) : ClearArea.Box(name, center, halfExtents, heading);

        static ConcurrentDictionary<string, List<ClearArea>> _areas = new ConcurrentDictionary<string, List<ClearArea>>();
    }
}
