using System;
using System.Collections.Generic;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    // Chunk resource nodes are gameplay objects: each deposit is its own object with
    // meshes and colliders. Every chunk places its nodes from its table, so the same chunk
    // always gets the same nodes with the same ids. A node's mining state lives in the
    // chunk's saved object state (ChunkState), and a node that is mined empty shrinks and
    // darkens until it has regrown.

    // Placement only, no state: the id holds the layer's key and the grid cell, so the
    // same spot gets the same id on every build.
    public struct ResourceNodeSpot
    {
        public ulong Id;
        public int Layer;
        public int Variant;
        public Vector3 Position; // world space
        public Quaternion Rotation;
        public float Scale;
        public float Radius;

        public override string ToString() => $"{ResourceNodeIds.Describe(Id)} L{Layer}v{Variant} ({Position.x:0.00}, {Position.y:0.00}, {Position.z:0.00}) x{Scale:0.00}";
    }

    // Node ids pack three things into 64 bits, MSB first: layer key (8), cell x (28, signed),
    // cell z (28, signed).
    public static class ResourceNodeIds
    {
        const ulong CellMask = 0xFFFFFFFUL;

        public static ulong Make(int layerKey, int cellX, int cellZ)
        {
            // Layer key is cut to 8 bits and each cell to 28 bits, so cells beyond ±2^27 wrap and
            // share ids. Example: Make(3, -1, 2) gives 0x03FFFFFFF0000002.
            return ((ulong)(byte)layerKey << 56) | (((uint)cellX & CellMask) << 28) | ((uint)cellZ & CellMask);
        }

        public static int LayerKeyOf(ulong id) { return (int)(id >> 56); }

        public static Vector2Int CellOf(ulong id)
        {
            // Cells come back signed. 0xFFFFFFF reads as -1, so Describe of the id above prints
            // "#3:-1,2".
            return new Vector2Int(SignExtend((id >> 28) & CellMask), SignExtend(id & CellMask));
        }

        public static string Describe(ulong id)
        {
            Vector2Int cell = CellOf(id);
            return $"#{LayerKeyOf(id)}:{cell.x},{cell.y}";
        }

        // 28 bits back to a signed int (0x8000000 is -2^27 cells)
        static int SignExtend(ulong v) { return (int)(uint)(v << 4) >> 4; }
    }

    // Every node this chunk's ground allows, with no state: per layer a jittered grid,
    // kept where the chance, the slope, clear ground, the bounds and the spacing to
    // scatter collider props and earlier nodes all pass.
    public static class ResourceNodePlan
    {
        // Scope key -> same chunk, same nodes, wherever it is built
        public static List<ResourceNodeSpot> Place(string scopeKey, Vector3Int coord)
        {
            List<ResourceNodeSpot> spots = new();
            // The planet and the terrain seed both come from the scope key alone, so a chunk built
            // anywhere gets the same spots.
            PlanetBiome biome = SystemLayout.Biome(SystemLayout.PlanetOf(scopeKey));
            if (biome == null || biome.ResourceNodes == null) return spots;
            ChunkSurface surface = new(scopeKey, coord, 256f);

            List<ScatterItem> props = new();
            // Props are placed here as well as during the chunk build, so nodes keep clear of the
            // same collider props in both cases.
            if (biome.Scatter != null) ScatterPlan.Place(surface, biome.Scatter, false, props);

            Place(surface, biome.ResourceNodes, props, spots);
            return spots;
        }

        // Surface and scatter props are passed in: Build below hands over the chunk's own.
        public static void Place(ChunkSurface surface, ResourceNodeTable table, IReadOnlyList<ScatterItem> props, List<ResourceNodeSpot> into)
        {
            // Into is cleared first, so a null surface, table or layer list leaves it empty rather
            // than stale.
            into.Clear();
            if (surface == null || table == null || table.Layers == null) return;

            PlanetRef planet = SystemLayout.PlanetOf(surface.ScopeKey);
            uint seed = (uint)SystemLayout.TerrainSeed(surface.ScopeKey);
            Rect bounds = surface.Bounds;

            // scatter props with colliders: circles (x, z, radius) the nodes keep clear of
            List<Vector3> blockers = new();
            if (props != null)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    // Blocker circles are (x, z, radius) packed into a Vector3. The z component
                    // holds the radius.
                    if (props[i].Collider) blockers.Add(new Vector3(props[i].Position.x, props[i].Position.z, props[i].Radius));
                }
            }

            for (int li = 0; li < table.Layers.Length; li++)
            {
                ResourceNodeLayer layer = table.Layers[li];
                // A layer with key 0 is skipped because key 0 would give ids that carry no layer.
                if (layer == null || layer.Prefabs == null || layer.Prefabs.Length == 0 || layer.Density <= 0f || layer.Key <= 0) continue;
                // The index li is stored as the spot's Layer. Build reads table.Layers[li] back,
                // so both must use the same table.
                PlaceLayer(surface, planet, seed, li, layer, bounds, blockers, into);
            }
        }

        static void PlaceLayer(ChunkSurface surface, PlanetRef planet, uint planetSeed, int li, ResourceNodeLayer layer, Rect bounds, List<Vector3> blockers, List<ResourceNodeSpot> into)
        {
            // The layer key also seeds placement, so changing a key moves the nodes as well as
            // renaming them.
            uint layerSeed = ScatterRandom.Hash(planetSeed, (uint)layer.Key, 0xDE5EED5U);
            float cs = layer.CellSize;
            // Cells are counted in world space from the origin, so neighbouring chunks share one
            // grid. Cell indices, and with them ids, are the same whichever chunk covers them.
            int x0 = Mathf.FloorToInt(bounds.xMin / cs), x1 = Mathf.FloorToInt(bounds.xMax / cs);
            int z0 = Mathf.FloorToInt(bounds.yMin / cs), z1 = Mathf.FloorToInt(bounds.yMax / cs);
            // n.y is the cosine of the ground's slope. With SlopeRange (0, 30), maxCos is cos 30°
            // ≈ 0.866 and minCos is 1, so ground from flat to 30° passes.
            float maxCos = Mathf.Cos(Mathf.Clamp(layer.SlopeRange.y, 0f, 90f) * Mathf.Deg2Rad);
            float minCos = Mathf.Cos(Mathf.Clamp(layer.SlopeRange.x, 0f, 90f) * Mathf.Deg2Rad);

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // Each cell has its own generator, seeded by layer and cell. A cell's result
                    // never depends on the order of the other cells or on which chunk visits it.
                    ScatterRandom rng = new(ScatterRandom.Hash(layerSeed, (uint)x, (uint)z));
                    // fixed draw order: jitter, chance, prefab, scale, yaw, tilts
                    float px = (x + rng.Next()) * cs, pz = (z + rng.Next()) * cs;
                    // All draws are taken before any test rejects the cell, so the sequence stays
                    // fixed. Adding a draw in the middle would move every node.
                    float chance = rng.Next(), pick = rng.Next(), jitter = rng.Next();
                    float yaw = rng.Next(), tiltX = rng.Next(), tiltZ = rng.Next();

                    if (!surface.Contains(px, pz) || chance >= layer.Chance) continue;
                    Vector3 n = surface.NormalAt(px, pz);
                    // The 1e-4 slack lets flat ground (n.y = 1) pass when the gentlest slope is 0.
                    if (n.y < maxCos || n.y > minCos + 1e-4f) continue;

                    // Min keeps the index in range if pick comes out at or near 1.
                    int variant = Mathf.Min(layer.Prefabs.Length - 1, (int)(pick * layer.Prefabs.Length));
                    ScatterPrefab info = ScatterPrefab.Get(layer.Prefabs[variant]);
                    // A variant whose prefab yields no info is skipped, so Build can use
                    // ScatterPrefab.Get for the same prefab.
                    if (info == null) continue;

                    float s = Mathf.Lerp(layer.Scale.x, layer.Scale.y, jitter);
                    // A layer footprint set above 0 overrides the mesh-measured one. Either is in
                    // metres at scale 1, then scaled by s.
                    float footprint = (layer.Footprint > 0f ? layer.Footprint : info.Footprint) * s;
                    Vector2 c = new(px, pz);
                    // Inside keeps the whole footprint within the chunk bounds, so a node never
                    // straddles two chunks or gets built twice.
                    if (!ClearGround.IsClear(planet, c, footprint) || !Inside(bounds, c, footprint) || Blocked(blockers, c, footprint, layer.Spacing)) continue;

                    Vector3 axis = Vector3.Slerp(Vector3.up, n, layer.AlignToSlope);
                    Quaternion rot = Quaternion.FromToRotation(Vector3.up, axis) * Quaternion.Euler(layer.Tilt * (tiltX * 2f - 1f), yaw * 360f, layer.Tilt * (tiltZ * 2f - 1f));
                    // The node sits at the lowest ground within 0.6 of its footprint, minus Sink
                    // scaled like the mesh, so no edge floats above a dip.
                    float sunk = surface.LowestAround(px, pz, footprint * 0.6f) - layer.Sink * s;

                    into.Add(new ResourceNodeSpot { Id = ResourceNodeIds.Make(layer.Key, x, z), Layer = li, Variant = variant, Position = new Vector3(px, sunk, pz), Rotation = rot, Scale = s, Radius = footprint });
                    // An accepted node blocks later ones in this layer and in every later layer,
                    // so the layer order decides which layer wins a spot.
                    blockers.Add(new Vector3(px, pz, footprint));
                }
            }
        }

        static bool Inside(Rect bounds, Vector2 xz, float margin)
        {
            return xz.x - margin >= bounds.xMin && xz.x + margin <= bounds.xMax && xz.y - margin >= bounds.yMin && xz.y + margin <= bounds.yMax;
        }

        static bool Blocked(List<Vector3> blockers, Vector2 xz, float radius, float spacing)
        {
            for (int i = 0; i < blockers.Count; i++)
            {
                Vector3 o = blockers[i];
                // Spacing is added to both radii. If a negative spacing drops r to 0 or below,
                // that blocker is ignored.
                float r = radius + o.z + spacing;
                if (r <= 0f) continue;
                float dx = xz.x - o.x, dz = xz.y - o.y;
                // Strict less-than means circles that exactly touch at the spacing distance are
                // allowed.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }
    }

    [CreateAssetMenu(menuName = "Tellatia/Resource Node Table", fileName = "ResourceNodes")]
    public sealed class ResourceNodeTable : ScriptableObject
    {
        public ResourceNodeLayer[] Layers = Array.Empty<ResourceNodeLayer>();

        public ResourceNodeLayer ByKey(int key)
        {
            if (Layers != null)
                foreach (ResourceNodeLayer layer in Layers)
                    if (layer != null && layer.Key == key) return layer;
            return null;
        }
    }

    // One kind of mining node: its item, yield, regrow time, variants, and where and how
    // they are placed.
    [Serializable]
    public sealed class ResourceNodeLayer
    {
        public ResourceNodeKind Kind;
        [Tooltip("For logs and the inspector.")]
        public string Name = "nodes";
        [Tooltip("This layer's part of every node id (1-255), unique in the table. Changing it gives every node of the layer a new id, so saved mining is lost: never reuse or renumber one.")]
        [Range(1, 255)]
        public int Key = 1;
        [Tooltip("The item mining a node gives (ItemIds).")]
        public string ItemId = "";
        [Tooltip("Units a full node holds.")]
        [Min(1)]
        public int Yield = 30;
        [Tooltip("Minutes after it was last mined that a node is full again, whether it was mined dry or only partly.")]
        [Min(0.1f)]
        public float RegrowMinutes = 30f;
        [Tooltip("The variants, picked at random: prefabs of meshes and colliders, read like scatter prefabs (ScatterPrefab).")]
        public GameObject[] Prefabs = Array.Empty<GameObject>();

        [Header("Spread")]
        [Tooltip("Candidates per hectare (100 by 100 m), one per cell of a jittered grid, before slope, clear ground and spacing thin them out.")]
        public float Density = 2f;
        [Tooltip("Share of candidates kept (0-1), before the other tests.")]
        [Range(0f, 1f)]
        public float Chance = 1f;
        [Tooltip("Steepest ground (degrees) nodes of this layer stand on (y), and the gentlest (x).")]
        public Vector2 SlopeRange = new(0f, 30f);

        [Header("Shape")]
        [Tooltip("Uniform scale, from x to y.")]
        public Vector2 Scale = Vector2.one;
        [Range(0f, 1f)]
        public float AlignToSlope = 0.5f;
        [Tooltip("Random tilt, degrees, either way.")]
        public float Tilt;
        [Tooltip("Metres (at scale 1) sunk below the lowest ground under the footprint.")]
        public float Sink = 0.1f;

        [Header("Room")]
        [Tooltip("Radius (metres, at scale 1) a node takes up on the ground. 0 measures it from the mesh.")]
        public float Footprint;
        [Tooltip("Metres kept between a node's footprint and every scatter collider prop and earlier node.")]
        public float Spacing = 1.5f;

        // One candidate per cell: cells sized to give the requested density per hectare
        public float CellSize => Mathf.Sqrt(10000f / Mathf.Max(0.001f, Density));

        /// <summary>
        /// 30 minutes gives 1,800,000 ms.
        /// </summary>
        public long RegrowMilliseconds => (long)Math.Round(RegrowMinutes * 60000d);
    }

    // A node built in a loaded chunk. Its state lives in the chunk's saved object state;
    // Depleted is what the mesh shows (shrunk and darkened while empty).
    public sealed class ResourceNode
    {
        public string ContainerId;
        public ulong ObjectId;
        public string ScopeKey;
        public ResourceNodeLayer Layer;
        public Transform Root;
        public float BaseScale;
        public Renderer[] Renderers;
        public Collider[] Colliders;
        public bool Depleted;

        public string ItemId => Layer != null ? Layer.ItemId : "";
        public int Yield => Layer != null ? Layer.Yield : 0;
        public string DisplayName => ItemCatalog.Default.NameOf(ItemId);
        public bool Alive => Root != null;

        // The node's saved state (null when none is recorded)
        public ObjectState? State => ChunkState.TryGet(ContainerId, ObjectId, out ObjectState state) ? state : null;

        // Units left right now
        public int Remaining => Mining.Remaining(State, Yield, ChunkState.NowUnixMs);

        public override string ToString() => (Layer != null ? Layer.Name : "node") + " " + ResourceNodeIds.Describe(ObjectId) + " in " + ContainerId;
    }

    // The live nodes, per chunk: built with a chunk, forgotten when it unloads.
    public static class ResourceNodes
    {
        static readonly Dictionary<string, Dictionary<ulong, ResourceNode>> ByChunk = new(StringComparer.Ordinal);
        static readonly Dictionary<Collider, ResourceNode> ByCollider = new();
        static readonly Dictionary<Material, MaterialPropertyBlock> DarkBlocks = new();
        static readonly List<ResourceNodeSpot> Spots = new(64);
        static readonly List<KeyValuePair<ulong, ObjectState>> Entries = new();
        static readonly List<Renderer> RendererScratch = new();
        static readonly List<Collider> ColliderScratch = new();

        // Colors darkened on an empty node; its emission colors are turned off
        static readonly int[] ShadedColors = { Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_Color"), Shader.PropertyToID("_Rock_Color"), Shader.PropertyToID("_Ground_Color"), Shader.PropertyToID("_Road_Color") };
        static readonly int[] DarkenedEmission = { Shader.PropertyToID("_Emission_Color"), Shader.PropertyToID("_EmissionColor") };

        /// <summary>
        /// The statics are reset when the subsystems register, so with domain reload off no nodes
        /// or cached blocks carry over between play sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ByChunk.Clear();
            ByCollider.Clear();
            DarkBlocks.Clear();
            NodesBuilt = 0;
            _attached = 0;
        }

        public static IEnumerable<ResourceNode> All
        {
            get
            {
                foreach (Dictionary<ulong, ResourceNode> chunk in ByChunk.Values)
                    foreach (ResourceNode node in chunk.Values) if (node.Alive) yield return node;
            }
        }
        /// <summary>
        /// Unlike All, Count also counts nodes whose Root has been destroyed.
        /// </summary>
        public static int Count { get { int n = 0; foreach (Dictionary<ulong, ResourceNode> chunk in ByChunk.Values) n += chunk.Count; return n; } }
        public static int NodesBuilt;

        static int _attached;

        // Counted: only the first call subscribes to state changes
        public static void Attach()
        {
            // Every Attach needs a matching Detach. Only the last Detach unsubscribes.
            if (_attached++ == 0) ChunkState.Changed += OnChanged;
        }

        public static void Detach()
        {
            // A Detach without a matching Attach does nothing, so the count never goes below 0.
            if (_attached <= 0) return;
            if (--_attached == 0) ChunkState.Changed -= OnChanged;
        }

        // The node the collider belongs to (null when it's none of ours, or the node is gone)
        public static ResourceNode ForCollider(Collider collider)
        {
            if (collider == null) return null;
            return ByCollider.TryGetValue(collider, out ResourceNode node) && node.Alive ? node : null;
        }

        // The live node a state came from (null when that chunk isn't loaded)
        public static ResourceNode Find(string containerId, ulong objectId)
        {
            if (containerId == null) return null;
            return ByChunk.TryGetValue(containerId, out Dictionary<ulong, ResourceNode> chunk)
                && chunk.TryGetValue(objectId, out ResourceNode node) && node.Alive ? node : null;
        }

        // Live nodes within the radius, nearest first (into is cleared and reused, or a new list)
        public static List<ResourceNode> Near(Vector3 position, float radius, List<ResourceNode> into = null)
        {
            into ??= new List<ResourceNode>();
            into.Clear();
            float r2 = radius * radius;
            foreach (ResourceNode node in All)
            {
                if ((node.Root.position - position).sqrMagnitude <= r2) into.Add(node);
            }
            // The distances are measured again for each comparison, so this is only cheap for
            // small radii.
            into.Sort((a, b) =>
            {
                float da = (a.Root.position - position).sqrMagnitude, db = (b.Root.position - position).sqrMagnitude;
                return da.CompareTo(db);
            });
            return into;
        }

        // Builds the nodes of a chunk that has a container.
        public static void Build(in ChunkContext chunk, ChunkSurface surface, List<ScatterItem> props)
        {
            if (chunk.Container == null) return;
            Build(chunk.Root, chunk.Container.ContainerId, surface, props, chunk.IsHeadless);
        }

        // Build one chunk's resource nodes (the table, then each node with collider and
        // mesh). The saved state lands after, so a node that was mined out starts out empty.
        public static int Build(Transform chunkRoot, string containerId, ChunkSurface surface, List<ScatterItem> props, bool headless)
        {
            PlanetBiome biome = SystemLayout.Biome(SystemLayout.PlanetOf(surface.ScopeKey));
            ResourceNodeTable table = biome != null ? biome.ResourceNodes : null;
            if (table == null || chunkRoot == null || string.IsNullOrEmpty(containerId)) return 0;

            // Spots and Entries are shared scratch lists, so Build must not run for two chunks at
            // once or re-enter itself.
            ResourceNodePlan.Place(surface, table, props, Spots);
            if (Spots.Count == 0) return 0;

            if (!ByChunk.TryGetValue(containerId, out Dictionary<ulong, ResourceNode> chunk))
                ByChunk[containerId] = chunk = new Dictionary<ulong, ResourceNode>();
            else
                Forget(chunk); // the same chunk rebuilt: the old nodes are already destroyed

            Transform parent = new GameObject("resource nodes").transform;
            parent.SetParent(chunkRoot, false);
            // Nodes are placed relative to the chunk centre in x and z. The world y of the spot is
            // kept as the local y.
            Vector3 chunkCenter = new(surface.Center.x, 0f, surface.Center.y);
            foreach (ResourceNodeSpot spot in Spots)
            {
                ResourceNodeLayer layer = table.Layers[spot.Layer];
                ScatterPrefab info = ScatterPrefab.Get(layer.Prefabs[spot.Variant]);
                GameObject instance = new(layer.Name + " " + ResourceNodeIds.Describe(spot.Id));
                Transform t = instance.transform;
                t.SetParent(parent, false);
                t.SetLocalPositionAndRotation(spot.Position - chunkCenter, spot.Rotation);
                t.localScale = Vector3.one * spot.Scale;

                // colliders from the variant's shapes
                ColliderScratch.Clear();
                // Collider shapes go on every build, headless included, so mining hits work
                // without meshes.
                foreach (ScatterPrefab.Shape shape in info.Shapes) PlanetScatter.AddShape(instance, shape);
                instance.GetComponentsInChildren(ColliderScratch);
                RendererScratch.Clear();
                // A headless build gets no renderers, and Apply then only changes the scale.
                if (!headless) AddRenderers(instance, info, RendererScratch);

                ResourceNode node = new()
                {
                    ContainerId = containerId, ObjectId = spot.Id, ScopeKey = surface.ScopeKey,
                    Layer = layer, Root = t, BaseScale = spot.Scale,
                    Renderers = RendererScratch.ToArray(), Colliders = ColliderScratch.ToArray(),
                };
                // A rebuilt node replaces the old entry with the same id.
                chunk[spot.Id] = node;
                foreach (Collider c in node.Colliders) ByCollider[c] = node;
                NodesBuilt++;
            }

            // saved mining for this chunk's nodes
            ChunkState.GetAll(containerId, Entries);
            foreach (KeyValuePair<ulong, ObjectState> pair in Entries)
            {
                if (chunk.TryGetValue(pair.Key, out ResourceNode node)) Apply(node, pair.Value);
            }
            return Spots.Count;
        }

        // Forget a chunk's nodes (the saved state stays)
        public static void Unload(string containerId)
        {
            if (containerId == null || !ByChunk.TryGetValue(containerId, out Dictionary<ulong, ResourceNode> chunk)) return;
            Forget(chunk);
            ByChunk.Remove(containerId);
        }

        static void Forget(Dictionary<ulong, ResourceNode> chunk)
        {
            foreach (ResourceNode node in chunk.Values)
            {
                if (node.Colliders != null)
                    foreach (Collider c in node.Colliders) if (c is not null) ByCollider.Remove(c);
            }
            chunk.Clear();
        }

        static void OnChanged(in ObjectStateChange change)
        {
            // Reset changes are not shown on the nodes.
            if (change.Kind == ObjectStateChangeKind.Reset) return;
            if (Find(change.ContainerId, change.ObjectId) is ResourceNode node)
                Apply(node, change.HasState ? change.State : null);
        }

        // Show the saved state on the node; writes only when it changes.
        public static void Apply(ResourceNode node, ObjectState? state)
        {
            if (node == null || !node.Alive) return;
            bool empty = Mining.Remaining(state, node.Yield, ChunkState.NowUnixMs) <= 0;
            // Nothing is written unless the empty/full state flips, so repeated changes on a node
            // that is still partly full cost nothing.
            if (empty == node.Depleted) return;
            node.Depleted = empty;
            // An empty node shrinks to 65% of its placed scale. Scale 1.2 becomes 0.78.
            node.Root.localScale = Vector3.one * (node.BaseScale * (empty ? 0.65f : 1f));
            foreach (Renderer renderer in node.Renderers)
            {
                if (renderer == null) continue;
                Material[] materials = renderer.sharedMaterials;
                // One block is set per material slot. Null removes the override, which restores
                // the shared material.
                for (int m = 0; m < materials.Length; m++) renderer.SetPropertyBlock(empty ? DarkBlock(materials[m]) : null, m);
            }
        }

        // Darkened copies of the material's color properties, with its emission colors
        // turned off, made once per material and cached.
        static MaterialPropertyBlock DarkBlock(Material material)
        {
            if (material == null) return null;
            // Blocks are cached per shared material and kept until the statics reset, so every
            // empty node with that material shares one block.
            if (DarkBlocks.TryGetValue(material, out MaterialPropertyBlock block)) return block;
            block = new MaterialPropertyBlock();
            foreach (int id in ShadedColors)
            {
                if (!material.HasProperty(id)) continue;
                Color c = material.GetColor(id);
                // Colours are scaled to 35% with alpha kept. (0.8, 0.6, 0.4, 1) becomes (0.28,
                // 0.21, 0.14, 1).
                block.SetColor(id, new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, c.a));
            }
            foreach (int id in DarkenedEmission)
            {
                if (material.HasProperty(id)) block.SetColor(id, Color.black);
            }
            DarkBlocks[material] = block;
            return block;
        }

        // The variant's meshes: consecutive parts that share a mesh and transform are
        // combined into one renderer, a material per part. Adds the renderers to into.
        static void AddRenderers(GameObject go, ScatterPrefab info, List<Renderer> into)
        {
            List<Material> group = new(4);
            for (int start = 0; start < info.Parts.Length; )
            {
                ScatterPrefab.Part first = info.Parts[start];
                group.Clear();
                int end = start;
                while (end < info.Parts.Length && info.Parts[end].Mesh == first.Mesh && info.Parts[end].Local == first.Local) group.Add(info.Parts[end++].Material);

                GameObject part = new(first.Mesh.name);
                Transform t = part.transform;
                t.SetParent(go.transform, false);
                t.SetLocalPositionAndRotation(first.Local.GetPosition(), first.Local.rotation);
                // The scale is read from the part's local matrix as lossyScale. This only matches
                // when the matrix has no skew.
                t.localScale = first.Local.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = first.Mesh;
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = group.ToArray();
                into.Add(renderer);
                start = end;
            }
        }
    }
}
