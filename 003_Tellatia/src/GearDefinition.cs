/*
 * Defines an equipment item asset: the slot it fills, an inventory volume bonus in cubic metres
 * turned into capacity units, and multipliers for mining yield and weapon damage.
 */
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A wearable equipment item (armor, a mining laser, a weapon).
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Gear", fileName = "Gear")]
    public sealed class GearDefinition : ItemDefinition
    {
        public GearSlot Slot;

        [Tooltip("m³ added to the inventory while it's worn.")]
        [Min(0)] public float InventoryVolume;

        /// <summary>
        /// Recomputed on each read: the m³ field goes to cubic centimetres through ItemUnits, then
        /// to capacity units through EconomyUnits.
        /// </summary>
        public ulong InventoryBonusUnits =>
            EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres(InventoryVolume));
        [Tooltip("The mining laser's yield per pulse is multiplied by this while it's worn.")]
        [Min(0)] public float MiningRate = 1f;
        [Tooltip("The weapon's damage is multiplied by this while it's worn.")]
        [Min(0)] public float WeaponDamage = 1f;
    }

}
