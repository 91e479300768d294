using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The vendor's trigger: a box over the counter carrying the reach prompt, and nothing else --
    /// trading is per-player, and the sell pad's own crates are what is on offer.
    ///
    /// Points at a <see cref="Vendor"/>; a kiosk with no vendor is ignored (there is no vendor to
    /// trade with).
    /// </summary>
    public sealed class VendorKiosk : MonoBehaviour
    {
        public Vendor Vendor;

        /// <summary>The collider's vendor kiosk, for the gaze perception: the component on the hit
        /// collider or any ancestor, and only when it has a vendor.</summary>
        public static VendorKiosk ForCollider(Collider collider)
        {
            if (collider == null)
                return null;

            // The search covers the collider's own object and then its ancestors; the nearest
            // kiosk is taken.
            VendorKiosk kiosk = collider.GetComponentInParent<VendorKiosk>();
            return kiosk != null && kiosk.Vendor != null ? kiosk : null;
        }

        /// <summary>
        /// A new prompt is built on every read, from VendorText's verb and target.
        /// </summary>
        public InteractionPrompt Prompt => new InteractionPrompt("Player/Interact", VendorText.Verb, VendorText.Target, "");
    }
}
