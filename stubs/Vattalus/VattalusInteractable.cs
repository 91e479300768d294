// Stand-in for the ship asset pack's interactable part (door, ramp, landing leg, seat): holds its texts, clips, links and state.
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

    public void InteractForceToState(bool state, bool instant)
    {
        if (activated == state)
            return;
        activated = state;
        if (conformLinked)
            foreach (VattalusInteractable linked in linkedInteractables)
                if (linked != null)
                    linked.InteractForceToState(state, instant);
    }
}
