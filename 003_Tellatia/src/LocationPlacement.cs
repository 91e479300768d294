/*
 * Declares the location kinds and a serializable landing-zone setting placed and turned relative
 * to its location's own point and heading.
 */
using System;
using UnityEngine;

namespace Tellatia
{
    public enum LocationKind { Settlement, LandingZone, ScavCamp, Derelict, CrashSite, Dungeon }

    /// <summary>A location's landing zone at its own spot and way.</summary>
    [Serializable] public struct LocationZone
    {
        [Tooltip("Whether the location has a landing zone. Its id and name are the placement's.")]
        public bool Enabled;
        [Tooltip("Metres from the location's point, x (right) and z (forward), before the heading turns it.")]
        public Vector2 Offset;
        /// <summary>
        /// For example, a location heading of 90 and a zone heading of 30 make a re-entering ship
        /// face 120 degrees.
        /// </summary>
        [Tooltip("The way a ship re-entering here faces, degrees, added to the location's heading.")]
        public float Heading;
        [Tooltip("Whether it gets a landing marker. Its beacons it gets either way. Frontier Town's has none: a pad beside pads 2-4 would pass for a fifth town pad.")]
        public bool Marker;
        [Tooltip("Its flat ground (a circle), flattened to the terrain at its point.")]
        public LocationFootprint Footprint;
    }
}
