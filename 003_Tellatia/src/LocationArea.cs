using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One marked area within a Location: a shaped outline at the place's heading.
    /// </summary>
    [Serializable] public struct LocationArea
    {
        /// <summary>
        /// A free label for the area.
        /// </summary>
        public string Name;
        /// <summary>
        /// The shape picks which size field below is read.
        /// </summary>
        public FootprintShape Shape;

        [Tooltip("Its centre: metres from the location's point, x (right) and z (forward), before the heading turns it.")]
        public Vector2 Center;
        /// <summary>
        /// Read only for a circle; must be zero or more.
        /// </summary>
        [Min(0)] public float Radius;                // circle
        /// <summary>
        /// Read only for a rectangle: half the width and half the depth, so the full size is twice
        /// these.
        /// </summary>
        public Vector2 HalfExtents;                  // rectangle
    }
}
