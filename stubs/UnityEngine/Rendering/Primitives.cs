// Stand-in for Unity's built-in primitive meshes: boxes of the primitives' sizes (a cube, a flattened sphere box, quads).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            mesh = new Mesh { name = type.ToString() };
            // Plane and Quad become boxes of zero thickness in this stub, whereas Unity's Plane is
            // a subdivided 10 by 10 grid and its Quad is two triangles.
            Vector3 half = type switch
            {
                PrimitiveType.Plane => new Vector3(5f, 0f, 5f),
                PrimitiveType.Quad => new Vector3(0.5f, 0.5f, 0f),
                PrimitiveType.Capsule => new Vector3(0.5f, 1f, 0.5f),
                PrimitiveType.Cylinder => new Vector3(0.5f, 1f, 0.5f),
                _ => new Vector3(0.5f, 0.5f, 0.5f)
            };
            Vector3[] corners = Geometry.BoxCorners(Matrix4x4.identity, Vector3.zero, half);
            mesh.vertices = corners;
            mesh.triangles = (int[])Geometry.BoxTriangles.Clone();
            mesh.RecalculateNormals();
            s_Meshes[type] = mesh;
            return mesh;
        }
    }
}
