/*
 * Holds the reasons an authored settlement can give up its automatic pick, and the per-zone
 * landing dressing. The dressing is a marker on the zone's flat ground, a ring of beacon posts
 * around it, blinking lamps on the beacons and optional beams rising from them.
 */
using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>Why an authored settlement yielded its auto-pick.</summary>
    public enum SettlementRejection { None, Edge, Authored, Relief, Spacing }

    /// <summary>
    /// Per-zone landing dressing: a marker and beacons the player sees arriving above a zone.
    /// </summary>
    [Serializable] public struct ZoneDressing
    {
        /// <summary>
        /// With no marker set, the zone is dressed with beacons alone.
        /// </summary>
        [Tooltip("The landing marker, centred on the zone's flat ground and facing the zone's heading: something a ship can land on and a player can walk on (its colliders are built on every role). Empty: beacons only.")]
        public GameObject Marker;
        [Tooltip("Uniform scale of the marker.")] public float MarkerScale;
        [Tooltip("A beacon post, drawn on clients only (no collider).")] public GameObject Beacon;
        public float BeaconScale;
        /// <summary>
        /// The count and the radius together lay the beacons out in a ring around the zone's point.
        /// </summary>
        [Tooltip("How many beacons stand round the marker, and how far (metres) from the zone's point.")]
        public int BeaconCount;
        public float BeaconRadius;
        /// <summary>
        /// Each zone gets its own copy of this material, so one zone's blinking leaves the other
        /// zones and the shared asset untouched.
        /// </summary>
        [Tooltip("The lamp on top of each beacon: an emissive material whose _EmissionColor and _BaseColor are driven by the blink (a copy per zone, freed with it).")]
        public Material Lamp;
        /// <summary>
        /// For example, a lamp colour of intensity 4 gives beams that peak at 0.4.
        /// </summary>
        [Tooltip("Colour of the lamps when lit (HDR: above 1 glows). The beams are a tenth of it at their brightest, so a hazy planet needs brighter lamps.")]
        [ColorUsage(false, true)] public Color LampColor;
        [Tooltip("Seconds per blink.")] public float BlinkPeriod;
        /// <summary>
        /// Leaving this empty turns beams off without touching the beacons or lamps.
        /// </summary>
        [Tooltip("A soft beam of light rising from each beacon, so the zone can be picked out from the air: an additive material (tinted with the lamp colour, a copy per zone, freed with it). Empty: no beams.")]
        public Material Beam;
        [Tooltip("Height and width (metres) of each beam.")] public float BeamHeight;
        public float BeamWidth;
    }
}
