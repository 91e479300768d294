/*
 * Ship kinds, sizes, notices and record states are one-byte enums. Upgrades are bit flags, so
 * Engine plus CargoRack is 3.
 */
using System;
using UnityEngine;

namespace Tellatia
{
    public enum ShipKind : byte { Starhopper, Minerva }

    public enum ShipSize : byte { Small, Large }

    [Flags] public enum ShipUpgrades { None = 0, Engine = 1, CargoRack = 2 }

    public enum ShipNoticeKind : byte { Refused, Info, Dev }

    public enum ShipRecordState : byte { None, Stored, Parked, Carried, Unreadable }
}
