using UnityEngine;

namespace Tellatia
{
    public enum PadResult : byte
    {
        /// <summary>
        /// Numbered by hand from 1, so a stored or sent value keeps its meaning if entries move.
        /// </summary>
        Spawned = 1, Recalled = 2, Busy = 3, AlreadyHere = 4, InUse = 5, Cooldown = 6,
        Unavailable = 7, CrewAboard = 8, Stored = 9, TooSmall = 10,
    }

    public enum PadReservationDecision : byte
    {
        /// <summary>
        /// Numbered from 1; zero is no decision.
        /// </summary>
        Granted = 1, Occupied = 2, ReservedByOther = 3, NotOwner = 4, NoAnswer = 5,
    }

    public enum PadRestoreOutcome : byte { Restored = 1, NoRecord = 2, Unavailable = 3, Busy = 4 }

    public enum RecallAction : byte { UseReply = 1, Spawn = 2, RestoreAtPad = 3, Unavailable = 4 }
}
