using Nebula;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// The job board's terminal: the interaction target that opens a <see cref="JobBoard"/>.
    /// </summary>
    public sealed class JobBoardKiosk : MonoBehaviour
    {
        public JobBoard Board;

        // --- Targeting -------------------------------------------------------------------------

        /// <summary>The kiosk a Player/Interact hit belongs to (collider or parents), or null.</summary>
        public static JobBoardKiosk ForCollider(Collider collider)
        {
            if (collider == null) return null;
            // The search covers the hit collider's object and its parents.
            var kiosk = collider.GetComponentInParent<JobBoardKiosk>();
            // A kiosk without a Board counts as no kiosk.
            return kiosk != null && kiosk.Board != null ? kiosk : null;
        }

        public InteractionPrompt Prompt => new InteractionPrompt("Player/Interact", "Open", "job board", "");
    }
}
