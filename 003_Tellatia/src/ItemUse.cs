/*
 * One-byte enums naming the kinds of item use and the outcomes a use can report.
 */
using UnityEngine;

namespace Tellatia
{
    public enum ItemUseKind : byte { None, Place, Expand, Collapse, Equip, Unequip, Install }
    public enum ItemUseOutcome : byte
    {
        Done, NoRoom, NoGround, NotEmpty, Held, Snapped, InventoryFull, TooFar, NoItem, SlotTaken, NoShip,
        AlreadyInstalled, Unavailable,
    }
}
