using System;
using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// The game's two size axes as whole numbers: volume in cubic centimetres (what
    /// <see cref="Tellatia.Economy.EconomyUnits"/> turns into the store's units) and data in
    /// kilobytes, and how both read on screen.
    /// </summary>
    public static class ItemUnits
    {
        public const long CubicCentimetresPerCubicMetre = 1000000L;
        public const long CubicCentimetresPerLitre = 1000L;
        public const long DataUnitsPerMegabyte = 1000L;

        /// <summary>Cubic metres as volume units, rounded to the nearest; 0 for nothing or less.</summary>
        public static long FromCubicMetres(float cubicMetres) =>
            cubicMetres <= 0f ? 0L : (long)Math.Round((double)cubicMetres * CubicCentimetresPerCubicMetre);

        /// <summary>Megabytes as data units, rounded to the nearest; 0 for nothing or less.</summary>
        public static long FromMegabytes(float megabytes) =>
            megabytes <= 0f ? 0L : (long)Math.Round((double)megabytes * DataUnitsPerMegabyte);

        /// <summary>"0.5 m³" from a tenth of a cubic metre up, "250 L" from a litre, else "40 cm³".</summary>
        public static string FormatVolume(long units) => Volume(units, VolumeScale(units));

        public static string FormatData(long units) => Data(units, DataScale(units));

        /// <summary>"used/capacity" in the capacity's unit: "0.12/0.5 m³".</summary>
        public static string FormatVolumeFraction(long used, long capacity)
        {
            long scale = VolumeScale(Math.Max(used, capacity));
            return Number(used, scale) + "/" + Volume(capacity, scale);
        }

        public static string FormatDataFraction(long used, long capacity)
        {
            long scale = DataScale(Math.Max(used, capacity));
            return Number(used, scale) + "/" + Data(capacity, scale);
        }

        static long VolumeScale(long units) =>
            Math.Abs(units) >= CubicCentimetresPerCubicMetre / 10 ? CubicCentimetresPerCubicMetre
            : Math.Abs(units) >= CubicCentimetresPerLitre ? CubicCentimetresPerLitre : 1L;

        static long DataScale(long units) =>
            Math.Abs(units) >= DataUnitsPerMegabyte * 1000 ? DataUnitsPerMegabyte * 1000
            : Math.Abs(units) >= DataUnitsPerMegabyte ? DataUnitsPerMegabyte : 1L;

        static string Volume(long units, long scale) =>
            Number(units, scale) + (scale == CubicCentimetresPerCubicMetre ? " m³" : scale == CubicCentimetresPerLitre ? " L" : " cm³");

        static string Data(long units, long scale) =>
            Number(units, scale) + (scale == DataUnitsPerMegabyte ? " MB" : scale == 1L ? " kB" : " GB");

        // Up to three decimals, none when whole; the same whatever the player's culture.
        static string Number(long units, long scale) =>
            ((double)units / scale).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
