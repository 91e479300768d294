using System;

namespace Tellatia
{
    /// <summary>
    /// Flags: the state bits a placed piece stores. Toggling a switchable piece flips On (bit 1),
    /// an openable one Open (bit 2).
    /// </summary>
    [Flags]
    public enum BuildPieceState : byte
    {
        On = 1,
        Open = 2,
    }
}
