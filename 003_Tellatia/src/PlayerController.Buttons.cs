namespace Tellatia
{
    public partial class PlayerController
    {
        /// <summary>
        /// The button bits of a pawn's <see cref="GameInput.Buttons"/>, by what a driver of the pawn means by
        /// them: Primary is the trigger the owner's fire press sets.
        /// </summary>
        public static class Buttons
        {
            public const byte Primary = GameInput.FireButton;
            /// <summary>The next free bit: nothing the pawn simulates reads it (interaction is the owner's
            /// look-and-press, not an input row).</summary>
            public const byte Interact = 8;
        }
    }
}
