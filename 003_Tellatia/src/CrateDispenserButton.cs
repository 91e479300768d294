using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A button on a crate dispenser: pressing it takes a crate of its size. Its prompt shows a
    /// refusal while the dispenser's drop spot is blocked.
    /// </summary>
    public sealed class CrateDispenserButton : MonoBehaviour
    {
        public CrateDispenser Dispenser;
        /// <summary>
        /// The dispenser only uses this button if Dispenser points back to it. Nesting the button
        /// under the dispenser is not enough.
        /// </summary>
        public CrateSize Size = CrateSize.One;

        /// <summary>How close a pawn's eyes must be to press it, in metres (the worker allows twice this, for latency).</summary>
        [Tooltip("How close a pawn's eyes must be to press it, in metres (the worker allows twice this, for latency).")]
        public float Reach = 3.5f;

        /// <summary>
        /// This verb is shared by the normal prompt and the refusal prompt, so the action text
        /// stays the same whichever one is shown.
        /// </summary>
        public const string Verb = "Take";

        /// <summary>The prompt for this button with a refusal text.</summary>
        public InteractionPrompt Refused(string refusal) => new InteractionPrompt("Player/Interact", Verb, Crate.DisplayNameOf(Size), refusal);

        /// <summary>The prompt for this button: refused while the drop spot is blocked.</summary>
        public InteractionPrompt Prompt => Dispenser != null && Dispenser.IsBlocked()
            ? Refused(CrateDispenser.BlockedText)
            : new InteractionPrompt("Player/Interact", Verb, Crate.DisplayNameOf(Size), "");

        /// <summary>Where a pawn stands to press it: 1.3 metres out along its facing, at the bottom of the button.</summary>
        public Vector3 StandPosition => new Vector3(transform.position.x, transform.position.y - transform.lossyScale.y * 0.5f, transform.position.z) + transform.forward * 1.3f;
    }
}
