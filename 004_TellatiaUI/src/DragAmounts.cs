using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// What a grab takes from a source stack: all of it, half (rounded up)
    /// or one, chosen from the event modifiers.
    /// </summary>
    public static class DragAmounts
    {
        /// <summary>
        /// Zero or a negative stack always takes nothing. Half rounds up, so a stack of 7 gives 4
        /// and a stack of 1 gives 1.
        /// </summary>
        public static int Of(int stack, DragAmount amount)
        {
            if (stack <= 0)
            {
                return 0;
            }

            switch (amount)
            {
                case DragAmount.Half: return (stack + 1) / 2;
                case DragAmount.One: return 1;
                default: return stack;
            }
        }

        public static DragAmount FromModifiers(EventModifiers modifiers)
        {
            // Control or Command is checked before Shift, so holding both takes one rather than
            // half.
            if ((modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0)
            {
                return DragAmount.One;
            }
            if ((modifiers & EventModifiers.Shift) != 0)
            {
                return DragAmount.Half;
            }
            return DragAmount.All;
        }
    }
}
