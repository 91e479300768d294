// Stand-in for Unity's Collider, BoxCollider, SphereCollider, CapsuleCollider and MeshCollider: shapes the physics queries test.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        public bool isTrigger;

        protected Collider() { Physics.s_Colliders.Add(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>
        /// Computed from the transform even while the collider is disabled; Unity gives an empty
        /// box for a disabled collider.
        /// </summary>
        public Bounds bounds => WorldBounds(transform.localToWorldMatrix);

        public Vector3 ClosestPoint(Vector3 position)
        {
            Closest(transform.localToWorldMatrix, position, position, out _, out Vector3 onShape, out bool inside);
            return inside ? position : onShape;
        }

        /// <summary>
        /// Tests the shape whether or not the collider is enabled; in Unity, Collider.Raycast does
        /// not hit a disabled collider.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RaycastShape(transform.localToWorldMatrix, ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.origin + ray.direction * t, normal = n, distance = t };
            return true;
        }

        internal virtual Bounds WorldBounds(Matrix4x4 m) => new Bounds(m.GetPosition(), Vector3.zero);

        // Sphere and capsule colliders: a core segment a-b with a radius around it.
        internal virtual bool Core(Matrix4x4 m, out Vector3 a, out Vector3 b, out float radius) { a = b = default; radius = 0f; return false; }

        // Box and mesh colliders: world-space triangles (3 points each) near the region.
        internal virtual void Triangles(Matrix4x4 m, Bounds region, List<Vector3> tris) { }

        // A solid box holds the point.
        internal virtual bool Contains(Matrix4x4 m, Vector3 p) => false;

        // Closest points of the segment pq and the shape; `inside` when the segment enters the solid.
        internal float Closest(Matrix4x4 m, Vector3 p, Vector3 q, out Vector3 onSeg, out Vector3 onShape, out bool inside)
        {
            if (Core(m, out Vector3 a, out Vector3 b, out float r))
            {
                Geometry.SegmentSegment(p, q, a, b, out onSeg, out Vector3 k);
                float d = (onSeg - k).magnitude;
                inside = d < r;
                onShape = d > 1E-6f ? k + (onSeg - k) / d * r : k;
                return Mathf.Max(0f, d - r);
            }
            var region = new Bounds(p, Vector3.zero);
            region.Encapsulate(q);
            return ClosestTriangles(m, p, q, region, out onSeg, out onShape, out inside);
        }

        internal float ClosestTriangles(Matrix4x4 m, Vector3 p, Vector3 q, Bounds region, out Vector3 onSeg, out Vector3 onShape, out bool inside)
        {
            List<Vector3> tris = Physics.s_TriBuffer;
            tris.Clear();
            Triangles(m, region, tris);
            float best = Nearest(p, q, tris, out onSeg, out onShape);
            // None in the region: it grows until the nearest triangle found lies within the margin it grew by (none
            // outside can be nearer), or holds the whole shape.
            Bounds all = WorldBounds(m);
            for (float margin = 1f; tris.Count == 0; margin *= 4f)
            {
                Bounds grown = region;
                grown.Expand(2f * margin);
                Triangles(m, grown, tris);
                best = Nearest(p, q, tris, out onSeg, out onShape);
                if (grown.Contains(all.min) && grown.Contains(all.max)) break;
                if (best > margin * margin) tris.Clear();
            }
            inside = Contains(m, p) || Contains(m, q);
            return inside ? 0f : Mathf.Sqrt(best);
        }

        static float Nearest(Vector3 p, Vector3 q, List<Vector3> tris, out Vector3 onSeg, out Vector3 onShape)
        {
            float best = float.PositiveInfinity;
            onSeg = p; onShape = p;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Geometry.SegmentTriangle(p, q, tris[i], tris[i + 1], tris[i + 2], out Vector3 s, out Vector3 t);
                float d = (s - t).sqrMagnitude;
                if (d < best) { best = d; onSeg = s; onShape = t; }
            }
            return best;
        }

        internal virtual bool RaycastShape(Matrix4x4 m, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            // Sphere tracing against the shape's distance, for shapes without an exact test.
            t = 0f; normal = Vector3.zero;
            if (Closest(m, o, o, out _, out _, out bool inside) <= 0f || inside) return false;
            for (int i = 0; i < 128; i++)
            {
                Vector3 at = o + d * t;
                float gap = Closest(m, at, at, out _, out Vector3 onShape, out _);
                if (gap < 1E-4f) { normal = (at - onShape).sqrMagnitude > 1E-12f ? (at - onShape).normalized : -d; return true; }
                t += gap;
                if (t > max) return false;
            }
            return false;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The centre carried over, and the half size along each world axis summed from the matrix's absolute columns.
        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Vector3 h = size * 0.5f, e = default;
            for (int i = 0; i < 3; i++) e[i] = Mathf.Abs(m[i, 0]) * h.x + Mathf.Abs(m[i, 1]) * h.y + Mathf.Abs(m[i, 2]) * h.z;
            return new Bounds(m.MultiplyPoint3x4(center), 2f * e);
        }
        internal override bool Contains(Matrix4x4 m, Vector3 p)
        {
            Vector3 l = m.inverse.MultiplyPoint3x4(p) - center, h = size * 0.5f;
            return Mathf.Abs(l.x) < h.x && Mathf.Abs(l.y) < h.y && Mathf.Abs(l.z) < h.z;
        }
        internal override void Triangles(Matrix4x4 m, Bounds region, List<Vector3> tris)
        {
            Vector3[] c = Geometry.BoxCorners(m, center, size * 0.5f);
            foreach (int i in Geometry.BoxTriangles) tris.Add(c[i]);
        }
        internal override bool RaycastShape(Matrix4x4 m, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            Matrix4x4 inv = m.inverse;
            Vector3 lo = inv.MultiplyPoint3x4(o) - center, ld = inv.MultiplyVector(d), h = size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1E-12f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > max) return false;
            var n = Vector3.zero; n[axis] = sign;
            normal = inv.transpose.MultiplyVector(n).normalized;
            t = tMin;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Core(m, out Vector3 a, out _, out float r);
            return new Bounds(a, Vector3.one * (2f * r));
        }
        internal override bool Core(Matrix4x4 m, out Vector3 a, out Vector3 b, out float r)
        {
            a = b = m.MultiplyPoint3x4(center);
            r = radius * MaxAbs(m.lossyScale);
            return true;
        }
        internal override bool RaycastShape(Matrix4x4 m, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            Core(m, out Vector3 c, out _, out float r);
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > max) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;   // 0 = x, 1 = y, 2 = z

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Core(m, out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }
        internal override bool Core(Matrix4x4 m, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = m.lossyScale;
            float axisScale = Mathf.Abs(s[direction]);
            float side = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * side;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = ((Vector3)m.GetColumn(direction)).normalized;
            Vector3 c = m.MultiplyPoint3x4(center);
            a = c - axis * half; b = c + axis * half;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            if (sharedMesh == null) return base.WorldBounds(m);
            Bounds b = sharedMesh.bounds;
            return Geometry.BoundsOf(Geometry.BoxCorners(m, b.center, b.extents));
        }
        internal override void Triangles(Matrix4x4 m, Bounds region, List<Vector3> tris)
        {
            if (sharedMesh == null) return;
            Cache(m);
            if (m_World.Length == 0) return;
            region.Expand(0.01f);
            Vector3 rlo = region.min, rhi = region.max;
            Cell(rlo, out int x0, out int z0);
            Cell(rhi, out int x1, out int z1);
            m_Query++;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    List<int> cell = m_Cells[x * Grid + z];
                    if (cell == null) continue;
                    foreach (int t in cell)
                    {
                        if (m_Seen[t] == m_Query) continue;
                        m_Seen[t] = m_Query;
                        Vector3 a = m_World[3 * t], b = m_World[3 * t + 1], c = m_World[3 * t + 2];
                        Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
                        if (hi.x < rlo.x || lo.x > rhi.x || hi.y < rlo.y || lo.y > rhi.y || hi.z < rlo.z || lo.z > rhi.z) continue;
                        tris.Add(a); tris.Add(b); tris.Add(c);
                    }
                }
        }

        // The world-space triangles, kept while the pose and the mesh's arrays stay the same, listed per cell of a
        // grid over x and z so that a query reads only the triangles near its region.
        const int Grid = 32;
        Matrix4x4 m_Pose;
        Vector3[] m_Verts, m_World;
        int[][] m_Subs;
        List<int>[] m_Cells;
        int[] m_Seen;
        int m_Query;
        Bounds m_Extent;

        void Cache(Matrix4x4 m)
        {
            Vector3[] v = sharedMesh.VertexData;
            var subs = new List<int[]>(sharedMesh.SubMeshData);
            bool same = m_World != null && m == m_Pose && v == m_Verts && subs.Count == m_Subs.Length;
            for (int i = 0; same && i < subs.Count; i++) same = subs[i] == m_Subs[i];
            if (same) return;
            m_Pose = m; m_Verts = v; m_Subs = subs.ToArray();
            var world = new List<Vector3>();
            foreach (int[] sub in subs)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    world.Add(m.MultiplyPoint3x4(v[sub[i]])); world.Add(m.MultiplyPoint3x4(v[sub[i + 1]])); world.Add(m.MultiplyPoint3x4(v[sub[i + 2]]));
                }
            m_World = world.ToArray();
            m_Seen = new int[m_World.Length / 3];
            m_Cells = new List<int>[Grid * Grid];
            if (m_World.Length == 0) return;
            m_Extent = Geometry.BoundsOf(m_World);
            for (int t = 0; t < m_Seen.Length; t++)
            {
                Vector3 a = m_World[3 * t], b = m_World[3 * t + 1], c = m_World[3 * t + 2];
                Cell(Vector3.Min(a, Vector3.Min(b, c)), out int x0, out int z0);
                Cell(Vector3.Max(a, Vector3.Max(b, c)), out int x1, out int z1);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++) (m_Cells[x * Grid + z] ??= new List<int>()).Add(t);
            }
        }

        void Cell(Vector3 p, out int x, out int z)
        {
            Vector3 lo = m_Extent.min, size = m_Extent.size;
            x = size.x > 0f ? Mathf.Clamp((int)((p.x - lo.x) / size.x * Grid), 0, Grid - 1) : 0;
            z = size.z > 0f ? Mathf.Clamp((int)((p.z - lo.z) / size.z * Grid), 0, Grid - 1) : 0;
        }
        internal override bool RaycastShape(Matrix4x4 m, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            var region = new Bounds(o, Vector3.zero);
            region.Encapsulate(o + d * Mathf.Min(max, 1E6f));
            var tris = new List<Vector3>();
            Triangles(m, region, tris);
            for (int i = 0; i + 2 < tris.Count; i += 3)
                if (Geometry.RayTriangle(o, d, tris[i], tris[i + 1], tris[i + 2], out float ti) && ti < t && ti <= max)
                {
                    t = ti;
                    Vector3 n = Vector3.Cross(tris[i + 1] - tris[i], tris[i + 2] - tris[i]).normalized;
                    normal = Vector3.Dot(n, d) > 0f ? -n : n;
                }
            return t <= max;
        }
    }

}
