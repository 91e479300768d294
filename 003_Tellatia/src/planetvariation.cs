using UnityEngine;
using Nebula.Runtime;

namespace Tellatia
{
    // The params one generated point carries: its biome's family bent within the biome's envelope by values drawn from
    // a seed keyed by the point's own string, so two points on one composite share its look and still differ, and one
    // point never changes between runs. The build side runs the identical draw, so the values agree on both hosts
    // (STANDARDS.md#2).
    public sealed class PlanetVariation
    {
        public readonly PlanetBiome Base;

        // The composite's terrain recipe scaled by this world's drawn factors. The unscaled recipe is never touched.
        public readonly TerrainShape Terrain;
        public readonly float TerrainScale;
        public readonly float TerrainAmplitude;
        public readonly float RidgeAmplitude;

        // The drawn degrees of hue the family's surface colours turn through, and the drawn fog factor. Stored so the
        // build side's report can repeat them without redrawing.
        public readonly float Hue;
        public readonly float Fog;

        // The host star's light: the star's own colour, and how strongly it tints the planet's nominal sun.
        public readonly Color StarColor;
        public readonly float StarTint;

        // Host-lit surface values: the drawn Hue turned through the composite's colours, computed once in the
        // constructor.
        public readonly Color FogColor;
        public readonly Color SkyColor;
        public readonly Color SunColor;
        public readonly Color AmbientSky;
        public readonly Color AmbientEquator;
        public readonly Color AmbientGround;
        public readonly Color SphereColor;
        public readonly float FogDensity;   // FogColor.a is an opacity, never multiplied by the drawn Fog.

        public readonly Vector2 SunAngles;

        // How strongly a system's star tints the sun in space, where there is no per-point draw.
        public const float SpaceStarTint = 0.6f;

        public PlanetVariation(PlanetBiome biome, string key, in StarInfo star)
        {
            Base = biome;
            BiomeVariation variation = biome.Variation;
            // The seed comes from the key alone, never from time or call order, so a point draws
            // the same values in every run.
            ulong seed = LootSeed.Hash(14695981039346656037UL, "tellatia/variation/" + key);
            // Each draw hashes its own label with the seed, so adding or reordering draws does not
            // shift the others.
            TerrainScale = Draw(seed, "scale", variation.ScaleRange);
            TerrainAmplitude = Draw(seed, "height", variation.AmplitudeRange);
            RidgeAmplitude = Draw(seed, "ridge", variation.RidgeRange);
            TerrainShape rough = biome.Terrain;
            // The scale factor stretches every feature size, while TerrainAmplitude scales heights
            // and crater depth. BaseScale 200 with a factor of 1.15 gives 230.
            rough.BaseScale = Round(rough.BaseScale * TerrainScale);
            rough.DetailScale = Round(rough.DetailScale * TerrainScale);
            rough.RidgeScale = Round(rough.RidgeScale * TerrainScale);
            rough.CraterScale = Round(rough.CraterScale * TerrainScale);
            rough.BaseAmplitude = Round(rough.BaseAmplitude * TerrainAmplitude);
            rough.DetailAmplitude = Round(rough.DetailAmplitude * TerrainAmplitude);
            rough.CraterDepth = Round(rough.CraterDepth * TerrainAmplitude);
            rough.RidgeAmplitude = Round(rough.RidgeAmplitude * RidgeAmplitude);
            Terrain = rough;
            Hue = Draw(seed, "hue", new Vector2(-variation.HueShift, variation.HueShift));
            Fog = Draw(seed, "fog", variation.FogRange);
            FogColor = TurnHue(biome.FogColor, Hue);
            SkyColor = TurnHue(biome.SkyColor, Hue);
            AmbientSky = TurnHue(biome.AmbientSky, Hue);
            AmbientEquator = TurnHue(biome.AmbientEquator, Hue);
            AmbientGround = TurnHue(biome.AmbientGround, Hue);
            // The sphere turns through twice the drawn hue. A Hue of 5 turns it 10 degrees.
            SphereColor = TurnHue(biome.SphereColor, Hue * 2f);
            FogDensity = biome.FogDensity * Fog;
            // The drawn offset is added to the authored elevation and clamped to 12..80 degrees.
            // An authored 75 plus a drawn 10 gives 80.
            float elevation = Mathf.Clamp(biome.SunAngles.x + Draw(seed, "sun", new Vector2(-variation.SunElevation, variation.SunElevation)), 12f, 80f);
            SunAngles = new Vector2(elevation, Draw(seed, "heading", new Vector2(0f, 360f)));
            StarColor = star.Color;
            StarTint = variation.StarTint;
            // Here the raw star colour tints the sun. The space host below first makes it relative
            // to a G star.
            SunColor = StarLit(biome.SunColor, star.Color, variation.StarTint);
        }

        // The space host's params: the composite unchanged, lit by the hosting star. Null without a composite.
        public static PlanetVariation ForSpace(PlanetBiome space, in StarInfo star)
        {
            if (space == null) return null;
            return new PlanetVariation(space, in star);
        }

        /// <summary>
        /// The private overload without a key. Nothing is drawn; every factor is 1 and the hue 0.
        /// </summary>
        private PlanetVariation(PlanetBiome space, in StarInfo star)
        {
            Base = space;
            Terrain = space.Terrain;
            TerrainScale = TerrainAmplitude = RidgeAmplitude = Fog = 1f;
            Hue = 0f;
            FogColor = space.FogColor;
            SkyColor = space.SkyColor;
            AmbientSky = space.AmbientSky;
            AmbientEquator = space.AmbientEquator;
            AmbientGround = space.AmbientGround;
            SphereColor = space.SphereColor;
            FogDensity = space.FogDensity;
            SunAngles = space.SunAngles;
            // Relative to a G star, so a G host yields white and leaves the space sun untinted.
            StarColor = RelativeToSun(star.Color);
            StarTint = SpaceStarTint;
            SunColor = StarLit(space.SunColor, StarColor, SpaceStarTint);
        }

        // A star's colour relative to a G star's: divided by the G colour per channel, renormalised by its
        // brightest channel so no channel clips.
        public static Color RelativeToSun(Color star)
        {
            Color sun = StarInfo.ColorOf(StarClass.G);
            // The 0.001 floor keeps a zero channel in the G colour from dividing by zero.
            Color rel = new Color(star.r / Mathf.Max(0.001f, sun.r), star.g / Mathf.Max(0.001f, sun.g),
                star.b / Mathf.Max(0.001f, sun.b), 1f);
            // Renormalised by the brightest channel. (1.2, 1.0, 0.6) becomes (1, 0.833, 0.5).
            float m = Mathf.Max(0.001f, rel.maxColorComponent);
            return new Color(rel.r / m, rel.g / m, rel.b / m, 1f);
        }

        // One draw from range: a deterministic value from (seed, what) in 1001 steps from the range's low end to
        // its high end, rounded to three decimals.
        private static float Draw(ulong seed, string what, Vector2 range)
        {
            // Modulo 1001 yields 0..1000, so both ends of the range can come up. Unit 250 over
            // (0.8, 1.2) gives 0.9.
            int unit = (int)(Mix(LootSeed.Hash(seed, what)) % 1001);
            return (float)System.Math.Round(range.x + (range.y - range.x) * (unit / 1000d), 3);
        }

        // Two decimals, so the scaled terrain values stay compact.
        private static float Round(float value) => (float)(System.Math.Round(value * 100d) / 100d);

        // SplitMix64's finaliser: spreads the hash's bits before Draw takes its modulo.
        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // A colour's hue shifted by degrees; achromatic values pass through.
        public static Color TurnHue(Color color, float degrees)
        {
            // A zero turn returns the input unchanged and skips the HSV round trip.
            if (degrees == 0f) return color;
            Color.RGBToHSV(color, out float h, out float s, out float v);
            // Wraps around the hue circle. A hue of 0.95 turned 36 degrees gives 0.05.
            h = Mathf.Repeat(h + degrees / 360f, 1f);
            Color turned = Color.HSVToRGB(h, s, v);
            // HSVToRGB returns an opaque colour, so the input's alpha is put back.
            turned.a = color.a;
            return turned;
        }

        // The sun tinted by the star at the given amount, renormalised so its brightest channel keeps the sun's
        // brightness. Amount 0 leaves the sun alone.
        public static Color StarLit(Color sun, Color star, float amount)
        {
            // Dividing by the star's brightest channel shifts only the balance between channels.
            float m = Mathf.Max(0.001f, star.maxColorComponent);
            Color tinted = new Color(sun.r * star.r / m, sun.g * star.g / m, sun.b * star.b / m, sun.a);
            float source = sun.maxColorComponent, target = Mathf.Max(0.001f, tinted.maxColorComponent);
            // Rescaled to the sun's brightest channel. Sun (1, 0.5, 0.5) lit by star (0.2, 1, 1)
            // tints to (0.2, 0.5, 0.5), which scales by 2 to (0.4, 1, 1).
            tinted *= source / target;
            tinted.a = sun.a;
            // The amount is clamped to 0..1, so 1 gives the full tint.
            return Color.Lerp(sun, tinted, Mathf.Clamp01(amount));
        }
    }
}
