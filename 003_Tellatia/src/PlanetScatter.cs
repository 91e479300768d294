using System.Collections.Generic;
using System.Diagnostics;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What a planet chunk holds, built when its container comes up (Nebula hands the world's content
    /// builder a <see cref="ChunkContext"/>): its ground (<see cref="ChunkSurface"/>'s mesh and collider),
    /// the scatter props that carry colliders, its resource nodes, its locations, its landing zones'
    /// dressing and, where something renders, the drawer of its scatter. All of it lives under the chunk's
    /// root and goes with the chunk. Space chunks have no ground and get nothing.
    /// </summary>
    public static class PlanetScatter
    {
        /// <summary>The world <see cref="TellatiaGameMode.ActivateScope"/> brings every grid up under.</summary>
        public const string WorldName = "tellatia";

        public static int ChunksBuilt;
        public static double MillisecondsTotal;
        public static double MillisecondsMax;
        /// <summary>Scatter props built with colliders (props without one are only drawn).</summary>
        public static int CollidersBuilt;
        /// <summary>Instances the chunks' drawers took on (<see cref="ScatterDrawer"/>).</summary>
        public static int ItemsDrawn;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ChunksBuilt = CollidersBuilt = ItemsDrawn = 0;
            MillisecondsTotal = MillisecondsMax = 0;
        }

        /// <summary>Joins the content builder (and the grid of each planet and system space) to the world's chunks, once
        /// the statics are reset.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() => NebulaChunkedWorld.RegisterContent(WorldName, Build, Unload, SystemLayout.GridDefinitionOf);

        /// <summary>Builds one chunk's content under its root.</summary>
        public static void Build(in ChunkContext chunk)
        {
            PlanetRef planet = SystemLayout.PlanetOf(chunk.ScopeKey);
            if (!planet.IsValid || chunk.Root == null) return;
            Stopwatch timer = Stopwatch.StartNew();

            PlanetBiome biome = SystemLayout.Biome(planet);
            var surface = new ChunkSurface(chunk.ScopeKey, chunk.Coord, chunk.Grid.CellSize.x);
            // Everything is placed relative to the chunk's centre at height 0, where its root stands.
            var centre = new Vector3(surface.Center.x, 0f, surface.Center.y);
            BuildGround(chunk.Root, surface, biome, chunk.IsHeadless);

            var props = new List<ScatterItem>();
            if (biome != null && biome.Scatter != null)
            {
                ScatterPlan.Place(surface, biome.Scatter, false, props);
                BuildColliders(chunk.Root, biome.Scatter, props, centre);
            }

            // Nodes keep clear of the collider props just placed; their state comes with the chunk's.
            ResourceNodes.Attach();
            ResourceNodes.Build(chunk, surface, props);
            LocationContent.Build(chunk);
            LandingZoneDressing.Build(chunk);

            if (!chunk.IsHeadless && biome != null && biome.Scatter != null)
            {
                var drawer = new GameObject("scatter").AddComponent<ScatterDrawer>();
                drawer.transform.SetParent(chunk.Root, false);
                drawer.BuildAsync(biome.Scatter, surface);
            }

            double ms = timer.Elapsed.TotalMilliseconds;
            ChunksBuilt++;
            MillisecondsTotal += ms;
            if (ms > MillisecondsMax) MillisecondsMax = ms;
        }

        /// <summary>Forgets what a chunk registered beyond its root (its objects go with the root).</summary>
        public static void Unload(in ChunkContext chunk)
        {
            if (!SystemLayout.PlanetOf(chunk.ScopeKey).IsValid) return;
            ResourceNodes.Unload(chunk.Container != null ? chunk.Container.ContainerId : null);
            ResourceNodes.Detach();
        }

        /// <summary>The chunk's ground: the surface's height grid as a mesh, split along the same diagonal
        /// <see cref="ChunkSurface.HeightAt"/> reads, with its collider everywhere and its renderer where
        /// something renders.</summary>
        static void BuildGround(Transform root, ChunkSurface surface, PlanetBiome biome, bool headless)
        {
            int n = surface.Segments + 1;
            var vertices = new Vector3[n * n];
            var uv = new Vector2[n * n];
            for (int iz = 0; iz < n; iz++)
            {
                for (int ix = 0; ix < n; ix++)
                {
                    vertices[iz * n + ix] = new Vector3(surface.LocalOf(ix), surface.Heights[iz * n + ix], surface.LocalOf(iz));
                    uv[iz * n + ix] = new Vector2((float)ix / surface.Segments, (float)iz / surface.Segments);
                }
            }
            var triangles = new int[surface.Segments * surface.Segments * 6];
            int t = 0;
            for (int iz = 0; iz < surface.Segments; iz++)
            {
                for (int ix = 0; ix < surface.Segments; ix++)
                {
                    int a = iz * n + ix, b = a + 1, c = a + n, d = c + 1;
                    // Wound to face +Y: (0,0) (0,1) (1,0), then (1,0) (0,1) (1,1).
                    triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                    triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                }
            }
            var mesh = new Mesh { name = "ground " + surface.Coord };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var ground = new GameObject("ground");
            ground.transform.SetParent(root, false);
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (headless) return;
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = ground.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = biome != null ? biome.GroundMaterial : null;
        }

        /// <summary>One object per collider prop, carrying its prefab's collider shapes (the drawer draws it).</summary>
        static void BuildColliders(Transform root, ScatterTable table, List<ScatterItem> props, Vector3 centre)
        {
            Transform parent = null;
            foreach (ScatterItem item in props)
            {
                ScatterPrefab info = ScatterPrefab.Get(table.Layers[item.Layer].Prefabs[item.Variant]);
                if (info == null || info.Shapes.Length == 0) continue;
                if (parent == null)
                {
                    parent = new GameObject("scatter colliders").transform;
                    parent.SetParent(root, false);
                }
                var prop = new GameObject(item.ToString());
                prop.transform.SetParent(parent, false);
                prop.transform.SetLocalPositionAndRotation(item.Position - centre, item.Rotation);
                prop.transform.localScale = Vector3.one * item.Scale;
                foreach (ScatterPrefab.Shape shape in info.Shapes) AddShape(prop, shape);
                CollidersBuilt++;
            }
        }

        /// <summary>Adds one of a prefab's collider shapes to an instance of it, on a child placed where the
        /// shape sits in the prefab root's space: its mesh, else its box, else its capsule.</summary>
        public static void AddShape(GameObject instance, ScatterPrefab.Shape shape)
        {
            var child = new GameObject("collider");
            child.transform.SetParent(instance.transform, false);
            child.transform.SetLocalPositionAndRotation(shape.Position, shape.Rotation);
            child.transform.localScale = shape.Scale;
            if (shape.Mesh != null)
            {
                child.AddComponent<MeshCollider>().sharedMesh = shape.Mesh;
            }
            else if (shape.Size != Vector3.zero)
            {
                var box = child.AddComponent<BoxCollider>();
                box.center = shape.Center;
                box.size = shape.Size;
            }
            else
            {
                var capsule = child.AddComponent<CapsuleCollider>();
                capsule.center = shape.Center;
                capsule.radius = shape.Radius;
                capsule.height = shape.Height;
                capsule.direction = shape.Direction;
            }
        }
    }
}
