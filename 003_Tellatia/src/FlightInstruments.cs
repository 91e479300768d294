using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The pilot HUD's flight readouts, worked out from the pilot's eye and the ship: attitude and
    /// heading in the angles <see cref="Tellatia.UI.HoloHud.Hull"/> turns back into a rotation, height
    /// above the ground on a planet, range to the planet ahead in space.
    /// </summary>
    public static class FlightInstruments
    {
        /// <summary>A readout's figure and its unit, shown on two lines.</summary>
        public readonly struct Reading
        {
            public readonly string Value;
            public readonly string Unit;

            public Reading(string value, string unit)
            {
                Value = value;
                Unit = unit;
            }
        }

        /// <summary>Shown when there is nothing to measure against.</summary>
        public const string NoReading = "---";

        /// <summary>
        /// Pitch (nose up is positive) and roll (banked right is positive), in degrees, of the eye
        /// against the horizon.
        /// </summary>
        public static void Attitude(Quaternion eye, out float pitch, out float roll)
        {
            Vector3 forward = eye * Vector3.forward;
            Vector3 right = eye * Vector3.right;
            Vector3 up = eye * Vector3.up;
            pitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The right wing's height over the up axis' height: level wings read 0 whatever the
            // pitch, and a right wing below the horizon is a bank to the right.
            roll = -Mathf.Atan2(right.y, up.y) * Mathf.Rad2Deg;
        }

        /// <summary>The compass heading of the eye's forward, 0 to 360 degrees, 0 along +z.</summary>
        public static float Heading(Quaternion eye)
        {
            Vector3 forward = eye * Vector3.forward;
            return Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
        }

        /// <summary>
        /// On a planet the height above the ground under the ship; in space the range to the course
        /// planet, else to the planet being orbited; <see cref="NoReading"/> when there is neither.
        /// </summary>
        public static Reading Altitude(ShipController ship)
        {
            float metres = Measure(ship, out _);
            if (metres < 0f) return new Reading(NoReading, "");
            // Whole metres below a kilometre, kilometres to one decimal from there on.
            if (metres < 1000f) return new Reading(Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture), "m");
            return new Reading((metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture), "km");
        }

        /// <summary>
        /// How full the altitude bar is, 0 to 1: on a planet the height against the
        /// <see cref="TravelRules.MinJumpAltitude"/> a jump needs; in space the range against the
        /// <see cref="SystemLayout.OrbitRange"/> a descent needs.
        /// </summary>
        public static float BarFraction(ShipController ship)
        {
            float metres = Measure(ship, out float full);
            return metres < 0f ? 0f : Mathf.Clamp01(metres / full);
        }

        /// <summary>The vertical speed with its sign, to a tenth of a m/s ("+2.5 m/s", "0.0 m/s").</summary>
        public static string VerticalSpeedText(float vy)
        {
            // Rounded first, so a slow sink of -0.04 reads 0.0 rather than -0.0.
            float rounded = Mathf.Round(vy * 10f) / 10f;
            return rounded.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " m/s";
        }

        /// <summary>The measured distance in metres (-1 when there is none) and the distance that fills the bar.</summary>
        private static float Measure(ShipController ship, out float full)
        {
            string scope = ship.Identity.ScopeKey;
            if (!TravelRules.IsSpace(scope))
            {
                full = TravelRules.MinJumpAltitude;
                return TravelRules.HeightAboveGround(ship);
            }
            full = SystemLayout.OrbitRange;
            PlanetRef planet = ship.CoursePlanet;
            if (!SystemLayout.IsInSameSystem(scope, planet))
                planet = SystemLayout.OrbitingPlanet(scope, TravelRules.AbsoluteOf(ship));
            return TravelRules.DistanceToPlanet(ship, planet);
        }
    }
}
