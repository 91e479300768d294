using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Tellatia
{
    /// <summary>
    /// The galaxy: every star system anyone may fly to. Nothing here spawns game objects; it
    /// only answers "what is where", for the galaxy map and for anything that needs a planet's
    /// biome without being in its sector.
    /// </summary>
    public static class Galaxy
    {
        /// <summary>
        /// What the current scene's universe computed: immutable once built, republished
        /// wholesale. Never mutated in place — a reader that copied the reference finishes on
        /// its own, internally consistent set.
        /// </summary>
        sealed class Map
        {
            public GalaxySystem Home;
            public GalaxySystem[] Systems = Array.Empty<GalaxySystem>();
            public GalaxyPlanet[] Planets = Array.Empty<GalaxyPlanet>();
            public readonly Dictionary<int, GalaxySystem> ById = new Dictionary<int, GalaxySystem>();

            /// <summary>System space keys.</summary>
            public readonly Dictionary<string, GalaxySystem> BySpaceKey = new Dictionary<string, GalaxySystem>(StringComparer.Ordinal);

            /// <summary>Planet keys.</summary>
            public readonly Dictionary<string, GalaxyPlanet> ByPlanetKey = new Dictionary<string, GalaxyPlanet>(StringComparer.Ordinal);

            public readonly Dictionary<Planet, GalaxyPlanet> ByAsset = new Dictionary<Planet, GalaxyPlanet>();
        }

        /// <summary>
        /// <see cref="Build"/> publishes the current scene's map in one reference swap; readers
        /// therefore always see a complete one.
        /// </summary>
        static volatile Map _map;

        /// <summary>
        /// Runs before the first scene loads, so a map left from an earlier play session is not
        /// served when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _map = null;
        }

        /// <summary>
        /// The current scene's map. Asks for it to be built on demand (<c>Locations.Ensure</c>);
        /// empty when there is none.
        /// </summary>
        static Map Current
        {
            get
            {
                // The volatile field is read once into a local, so the null check and the value
                // returned refer to the same map.
                Map map = _map;
                if (map != null) return map;
                Locations.Ensure();   // no-op once this scene's map is built
                // Ensure may still leave no map. The shared Empty is then returned, which every
                // caller sees, so it must never be filled in.
                return _map ?? Empty;
            }
        }

        static readonly Map Empty = new Map();

        /// <summary>Every system in the galaxy, authored and generated alike, in index order. Empty before a scene has built it.</summary>
        public static IReadOnlyList<GalaxySystem> Systems => Current.Systems;

        /// <summary>Every planet in the galaxy, in system order then orbit order. Empty before a scene has built it.</summary>
        public static IReadOnlyList<GalaxyPlanet> Planets => Current.Planets;

        /// <summary>The system a new pilot wakes in: the Universe's starting planet's system, else system id 1. Null before a scene has built the galaxy.</summary>
        public static GalaxySystem Home => Current.Home;

        /// <summary>The system with this id, or null.</summary>
        public static GalaxySystem SystemById(int id) => Current.ById.TryGetValue(id, out GalaxySystem system) ? system : null;

        /// <summary>The planet at this key (see <see cref="PlanetRef"/>), or null.</summary>
        public static GalaxyPlanet PlanetOf(string scopeKey) =>
            scopeKey != null && Current.ByPlanetKey.TryGetValue(scopeKey, out GalaxyPlanet planet) ? planet : null;

        /// <summary>The system at this space key, or null.</summary>
        public static GalaxySystem SpaceOf(string scopeKey) =>
            scopeKey != null && Current.BySpaceKey.TryGetValue(scopeKey, out GalaxySystem system) ? system : null;

        /// <summary>The star system a scope belongs to: a planet's, or a system's own.</summary>
        public static GalaxySystem SystemOf(string scopeKey) => PlanetOf(scopeKey)?.System ?? SpaceOf(scopeKey);

        /// <summary>The planet this world asset is, or null.</summary>
        public static GalaxyPlanet PlanetOf(Planet asset) =>
            asset != null && Current.ByAsset.TryGetValue(asset, out GalaxyPlanet planet) ? planet : null;

        /// <summary>
        /// The system with this name, or the one with this id when the text is a number, or
        /// null.
        /// </summary>
        public static GalaxySystem FindSystem(string nameOrId)
        {
            string text = (nameOrId ?? "").Trim();
            if (text.Length == 0) return null;
            // NumberStyles.None accepts digits only. A name made only of digits is therefore
            // looked up as an id and never matched by name, while "-3" falls through to the name
            // search.
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
                return SystemById(id);
            // Not the hot path: a linear match against the current galaxy.
            foreach (GalaxySystem system in Current.Systems)
                if (string.Equals(system.Name, text, StringComparison.OrdinalIgnoreCase))
                    return system;
            return null;
        }

        /// <summary>Called by the universe when it unloads.</summary>
        internal static void Forget() => _map = null;

        /// <summary>Builds the (new) current scene's immutable map, displacing the last one.</summary>
        internal static void Build(Universe universe, Planet startPlanet)
        {
            // SettingsOf already drops authored ids that are out of range or repeated, so the
            // generator's ArgumentException for those is not reached from here.
            GalaxySystem[] systems = GalaxyGenerator.Generate(SettingsOf(universe));
            // Populate a fresh map and publish it in one reference swap, so a reader (that asks
            // at its own times) can never see it half-built.
            var map = new Map { Systems = systems };
            var planets = new List<GalaxyPlanet>();
            // Caches missing biomes as null too, so an archetype without a biome logs its error
            // once per build, not once per planet.
            var loaded = new Dictionary<string, PlanetBiome>();
            foreach (GalaxySystem system in systems)
            {
                map.ById[system.Id] = system;
                map.BySpaceKey[system.SpaceKey] = system;
                foreach (GalaxyPlanet planet in system.PlanetArray)
                {
                    planets.Add(planet);
                    map.ByPlanetKey[planet.Key] = planet;
                    if (planet.Asset != null)
                    {
                        // Authored systems come first in the array, so the first system listing an
                        // asset keeps it. A later listing only warns, and that planet is not found
                        // by asset.
                        if (map.ByAsset.ContainsKey(planet.Asset))
                            NebulaLog.Warn($"[galaxy] {planet.Asset.name} is listed by two systems: {map.ByAsset[planet.Asset]} keeps it");
                        else map.ByAsset[planet.Asset] = planet;
                    }

                    // An authored planet with a biome of its own keeps it untouched (a
                    // hand-made world is never re-rolled); everything else takes the biome of
                    // its archetype from Resources, and a variation of it derived from the
                    // planet's key and its star.
                    if (planet.Asset != null && planet.Asset.Biome != null)
                        planet.Biome = planet.Asset.Biome;
                    else
                    {
                        planet.Biome = ArchetypeBiome(planet.Archetype, loaded);
                        if (planet.Biome != null)
                            planet.Variation = new PlanetVariation(planet.Biome, planet.Key, system.Star);
                    }
                    // Terrain comes from the variation first, then the biome, then Gentle. A
                    // planet with no biome asset still gets a usable shape.
                    planet.Terrain = planet.Variation != null ? planet.Variation.Terrain
                                  : planet.Biome != null ? planet.Biome.Terrain
                                  : TerrainShape.Gentle;
                }
            }
            map.Planets = planets.ToArray();

            // A new pilot wakes where the Universe's starting planet is; else in system id 1,
            // else in whatever the universe's first system is.
            if (startPlanet != null && map.ByAsset.TryGetValue(startPlanet, out GalaxyPlanet home))
                map.Home = home.System;
            else if (!map.ById.TryGetValue(1, out map.Home))
                map.Home = systems.Length > 0 ? systems[0] : null;

            // Published last, after every index is filled. Moving this earlier would let a reader
            // see a partly built map.
            _map = map;
        }

        /// <summary>The biome of an archetype, loaded once per build (Resources/Biomes/&lt;name&gt;), or null.</summary>
        static PlanetBiome ArchetypeBiome(string archetype, Dictionary<string, PlanetBiome> loaded)
        {
            string name = PlanetArchetypes.BiomeName(archetype);
            if (loaded.TryGetValue(name, out PlanetBiome biome)) return biome;
            biome = Resources.Load<PlanetBiome>("Biomes/" + name);
            if (biome == null)
                NebulaLog.Error("[galaxy] no biome at Resources/Biomes/" + name
                    + " for archetype '" + archetype + "': those planets use the default terrain");
            loaded[name] = biome;
            return biome;
        }

        /// <summary>The universe's galaxy parameters, as the generator takes them (the authored systems included).</summary>
        public static GalaxySettings SettingsOf(Universe universe)
        {
            var settings = new GalaxySettings();
            // A null universe yields no authored and no generated systems: an empty galaxy whose
            // Home is null.
            if (universe == null) { settings.Count = 0; return settings; }
            settings.Seed = universe.GalaxySeed;
            // The generated id range holds 900,000 ids, so at most 1000 generated systems always
            // leaves IdOf a free id close by.
            settings.Count = Mathf.Clamp(universe.SystemCount, 0, 1000);
            // Radius stays at least 1 so the generator's inner radius (8% of it) is never zero. A
            // zero would make log(reach / minLy) undefined.
            settings.Radius = Mathf.Max(1f, universe.GalaxyRadius);
            settings.MinSeparation = Mathf.Max(0f, universe.MinSeparation);
            settings.ClusterClearance = Mathf.Max(0f, universe.ClusterClearance);
            var seen = new HashSet<StarSystem>();
            var ids = new HashSet<int>();
            if (universe.Systems != null)
                foreach (StarSystem asset in universe.Systems)
                {
                    // An asset listed twice is taken once; the second listing is skipped silently
                    // rather than failing on its duplicate id.
                    if (asset == null || !seen.Add(asset)) continue;
                    // An id out of range or already taken would make the generator throw:
                    // such a system is left out.
                    if (asset.SystemId <= 0 || asset.SystemId >= GalaxyGenerator.FirstGeneratedId || !ids.Add(asset.SystemId))
                    {
                        NebulaLog.Error($"[galaxy] {asset.name}: system id {asset.SystemId} is out of range (1 to {GalaxyGenerator.FirstGeneratedId - 1}) or taken: the system is left out");
                        continue;
                    }

                    var spec = new AuthoredSystemSpec
                    {
                        Id = asset.SystemId,
                        Name = asset.DisplayName,
                        Position = asset.Position,
                        Star = asset.Star,
                        Asset = asset,
                    };
                    if (asset.Planets != null)
                        foreach (Planet planet in asset.Planets)
                            spec.Planets.Add(planet == null
                                ? new AuthoredPlanetSpec()
                                : new AuthoredPlanetSpec
                                {
                                    Name = planet.DisplayName,
                                    Archetype = planet.Archetype,
                                    Asset = planet,
                                    HasOrbitChunk = planet.PlaceMarker,
                                    OrbitChunk = planet.MarkerChunk,
                                });
                    settings.Authored.Add(spec);
                }
            return settings;
        }
    }
}
