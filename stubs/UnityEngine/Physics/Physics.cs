// Stand-in for Unity's 3D physics queries: Physics, PhysicsScene, RaycastHit, LayerMask, QueryTriggerInteraction.
// Rays, sweeps and overlaps are tested against the colliders' shapes (boxes, spheres, capsules, mesh triangles);
// rigidbodies integrate their velocity each fixed step and stop at colliders they move into (Rigidbody.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            // Only the built-in layers 0, 1, 2, 4 and 5 have names in this stub, so NameToLayer
            // gives -1 for a project's own layers until SetName is called for them. Unity instead
            // reads every layer name from the project's tag and layer settings.
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        internal static void SetName(int layer, string name) => s_Names[layer] = name;
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        internal int m_Handle;

        /// <summary>
        /// This stub always returns true, whatever the handle. Unity instead reports false for a
        /// physics scene that does not exist or has been unloaded.
        /// </summary>
        public bool IsValid() => true;

        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Physics.Cast(m_Handle, origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Physics.Cast(m_Handle, origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), raycastHits);

        public bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Physics.Cast(m_Handle, origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Physics.Cast(m_Handle, origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Physics.Cast(m_Handle, point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public int CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Physics.Cast(m_Handle, point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);


        public int OverlapCapsule(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = Physics.AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Physics.OverlapCore(m_Handle, point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = Physics.AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Physics.OverlapBoxCore(m_Handle, center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (RaycastHit h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.m_Handle != b.m_Handle;
        public bool Equals(PhysicsScene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is PhysicsScene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        internal static readonly List<Vector3> s_TriBuffer = new List<Vector3>();
        internal static readonly bool[,] s_IgnoredLayers = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static PhysicsScene defaultPhysicsScene => default;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => s_IgnoredLayers[layer1, layer2] = s_IgnoredLayers[layer2, layer1] = ignore;

        // How deep collider A (a sphere or capsule, at the given pose) sinks into B, and the way out of it.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            Matrix4x4 ma = Matrix4x4.TRS(positionA, rotationA, colliderA.transform.lossyScale);
            Matrix4x4 mb = Matrix4x4.TRS(positionB, rotationB, colliderB.transform.lossyScale);
            // This stub returns false with zero direction and distance whenever colliderA.Core
            // reports no segment. Unity's ComputePenetration also accepts box and convex mesh
            // colliders as the first collider.
            if (!colliderA.Core(ma, out Vector3 a0, out Vector3 a1, out float ra)) return false;
            if (colliderB.Core(mb, out Vector3 b0, out Vector3 b1, out float rb))
            {
                Geometry.SegmentSegment(a0, a1, b0, b1, out Vector3 ca, out Vector3 cb);
                float d = (ca - cb).magnitude;
                if (d >= ra + rb) return false;
                direction = d > 1E-6f ? (ca - cb) / d : Vector3.up;
                distance = ra + rb - d;
                return true;
            }
            float gap = colliderB.Closest(mb, a0, a1, out Vector3 onSeg, out Vector3 onShape, out bool inside);
            if (!inside)
            {
                if (gap >= ra) return false;
                direction = gap > 1E-6f ? (onSeg - onShape) / gap : Vector3.up;
                distance = ra - gap;
                return true;
            }
            if (colliderB is BoxCollider box)
            {
                // The segment's deepest point leaves by the nearest face.
                Matrix4x4 inv = mb.inverse;
                Vector3 h = box.size * 0.5f, scale = colliderB.transform.lossyScale;
                float best = float.PositiveInfinity;
                foreach (Vector3 p in new[] { a0, a1, (a0 + a1) * 0.5f })
                {
                    Vector3 l = inv.MultiplyPoint3x4(p) - box.center;
                    for (int i = 0; i < 3; i++)
                    {
                        float pen = (h[i] - Mathf.Abs(l[i])) * Mathf.Abs(scale[i]);
                        if (pen < 0f || pen >= best) continue;
                        best = pen;
                        Vector3 n = Vector3.zero; n[i] = l[i] >= 0f ? 1f : -1f;
                        direction = (rotationB * n).normalized;
                    }
                }
                if (float.IsPositiveInfinity(best)) return false;
                distance = best + ra;
                return true;
            }
            // This stub reports no penetration when the segment of A lies inside a collider B that
            // is not a box. Unity computes a separation for any supported pair.
            return false;
        }

        static bool Accept(Collider c, int handle, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_Destroyed || !c.m_Enabled || c.m_GameObject == null || !c.m_GameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.m_GameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return c.m_GameObject.scene.GetPhysicsScene().m_Handle == handle;
        }

        static IEnumerable<Collider> Candidates(int handle, int layerMask, QueryTriggerInteraction q)
        {
            s_Colliders.RemoveAll(c => c.m_Destroyed);
            foreach (Collider c in s_Colliders.ToArray()) if (Accept(c, handle, layerMask, q)) yield return c;
        }

        // A ray (radius 0), sphere (p0 == p1) or capsule swept along the direction; colliders it starts inside are not hit.
        internal static List<RaycastHit> Cast(int handle, Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1E-9f || !(maxDistance >= 0f)) return hits;
            Vector3 dir = direction / len;
            float reach = Mathf.Min(maxDistance, 1E6f);
            var region = new Bounds(p0, Vector3.zero);
            region.Encapsulate(p1); region.Encapsulate(p0 + dir * reach); region.Encapsulate(p1 + dir * reach);
            region.Expand(2f * radius + 0.01f);
            foreach (Collider c in Candidates(handle, layerMask, q))
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                if (!region.Intersects(c.WorldBounds(m))) continue;
                if (radius <= 0f && p0 == p1)
                {
                    if (c.RaycastShape(m, p0, dir, maxDistance, out float t, out Vector3 n))
                        hits.Add(new RaycastHit { m_Collider = c, point = p0 + dir * t, normal = n, distance = t });
                    continue;
                }
                if (Sweep(c, m, p0, p1, radius, dir, maxDistance, region, out float dist, out Vector3 point, out Vector3 normal))
                    hits.Add(new RaycastHit { m_Collider = c, point = point, normal = normal, distance = dist });
            }
            return hits;
        }

        // Conservative advancement: step the shape forward by its distance to the collider until they touch.
        static bool Sweep(Collider c, Matrix4x4 m, Vector3 p0, Vector3 p1, float r, Vector3 dir, float max, Bounds region,
            out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            float gap = Gap(c, m, p0, p1, region, out Vector3 onSeg, out Vector3 onShape, out bool inside) - r;
            if (inside || gap <= 0f) return false;
            // This stub gives up after 100 advancement steps and reports no hit. A shape closing
            // in slowly, such as one grazing a surface at a shallow angle, can therefore miss a
            // collider that Unity's sweep would report.
            for (int i = 0; i < 100; i++)
            {
                if (gap < 1E-4f)
                {
                    point = onShape;
                    normal = (onSeg - onShape).sqrMagnitude > 1E-12f ? (onSeg - onShape).normalized : -dir;
                    return true;
                }
                t += gap;
                if (t > max) return false;
                gap = Gap(c, m, p0 + dir * t, p1 + dir * t, region, out onSeg, out onShape, out inside) - r;
                if (inside) gap = 0f;
            }
            return false;
        }

        static float Gap(Collider c, Matrix4x4 m, Vector3 p, Vector3 q, Bounds region, out Vector3 onSeg, out Vector3 onShape, out bool inside) =>
            c.Core(m, out _, out _, out _) ? c.Closest(m, p, q, out onSeg, out onShape, out inside)
                : c.ClosestTriangles(m, p, q, region, out onSeg, out onShape, out inside);

        internal static List<Collider> OverlapCore(int handle, Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            var region = new Bounds(p0, Vector3.zero);
            region.Encapsulate(p1);
            region.Expand(2f * radius);
            foreach (Collider c in Candidates(handle, layerMask, q))
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                if (!region.Intersects(c.WorldBounds(m))) continue;
                float gap = Gap(c, m, p0, p1, region, out _, out _, out bool inside);
                if (inside || gap <= radius) found.Add(c);
            }
            return found;
        }

        internal static List<Collider> OverlapBoxCore(int handle, Vector3 center, Vector3 half, Quaternion rotation, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            Matrix4x4 qm = Matrix4x4.TRS(center, rotation, Vector3.one);
            Vector3[] box = Geometry.BoxCorners(qm, Vector3.zero, half);
            Bounds region = Geometry.BoundsOf(box);
            Vector3[] qa = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            foreach (Collider c in Candidates(handle, layerMask, q))
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                if (!region.Intersects(c.WorldBounds(m))) continue;
                bool hit = false;
                if (c.Core(m, out Vector3 a, out Vector3 b, out float r))
                {
                    var tris = new List<Vector3>();
                    foreach (int i in Geometry.BoxTriangles) tris.Add(box[i]);
                    Matrix4x4 inv = qm.inverse;
                    bool In(Vector3 p) { Vector3 l = inv.MultiplyPoint3x4(p); return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z; }
                    hit = In(a) || In(b);
                    for (int i = 0; !hit && i < tris.Count; i += 3)
                    {
                        Geometry.SegmentTriangle(a, b, tris[i], tris[i + 1], tris[i + 2], out Vector3 s, out Vector3 t);
                        hit = (s - t).magnitude <= r;
                    }
                }
                else
                {
                    var tris = new List<Vector3>();
                    c.Triangles(m, region, tris);
                    if (c is BoxCollider bc)
                    {
                        Vector3[] other = Geometry.BoxCorners(m, bc.center, bc.size * 0.5f);
                        Vector3[] ca = { m.GetColumn(0), m.GetColumn(1), m.GetColumn(2) };
                        var axes = new List<Vector3>(qa); axes.AddRange(ca);
                        foreach (Vector3 x in qa) foreach (Vector3 y in ca) axes.Add(Vector3.Cross(x, y));
                        hit = Geometry.Overlap(box, other, axes.ToArray());
                    }
                    else
                        for (int i = 0; !hit && i + 2 < tris.Count; i += 3)
                        {
                            Vector3[] tri = { tris[i], tris[i + 1], tris[i + 2] };
                            var axes = new List<Vector3>(qa) { Vector3.Cross(tri[1] - tri[0], tri[2] - tri[0]) };
                            foreach (Vector3 x in qa) { axes.Add(Vector3.Cross(x, tri[1] - tri[0])); axes.Add(Vector3.Cross(x, tri[2] - tri[1])); axes.Add(Vector3.Cross(x, tri[0] - tri[2])); }
                            hit = Geometry.Overlap(box, tri, axes.ToArray());
                        }
                }
                if (hit) found.Add(c);
            }
            return found;
        }

        // One fixed step for every awake, non-kinematic rigidbody.
        internal static void Step(float dt)
        {
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            foreach (Rigidbody rb in s_Bodies.ToArray())
                if (rb.m_GameObject.activeInHierarchy) rb.Integrate(dt);
        }

        internal static void Reset()
        {
            s_Colliders.Clear(); s_Bodies.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }
    }
}
