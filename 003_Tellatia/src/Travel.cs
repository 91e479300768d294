/*
 * Travel commands are numbered from 1, alongside the go, wait or refuse gate and the travel
 * phases.
 */
using UnityEngine;

namespace Tellatia
{
    public enum TravelCommand : byte
    {
        SetCourse = 1, Go = 2, Cancel = 3, Jump = 4, ReEnter = 5, ClearCourse = 6,
    }

    public enum TravelGate : byte { Go, Wait, Refuse }

    public enum TravelPhase : byte { Idle, Charging, Jumping, ReEntering, Warping }
}
