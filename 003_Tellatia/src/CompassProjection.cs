using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The compass projection is screen-independent, so it lives apart from the
    /// visuals and can be checked without a UI.
    /// </summary>
    public static class CompassProjection
    {
        /// <summary>Bearing in degrees, clockwise from north: 0 north, 90 east, 180 south, 270 west.</summary>
        public static float Bearing(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            // Atan2(x, z) measures from +z toward +x, which makes the bearing clockwise from
            // north. Repeat folds the negative half into range: delta (-1, 0, 0) gives -90,
            // returned as 270. Identical points return 0.
            return Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 360f);
        }

        /// <summary>Ground distance by default; the compass works on the flat plane.</summary>
        public static float Distance(Vector3 from, Vector3 to, bool flat = true)
        {
            var delta = to - from;
            if (!flat) return delta.magnitude;
            // Height is ignored: a delta of (3, 10, 4) gives 5.
            return new Vector2(delta.x, delta.z).magnitude;
        }
    }
}
