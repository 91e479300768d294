/*
 * Builds a height grid of (Segments + 1)² points, sampled once from the terrain field and centred
 * on the chunk. The grid is stored in rows by z, then by x. HeightAt and NormalAt find a point's
 * cell and split it along the diagonal from (ix+1, iz) to (ix, iz+1). They read the plane of the
 * triangle the point lies in. Outside the chunk, both query the field directly. LowestAround is
 * built on HeightAt.
 */
using UnityEngine;

namespace Tellatia
{
    // One chunk's ground as data: a square grid of heights sampled from the terrain field, with
    // interpolated heights and normals read back from the triangles the mesh draws.
    public sealed class ChunkSurface
    {
        public readonly string ScopeKey;
        public readonly Vector3Int Coord;
        public readonly float CellSize;
        public readonly int Segments;
        public readonly Vector2 Center;
        public readonly float[] Heights;
        readonly float _step;
        readonly int _terrainSeed;
        readonly TerrainShape _shape;
        readonly PlanetRef _planet;

        // The vertex grid a chunk carries for its metres: about one segment per four metres,
        // clamped between 8 and 64.
        public static int SegmentsFor(float cellSize)
        {
            // Examples: a 256 m cell gives 64 segments, a 16 m cell gives 4 and is raised to 8,
            // and a 1000 m cell gives 250 and is capped at 64.
            return Mathf.Clamp(Mathf.RoundToInt(cellSize / 4f), 8, 64);
        }

        public ChunkSurface(string scopeKey, Vector3Int coord, float cellSize = 256f) : this(scopeKey, coord, SystemLayout.ShapeOf(SystemLayout.PlanetOf(scopeKey)), cellSize) { }
        public ChunkSurface(string scopeKey, Vector3Int coord, TerrainShape shape, float cellSize = 256f)
        {
            ScopeKey = scopeKey;
            Coord = coord;
            CellSize = cellSize;
            Segments = SegmentsFor(cellSize);
            // The chunk's centre as (x, z). Coord.y is not used. For example, coord (2, _, −1) at
            // 256 m gives (640, −128).
            Center = new Vector2((coord.x + 0.5f) * cellSize, (coord.z + 0.5f) * cellSize);
            _step = cellSize / Segments;
            _terrainSeed = SystemLayout.TerrainSeed(scopeKey);
            _planet = SystemLayout.PlanetOf(scopeKey);
            _shape = shape;
            // There are Segments + 1 vertices per side. At 64 segments the grid holds 65 × 65 =
            // 4225 heights.
            int n = Segments + 1;
            Heights = new float[n * n];
            for (int iz = 0; iz < n; iz++)
                for (int ix = 0; ix < n; ix++)
                    Heights[iz * n + ix] = SystemLayout.Height(_terrainSeed, in _shape, _planet, Center.x + LocalOf(ix), Center.y + LocalOf(iz));
        }

        /// <summary>
        /// Offset of vertex i from the centre: i = 0 gives −CellSize/2, and i = Segments gives
        /// +CellSize/2.
        /// </summary>
        public float LocalOf(int i) => -CellSize * 0.5f + CellSize * i / Segments;
        public Rect Bounds => new Rect(Center.x - CellSize * 0.5f, Center.y - CellSize * 0.5f, CellSize, CellSize);

        public bool Contains(float x, float z)
        {
            float lx = x - Center.x + CellSize * 0.5f, lz = z - Center.y + CellSize * 0.5f;
            // The square is half-open, so a point on the far edge belongs to the neighbouring
            // chunk.
            return lx >= 0f && lz >= 0f && lx < CellSize && lz < CellSize;
        }

        public float HeightAt(float x, float z)
        {
            // Outside the grid, the field's exact height is used rather than an interpolated one.
            if (!Locate(x, z, out int ix, out int iz, out float fx, out float fz)) return SystemLayout.Height(_terrainSeed, in _shape, _planet, x, z);
            int n = Segments + 1;
            float h00 = Heights[iz * n + ix], h10 = Heights[iz * n + ix + 1], h01 = Heights[(iz + 1) * n + ix], h11 = Heights[(iz + 1) * n + ix + 1];
            // Worked example at fx = fz = 0.25: h00 + 0.25 × (h10 − h00) + 0.25 × (h01 − h00).
            // Past the diagonal, the plane is anchored at h11 instead.
            return fx + fz <= 1f ? h00 + (h10 - h00) * fx + (h01 - h00) * fz : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
        }

        // The normal of the triangle the point lies in — the plane the mesh itself draws there.
        // Away from the chunk, where there are no heights to measure, gradients of the field stand in.
        public Vector3 NormalAt(float x, float z)
        {
            if (!Locate(x, z, out int ix, out int iz, out float fx, out float fz))
            {
                float sdx = SystemLayout.Height(_terrainSeed, in _shape, _planet, x + 1f, z) - SystemLayout.Height(_terrainSeed, in _shape, _planet, x - 1f, z);
                float sdz = SystemLayout.Height(_terrainSeed, in _shape, _planet, x, z + 1f) - SystemLayout.Height(_terrainSeed, in _shape, _planet, x, z - 1f);
                // Central differences over 2 m. The 0.5 factor divides each difference by that
                // span.
                return new Vector3(-sdx * 0.5f, 1f, -sdz * 0.5f).normalized;
            }

            int n = Segments + 1;
            float h00 = Heights[iz * n + ix], h10 = Heights[iz * n + ix + 1], h01 = Heights[(iz + 1) * n + ix], h11 = Heights[(iz + 1) * n + ix + 1];
            float dhx, dhz;
            if (fx + fz <= 1f)
            {
                dhx = h10 - h00;
                dhz = h01 - h00;
            }
            else
            {
                // In the upper triangle, the slopes run along the edges h01→h11 in x and h10→h11
                // in z.
                dhx = h11 - h01;
                dhz = h11 - h10;
            }

            // Height differences are per cell, so dividing by _step turns them into slopes per
            // metre.
            return new Vector3(-dhx / _step, 1f, -dhz / _step).normalized;
        }

        // Lowest ground under a circular footprint, sampled at its centre and eight points of its
        // rim — for building on slopes.
        public float LowestAround(float x, float z, float radius)
        {
            if (radius <= 0f) return HeightAt(x, z);
            float lowest = HeightAt(x, z);
            for (int i = 0; i < 8; i++)
            {
                // Eight rim points spaced 45° apart.
                float a = i * Mathf.PI * 0.25f;
                lowest = Mathf.Min(lowest, HeightAt(x + Mathf.Cos(a) * radius, z + Mathf.Sin(a) * radius));
            }

            return lowest;
        }

        bool Locate(float x, float z, out int ix, out int iz, out float fx, out float fz)
        {
            float gx = (x - Center.x + CellSize * 0.5f) / _step, gz = (z - Center.y + CellSize * 0.5f) / _step;
            ix = Mathf.FloorToInt(gx);
            iz = Mathf.FloorToInt(gz);
            fx = gx - ix;
            fz = gz - iz;
            // Unlike Contains, this accepts a point exactly on the far edge. It is clamped into
            // the last cell with a fraction of 1. For example, with 64 segments, gx = 64 becomes
            // ix = 63 and fx = 1.
            if (gx < 0f || gz < 0f || gx > Segments || gz > Segments) return false;
            if (ix == Segments)
            {
                ix = Segments - 1;
                fx = 1f;
            }

            if (iz == Segments)
            {
                iz = Segments - 1;
                fz = 1f;
            }

            return true;
        }
    }
}
