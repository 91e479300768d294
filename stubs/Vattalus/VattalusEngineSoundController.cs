// Stand-in for the ship asset pack's engine sound bus: holds the input level it is fed (it plays nothing).
using UnityEngine;

public class VattalusEngineSoundController : MonoBehaviour
{
    /// <summary>The level last set, 0 (silent) to 1 (full).</summary>
    public float input;

    public void SetInput(float value) => input = value;
}
