/*
 * Draws distant scatter for the local player's planet as GPU-instanced batches around the camera.
 * Each LateUpdate runs Show, which recentres a square ring of 256-unit chunks on the eye's chunk.
 * Show prepares each chunk's instance matrices on a thread-pool task, on a main-thread queue under
 * WebGL, or at once when placeNow is set. It then gathers finished chunks and rebuilds the batches
 * when the shown set changes. Matrices stay relative to an anchor at the centre chunk, so Place
 * only adds the anchor's current frame position. Draw then renders the batches within fade
 * distance, and static counters sum the draw work of all instances per frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    public sealed class FarScatter : MonoBehaviour
    {
        public static int LastFrameDrawCalls { get; private set; }
        public static int LastFrameInstances { get; private set; }
        public static int ChunksShown { get; private set; }
        public static int ChunksPlaced { get; private set; }
        public static double PlaceMsTotal { get; private set; }
        /// <summary>
        /// Guards ChunksPlaced and PlaceMsTotal, which Prepare updates from concurrent tasks.
        /// </summary>
        static readonly object Stats = new object();
        /// <summary>
        /// Frame whose draw counts _drawCalls and _instances are collecting. The value -1 makes the
        /// first LateUpdate roll over.
        /// </summary>
        static int _countingFrame = -1;
        static int _drawCalls, _instances;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instances = _drawCalls = ChunksPlaced = ChunksShown =
            LastFrameInstances = LastFrameDrawCalls = 0;
            PlaceMsTotal = 0;
            _countingFrame = -1;
            _drawing = null;
        }

        /// <summary>
        /// The instance that last ran LateUpdate. Shows answers only for it, and returns false
        /// before any instance has run.
        /// </summary>
        static FarScatter _drawing;
        public static bool Shows(string scope, Vector3Int coord)
            => _drawing != null && _drawing._scope == scope && _drawing._shown.Contains(coord);

        /// <summary>
        /// Side length, in chunks, of the square blocks that Rebuild merges into shared batches.
        /// </summary>
        const int BlockChunks = 2;
        /// <summary>
        /// Largest instance count put into one batch. Longer lists are split.
        /// </summary>
        const int MaxPerBatch = 1023;
        /// <summary>
        /// Milliseconds per call spent preparing queued chunks on WebGL, where tasks are not
        /// started.
        /// </summary>
        const double WebBudgetMs = 2.0;

        /// <summary>
        /// One prefab part's instances within one chunk, as matrices relative to the chunk's
        /// centre.
        /// </summary>
        sealed class Group
        {
            public int Layer, Variant, Part;
            public Matrix4x4[] Local;
        }

        /// <summary>
        /// Holds a pending Job until Collect moves its result into Groups. Groups stays null until
        /// then, and such a chunk is never shown.
        /// </summary>
        sealed class FarChunk
        {
            public Vector3Int Coord;
            public Task<List<Group>> Job;
            public List<Group> Groups;
        }

        readonly Dictionary<Vector3Int, FarChunk> _chunks = new Dictionary<Vector3Int, FarChunk>();
        /// <summary>
        /// Chunks waiting for main-thread preparation. Entries can go stale after eviction, which
        /// Collect checks.
        /// </summary>
        readonly Queue<FarChunk> _mainThreadQueue = new Queue<FarChunk>();

        string _scope;
        ScatterTable _table;
        TerrainShape _shape;
        /// <summary>
        /// Fade reach from the biome; it sets the ring size and the fade range.
        /// </summary>
        float _reach;
        float _sink;
        int _ring;

        /// <summary>
        /// Chunk coordinate the ring is built around. _anchor is that chunk's centre in absolute
        /// coordinates. _dirty forces Rebuild after recentring or whenever a chunk's data arrives.
        /// </summary>
        Vector3Int _centre;
        Vector3 _anchor;
        bool _dirty;

        readonly List<Vector3Int> _shown = new List<Vector3Int>();
        readonly List<Vector3Int> _wanted = new List<Vector3Int>();

        /// <summary>
        /// Local holds anchor-relative matrices and World holds the same matrices shifted to the
        /// current frame position. Count is the length of both arrays.
        /// </summary>
        sealed class Batch
        {
            public Mesh Mesh;
            public int Submesh;
            public RenderParams Params;
            public float DrawDistanceSq;
            public Matrix4x4[] Local;
            public Matrix4x4[] World;
            public int Count;
            public Bounds LocalBounds;
            public Bounds WorldBounds;
        }
        readonly List<Batch> _batches = new List<Batch>();
        /// <summary>
        /// Frame position last applied by Place. Rebuild and Clear reset _placed, so the next Show
        /// places again.
        /// </summary>
        Vector3 _placedAt;
        bool _placed;

        public int ShownChunks => _shown.Count;
        public int InstanceCount { get; private set; }
        public int BatchCount => _batches.Count;

        void LateUpdate()
        {
            // The shared counters roll over on the first LateUpdate of each frame, whichever
            // instance runs it. LastFrame values hold what Draw summed since the previous
            // rollover.
            if (Time.frameCount != _countingFrame)
            {
                LastFrameDrawCalls = _drawCalls;
                LastFrameInstances = _instances;
                _drawCalls = _instances = 0;
                _countingFrame = Time.frameCount;
            }
            var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            var local = client != null ? client.LocalPlayer : null;
            var camera = Camera.main;
            var scope = local != null ? local.ScopeKey : null;
            var grid = scope != null && SystemLayout.IsAnyPlanet(scope) ? NebulaChunks.GridFor(scope) : null;
            // Off a planet, or without a chunk grid or a main camera, Clear drops all chunks and
            // batches.
            if (grid == null || camera == null) { Clear(); return; }

            _drawing = this;
            // Passes the near scatter's IsDrawing check, so chunks it already covers are left out
            // here.
            Show(scope, SystemLayout.ToAbsolute(grid, camera.transform.position),
                 absolute => SystemLayout.ToFrame(grid, absolute),
                 ScatterDrawer.IsDrawing);
            Draw(camera);
            ChunksShown = _shown.Count;
        }

        public void Show(string scope, Vector3 eyeAbsolute, Func<Vector3, Vector3> toFrame,
                         Func<string, Vector3Int, bool> isDrawing, bool placeNow = false)
        {
            var biome = SystemLayout.Biome(SystemLayout.PlanetOf(scope));
            // A biome without a scatter table or with zero reach has nothing far to draw.
            if (biome == null || biome.Scatter == null || biome.FarScatterReach <= 0f)
            {
                Clear();
                return;
            }
            // Changing scope discards everything. The ring comes from reach: a reach of 600 gives
            // ceil(2.34) = 3, which is a 7 by 7 square of 49 chunks. _centre is set to a
            // coordinate no eye reaches, so the check below always recentres.
            if (scope != _scope)
            {
                Clear();
                _scope = scope;
                _table = biome.Scatter;
                _shape = SystemLayout.ShapeOf(SystemLayout.PlanetOf(scope));
                _reach = biome.FarScatterReach;
                _sink = biome.DistantSink;
                _ring = Mathf.CeilToInt(_reach / 256f);
                _centre = new Vector3Int(int.MinValue, 0, int.MinValue);
                ScatterPlan.Warm(_table);
            }

            var ahead = SystemLayout.CoordOfAbsolute(eyeAbsolute);

            if (ahead != _centre)
                Recentre(ahead, placeNow);

            Collect(placeNow);
            _wanted.Clear();
            // Only chunks whose groups are ready and not drawn by the near scatter are shown. The
            // fixed dz-then-dx order lets SameList compare lists position by position.
            for (var dz = -_ring; dz <= _ring; dz++)
                for (var dx = -_ring; dx <= _ring; dx++)
                {
                    var c = new Vector3Int(ahead.x + dx, 0, ahead.z + dz);
                    if (_chunks.TryGetValue(c, out var ahd) && ahd.Groups != null && !isDrawing(scope, c))
                    _wanted.Add(c);
                }
            // Rebuild reallocates every batch, so it runs only when chunk data changed or the
            // shown set differs.
            if (_dirty || !SameList(_wanted, _shown))
            {
                _shown.Clear();
                _shown.AddRange(_wanted);
                Rebuild();
                _dirty = false;
            }

            // Place also reruns without a rebuild whenever toFrame maps the anchor to a new
            // position.
            var at = toFrame(_anchor);
            if (!_placed || at != _placedAt) Place(at);
        }

        void Recentre(Vector3Int centre, bool placeNow)
        {
            _centre = centre;
            // The anchor is the centre of the centre chunk. Centre (2, 0, -1) gives (640, 0,
            // -128).
            _anchor = new Vector3((centre.x + 0.5f) * 256f, 0f,
                                  (centre.z + 0.5f) * 256f);
            _dirty = true;
            // Gathers for removal the chunks more than _ring + 1 away by Chebyshev distance, which
            // leaves one chunk of slack. With ring 3, a chunk 4 away is kept and one 5 away is
            // dropped. Tasks of dropped chunks keep running, but their results are never read.
            var keep = new List<Vector3Int>();
            foreach (var coord in _chunks.Keys)
                if (Mathf.Max(Mathf.Abs(coord.x - centre.x), Mathf.Abs(coord.z - centre.z)) > _ring + 1)
                    keep.Add(coord);
            foreach (var coord in keep) _chunks.Remove(coord);

            var wanted = new List<Vector3Int>();
            for (var dz = -_ring; dz <= _ring; dz++)
                for (var dx = -_ring; dx <= _ring; dx++)
                {
                    var coord = new Vector3Int(centre.x + dx, 0, centre.z + dz);
                    if (!_chunks.ContainsKey(coord)) wanted.Add(coord);
                }
            // Nearest chunks come first, so their tasks start first and the WebGL queue drains
            // from the centre outward.
            wanted.Sort((a, b) => Chebyshev(a, centre).CompareTo(Chebyshev(b, centre)));

            // The task lambda captures local copies, so a later Clear or scope change, which
            // replaces these fields, cannot alter a running job.
            var scope = _scope;
            var table = _table;
            var shape = _shape;
            foreach (var coord in wanted)
            {
                var chunk = new FarChunk { Coord = coord };
                _chunks[coord] = chunk;
                if (placeNow)
                    chunk.Groups = Prepare(scope, coord, shape, table);
                else if (Application.platform == RuntimePlatform.WebGLPlayer)
                    _mainThreadQueue.Enqueue(chunk);
                else
                    chunk.Job = Task.Run(() => Prepare(scope, coord, shape, table));
            }
        }

        static int Chebyshev(Vector3Int a, Vector3Int b)
            => Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.z - b.z));

        void Collect(bool placeNow)
        {
            if (_mainThreadQueue.Count > 0)
            {
                var budget = Stopwatch.StartNew();
                // The stopwatch starts near zero, so at least one chunk is prepared per call.
                // placeNow drains the whole queue regardless of the budget.
                while (_mainThreadQueue.Count > 0 && (placeNow || budget.Elapsed.TotalMilliseconds < WebBudgetMs))
                {
                    var chunk = _mainThreadQueue.Dequeue();
                    // Skips a chunk that was evicted or replaced after it was enqueued.
                    if (_chunks.TryGetValue(chunk.Coord, out var now) && ReferenceEquals(now, chunk))
                    {
                        chunk.Groups = Prepare(_scope, chunk.Coord, _shape, _table);
                        _dirty = true;
                    }
                }
            }

            foreach (var chunk in _chunks.Values)
                if (chunk.Job != null && chunk.Job.IsCompleted)
                {
                    var job = chunk.Job;
                    chunk.Job = null;
                    // A faulted job is logged and leaves Groups null, so that chunk stays hidden
                    // while it remains in _chunks.
                    if (job.IsFaulted) UnityEngine.Debug.LogException(job.Exception.GetBaseException(), this);
                    else chunk.Groups = job.Result;
                    _dirty = true;
                }
        }

        /// <summary>
        /// Runs on worker threads. Each instance matrix is the item's transform relative to the
        /// chunk centre times the part's local matrix, so Rebuild can move a whole chunk by adding
        /// one offset.
        /// </summary>
        static List<Group> Prepare(string scope, Vector3Int coord, TerrainShape shape, ScatterTable table)
        {
            var timer = Stopwatch.StartNew();
            var surface = new ChunkSurface(scope, coord, shape, 256f);
            var items = new List<ScatterItem>(256);
            ScatterPlan.Place(surface, table, false, items);
            // The surface centre is two-dimensional, and its y becomes the world z.
            var block = new Vector3(surface.Center.x, 0f, surface.Center.y);

            var groups = new Dictionary<(int, int, int), List<Matrix4x4>>();
            foreach (var item in items)
            {
                var asset = ScatterPrefab.Get(table.Layers[item.Layer].Prefabs[item.Variant]);
                // Items whose prefab has no scatter asset are skipped.
                if (asset == null) continue;
                var world = Matrix4x4.TRS(item.Position - block, item.Rotation, Vector3.one * item.Scale);
                for (var p = 0; p < asset.Parts.Length; p++)
                {
                    var key = (item.Layer, item.Variant, p);
                    if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<Matrix4x4>();
                    list.Add(world * asset.Parts[p].Local);
                }
            }
            var result = new List<Group>(groups.Count);
            foreach (var kv in groups)
                result.Add(new Group { Layer = kv.Key.Item1, Variant = kv.Key.Item2, Part = kv.Key.Item3,
                                       Local = kv.Value.ToArray() });
            // Tasks for several chunks can finish at once, hence the lock around the shared
            // totals.
            lock (Stats) { ChunksPlaced++; PlaceMsTotal += timer.Elapsed.TotalMilliseconds; }
            return result;
        }

        void Rebuild()
        {
            _batches.Clear();
            InstanceCount = 0;
            // Keys merge instances by 2 by 2 block of chunks and by layer, variant and part. Each
            // batch then covers a compact area that can be culled by distance as one.
            var merged = new Dictionary<(int, int, int, int, int), List<Matrix4x4>>();
            foreach (var coord in _shown)
            {
                var chunk = _chunks[coord];
                // With the anchor at chunk (0, 0), chunk (1, -1) shifts by (256, -sink, -256).
                var shift = new Vector3((coord.x + 0.5f) * 256f, -_sink,
                                        (coord.z + 0.5f) * 256f) - _anchor;
                // FloorDiv rounds toward negative infinity, so chunks -2 and -1 share block -1
                // while chunks 0 and 1 share block 0.
                var lod = (FloorDiv(coord.x, BlockChunks), FloorDiv(coord.z, BlockChunks));
                foreach (var group in chunk.Groups)
                {
                    var key = (lod.Item1, lod.Item2, group.Layer, group.Variant, group.Part);
                    if (!merged.TryGetValue(key, out var list)) merged[key] = list = new List<Matrix4x4>();
                    foreach (var matrix in group.Local)
                    {
                        var m = matrix;
                        // Only the translation column moves; rotation and scale stay as prepared.
                        m.m03 += shift.x; m.m13 += shift.y; m.m23 += shift.z;
                        list.Add(m);
                    }
                }
            }
            foreach (var kv in merged)
            {
                var part = ScatterPrefab.Get(_table.Layers[kv.Key.Item3].Prefabs[kv.Key.Item4]).Parts[kv.Key.Item5];
                var layer = _table.Layers[kv.Key.Item3];
                // The layer's material overrides the part's own material.
                var material = ScatterDrawer.InstancedMaterial(
                    layer.Material != null ? layer.Material : part.Material);
                if (material == null || part.Mesh == null) continue;
                var fade = ScatterDrawer.FadeRange(layer, _reach);
                var fading = ScatterDrawer.Fades(material);
                var list = kv.Value;
                // Splits long lists: 2500 instances become batches of 1023, 1023 and 454.
                for (var start = 0; start < list.Count; start += MaxPerBatch)
                {
                    var chunk = list.GetRange(start, Mathf.Min(MaxPerBatch, list.Count - start)).ToArray();
                    // The union of every instance's transformed part bounds, in anchor-relative
                    // space.
                    var overall = new Bounds();
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        var b = TransformBounds(chunk[i], part.Bounds);
                        if (i == 0) overall = b; else overall.Encapsulate(b);
                    }
                    _batches.Add(new Batch {
                        Mesh = part.Mesh, Submesh = part.Submesh,
                        DrawDistanceSq = fade.end * fade.end,
                        Local = chunk, World = new Matrix4x4[chunk.Length], Count = chunk.Length,
                        LocalBounds = overall,
                        Params = new RenderParams(material)
                        {
                            layer = 0,
                            shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true,
                            lightProbeUsage = LightProbeUsage.BlendProbes,
                            matProps = fading ? ScatterDrawer.FadeProps(fade.start, fade.end) : null,
                        },
                    });
                    InstanceCount += chunk.Length;
                }
            }
            // Forces Place on the next Show, because the new batches have no world matrices yet.
            _placed = false;
        }

        static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// <summary>
        /// Rewrites World from Local every time, so frame offsets never accumulate.
        /// </summary>
        void Place(Vector3 at)
        {
            foreach (var batch in _batches)
            {
                for (var i = 0; i < batch.Count; i++)
                {
                    var m = batch.Local[i];
                    m.m03 += at.x; m.m13 += at.y; m.m23 += at.z;
                    batch.World[i] = m;
                }
                batch.WorldBounds = new Bounds(batch.LocalBounds.center + at, batch.LocalBounds.size);
            }
            _placedAt = at;
            _placed = true;
        }

        /// <summary>
        /// Does nothing until Place has run. Layer 0 leaves the camera unset, so the batch renders
        /// for all cameras; any other layer limits it to the given camera.
        /// </summary>
        public void Draw(Camera camera, int layer = 0)
        {
            if (_batches.Count == 0 || camera == null || !_placed) return;
            var eye = camera.transform.position;
            foreach (var batch in _batches)
            {
                if (batch.WorldBounds.SqrDistance(eye) > batch.DrawDistanceSq) continue;
                batch.Params.worldBounds = batch.WorldBounds;
                batch.Params.layer = layer;
                batch.Params.camera = layer != 0 ? camera : null;
                Graphics.RenderMeshInstanced(batch.Params, batch.Mesh, batch.Submesh, batch.World, batch.Count);
                _drawCalls++;
                _instances += batch.Count;
            }
        }

        /// <summary>
        /// The early return makes repeated calls cheap. Running tasks are not cancelled, and their
        /// results are dropped because the chunk entries are gone.
        /// </summary>
        void Clear()
        {
            if (_scope == null) return;
            _scope = null;
            _table = null;
            _chunks.Clear();
            _mainThreadQueue.Clear();
            _shown.Clear();
            _batches.Clear();
            InstanceCount = 0;
            _placed = false;
            ChunksShown = 0;
        }

        /// <summary>
        /// Order-sensitive: the same coordinates in a different order count as different.
        /// </summary>
        static bool SameList(List<Vector3Int> a, List<Vector3Int> b)
        {
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Transforms each half-axis and sums the absolute components to get the axis-aligned box
        /// around the rotated box. Extents (1, 2, 3) rotated 90 degrees about y give (3, 2, 1).
        /// </summary>
        static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            var center = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ex = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            var ey = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            var ez = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var extent = new Vector3(Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                                     Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                                     Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
            return new Bounds(center, extent * 2f);
        }
    }
}
