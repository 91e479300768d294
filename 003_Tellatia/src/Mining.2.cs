using UnityEngine;

namespace Tellatia
{
    public enum ResourceNodeKind : byte { Rock, Crystal, Plant }

    /// <summary>
    /// Starts at 1, so zero marks an unset outcome.
    /// </summary>
    public enum MineOutcome : byte { Yield = 1, Depleted = 2, InventoryFull = 3 }
}
