using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A point of interest registered with the map context: an outpost or a bounty's objective.
    /// </summary>
    public readonly struct MapTarget
    {
        public readonly PlanetRef Planet;
        public readonly Vector2 Position;
        public readonly string Name;
        public readonly string Id;
        public readonly string ZoneId;

        /// <summary>
        /// Null strings become empty, so callers can compare Id and ZoneId without null checks.
        /// </summary>
        public MapTarget(PlanetRef planet, Vector2 position, string name, string id, string zoneId = "")
        {
            Planet = planet;
            Position = position;
            Name = name ?? "";
            Id = id ?? "";
            ZoneId = zoneId ?? "";
        }
    }
}
