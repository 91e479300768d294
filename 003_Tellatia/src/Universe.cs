using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The universe as an asset (Resources/Universe): the galaxy's seed and shape, the authored star
    /// systems, and where a new pilot starts. <see cref="Locations"/> loads it and
    /// <see cref="Galaxy"/> builds the galaxy from it; the systems not authored here are generated.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Universe", fileName = "Universe")]
    public sealed class Universe : ScriptableObject
    {
        [Tooltip("Seeds the generated systems: one seed always gives the same galaxy.")]
        public int GalaxySeed = 1;

        [Tooltip("How many systems are generated around the authored ones (at most 1000).")]
        public int SystemCount = 120;

        [Tooltip("Light-years from the galaxy's centre to its edge.")]
        public float GalaxyRadius = 200f;

        [Tooltip("Light-years kept between two generated systems.")]
        public float MinSeparation = 10f;

        [Tooltip("Light-years kept clear of generated systems around each authored one.")]
        public float ClusterClearance = 14f;

        [Tooltip("The authored systems, ids 1 to 99,999. System 1 is home unless the start says otherwise.")]
        public List<StarSystem> Systems = new();

        [Tooltip("Where a new pilot wakes: a placement on one of the authored planets.")]
        public LocationPlacement Start;
    }
}
