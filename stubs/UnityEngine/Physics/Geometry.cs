// Stand-in engine internals: closest-point and intersection routines used by the physics queries.
using System;

namespace UnityEngine
{
    internal static class Geometry
    {
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1E-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // Closest points of segments p1q1 and p2q2.
        internal static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1E-12f && e <= 1E-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1E-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1E-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Two-sided ray/triangle test; t is the distance along the unit direction.
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            if (MathF.Abs(det) < 1E-10f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = inv * Vector3.Dot(s, h);
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = inv * Vector3.Dot(d, q);
            if (v < 0f || u + v > 1f) return false;
            t = inv * Vector3.Dot(e2, q);
            return t >= 0f;
        }

        // Closest points of segment pq and triangle abc (equal points when the segment pierces it).
        internal static void SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSeg, out Vector3 onTri)
        {
            Vector3 d = q - p;
            float len = d.magnitude;
            if (len > 1E-6f && RayTriangle(p, d / len, a, b, c, out float t) && t <= len) { onSeg = onTri = p + d / len * t; return; }
            onSeg = p; onTri = ClosestOnTriangle(p, a, b, c);
            float best = (onSeg - onTri).sqrMagnitude;
            Vector3 tq = ClosestOnTriangle(q, a, b, c);
            if ((q - tq).sqrMagnitude < best) { onSeg = q; onTri = tq; best = (q - tq).sqrMagnitude; }
            Try(p, q, a, b, ref onSeg, ref onTri, ref best);
            Try(p, q, b, c, ref onSeg, ref onTri, ref best);
            Try(p, q, c, a, ref onSeg, ref onTri, ref best);
        }

        static void Try(Vector3 p, Vector3 q, Vector3 e0, Vector3 e1, ref Vector3 onSeg, ref Vector3 onTri, ref float best)
        {
            SegmentSegment(p, q, e0, e1, out Vector3 c1, out Vector3 c2);
            float sq = (c1 - c2).sqrMagnitude;
            if (sq < best) { best = sq; onSeg = c1; onTri = c2; }
        }

        // Separating-axis test of two convex point sets over the given axes.
        internal static bool Overlap(Vector3[] a, Vector3[] b, Vector3[] axes)
        {
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1E-10f) continue;
                Project(a, axis, out float amin, out float amax);
                Project(b, axis, out float bmin, out float bmax);
                if (amax < bmin || bmax < amin) return false;
            }
            return true;
        }

        static void Project(Vector3[] pts, Vector3 axis, out float min, out float max)
        {
            min = float.PositiveInfinity; max = float.NegativeInfinity;
            foreach (Vector3 p in pts) { float d = Vector3.Dot(p, axis); if (d < min) min = d; if (d > max) max = d; }
        }

        internal static Vector3[] BoxCorners(Matrix4x4 m, Vector3 center, Vector3 half)
        {
            var pts = new Vector3[8];
            for (int i = 0; i < 8; i++)
                pts[i] = m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return pts;
        }

        static readonly int[] s_BoxTris = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        internal static int[] BoxTriangles => s_BoxTris;

        internal static Bounds BoundsOf(Vector3[] pts)
        {
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (Vector3 p in pts) b.Encapsulate(p);
            return b;
        }
    }
}
