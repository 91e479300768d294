using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// How far a generated planet may stray from its biome (<see cref="PlanetVariation"/> draws
    /// within these): factor ranges for the terrain and the fog, and degrees for the hue and the sun.
    /// </summary>
    [Serializable]
    public sealed class BiomeVariation
    {
        [Tooltip("Factor on every feature size of the terrain, from x to y.")]
        public Vector2 ScaleRange = new Vector2(0.85f, 1.15f);

        [Tooltip("Factor on the terrain's heights and crater depth, from x to y.")]
        public Vector2 AmplitudeRange = new Vector2(0.8f, 1.2f);

        [Tooltip("Factor on the height of the ridges, from x to y.")]
        public Vector2 RidgeRange = new Vector2(0.8f, 1.2f);

        [Tooltip("Factor on the fog's density, from x to y.")]
        public Vector2 FogRange = new Vector2(0.8f, 1.2f);

        [Tooltip("Degrees the surface colours may turn through, either way.")]
        public float HueShift = 6f;

        [Tooltip("Degrees the sun may stand higher or lower than the biome's.")]
        public float SunElevation = 10f;

        [Tooltip("How strongly the host star's colour tints the sun: 0 not at all, 1 fully.")]
        [Range(0f, 1f)]
        public float StarTint = 0.5f;
    }
}
