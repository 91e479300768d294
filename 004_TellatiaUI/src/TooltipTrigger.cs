using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// Opens after `--hv-delay-tooltip` of hover, or at once on focus, and anchors beside the
    /// target, flipping to the opposite side when the panel can't hold it.
    public class TooltipTrigger : Manipulator
    {
        /// <summary>
        /// One entry per tooltip element, keyed by that element, so several triggers can share one
        /// tooltip and the last one opened owns it.
        /// </summary>
        private static readonly Dictionary<VisualElement, TooltipTrigger> s_Owners =
            new Dictionary<VisualElement, TooltipTrigger>();

        private readonly VisualElement m_Tooltip;
        private readonly Action<VisualElement, VisualElement> m_Populate;
        private IVisualElementScheduledItem m_Pending;

        public TooltipTrigger(VisualElement tooltip,
            Action<VisualElement, VisualElement> populate = null)
        {
            m_Tooltip = tooltip;
            m_Populate = populate;
            m_Tooltip.pickingMode = PickingMode.Ignore;
            m_Tooltip.usageHints |= UsageHints.DynamicTransform;
            m_Tooltip.AddToClassList("hv-motion--quick");   // a tooltip shouldn't drift in slowly
            // A tooltip that is not yet in a panel starts hidden, so its first Show has a hidden
            // state to animate from.
            if (!UIMotion.IsHidden(m_Tooltip) && m_Tooltip.panel == null)
                m_Tooltip.AddToClassList("hv-motion-hidden");

            // Tracks layout — only while open.
            m_Tooltip.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Geometry changes while another trigger owns the shared tooltip, or while it is
                // closed, must not move it.
                if (Owner == this) Position();
            });
        }

        TooltipTrigger Owner
        {
            get => s_Owners.TryGetValue(m_Tooltip, out var owner) ? owner : null;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            target.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
            target.RegisterCallback<FocusInEvent>(OnFocusIn);
            target.RegisterCallback<FocusOutEvent>(OnFocusOut);
            target.RegisterCallback<DetachFromPanelEvent>(OnDetach);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
            target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
            target.UnregisterCallback<FocusInEvent>(OnFocusIn);
            target.UnregisterCallback<FocusOutEvent>(OnFocusOut);
            target.UnregisterCallback<DetachFromPanelEvent>(OnDetach);
        }

        void OnPointerEnter(PointerEnterEvent evt)
        {
            CancelPending();
            // Measured off the target, so it belongs on the element the tooltip sits on.
            float delay = MotionTokens.Seconds(target, "--hv-delay-tooltip");
            // Only one open can be pending at a time; each enter cancels the earlier one, so quick
            // passes over the target never stack opens.
            m_Pending = target.schedule.Execute(Open).StartingIn((long)(delay * 1000f));
        }

        void OnPointerLeave(PointerLeaveEvent evt)
        {
            CancelPending();
            // Keyboard focus outranks a stray pointer pass — don't pull the tip off focus.
            if (target.panel?.focusController?.focusedElement != target) Close();
        }

        void OnFocusIn(FocusInEvent evt)
        {
            CancelPending();
            // Focus opens at once, with no hover delay.
            Open();
        }

        void OnFocusOut(FocusOutEvent evt)
        {
            CancelPending();
            Close();
        }

        void OnDetach(DetachFromPanelEvent evt)
        {
            CancelPending();
            Close();
        }

        void CancelPending()
        {
            // Pausing stops the scheduled Open from running; dropping the reference lets the next
            // event schedule a new one.
            m_Pending?.Pause();
            m_Pending = null;
        }

        public void Open()
        {
            // Opening needs a target attached to a panel, because positioning reads its world
            // bounds.
            if (target == null || target.panel == null) return;
            // Ownership is claimed before populate and Position run, so the geometry callback
            // triggered by new content positions for this trigger.
            s_Owners[m_Tooltip] = this;
            m_Populate?.Invoke(target, m_Tooltip);
            Position();
            UIMotion.Show(m_Tooltip, MotionEnter.UpSmall, null, 0f);
        }

        public void Close()
        {
            // A trigger that no longer owns the shared tooltip leaves it alone, so closing one
            // target cannot hide a tooltip another target opened.
            if (Owner != this) return;
            s_Owners.Remove(m_Tooltip);
            UIMotion.Hide(m_Tooltip, null, MotionExit.Fade);
        }

        void Position()
        {
            var layer = m_Tooltip.hierarchy.parent;
            if (layer == null || target == null || target.panel == null) return;
            float space = MotionTokens.Number(target, "--hv-space-3");

            // The target's bounds in the tooltip layer's space.
            var local = layer.WorldToLocal(target.worldBound);
            var page = layer.contentRect;
            float w = m_Tooltip.layout.width;
            float h = m_Tooltip.layout.height;

            // Right of the target, flipping to the left when it won't fit.
            float x = local.xMax + space;
            // The flip needs a measured width; before the first layout w is NaN and the tooltip
            // stays on the right. For example, a target ending at x=900 with space 8 and w=150 on
            // a 1000-wide page gives 1058, which is past the edge, so x becomes xMin - 158.
            if (!float.IsNaN(w) && w > 0 && x + w > page.width) x = local.xMin - space - w;
            float y = local.yMin;
            // Overflow at the bottom clamps the tooltip up against the page bottom; a tooltip
            // taller than the page is pinned at 0.
            if (!float.IsNaN(h) && h > 0 && y + h > page.height) y = Mathf.Max(0, page.height - h);

            // These follow the target, never the parent — so they have to be explicit.
            m_Tooltip.style.left = x;
            m_Tooltip.style.top = y;
        }
    }
}
