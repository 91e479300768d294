/*
 * Holds one world kind's settings as a Unity asset, with defaults the inspector shows on a new
 * asset: terrain shape and how far a planet may stray from it, sky and fog, sun and ambient light,
 * post-processing, how the planet looks from space, ground beyond the streamed chunks, content
 * tables, wind, wildlife calls and weather. It is plain data with no methods, so each value takes
 * effect only where other code reads it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// What a kind of world looks like and what grows on it, as an asset under Resources/Biomes:
    /// its terrain's shape and how far a generated planet may vary it, its sky, fog, sun and
    /// ambient light, its ground beyond the streamed chunks, its scatter, resource nodes,
    /// settlements, landing-zone dressing, wind and weather.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Planet Biome", fileName = "Biome")]
    public sealed class PlanetBiome : ScriptableObject
    {
        /// <summary>
        /// Starts from the Gentle preset; Variation sets how far a generated planet may move away
        /// from it.
        /// </summary>
        [Header("Terrain")]
        [Tooltip("The ground's shape: its noise layers' sizes and heights, in metres.")]
        public TerrainShape Terrain = TerrainShape.Gentle;

        [Tooltip("How far a generated planet of this biome strays from it.")]
        public BiomeVariation Variation = new BiomeVariation();

        [Header("Sky and fog")]
        [Tooltip("The sky material. Empty: the scene's fallback sky.")]
        public Material Skybox;

        [Tooltip("The camera's clear colour, seen where there is no sky material.")]
        public Color SkyColor = new Color(0.52f, 0.68f, 0.86f);

        [Tooltip("The fog's colour.")]
        public Color FogColor = new Color(0.7f, 0.76f, 0.82f);

        /// <summary>
        /// The default 0.002 is a light haze; larger values thicken the fog quickly, since density
        /// is squared in the falloff.
        /// </summary>
        [Tooltip("Exponential-squared fog density. 0 turns the fog off.")]
        public float FogDensity = 0.002f;

        /// <summary>
        /// Left at its default of 0, so a new biome keeps the scene's clip distance.
        /// </summary>
        [Tooltip("The camera's far clip plane, metres. 0: the scene's.")]
        public float CameraFarClip;

        [Header("Sun and light")]
        [Tooltip("The sun's colour before the host star tints it.")]
        public Color SunColor = new Color(1f, 0.96f, 0.88f);

        /// <summary>
        /// The default (50, 30) puts the sun 50° above the horizon, 30° round from the heading
        /// origin.
        /// </summary>
        [Tooltip("The sun's elevation (x) and heading (y), degrees.")]
        public Vector2 SunAngles = new Vector2(50f, 30f);

        /// <summary>
        /// Has no tooltip; the default of 1.2 is a little brighter than 1.
        /// </summary>
        public float SunIntensity = 1.2f;

        /// <summary>
        /// Range limits the inspector slider to 0–1; a value written from code is not clamped.
        /// </summary>
        [Range(0f, 1f)]
        public float ShadowStrength = 0.8f;

        /// <summary>
        /// The three ambient colours run from a bluish sky through a grey horizon to a brownish
        /// ground, getting darker going down.
        /// </summary>
        [Tooltip("Trilight ambient: from above, from the horizon and from below.")]
        public Color AmbientSky = new Color(0.55f, 0.62f, 0.72f);
        public Color AmbientEquator = new Color(0.45f, 0.47f, 0.5f);
        public Color AmbientGround = new Color(0.3f, 0.28f, 0.26f);

        /// <summary>
        /// Left at 1 by default, so reflections keep their full strength.
        /// </summary>
        public float ReflectionIntensity = 1f;

        [Tooltip("How dark the shade side of the lit materials is, 0 to 1.")]
        [Range(0f, 1f)]
        public float ShadeDarken = 0.35f;

        [Tooltip("The post-processing profile. Empty turns the look volume off.")]
        public VolumeProfile Look;

        [Header("Seen from space")]
        [Tooltip("The planet's sphere from its system's space.")]
        public Color SphereColor = new Color(0.45f, 0.6f, 0.5f);

        [Header("Far ground")]
        [Tooltip("Metres out to which a coarse ground is drawn beyond the streamed chunks. 0: none.")]
        public float DistantRadius;

        [Tooltip("The far ground's material. Empty: a plain one.")]
        public Material GroundMaterial;

        /// <summary>
        /// Defaults to 0, so nothing sinks until a depth is set.
        /// </summary>
        [Tooltip("Metres the far ground and far scatter sink near the eye, so they never poke through the chunks.")]
        public float DistantSink;

        /// <summary>
        /// Defaults to 0, so no far collider scatter is drawn until a reach is set.
        /// </summary>
        [Tooltip("Metres out to which collider scatter is drawn beyond the streamed chunks. 0: none.")]
        public float FarScatterReach;

        [Header("Content")]
        [Tooltip("The props scattered over the ground.")]
        public ScatterTable Scatter;

        [Tooltip("The mineable resource nodes. Empty: none.")]
        public ResourceNodeTable ResourceNodes;

        [Tooltip("Procedural settlements' rules for the planets of this biome that have none of their own.")]
        public SettlementRules Settlements;

        [Tooltip("The marker and beacons over each landing zone.")]
        public ZoneDressing Zones;

        [Header("Weather")]
        public BiomeWind Wind = BiomeWind.Soft;

        [Tooltip("The wildlife heard now and then outside a town.")]
        public BiomeCalls Calls = BiomeCalls.None;
        public BiomeWeather Weather = BiomeWeather.None;

        /// <summary>
        /// The default of 1 gives full weather; it has no Range attribute, so the inspector takes
        /// values outside 0 to 1.
        /// </summary>
        [Tooltip("How heavy the weather is, 0 to 1.")]
        public float WeatherAmount = 1f;

        /// <summary>
        /// The alpha of 0.55 makes the default dust partly see-through.
        /// </summary>
        [Tooltip("The dust a ship raises near the ground.")]
        public Color DustColor = new Color(0.92f, 0.94f, 0.98f, 0.55f);
    }
}
