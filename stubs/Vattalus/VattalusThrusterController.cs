// Stand-in for the ship asset pack's thruster: which moves it serves, and the thrust it is set to.
using UnityEngine;

public class VattalusThrusterController : MonoBehaviour
{
    public bool usedForAcceleration, usedForDeceleration;
    public bool usedForStrafeRight, usedForStrafeLeft, usedForMoveUp, usedForMoveDown;
    public bool usedForRollRight, usedForRollLeft, usedForPitchUp, usedForPitchDown, usedForYawRight, usedForYawLeft;
    /// <summary>The thrust last set, 0 (off) to 1 (full).</summary>
    public float thrust;

    public void SetThrust(float value) => thrust = value;
}
