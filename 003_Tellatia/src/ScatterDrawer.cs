using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nebula.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// Draws one chunk surface's scatter with GPU instancing. Placement runs on a worker via
    /// BuildAsync or inline via Build, and Finish turns the result into batches on the main thread.
    /// </summary>
    public sealed class ScatterDrawer : MonoBehaviour
    {
        /// <summary>
        /// The draw-call and instance counters are shared by every drawer. They roll over once per
        /// frame number, whichever drawer's LateUpdate sees the new frame first.
        /// </summary>
        static int _countingFrame = -1;
        static int _drawCalls, _instances;

        public static int Loaded { get; private set; }
        public static int LastFrameDrawCalls { get; private set; }
        public static int LastFrameInstances { get; private set; }

        /// <summary>Layers drawn no farther than this are split into spatial cells, so that
        /// far cells cull on their own.</summary>
        const float NearLayerDistance = 300f;

        /// <summary>Instances per <see cref="Graphics.RenderMeshInstanced"/> call, and the
        /// width of the spatial cell that buckets them: one batch per (layer, variant,
        /// part, cell). GPU instancing's ceiling is 1023 per call. Since bounds and cull
        /// distance are per batch, far cells cull themselves.</summary>
        const float CellSize = 64f;
        /// <summary>
        /// Must stay at or below 1023, the ceiling for one RenderMeshInstanced call.
        /// </summary>
        const int MaxPerBatch = 1023;

        /// <summary>
        /// One instanced draw: a mesh part with up to MaxPerBatch matrices. Local is relative to
        /// the drawer and World is recomputed by Place whenever the transform moves.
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
            /// <summary>The distance window the layer's shader fades the geometry over
            /// (<see cref="FadeRange"/>).</summary>
            public float FadeStart, FadeEnd;
            /// <summary>True when the material fades by itself (<see cref="Fades(Material)"/>)
            /// and the layer is not left to the far scatter here: only such batches take part
            /// in the fade-in (<see cref="Appear"/>).</summary>
            public bool Appears;
        }

        sealed class Prepared
        {
            public int Layer, Variant, Part;
            public Matrix4x4[] Local;
            public Bounds LocalBounds;
        }

        /// <summary>
        /// Only Finish adds batches, and nothing shown removes them. Calling Build or BuildAsync
        /// twice on one drawer would therefore stack a second set of batches.
        /// </summary>
        readonly List<Batch> _batches = new();

        ScatterTable _table;
        Task<List<Prepared>> _job;
        Matrix4x4 _placedAt;
        bool _placed;
        float _farReach;

        /// <summary>Whether the fade-in after a build is still running (<see cref="Appear"/>);
        /// it started at <see cref="_readyAt"/>.</summary>
        bool _appearing;
        /// <summary>
        /// Negative infinity outside Play mode, so any elapsed-time reading against it is already
        /// past the fade-in.
        /// </summary>
        float _readyAt = float.NegativeInfinity;
        /// <summary>One block per fade window, shared by every appearing batch of this drawer
        /// with that window (<see cref="ScatterDrawer.Appear"/>).</summary>
        Dictionary<(float, float), MaterialPropertyBlock> _appearProps;

        /// <summary>
        /// Places and batches the surface's scatter off the main thread and hands the GPU-side
        /// rest to <see cref="Finish"/>.
        /// </summary>
        public void BuildAsync(ScatterTable table, ChunkSurface surface)
        {
            // Warm has to run on the main thread before the job starts, because Prepare reads
            // prefab and clear-ground data that Warm loads.
            ScatterPlan.Warm(table);
            _table = table;
            Scope  = surface.ScopeKey;
            Coord  = surface.Coord;
            var biome = SystemLayout.Biome(SystemLayout.PlanetOf(surface.ScopeKey));
            _farReach = biome != null ? biome.FarScatterReach : 0f;

            // Instances are stored relative to the surface centre at height 0, so the drawer's
            // transform supplies the chunk's world position.
            var origin = new Vector3(surface.Center.x, 0, surface.Center.y);
            // The task takes only its arguments. Its result is picked up in LateUpdate, and a
            // fault is logged rather than thrown.
            _job = Task.Run(() => Prepare(table, surface, origin));
        }

        /// <summary>One surface's scatter, laid out and batched on the main thread, rather than
        /// streamed as with <see cref="BuildAsync"/>.</summary>
        public void Build(ScatterTable table, ChunkSurface surface)
        {
            ScatterPlan.Warm(table);
            _table = table;
            Scope  = surface.ScopeKey;
            Coord  = surface.Coord;
            var biome = SystemLayout.Biome(SystemLayout.PlanetOf(surface.ScopeKey));
            _farReach = biome != null ? biome.FarScatterReach : 0f;
            Finish(Prepare(table, surface, new Vector3(surface.Center.x, 0, surface.Center.y)));
        }

        /// <summary>Places and batches the surface's scatter; runs <b>off the main thread</b> when
        /// called from <see cref="BuildAsync"/>. Pure computation over prefab and scriptable
        /// data — nothing here touches a live GameObject.</summary>
        static List<Prepared> Prepare(ScatterTable table, ChunkSurface surface, Vector3 origin)
        {
            var items = new List<ScatterItem>(4096);
            ScatterPlan.Place(surface, table, drawn: true, items);

            // one batch per part, per cell: instances whose pieces are the *same object*
            // collapse by instance count, which is the whole point of instancing.
            var buckets = new Dictionary<(int layer, int variant, int part, int cell), List<Matrix4x4>>();

            foreach (var item in items)
            {
                var layer   = table.Layers[item.Layer];
                var built   = ScatterPrefab.Get(layer.Prefabs[item.Variant]);
                if (built == null) continue;

                // near layers are split into cells; far layers keep one bucket
                var cell = -1;
                var offset = item.Position - origin;
                // A cell key packs the x cell times 64 plus the z cell. Offsets are shifted by
                // half the surface size so that indices start near 0. With CellSize 64, a 256
                // surface gives cells 0 to 4 per axis, so the keys stay distinct. A surface wider
                // than 64 × 64 would make keys collide. Those instances would then share a bucket,
                // which only widens its bounds.
                if (layer.DrawDistance <= NearLayerDistance)
                    cell = Mathf.FloorToInt((offset.x + surface.CellSize * 0.5f) / CellSize) * 64
                         + Mathf.FloorToInt((offset.z + surface.CellSize * 0.5f) / CellSize);

                var toWorld = Matrix4x4.TRS(offset, item.Rotation, Vector3.one * item.Scale);

                for (int p = 0; p < built.Parts.Length; p++)
                {
                    var key = (item.Layer, item.Variant, p, cell);
                    if (!buckets.TryGetValue(key, out var bucket)) buckets[key] = bucket = new List<Matrix4x4>();
                    // Parts[p].Local comes after the item transform, so each part is placed within
                    // the prefab before the instance is placed on the chunk.
                    bucket.Add(toWorld * built.Parts[p].Local);
                }
            }

            var prepared = new List<Prepared>();
            foreach (var (key, locals) in buckets)
            {
                var (layerIndex, variant, part, _) = key;
                // ScatterPrefab.Get is assumed non-null here. The first loop only creates buckets
                // for prefabs whose Get returned non-null.
                var bounds = ScatterPrefab.Get(table.Layers[layerIndex].Prefabs[variant]).Parts[part].Bounds;

                // split at the per-call ceiling
                for (int from = 0; from < locals.Count; from += MaxPerBatch)
                {
                    var item = new Prepared
                    {
                        Layer = layerIndex, Variant = variant, Part = part,
                        Local = locals.GetRange(from, Mathf.Min(MaxPerBatch, locals.Count - from)).ToArray(),
                    };
                    for (int i = 0; i < item.Local.Length; i++)
                    {
                        var local = TransformBounds(item.Local[i], bounds);
                        // The first instance seeds the bounds. Encapsulating into a default Bounds
                        // would instead always include the origin.
                        if (i == 0) item.LocalBounds = local; else item.LocalBounds.Encapsulate(local);
                    }
                    prepared.Add(item);
                }
            }
            return prepared;
        }

        /// <summary>Main thread: wraps the geometry in <see cref="Batch"/>es — cull distance,
        /// fade distance, shared material, shadow flags.</summary>
        void Finish(List<Prepared> prepared)
        {
            // collider layers on a chunk the far scatter shows take no fade-in of their own
            var farHere = Scope != null && FarScatter.Shows(Scope, Coord);

            foreach (var item in prepared)
            {
                var layer = _table.Layers[item.Layer];
                var built = ScatterPrefab.Get(layer.Prefabs[item.Variant]);
                ref var part = ref built.Parts[item.Part];

                var material = InstancedMaterial(layer.Material != null ? layer.Material : part.Material);
                // Batches without a material or mesh are dropped silently, and their instances are
                // not counted.
                if (material == null || part.Mesh == null) continue;

                var window = FadeRange(layer, _farReach);
                var fadeStart = window.start;
                var fadeEnd = window.end;
                var fades = Fades(material);
                // Collider layers on a chunk that FarScatter already shows skip the fade-in.
                // Without this they would pop from transparent to visible over the far copy.
                var appears = fades && !(layer.Collider & farHere);
                _batches.Add(new Batch
                {
                    Mesh = part.Mesh, Submesh = part.Submesh, DrawDistanceSq = fadeEnd * fadeEnd,
                    FadeStart = fadeStart, FadeEnd = fadeEnd, Appears = appears,
                    Local = item.Local, World = new Matrix4x4[item.Local.Length], Count = item.Local.Length,
                    LocalBounds = item.LocalBounds,
                    Params = new RenderParams(material)
                    {
                        layer = 0,
                        shadowCastingMode = layer.CastShadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                        receiveShadows = true,
                        lightProbeUsage = LightProbeUsage.BlendProbes,
                        matProps = fades ? FadeProps(fadeStart, fadeEnd) : null,
                        // worldBounds / camera are per draw, not per batch.
                    },
                });
                InstanceCount += item.Local.Length;
            }

            // Forces Draw to recompute world matrices on its next call, since the new batches have
            // empty World arrays.
            _placed = false;
            _readyAt = Application.isPlaying ? Time.unscaledTime : float.NegativeInfinity;
            // The fade-in runs only in Play mode. Outside it, scatter appears at once.
            _appearing = Application.isPlaying;
            PlanetScatter.ItemsDrawn += InstanceCount;

            // registered so IsDrawing can answer for this chunk
            if (Scope != null) Drawing[(Scope, Coord)] = this;
        }

        public int InstanceCount { get; private set; }

        /// <summary>Batches this frame costs — the honest number: instances against it is the
        /// whole argument for drawing them this way.</summary>
        public int BatchCount => _batches.Count;

        /// <summary>True while no scatter job is pending.</summary>
        public bool Ready => _job == null;

        /// <summary>
        /// Loaded counts enabled drawers, not built ones.
        /// </summary>
        void OnEnable() => Loaded++;
        void OnDisable() => Loaded--;

        public string Scope { get; private set; }
        public Vector3Int Coord { get; private set; }

        void OnDestroy()
        {
            // A chunk can be re-registered by a newer drawer, so an entry is removed only if it
            // still points at this one.
            if (Scope != null && Drawing.TryGetValue((Scope, Coord), out var d) && d == this)
                Drawing.Remove((Scope, Coord));
        }

        /// <summary>Whether a live, enabled drawer with batches is registered for this chunk.
        /// <paramref name="scope"/> is the planet scope the chunk sits under.</summary>
        public static bool IsDrawing(string scope, Vector3Int coord)
            => Drawing.TryGetValue((scope, coord), out var drawer) && drawer != null
               && drawer.isActiveAndEnabled && drawer._batches.Count > 0;

        static readonly Dictionary<(string scope, Vector3Int coord), ScatterDrawer> Drawing = new();
        static readonly int ScatterFadeId = Shader.PropertyToID("_ScatterFade");

        void LateUpdate()
        {
            // Counters reset once per rendered frame, not per camera.
            if (Time.frameCount != _countingFrame)
            {
                LastFrameDrawCalls = _drawCalls;
                LastFrameInstances = _instances;
                _drawCalls = _instances = 0;
                _countingFrame = Time.frameCount;
            }

            if (_job != null)
            {
                // Nothing is drawn until the pending job finishes, even if earlier batches exist.
                if (!_job.IsCompleted) return;
                var job = _job;
                _job = null;
                if (job.IsFaulted) Debug.LogException(job.Exception.GetBaseException(), this);
                else Finish(job.Result);
            }

            // The per-frame path draws only for Camera.main. Other cameras need an explicit Draw
            // call.
            Draw(Camera.main);
        }

        /// <summary>
        /// Draws the surface's batches that lie within their draw distance of
        /// <paramref name="camera"/>. <paramref name="layer"/> is the render layer; on any layer
        /// but 0, or with <paramref name="thisCameraOnly"/>, the batches are drawn for that
        /// camera alone.
        /// </summary>
        public void Draw(Camera camera, int layer = 0, bool thisCameraOnly = false)
        {
            if (_batches.Count == 0 || camera == null) return;

            // re-place the instances whenever the transform moved
            var toWorld = transform.localToWorldMatrix;
            if (!_placed || toWorld != _placedAt) Place(toWorld);

            var cameraPos = camera.transform.position;
            if (_appearing) Appear();
            foreach (var batch in _batches)
            {
                // The distance is measured to the batch's bounds, not its centre, so a large cell
                // is kept while any part of it is within reach.
                if (batch.WorldBounds.SqrDistance(cameraPos) > batch.DrawDistanceSq) continue;

                batch.Params.worldBounds = batch.WorldBounds;
                batch.Params.layer = layer;
                // Layer 0 without thisCameraOnly draws for all cameras. Any other layer is
                // restricted to the given camera.
                batch.Params.camera = layer != 0 | thisCameraOnly ? camera : null;
                Graphics.RenderMeshInstanced(batch.Params, batch.Mesh, batch.Submesh, batch.World, batch.Count);
                _drawCalls++;
                _instances += batch.Count;
            }
        }

        /// <summary>
        /// Runs the fade-in after a build: while it lasts, every appearing batch gets a block whose
        /// third component eases from 1 to 0 over <see cref="AppearSeconds"/>; once it is over the
        /// batches go back to the shared <see cref="FadeProps"/> block. A Play-only business.
        /// </summary>
        void Appear()
        {
            // With _readyAt at negative infinity, t is infinite, so the fade-in ends on its first
            // call.
            var t = (Time.unscaledTime - _readyAt) / AppearSeconds;

            _appearProps ??= new Dictionary<(float, float), MaterialPropertyBlock>();
            foreach (var batch in _batches)
            {
                if (!batch.Appears) continue;
                if (t >= 1f)
                {
                    // back to the shared block: batches keyed per window share one
                    batch.Params.matProps = FadeProps(batch.FadeStart, batch.FadeEnd);
                    continue;
                }

                if (!_appearProps.TryGetValue((batch.FadeStart, batch.FadeEnd), out var props))
                    _appearProps[(batch.FadeStart, batch.FadeEnd)] = props = new MaterialPropertyBlock();

                // The third component goes from 1 at build time to 0 after AppearSeconds. For
                // example, 0.3 s in with 0.6 s gives 0.5.
                var line = 1 - Mathf.Clamp01(t);
                props.SetVector(ScatterFadeId, new Vector4(batch.FadeStart, batch.FadeEnd, line, 0));
                batch.Params.matProps = props;
            }

            // The per-drawer blocks are dropped once every appearing batch has gone back to the
            // shared FadeProps block.
            if (t >= 1f) { _appearing = false; _appearProps = null; }
        }

        void Place(Matrix4x4 toWorld)
        {
            foreach (var batch in _batches)
            {
                // Applies the drawer's transform to every instance each time it moves. The cost
                // grows with the total instance count.
                for (int c = 0; c < batch.Count; c++) batch.World[c] = toWorld * batch.Local[c];
                batch.WorldBounds = TransformBounds(toWorld, batch.LocalBounds);
            }
            _placedAt = toWorld;
            _placed = true;
        }

        /// <summary>
        /// Where an instance's fade runs: <c>(start, end)</c> distances, a dither between them
        /// and hard cull at <c>end</c>. A collider layer on a planet with a far-scatter reach
        /// fades out at that reach, or at its own draw distance if that is nearer, starting at
        /// <see cref="FarFadeStartShare"/> of it. Other layers keep the plain cut.
        ///
        /// <paramref name="farReach"/> is the planet's <see cref="PlanetBiome.FarScatterReach"/>;
        /// planets without one keep the plain cut too.
        /// </summary>
        public static (float start, float end) FadeRange(ScatterLayer layer, float farReach)
        {
            if (layer.Collider && farReach > 0)
            {
                // still inside the layer's own draw distance: a layer that sets a lower one
                // keeps its say
                var end = Mathf.Min(layer.DrawDistance, farReach);
                // For example, DrawDistance 200 and farReach 150 give end 150 and a fade starting
                // at 112.5.
                return (end * FarFadeStartShare, end);
            }

            // the plain cut: an instance fades across [60%, 100%) of DrawDistance
            return (layer.DrawDistance * 0.6f, layer.DrawDistance);
        }

        /// <summary>The shared (start, end) block fading batches ride on: distinct layers pass
        /// distinct values, and a material-space property applies to *every* batch alike —
        /// assigning it directly would undo one layer's window with the next's. The fade-in
        /// uses blocks of its own, so these values stay untouched.</summary>
        public static MaterialPropertyBlock FadeProps(float start, float end)
        {
            // The cache is keyed by exact float pairs, so layers with equal windows share one
            // block across all drawers.
            _fadeProps ??= new Dictionary<(float, float), MaterialPropertyBlock>();
            if (!_fadeProps.TryGetValue((start, end), out var props))
            {
                props = new MaterialPropertyBlock();
                props.SetVector(ScatterFadeId, new Vector4(start, end, 0, 0));
                _fadeProps[(start, end)] = props;
            }
            return props;
        }
        static Dictionary<(float start, float end), MaterialPropertyBlock> _fadeProps;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // The copied materials died with the last run; a leftover entry would hand out
            // a destroyed material in the next one.
            _instanced = null;
            _fadeProps = null;
            Drawing.Clear();
            // The counters are statics like Loaded: left to a later domain, the first
            // frames of the next run would report up to one frame of the last.
            _instances = _drawCalls = LastFrameInstances = LastFrameDrawCalls = Loaded = 0;
            _countingFrame = -1;
        }

        /// <summary>
        /// A stand-in for a shared material with instancing switched on — one copy per
        /// material for the whole run. Materials that already have it come back as they are.
        /// </summary>
        public static Material InstancedMaterial(Material material)
        {
            // A material that already has instancing enabled is returned unchanged and is never
            // copied.
            if (material == null || material.enableInstancing) return material;
            _instanced ??= new Dictionary<Material, Material>();
            if (!_instanced.TryGetValue(material, out var copy))
            {
                // The copy is cached for the whole run. Edits to the source material made after
                // the copy do not reach it.
                copy = new Material(material) { name = material.name + " (instanced)", enableInstancing = true };
                _instanced[material] = copy;
            }
            return copy;
        }
        static Dictionary<Material, Material> _instanced;

        /// <summary>The keyword a layer's material carries when its shader knows the
        /// window (<c>ScatterFade.hlsl</c>) — and, with it, the <c>_ScatterFade</c>
        /// property. Checked per material rather than hard-wired because scatter materials
        /// are *authored*: Unity's default Lit does not ship the include, and a batch on
        /// such a material must be drawn exactly as before.</summary>
        public static bool Fades(Material material)
            => material != null && material.IsKeywordEnabled(FadeKeyword)
               && material.HasProperty(ScatterFadeId);

        const string FadeKeyword = "HOLO_SCATTER_FADE";

        /// <summary>Where a collider layer fading at the far-scatter reach starts fading, as a
        /// share of its cull distance.</summary>
        public const float FarFadeStartShare = .75f;
        public const float FadeStartShare = .6f;

        /// <summary>How long the fade-in after a build takes, in seconds.</summary>
        public const float AppearSeconds = .6f;

        /// <summary>Bounds of <paramref name="b"/> pushed through an affine matrix: the world
        /// extent of a mesh's bounding box, for culling and batching.</summary>
        static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            // Summing the absolute projected axes gives the tightest axis-aligned box around the
            // transformed box. This holds under rotation and non-uniform scale.
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var x = m.MultiplyVector(new Vector3(e.x, 0, 0));
            var y = m.MultiplyVector(new Vector3(0, e.y, 0));
            var z = m.MultiplyVector(new Vector3(0, 0, e.z));
            var extents = new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, extents * 2f);
        }
    }
}
