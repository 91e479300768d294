using UnityEngine;

namespace Tellatia
{
    public static class StructurePower
    {
        /// <summary>
        /// In metres, as with the other distances here.
        /// </summary>
        public const float Radius = 20f;
    }

    public enum StructureResult : byte
    {
        /// <summary>
        /// Done is zero, so a default result reads as success.
        /// </summary>
        Done, Occupied, NoPiece, UnknownPiece, Full, NotPermitted, NoClaim, TooFar, Unavailable,
        NoItem, NoSupport, Buried, PiecesOnTop, CratesOnGrid, ShipOnPad, InventoryFull, OnShip,
    }
}
