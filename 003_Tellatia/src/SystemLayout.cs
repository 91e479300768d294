using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One world = a 16x16 km flat area, 2 km deep. Scope keys, chunk grid layout, terrain height
    /// and landmark lookups for planets and space.
    /// </summary>
    public static class SystemLayout
    {
        public const string PlanetPrefix = "planet/";
        public const string SpacePrefix = "space/";
        public const int HomeSystemId = 1;

        /// <summary>Ids of the first two home planets.</summary>
        public const string TesseraKey = PlanetPrefix + "1/0";
        public const string CinderKey = PlanetPrefix + "1/1";

        public const float CellSize = 256f;
        public const float UsableHalfSize = 8192f;
        public const float ColumnHeight = 2048f;
        public const int Ring = 2;                 // 5x5 columns around the player

        // Furthest system distance whose planets the contract board offers.
        public const float ContractReach = 15f;

        // --- PlanetBiome ---
        //
        // What a planet looks like lives in a PlanetBiome asset. No asset loaded: Biome returns null
        // and callers fall back to their defaults.

        /// <summary>Resources folder that holds the PlanetBiome assets.</summary>
        public const string BiomeFolder = "Biomes/";
        public const string SpaceBiomeName = "Space";
        private static PlanetBiome _spaceBiome;
        // --- Space layout ---
        //
        // Own cell size and own grid: the orbit view needs far landmarks.
        public const float SpaceCellSize = 2048f;
        public const int SpaceRing = 1;            // 3x3x3
        public const float OrbitDistance = 3000f;  // hold position this far above a marker
        public const float OrbitRange = 6000f;     // arming the down-press, metres from a marker
        public const float PlanetSphereSize = 1800f;
        public const float ReentryAltitude = 350f;

        // Space arrival: distance a system jump puts you from the target marker, and the step by
        // which it is extended while the arrival point lies inside an orbit.
        public const float SystemArrivalDistance = 10000f;
        public const float SystemArrivalStep = 2000f;

        /// <summary>"planet/1/2" etc.</summary>
        public static string PlanetKeyOf(int systemId, int orbit)
        {
            return PlanetPrefix + systemId.ToString(CultureInfo.InvariantCulture) + "/" +
                   orbit.ToString(CultureInfo.InvariantCulture);
        }

        public static string SpaceKeyOf(int systemId)
        {
            return SpacePrefix + systemId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParsePlanetKey(string scopeKey, out int systemId, out int orbit)
        {
            systemId = -1;
            orbit = -1;
            if (string.IsNullOrEmpty(scopeKey) || !scopeKey.StartsWith(PlanetPrefix, StringComparison.Ordinal)) return false;
            string[] pieces = scopeKey.Split('/');
            // "planet/1/2/3" and "planet/1" both fail here. The prefix check alone lets them
            // through.
            if (pieces.Length != 3) return false;
            int parsedSystem, parsedOrbit;
            if (!int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out parsedSystem)) return false;
            if (!int.TryParse(pieces[2], NumberStyles.None, CultureInfo.InvariantCulture, out parsedOrbit)) return false;
            // one spelling: the same scope as persistent text and as a live registry name
            if (PlanetKeyOf(parsedSystem, parsedOrbit) != scopeKey) return false;
            systemId = parsedSystem;
            orbit = parsedOrbit;
            return true;
        }

        public static bool TryParseSpaceKey(string scopeKey, out int systemId)
        {
            systemId = -1;
            if (string.IsNullOrEmpty(scopeKey) || !scopeKey.StartsWith(SpacePrefix, StringComparison.Ordinal)) return false;
            int parsedSystem;
            if (!int.TryParse(scopeKey.Substring(SpacePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out parsedSystem)) return false;
            // Round-trip check, as for planet keys: "space/007" parses to 7 but spells back as
            // "space/7", so it is refused. This keeps one text per system.
            if (SpaceKeyOf(parsedSystem) != scopeKey) return false;
            systemId = parsedSystem;
            return true;
        }

        public static PlanetRef Tessera
        {
            get { return PlanetRef.Of(TesseraKey); }
        }

        public static PlanetRef Cinder
        {
            get { return PlanetRef.Of(CinderKey); }
        }

        /// <summary>The home system, as the galaxy layout defines it.</summary>
        public static GalaxySystem HomeSystem
        {
            get { return Galaxy.Home; }
        }

        public static List<PlanetRef> HomePlanets
        {
            get
            {
                List<PlanetRef> planets = new List<PlanetRef>();
                GalaxySystem home = HomeSystem;
                if (home != null)
                {
                    foreach (GalaxyPlanet planet in home.Planets) planets.Add(planet.Ref);
                }
                return planets;
            }
        }

        /// <summary>The planet the starting location is on; Tessera when there is none.</summary>
        public static PlanetRef StartingPlanet
        {
            get { return Town == null ? Tessera : Town.Planet; }
        }

        /// <summary>The starting planet's scope key.</summary>
        public static string PlanetKey
        {
            // This falls back to Tessera's key when the starting location's planet has no key.
            get { return StartingPlanet.Key ?? TesseraKey; }
        }

        public static string SpaceKey
        {
            // Before the galaxy is loaded, the key is still formed from HomeSystemId as "space/1".
            get { return HomeSystem == null ? SpaceKeyOf(HomeSystemId) : HomeSystem.SpaceKey; }
        }

        public static bool IsAnyPlanet(string scopeKey) { return scopeKey != null && scopeKey.StartsWith(PlanetPrefix, StringComparison.Ordinal); }
        public static bool IsStartingPlanet(string scopeKey) { return scopeKey == PlanetKey; }
        public static bool IsSpace(string scopeKey) { return Galaxy.SpaceOf(scopeKey) != null; }

        /// <summary>Live identity of a scope key.</summary>
        public static PlanetRef PlanetOf(string scopeKey) { return PlanetRef.Of(scopeKey); }

        public static GalaxySystem SystemOf(string scopeKey)
        {
            return Galaxy.SystemOf(scopeKey);
        }

        /// <summary>Home orbit number, scope key, or planet name.</summary>
        public static PlanetRef FindPlanet(string nameKeyOrOrbit)
        {
            string text = (nameKeyOrOrbit ?? "").Trim();
            if (text.Length == 0) return PlanetRef.None;
            int orbit;
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out orbit))
            {
                GalaxySystem home = HomeSystem;
                // A negative number cannot get here because NumberStyles.None refuses signs. Only
                // the upper bound needs checking.
                return home != null && orbit < home.Planets.Count ? home.Planets[orbit].Ref : PlanetRef.None;
            }

            PlanetRef byKey = PlanetRef.Of(text);
            // A scope key takes priority over a name. A planet whose name looks like a key is only
            // found by its key.
            if (byKey.IsValid) return byKey;
            foreach (GalaxyPlanet planet in Galaxy.Planets)
                if (string.Equals(planet.Name, text, StringComparison.OrdinalIgnoreCase)) return planet.Ref;
            return PlanetRef.None;
        }

        /// <summary>The scopes loaded at startup.</summary>
        public static List<string> StartupScopes()
        {
            return ScopeRetireRules.PinnedScopes();
        }

        public static bool IsKnownScope(string scopeKey)
        {
            if (string.IsNullOrEmpty(scopeKey)) return false;
            return PlanetOf(scopeKey).Info != null || IsSpace(scopeKey);
        }

        /// <summary>What grid to build for a scope: the planet grid or the system's space grid.
        /// Null for an unknown identifier: the caller says no.</summary>
        public static ChunkGridDefinition GridDefinitionOf(string scopeKey)
        {
            PlanetRef planet = PlanetOf(scopeKey);
            if (planet.IsValid) return PlanetGrid(planet);
            GalaxySystem system = Galaxy.SpaceOf(scopeKey);
            return system == null ? null : SpaceGrid(system);
        }

        /// <summary>Live grid if it is running, else a grid built from GridDefinitionOf. Null only
        /// for a scope identifier that cannot be resolved.</summary>
        public static RuntimeGrid GridOrLayout(string scopeKey)
        {
            RuntimeGrid live = NebulaChunks.GridFor(scopeKey);
            if (live != null) return live;
            ChunkGridDefinition definition = GridDefinitionOf(scopeKey);
            return definition == null ? null : RuntimeGrid.From(definition, scopeKey);
        }

        /// <summary>Whether a planet can be reached from a scope. Unknown planet means no route.
        /// Gated by the jump route graph.</summary>
        public static bool IsReachable(string fromScope, PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info != null && JumpRules.Route(SystemOf(fromScope), info.System) != null;
        }

        public static bool IsInSameSystem(string scopeKey, PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info != null && info.System == SystemOf(scopeKey);
        }

        /// <summary>Destinations the contract board mentions. Home system first, then every
        /// routable system within ContractReach, nearest first.</summary>
        public static List<PlanetRef> ContractPlanets()
        {
            // HomePlanets builds a new list on every read, so appending to it here does not change
            // any shared state.
            List<PlanetRef> planets = HomePlanets;
            GalaxySystem home = HomeSystem;
            if (home == null) return planets;
            List<GalaxySystem> near = new List<GalaxySystem>();
            foreach (GalaxySystem system in Galaxy.Systems)
                if (system != home && home.DistanceTo(system) <= ContractReach && JumpRules.Route(home, system) != null) near.Add(system);
            // The tie-break on Index makes the order stable when two systems are at equal
            // distance. List.Sort alone is not stable, so the board would otherwise vary between
            // runs.
            near.Sort((a, b) => { int d = home.DistanceTo(a).CompareTo(home.DistanceTo(b)); return d != 0 ? d : a.Index.CompareTo(b.Index); });
            foreach (GalaxySystem system in near)
                foreach (GalaxyPlanet planet in system.Planets) planets.Add(planet.Ref);
            return planets;
        }

        public static int TerrainSeed(string scopeKey)
        {
            // The mask clears the sign bit, so the seed is always 0 or above. A null key hashes
            // the same as an empty one.
            return unchecked((int)(ScopeKeys.Hash(scopeKey ?? "") & 0x7fffffff));
        }

        public static ChunkGridDefinition PlanetGrid(PlanetRef planet)
        {
            return new ChunkGridDefinition
            {
                CellSize = new Vector3(CellSize, ColumnHeight, CellSize),
                Planar = true,
                Ring = Ring,
                RetireSeconds = 0f,
                Anchor = Town != null && Town.Planet == planet ? TownChunk : Vector3Int.zero
            };
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // This runs before scene load on every Play Mode entry, so biome caches from a
            // previous session are not reused when domain reload is off.
            ForgetBiomes();
        }

        /// <summary>Assets are reloaded at the next query, so nothing cached survives with Play Mode
        /// domain reload off.</summary>
        internal static void ForgetBiomes()
        {
            _spaceBiome = null;
            _spaceLooks.Clear();
        }

        public static PlanetBiome Biome(PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info == null ? null : info.Biome;
        }

        public static PlanetBiome SpaceBiome
        {
            get
            {
                // A failed load leaves the field null, so Resources.Load is retried on each read
                // until the asset exists.
                if (_spaceBiome == null) _spaceBiome = Resources.Load<PlanetBiome>(BiomeFolder + SpaceBiomeName);
                return _spaceBiome;
            }
        }

        /// <summary>Space is not a planet: its biome is the one shared Space asset whatever the
        /// system.</summary>
        public static PlanetBiome BiomeOf(string scopeKey)
        {
            return IsSpace(scopeKey) ? SpaceBiome : Biome(PlanetOf(scopeKey));
        }

        public static PlanetVariation VariationOf(PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info == null ? null : info.Variation;
        }

        /// <summary>Home space has no look; every other system's space draws its star's tint,
        /// derived once and remembered.</summary>
        static readonly Dictionary<int, PlanetVariation> _spaceLooks = new Dictionary<int, PlanetVariation>();

        public static PlanetVariation VariationOf(string scopeKey)
        {
            GalaxySystem system = Galaxy.SpaceOf(scopeKey);
            // Any key that is not a space scope is treated as a planet key. An unknown key still
            // returns null through the planet overload.
            if (system == null) return VariationOf(PlanetOf(scopeKey));
            if (system == HomeSystem) return null;
            PlanetVariation look;
            // Only a non-null look is stored. A system whose look comes back null is derived again
            // on every call.
            if (!_spaceLooks.TryGetValue(system.Id, out look))
            {
                look = PlanetVariation.ForSpace(SpaceBiome, system.Star);
                if (look != null) _spaceLooks[system.Id] = look;
            }
            return look;
        }

        /// <summary>The planet's terrain shape; Gentle for an unknown planet.</summary>
        public static TerrainShape ShapeOf(PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info == null ? TerrainShape.Gentle : info.Terrain;
        }

        /// <summary>The starting location.</summary>
        public static PlacedLocation Town
        {
            get { return Locations.Start; }
        }

        public static Vector3Int TownChunk
        {
            get { return Town == null ? Vector3Int.zero : Town.Chunk; }
        }

        public static Vector3 TownOrigin
        {
            get { return Town == null ? Vector3.zero : Town.RootPosition; }
        }

        public static Vector3 TownCenter
        {
            // The fallback is the centre of the first 256 m cell, used when there is no starting
            // location.
            get { return Town == null ? new Vector3(128f, 0f, 128f) : Town.Ground; }
        }

        /// <summary>All landmarks on the home planets.</summary>
        public static LandingZone[] Zones
        {
            get
            {
                List<LandingZone> zones = new List<LandingZone>();
                foreach (PlanetRef planet in HomePlanets) zones.AddRange(ZonesOf(planet));
                return zones.ToArray();
            }
        }

        public static LandingZone[] AuthoredZones
        {
            get { return Locations.Zones; }
        }

        /// <summary>Authored zones on a planet, then the generated settlements' zones.</summary>
        public static List<LandingZone> ZonesOf(PlanetRef planet)
        {
            List<LandingZone> zones = AuthoredZonesOf(planet);
            zones.AddRange(Settlements.ZonesOn(planet));
            return zones;
        }

        /// <summary>Landmarks whose entry lives in Locations.</summary>
        public static List<LandingZone> AuthoredZonesOf(PlanetRef planet)
        {
            List<LandingZone> zones = new List<LandingZone>(3);
            foreach (LandingZone zone in Locations.Zones)
            {
                if (zone.Planet == planet) zones.Add(zone);
            }
            return zones;
        }

        /// <summary>Nearest landmark on a planet to a planet-local point. Null when nothing lives
        /// there yet.</summary>
        public static LandingZone NearestZone(PlanetRef planet, Vector2 point)
        {
            LandingZone best = null;
            float bestDistance = float.MaxValue;
            foreach (LandingZone zone in ZonesOf(planet))
            {
                float distance = (zone.Position - point).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = zone; }
            }
            return best;
        }

        /// <summary>Contract landing sites from generated settlements only, nearest first, ties by id.</summary>
        public static List<LandingZone> NearestSettlementZones(PlanetRef planet, Vector2 point, int count)
        {
            List<LandingZone> zones = new List<LandingZone>(Settlements.ZonesOn(planet));
            // Ties on distance fall back to an ordinal comparison of ids, so the same set of
            // settlements always yields the same order.
            zones.Sort((a, b) => { int d = (a.Position - point).sqrMagnitude.CompareTo((b.Position - point).sqrMagnitude); return d != 0 ? d : string.CompareOrdinal(a.Id, b.Id); });
            // A count at or above the number of zones keeps all of them.
            if (zones.Count > count) zones.RemoveRange(count, zones.Count - count);
            return zones;
        }

        /// <summary>By number, exact name or id, then name prefix: authored first, then
        /// generated town landing zones.</summary>
        public static LandingZone FindZone(PlanetRef planet, string nameOrNumber)
        {
            List<LandingZone> zones = ZonesOf(planet);
            string key = Squash(nameOrNumber);
            if (zones.Count == 0) return null;
            // An empty or blank name picks the first zone. This is the first authored one, or the
            // first generated one if the planet has no authored zones.
            if (key.Length == 0) return zones[0];
            int number;
            if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                // Numbers are 1-based over the ZonesOf order, authored zones first. Zero or
                // anything past the end gives null, not the first zone.
                return number >= 1 && number <= zones.Count ? zones[number - 1] : null;
            }

            // The exact-match pass runs over every zone before any prefix is tried. This stops a
            // short name that is a prefix of another from being shadowed by list order.
            foreach (LandingZone zone in zones) if (Squash(zone.DisplayName) == key || Squash(zone.Id) == key) return zone;
            foreach (LandingZone zone in zones) if (Squash(zone.DisplayName).StartsWith(key, StringComparison.Ordinal)) return zone;
            return null;
        }

        /// <summary>Generated settlement zone ids are resolved by Settlements, the rest by Locations.</summary>
        public static LandingZone FindZoneById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Settlements.IsZoneId(id)) return Settlements.FindZone(id);
            foreach (LandingZone zone in Locations.Zones)
                if (zone.Id == id) return zone;
            return null;
        }

        static string Squash(string s)
        {
            return (s ?? "").Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
        }

        /// <summary>The zone's ground point, at its measured height.</summary>
        public static Vector3 ZoneGround(LandingZone zone)
        {
            return new Vector3(zone.Position.x, zone.GroundHeight, zone.Position.y);
        }

        /// <summary>The ground height the zone was placed on.</summary>
        public static float ZoneGroundHeight(LandingZone zone)
        {
            return zone.GroundHeight;
        }

        public static ScavCampSite[] Camps
        {
            get { return Locations.Camps; }
        }

        public static List<ScavCampSite> CampsOf(PlanetRef planet)
        {
            List<ScavCampSite> camps = new List<ScavCampSite>(3);
            foreach (ScavCampSite camp in Camps) if (camp.Planet == planet) camps.Add(camp);
            return camps;
        }

        /// <summary>Generated ids first, then number or id in the list 'camps' prints, or the name of a camp's zone
        /// (that list's, then the contract planets' authored and generated camps).</summary>
        public static ScavCampSite FindCamp(string idNameOrNumber)
        {
            // Generated ids are checked on the trimmed raw text before Squash. Squash would strip
            // the spaces, dashes and underscores such an id may contain.
            if (Settlements.IsGeneratedId((idNameOrNumber ?? "").Trim()))
                return FindCampById(idNameOrNumber.Trim());
            // The list 'camps' prints, where a location director runs; else the authored camps.
            ScavCampSite[] camps = LocationDirector.Instance?.ListedCamps() ?? Camps;
            string key = Squash(idNameOrNumber);
            // With no key, the first listed camp is returned, or null when there are none.
            if (key.Length == 0) return camps.Length == 0 ? null : camps[0];
            int number;
            if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                return number >= 1 && number <= camps.Length ? camps[number - 1] : null;
            }

            // The raw id is compared first, then the squashed form, so "camp-1" and "Camp 1" both
            // match.
            foreach (ScavCampSite camp in camps) if (camp.Id == idNameOrNumber || Squash(camp.Id) == key) return camp;
            var named = new List<ScavCampSite>(camps);
            named.AddRange(AllCamps());
            foreach (ScavCampSite camp in named)
            {
                LandingZone zone = FindZoneById(camp.ZoneId);
                if (zone != null && (Squash(zone.DisplayName).StartsWith(key, StringComparison.Ordinal)
                    || Squash(zone.Id).StartsWith(key, StringComparison.Ordinal))) return camp;
            }
            return null;
        }

        /// <summary>Every camp a contract can name right now: authored camps on contract planets first,
        /// then generated camps on every contract planet.</summary>
        public static List<ScavCampSite> AllCamps()
        {
            List<PlanetRef> planets = ContractPlanets();
            List<ScavCampSite> pool = new List<ScavCampSite>();
            // Only camps on a contract planet: orbits the board cannot name yet must not be hunts.
            foreach (ScavCampSite camp in Camps) if (planets.Contains(camp.Planet)) pool.Add(camp);
            foreach (PlanetRef planet in planets) pool.AddRange(Settlements.CampsOn(planet));
            return pool;
        }

        public static ScavCampSite FindCampById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Settlements.IsGeneratedId(id)) return Settlements.Find(id)?.Camp;
            foreach (ScavCampSite camp in Camps) if (camp.Id == id) return camp;
            return null;
        }

        /// <summary>Same posture as ZoneGround: the camp's measured ground point.</summary>
        public static Vector3 CampGround(ScavCampSite camp)
        {
            return camp.Location.Ground;
        }

        /// <summary>PlacedLocation retains the graded Y it was placed on.</summary>
        public static float CampGroundHeight(ScavCampSite camp)
        {
            return camp.Location.GroundHeight;
        }

        /// <summary>Terrain height on any planet.</summary>
        public static float Height(string scopeKey, float x, float z)
        {
            PlanetRef planet = PlanetOf(scopeKey);
            int terrainSeed = TerrainSeed(scopeKey);
            TerrainShape shape = ShapeOf(planet);
            return Height(terrainSeed, shape, planet, x, z);
        }

        /// <summary>Takes the raw parts and the shape rather than a scope key, so every caller
        /// states its shape.</summary>
        public static float Height(int terrainSeed, in TerrainShape shape, PlanetRef planet, float x, float z)
        {
            float terrain = shape.Noise(terrainSeed, x, z);
            // An invalid planet has no settlements, so the raw noise is returned.
            if (!planet.IsValid) return terrain;
            // Every settlement, home or not, flattens the terrain around it.
            FlatArea[] areas = Settlements.FlatAreasAt(planet, x, z);
            // Flat areas are applied in the order returned, each one on the result of the previous
            // one. Overlapping areas therefore depend on that order.
            for (int i = 0; i < areas.Length; i++) terrain = areas[i].Apply(terrain, x, z);
            return terrain;
        }

        /// <summary>Build-time variant: the noise with a given list of flat areas applied.</summary>
        internal static float TerrainWith(int terrainSeed, in TerrainShape shape, List<FlatArea> areas, float x, float z)
        {
            float terrain = shape.Noise(terrainSeed, x, z);
            for (int i = 0; i < areas.Count; i++) terrain = areas[i].Apply(terrain, x, z);
            return terrain;
        }

        public static ChunkGridDefinition SpaceGrid(GalaxySystem system)
        {
            return new ChunkGridDefinition
            {
                CellSize = Vector3.one * SpaceCellSize,
                Planar = false,
                Ring = SpaceRing,
                RetireSeconds = 0f,
                Anchor = system != null ? system.SpaceAnchor : Vector3Int.zero
            };
        }

        /// <summary>Centre of a space chunk in absolute coordinates.</summary>
        public static Vector3 SpaceChunkCentre(Vector3Int chunk)
        {
            // Each axis uses the cell's centre. Chunk (0,0,0) is centred at 1024 m on every axis.
            return new Vector3((chunk.x + 0.5f) * SpaceCellSize, (chunk.y + 0.5f) * SpaceCellSize, (chunk.z + 0.5f) * SpaceCellSize);
        }

        /// <summary>Absolute-to-chunk as CoordOfAbsolute does it: every axis is a grid axis in space.</summary>
        public static Vector3Int SpaceCoordOf(Vector3 absolute)
        {
            // FloorToInt keeps negative positions in the right chunk. -1 m is in chunk -1, not 0.
            return new Vector3Int(
                Mathf.FloorToInt(absolute.x / SpaceCellSize),
                Mathf.FloorToInt(absolute.y / SpaceCellSize),
                Mathf.FloorToInt(absolute.z / SpaceCellSize));
        }

        /// <summary>Marker position for a planet, in absolute coordinates. The centre of space
        /// chunk zero for an unknown planet.</summary>
        public static Vector3 MarkerAbsolute(PlanetRef planet)
        {
            GalaxyPlanet info = planet.Info;
            return info == null ? SpaceChunkCentre(Vector3Int.zero) : info.Marker;
        }

        /// <summary>The orbit-hold pose around a marker, approached from a given absolute direction. If
        /// there is no direction, approach from the nearest other marker in the system instead, or
        /// forward if it is the only one.</summary>
        public static Pose OrbitArrival(PlanetRef planet, Vector3 fromDirection)
        {
            Vector3 marker = MarkerAbsolute(planet);
            Vector3 direction = new Vector3(fromDirection.x, 0f, fromDirection.z);
            // Only the horizontal part of the approach counts, so the hold pose always faces
            // level.
            if (direction.sqrMagnitude < 1e-6f)
            {
                Vector3 other = NearestOtherMarker(planet, marker);
                // This points away from the nearest other marker, so the ship arrives on the far
                // side of the planet from its neighbour. With no other planet, "other" is the
                // world origin.
                direction = new Vector3(marker.x - other.x, 0f, marker.z - other.z);
            }
            // This covers a planet alone in its system whose marker is directly above or below the
            // origin.
            if (direction.sqrMagnitude < 1e-6f) direction = Vector3.forward;
            direction.Normalize();
            // The pose is OrbitDistance before the marker along the approach and looks at it. 3000
            // m is inside OrbitRange at 6000 m, so arrival is always in orbit range.
            return new Pose(marker - direction * OrbitDistance, Quaternion.LookRotation(direction, Vector3.up));
        }

        static Vector3 NearestOtherMarker(PlanetRef planet, Vector3 marker)
        {
            GalaxyPlanet home = planet.Info;
            Vector3 nearest = Vector3.zero;
            float nearestSquared = float.MaxValue;
            if (home != null)
            {
                foreach (GalaxyPlanet info in home.System.Planets)
                {
                    if (info == home) continue;
                    float squared = (info.Marker - marker).sqrMagnitude;
                    if (squared < nearestSquared) { nearestSquared = squared; nearest = info.Marker; }
                }
            }
            return nearest;
        }

        /// <summary>A system has no single marker; space entry is measured from its first planet.</summary>
        public static Pose SystemArrival(GalaxySystem to, GalaxySystem from)
        {
            // An unknown target gives the centre of chunk zero with no rotation.
            if (to == null) return new Pose(SpaceChunkCentre(Vector3Int.zero), Quaternion.identity);
            // A system with no planets measures from the centre of chunk zero.
            Vector3 marker = to.Planets.Count > 0 ? to.Planets[0].Marker : SpaceChunkCentre(Vector3Int.zero);
            // The galaxy position is 2D. Its y becomes world z on the next line, so the arrival
            // axis lies flat in X/Z.
            Vector2 direction = from == null ? Vector2.zero : to.Position - from.Position;
            Vector3 axis = direction.sqrMagnitude > 1e-6f
                ? new Vector3(direction.x, 0f, direction.y).normalized
                : Vector3.forward;
            float distance = SystemArrivalDistance;
            // The jump must not arrive inside a planet's orbit; extend only while blocked.
            for (int step = 0; step < 64 && InAnyOrbit(to, marker - axis * distance); step++, distance += SystemArrivalStep) { }
            return new Pose(marker - axis * distance, Quaternion.LookRotation(axis, Vector3.up));
        }

        static bool InAnyOrbit(GalaxySystem system, Vector3 absolute)
        {
            // This is 6000 + 2000 = 8000 m, so an arrival point is clear of the orbit arming range
            // of every planet by at least 2000 m.
            const float safety = OrbitRange + 2000f;
            foreach (GalaxyPlanet planet in system.Planets)
                if ((absolute - planet.Marker).sqrMagnitude <= safety * safety) return true;
            return false;
        }

        public static Vector3 DirectionBetween(PlanetRef from, PlanetRef to)
        {
            return (MarkerAbsolute(to) - MarkerAbsolute(from)).normalized;
        }

        public static bool IsInOrbitRange(Vector3 absolute, PlanetRef planet)
        {
            return planet.IsValid && (absolute - MarkerAbsolute(planet)).sqrMagnitude <= OrbitRange * OrbitRange;
        }

        /// <summary>The nearest planet within orbit range of a point in a system's space, or none.</summary>
        public static PlanetRef OrbitingPlanet(string spaceKey, Vector3 absolute)
        {
            GalaxySystem system = Galaxy.SpaceOf(spaceKey);
            if (system == null) return PlanetRef.None;
            GalaxyPlanet nearest = null;
            float nearestSquared = float.MaxValue;
            foreach (GalaxyPlanet info in system.Planets)
            {
                float squared = (absolute - info.Marker).sqrMagnitude;
                // A point within range of two markers picks the nearer one. Out of range of all of
                // them gives None.
                if (squared <= OrbitRange * OrbitRange && squared < nearestSquared) { nearest = info; nearestSquared = squared; }
            }
            return nearest == null ? PlanetRef.None : nearest.Ref;
        }

        /// <summary>Re-entry point: ZoneGround plus an altitude above it.</summary>
        public static Vector3 ReentryArrival(LandingZone zone)
        {
            return ZoneGround(zone) + Vector3.up * ReentryAltitude;
        }

        /// <summary>Absolute world position -> the grid's frame coordinate (any scope).</summary>
        public static Vector3 ToFrame(RuntimeGrid grid, Vector3 absolute)
        {
            // Adding the offset goes from absolute to frame, and ToAbsolute subtracts it. The two
            // must stay inverses. A null grid leaves the position unchanged.
            return grid == null ? absolute : absolute + grid.Frame.OriginOffset;
        }

        /// <summary>Frame coordinate -> absolute world position (any scope).</summary>
        public static Vector3 ToAbsolute(RuntimeGrid grid, Vector3 frame)
        {
            return grid == null ? frame : frame - grid.Frame.OriginOffset;
        }

        /// <summary>Absolute X/Z -> the planet grid's chunk coordinate.</summary>
        public static Vector3Int CoordOfAbsolute(Vector3 absolute)
        {
            // Planet grids are planar, so y is always 0 whatever the height.
            return new Vector3Int(
                Mathf.FloorToInt(absolute.x / CellSize),
                0,
                Mathf.FloorToInt(absolute.z / CellSize));
        }

        /// <summary>Per-scope conversion: space scopes use the space grid, the rest the planet grid.</summary>
        public static Vector3Int CoordOfAbsolute(string scopeKey, Vector3 absolute)
        {
            return IsSpace(scopeKey) ? SpaceCoordOf(absolute) : CoordOfAbsolute(absolute);
        }

        /// <summary>The live grid of the starting planet.</summary>
        public static RuntimeGrid Grid
        {
            get { return NebulaChunks.GridFor(PlanetKey); }
        }
    }

    /// <summary>A scavenger camp at a placed location.</summary>
    public sealed class ScavCampSite
    {
        public readonly PlacedLocation Location;

        public string Id { get { return Location.Id; } }
        /// <summary>Resolved lazily to the nearest zone until ResolveZone binds it.</summary>
        string _zoneId;
        /// <summary>
        /// The result is cached after the first read, including an empty string when there is no
        /// zone. Null is replaced by "", so the lookup does not run again. ResolveZone overwrites
        /// the cache.
        /// </summary>
        public string ZoneId { get { return _zoneId ?? (_zoneId = SystemLayout.NearestZone(Planet, Position)?.Id ?? ""); } }
        public bool IsGenerated { get { return Location.IsGenerated; } }
        public int Scavengers { get { return Blocks.Spawns.Count; } }

        public PlanetRef Planet { get { return Location.Planet; } }
        public Vector2 Position { get { return Location.Point; } }
        public float Heading { get { return Location.Heading; } }
        public LocationBlocks Blocks { get { return LocationBlocks.Of(Location); } }
        public float FlatRadius { get { return Location.Footprint.Radius; } }

        internal ScavCampSite(PlacedLocation location)
        {
            Location = location;
        }

        /// <summary>Binds the camp to the zone its placement names when that zone is on the same
        /// planet; otherwise to the nearest authored zone on its planet.</summary>
        internal void ResolveZone()
        {
            LocationPlacement near = Location.Placement != null ? Location.Placement.NearZone : null;
            LandingZone zone = near != null ? SystemLayout.FindZoneById(near.LocationId) : null;
            // A placement zone on another planet is dropped. The fallback searches authored zones
            // only, not generated ones, unlike the lazy ZoneId path.
            if (zone == null || zone.Planet != Planet)
            {
                zone = null;
                float best = float.MaxValue;
                foreach (LandingZone candidate in SystemLayout.AuthoredZonesOf(Planet))
                {
                    float distance = (candidate.Position - Position).sqrMagnitude;
                    if (distance < best) { best = distance; zone = candidate; }
                }
            }
            _zoneId = zone != null ? zone.Id : "";
        }

        /// <summary>The zone's name, or the location's own name when there is no zone.</summary>
        public string ZoneName
        {
            get
            {
                LandingZone zone = SystemLayout.FindZoneById(ZoneId);
                return zone == null ? Location.DisplayName : zone.DisplayName;
            }
        }

        /// <summary>Distance from the zone to the camp; 0 when there is no zone.</summary>
        public float ZoneDistance
        {
            get { LandingZone zone = SystemLayout.FindZoneById(ZoneId); return zone == null ? 0f : Vector2.Distance(zone.Position, Position); }
        }

        /// <summary>Compass bearing from the zone to the camp.</summary>
        static readonly string[] CompassPoints = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

        public string DirectionFromZone
        {
            get
            {
                LandingZone zone = SystemLayout.FindZoneById(ZoneId);
                if (zone == null) return "";
                Vector2 delta = Position - zone.Position;
                // Under 1 m apart there is no meaningful bearing, so an empty string is returned
                // rather than an arbitrary point.
                if (delta.sqrMagnitude < 1f) return "";
                // x = east, y = north
                float degrees = Mathf.Repeat(Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg, 360f);
                // Each point covers 45 degrees centred on its bearing. Rounding 337.5 or more
                // gives 8, and % 8 folds it back to north. For example, 350 degrees gives 350 / 45
                // = 7.78, which rounds to 8, then 0, which is "north".
                return CompassPoints[Mathf.RoundToInt(degrees / 45f) % 8];
            }
        }

        public override string ToString()
        {
            // {2:0} and {3:0} round the coordinates to whole metres for display.
            return string.Format("{0} ({1}, {2:0}, {3:0})", Id, Planet.Name, Position.x, Position.y);
        }
    }

    /// <summary>A named planet-local point.</summary>
    public sealed class LandingZone
    {
        public readonly PlacedLocation Location;
        public readonly string Id;
        string _name;
        public string DisplayName
        {
            get
            {
                // Generated towns lazily mint their human name on first read.
                return _name ?? (_name = Location.IsGenerated ? Settlements.ZoneNameOf(this) : Location.DisplayName);
            }
        }
        public readonly Vector2 Position;       // planet-local X/Z
        public readonly float GroundHeight;
        public PlanetRef Planet { get { return Location.Planet; } }       // which planet's scope this point lives on
        public readonly float Heading;
        public readonly bool Marker;
        public float FlatRadius { get { return Footprint.Radius; } }
        public float Blend { get { return Footprint.Blend; } }
        public float ClearMargin { get { return Footprint.ClearMargin; } }
        public readonly LocationFootprint Footprint;
        public bool IsGenerated { get { return Location.IsGenerated; } }

        public Settlement Settlement { get { return Location.Generated; } }

        /// <summary>
        /// The zone's heading is the location's heading plus the heading authored on the zone
        /// definition.
        /// </summary>
        internal LandingZone(PlacedLocation location, Vector2 position, float groundHeight) : this(location, location.Id, position, groundHeight, location.Heading + location.Definition.Zone.Heading, location.Definition.Zone.Marker, in location.Definition.Zone.Footprint)
        {
        }

        internal LandingZone(PlacedLocation location, string id, Vector2 position, float groundHeight, float heading, bool marker, in LocationFootprint footprint)
        {
            Location = location;
            Id = id;
            Position = position;
            GroundHeight = groundHeight;
            Heading = heading;
            Marker = marker;
            Footprint = footprint;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2:0}, {3:0})", DisplayName, Planet.Name, Position.x, Position.y);
        }
    }
}
