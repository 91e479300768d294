using System;
using Nebula.Runtime;

namespace Tellatia
{
    // The handle that names a world: a galaxy's star, and the planet on it. What travels, what saves and
    // what anyone co-located compares.
    public readonly struct PlanetRef : IEquatable<PlanetRef>
    {
        /// <summary>
        /// default(PlanetRef) with a null Key. It is not valid, and it equals every other keyless
        /// handle.
        /// </summary>
        public static readonly PlanetRef None;

        // The scope key the handle stands for, or null. Exposed for what only the key can do, such as
        // looking up places by the same string the scene keys on.
        public readonly string Key;

        /// <summary>
        /// Internal, so only this assembly mints handles from a raw key.
        /// </summary>
        internal PlanetRef(string key) => Key = key;

        // The handle of the world a running galaxy's chart resolves a scope key to; None when the chart
        // holds no world for it.
        public static PlanetRef Of(string scopeKey)
        {
            GalaxyPlanet planet = Galaxy.PlanetOf(scopeKey);
            return planet == null ? None : planet.Ref;
        }

        public bool IsValid => Key != null;

        // What a running galaxy's chart says about the world; null for None or anything Galaxy does not hold.
        public GalaxyPlanet Info => Key == null ? null : Galaxy.PlanetOf(Key);

        /// <summary>
        /// Name, System and Orbit each look the planet up again through Info. Read Info once when
        /// several are needed.
        /// </summary>
        public string Name => Info?.Name ?? "";

        public GalaxySystem System => Info?.System;

        // The world's orbit index in its system, and -1 for a key the chart does not hold.
        public int Orbit => Info?.Orbit ?? -1;

        /// <summary>
        /// Ordinal and case-sensitive. Two None handles are equal.
        /// </summary>
        public bool Equals(PlanetRef other) =>
            string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is PlanetRef other && Equals(other);

        /// <summary>
        /// Matches Equals: a null key hashes to 0, any other key hashes ordinally.
        /// </summary>
        public override int GetHashCode() =>
            Key == null ? 0 : StringComparer.Ordinal.GetHashCode(Key);

        public static bool operator ==(PlanetRef a, PlanetRef b) => a.Equals(b);
        public static bool operator !=(PlanetRef a, PlanetRef b) => !a.Equals(b);

        /// <summary>
        /// Never null, so a handle can always be printed.
        /// </summary>
        public override string ToString() => Key ?? "(no planet)";
    }
}
