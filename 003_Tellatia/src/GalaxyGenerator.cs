using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tellatia
{
    /// <summary>
    /// Draws the galaxy: a spiral disc of star systems on a plane. Pure data: one
    /// GalaxySystem per star, no objects, no scene. The same seed draws the same galaxy
    /// every time. The shape: two soft arms, stars densest near the core, and a sparse halo.
    /// </summary>
    public static class GalaxyGenerator
    {
        /// <summary>Generated systems occupy ids from here up (authored systems keep 1 to 99,999).</summary>
        public const int FirstGeneratedId = 100000;
        /// <summary>
        /// The generated range is 100,000 to 999,999 inclusive: 900,000 ids in all.
        /// </summary>
        public const int LastGeneratedId = 999999;

        /// <summary>Orbit n's planet sits 7(n+1) chunks out.</summary>
        public const int OrbitStepChunks = 7;
        public const int MaxPlanets = 6;

        const int Arms = 2;
        const double Winding = 3.6;   // radians of arm wind per unit of log-radius: how tightly the spiral curls
        const int MaxSiteDraws = 400; // a crowded galaxy keeps the last site rather than searching forever

        // How common each star class is, weighted.
        static readonly (StarClass Class, int Weight)[] StarWeights =
        {
            (StarClass.M, 40), (StarClass.K, 25), (StarClass.G, 15),
            (StarClass.F, 10), (StarClass.A, 7), (StarClass.B, 3),
        };
        // How many planets a system has (0-6), weighted: none planetless, mostly 2-4.
        static readonly int[] PlanetCountWeights = { 0, 8, 20, 27, 23, 14, 8 };

        /// <summary>
        /// Every system in the galaxy for these settings: authored systems verbatim first,
        /// then the generated ones to the count. Pure and deterministic.
        /// </summary>
        public static GalaxySystem[] Generate(GalaxySettings settings)
        {
            if (settings == null) settings = new GalaxySettings();
            var systems = new List<GalaxySystem>();
            var ids = new HashSet<int>();
            var taken = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var sites = new List<Vector2Int>();        // quantized spots, for minimum separation
            var authoredSites = new List<Vector2Int>();

            // All authored system and planet names are reserved before any name is drawn, so a
            // generated name never repeats an authored one, ignoring case.
            foreach (AuthoredSystemSpec spec in settings.Authored)
                if (spec != null) { taken.Add(spec.Name ?? ""); foreach (AuthoredPlanetSpec p in spec.Planets) if (p != null) taken.Add(p.Name ?? ""); }

            foreach (AuthoredSystemSpec spec in settings.Authored)
            {
                if (spec == null) continue;
                if (spec.Id <= 0 || spec.Id >= FirstGeneratedId)
                    throw new ArgumentException($"authored system '{spec.Name}' has id {spec.Id}: authored ids are 1 to {FirstGeneratedId - 1}");
                if (!ids.Add(spec.Id))
                    throw new ArgumentException($"authored system '{spec.Name}': id {spec.Id} is taken");

                // Index is the array position: authored systems take 0 upward in list order, and
                // generated ones follow.
                var system = new GalaxySystem(systems.Count, spec.Id, spec.Name ?? "", spec.Position,
                    new StarInfo(spec.Star, StarInfo.TypicalSize(spec.Star)), spec.Asset);
                var planets = new GalaxyPlanet[spec.Planets.Count];
                for (int orbit = 0; orbit < planets.Length; orbit++)
                {
                    AuthoredPlanetSpec p = spec.Planets[orbit] ?? new AuthoredPlanetSpec();
                    Vector3 marker = p.HasOrbitChunk
                        ? SystemLayout.SpaceChunkCentre(p.OrbitChunk)
                        : MarkerOf(spec.Id, orbit);
                    planets[orbit] = new GalaxyPlanet(system, orbit, p.Name ?? "",
                        PlanetArchetypes.IsKnown(p.Archetype) ? p.Archetype : "temperate",
                        p.Asset, marker);
                }
                system.PlanetArray = planets;
                systems.Add(system);
                // Authored sites go in both lists. Generated systems keep MinSeparation from every
                // system and ClusterClearance from authored ones.
                Vector2Int q = Quantize(spec.Position);
                sites.Add(q);
                authoredSites.Add(q);
            }

            // Distances are compared in hundredths of a light-year. For example, MinSeparation 10
            // becomes 1000 and Radius 200 becomes 20000.
            long minSep = (long)Math.Round(settings.MinSeparation * 100d);
            long clear = (long)Math.Round(settings.ClusterClearance * 100d);
            long radius = (long)Math.Round(settings.Radius * 100d);
            // Changing this prefix or the starting value redraws every generated system for every
            // seed.
            ulong galaxySeed = LootSeed.Hash(14695981039346656037UL, "tellatia/galaxy/" + settings.Seed.ToString(CultureInfo.InvariantCulture));

            int count = Math.Max(0, settings.Count);
            for (int iter = 0; iter < count; iter++)
            {
                // Each system's seed depends only on the galaxy seed and its iteration. The name,
                // star, site and planet streams are keyed apart, so drawing more from one does not
                // shift the others.
                ulong own = Mix(galaxySeed ^ (((uint)iter) * 0x9E3779B97F4A7C15UL));
                int id = IdOf(own, ids);
                string name = GalaxyNames.SystemName(LootSeed.Hash(own, "name"), taken);

                var rng = new LootRandom(LootSeed.Hash(own, "star"));
                StarClass starClass = PickStar(ref rng);
                // Size is 0.8 to 1.2 times the class's typical size, rounded to two places. For
                // example, a K star (0.8) with a draw of 0.25 gets 0.8 × 0.9 = 0.72.
                float size = (float)Math.Round(StarInfo.TypicalSize(starClass) * (0.8 + 0.4 * rng.NextDouble()), 2);

                Vector2Int site = Site(LootSeed.Hash(own, "site"), sites, authoredSites, radius, minSep, clear);
                sites.Add(site);

                var system = new GalaxySystem(systems.Count, id, name,
                    new Vector2(site.x / 100f, site.y / 100f), new StarInfo(starClass, size), null);

                var planetRng = new LootRandom(LootSeed.Hash(own, "planets"));
                // The weight for zero planets is 0, so a generated system always has at least one
                // planet. The weights total 100.
                int planetCount = PickWeighted(ref planetRng, PlanetCountWeights);
                var planets = new GalaxyPlanet[planetCount];
                for (int orbit = 0; orbit < planetCount; orbit++)
                {
                    string archetype = PickArchetype(ref planetRng, orbit, planetCount, starClass);
                    // Generated planets carry no asset; their marker comes from their coordinate.
                    planets[orbit] = new GalaxyPlanet(system, orbit,
                        GalaxyNames.PlanetName(name, orbit), archetype, null, MarkerOf(id, orbit));
                }
                system.PlanetArray = planets;
                systems.Add(system);
            }

            return systems.ToArray();
        }

        /// <summary>
        /// A free generated id for a system, from its own hash: the hash folded into the
        /// generated range, then walked upward (wrapping around) until it is free.
        /// </summary>
        static int IdOf(ulong own, HashSet<int> taken)
        {
            const int span = LastGeneratedId - FirstGeneratedId + 1;
            // The hash is folded into the range and then walked upward, wrapping from 999,999 to
            // 100,000. The loop ends only while the range still has a free id.
            int id = FirstGeneratedId + (int)(LootSeed.Hash(own, "id") % span);
            while (!taken.Add(id)) id = id == LastGeneratedId ? FirstGeneratedId : id + 1;
            return id;
        }

        static StarClass PickStar(ref LootRandom rng)
        {
            int total = 0;
            foreach ((StarClass _, int w) in StarWeights) total += w;
            // The pick is spent against weights in list order. For example, with weights totalling
            // 100, a pick of 50 passes M (40) and lands on K.
            int pick = rng.Range(0, total - 1);
            foreach ((StarClass star, int w) in StarWeights)
            {
                pick -= w;
                if (pick < 0) return star;
            }
            // Reached only if the pick is not below the total.
            return StarClass.M;
        }

        static int PickWeighted(ref LootRandom rng, int[] weights)
        {
            int total = 0;
            foreach (int w in weights) total += w;
            int pick = rng.Range(0, total - 1);
            for (int i = 0; i < weights.Length; i++)
            {
                pick -= weights[i];
                if (pick < 0) return i;
            }
            return weights.Length - 1;
        }

        /// <summary>
        /// What orbits here: inner orbits run hot, outer orbits cold, and the more luminous the
        /// primary the hotter all of it. Biased, but never forced.
        /// </summary>
        static string PickArchetype(ref LootRandom rng, int orbit, int count, StarClass star)
        {
            // 0-100, 100 hottest (the innermost of the system's orbits).
            int heat = count <= 1 ? 50 : 100 - orbit * 100 / (count - 1);
            // Heat can leave 0 to 100 after this shift; the bands below only compare thresholds.
            // With four orbits round an M star, heat runs 100, 67, 34, 0 and becomes 75, 42, 9,
            // -25.
            if (star == StarClass.M) heat -= 25;
            else if (star == StarClass.K) heat -= 10;
            else if (star == StarClass.A) heat += 15;
            else if (star == StarClass.B) heat += 30;

            int[] w;   // the five archetypes, biased by heat
            // The five weights match PlanetArchetypes.All by position, so that list needs at least
            // five entries in the same order.
            if (heat >= 67)        w = new[] { 5, 45, 0, 35, 15 };   // hot
            else if (heat >= 34)   w = new[] { 40, 5, 10, 25, 20 };  // temperate
            else                   w = new[] { 5, 0, 55, 5, 35 };    // cold
            return PlanetArchetypes.All[PickWeighted(ref rng, w)];
        }

        /// <summary>
        /// Where this planet's marker sits in space: planet n sits OrbitStepChunks*(n+1) chunks
        /// out, at an angle fixed by a hash of its key. Authored planets may keep their own chunk.
        /// </summary>
        public static Vector3 MarkerOf(int systemId, int orbit)
        {
            // The angle depends only on the system id and orbit, not the galaxy seed. An authored
            // system keeps its markers when the seed changes.
            int angleDeg = (int)(Mix(LootSeed.Hash(14695981039346656037UL, "tellatia/orbit/" + SystemLayout.PlanetKeyOf(systemId, orbit))) % 360UL);
            // For example, orbit 2 sits 3 × 7 = 21 chunks out.
            double reach = (orbit + 1) * (double)OrbitStepChunks;
            double angle = angleDeg * Math.PI / 180.0;
            return SystemLayout.SpaceChunkCentre(new Vector3Int(
                (int)Math.Round(Math.Cos(angle) * reach), 0, (int)Math.Round(Math.Sin(angle) * reach)));
        }

        /// <summary>Quantize a light-year position to the nearest hundredth (the coordinates' resolution).</summary>
        static Vector2Int Quantize(Vector2 ly) => new Vector2Int(
            (int)Math.Round(ly.x * 100d), (int)Math.Round(ly.y * 100d));

        /// <summary>
        /// A site for a new system: draws until one lies within the radius, at least minSep
        /// from every placed system and at least clear from every authored one. A region that
        /// is already dense cannot loop forever: after MaxSiteDraws draws the last is kept.
        /// Units are hundredths of a light-year.
        /// </summary>
        static Vector2Int Site(ulong seed, List<Vector2Int> sites, List<Vector2Int> authored, long radius, long minSep, long clear)
        {
            var rng = new LootRandom(seed);
            var site = default(Vector2Int);
            for (int attempt = 0; attempt < MaxSiteDraws; attempt++)
            {
                site = Draw(ref rng, radius / 100d);
                // Squared lengths are compared in long. At 1000 light-years the radius is 100,000
                // hundredths, and its square overflows int.
                if ((long)site.x * site.x + (long)site.y * site.y > radius * radius) continue;
                if (TooClose(site, sites, minSep)) continue;
                if (TooClose(site, authored, clear)) continue;
                return site;
            }
            // After MaxSiteDraws draws the last site is kept even if it lies outside the radius or
            // near another system.
            return site;
        }

        static bool TooClose(Vector2Int site, List<Vector2Int> others, long distance)
        {
            // Only a distance strictly under the limit counts as too close: exactly minSep apart
            // is allowed, and a limit of 0 never rejects.
            long limit = distance * distance;
            foreach (Vector2Int other in others)
            {
                long dx = site.x - other.x, dz = site.y - other.y;
                if (dx * dx + dz * dz < limit) return true;
            }
            return false;
        }

        /// <summary>
        /// One draw: consumes exactly five values per call. 20% of draws fill the halo
        /// (uniform angle); the rest follow one of the arms, with an angular scatter that
        /// narrows outward. The result is in hundredths of a light-year.
        /// </summary>
        static Vector2Int Draw(ref LootRandom rng, double radius)
        {
            // All five values are drawn even for halo sites, so every attempt consumes the same
            // amount of the stream.
            double angle01 = rng.NextDouble();
            double r1 = rng.NextDouble();
            double r2 = rng.NextDouble();
            double h7 = rng.NextDouble();
            double pick = rng.NextDouble();

            double minLy = radius * 0.08;
            // Reach runs from 8% of the radius to the full radius. For example, at radius 200 with
            // r1 = 0.25, reach is 16 + 184 × 0.5 = 108.
            double reach = minLy + (radius - minLy) * Math.Sqrt(r1);   // denser toward the core

            double theta;
            if (pick < 0.20)
            {
                theta = angle01 * Math.PI * 2.0;                       // the halo: anywhere
            }
            else
            {
                // The scatter is 0.35 radians at the centre and narrows to 0.175 at the rim.
                double spread = 0.35 * (1.0 - 0.5 * (reach / radius));
                // A normal draw from two uniforms. Using 1 - r2 keeps the logarithm's argument
                // above zero for r2 in [0, 1).
                double jitter = Math.Sqrt(-2.0 * Math.Log(1.0 - r2)) * Math.Cos(Math.PI * 2.0 * h7);
                // Floor(angle01 × 2) picks arm 0 or 1, and the arms start half a turn apart.
                theta = Math.Floor(angle01 * Arms) * Math.PI
                        + Winding * Math.Log(reach / minLy) + jitter * spread;
            }

            return new Vector2Int(
                (int)Math.Round(Math.Cos(theta) * reach * 100d),
                (int)Math.Round(Math.Sin(theta) * reach * 100d));
        }

        /// <summary>The SplitMix64 finalizer: spreads keys that differ in only a few bits.</summary>
        static ulong Mix(ulong z)
        {
            // The shift and multiplier constants are SplitMix64's; changing any of them redraws
            // every galaxy.
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
