using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Nebula;
using Nebula.World;
using QFSW.QC;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A location as authored: a prefab, a place and a heading (CONTENT_GUIDE.md). These are
    /// the universe's asset data: a procedural settlement (<see cref="Settlement"/>) has
    /// none, its <see cref="Settlement.Definition"/> stands in.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Location Placement", fileName = "Placement")]
    public sealed class LocationPlacement : ScriptableObject
    {
        [Tooltip("Stable id (lower case, dashes): for code, logs, saves, claims and clear-camp contracts. " +
                 "Never change it once shipped.")]
        public string LocationId = "";

        [Tooltip("The name players see (CONTENT_GUIDE.md). A landing zone's and a settlement's show in " +
                 "game; a camp is known by its landing zone's.")]
        public string DisplayName = "";

        [Tooltip("The location's prefab. Its root's LocationDefinition says what it is and the ground it takes.")]
        public GameObject Prefab;

        [Tooltip("Absolute x and z on the planet of the location's point (its footprint's centre). " +
                 "y is its ground's height, used only when Snap To Terrain is off.")]
        public Vector3 Position;

        [Tooltip("Degrees from north (+z), clockwise from above, the location is turned by.")]
        public float Heading;

        [Tooltip("On: the location's ground is the terrain's height at its point. Off: it's Position.y " +
                 "(the town's streets are at 0).")]
        public bool SnapToTerrain = true;

        [Header("Scav camp")]
        [Tooltip("The landing zone players know the camp by ('the camp near Ash Basin'). Empty, or on " +
                 "another planet: the camp's planet's nearest.")]
        public LocationPlacement NearZone;

        /// <summary>The prefab's definition, or null.</summary>
        public LocationDefinition Definition => Prefab != null ? Prefab.GetComponent<LocationDefinition>() : null;

        private void OnValidate()
        {
            // Editing an asset outside play mode drops the catalogue, so the next read reloads it
            // with the change.
            if (!Application.isPlaying) Locations.Invalidate();
        }
    }

    /// <summary>A location's persisted save state: its world objects ride
    /// on the planet's chunk containers (<see cref="LocationStates.ChunkContainerId"/>), each
    /// container holding one marker's occupant.</summary>
    public static class LocationStates
    {
        /// <summary>Container object ids are hashed from the location and marker ids
        /// (<see cref="ContainerObjectIdOf"/>), so the reserved space above them is never
        /// taken by the per-location ids (the camp's included: their masks stop there) nor
        /// by the container objects <see cref="NebulaChunks"/> files under its spawn point.</summary>
        public const ulong ContainerObjectIdBase = 0xCB00_0000_0000_0000UL;

        /// <summary>
        /// The low 56 bits: everything below the base's top byte.
        /// </summary>
        private const ulong IdMask = (1UL << 56) - 1;

        /// <summary>Domain restarts behind a previous runtime's caches (see
        /// <see cref="Galaxy.ResetStatics"/>'s note).</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ChunkIds.Clear();
            // ChunkIds are dropped too, since they depend on the previous session's grids.
            Clears.Clear(); // these drive the landing zone's NPC: a restart is a fresh play session
        }

        /// <summary>Drops the cached container ids (<see cref="Locations.Invalidate"/>).</summary>
        internal static void Invalidate()
        {
            ChunkIds.Clear();
        }

        /// <summary>The chunk container a location's objects ride on
        /// (<see cref="RuntimeGrid.ContainerIdOf"/>: same id as a generated landing zone at that chunk).
        /// Cached per location id: it's a planet's grid lookup plus format, and asked for often.</summary>
        public static string ChunkContainerId(PlacedLocation location)
        {
            if (location == null) return "";
            // Cached by location id and dropped on Invalidate. If the planet's grid changes
            // without an Invalidate, a stale id would be returned.
            if (ChunkIds.TryGetValue(location.Id, out var id)) return id;

            var scopeKey = location.ScopeKey;
            // A grid already live in NebulaChunks is preferred. Otherwise one is built from the
            // planet's layout, so the id comes out the same either way.
            var grid = NebulaChunks.GridFor(scopeKey)
                       ?? RuntimeGrid.From(SystemLayout.PlanetGrid(location.Planet), scopeKey);
            id = grid.ContainerIdOf(location.Chunk);
            ChunkIds[location.Id] = id;
            return id;
        }

        /// <summary>A placed location's own world object's id (the landing zone's)
        /// (<see cref="ScavCampRules.ObjectIdOf"/>).</summary>
        public static ulong ObjectIdOf(PlacedLocation location) =>
            ScavCampRules.ObjectIdOf(location != null ? location.Id : "");

        /// <summary>The world-object id a location's marker's occupant is recorded under:
        /// a high-bit hash of the location and marker ids.</summary>
        public static ulong ContainerObjectIdOf(string locationId, string markerId) =>
            ContainerObjectIdBase
            | (LootSeed.Hash(LootSeed.Hash(14695981039346656037UL, locationId), "/" + markerId) & IdMask);

        /// <summary>The location's own world object's saved state, if it has one.
        /// Null: untouched.</summary>
        public static ObjectState? StateOf(PlacedLocation location)
        {
            if (location == null) return null;
            var containerId = ChunkContainerId(location);
            return ChunkState.TryGet(containerId, ObjectIdOf(location), out var state) ? state : null;
        }

        /// <summary>Whether the location's chunk container is known to the chunk state.</summary>
        public static bool IsKnown(PlacedLocation location) =>
            location != null && ChunkState.Holds(ChunkContainerId(location));

        /// <summary>Records that a location was cleared, with the time it
        /// repopulates at. Keyed by location id: session state, not the chunk file.</summary>
        public static void RecordClear(string locationId, long repopulatesAtUnixMs)
        {
            // An empty id is ignored. A later clear of the same id overwrites the earlier
            // repopulate time.
            if (!string.IsNullOrEmpty(locationId)) Clears[locationId] = repopulatesAtUnixMs;
        }

        /// <summary>Drops the clear table.</summary>
        public static void ForgetClears() => Clears.Clear();

        /// <summary>Whether a location is cleared right now: this session's
        /// <see cref="RecordClear"/> first, then the chunk's recorded state when its container
        /// is known (<see cref="ChunkState.Holds"/>).</summary>
        public static bool IsRecentlyCleared(string locationId, long nowUnixMs)
        {
            if (string.IsNullOrEmpty(locationId)) return false;
            // A session clear counts only while its repopulate time is still ahead. Once it has
            // passed, the chunk's recorded state decides.
            if (Clears.TryGetValue(locationId, out var repopulates) && repopulates > nowUnixMs) return true;
            var location = Locations.Find(locationId);
            // The chunk state is read only when the container is known, so asking about an
            // unvisited location loads nothing and answers false.
            return location != null && IsKnown(location)
                                    && ScavCampRules.IsCleared(StateOf(location), nowUnixMs);
        }

        /// <summary>Whether the location is cleared right now by its recorded state
        /// at <see cref="ChunkState.NowUnixMs"/>.</summary>
        public static bool IsCleared(PlacedLocation location) =>
            ScavCampRules.IsCleared(StateOf(location), ChunkState.NowUnixMs);

        private static readonly Dictionary<string, string> ChunkIds = new();
        /// <summary>
        /// Concurrent, unlike ChunkIds, so clears can be recorded and read from more than one
        /// thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Clears = new();
    }

    /// <summary>
    /// Every location in the game (CONTENT_GUIDE.md), on every planet, in world space: each
    /// planet's own block (<see cref="SystemLayout"/>). Its landing zones and their NPCs and
    /// Scav camps are found here.
    /// </summary>
    public static class Locations
    {
        private static Universe _override;
        private static bool _loaded;
        private static Universe _universe;
        private static PlacedLocation[] _all = Array.Empty<PlacedLocation>();
        private static Dictionary<string, PlacedLocation[]> _byPlanet = new();
        private static Dictionary<string, FlatArea[]> _areas = new();
        private static PlacedLocation _start;
        private static LandingZone[] _zones = Array.Empty<LandingZone>();
        private static ScavCampSite[] _camps = Array.Empty<ScavCampSite>();

        /// <summary>Domain restarts behind a previous runtime's references into the world
        /// (<see cref="Galaxy.ResetStatics"/>): the hand-authored catalog lingers behind its
        /// cache otherwise.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _override = null;
            // Invalidate also resets the galaxy, ground, settlement and state caches, so a restart
            // can't mix the old and new catalogues.
            Invalidate();
        }

        /// <summary>Drops the loaded catalog: it reloads on next use (the editor invalidates on
        /// changes to its assets; tests call it between cases too).</summary>
        public static void Invalidate()
        {
            _loaded = false;
            _universe = null;
            _all = Array.Empty<PlacedLocation>();
            _byPlanet = new Dictionary<string, PlacedLocation[]>();
            _areas = new Dictionary<string, FlatArea[]>();
            _start = null;
            _zones = Array.Empty<LandingZone>();
            _camps = Array.Empty<ScavCampSite>();
            // Anything derived from the catalogue is dropped along with it: biomes, galaxy,
            // cleared ground, settlements and cached container ids.
            SystemLayout.ForgetBiomes();
            Galaxy.Forget();
            ClearGround.Invalidate();
            Settlements.Invalidate();
            LocationStates.Invalidate();
        }

        /// <summary>
        /// Loads from this catalog instead of <c>Resources/Universe</c> (tests and tools: the
        /// universe's tests own theirs). Invalidates.
        /// </summary>
        public static void Use(Universe universe)
        {
            _override = universe;
            Invalidate();
        }

        /// <summary>The catalog is loaded from the universe asset on first use.</summary>
        public static void Ensure()
        {
            if (!_loaded) Load();
        }

        /// <summary>The loaded universe, loading if needed.</summary>
        public static Universe Universe
        {
            get
            {
                Ensure();
                return _universe;
            }
        }

        /// <summary>Every location, on every planet.</summary>
        public static IReadOnlyList<PlacedLocation> All
        {
            get
            {
                Ensure();
                return _all;
            }
        }

        /// <summary>The locations on a planet (empty if it has none).</summary>
        public static IReadOnlyList<PlacedLocation> On(PlanetRef planet)
        {
            Ensure();
            // A null planet key yields an empty list rather than a failed lookup.
            return planet.Key != null && _byPlanet.TryGetValue(planet.Key, out var list) ? list : Array.Empty<PlacedLocation>();
        }

        /// <summary>The location with this id, or null (ids are unique across the galaxy; the
        /// procedural settlements are searched too (<see cref="Settlements"/>)).</summary>
        public static PlacedLocation Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Ensure();
            // Placed locations are scanned in order before settlements. A settlement is reached
            // only when no placed location has the id.
            foreach (var location in _all) if (location.Id == id) return location;
            return Settlements.Find(id)?.Location;
        }

        /// <summary>The locations whose point lies in a chunk of their planet's block, both
        /// kinds: hand-authored ones and the procedural settlements. The spawn and the server
        /// use it.</summary>
        public static List<PlacedLocation> InChunk(PlanetRef planet, Vector3Int chunk)
        {
            var found = new List<PlacedLocation>();
            foreach (var location in On(planet))
                if (location.Chunk.x == chunk.x && location.Chunk.z == chunk.z)
                    found.Add(location);
            foreach (var settlement in Settlements.InChunk(planet, chunk))
                found.Add(settlement.Location);
            return found;
        }

        /// <summary>The system's start (its surface's spawn fallback), or null.</summary>
        public static PlacedLocation Start
        {
            get
            {
                Ensure();
                return _start;
            }
        }

        /// <summary>The planet's own authored asset (<see cref="PlanetRef.Info"/>).</summary>
        public static Planet PlanetAsset(PlanetRef planet) => planet.Info?.Asset;

        /// <summary>Every landing zone, in planet then catalog order (<see cref="PlacedLocation.Zone"/>
        /// on each holder).</summary>
        public static LandingZone[] Zones
        {
            get
            {
                Ensure();
                return _zones;
            }
        }

        /// <summary>Every Scav camp's site, in catalog order.</summary>
        public static ScavCampSite[] Camps
        {
            get
            {
                Ensure();
                return _camps;
            }
        }

        /// <summary>The planet's flat areas, for the shared terrain function
        /// (<see cref="SystemLayout.TerrainWith"/>).</summary>
        internal static FlatArea[] AreasOf(PlanetRef planet)
        {
            Ensure();
            return planet.Key != null && _areas.TryGetValue(planet.Key, out var areas) ? areas : Array.Empty<FlatArea>();
        }

        // ---- loading ------------------------------------------------------------------------

        private static void Load()
        {
            // An override set through Use replaces the Resources asset. A null universe still
            // builds an empty catalogue, so every list reads empty.
            var universe = _override != null ? _override : Resources.Load<Universe>("Universe");
            if (universe == null)
                NebulaLog.Warn("[locations] no Resources/Universe asset: the world has no galaxy, town, landing zones or camps");
            else if (universe.Systems == null || universe.Systems.Count == 0)
                NebulaLog.Warn($"[locations] {universe.name} has no star system");

            // The host planet is the one whose placements hold the start.
            Planet host = null;
            // The host is the first planet in system order whose placements hold the start. Later
            // matches are ignored.
            if (universe != null && universe.Start != null && universe.Systems != null)
                foreach (var system in universe.Systems)
                {
                    if (system == null || system.Planets == null) continue;
                    foreach (var planet in system.Planets)
                        if (host == null && planet != null && planet.Placements != null
                            && planet.Placements.Contains(universe.Start))
                            host = planet;
                }

            Galaxy.Build(universe, host);

            var perPlanet = new List<(GalaxyPlanet Planet, List<PlacedLocation> List)>();
            var assigned = new HashSet<string>();
            // A placement listed twice (two planets, or twice on one) would spawn two objects
            // with one id: first owner wins.
            var seenPlacements = new HashSet<LocationPlacement>();

            foreach (var galaxyPlanet in Galaxy.Planets)
            {
                var asset = galaxyPlanet.Asset;
                // A planet is skipped unless Galaxy maps its asset back to this same entry. An
                // asset reached through two galaxy entries is therefore loaded only once.
                if (asset == null || Galaxy.PlanetOf(asset) != galaxyPlanet) continue;
                var list = new List<PlacedLocation>();
                perPlanet.Add((galaxyPlanet, list));
                if (asset.Placements == null) continue;
                foreach (var placement in asset.Placements)
                {
                    if (placement == null) continue;
                    // The placement check runs before the id check, so a placement listed twice
                    // warns once as a duplicate and not as a taken id.
                    if (!seenPlacements.Add(placement))
                    {
                        NebulaLog.Warn($"[locations] {placement.name} is listed twice (a placement belongs to one planet): the second is ignored");
                    }
                    else if (string.IsNullOrEmpty(placement.LocationId))
                    {
                        NebulaLog.Warn($"[locations] {placement.name} has no location id: ignored");
                    }
                    else if (!assigned.Add(placement.LocationId))
                    {
                        NebulaLog.Warn($"[locations] {placement.name}: location id '{placement.LocationId}' is taken: ignored");
                    }
                    else
                    {
                        var definition = placement.Definition;
                        if (definition == null)
                        {
                            NebulaLog.Warn($"[locations] {placement.name}: its prefab has no LocationDefinition on its root: ignored");
                        }
                        else
                        {
                            list.Add(new PlacedLocation(placement, definition, galaxyPlanet.Ref));
                        }
                    }
                }
            }

            var all = new List<PlacedLocation>();
            foreach (var pair in perPlanet) all.AddRange(pair.List);

            _universe = universe;
            _all = all.ToArray();
            var placements = new Dictionary<string, PlacedLocation[]>();
            foreach (var pair in perPlanet) placements[pair.Planet.Key] = pair.List.ToArray();
            _byPlanet = placements;
            _start = null;
            // The loop does not break, so if the start placement somehow appeared twice, the last
            // match would win. Duplicates are dropped above, so at most one matches.
            if (universe != null && universe.Start != null)
                foreach (var location in _all)
                    if (location.Placement == universe.Start) _start = location;
            // Fallback: the first settlement (a town) in catalogue order. The warning is
            // written even when this fallback finds one.
            if (_start == null)
            {
                foreach (var location in _all)
                    if (location.Kind == LocationKind.Settlement) { _start = location; break; }
                if (universe != null)
                    NebulaLog.Warn($"[locations] {universe.name} names no start location" + (_start != null ? $": {_start.Id} it is" : ""));
            }
            // An empty table goes in before _loaded is set, so a call to AreasOf that comes back
            // into this class while BuildGround runs gets no flats, and not the previous
            // catalogue's.
            _areas = new Dictionary<string, FlatArea[]>(); // so a re-entrant read inside BuildGround is safe
            // _loaded is set before the grounds are built, so Ensure calls made from the terrain
            // sampling in BuildGround don't start Load again.
            _loaded = true; // heights read the flats below, not the heights: no recursion

            var grounds = new Dictionary<string, FlatArea[]>();
            // Every planet's ground is built before _areas is swapped in whole, so readers never
            // see a half-built table.
            foreach (var pair in perPlanet) grounds[pair.Planet.Key] = BuildGround(pair.Planet, placements[pair.Planet.Key]);
            _areas = grounds;

            var zones = new List<LandingZone>();
            var camps = new List<ScavCampSite>();
            // Zones can only be gathered now, because BuildGround is what sets
            // PlacedLocation.Zone.
            foreach (var location in _all)
            {
                if (location.Zone != null) zones.Add(location.Zone);
            }
            _zones = zones.ToArray();
            foreach (var location in _all)
            {
                if (location.Kind == LocationKind.ScavCamp)
                {
                    location.Camp = new ScavCampSite(location);
                    camps.Add(location.Camp);
                }
            }
            _camps = camps.ToArray();
            // Zones are resolved only after every camp and zone exists, since a camp's NearZone
            // may point into another planet's list.
            foreach (var camp in _camps) camp.ResolveZone();

            // The procedural settlements.
            Settlements.Prepare();
        }

        /// <summary>
        /// Resolves the planet's flat areas: first the placements that don't snap to the terrain
        /// (their fixed height), then the snapping ones that flatten (the terrain's height with the
        /// flats made so far), then the snapping ones that don't flatten, and last each landing
        /// zone's footprint.
        /// </summary>
        private static FlatArea[] BuildGround(GalaxyPlanet planet, PlacedLocation[] locations)
        {
            var areas = new List<FlatArea>();
            // A planet with no locations has no flats, and the terrain seed is not looked up for
            // it.
            if (locations.Length == 0) return areas.ToArray();

            var seed = SystemLayout.TerrainSeed(planet.Key);

            var terrain = planet.Terrain;

            // Authored flats first (a fixed height of its own): none of them shapes another's ground.
            foreach (var location in locations)
            {
                if (location.SnapToTerrain) continue;
                location.GroundHeight = location.FixedHeight;
                if (location.Definition.Footprint.Flattens)
                    areas.Add(FlatArea.Of(location.Id, in location.Definition.Footprint,
                                          location.Point, location.Heading, location.GroundHeight));
            }

            // The authored land: each placement's ground against the flats already made.
            foreach (var location in locations)
            {
                if (!location.SnapToTerrain || !location.Definition.Footprint.Flattens) continue;
                // Each snapping, flattening location samples the terrain with the flats added so
                // far. Catalogue order therefore matters: an earlier flat can raise or lower a
                // later location's ground, but never the reverse.
                location.GroundHeight = SystemLayout.TerrainWith(seed, in terrain, areas, location.Point.x, location.Point.y);
                areas.Add(FlatArea.Of(location.Id, in location.Definition.Footprint,
                                      location.Point, location.Heading, location.GroundHeight));
            }
            // Non-flattening snappers are seated only after every location flat exists, so they
            // sit on the finished authored land and add no area of their own.
            foreach (var location in locations)
            {
                if (location.SnapToTerrain && !location.Definition.Footprint.Flattens)
                    location.GroundHeight = SystemLayout.TerrainWith(seed, in terrain, areas, location.Point.x, location.Point.y);
            }

            // Landing zones last: their own asks against the whole body of the planet's land.
            var zoneFlats = new List<FlatArea>();
            // Landing zones are sampled against the location flats only. Their own flats are
            // collected apart and appended at the end, so one zone never shapes another zone's
            // height.
            foreach (var location in locations)
            {
                // The zone's centre is its offset turned by the location's heading. Its flat's
                // heading is the location's heading plus the zone's own.
                if (!location.Definition.Zone.Enabled) continue;
                var centre = location.ToAbsolute(location.Definition.Zone.Offset);
                var height = SystemLayout.TerrainWith(seed, in terrain, areas, centre.x, centre.y);
                location.Zone = new LandingZone(location, centre, height);
                if (location.Definition.Zone.Footprint.Flattens)
                    zoneFlats.Add(FlatArea.Of(location.Id + " landing zone", in location.Definition.Zone.Footprint,
                                              centre, location.Heading + location.Definition.Zone.Heading, height));
            }
            areas.AddRange(zoneFlats);
            return areas.ToArray();
        }
    }

    /// <summary>
    /// A placed (hand-authored) location in the world: its placement dressed on its planet,
    /// positioned on the ground and turned (the footprint's math is <see cref="LocationFootprint"/>'s).
    /// <see cref="Locations"/> lists them all.
    ///
    /// A GENERATED settlement is one too (<see cref="IsGenerated"/>): its placement is
    /// null and <see cref="Generated"/> holds its <see cref="Settlement"/>.
    /// </summary>
    public sealed class PlacedLocation
    {
        public readonly LocationPlacement Placement;
        public readonly Settlement Generated;
        public readonly LocationDefinition Definition;
        public readonly GameObject Prefab;
        public readonly PlanetRef Planet;
        public readonly Vector2 Point;
        public readonly float Heading;
        public readonly Quaternion Rotation;
        private readonly float _cos;
        private readonly float _sin;
        private readonly LocationFootprint _footprint;

        /// <summary>The location's stable id (its placement's <see cref="LocationPlacement.LocationId"/>,
        /// or the settlement's).</summary>
        public readonly string Id;

        /// <summary>The name players see: the placement's, or the kind's.</summary>
        public readonly string DisplayName;
        public readonly bool SnapToTerrain;
        public readonly float FixedHeight;

        /// True on a procedurally generated settlement.
        public bool IsGenerated => Generated != null;

        public LocationKind Kind => Definition.Kind;

        public LocationFootprint Footprint => _footprint;

        /// The planet's block key (<see cref="PlanetRef"/>).
        public string ScopeKey => Planet.Key;

        /// <summary>The ground's height where it stands (the authored fallback Y when the
        /// spot doesn't snap, applied by <see cref="Locations"/>).</summary>
        public float GroundHeight { get; internal set; }

        /// <summary>The point on the ground under the location's centre.</summary>
        public Vector3 Ground => new Vector3(Point.x, GroundHeight, Point.y);

        /// <summary>Root world position: the root block's centre sits on <see cref="Ground"/>
        /// when the location is unrotated (see <see cref="Rotation"/>).</summary>
        public Vector3 RootPosition => Ground - Rotation * Definition.Center;

        /// <summary>The chunk over the location's point.</summary>
        public Vector3Int Chunk => SystemLayout.CoordOfAbsolute(new Vector3(Point.x, 0f, Point.y));

        /// <summary>The landing zone the spawn and the server use, or null when not enabled.
        /// Set by <see cref="Locations"/>.</summary>
        public LandingZone Zone { get; internal set; }

        /// <summary>The Scav camp's site, or null when this location isn't one.
        /// Set by <see cref="Locations"/>.</summary>
        public ScavCampSite Camp { get; internal set; }

        /// <summary>A generated settlement's marker loot tables.</summary>
        internal LocationBlocks Blocks;

        internal PlacedLocation(LocationPlacement placement, LocationDefinition definition, PlanetRef planet)
        {
            Placement = placement;
            Definition = definition;
            Prefab = placement.Prefab;
            _footprint = definition.Footprint;
            Id = placement.LocationId;
            // An empty display name falls back to the location id.
            DisplayName = string.IsNullOrEmpty(placement.DisplayName) ? placement.LocationId : placement.DisplayName;
            SnapToTerrain = placement.SnapToTerrain;
            // Position.y is kept for every placement. It is used only when the location doesn't
            // snap.
            FixedHeight = placement.Position.y;
            Planet = planet;
            Point = new Vector2(placement.Position.x, placement.Position.z);
            Heading = placement.Heading;
            Rotation = Quaternion.Euler(0f, Heading, 0f);
            // A zero heading skips trig, and the exact 1 and 0 keep an unturned location's
            // positions free of rounding.
            if (Heading == 0f) { _cos = 1f; _sin = 0f; } // no trig per position row
            else { _cos = Mathf.Cos(Heading * Mathf.Deg2Rad); _sin = Mathf.Sin(Heading * Mathf.Deg2Rad); }
        }

        /// <summary>A generated settlement: its definition, prefab, point, heading and
        /// already-resolved ground height come from the settlement.</summary>
        internal PlacedLocation(Settlement settlement, in LocationFootprint footprint)
        {
            Generated = settlement;
            Definition = settlement.Definition;
            Prefab = settlement.Prefab;
            _footprint = footprint;
            Id = settlement.Id;
            DisplayName = settlement.KindName;
            SnapToTerrain = true;
            Planet = settlement.Planet;
            Point = settlement.Point;
            Heading = settlement.Heading;
            GroundHeight = settlement.GroundHeight;
            // A settlement's height is already resolved, so FixedHeight just mirrors it.
            FixedHeight = settlement.GroundHeight;
            // A turn of angle a about y is the quaternion (0, sin a/2, 0, cos a/2), built directly
            // here, with identity at zero.
            var halfRadians = Heading * 0.5f * Mathf.Deg2Rad;
            Rotation = Heading == 0f
                ? Quaternion.identity
                : new Quaternion(0f, Mathf.Sin(halfRadians), 0f, Mathf.Cos(halfRadians));
            if (Heading == 0f) { _cos = 1f; _sin = 0f; }
            else { _cos = Mathf.Cos(Heading * Mathf.Deg2Rad); _sin = Mathf.Sin(Heading * Mathf.Deg2Rad); }
        }

        /// <summary>Local point to world.</summary>
        public Vector2 ToAbsolute(Vector2 local) =>
            Point + new Vector2(local.x * _cos + local.y * _sin, -local.x * _sin + local.y * _cos);

        /// <summary>World point to local.</summary>
        public Vector2 ToLocal(Vector2 absolute)
        {
            var dx = absolute.x - Point.x;
            var dz = absolute.y - Point.y;
            // The inverse turn of ToAbsolute (the transpose), so ToLocal(ToAbsolute(p)) gives p
            // back.
            return new Vector2(dx * _cos - dz * _sin, dx * _sin + dz * _cos);
        }

        /// <summary>A point in the prefab's own space to world.</summary>
        public Vector3 PrefabToAbsolute(Vector3 prefabLocal) => RootPosition + Rotation * prefabLocal;

        /// <summary>Whether an absolute point is inside the footprint, optionally grown by a
        /// margin (radius or half extent), rotated.</summary>
        public bool Contains(Vector2 absolute, float margin = 0f)
        {
            var footprint = Footprint;
            var local = ToLocal(absolute);

            switch (footprint.Shape)
            {
                case FootprintShape.Circle:
                    var reach = footprint.Radius + margin;
                    // Squared distances are compared, which avoids a square root. The margin grows
                    // the radius.
                    return local.sqrMagnitude <= reach * reach;
                case FootprintShape.Rectangle:
                    // The margin is added to each half extent. A grown rectangle keeps square
                    // corners rather than rounding them.
                    return Mathf.Abs(local.x) <= footprint.HalfExtents.x + margin
                        && Mathf.Abs(local.y) <= footprint.HalfExtents.y + margin;
                default: // no footprint: claims nothing
                    return false;
            }
        }

        public override string ToString() => $"{Id} ({Planet.Name}, {Point.x:0}, {Point.y:0})";
    }

    /// <summary>One flat patch of a <see cref="Planet"/>'s ground, precomputed from its
    /// <see cref="LocationFootprint"/> for the per-layer sampling math.</summary>
    internal readonly struct FlatArea
    {
        public readonly string Name;
        public readonly FootprintShape Shape;
        public readonly Vector2 Center;
        public readonly float Radius;
        public readonly Vector2 HalfExtents;
        public readonly float Cos, Sin;
        public readonly float Blend;
        public readonly float Flat;
        public readonly float Reach;

        /// The flat's outer reach from its centre: where it stops mattering (the core
        /// and the blend band). Zero: unbounded (no valid shape authored).
        public readonly float BoundRadius;

        /// The area's outer bounds, axis-aligned (covers the core and the blend band).
        public readonly Rect Bounds;

        private FlatArea(string name, FootprintShape shape, Vector2 center, float radius, Vector2 halfExtents,
                         float heading, float blend, float flat)
        {
            Name = name;
            Shape = shape;
            Center = center;
            Radius = radius;
            HalfExtents = halfExtents;
            if (heading == 0f) { Cos = 1f; Sin = 0f; } // no trig per sampled vertex
            else { Cos = Mathf.Cos(heading * Mathf.Deg2Rad); Sin = Mathf.Sin(heading * Mathf.Deg2Rad); }
            // Blend is floored at 0.01, so the divisions by Blend in Apply never divide by zero,
            // and a zero authored blend still gives a near-hard edge.
            Blend = Mathf.Max(0.01f, blend);
            Flat = flat;
            Reach = radius + Blend;
            float extent;
            Vector2 span;
            if (shape == FootprintShape.Rectangle)
            {
                BoundRadius = halfExtents.magnitude + Blend;
                // This is the half size of the rotated rectangle's axis-aligned box. Example: half
                // extents (4, 2) turned 90 degrees give a span of (2, 4) before the blend and the
                // margin are added.
                span = new Vector2(Mathf.Abs(Cos) * halfExtents.x + Mathf.Abs(Sin) * halfExtents.y,
                                   Mathf.Abs(Sin) * halfExtents.x + Mathf.Abs(Cos) * halfExtents.y)
                       + Vector2.one * Blend;
            }
            else
            {
                // A circle is bounded by its Reach. Any other shape gets 0, which BoundRadius's
                // note reads as unbounded.
                BoundRadius = shape == FootprintShape.Circle ? Reach : 0f;
                extent = BoundRadius;
                span = Vector2.one * extent;
            }
            span += Vector2.one; // margin for sampled points
            // A None shape gets a zero-size rect at its centre. Apply returns h unchanged for it
            // anyway.
            Bounds = shape == FootprintShape.None
                ? new Rect(center, Vector2.zero) // empty
                : new Rect(center - span, span * 2f);
        }

        /// <summary>An area for a footprint at this ground height, its flat dropped
        /// <see cref="LocationFootprint.GroundDrop"/> below it.</summary>
        public static FlatArea Of(string name, in LocationFootprint footprint, Vector2 center, float heading, float ground) =>
            new FlatArea(name, footprint.Shape, center, footprint.Radius, footprint.HalfExtents, heading, footprint.Blend,
                         ground - footprint.GroundDrop);

        /// <summary>This area's effect on a height (its own shape's blend).</summary>
        public float Apply(float h, float x, float z)
        {
            var dx = x - Center.x;
            var dz = z - Center.y;

            if (Shape == FootprintShape.Circle)
            {
                var d2 = dx * dx + dz * dz;
                // Past Reach (Radius plus Blend) the terrain is returned unchanged, which also
                // keeps the square root off the far, common case.
                if (d2 >= Reach * Reach) return h;
                // t runs from 0 at the core's edge (distance Radius) to 1 at Reach. Inside the
                // core the argument is negative, and SmoothStep clamps it to 0, so the core is
                // fully flat. Example: Radius 10 and Blend 4 at distance 12 gives an argument of
                // 0.5 and a t of 0.5, halfway between Flat and the terrain.
                var t = Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(d2) - Radius) / Blend);
                return Mathf.Lerp(Flat, h, t);
            }

            if (Shape == FootprintShape.Rectangle)
            {
                // Rotates the offset into the rectangle's own axes, the same turn as
                // PlacedLocation.ToLocal, so HalfExtents are compared along the footprint's sides
                // and not the world's.
                var u = dx * Cos - dz * Sin;
                var v = dx * Sin + dz * Cos;
                // Distance outside the rectangle on each axis, zero inside. Inside the core d2 is
                // 0, so t is 0 and the height is exactly Flat.
                var dux = Mathf.Max(0f, Mathf.Abs(u) - HalfExtents.x);
                var dvz = Mathf.Max(0f, Mathf.Abs(v) - HalfExtents.y);
                var d2 = dux * dux + dvz * dvz;
                // Unlike the circle, the rectangle's blend band is measured from its edge, so a
                // point Blend or more beyond the nearest edge or corner is untouched.
                if (d2 >= Blend * Blend) return h;
                var t = Mathf.SmoothStep(0f, 1f, Mathf.Sqrt(d2) / Blend);
                return Mathf.Lerp(Flat, h, t);
            }

            return h; // no shape: nothing asked of the ground
        }
    }

    /// <summary>
    /// A planet as an asset: its name, archetype, look, settlement rules, marker and
    /// the locations placed on it. A new planet is a new asset in the editor
    /// (Tellatia/World/Planet), not code.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Planet", fileName = "Planet")]
    public sealed class Planet : ScriptableObject
    {
        [Tooltip("The name players see (CONTENT_GUIDE.md). Unique in the galaxy.")]
        public string DisplayName = "";

        [Tooltip("What kind of world it is: temperate, volcanic, ice, desert or barren-moon " +
                 "(PlanetArchetypes). Picks its biome when Biome is empty.")]
        public string Archetype = "temperate";

        [Tooltip("Its look and its terrain's shape. Empty: its archetype's.")]
        public PlanetBiome Biome;

        [Tooltip("Procedural settlements' distribution rules for this planet only (HVR-56). " +
                 "Empty: its biome's.")]
        public SettlementRules Settlements;

        [Tooltip("On: its marker in its system's space is at Marker Chunk. Off: its orbit places it (HVR-59).")]
        public bool PlaceMarker;

        [Tooltip("The space chunk whose centre its marker is at, when Place Marker is on " +
                 "(Tessera's and Cinder's keep where they always were).")]
        public Vector3Int MarkerChunk;

        [Tooltip("The authored locations on it. A placement belongs to one planet only.")]
        public List<LocationPlacement> Placements = new();

        private void OnValidate()
        {
            if (!Application.isPlaying) Locations.Invalidate();
        }
    }

    /// <summary>
    /// What one procedural settlement build may use: the location prefabs
    /// (with a Circle or Rectangle footprint) it draws from, each with its weight
    /// (CONTENT_GUIDE.md).
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Settlement Pool", fileName = "SettlementPool")]
    public sealed class SettlementPool : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            [Tooltip("A location prefab: its root needs a LocationDefinition with a Circle or Rectangle footprint.")]
            public GameObject Prefab;

            [Tooltip("How likely it is to be picked against the pool's other prefabs.")]
            [Min(0f)]
            public float Weight = 1f;
        }

        public List<Entry> Prefabs = new();

        private void OnValidate()
        {
            if (!Application.isPlaying) Locations.Invalidate();
        }
    }
}
