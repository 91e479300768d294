/*
 * Why a tractor hold ended. Values start at 1, so zero matches no member.
 */
using UnityEngine;

namespace Tellatia
{
    public enum TractorReleaseReason : byte { LetGo = 1, TooFar = 2, HolderGone = 3 }
}
