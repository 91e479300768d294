using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A permanent addition to a player's ship, fitted once and kept for good. Its multipliers scale the
    /// ship's top speeds and accelerations.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Ship Upgrade", fileName = "ShipUpgrade")]
    public sealed class ShipUpgradeDefinition : ItemDefinition
    {
        /// <summary>
        /// Which of the ship's upgrade slots this fills.
        /// </summary>
        public ShipUpgrades Upgrade = ShipUpgrades.Engine;

        /// <summary>What the top speeds (forward, reverse, strafe and lift) are multiplied by.</summary>
        [Tooltip("Top speeds (forward, reverse, strafe, lift) are multiplied by this.")]
        [Min(0.1f)]
        public float SpeedMultiplier = 1f;

        /// <summary>What the linear accelerations are multiplied by.</summary>
        [Tooltip("Linear accelerations are multiplied by this.")]
        [Min(0.1f)]
        public float ThrustMultiplier = 1f;
    }
}
