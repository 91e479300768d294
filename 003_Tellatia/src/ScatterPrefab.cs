using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    // A prefab's meshes and colliders, taken apart once under the matrix that puts them in the prefab
    // root's own space, and shared by every placement of that prefab.
    public sealed class ScatterPrefab
    {
        public readonly GameObject Prefab;
        public readonly Part[] Parts;
        // A footprint the answer falls back to when a table says 0.
        public readonly float Footprint;

        // Colliders, the same way the meshes are taken apart: one per authored mesh, box or capsule
        // collider (triggers skipped), under the prefab root's own matrix. A prefab with none takes
        // its first mesh.
        public readonly Shape[] Shapes;

        /// <summary>
        /// Compares prefabs by reference and hashes by object identity, bypassing Unity's
        /// overloaded ==, so a key is found the same way whatever state the engine object is in.
        /// </summary>
        sealed class ByReference : System.Collections.Generic.IEqualityComparer<GameObject>
        {
            public static readonly ByReference Instance = new ByReference();
            public bool Equals(GameObject a, GameObject b) { return (object)a == (object)b; }
            public int GetHashCode(GameObject o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        static Dictionary<GameObject, ScatterPrefab> _cache;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _cache = null; }

        public static ScatterPrefab Get(GameObject prefab)
        {
            // Only a true null reference stops here. A destroyed prefab still reaches the cache
            // lookup.
            if ((object)prefab == null) return null;
            if (_cache == null) _cache = new Dictionary<GameObject, ScatterPrefab>(ByReference.Instance);
            ScatterPrefab entry;
            if (_cache.TryGetValue(prefab, out entry)) return entry;

            // A prefab without meshes is kept too, as an empty entry, so the walk does not repeat.
            if (prefab == null) return null;
            entry = new ScatterPrefab(prefab);
            if (entry.Parts.Length == 0) entry = null;
            _cache[prefab] = entry;
            return entry;
        }

        ScatterPrefab(GameObject prefab)
        {
            Prefab = prefab;
            var root = prefab.transform;
            // Drops the root's world position and parents but keeps its own rotation and scale.
            // With a root local scale of 2, a child one unit out from the root lands two units out
            // in root space.
            var rootToLocal = Matrix4x4.TRS(Vector3.zero, root.localRotation, root.localScale) * root.worldToLocalMatrix;

            var parts = new List<Part>();
            float footprint = 0f;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (mesh == null || renderer == null) continue;

                var toRoot = rootToLocal * filter.transform.localToWorldMatrix;
                var materials = renderer.sharedMaterials;
                // One part per submesh. Submeshes past the end of the material list reuse the last
                // material (3 submeshes and 2 materials: submesh 2 takes materials[1]). No
                // materials at all gives null.
                for (int k = 0; k < mesh.subMeshCount; k++)
                    parts.Add(new Part
                    {
                        Mesh = mesh,
                        Submesh = k,
                        Material = materials.Length > 0 ? materials[Mathf.Min(k, materials.Length - 1)] : null,
                        Local = toRoot,
                        Bounds = mesh.bounds,
                    });

                // The four corners of the bounds at their middle height, in root space, give the
                // footprint's radius.
                var bounds = mesh.bounds;
                // Bit 0 of i picks min or max x, and bit 1 picks min or max z.
                for (int i = 0; i < 4; i++)
                {
                    var corner = toRoot.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        bounds.center.y, (i & 2) == 0 ? bounds.min.z : bounds.max.z));
                    footprint = Mathf.Max(footprint, new Vector2(corner.x, corner.z).magnitude);
                }
            }

            Parts = parts.ToArray();
            // The farthest corner from the root's vertical axis, scaled by 0.7. A corner at x 3, z
            // 4 is 5 out, so the footprint is 3.5.
            Footprint = footprint * 0.7f;

            var shapes = new List<Shape>();
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                var toRoot = rootToLocal * collider.transform.localToWorldMatrix;
                var shape = new Shape { Position = toRoot.GetPosition(), Rotation = toRoot.rotation, Scale = toRoot.lossyScale };
                var mesh = collider as MeshCollider;
                if (mesh != null && mesh.sharedMesh != null) shape.Mesh = mesh.sharedMesh;
                else
                {
                    var box = collider as BoxCollider;
                    if (box != null) { shape.Center = box.center; shape.Size = box.size; }
                    else
                    {
                        var capsule = collider as CapsuleCollider;
                        // Sphere colliders, other collider types and mesh colliders without a mesh
                        // add no shape.
                        if (capsule == null) continue;
                        shape.Center = capsule.center; shape.Radius = capsule.radius;
                        shape.Height = capsule.height; shape.Direction = capsule.direction;
                    }
                }
                shapes.Add(shape);
            }
            // Also taken when every collider is a trigger or of a skipped type. A prefab with no
            // parts gets no shapes.
            if (shapes.Count == 0 && parts.Count > 0)
                shapes.Add(new Shape { Mesh = parts[0].Mesh, Position = parts[0].Local.GetPosition(), Rotation = parts[0].Local.rotation, Scale = parts[0].Local.lossyScale });
            Shapes = shapes.ToArray();
        }

        public struct Part
        {
            public Mesh Mesh;
            public int Submesh;
            public Material Material;
            public Matrix4x4 Local;
            public Bounds Bounds;
        }

        // One collider, with its position, rotation and scale in the prefab root's space.
        public struct Shape
        {
            public Mesh Mesh;
            public Vector3 Center, Size;
            public float Radius, Height;
            public int Direction;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
    }
}
