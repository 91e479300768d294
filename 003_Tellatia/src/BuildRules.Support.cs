using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>What rests on what: a piece stands on another when its floor meets that piece's top
    /// (within <see cref="Epsilon"/>) and their footprints overlap.</summary>
    public static partial class BuildRules
    {
        /// <summary>True when the cells rest on the top of a standing piece.</summary>
        public static bool OnFloor(IReadOnlyList<PlacedPiece> placed, Bounds cells)
        {
            if (placed == null)
                return false;
            for (int i = 0; i < placed.Count; i++)
                if (RestsOn(cells, placed[i].Cells))
                    return true;
            return false;
        }

        /// <summary>True when another piece of `placed` rests on the top of piece `index`.</summary>
        public static bool PiecesOnTop(IReadOnlyList<PlacedPiece> placed, int index)
        {
            for (int i = 0; i < placed.Count; i++)
                if (i != index && RestsOn(placed[i].Cells, placed[index].Cells))
                    return true;
            return false;
        }

        private static bool RestsOn(Bounds upper, Bounds lower)
        {
            return Mathf.Abs(upper.min.y - lower.max.y) <= Epsilon && Beside(upper, lower);
        }
    }
}
