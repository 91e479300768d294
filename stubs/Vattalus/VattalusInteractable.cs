// Stand-in for the ship asset pack's interactable part (door, ramp, landing leg, seat): holds its texts, clips, links and
// state, and turns its part between its rest pose and its open pose (no animation).
using System.Collections.Generic;
using UnityEngine;

public class VattalusInteractable : MonoBehaviour
{
    public string activateText = "Activate";
    public string deactivateText = "Deactivate";
    public AudioClip activateAudioClip;
    public AudioClip deactivateAudioClip;
    public List<VattalusInteractable> linkedInteractables = new List<VattalusInteractable>();
    public bool isSeat;
    /// <summary>Linked parts follow this one into its state.</summary>
    public bool conformLinked;
    /// <summary>The state the part is in (open, extended, occupied).</summary>
    public bool activated;
    /// <summary>The turn (local Euler angles) from its rest pose the part makes when activated: a ramp lowered,
    /// a door swung open. Zero: the part does not move.</summary>
    public Vector3 activatedRotation;

    Quaternion? _rest;

    public void InteractForceToState(bool state, bool instant)
    {
        if (activated == state)
            return;
        activated = state;
        if (activatedRotation != Vector3.zero)
        {
            _rest ??= transform.localRotation;   // built at rest
            transform.localRotation = state ? _rest.Value * Quaternion.Euler(activatedRotation) : _rest.Value;
        }
        if (conformLinked)
            foreach (VattalusInteractable linked in linkedInteractables)
                if (linked != null)
                    linked.InteractForceToState(state, instant);
    }
}
