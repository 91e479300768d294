namespace Tellatia.Economy
{
    /// <summary>Where the game's cubic centimetres become the economy's whole units.</summary>
    public static class EconomyUnits
    {
        /// <summary>Centimetres cubed in one unit.</summary>
        public const long CubicCentimetresPerUnit = 1000;

        /// <summary>The whole units of capacity in a given number of centimetres cubed (floored).</summary>
        public static ulong CapacityFromCubicCentimetres(long cm3)
        {
            // This floors, so 1999 cm³ gives 1 unit. Zero or negative gives 0.
            return cm3 <= 0 ? 0UL : (ulong)(cm3 / CubicCentimetresPerUnit);
        }

        /// <summary>The size of one unit bearing the given number of centimetres cubed (ceilinged).</summary>
        public static ulong SizeFromCubicCentimetres(long cm3)
        {
            // This rounds up so a small item never weighs nothing: 1 cm³ gives 1 and 1001 gives 2.
            return cm3 <= 0 ? 0UL : (ulong)((cm3 + CubicCentimetresPerUnit - 1) / CubicCentimetresPerUnit);
        }

        /// <summary>The inexact way back.</summary>
        public static long ToCubicCentimetres(ulong units)
        {
            // This saturates at long.MaxValue instead of overflowing. The result is a multiple of
            // 1000, so it does not undo the flooring.
            return units >= long.MaxValue / CubicCentimetresPerUnit ? long.MaxValue : (long)units * CubicCentimetresPerUnit;
        }
    }
}
