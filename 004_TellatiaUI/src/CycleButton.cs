using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// A value from a fixed list that steps rather than toggling. One control both
    /// shows and sets the value.
    ///
    /// Choices are presented in the order given. Read the chosen value with
    /// <see cref="index"/> or <see cref="value"/>, never the caption: the caption is
    /// the slot's name, the value is what it holds.
    ///
    /// A click, submit or (with <see cref="navigateSteps"/>) left/right navigation
    /// steps the value; <c>changed</c> fires whenever <see cref="index"/> changes.
    /// </summary>
    [UxmlElement]
    public partial class CycleButton : VisualElement, IUISoundSource
    {
        /// <summary>Stylesheet class names.</summary>
        public const string ussClassName = "hv-cycle";

        /// <summary>The slot's name.</summary>
        public const string captionUssClassName = "hv-cycle__caption";

        /// <summary>The slot's current value.</summary>
        public const string valueUssClassName = "hv-cycle__value";

        /// <summary>The chevron glyph.</summary>
        public const string chevronUssClassName = "hv-cycle__chevron";

        /// <summary>The focus ring.</summary>
        public const string focusUssClassName = "hv-cycle__focus";
        public const string hoverUssClassName = "hv-cycle--hover";
        public const string forcedFocusUssClassName = "hv-cycle--focus";
        public const string fieldUssClassName = "hv-cycle--field";

        readonly CapsLabel m_Caption;
        readonly CapsLabel m_Value;

        public event Action<int> changed;

        readonly List<string> m_Options = new();

        public CycleButton()
        {
            AddToClassList(ussClassName);
            focusable = true;

            var focus = new VisualElement { pickingMode = PickingMode.Ignore };
            focus.AddToClassList(focusUssClassName);
            hierarchy.Add(focus);

            // Labels ignore picking so clicks reach the cycle itself.
            m_Caption = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Caption.AddToClassList(captionUssClassName);
            m_Caption.AddToClassList("hv-motion-hidden");
            hierarchy.Add(m_Caption);

            m_Value = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Value.AddToClassList(valueUssClassName);
            hierarchy.Add(m_Value);

            var chevron = new VisualElement { pickingMode = PickingMode.Ignore };
            chevron.AddToClassList(chevronUssClassName);
            hierarchy.Add(chevron);

            RegisterCallback<PointerDownEvent>(OnPointerDown);
            // The no-op Clickable gives the element press handling; stepping itself happens in
            // OnPointerDown and the submit handler.
            this.AddManipulator(new Clickable(() => { }));

            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                Step(1);
                evt.StopPropagation();
            });
            RegisterCallback<NavigationMoveEvent>(OnNavigationMove);
        }

        /// <summary>
        /// Whether left/right navigation steps the value instead of moving focus.
        /// Off by default.
        /// </summary>
        [UxmlAttribute("navigate-steps")]
        public bool navigateSteps { get; set; }

        /// <summary>The slot's name; hidden while empty.</summary>
        [UxmlAttribute]
        public string caption
        {
            get => m_Caption.text;
            set
            {
                m_Caption.text = value;
                m_Caption.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(value));
            }
        }

        /// <summary>Cue key for the host sound provider.</summary>
        [UxmlAttribute]
        public string sound { get; set; }

        /// <summary>
        /// Comma-separated, in the order the host wants them cycled.
        /// </summary>
        [UxmlAttribute]
        public string choices
        {
            get => string.Join(",", m_Options);
            // An empty or null string clears the choices rather than producing a single empty
            // option.
            set => SetOptions(string.IsNullOrEmpty(value)
                ? Array.Empty<string>()
                : value.Split(','));
        }

        public IReadOnlyList<string> options => m_Options;

        /// <summary>Replaces the choices in place, trimming each, and re-clamps the current
        /// index without firing <c>changed</c>.</summary>
        public void SetOptions(IEnumerable<string> options)
        {
            m_Options.Clear();
            if (options != null)
                foreach (var option in options)
                    m_Options.Add(option?.Trim() ?? string.Empty);

            // Re-clamps the old index against the new list; a shorter list can move the index
            // silently, with no changed event.
            SetIndexWithoutNotify(m_Index);
        }

        int m_Index;

        /// <summary>The chosen value's index in <see cref="options"/>, clamped to the
        /// list. Fires <c>changed</c> when it changes.</summary>
        [UxmlAttribute]
        public int index
        {
            get => m_Index;
            set
            {
                var previous = m_Index;
                SetIndexWithoutNotify(value);
                if (m_Index != previous)
                    changed?.Invoke(m_Index);
            }
        }

        /// <summary>The chosen option, or empty when there is none.</summary>
        public string value => m_Index >= 0 && m_Index < m_Options.Count ? m_Options[m_Index] : string.Empty;

        /// <summary>
        /// Sets the index without firing <c>changed</c>, for hosts binding the element
        /// to their own data.
        /// </summary>
        public void SetIndexWithoutNotify(int value)
        {
            // An empty list pins the index at 0, so value then returns "". Otherwise the index is
            // clamped to the list, never wrapped: 7 on three options becomes 2.
            m_Index = m_Options.Count == 0 ? 0 : Math.Max(0, Math.Min(value, m_Options.Count - 1));
            m_Value.text = this.value;
        }

        /// <summary>
        /// Steps by <paramref name="step"/> options, wrapping at both ends, and plays the
        /// press cue. A disabled or empty cycle does nothing.
        /// </summary>
        public void Step(int step)
        {
            if (m_Options.Count == 0 || !enabledInHierarchy) return;
            // The cue plays even when a one-option cycle steps back onto the same index and
            // changed does not fire.
            UISound.PlayFor(this, "press", 1f);
            // The double modulo keeps the result non-negative: stepping -1 from 0 of three gives
            // ((−1 % 3) + 3) % 3 = 2.
            index = ((m_Index + step) % m_Options.Count + m_Options.Count) % m_Options.Count;
        }

        void OnNavigationMove(NavigationMoveEvent evt)
        {
            if (!navigateSteps) return;

            var step = evt.direction == NavigationMoveEvent.Direction.Left ? -1
                     : evt.direction == NavigationMoveEvent.Direction.Right ? 1 : 0;
            if (step == 0) return;

            Step(step);
            evt.StopPropagation();
            // Stopping propagation alone still lets the focus controller move focus, so the event
            // is also ignored there.
            focusController?.IgnoreEvent(evt);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            // Right click or shift-click steps backward, left click forward.
            if (evt.button == (int)MouseButton.RightMouse ||
                (evt.button == (int)MouseButton.LeftMouse && evt.shiftKey))
                Step(-1);
            else if (evt.button == (int)MouseButton.LeftMouse)
                Step(1);
            else
                return;
            // Only handled buttons are stopped; middle and other buttons returned earlier and
            // still propagate.
            evt.StopPropagation();
        }
    }
}
