using UnityEngine;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// The modes of the multitool, how a chord or the cycle key selects one,
    /// and the name the HUD gives each.
    /// </summary>
    public static class Multitool
    {
        /// <summary>Exactly what <see cref="Next"/> steps through, in order.</summary>
        public const int Count = 4;

        public const string WeaponLabel = "Weapon";
        public const string TractorBeamLabel = "Tractor beam";
        public const string MiningLaserLabel = "Mining laser";

        public const string BuildLabel = "Build";

        /// <summary>
        /// Wraps from the last mode back to value 0. Count must equal the number of modes, since
        /// Next and FromByte rest on it.
        /// </summary>
        public static MultitoolMode Next(MultitoolMode mode) =>
            (MultitoolMode)(((byte)mode + 1) % Count);

        /// <summary>Wraps rather than throws: the byte comes off the wire.</summary>
        public static MultitoolMode FromByte(byte value) =>
            value >= Count ? MultitoolMode.Weapon : (MultitoolMode)value;

        /// <summary>
        /// Weapon, then tractor beam, then mining laser, then build: pressing
        /// several resolves toward the first-named. With none pressed, the
        /// cycle key steps to the next mode.
        /// </summary>
        public static MultitoolMode Resolve(MultitoolMode current,
                                            bool weaponPressed, bool tractorBeamPressed,
                                            bool miningLaserPressed, bool cyclePressed)
        {
            // With this overload, Build is only reachable through the cycle key.
            return Resolve(current, weaponPressed, tractorBeamPressed, miningLaserPressed, false, cyclePressed);
        }

        public static MultitoolMode Resolve(MultitoolMode current,
                                            bool weaponPressed, bool tractorBeamPressed,
                                            bool miningLaserPressed, bool buildPressed, bool cyclePressed)
        {
            // A mode key beats the cycle key, and the earlier mode wins when several are pressed.
            if (weaponPressed) return MultitoolMode.Weapon;
            if (tractorBeamPressed) return MultitoolMode.TractorBeam;
            if (miningLaserPressed) return MultitoolMode.MiningLaser;
            if (buildPressed) return MultitoolMode.Build;
            return cyclePressed ? Next(current) : current;
        }

        /// <summary>The name the HUD gives a held mode.</summary>
        public static string Label(MultitoolMode mode) =>
            mode == MultitoolMode.TractorBeam ? TractorBeamLabel
            : mode == MultitoolMode.MiningLaser ? MiningLaserLabel
            : mode == MultitoolMode.Build ? BuildLabel
            : WeaponLabel;
    }
}
