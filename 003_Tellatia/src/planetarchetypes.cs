using System;

namespace Tellatia
{
    // The archetypes an authored surface and a generated system's points speak in, written once because the
    // build side (Tellatia.Content.SystemGenerator) and the runtime (biomes, the landing) both name them
    // and a string spelled twice drifts (STANDARDS.md#2). Which composite serves each is each side's
    // judgement.
    public static class PlanetArchetypes
    {
        public const string Temperate = "temperate";
        public const string Volcanic = "volcanic";
        public const string Ice = "ice";
        public const string Desert = "desert";
        public const string BarrenMoon = "barren-moon";

        /// <summary>
        /// IsKnown reads this array, so an archetype added above must be listed here too.
        /// </summary>
        public static readonly string[] All = { Temperate, Volcanic, Ice, Desert, BarrenMoon };

        /// <summary>
        /// Case-sensitive, exact match. Null and any other spelling are unknown.
        /// </summary>
        public static bool IsKnown(string archetype) => System.Array.IndexOf(All, archetype) >= 0;

        // The biome a generated point lands on. The names mirror the hand-authored archetype biomes, so a
        // generated point wears what an authored surface of the same family wears; anything else, temperate
        // included, wears the default family.
        public static string BiomeName(string archetype)
        {
            // Null and unknown strings fall to the default, just as Temperate does.
            switch (archetype)
            {
                case Volcanic: return "Cinder";
                case Ice: return "Ice";
                case Desert: return "Desert";
                case BarrenMoon: return "BarrenMoon";
                default: return "Tessera";
            }
        }
    }
}
