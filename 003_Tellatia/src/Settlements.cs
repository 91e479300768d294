/*
 * Generates settlements for each planet on demand and answers spatial queries about them. Every
 * result is reached through a per-planet PlanetData found by DataOf. Prepare builds one State
 * snapshot: it compiles each distinct SettlementRules asset once and prepares authored planets up
 * front. Other planets are prepared the first time DataOf sees their key, and Invalidate drops the
 * snapshot so queries return empty results or authored fallbacks until a new one is published.
 * Inside a PlanetData, candidates are rolled per cell, resolved into kept settlements against the
 * 3x3 neighbourhood, and regrouped into 256 m buckets of flat and clearable areas, each layer
 * cached in concurrent dictionaries. Thread-static fields remember the last planet and bucket each
 * thread asked for, so repeated queries skip the dictionary lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    /// <summary>Recipe-generated procedural settlements: the shelters and landmarks sprinkled sparsely across a
    /// planet's surface. Unlike <see cref="Locations"/>, which places things explicitly, these appear as a
    /// deterministic function of the planet's seed and where you are on it: the same planet gives the same
    /// settlements every run. Nothing is stored; each cell is evaluated as queries arrive and then cached.
    ///
    /// For a planet and a 1024 m x 1024 m cell:
    /// <code>
    /// cell seed      = planet seed, cell x, cell z
    /// draw, in order = count, then per candidate: chunk, jitter, kind, prefab, heading, priority
    /// candidate kept = rule check (edges, authored exclusions) then terrain check (relief over the footprint)
    ///                  then spacing against the candidates of the nine surrounding cells, by priority then
    ///                  cell then index: a total order, so every neighbour agrees
    /// candidate      = identity, marker id, position, heading, ground height, reach, flat area, clearable bubbles
    /// </code>
    /// Generated identifiers start with <see cref="IdPrefix"/>, carry the planet key and the cell, and end with
    /// the index.</summary>
    public static partial class Settlements
    {
        /// <summary>The square the candidate space tiles. 1024 m is four 256 m chunks across.</summary>
        public const float CellSize = 1024f;

        /// <summary>Marker identifiers of the generated settlements are prefixed "gen:" and end with the cell and
        /// the index, "gen:<reality path minus 'planet/'>:<cx>:<cz>:<index>".</summary>
        public const string IdPrefix = "gen:";

        /// <summary>A generated landing zone's id is its host settlement's id followed by this suffix;
        /// <see cref="FindZone"/> resolves it through the host.</summary>
        public const string ZoneIdSuffix = "/zone";

        /// <summary>Clear air above the ground a settlement's power root sits at, so the snap never leaves it in
        /// the terrain.</summary>
        public const float GroundGap = 8f;

        /// <summary>Width of the horizontal buckets the flat areas and clearable bubbles are gathered into: 256 m,
        /// one chunk, so a lookup reads one bucket instead of scanning a whole planet's settlements.</summary>
        public const float BucketSize = 256f;

        /// <summary>How far beyond its bucket a clearable bubble is still gathered into it (the dents spill
        /// across the bucket edge).</summary>
        public const float ClearBucketMargin = 64f;

        /// <summary>Chunks along a cell's edge.</summary>
        private const int ChunksPerCell = 4;

        /// <summary>Half the edge of a planet's square surface.</summary>
        private const float PlanetHalfSize = 8192f;

        /// <summary>eight points round a settlement, the probe directions the terrain check reads.</summary>
        private static readonly Vector2[] Ring =
        {
            new Vector2( 1f,  0f),
            new Vector2( 0.70710677f,  0.70710677f),
            new Vector2( 0f,  1f),
            new Vector2(-0.70710677f,  0.70710677f),
            new Vector2(-1f,  0f),
            new Vector2(-0.70710677f, -0.70710677f),
            new Vector2( 0f, -1f),
            new Vector2( 0.70710677f, -0.70710677f)
        };

        // ---- prepared -------------------------------------------------------------------------------------------

        private static readonly Settlement[] NoSettlements = Array.Empty<Settlement>();
        /// <summary>
        /// Shared zero-length results, returned instead of allocating a new empty array for every
        /// miss.
        /// </summary>
        private static readonly Candidate[] NoCandidates = Array.Empty<Candidate>();
        private static readonly FlatArea[] NoFlats = Array.Empty<FlatArea>();
        private static readonly ClearArea[] NoClears = Array.Empty<ClearArea>();
        private static readonly LandingZone[] NoZones = Array.Empty<LandingZone>();
        private static readonly ScavCampSite[] NoCamps = Array.Empty<ScavCampSite>();

        /// <summary>name parts for generated landing zones when the rules give none (see
        /// SettlementRules.ZoneNameFirst and ZoneNameSecond).</summary>
        internal static readonly string[] DefaultNameFirst =
            { "Amber", "Broken", "Cold", "Dust", "Far", "Gray", "High", "Iron", "Lone", "Low",
              "Red", "Salt", "Still", "Stone", "Tall", "Wind" };
        /// <summary>
        /// Sixteen words in each default list, so NameZones has 16 x 16 = 256 pairs before it has
        /// to number a name.
        /// </summary>
        internal static readonly string[] DefaultNameSecond =
            { "Basin", "Bluff", "Crest", "Fields", "Flats", "Gap", "Hollow", "Mesa", "Pass", "Point",
              "Reach", "Ridge", "Rise", "Shelf", "Spur", "Vale" };

        // the turn angles the zone tries, own first; the first whose ground is level enough wins.
        private static readonly float[] ZoneTurns = { 0f, 90f, 270f, 180f };

        /// <summary>
        /// The published snapshot, volatile so a thread that reads it after Prepare's final
        /// assignment sees a fully built State. It is null before Prepare and after Invalidate, and
        /// queries treat null as no generated settlements.
        /// </summary>
        private static volatile State _state;

        /// <summary>
        /// One-entry per-thread memo of DataOf's last answer. It is trusted only when both the
        /// State and the key string are the same references, so a new snapshot or a different
        /// string instance falls through to the dictionary.
        /// </summary>
        [ThreadStatic] private static State _lastState;
        [ThreadStatic] private static string _lastKey;
        [ThreadStatic] private static PlanetData _lastData;

        /// <summary>
        /// Per-thread memo of the last flat-area bucket, keyed by PlanetData reference plus bucket
        /// key. A PlanetData from a new snapshot never matches the old reference.
        /// </summary>
        [ThreadStatic] private static PlanetData _flatData;
        [ThreadStatic] private static long _flatBucket;
        [ThreadStatic] private static FlatArea[] _flats;

        /// <summary>
        /// The same one-bucket memo, used for ClearAreasAt.
        /// </summary>
        [ThreadStatic] private static PlanetData _clearData;
        [ThreadStatic] private static long _clearBucket;
        [ThreadStatic] private static ClearArea[] _clears;

        /// <summary>
        /// Runs when Unity registers subsystems at play start and clears the snapshot, so a session
        /// without a domain reload rebuilds rather than reusing old data. Stale thread-static
        /// entries then miss because their State reference differs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _state = null;
        }

        /// <summary>
        /// After this, queries see no data until Prepare publishes again. Thread-static caches
        /// keyed on the old State or PlanetData stop matching.
        /// </summary>
        internal static void Invalidate()
        {
            _state = null;
        }

        /// <summary>
        /// DataOf and PoolPrefabs read the snapshot through here, so Locations.Ensure is invoked
        /// before every read of _state.
        /// </summary>
        private static State Current
        {
            get
            {
                Locations.Ensure();
                return _state;
            }
        }

        /// <summary>
        /// Returns null for a null key, a missing snapshot, or a planet Galaxy does not know, and
        /// callers read null as no generated settlements.
        /// </summary>
        private static PlanetData DataOf(PlanetRef planet)
        {
            string key = planet.Key;
            if (key == null)
                return null;
            State state = Current;
            if (state == null)
                return null;
            if (ReferenceEquals(_lastState, state) && ReferenceEquals(_lastKey, key))
                return _lastData;

            // Planets Prepare skipped are prepared here on first request. PrepareOne runs before
            // GetOrAdd, so two threads can both prepare one planet; GetOrAdd keeps whichever was
            // stored first and both return that instance.
            if (!state.Planets.TryGetValue(key, out PlanetData data))
            {
                GalaxyPlanet info = Galaxy.PlanetOf(key);
                if (info == null)
                    return null;
                data = state.Planets.GetOrAdd(key, PrepareOne(state, info));
            }
            // The thread-static memo is filled only after a successful lookup, so a failing key is
            // looked up again on every call.
            _lastState = state;
            _lastKey = key;
            _lastData = data;
            return data;
        }

        /// <summary>
        /// The State is fully assembled (rules, pool prefabs, authored planets) before the single
        /// assignment at the end, so readers never see a half-built snapshot.
        /// </summary>
        internal static void Prepare()
        {
            var state = new State();
            foreach (GalaxyPlanet planet in Galaxy.Planets)
            {
                SettlementRules rules = RulesOf(planet);
                // Planets that share a rules asset share one RulesData; planets without rules add
                // nothing here.
                if (rules == null || state.Rules.ContainsKey(rules))
                    continue;
                RulesData data = PrepareRules(rules);
                state.Rules[rules] = data;
                foreach (KindInfo kind in data.Kinds)
                {
                    foreach (PrefabInfo prefab in kind.Prefabs)
                    {
                        // The Contains check keeps PoolPrefabs free of duplicates when several
                        // kinds or assets use one prefab, and the list keeps first-seen order.
                        if (!state.PoolPrefabs.Contains(prefab.Prefab))
                            state.PoolPrefabs.Add(prefab.Prefab);
                    }
                }
            }
            // Only authored planets are prepared eagerly; every other planet waits for DataOf.
            foreach (GalaxyPlanet planet in Galaxy.Planets)
            {
                if (planet.IsAuthored)
                    state.Planets[planet.Key] = PrepareOne(state, planet);
            }
            _state = state;
        }

        public static SettlementRules RulesOf(PlanetRef planet)
        {
            return RulesOf(planet.Info);
        }

        /// <summary>
        /// Rules on the planet's own asset take precedence over the biome's. The result is null
        /// when the planet is null, or when it has no asset rules and no biome rules.
        /// </summary>
        private static SettlementRules RulesOf(GalaxyPlanet planet)
        {
            if (planet == null)
                return null;
            if (planet.Asset != null && planet.Asset.Settlements != null)
                return planet.Asset.Settlements;
            if (planet.Biome == null)
                return null;
            return planet.Biome.Settlements;
        }

        /// <summary>
        /// Compiles a rules asset into the flat numbers and weighted tables that Roll and Check
        /// read. Kinds and prefabs that cannot be placed are dropped with a warning.
        /// </summary>
        private static RulesData PrepareRules(SettlementRules rules)
        {
            var data = new RulesData { Rules = rules };
            data.Density = rules.Density;
            // MaxPerCell is clamped to 0..16 and MinSpacing to 0..CellSize. The warning below
            // reports the spacing clamp.
            data.MaxPerCell = Mathf.Clamp(rules.MaxPerCell, 0, 16);
            data.MinSpacing = Mathf.Clamp(rules.MinSpacing, 0f, CellSize);
            data.MaxRelief = rules.MaxRelief;
            data.KeepAway = rules.AuthoredKeepAway;
            data.EdgeKeepAway = rules.EdgeKeepAway;
            // The cap leaves Roll a jitter span of at least 256 - 2 x 115.2 = 25.6 m inside each
            // chunk.
            data.Margin = Mathf.Clamp(rules.ChunkEdgeMargin, 0f, 115.2f);
            if (rules.MinSpacing > CellSize)
            {
                Nebula.NebulaLog.Warn(string.Format("[settlements] {0}: min spacing {1:0} m is more than a cell ({2:0} m); {3:0} m it is",
                    rules.name, rules.MinSpacing, CellSize, CellSize));
            }

            var kinds = new List<KindInfo>();
            if (rules.Kinds != null)
            {
                foreach (SettlementRules.Kind kind in rules.Kinds)
                {
                    // A kind with zero or negative weight could never be picked, so it is skipped
                    // before any prefab work.
                    if (kind == null || kind.Weight <= 0f)
                        continue;

                    var prefabs = new List<PrefabInfo>();
                    if (kind.Pool != null && kind.Pool.Prefabs != null)
                    {
                        foreach (SettlementPool.Entry entry in kind.Pool.Prefabs)
                        {
                            if (entry == null || entry.Prefab == null || entry.Weight <= 0f)
                                continue;
                            LocationDefinition def = entry.Prefab.GetComponent<LocationDefinition>();
                            // A prefab is usable only with a LocationDefinition on its root whose
                            // footprint flattens, because Check and the flat areas are built from
                            // that footprint.
                            if (def == null || !def.Footprint.Flattens)
                            {
                                Nebula.NebulaLog.Warn("[settlements] " + kind.Pool.name + ": " + entry.Prefab.name
                                                      + " has no LocationDefinition with a footprint on its root: left out");
                                continue;
                            }

                            LocationFootprint footprint = def.Footprint;
                            // Reach is the farthest the settlement extends from its point. A
                            // circle of radius 20 with blend 10 and clear margin 4 gives 20 + 10 =
                            // 30. A rectangle with half-extents (30, 40) starts from its corner
                            // distance of 50.
                            float reach = (footprint.Shape == FootprintShape.Circle ? footprint.Radius : footprint.HalfExtents.magnitude)
                                          + Mathf.Max(footprint.Blend, footprint.ClearMargin);
                            if (def.KeepClear != null)
                            {
                                // Each keep-clear area can push the reach out. An area centred at
                                // (40, 0) with radius 10 raises it to 50.
                                foreach (LocationArea area in def.KeepClear)
                                    reach = Mathf.Max(reach, area.Center.magnitude + Mathf.Max(area.Radius, area.HalfExtents.magnitude));
                            }
                            // FlatRadius is the inner ring the terrain check samples. A rectangle
                            // uses its larger half-extent, so (30, 40) gives 40, not the corner
                            // distance.
                            float flatRadius = footprint.Shape == FootprintShape.Circle
                                ? footprint.Radius
                                : Mathf.Max(footprint.HalfExtents.x, footprint.HalfExtents.y);
                            ZoneSpec zone = ZoneOf(rules, kind, def, flatRadius);
                            // Growing reach to cover the zone makes spacing and bucket gathering
                            // account for the landing zone too.
                            reach = Mathf.Max(reach, zone.Reach);

                            // BlendRadius adds half the blend and is the outer sampling ring; a
                            // flat radius of 40 with blend 10 gives 45.
                            prefabs.Add(new PrefabInfo
                            {
                                Zone = zone,
                                Prefab = entry.Prefab,
                                Definition = def,
                                Footprint = footprint,
                                Weight = entry.Weight,
                                Reach = reach,
                                KeepClear = def.KeepClear != null ? def.KeepClear.ToArray() : Array.Empty<LocationArea>(),
                                FlatRadius = flatRadius,
                                BlendRadius = flatRadius + footprint.Blend * 0.5f
                            });
                        }
                    }

                    // A kind whose every prefab was dropped is removed, so no kept kind has an
                    // empty prefab table and Pick always has an entry to return.
                    if (prefabs.Count == 0)
                    {
                        Nebula.NebulaLog.Warn("[settlements] " + rules.name + ": kind '" + kind.Id + "' has no usable prefab: left out");
                        continue;
                    }

                    // Id becomes "" when null, and Name falls back to Id when no display name is
                    // set.
                    var info = new KindInfo
                    {
                        Id = kind.Id ?? "",
                        Name = string.IsNullOrEmpty(kind.DisplayName) ? kind.Id : kind.DisplayName,
                        Weight = kind.Weight,
                        MinSpacing = Mathf.Clamp(kind.MinSpacing, 0f, CellSize),
                        Prefabs = prefabs.ToArray()
                    };
                    // PrefabWeight is the total Pick scales its roll by. MaxReach is the largest
                    // reach over all kinds, and Reaching grows its search rectangle by it.
                    foreach (PrefabInfo prefab in info.Prefabs)
                    {
                        info.PrefabWeight += prefab.Weight;
                        data.MaxReach = Mathf.Max(data.MaxReach, prefab.Reach);
                    }
                    kinds.Add(info);
                    data.KindWeight += info.Weight;
                }
            }
            // Kinds keep the asset's order and Pick walks them in that order, so reordering kinds
            // changes which kind a given roll selects.
            data.Kinds = kinds.ToArray();
            return data;
        }

        /// <summary>The landing zone a prefab carries: the one its definition authors, or else one the rules
        /// place behind the settlement when the kind asks for it and the flat area is large enough.</summary>
        public static ZoneSpec ZoneOf(SettlementRules rules, SettlementRules.Kind kind, LocationDefinition def, float flatRadius)
        {
            // An authored zone wins when it is enabled and has a flattening footprint. Otherwise a
            // zone is generated only when the kind asks for one and the flat radius reaches
            // ZoneMinRadius.
            if (def != null && def.Zone.Enabled && def.Zone.Footprint.Flattens)
                return new ZoneSpec(def.Zone.Offset, def.Zone.Heading, def.Zone.Marker, def.Zone.Footprint);
            if (rules == null || kind == null || !kind.LandingZone || flatRadius < kind.ZoneMinRadius)
                return default(ZoneSpec);

            // The zone radius is at least 10 m, its blend at least 1 m, and its clear margin is
            // never negative.
            float radius = Mathf.Max(10f, rules.ZoneRadius);
            LocationFootprint footprint = LocationFootprint.Circle(radius, Mathf.Max(1f, rules.ZoneBlend),
                                                                   Mathf.Max(0f, rules.ZoneClearMargin), 0f);
            // The offset lies along +y, one zone radius past the flat edge plus the gap. A flat
            // radius of 40, gap 5 and radius 25 place it at (0, 70), with heading 180.
            return new ZoneSpec(new Vector2(0f, flatRadius + Mathf.Max(0f, kind.ZoneGap) + radius), 180f, true, footprint);
        }

        /// <summary>
        /// Returns a copy, so callers can change the list without touching the snapshot; the list
        /// is empty when nothing is prepared.
        /// </summary>
        public static List<GameObject> PoolPrefabs()
        {
            State state = Current;
            if (state == null)
                return new List<GameObject>();
            return new List<GameObject>(state.PoolPrefabs);
        }

        /// <summary>
        /// A leading "planet/" is stripped, and numbers are written with the invariant culture so
        /// ids match across locales. Key "planet/alpha", cell (-2, 3), index 1 gives
        /// "gen:alpha:-2:3:1".
        /// </summary>
        public static string IdOf(string planetKey, int cx, int cz, int index)
        {
            string name = planetKey != null && planetKey.StartsWith("planet/", StringComparison.Ordinal)
                ? planetKey.Substring("planet/".Length)
                : planetKey;
            return IdPrefix + name
                   + ":" + cx.ToString(CultureInfo.InvariantCulture)
                   + ":" + cz.ToString(CultureInfo.InvariantCulture)
                   + ":" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Inverse of IdOf. The id must split on ':' into exactly five parts, so a name containing
        /// ':' never parses, and a zone id fails on its index part until the suffix is removed.
        /// </summary>
        public static bool TryParseId(string id, out PlanetRef planet, out Vector2Int cell, out int index)
        {
            planet = PlanetRef.None;
            cell = default(Vector2Int);
            index = -1;
            if (string.IsNullOrEmpty(id) || !id.StartsWith(IdPrefix, StringComparison.Ordinal))
                return false;
            string[] parts = id.Split(':');
            if (parts.Length != 5)
                return false;
            planet = PlanetRef.Of("planet/" + parts[1]);
            if (!planet.IsValid)
                return false;
            // Cell coordinates may carry a sign; the index may not.
            if (!int.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int x)
                || !int.TryParse(parts[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int z)
                || !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out index))
                return false;
            cell = new Vector2Int(x, z);
            return true;
        }

        public static bool IsGeneratedId(string id)
        {
            return id != null && id.StartsWith(IdPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Floors rather than truncates, so x = -1 lands in cell -1 and x = 1023.9 in cell 0.
        /// </summary>
        public static Vector2Int CellOf(Vector2 xz)
        {
            return new Vector2Int(Mathf.FloorToInt(xz.x / CellSize), Mathf.FloorToInt(xz.y / CellSize));
        }

        public static bool HasRules(PlanetRef planet)
        {
            PlanetData data = DataOf(planet);
            return data != null && data.Active;
        }

        /// <summary>
        /// Returns the cached array for the cell itself, exposed read-only.
        /// </summary>
        public static IReadOnlyList<Settlement> InCell(PlanetRef planet, int cx, int cz)
        {
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return NoSettlements;
            return Kept(data, cx, cz);
        }

        /// <summary>
        /// Rebuilds the cell from the id and scans it. Comparing the full string as well as the
        /// index means only the exact text IdOf writes is found.
        /// </summary>
        public static Settlement Find(string id)
        {
            if (!TryParseId(id, out PlanetRef planet, out Vector2Int cell, out int index))
                return null;
            foreach (Settlement settlement in InCell(planet, cell.x, cell.y))
            {
                if (settlement.Index == index && settlement.Id == id)
                    return settlement;
            }
            return null;
        }

        public static List<Settlement> InRect(PlanetRef planet, Rect rect)
        {
            var found = new List<Settlement>();
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return found;
            Collect(data, rect, found);
            return found;
        }

        /// <summary>
        /// Searches the bounding square, then drops points outside the circle and sorts the rest
        /// nearest first.
        /// </summary>
        public static List<Settlement> Near(PlanetRef planet, Vector2 point, float radius)
        {
            List<Settlement> found = InRect(planet, new Rect(point.x - radius, point.y - radius, radius * 2f, radius * 2f));
            found.RemoveAll(s => (s.Point - point).sqrMagnitude > radius * radius);
            found.Sort((x, y) => (x.Point - point).sqrMagnitude.CompareTo((y.Point - point).sqrMagnitude));
            return found;
        }

        /// <summary>
        /// Floor division sends negative chunks to the right cell: chunks -1 and -4 fall in cell
        /// -1, chunk -5 in cell -2. Only the chunk's x and z are compared.
        /// </summary>
        public static List<Settlement> InChunk(PlanetRef planet, Vector3Int chunk)
        {
            var found = new List<Settlement>();
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return found;
            int cx = FloorDiv(chunk.x, ChunksPerCell);
            int cz = FloorDiv(chunk.z, ChunksPerCell);
            foreach (Settlement settlement in Kept(data, cx, cz))
            {
                if (settlement.Chunk.x == chunk.x && settlement.Chunk.z == chunk.z)
                    found.Add(settlement);
            }
            return found;
        }

        /// <summary>
        /// Returns every rolled candidate, rejected ones included. Rejection holds only the
        /// per-candidate checks; RejectionOf adds the spacing verdict.
        /// </summary>
        public static IReadOnlyList<Candidate> CandidatesIn(PlanetRef planet, int cx, int cz)
        {
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return NoCandidates;
            return Candidates(data, cx, cz);
        }

        public static float MaxReach(PlanetRef planet)
        {
            PlanetData data = DataOf(planet);
            return data == null ? 0f : data.MaxReach;
        }

        /// <summary>
        /// Visits every cell the rectangle touches, inclusive at both ends, and keeps points inside
        /// it with edges counting as inside. A settlement whose reach enters the rect but whose
        /// point lies outside is not collected.
        /// </summary>
        private static void Collect(PlanetData d, Rect rect, List<Settlement> into)
        {
            int minX = Mathf.FloorToInt(rect.xMin / CellSize);
            int maxX = Mathf.FloorToInt(rect.xMax / CellSize);
            int minZ = Mathf.FloorToInt(rect.yMin / CellSize);
            int maxZ = Mathf.FloorToInt(rect.yMax / CellSize);
            for (int cx = minX; cx <= maxX; cx++)
            {
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    foreach (Settlement settlement in Kept(d, cx, cz))
                    {
                        Vector2 p = settlement.Point;
                        if (p.x >= rect.xMin && p.x <= rect.xMax && p.y >= rect.yMin && p.y <= rect.yMax)
                            into.Add(settlement);
                    }
                }
            }
        }

        /// <summary>
        /// Division that rounds toward negative infinity for a positive divisor. FloorDiv(-5, 4) =
        /// -((5 + 3) / 4) = -2, where plain division gives -1.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            if (a < 0)
                return -((-a + b - 1) / b);
            return a / b;
        }

        /// <summary>
        /// Packs x into the high half and z into the low half. Casting z to uint stops a negative z
        /// from sign-extending over x's bits, so (0, -1) and (-1, -1) stay distinct.
        /// </summary>
        private static long KeyOf(int x, int z)
        {
            return (long)x << 32 | (uint)z;
        }

        /// <summary>
        /// Built on first use by scanning every cell of the planet, then kept on the PlanetData.
        /// Concurrent first callers may each build the array; the volatile field publishes
        /// whichever is assigned.
        /// </summary>
        public static IReadOnlyList<LandingZone> ZonesOn(PlanetRef planet)
        {
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return NoZones;
            LandingZone[] cached = data.Zones;
            if (cached != null)
                return cached;
            var zones = new List<LandingZone>();
            foreach (Settlement settlement in AllOn(data))
            {
                if (settlement.Zone != null)
                    zones.Add(settlement.Zone);
            }
            return data.Zones = zones.ToArray();
        }

        /// <summary>
        /// Cached in the same way as ZonesOn, from each settlement that carries a camp.
        /// </summary>
        public static IReadOnlyList<ScavCampSite> CampsOn(PlanetRef planet)
        {
            PlanetData data = DataOf(planet);
            if (data == null || !data.Active)
                return NoCamps;
            ScavCampSite[] cached = data.Camps;
            if (cached != null)
                return cached;
            var camps = new List<ScavCampSite>();
            foreach (Settlement settlement in AllOn(data))
            {
                if (settlement.Camp != null)
                    camps.Add(settlement.Camp);
            }
            return data.Camps = camps.ToArray();
        }

        public static bool IsZoneId(string zoneId)
        {
            return IsGeneratedId(zoneId) && zoneId.EndsWith(ZoneIdSuffix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Finds the host by stripping the suffix, then requires the host's zone to carry exactly
        /// this id; otherwise the result is null.
        /// </summary>
        public static LandingZone FindZone(string zoneId)
        {
            if (!IsZoneId(zoneId))
                return null;
            Settlement host = Find(zoneId.Substring(0, zoneId.Length - ZoneIdSuffix.Length));
            if (host == null || host.Zone == null || host.Zone.Id != zoneId)
                return null;
            return host.Zone;
        }

        /// <summary>
        /// Names are built once per PlanetData. The lock and the second null check ensure only one
        /// thread runs NameZones. An id without an entry falls back to the zone's location display
        /// name.
        /// </summary>
        public static string ZoneNameOf(LandingZone zone)
        {
            if (zone == null)
                return "";
            PlanetData data = DataOf(zone.Planet);
            if (data == null)
                return zone.Location.DisplayName;
            Dictionary<string, string> names = data.ZoneNames;
            if (names == null)
            {
                lock (data.ZoneNamesLock)
                {
                    if (data.ZoneNames == null)
                        data.ZoneNames = NameZones(data);
                    names = data.ZoneNames;
                }
            }
            return names.TryGetValue(zone.Id, out string name) ? name : zone.Location.DisplayName;
        }

        /// <summary>
        /// Trims entries and drops blanks and exact duplicates. The fallback is used only when
        /// nothing remains, so the list is non-empty whenever the fallback is.
        /// </summary>
        private static List<string> Words(List<string> list, string[] fallback)
        {
            var words = new List<string>();
            if (list != null)
            {
                foreach (string word in list)
                {
                    if (!string.IsNullOrWhiteSpace(word) && !words.Contains(word.Trim()))
                        words.Add(word.Trim());
                }
            }
            if (words.Count == 0)
                words.AddRange(fallback);
            return words;
        }

        /// <summary>Gives every generated landing zone on the planet a two-word name no authored zone, location
        /// or planet of the system already uses, numbering it when every pair is taken.</summary>
        private static Dictionary<string, string> NameZones(PlanetData d)
        {
            var names = new Dictionary<string, string>();
            List<string> first = Words(d.Rules != null ? d.Rules.ZoneNameFirst : null, DefaultNameFirst);
            List<string> second = Words(d.Rules != null ? d.Rules.ZoneNameSecond : null, DefaultNameSecond);
            // Case-insensitive, so a taken "Red Mesa" also blocks "red mesa".
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LandingZone authored in Locations.Zones)
                taken.Add(authored.DisplayName);
            foreach (PlacedLocation location in Locations.All)
                taken.Add(location.DisplayName);
            GalaxySystem system = d.Planet.System;
            if (system != null)
            {
                foreach (GalaxyPlanet planet in system.Planets)
                    taken.Add(planet.Name);
            }

            // Pair index at maps to first[at % first.Count] and second[at / first.Count]. With the
            // 16-word defaults, at = 37 gives first[5] and second[2].
            int combos = first.Count * second.Count;
            // Each zone's start comes from the planet seed and its id, so it keeps its name while
            // the word lists and the names taken before it in ZonesOn order stay the same.
            ulong seed = LootSeed.Hash(d.Seed, "zone-names");
            foreach (LandingZone zone in ZonesOn(d.Planet))
            {
                int start = (int)(Mix(LootSeed.Hash(seed, zone.Id)) % (ulong)combos);
                string name = null;
                // Probes each pair once from start onward, wrapping, and skips pairs whose two
                // words are equal. HashSet.Add both tests a name and reserves it.
                for (int i = 0; i < combos && name == null; i++)
                {
                    int at = (start + i) % combos;
                    string a = first[at % first.Count];
                    string b = second[at / first.Count];
                    if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string candidate = a + " " + b;
                    if (taken.Add(candidate))
                        name = candidate;
                }

                // When every pair is taken, the start pair gets a number counting up from 2 until
                // the result is unused, for example "Red Mesa 2".
                int number = 2;
                while (name == null)
                {
                    string candidate = first[start % first.Count] + " " + second[start / first.Count % second.Count]
                                       + " " + number.ToString(CultureInfo.InvariantCulture);
                    if (taken.Add(candidate))
                        name = candidate;
                    number++;
                }
                names[zone.Id] = name;
            }
            return names;
        }

        /// <summary>
        /// Alternating xor-shifts and odd multiplications spread every input bit across the output,
        /// so neighbouring inputs give unrelated values.
        /// </summary>
        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// Folds x, then z, into the planet seed with separate multipliers and a mix after each, so
        /// cells (1, 2) and (2, 1) get different seeds. The uint casts give negative coordinates
        /// distinct 32-bit patterns before widening.
        /// </summary>
        private static ulong CellSeed(ulong planetSeed, int cx, int cz)
        {
            return Mix(Mix(planetSeed ^ ((uint)cx * 11400714819323198485UL)) ^ ((uint)cz * 15111065706836454659UL));
        }

        /// <summary>
        /// A cell is usable when it overlaps the square of half-size PlanetHalfSize - EdgeKeepAway.
        /// With EdgeKeepAway 192 the half-size is 8000: cells 7 (7168..8192) and -8 (-8192..-7168)
        /// pass, while 8 and -9 do not.
        /// </summary>
        private static bool CellUsable(PlanetData d, int cx, int cz)
        {
            float half = PlanetHalfSize - d.EdgeKeepAway;
            if (half <= 0f)
                return false;
            return (cx + 1) * CellSize > -half && cx * CellSize < half
                && (cz + 1) * CellSize > -half && cz * CellSize < half;
        }

        /// <summary>
        /// GetOrAdd keeps the first array stored, so every caller shares one set of Candidate
        /// objects for the cell, even if a race rolled it twice.
        /// </summary>
        private static Candidate[] Candidates(PlanetData d, int cx, int cz)
        {
            long key = KeyOf(cx, cz);
            if (d.Candidates.TryGetValue(key, out Candidate[] found))
                return found;
            return d.Candidates.GetOrAdd(key, Roll(d, cx, cz));
        }

        /// <summary>
        /// The draw order is fixed: MaxPerCell count draws, then eight draws per candidate whatever
        /// it becomes. A candidate's position therefore depends only on the seed and the cell, not
        /// on kinds, weights or rejections.
        /// </summary>
        private static Candidate[] Roll(PlanetData d, int cx, int cz)
        {
            if (!d.Active || !CellUsable(d, cx, cz))
                return NoCandidates;

            var random = new LootRandom(CellSeed(d.Seed, cx, cz));
            // Each of the MaxPerCell trials succeeds with Density / MaxPerCell, capped at 1, so
            // the expected count is Density. Density 2 with MaxPerCell 4 runs four trials at 0.5.
            double chance = Math.Min(1d, (double)(d.Density / d.MaxPerCell));
            int count = 0;
            for (int i = 0; i < d.MaxPerCell; i++)
            {
                if (random.NextDouble() < chance)
                    count++;
            }
            if (count == 0)
                return NoCandidates;

            var candidates = new Candidate[count];
            // The jitter covers the chunk minus the margin on each side. Margin 20 gives a span of
            // 216; chunk 1 with jitter 0.5 puts the point 256 + 20 + 108 = 384 m into the cell.
            double span = 256d - 2d * d.Margin;
            for (int index = 0; index < count; index++)
            {
                int chunkX = random.Range(0, 3);
                int chunkZ = random.Range(0, 3);
                double jitterX = random.NextDouble();
                double jitterZ = random.NextDouble();
                double kindRoll = random.NextDouble();
                double prefabRoll = random.NextDouble();
                double headingRoll = random.NextDouble();
                ulong priority = random.NextULong();

                // The candidate stores only kind and prefab indices, so Resolve looks the tables
                // up again. A heading roll of 0.12345 becomes floor(444.42) / 10 = 44.4 degrees,
                // while dungeon prefabs stay at 0.
                int kindIndex = Pick(d.Kinds, d.KindWeight, kindRoll);
                KindInfo kind = d.Kinds[kindIndex];
                int prefabIndex = Pick(kind.Prefabs, kind.PrefabWeight, prefabRoll);
                PrefabInfo prefab = kind.Prefabs[prefabIndex];

                var candidate = new Candidate
                {
                    Cx = cx,
                    Cz = cz,
                    Index = index,
                    Point = new Vector2((float)(cx * 1024d + chunkX * 256d + d.Margin + jitterX * span),
                                        (float)(cz * 1024d + chunkZ * 256d + d.Margin + jitterZ * span)),
                    Heading = prefab.Definition != null && prefab.Definition.Kind == LocationKind.Dungeon
                        ? 0f
                        : (float)(Math.Floor(headingRoll * 3600d) / 10d),
                    Kind = kindIndex,
                    Prefab = prefabIndex,
                    Priority = priority,
                    Reach = prefab.Reach
                };
                // Check also writes Ground, Relief and ZoneTurn onto this object. Spacing is left
                // to Beaten, because it needs the neighbouring cells.
                candidate.Rejection = Check(d, candidate, prefab);
                candidates[index] = candidate;
            }
            return candidates;
        }

        /// <summary>
        /// Subtracts weights in order until the remainder goes negative. Weights 1 and 3 with r =
        /// 0.3 give left 1.2, then 0.2, then -2.8, so index 1. The final return covers float
        /// rounding that leaves left at or above zero.
        /// </summary>
        private static int Pick(KindInfo[] kinds, float total, double r)
        {
            double left = r * total;
            for (int i = 0; i < kinds.Length; i++)
            {
                left -= kinds[i].Weight;
                if (left < 0d)
                    return i;
            }
            return kinds.Length - 1;
        }

        /// <summary>
        /// The same weighted selection, over a kind's prefab weights.
        /// </summary>
        private static int Pick(PrefabInfo[] prefabs, float total, double r)
        {
            double left = r * total;
            for (int i = 0; i < prefabs.Length; i++)
            {
                left -= prefabs[i].Weight;
                if (left < 0d)
                    return i;
            }
            return prefabs.Length - 1;
        }

        /// <summary>
        /// The cheap tests run first. Edge and authored rejections return before any terrain
        /// sampling, so those candidates keep Ground and Relief at 0.
        /// </summary>
        private static SettlementRejection Check(PlanetData d, Candidate c, PrefabInfo p)
        {
            // The whole reach must stay inside the square. A half-size of 8000 and a reach of 50
            // allow |x| and |z| up to 7950.
            float limit = PlanetHalfSize - d.EdgeKeepAway - c.Reach;
            if (Mathf.Abs(c.Point.x) > limit || Mathf.Abs(c.Point.y) > limit)
                return SettlementRejection.Edge;

            foreach (Vector3 exclusion in d.Exclusions)
            {
                // The exclusion's z is the authored radius. The candidate is too close when the
                // centre distance is under that radius plus its own reach plus KeepAway.
                float keep = exclusion.z + c.Reach + d.KeepAway;
                float dx = c.Point.x - exclusion.x;
                float dz = c.Point.y - exclusion.y;
                if (dx * dx + dz * dz < keep * keep)
                    return SettlementRejection.Authored;
            }

            // Relief is the spread of 17 noise samples: the point, plus eight directions at the
            // flat radius and at the blend radius. Ground and Relief are stored before the
            // verdict, so a relief rejection still reports them.
            float ground = d.Shape.Noise(d.TerrainSeed, c.Point.x, c.Point.y);
            float lo = ground;
            float hi = ground;
            foreach (Vector2 dir in Ring)
            {
                float inner = d.Shape.Noise(d.TerrainSeed, c.Point.x + dir.x * p.FlatRadius, c.Point.y + dir.y * p.FlatRadius);
                float outer = d.Shape.Noise(d.TerrainSeed, c.Point.x + dir.x * p.BlendRadius, c.Point.y + dir.y * p.BlendRadius);
                lo = Mathf.Min(lo, Mathf.Min(inner, outer));
                hi = Mathf.Max(hi, Mathf.Max(inner, outer));
            }
            c.Ground = ground;
            c.Relief = hi - lo;
            if (c.Relief > d.MaxRelief)
                return SettlementRejection.Relief;

            // Only a passing candidate gets a zone turn. The value is -1 when no turn finds level
            // ground, and Turned then yields a disabled zone.
            c.ZoneTurn = p.Zone.Enabled ? ZoneTurnFor(d, c, in p.Zone, lo, hi) : -1f;
            return SettlementRejection.None;
        }

        /// <summary>
        /// Tries the turns in ZoneTurns order and samples each zone spot as the settlement was
        /// sampled. Min and max start from the settlement's lo and hi, so both footprints together
        /// must stay within MaxRelief.
        /// </summary>
        private static float ZoneTurnFor(PlanetData d, Candidate c, in ZoneSpec zone, float lo, float hi)
        {
            float flat = zone.Footprint.Radius;
            float blend = flat + zone.Footprint.Blend * 0.5f;
            foreach (float turn in ZoneTurns)
            {
                Vector2 at = ZonePoint(c.Point, c.Heading + turn, zone.Offset);
                float min = lo;
                float max = hi;
                float ground = d.Shape.Noise(d.TerrainSeed, at.x, at.y);
                min = Mathf.Min(min, ground);
                max = Mathf.Max(max, ground);
                foreach (Vector2 dir in Ring)
                {
                    float inner = d.Shape.Noise(d.TerrainSeed, at.x + dir.x * flat, at.y + dir.y * flat);
                    float outer = d.Shape.Noise(d.TerrainSeed, at.x + dir.x * blend, at.y + dir.y * blend);
                    min = Mathf.Min(min, Mathf.Min(inner, outer));
                    max = Mathf.Max(max, Mathf.Max(inner, outer));
                }
                if (max - min <= d.MaxRelief)
                    return turn;
            }
            return -1f;
        }

        /// <summary>
        /// Rotates the offset and adds it to the point. A 90 degree turn maps (0, 70) to (70, 0),
        /// as a positive Unity yaw takes +z to +x. An exact 0 skips the trigonometry and returns
        /// the offset unchanged.
        /// </summary>
        private static Vector2 ZonePoint(Vector2 point, float degrees, Vector2 offset)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float cos = degrees == 0f ? 1f : Mathf.Cos(radians);
            float sin = degrees == 0f ? 0f : Mathf.Sin(radians);
            return point + new Vector2(offset.x * cos + offset.y * sin, -offset.x * sin + offset.y * cos);
        }

        /// <summary>
        /// Rotates the offset about the settlement origin and adds the same angle to the heading. A
        /// turn of 0 returns the spec unchanged, and a negative turn gives a disabled zone.
        /// </summary>
        private static ZoneSpec Turned(in ZoneSpec zone, float turn)
        {
            if (!zone.Enabled || turn < 0f)
                return default(ZoneSpec);
            if (turn == 0f)
                return zone;
            return new ZoneSpec(ZonePoint(Vector2.zero, turn, zone.Offset), zone.Heading + turn, zone.Marker, zone.Footprint);
        }

        /// <summary>
        /// The required distance is the larger of the rules' minimum and both reaches plus 8 m,
        /// raised to the kind's minimum when both share a kind. It is capped at one cell, so a
        /// conflicting pair is always within one cell index, which is all Beaten searches.
        /// </summary>
        private static float Spacing(PlanetData d, Candidate a, Candidate b)
        {
            float spacing = Mathf.Max(d.MinSpacing, a.Reach + b.Reach + 8f);
            if (a.Kind == b.Kind)
                spacing = Mathf.Max(spacing, d.Kinds[a.Kind].MinSpacing);
            return Mathf.Min(spacing, CellSize);
        }

        /// <summary>
        /// Strict total order: higher priority first, then lower cx, lower cz and lower index. Cell
        /// plus index is unique, so exactly one of any pair outranks the other, and every cell
        /// reaches the same verdict.
        /// </summary>
        private static bool Outranks(Candidate other, Candidate candidate)
        {
            if (other.Priority != candidate.Priority)
                return other.Priority > candidate.Priority;
            if (other.Cx != candidate.Cx)
                return other.Cx < candidate.Cx;
            if (other.Cz != candidate.Cz)
                return other.Cz < candidate.Cz;
            return other.Index < candidate.Index;
        }

        /// <summary>
        /// Kept settlements are cached per cell like candidates; resolving one cell rolls up to
        /// nine cells.
        /// </summary>
        private static Settlement[] Kept(PlanetData d, int cx, int cz)
        {
            long key = KeyOf(cx, cz);
            if (d.Kept.TryGetValue(key, out Settlement[] found))
                return found;
            return d.Kept.GetOrAdd(key, Resolve(d, cx, cz));
        }

        /// <summary>
        /// Each settlement keeps its candidate's index, so ids stay stable when earlier candidates
        /// in the cell are dropped.
        /// </summary>
        private static Settlement[] Resolve(PlanetData d, int cx, int cz)
        {
            List<Settlement> kept = null;
            foreach (Candidate candidate in Candidates(d, cx, cz))
            {
                if (candidate.Rejection != SettlementRejection.None || Beaten(d, candidate))
                    continue;
                KindInfo kind = d.Kinds[candidate.Kind];
                PrefabInfo prefab = kind.Prefabs[candidate.Prefab];
                if (kept == null)
                    kept = new List<Settlement>();
                ZoneSpec zone = Turned(in prefab.Zone, candidate.ZoneTurn);
                kept.Add(new Settlement(IdOf(d.Key, cx, cz, candidate.Index), d.Planet, new Vector2Int(cx, cz), candidate.Index,
                                        kind.Id, kind.Name, prefab.Prefab, prefab.Definition, in prefab.Footprint, prefab.KeepClear,
                                        candidate.Point, candidate.Heading, candidate.Ground, candidate.Reach, in zone));
            }
            if (kept == null)
                return NoSettlements;
            return kept.ToArray();
        }

        /// <summary>
        /// A candidate loses when an unrejected candidate in the 3x3 neighbourhood is closer than
        /// their spacing and outranks it. The winner need not survive its own test, so each verdict
        /// depends only on rolled candidates and never on another cell's results.
        /// </summary>
        private static bool Beaten(PlanetData d, Candidate candidate)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    foreach (Candidate other in Candidates(d, candidate.Cx + dx, candidate.Cz + dz))
                    {
                        if (ReferenceEquals(candidate, other) || other.Rejection != SettlementRejection.None)
                            continue;
                        float spacing = Spacing(d, candidate, other);
                        if ((candidate.Point - other.Point).sqrMagnitude < spacing * spacing && Outranks(other, candidate))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the candidate's own rejection if set, Spacing when an outranking neighbour is
        /// too close, and otherwise None. It also returns None when the planet has no data.
        /// </summary>
        public static SettlementRejection RejectionOf(PlanetRef planet, Candidate candidate)
        {
            if (candidate.Rejection != SettlementRejection.None)
                return candidate.Rejection;
            PlanetData data = DataOf(planet);
            if (data == null || !Beaten(data, candidate))
                return SettlementRejection.None;
            return SettlementRejection.Spacing;
        }

        /// <summary>
        /// Floor division, so x = -1 lands in bucket -1 and x = 300 in bucket 1.
        /// </summary>
        private static long BucketOf(float x, float z, out int bx, out int bz)
        {
            bx = Mathf.FloorToInt(x / BucketSize);
            bz = Mathf.FloorToInt(z / BucketSize);
            return KeyOf(bx, bz);
        }

        private static Rect BucketRect(int bx, int bz)
        {
            return new Rect(bx * BucketSize, bz * BucketSize, BucketSize, BucketSize);
        }

        /// <summary>
        /// Collects points within MaxReach + 1 of the rectangle, which catches every settlement
        /// whose reach could enter it. The list is sorted by Order so consumers see one stable
        /// sequence.
        /// </summary>
        private static List<Settlement> Reaching(PlanetData d, Rect rect)
        {
            var found = new List<Settlement>();
            if (!d.Active)
                return found;
            float grow = d.MaxReach + 1f;
            Collect(d, new Rect(rect.xMin - grow, rect.yMin - grow, rect.width + grow * 2f, rect.height + grow * 2f), found);
            found.Sort(Order);
            return found;
        }

        /// <summary>
        /// Returns the flat areas of the bucket containing (x, z). A planet without data falls back
        /// to its authored areas. Each bucket is built once per PlanetData and shared.
        /// </summary>
        internal static FlatArea[] FlatAreasAt(PlanetRef planet, float x, float z)
        {
            PlanetData data = DataOf(planet);
            if (data == null)
                return Locations.AreasOf(planet);
            long bucket = BucketOf(x, z, out int bx, out int bz);
            if (ReferenceEquals(_flatData, data) && _flatBucket == bucket)
                return _flats;
            if (!data.FlatBuckets.TryGetValue(bucket, out FlatArea[] flats))
                flats = data.FlatBuckets.GetOrAdd(bucket, BuildFlats(data, bx, bz));
            _flatData = data;
            _flatBucket = bucket;
            _flats = flats;
            return flats;
        }

        /// <summary>
        /// Takes bucket indices directly, for example from BucketIndex. Without data, the authored
        /// areas are copied into a new array on every call.
        /// </summary>
        internal static ClearArea[] ClearAreasAt(PlanetRef planet, int bx, int bz)
        {
            PlanetData data = DataOf(planet);
            if (data == null)
            {
                IReadOnlyList<ClearArea> authored = ClearGround.AreasOf(planet);
                var copy = new ClearArea[authored.Count];
                for (int i = 0; i < copy.Length; i++)
                    copy[i] = authored[i];
                return copy;
            }
            long bucket = KeyOf(bx, bz);
            if (ReferenceEquals(_clearData, data) && _clearBucket == bucket)
                return _clears;
            if (!data.ClearBuckets.TryGetValue(bucket, out ClearArea[] clears))
                clears = data.ClearBuckets.GetOrAdd(bucket, BuildClears(data, bx, bz));
            _clearData = data;
            _clearBucket = bucket;
            _clears = clears;
            return clears;
        }

        internal static int BucketIndex(float v)
        {
            return Mathf.FloorToInt(v / BucketSize);
        }

        /// <summary>
        /// Collects authored bubbles first, then settlement bubbles in Order. Any bubble
        /// overlapping the bucket grown by 64 m on each side is kept, so a 256 m bucket is searched
        /// as a 384 m square.
        /// </summary>
        private static ClearArea[] BuildClears(PlanetData d, int bx, int bz)
        {
            Rect bucket = BucketRect(bx, bz);
            var reach = new Rect(bucket.xMin - ClearBucketMargin, bucket.yMin - ClearBucketMargin,
                                 bucket.width + 2f * ClearBucketMargin, bucket.height + 2f * ClearBucketMargin);
            List<ClearArea> clears = null;
            foreach (ClearArea area in d.AuthoredClears)
            {
                if (!area.Overlaps(reach))
                    continue;
                if (clears == null)
                    clears = new List<ClearArea>();
                clears.Add(area);
            }
            foreach (Settlement settlement in Reaching(d, reach))
            {
                foreach (ClearArea area in settlement.Clears)
                {
                    if (!area.Overlaps(reach))
                        continue;
                    if (clears == null)
                        clears = new List<ClearArea>();
                    clears.Add(area);
                }
            }
            if (clears == null)
                return NoClears;
            return clears.ToArray();
        }

        /// <summary>
        /// Computes a reference height without buckets: the raw noise with every flat area applied
        /// in AllFlats order, authored first. Falls back to SystemLayout.Height when there is no
        /// data.
        /// </summary>
        public static float HeightBruteForce(PlanetRef planet, float x, float z)
        {
            PlanetData data = DataOf(planet);
            if (data == null)
                return SystemLayout.Height(planet.Key, x, z);
            FlatArea[] flats = AllFlats(data);
            float height = data.Shape.Noise(data.TerrainSeed, x, z);
            for (int i = 0; i < flats.Length; i++)
                height = flats[i].Apply(height, x, z);
            return height;
        }

        /// <summary>
        /// Scans every authored and generated bubble of the planet and returns false on the first
        /// overlap; it returns true when there is no data.
        /// </summary>
        public static bool IsClearBruteForce(PlanetRef planet, Vector2 xz, float radius)
        {
            PlanetData data = DataOf(planet);
            if (data == null)
                return true;
            foreach (ClearArea area in data.AuthoredClears)
            {
                if (area.Overlaps(xz, radius))
                    return false;
            }
            foreach (Settlement settlement in AllOn(data))
            {
                foreach (ClearArea area in settlement.Clears)
                {
                    if (area.Overlaps(xz, radius))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the same areas HeightBruteForce applies.
        /// </summary>
        public static int FlatAreaCount(PlanetRef planet)
        {
            PlanetData data = DataOf(planet);
            if (data == null)
                return Locations.AreasOf(planet).Length;
            return AllFlats(data).Length;
        }

        /// <summary>
        /// Collects the whole square from -8192 to 8192, which floors to cells -8..8 on each axis:
        /// 289 cells. Cells indexed 8 always fail CellUsable.
        /// </summary>
        private static List<Settlement> AllOn(PlanetData d)
        {
            var found = new List<Settlement>();
            if (!d.Active)
                return found;
            Collect(d, new Rect(-PlanetHalfSize, -PlanetHalfSize, PlanetHalfSize * 2f, PlanetHalfSize * 2f), found);
            found.Sort(Order);
            return found;
        }

        /// <summary>
        /// Authored flats come first, then each settlement's flats in Order; the array is cached
        /// once per PlanetData.
        /// </summary>
        private static FlatArea[] AllFlats(PlanetData d)
        {
            FlatArea[] cached = d.AllFlats;
            if (cached != null)
                return cached;
            var flats = new List<FlatArea>(d.AuthoredFlats);
            foreach (Settlement settlement in AllOn(d))
                flats.AddRange(settlement.Flats);
            return d.AllFlats = flats.ToArray();
        }

        /// <summary>one candidate the cell rolled, kept or not: where it is, what it is, and why it was rejected if
        /// it was.</summary>
        public sealed class Candidate
        {
            /// <summary>
            /// Cx, Cz and Index are unique together and close the Outranks order.
            /// </summary>
            public int Cx, Cz, Index;
            public Vector2 Point;          // horizontal, world xz
            public float Heading;          // degrees about the world up axis, what the prefab is rotated by
            public int Kind, Prefab;       // indices into the recipe's kinds and that kind's prefabs
            public ulong Priority;         // drawn with the rest of the candidate: the spacing tie-break
            public float Reach;            // how far out from the point anything of the settlement can be
            public float Ground;           // the terrain height at the point
            public float Relief;           // max minus min of the terrain over its footprint: compared with the rules' max relief
            public SettlementRejection Rejection;   // spacing is not decided here, it needs the other cells' candidates
            public float ZoneTurn = -1f;   // degrees the landing zone is turned by, -1 when it has none
        }

        /// <summary>a settlement's landing zone: where it sits relative to the settlement, its heading, whether it
        /// carries a marker, and its footprint.</summary>
        public readonly partial struct ZoneSpec
        {
            /// <summary>
            /// default(ZoneSpec) leaves Enabled false, which is how ZoneOf and Turned express no
            /// zone; the constructor always sets it to true.
            /// </summary>
            public readonly bool Enabled;
            /// <summary>
            /// Offset from the settlement point before any turn; ZonePoint rotates it.
            /// </summary>
            public readonly Vector2 Offset;
            public readonly float Heading;
            public readonly bool Marker;
            public readonly LocationFootprint Footprint;

            public ZoneSpec(Vector2 offset, float heading, bool marker, in LocationFootprint footprint)
            {
                Enabled = true;
                Offset = offset;
                Heading = heading;
                Marker = marker;
                Footprint = footprint;
            }
        }

        /// <summary>
        /// One pool entry compiled by PrepareRules.
        /// </summary>
        private sealed class PrefabInfo
        {
            public ZoneSpec Zone;                  // whether and how this prefab carries a landing zone
            public GameObject Prefab;
            public LocationDefinition Definition;
            public LocationFootprint Footprint;    // the root's footprint (a settlement flattens what it stands on)
            public LocationArea[] KeepClear;
            public float Weight;
            public float Reach;                    // radius + max(blend, clear margin), grown to cover the keep-clear areas and the zone
            public float FlatRadius;               // the footprint's radius (largest half-extent for a rectangle)
            public float BlendRadius;              // radius + blend/2: the outer ring the terrain check samples
        }

        /// <summary>
        /// A compiled kind. Prefabs is never empty, and PrefabWeight is the sum of their weights.
        /// </summary>
        private sealed class KindInfo
        {
            public string Id, Name;
            public float Weight;
            /// <summary>
            /// Clamped to 0..CellSize, and applied only between two candidates of this kind.
            /// </summary>
            public float MinSpacing;
            public PrefabInfo[] Prefabs;
            public float PrefabWeight;
        }

        /// <summary>
        /// A compiled rules asset, shared by every planet that uses it. KindWeight sums the kinds'
        /// weights.
        /// </summary>
        private sealed class RulesData
        {
            public SettlementRules Rules;
            public float Density;
            public float MinSpacing;
            public float MaxRelief;
            public float KeepAway;
            public float EdgeKeepAway;
            public float Margin;
            public float MaxReach;
            public float KindWeight;
            public int MaxPerCell;
            public KindInfo[] Kinds = Array.Empty<KindInfo>();
        }

        /// <summary>
        /// Everything one planet's queries read, together with the caches filled as they run.
        /// </summary>
        private sealed class PlanetData
        {
            public PlanetRef Planet;
            public string Key;
            public string KeySuffix;
            public SettlementRules Rules;
            /// <summary>
            /// Seed drives CellSeed and the zone names; TerrainSeed and Shape drive the noise the
            /// terrain checks sample.
            /// </summary>
            public ulong Seed;
            public int TerrainSeed;
            public TerrainShape Shape;
            public float Density;
            public float MinSpacing;
            public float MaxRelief;
            public float KeepAway;
            public float EdgeKeepAway;
            public float Margin;
            public float MaxReach;
            public float KindWeight;
            public int MaxPerCell;
            /// <summary>
            /// Whole-planet caches, built on first use and published through volatile fields.
            /// </summary>
            public volatile FlatArea[] AllFlats;
            public volatile LandingZone[] Zones;
            public volatile ScavCampSite[] Camps;
            /// <summary>
            /// Filled under ZoneNamesLock by ZoneNameOf.
            /// </summary>
            public Dictionary<string, string> ZoneNames;

            public bool Active
            {
                // Roll returns when Active is false, before it divides Density by MaxPerCell, so
                // that division never sees a zero.
                get { return Kinds.Length != 0 && Density > 0f && MaxPerCell > 0; }
            }

            public KindInfo[] Kinds = Array.Empty<KindInfo>();
            public Vector3[] Exclusions = Array.Empty<Vector3>();   // x, z of an authored location and its radius in z
            public FlatArea[] AuthoredFlats = NoFlats;
            public ClearArea[] AuthoredClears = NoClears;
            /// <summary>
            /// Keyed by KeyOf: candidates and kept settlements per cell, and flat and clear areas
            /// per bucket.
            /// </summary>
            public readonly ConcurrentDictionary<long, Candidate[]> Candidates = new ConcurrentDictionary<long, Candidate[]>();
            public readonly ConcurrentDictionary<long, Settlement[]> Kept = new ConcurrentDictionary<long, Settlement[]>();
            public readonly ConcurrentDictionary<long, FlatArea[]> FlatBuckets = new ConcurrentDictionary<long, FlatArea[]>();
            public readonly ConcurrentDictionary<long, ClearArea[]> ClearBuckets = new ConcurrentDictionary<long, ClearArea[]>();
            public readonly object ZoneNamesLock = new object();
        }

        /// <summary>
        /// One published snapshot: compiled rules per asset, prepared planets by key, and the
        /// distinct pool prefabs.
        /// </summary>
        private sealed class State
        {
            public readonly Dictionary<SettlementRules, RulesData> Rules = new Dictionary<SettlementRules, RulesData>();
            public readonly ConcurrentDictionary<string, PlanetData> Planets = new ConcurrentDictionary<string, PlanetData>(StringComparer.Ordinal);
            public readonly List<GameObject> PoolPrefabs = new List<GameObject>();
        }
    }
}
