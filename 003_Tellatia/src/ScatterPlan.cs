using System;
using System.Collections.Generic;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>A single point-scatter instance: what used to live on a GameObject per
    /// instance.</summary>
    public struct ScatterItem
    {
        public int Layer;
        public int Variant;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Scale;
        public float Radius;
        public bool Collider;

        public Matrix4x4 Matrix => Matrix4x4.TRS(Position, Rotation, Vector3.one * Scale);
        public override string ToString() => $"L{Layer}v{Variant} ({Position.x:0.00}, {Position.y:0.00}, {Position.z:0.00}) x{Scale:0.00}";
    }

    /// <summary>
    /// <para>What every point-scatter layer decides, with no GameObjects involved.</para>
    ///
    /// <para>Shared by <see cref="ScatterDrawer"/>'s build and by preview tools, so a preview
    /// never runs its own copy of the algorithm.</para>
    /// </summary>
    public static class ScatterPlan
    {
        /// <summary>
        /// This constant is not read anywhere in ScatterPlan.
        /// </summary>
        const float EdgeKeep = .5f;

        /// <summary>
        /// The scatter of one chunk under <paramref name="scopeKey"/>'s planet, placed with its
        /// biome's table; empty where the planet has none.
        /// </summary>
        public static List<ScatterItem> Place(string scopeKey, Vector3Int coord, bool drawn)
        {
            var items = new List<ScatterItem>();
            var biome = SystemLayout.Biome(SystemLayout.PlanetOf(scopeKey));
            if (biome != null && biome.Scatter != null)
                Place(new ChunkSurface(scopeKey, coord, 256f), biome.Scatter, drawn, items);
            return items;
        }

        /// <summary>
        /// Loads what scatter <b>placement</b> samples: each layer's chosen prefabs, and every
        /// authored planet's clear-ground areas. The drawer calls this before its placement
        /// job reads them.
        /// </summary>
        public static void Warm(ScatterTable table)
        {
            if (table == null || table.Layers == null) return;
            foreach (var layer in table.Layers)
            {
                if (layer == null || layer.Prefabs == null) continue;
                foreach (var prefab in layer.Prefabs) ScatterPrefab.Get(prefab);
            }
            foreach (var planet in Galaxy.Planets)
                if (planet.IsAuthored) ClearGround.AreasOf(planet.Ref);
        }

        /// <summary>
        /// Places every layer of <paramref name="table"/> over <paramref name="surface"/>; safe off
        /// the main thread. Shared by builds and preview tools.
        /// </summary>
        public static void Place(ChunkSurface surface, ScatterTable table, bool drawn, List<ScatterItem> into)
        {
            into.Clear();
            if (surface == null || table == null || table.Layers == null) return;

            var planet = SystemLayout.PlanetOf(surface.ScopeKey);
            // All randomness derives from the planet's terrain seed, so the same scope always
            // yields the same scatter.
            var scopeSeed = (uint)SystemLayout.TerrainSeed(surface.ScopeKey);
            var bounds = surface.Bounds;
            var blockers = new List<Vector3>();

            // Two passes: collider layers first, so their blockers are in place when the other
            // layers are placed. Without drawn, only the colliders are placed.
            for (int pass = 0; pass < 2; pass++)
            {
                bool colliders = pass == 0;
                // With drawn false, only the collider pass runs, which still produces the
                // blockers.
                if (!colliders && !drawn) break;

                for (int li = 0; li < table.Layers.Length; li++)
                {
                    var layer = table.Layers[li];
                    if (layer == null || layer.Collider != colliders
                        || layer.Prefabs == null || layer.Prefabs.Length == 0 || layer.Density <= 0f) continue;

                    // Layers are placed in index order within a pass. A later layer's spacing sees
                    // blockers from earlier collider layers, so reordering layers changes the
                    // result.
                    PlaceLayer(surface, planet, scopeSeed, li, layer, bounds, blockers, into);
                }
            }
        }

        static void PlaceLayer(ChunkSurface surface, PlanetRef planet, uint planetSeed, int li,
            ScatterLayer layer, Rect bounds, List<Vector3> blockers, List<ScatterItem> into)
        {
            // The seed depends on the layer index, so inserting a layer ahead of another reseeds
            // every layer after it.
            var placeSeed  = ScatterRandom.Hash(planetSeed, (uint)li, 0x5CA77E12u);
            // Clusters are keyed by ClusterSeed rather than index. Layers that share a ClusterSeed
            // share cluster noise.
            var clusterSeed = ScatterRandom.Hash(planetSeed, (uint)layer.ClusterSeed, 0xC1057E25u);
            var clumpSeed  = ScatterRandom.Hash(placeSeed, 0xC1, 0xF);

            var cell = layer.CellSize;
            // The cell range covers every cell overlapping the bounds. Surface.Contains later
            // rejects points outside the surface.
            int cx0 = Mathf.FloorToInt(bounds.xMin / cell), cx1 = Mathf.FloorToInt(bounds.xMax / cell);
            int cz0 = Mathf.FloorToInt(bounds.yMin / cell), cz1 = Mathf.FloorToInt(bounds.yMax / cell);

            // SlopeRange is in degrees from up: its far end gives the lower cosine bound
            var minCos = Mathf.Cos(Mathf.Clamp(layer.SlopeRange.y, 0f, 90f) * Mathf.Deg2Rad);
            // SlopeRange.x is the smaller angle, so it gives the larger cosine. For example, a
            // range of (0, 30) gives cosines from 1 down to about 0.866.
            var maxCos = Mathf.Cos(Mathf.Clamp(layer.SlopeRange.x, 0f, 90f) * Mathf.Deg2Rad);

            for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                // Each cell gets its own stream, so a cell's candidate is independent of the order
                // cells are visited.
                var rnd = new ScatterRandom(ScatterRandom.Hash(placeSeed, (uint)cx, (uint)cz));

                float x = (cx + rnd.Next()) * cell;
                float z = (cz + rnd.Next()) * cell;

                // draw order is load-bearing: every draw happens before any rejection, so a
                // cell's values never depend on what it rejects
                float jitterRot = rnd.Next();
                float jitterScale = rnd.Next();
                float jitterTilt = rnd.Next();
                float jitterYaw = rnd.Next();
                float jitterPitch = rnd.Next();
                float jitterRoll = rnd.Next();

                if (!surface.Contains(x, z)) continue;

                float density = 1f;
                if (layer.ClusterScale > 0f)
                    density *= Ramp(layer.ClusterRange, Noise(clusterSeed, layer.ClusterScale, x, z));
                if (layer.ClumpScale > 0f)
                    density *= Ramp(layer.ClumpRange, Noise(clumpSeed, layer.ClumpScale, x, z));
                // Using jitterRot as the acceptance test makes density act as the chance of
                // keeping the candidate.
                if (jitterRot >= density) continue;

                var normal = surface.NormalAt(x, z);
                // The small tolerance keeps perfectly flat ground when SlopeRange.x is 0, where
                // cos gives exactly 1.
                if (normal.y < minCos || normal.y > maxCos + .0001f) continue;

                // The Min guards against jitterScale × length landing on the length itself.
                int variant = Mathf.Min(layer.Prefabs.Length - 1, (int)(jitterScale * layer.Prefabs.Length));
                var built = ScatterPrefab.Get(layer.Prefabs[variant]);
                if (built == null) continue;

                float itemScale = Mathf.Lerp(layer.Scale.x, layer.Scale.y, jitterTilt);

                // Footprint = the prefab's own radius times the item scale, unless the layer
                // overrides it.
                float radius = (layer.Footprint > 0 ? layer.Footprint : built.Footprint) * itemScale;

                var xz = new Vector2(x, z);
                if (!ClearGround.IsClear(planet, xz, radius)) continue;

                // A collider must keep at least half its footprint inside the chunk bounds. That
                // keeps a blocker from straddling neighbouring chunks, whose placement does not
                // see it.
                if (layer.Collider     && !Inside(bounds, xz, radius * .5f)) continue;
                // Only colliders are ever added as blockers, so non-collider layers never block
                // each other.
                if (Blocked(blockers, xz, radius, layer.Spacing)) continue;

                // a layer with NearColliders keeps only instances within that gap of a collider
                if (layer.NearColliders > 0f && !Near(blockers, xz, radius, layer.NearColliders)) continue;

                // Align to the ground, not to world up, as far as AlignToSlope says.
                var up = Vector3.Slerp(Vector3.up, normal, layer.AlignToSlope);
                var rotation = Quaternion.FromToRotation(Vector3.up, up)
                               * Quaternion.Euler(
                                   layer.Tilt * (jitterPitch * 2f - 1f),
                                   layer.RandomYaw ? jitterYaw * 360f : 0f,
                                   layer.Tilt * (jitterRoll * 2f - 1f));

                // seated on the lowest ground within 0.6 of the footprint, sunk by the layer's Sink
                float itemY = surface.LowestAround(x, z, radius * 0.6f) - layer.Sink * itemScale;

                into.Add(new ScatterItem
                {
                    Layer = li,
                    Variant = variant,
                    Position = new Vector3(x, itemY, z),
                    Rotation = rotation,
                    Scale = itemScale,
                    Radius = radius,
                    Collider = layer.Collider,
                });

                // A blocker is packed as (x, z, radius) into a Vector3's x, y and z.
                if (layer.Collider) blockers.Add(new Vector3(x, z, radius));
            }
        }

        // -------- shared layout primitives --------

        public static float Noise(uint seed, float scale, float x, float z)
        {
            // The seed's low and high 10-bit fields pick a distinct offset into Perlin space per
            // seed.
            float a = (seed & 0x3FF) * .37f, b = ((seed >> 10) & 0x3FF) * .53f;
            // unity's perlin sits near .5 with a narrow spread — widen it both ways, so
            // thresholds have real contrast to band
            float p = Mathf.PerlinNoise(a + x / scale, b + z / scale) * .7f +
                      Mathf.PerlinNoise(a * 1.9f + x / (scale * .31f), b * 1.7f + z / (scale * .31f)) * .3f;
            // Recentres the octave mix around 0.5 and scales it by 2.6, clamped. For example, p =
            // 0.6 gives 0.851.
            return Mathf.Clamp01(.5f + (p - .465f) * 2.6f);
        }

        static float Ramp(Vector2 range, float n)
        {
            // An empty range becomes a hard step, which avoids dividing by zero.
            if (Mathf.Approximately(range.x, range.y)) return n >= range.x ? 1f : 0f;
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n - range.x) / (range.y - range.x)));
        }

        static bool Inside(Rect bounds, Vector2 xz, float margin)
            => xz.x - margin >= bounds.xMin && xz.x + margin <= bounds.xMax
            && xz.y - margin >= bounds.yMin && xz.y + margin <= bounds.yMax;

        /// <summary>
        /// Whether a committed blocker stands within <paramref name="distance"/> of the candidate,
        /// measured between the two footprints.
        /// </summary>
        static bool Near(List<Vector3> blockers, Vector2 xz, float radius, float distance)
        {
            for (int i = 0; i < blockers.Count; i++)
            {
                var b = blockers[i];
                float reach = radius + b.z + distance;
                float dx = xz.x - b.x, dz = xz.y - b.y;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        /// <summary>Any committed blocker closer than <paramref name="spacing"/> between footprints.</summary>
        static bool Blocked(List<Vector3> blockers, Vector2 xz, float radius, float spacing)
        {
            for (int i = 0; i < blockers.Count; i++)
            {
                var b = blockers[i];
                float reach = radius + b.z + spacing;
                // A negative spacing can cancel the radii. Such a pair never blocks.
                if (reach <= 0f) continue;
                float dx = xz.x - b.x, dz = xz.y - b.y;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }
    }

    /// <summary>A small deterministic RNG — one per cell, so *what* a cell decides never
    /// depends on *how* another cell or layer set its dials.</summary>
    public struct ScatterRandom
    {
        uint _state;

        public ScatterRandom(uint seed)
        {
            _state = seed;
            // Construction advances the state once, so the first Next() is the generator's second
            // output.
            NextUInt();   // discard the first output: pcg's is a weak function of the seed
        }

        /// <summary>A PCG step with a 32-bit state and output.</summary>
        public uint NextUInt()
        {
            uint state = _state;
            _state = state * 747796405u + 2891336453u;
            uint word = ((state >> (((int)(state >> 28)) + 4)) ^ state) * 277803737u;
            return (word >> 22) ^ word;
        }

        /// <summary>
        /// Keeps the top 24 bits, which fills a float's mantissa exactly. The result lies in [0, 1)
        /// and is never 1.
        /// </summary>
        public float Next() => (NextUInt() >> 8) * (1f / 0x1000000);

        /// <summary>Decorrelates (planet, layer, cell) without hashing a string on the main thread.</summary>
        public static uint Hash(uint a, uint b, uint c)
        {
            uint h = Mix(Mix(Mix(a ^ 0x9E3779B9u) ^ b * 0x85EBCA6Bu) ^ c * 0xC2B2AE35u);
            return h;
        }

        static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x85EBCA6Bu;
            h ^= h >> 13; h *= 0xC2B2AE35u;
            h ^= h >> 16;
            return h;
        }
    }
}
