using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One stretch of ground that is forced flat: a circle or an oriented box. A plain value type so that
    /// checking many of them stays cheap and allocation-free.
    /// </summary>
    public readonly struct ClearArea
    {
        public readonly string Name;

        /// <summary>
        /// The footprint centre, spawn-relative ground metres.
        /// </summary>
        public readonly Vector2 Center;

        /// <summary>
        /// The half width and half depth, metres. Unused (zero) for a circle.
        /// </summary>
        public readonly Vector2 HalfExtents;

        /// <summary>
        /// The radius, metres. Zero for an oriented box.
        /// </summary>
        public readonly float Radius;

        /// <summary>
        /// The box heading, degrees.
        /// </summary>
        public readonly float Heading;

        /// <summary>
        /// Cached at construction so each overlap test rotates without calling trigonometry again.
        /// </summary>
        private readonly float _cos;
        private readonly float _sin;

        private ClearArea(string name, Vector2 center, Vector2 halfExtents, float radius, float heading)
        {
            Name = name;
            Center = center;
            HalfExtents = halfExtents;
            Radius = radius;
            Heading = heading;
            // A zero heading takes exact values, so an unrotated box is never touched by rounding
            // in Cos and Sin.
            if (heading == 0f)
            {
                _cos = 1f;
                _sin = 0f;
            }
            else
            {
                _cos = Mathf.Cos(heading * Mathf.Deg2Rad);
                _sin = Mathf.Sin(heading * Mathf.Deg2Rad);
            }
        }

        public static ClearArea Circle(string name, Vector2 center, float radius)
        {
            return new ClearArea(name, center, Vector2.zero, radius, 0f);
        }

        public static ClearArea Box(string name, Vector2 center, Vector2 halfExtents, float heading = 0f)
        {
            return new ClearArea(name, center, halfExtents, 0f, heading);
        }

        /// <summary>
        /// A box is built with radius zero, so any area with a positive radius counts as a circle;
        /// a circle made with radius zero or less is treated as a box with zero extents.
        /// </summary>
        public bool IsCircle
        {
            get { return Radius > 0f; }
        }

        /// <summary>
        /// Whether the ground at <paramref name="xz"/>, swollen by <paramref name="radius"/>, meets the
        /// area. A point inside a box's footprint always counts.
        /// </summary>
        public bool Overlaps(Vector2 xz, float radius)
        {
            if (IsCircle)
            {
                return (xz - Center).sqrMagnitude < (Radius + radius) * (Radius + radius);
            }

            float x = xz.x - Center.x;
            float z = xz.y - Center.y;
            // Turns the offset into the box's own axes, where the footprint is axis-aligned.
            if (Heading != 0f)
            {
                float rotatedX = x * _cos - z * _sin;
                z = x * _sin + z * _cos;
                x = rotatedX;
            }

            // Distance past each edge, zero while inside along that axis.
            float overX = Mathf.Max(0f, Mathf.Abs(x) - HalfExtents.x);
            float overZ = Mathf.Max(0f, Mathf.Abs(z) - HalfExtents.y);
            // The second clause keeps a point inside the footprint counting when the swell radius
            // is zero, since a strict compare against zero is never true.
            return overX * overX + overZ * overZ < radius * radius
                || (overX <= 0f && overZ <= 0f);
        }

        /// <summary>
        /// Whether the area reaches a rect in the plane. A rotated box is tested by its axis-aligned
        /// bounds.
        /// </summary>
        public bool Overlaps(Rect rect)
        {
            // A box has no rounded reach, so it must touch the rect within its extents, with
            // equality counting.
            float reach = IsCircle ? Radius : 0f;
            // A heading widens the box's axis-aligned bounds; for example a 10 by 4 half extent at
            // 90 degrees becomes 4 by 10.
            Vector2 extent = IsCircle
                ? Vector2.zero
                : Heading == 0f
                    ? HalfExtents
                    : new Vector2(
                        Mathf.Abs(_cos) * HalfExtents.x + Mathf.Abs(_sin) * HalfExtents.y,
                        Mathf.Abs(_sin) * HalfExtents.x + Mathf.Abs(_cos) * HalfExtents.y);

            float overX = Mathf.Max(0f,
                Mathf.Abs(Center.x - rect.center.x) - rect.width * 0.5f - extent.x);
            float overZ = Mathf.Max(0f,
                Mathf.Abs(Center.y - rect.center.y) - rect.height * 0.5f - extent.y);
            // The compare is inclusive so a box or circle that only touches the rect edge still
            // counts.
            return overX * overX + overZ * overZ <= reach * reach;
        }

        public override string ToString()
        {
            return IsCircle
                ? $"{Name} (circle r {Radius:0} at {Center.x:0}, {Center.y:0})"
                : $"{Name} (box {HalfExtents.x * 2f:0} by {HalfExtents.y * 2f:0} at {Center.x:0}, {Center.y:0})";
        }
    }
}
