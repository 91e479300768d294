/*
 * A one-byte pawn filter: any pawn, players, or scavengers.
 */
using UnityEngine;

namespace Tellatia
{
    public enum PawnFilter : byte { Any, Players, Scavengers }
}
