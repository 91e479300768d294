using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A planet's ground as a recipe of noise layers: broad hills, fine detail, ridges and
    /// craters, each with its feature size and height in metres. A scale or height of 0 leaves
    /// its layer out. A value type: a variation scales a copy and the biome's recipe is never
    /// touched. <see cref="Noise"/> is pure maths (no engine state), so chunk builds on worker
    /// threads may call it.
    /// </summary>
    [Serializable]
    public struct TerrainShape
    {
        [Tooltip("Metres across one broad hill.")]
        public float BaseScale;
        [Tooltip("Metres from the lowest to the highest broad hill.")]
        public float BaseAmplitude;
        [Tooltip("Metres across one bump of the fine detail.")]
        public float DetailScale;
        [Tooltip("Metres from the lowest to the highest bump of the fine detail.")]
        public float DetailAmplitude;
        [Tooltip("Metres between two ridges.")]
        public float RidgeScale;
        [Tooltip("Metres a ridge's crest stands above the ground between ridges.")]
        public float RidgeAmplitude;
        [Tooltip("Metres of the cell each crater may fall in; a crater is at most 0.4 of it across its bowl.")]
        public float CraterScale;
        [Tooltip("Metres a crater's floor lies below its rim.")]
        public float CraterDepth;

        /// <summary>Rolling ground with no ridges or craters: what a planet without a biome gets.</summary>
        public static readonly TerrainShape Gentle = new TerrainShape
        {
            BaseScale = 400f,
            BaseAmplitude = 12f,
            DetailScale = 60f,
            DetailAmplitude = 1.5f,
        };

        /// <summary>A crater's rim stands this share of its depth above the ground around it.</summary>
        const float RimShare = 0.2f;

        /// <summary>
        /// The ground's height, metres, at (x, z) on the planet whose terrain seed is
        /// <paramref name="seed"/>. The same arguments always give the same height.
        /// </summary>
        public float Noise(int seed, float x, float z)
        {
            float height = 0f;
            // Each layer draws from its own stream of the seed, so its hills never line up with
            // another layer's.
            if (BaseScale > 0f && BaseAmplitude != 0f)
                height += Gradient(Stream(seed, 1), x / BaseScale, z / BaseScale) * BaseAmplitude * 0.5f;
            if (DetailScale > 0f && DetailAmplitude != 0f)
                height += Gradient(Stream(seed, 2), x / DetailScale, z / DetailScale) * DetailAmplitude * 0.5f;
            if (RidgeScale > 0f && RidgeAmplitude != 0f)
            {
                // Ridged noise: the crests are where the gradient noise crosses zero.
                float r = 1f - Mathf.Abs(Gradient(Stream(seed, 3), x / RidgeScale, z / RidgeScale));
                height += r * r * RidgeAmplitude;
            }
            if (CraterScale > 0f && CraterDepth != 0f)
                height += Craters(Stream(seed, 4), x / CraterScale, z / CraterScale) * CraterDepth;
            return height;
        }

        /// <summary>
        /// Gradient noise at a point in lattice units, about -1 to 1: each lattice corner carries
        /// one of eight directions picked by its hash, blended with a quintic fade.
        /// </summary>
        static float Gradient(uint seed, float x, float z)
        {
            int x0 = Mathf.FloorToInt(x);
            int z0 = Mathf.FloorToInt(z);
            float fx = x - x0;
            float fz = z - z0;
            float n00 = Corner(Hash(seed, x0, z0), fx, fz);
            float n10 = Corner(Hash(seed, x0 + 1, z0), fx - 1f, fz);
            float n01 = Corner(Hash(seed, x0, z0 + 1), fx, fz - 1f);
            float n11 = Corner(Hash(seed, x0 + 1, z0 + 1), fx - 1f, fz - 1f);
            float u = Fade(fx);
            float v = Fade(fz);
            // Eight unit directions reach at most about 0.71 between corners: scaled up to about 1.
            return Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), v) * 1.41f, -1f, 1f);
        }

        /// <summary>One corner's contribution: the offset to it along its direction.</summary>
        static float Corner(uint hash, float dx, float dz)
        {
            switch (hash & 7u)
            {
                case 0: return dx;
                case 1: return -dx;
                case 2: return dz;
                case 3: return -dz;
                case 4: return (dx + dz) * 0.7071f;
                case 5: return (dx - dz) * 0.7071f;
                case 6: return (-dx + dz) * 0.7071f;
                default: return (-dx - dz) * 0.7071f;
            }
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        /// <summary>
        /// Craters in cell units, as a share of the depth: -1 + rim at a floor's centre, the rim's
        /// share at its edge, falling to 0 at twice its radius. Every other cell holds one, at a
        /// jittered point, so the 3 by 3 cells around a point hold every crater that reaches it.
        /// </summary>
        static float Craters(uint seed, float x, float z)
        {
            int cx = Mathf.FloorToInt(x);
            int cz = Mathf.FloorToInt(z);
            float sum = 0f;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    uint h = Hash(seed, cx + i, cz + j);
                    if ((h & 1u) == 0u) continue;
                    // The centre stays 0.2 to 0.8 into its cell and the radius 0.1 to 0.2 cells, so
                    // the rim's fall (out to twice the radius) never leaves the 3 by 3 cells.
                    float px = cx + i + 0.2f + 0.6f * Unit(h >> 8);
                    float pz = cz + j + 0.2f + 0.6f * Unit(Hash(h, cx + i, cz + j) >> 8);
                    float radius = 0.1f + 0.1f * Unit(Hash(h, cz + j, cx + i) >> 8);
                    float dx = x - px;
                    float dz = z - pz;
                    float d = Mathf.Sqrt(dx * dx + dz * dz) / radius;
                    if (d >= 2f) continue;
                    if (d < 1f) sum += d * d - 1f + RimShare;
                    else
                    {
                        float fall = 2f - d;
                        sum += RimShare * fall * fall;
                    }
                }
            return sum;
        }

        /// <summary>24 bits of a hash as 0 to 1.</summary>
        static float Unit(uint bits) => (bits & 0xFFFFFFu) / 16777215f;

        /// <summary>The seed of one layer: the planet's seed mixed with the layer's number.</summary>
        static uint Stream(int seed, uint layer) => Mix(unchecked((uint)seed * 0x9E3779B1u + layer * 0x85EBCA77u));

        /// <summary>A lattice point's hash: x and z mixed in one after the other.</summary>
        static uint Hash(uint seed, int x, int z)
        {
            unchecked
            {
                uint h = Mix(seed ^ ((uint)x * 0xC2B2AE3Du));
                return Mix(h ^ ((uint)z * 0x27D4EB2Fu));
            }
        }

        /// <summary>A 32-bit finaliser: every input bit reaches every output bit.</summary>
        static uint Mix(uint h)
        {
            unchecked
            {
                h ^= h >> 16;
                h *= 0x7FEB352Du;
                h ^= h >> 15;
                h *= 0x846CA68Bu;
                h ^= h >> 16;
                return h;
            }
        }
    }
}
