using System.Collections.Generic;
using System.Diagnostics;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The ground past the streamed cells: one mesh around the player, sampled straight from the
    /// planet's height field (<see cref="SystemLayout.Height"/>) and sunk below the streamed ground near
    /// its centre. It follows the eye one 256 m patch at a time and rebuilds within a per-frame budget.
    /// </summary>
    public sealed class DistantGround : MonoBehaviour
    {
        /// <summary>
        /// The ground material of a planet whose biome has none.
        /// </summary>
        [Tooltip("The ground material of a planet whose biome has none.")]
        public Material FallbackMaterial;

        /// <summary>
        /// Resolution bands as (out to radius, node metres), tightest first.
        /// </summary>
        private static readonly (float outTo, float node)[] Bands =
        {
            (768f, 16f),
            (1280f, 32f),
            (2560f, 64f),
            (float.MaxValue, 128f),
        };

        /// <summary>
        /// The sink is full within 900 m of the centre and eases to none by 1400 m, so the far mesh
        /// sits under the streamed ground nearby and meets the true height further out.
        /// </summary>
        private const float SinkStart = 900f;
        private const float SinkEnd = 1400f;

        /// <summary>
        /// Per-frame construction budget, milliseconds, for rebuilds after the first.
        /// </summary>
        private const double BudgetMs = 1.5;

        private GameObject _go;
        private Mesh _mesh;
        private MeshRenderer _renderer;

        private string _shownScope;
        private Vector3 _shownCentre;

        private Build _build;

        public bool Showing
        {
            get { return _go != null && _go.activeSelf; }
        }

        public int VertexCount
        {
            get { return _mesh != null ? _mesh.vertexCount : 0; }
        }

        public double LastBuildMs { get; private set; }

        /// <summary>
        /// The per-frame driver: shows the ground while the local player is on a planet, hides it
        /// otherwise.
        /// </summary>
        private void LateUpdate()
        {
            NebulaClient client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            NetworkIdentity local = client != null ? client.LocalPlayer : null;
            Camera camera = Camera.main;

            string scope = local != null ? local.ScopeKey : null;
            RuntimeGrid grid = scope != null && SystemLayout.IsAnyPlanet(scope)
                ? NebulaChunks.GridFor(scope)
                : null;
            if (grid == null || camera == null)
            {
                Hide();
                return;
            }

            // The eye position goes in region-absolute terms so the patch choice does not shift
            // with the rendering frame.
            Show(scope, SystemLayout.ToAbsolute(grid, camera.transform.position), absolute =>
                SystemLayout.ToFrame(grid, absolute));
        }

        /// <summary>
        /// Shows the ground for <paramref name="scope"/> around <paramref name="eyeAbsolute"/>, mapping a
        /// region-absolute point into Unity's rendering frame with <paramref name="toFrame"/>.
        /// </summary>
        public void Show(string scope, Vector3 eyeAbsolute, System.Func<Vector3, Vector3> toFrame,
            bool buildNow = false)
        {
            PlanetBiome biome = SystemLayout.Biome(SystemLayout.PlanetOf(scope));
            if (biome == null || biome.DistantRadius <= 0f)
            {
                Hide();
                return;
            }

            Vector3Int cell = SystemLayout.CoordOfAbsolute(eyeAbsolute);
            // The centre is the middle of the eye's patch, so it changes only when the eye crosses
            // into another patch; for example cell 3 gives 896 m.
            Vector3 centre = new Vector3(
                (cell.x + 0.5f) * 256f,
                0f,
                (cell.z + 0.5f) * 256f);

            // The mesh follows the eye one 256 m patch at a time.
            bool firstBuild = _shownScope != scope;
            if (firstBuild || centre != _shownCentre)
            {
                // A build in progress for the same scope and centre is resumed rather than
                // restarted.
                if (_build == null || _build.Scope != scope || _build.Centre != centre)
                {
                    _build = new Build(scope, biome, centre);
                }

                // The first build runs at once; later rebuilds are paced within the per-frame budget
                // while the mesh keeps showing its previous centre.
                if (firstBuild || buildNow)
                {
                    // An unbounded budget finishes every row in one call, so the first mesh never
                    // shows half built.
                    _build.Run(double.MaxValue);
                }
                else
                {
                    _build.Run(BudgetMs);
                }
                if (_build.Done)
                {
                    Finish(_build, biome);
                    _build = null;
                }
            }

            // During a paced rebuild the previous mesh stays placed at its own centre until the
            // new one is applied.
            if (_go == null || _shownScope != scope)
            {
                // No ground renders until the first build has been applied.
                return;
            }

            // Placed every frame, since the mapping into the rendering frame may move even when
            // the patch does not.
            _go.transform.position = toFrame(_shownCentre);
            if (!_go.activeSelf)
            {
                _go.SetActive(true);
            }
        }

        private void Hide()
        {
            // Dropping the scope makes the next show a first build that runs at once.
            _build = null;
            _shownScope = null;
            if (_go != null && _go.activeSelf)
            {
                _go.SetActive(false);
            }
        }

        private void Finish(Build build, PlanetBiome biome)
        {
            if (_go == null)
            {
                _go = new GameObject("Distant ground");
                _go.transform.SetParent(transform, false);

                _mesh = new Mesh
                {
                    name = "distant ground",
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                };
                // The same mesh is refilled on every rebuild.
                _mesh.MarkDynamic();
                _go.AddComponent<MeshFilter>().sharedMesh = _mesh;

                _renderer = _go.AddComponent<MeshRenderer>();
                // The far ground casts no shadows, only receives them.
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderer.receiveShadows = true;
                _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }

            build.Apply(_mesh);
            _renderer.sharedMaterial = biome.GroundMaterial != null ? biome.GroundMaterial : FallbackMaterial;
            _shownScope = build.Scope;
            _shownCentre = build.Centre;
            LastBuildMs = build.ElapsedMs;
        }

        private void OnDestroy()
        {
            // Destroy is deferred and only valid in play mode; outside it the objects must go at
            // once.
            if (Application.isPlaying)
            {
                if (_go != null)
                {
                    Object.Destroy(_go);
                }
                if (_mesh != null)
                {
                    Object.Destroy(_mesh);
                }
            }
            else
            {
                if (_go != null)
                {
                    Object.DestroyImmediate(_go);
                }
                if (_mesh != null)
                {
                    Object.DestroyImmediate(_mesh);
                }
            }
        }

        /// <summary>
        /// Axis offsets from -<paramref name="radius"/> to +<paramref name="radius"/>, spaced by the node
        /// size of the band each step starts in.
        /// </summary>
        public static float[] AxisLines(float radius)
        {
            List<float> fromCentre = new List<float> { 0f };
            float outTo = 0f;
            // Steps outward using the node size of the band the current offset lies in, clamping
            // the last step to the radius; for example a radius of 800 gives 48 steps of 16 m then
            // one of 32 m to reach 800.
            while (outTo < radius)
            {
                float node = Bands[0].node;
                foreach ((float bandOut, float bandNode) in Bands)
                {
                    if (outTo < bandOut)
                    {
                        node = bandNode;
                        break;
                    }
                }
                outTo = Mathf.Min(radius, outTo + node);
                fromCentre.Add(outTo);
            }

            // The offsets are mirrored around the shared zero, so a list of k offsets yields 2k -
            // 1 lines with zero in the middle.
            float[] lines = new float[fromCentre.Count * 2 - 1];
            for (int i = 0; i < fromCentre.Count; i++)
            {
                lines[fromCentre.Count - 1 - i] = -fromCentre[i];
                lines[fromCentre.Count - 1 + i] = fromCentre[i];
            }
            return lines;
        }

        public static float SinkAt(float distance, float sink)
        {
            // The smoothstep clamps, so distances under 900 m sink by the full amount and those
            // past 1400 m by none.
            return sink * (1f - Mathf.SmoothStep(0f, 1f, (distance - SinkStart) / (SinkEnd - SinkStart)));
        }

        /// <summary>
        /// A pausable mesh construction: <see cref="Run"/> is budgeted in wall time, so the field samples
        /// can spread across frames rather than landing as one hitch.
        /// </summary>
        private sealed class Build
        {
            public readonly string Scope;
            public readonly Vector3 Centre;

            public double ElapsedMs;

            private readonly float[] _lines;
            private readonly Vector3[] _vertices;
            private readonly Vector2[] _uv;
            private readonly int _terrainSeed;
            private readonly PlanetRef _planet;
            private readonly TerrainShape _shape;
            private readonly float _sink;
            private int _row;

            public bool Done
            {
                get { return _row >= _lines.Length; }
            }

            public Build(string scope, PlanetBiome biome, Vector3 centre)
            {
                Scope = scope;
                Centre = centre;
                _lines = AxisLines(biome.DistantRadius);
                int n = _lines.Length;
                // A square grid of every line against every line, row-major by the z offset.
                _vertices = new Vector3[n * n];
                _uv = new Vector2[n * n];
                _terrainSeed = SystemLayout.TerrainSeed(scope);
                _planet = SystemLayout.PlanetOf(scope);
                _shape = SystemLayout.ShapeOf(_planet);
                _sink = biome.DistantSink;
            }

            public void Run(double budgetMs)
            {
                Stopwatch timer = Stopwatch.StartNew();
                int side = _lines.Length;
                while (_row < side)
                {
                    float dz = _lines[_row];
                    for (int column = 0; column < side; column++)
                    {
                        float dx = _lines[column];
                        // The square-ring distance matches the bands, which are laid out per axis.
                        float radius = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
                        float height = SystemLayout.Height(_terrainSeed, in _shape, _planet,
                            Centre.x + dx, Centre.z + dz) - SinkAt(radius, _sink);

                        int index = _row * side + column;
                        // Relative to the centre.
                        _vertices[index] = new Vector3(dx, height, dz);
                        // 0.5 at the centre, gaining 1/256 per metre.
                        _uv[index] = new Vector2((dx + 128f) / 256f, (dz + 128f) / 256f);
                    }
                    // Rows are whole units of work; the budget is checked only between rows, so
                    // one call always completes at least one row and can run one row past the
                    // budget.
                    _row++;

                    if (timer.Elapsed.TotalMilliseconds >= budgetMs)
                    {
                        break;
                    }
                }
                // Accumulated across calls, so it reports total build time rather than time in one
                // frame.
                ElapsedMs += timer.Elapsed.TotalMilliseconds;
            }

            public void Apply(Mesh mesh)
            {
                Stopwatch timer = Stopwatch.StartNew();
                int side = _lines.Length;
                int[] triangles = new int[(side - 1) * (side - 1) * 6];
                int index = 0;
                // Each quad between neighbouring lines becomes two triangles over the same four
                // vertices.
                for (int row = 0; row < side - 1; row++)
                {
                    for (int column = 0; column < side - 1; column++)
                    {
                        int a = row * side + column;
                        int b = a + 1;
                        int c = a + side;
                        int d = c + 1;
                        // Wound to face +Y.
                        triangles[index++] = a;
                        triangles[index++] = c;
                        triangles[index++] = b;
                        triangles[index++] = b;
                        triangles[index++] = c;
                        triangles[index++] = d;
                    }
                }

                // Cleared first so triangle indices from an earlier, larger grid never point past
                // the new vertex array.
                mesh.Clear();
                mesh.vertices = _vertices;
                mesh.uv = _uv;
                mesh.triangles = triangles;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                ElapsedMs += timer.Elapsed.TotalMilliseconds;
            }
        }
    }
}
