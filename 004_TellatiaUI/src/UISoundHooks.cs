using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// The generic catch-all hooks: focus, toggle and slider classify themselves, so their
    /// callers stay silent. The two classifications that need intent - press and back -
    /// are called explicitly by views instead.
    ///
    /// Hooks attach once per document root: one trickle-down handler per event type at
    /// the root, rather than one per element.
    /// </summary>
    public static class UISoundHooks
    {
        const string AttachedClass = "hv-sound-hooks";

        /// <summary>
        /// How far a slider has to travel before it is worth a tick. A handful of
        /// positions, so the tick rate does not scale with how fast the cursor moved.
        /// </summary>
        const float SliderSteps = 20f;

        /// <summary>
        /// How many frames after a navigation move a focus change still counts as
        /// caused by it.
        /// </summary>
        const int NavigationFrames = 3;

        static readonly ConditionalWeakTable<VisualElement, Bucket> s_SliderBucket =
            new ConditionalWeakTable<VisualElement, Bucket>();

        static int s_NavigationFrame = int.MinValue;

        public static void Attach(VisualElement root)
        {
            // The marker class makes Attach safe to call again on the same root.
            if (root == null || root.ClassListContains(AttachedClass))
                return;
            root.AddToClassList(AttachedClass);
            // Trickle-down, so the move is seen before a consumer stops it.
            root.RegisterCallback<NavigationMoveEvent>(_ =>
            {
                // Records the frame, not a flag, so a focus change a few frames after the move
                // still counts.
                s_NavigationFrame = Time.frameCount;
            }, TrickleDown.TrickleDown);
            root.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<bool>>(OnToggle, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<float>>(OnSlider, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Marks the current frame as a navigation move, for moves that raise no
        /// NavigationMoveEvent.
        /// </summary>
        public static void NoteNavigation()
        {
            s_NavigationFrame = Time.frameCount;
        }

        // --- Focus - keyboard/gamepad only -------------------------------------

        static void OnFocusIn(FocusInEvent evt)
        {
            // Only a focus change caused by a recent navigation move sounds; focus
            // that follows the pointer stays silent.
            if (s_NavigationFrame == int.MinValue || Time.frameCount - s_NavigationFrame > NavigationFrames)
                return;
            // Consumed on use, so one move sounds at most one focus change.
            s_NavigationFrame = int.MinValue;
            if (evt.target is VisualElement target)
                UISound.PlayFor(target, UISoundEvent.Focus);
        }

        static void OnToggle(ChangeEvent<bool> evt)
        {
            if (evt.target is Toggle toggle)
                UISound.PlayFor(toggle, evt.newValue ? UISoundEvent.ToggleOn : UISoundEvent.ToggleOff);
        }

        // --- Slider tick - bucketed ---------------------------------------------

        static void OnSlider(ChangeEvent<float> evt)
        {
            if (!(evt.target is Slider slider))
                return;
            // A scroller's internal slider moves with scrolling, not with a choice.
            if (slider.GetFirstAncestorOfType<Scroller>() != null)
                return;

            float range = Mathf.Abs(slider.highValue - slider.lowValue);
            if (range <= 0f)
                return;

            // With SliderSteps 20 on a 0..1 slider, a value of 0.37 falls in bucket 7; a tick
            // sounds only when the bucket changes.
            int bucket = Mathf.FloorToInt((evt.newValue - slider.lowValue) / range * SliderSteps);
            // A weak table keeps per-slider state without keeping a destroyed slider alive.
            var state = s_SliderBucket.GetValue(slider, _ => new Bucket());
            if (state.value == bucket)
                return;
            state.value = bucket;

            UISound.PlayFor(slider, UISoundEvent.SliderTick);
        }

        sealed class Bucket
        {
            /// <summary>
            /// MinValue never matches a real bucket, so a slider's first change always ticks.
            /// </summary>
            public int value = int.MinValue;
        }
    }
}
