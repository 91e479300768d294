using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    public static class StructurePower
    {
        /// <summary>
        /// In metres, as with the other distances here.
        /// </summary>
        public const float Radius = 20f;

        /// <summary>
        /// Whether a piece's power works among the standing pieces: one that needs no power always
        /// does, one that needs it has a generator's cells centred within <see cref="Radius"/> of its own.
        /// </summary>
        public static bool Works(PlacedPiece piece, IReadOnlyList<PlacedPiece> placed)
        {
            return piece.Def == null || !piece.Def.Has(BuildPieceFunction.NeedsPower)
                || GeneratorNear(placed, piece.Cells.center);
        }

        /// <summary>Whether a generator among the standing pieces is within <see cref="Radius"/> of a point.</summary>
        public static bool GeneratorNear(IReadOnlyList<PlacedPiece> placed, Vector3 absolute)
        {
            foreach (PlacedPiece p in placed)
                if (p.Def != null && p.Def.Has(BuildPieceFunction.Generator)
                    && (p.Cells.center - absolute).sqrMagnitude <= Radius * Radius)
                    return true;
            return false;
        }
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
