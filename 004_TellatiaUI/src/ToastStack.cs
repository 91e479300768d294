using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// Stack of transient notifications. Toasts enter from the right edge, pile downward,
    /// and leave on their own — or via `Dismiss`.
    [UxmlElement]
    public partial class ToastStack : VisualElement
    {
        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() => new ToastStack();
        }

        public const string ussClassName = "hv-toast-stack";
        public const string slotUssClassName = "hv-toast-stack__slot";

        /// Maximum toasts on screen; the oldest folds away when a push would exceed it.
        public const int MaxVisible = 4;

        private readonly List<VisualElement> m_Slots = new List<VisualElement>();
        private double m_NextEnterAt;

        public ToastStack()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;
        }

        public int count => m_Slots.Count;

        public Toast Push(string title, string message = null, ToastKind kind = ToastKind.Info)
        {
            var toast = new Toast(title, message, kind) { usageHints = UsageHints.DynamicTransform }; // it animates
            var slot = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            slot.AddToClassList(slotUssClassName);
            slot.Add(toast);

            slot.RegisterCallback<GeometryChangedEvent>(_ => Relayout());

            // Entries queue with a stagger — several pushed in one frame shouldn't all fly in together.
            toast.AddToClassList("hv-motion--quick");

            double now = Time.realtimeSinceStartupAsDouble;
            float stagger = MotionTokens.Seconds(this, "--hv-dur-stagger");
            // The next free entry time moves one stagger past this toast's start, so with a 0.1 s
            // stagger three pushes in one frame enter at 0, 0.1 and 0.2 s.
            double enterAt = Math.Max(now, m_NextEnterAt);
            m_NextEnterAt = enterAt + stagger;
            long delayMs = (long)((enterAt - now) * 1000);
            UIMotion.Show(toast, MotionEnter.FromRight, null, (float)(enterAt - now));

            // Index 0 is the newest and sits at the top; the last slot is the oldest, which is the
            // one the overflow check removes.
            m_Slots.Insert(0, slot);
            Add(slot);
            Relayout();

            UISound.PlayFor(this, "toast", 1f);

            // The timer counts from when the staggered enter starts, so the toast gets a full
            // duration after it actually appears.
            float lifetime = MotionTokens.Seconds(this, "--hv-dur-toast");
            // With a 200 ms stagger delay and a 4 s lifetime, the dismissal fires 4200 ms after
            // the push.
            toast.schedule.Execute(() => Dismiss(slot))
                 .StartingIn(delayMs + (long)(lifetime * 1000f));

            // Drop the oldest rather than queue: a stale toast erodes trust in a live one.
            if (m_Slots.Count > MaxVisible)
            {
                int visible = 0;
                foreach (var s in m_Slots)
                    if (s.childCount > 0 && !UIMotion.IsHiding(s[0])) visible++;
                for (int i = m_Slots.Count - 1; i >= 0 && visible > MaxVisible; i--)
                {
                    if (m_Slots[i].childCount == 0 || UIMotion.IsHiding(m_Slots[i][0])) continue;
                    Dismiss(m_Slots[i]);
                    visible--;
                }
            }

            return toast;
        }

        public void Clear()
        {
            foreach (var slot in new List<VisualElement>(m_Slots))
                Dismiss(slot);
        }

        void Dismiss(VisualElement slot)
        {
            // Repeated calls for a slot already removed, or a slot emptied some other way, do
            // nothing.
            if (!m_Slots.Contains(slot) || slot.childCount == 0) return;

            var toast = slot[0];
            if (UIMotion.IsHiding(toast)) return;            // a timer can race a manual dismissal

            UIMotion.Hide(toast, () =>
            {
                // The slot stays in the list until its exit finishes, so count includes toasts
                // that are still leaving.
                m_Slots.Remove(slot);
                slot.RemoveFromHierarchy();
                Relayout();
            }, MotionExit.ToRight);
        }

        void Relayout()
        {
            float gap = MotionTokens.Number(this, "--hv-space-2");
            float y = 0;
            bool measured = true;   // "everything so far had real geometry"

            foreach (var slot in m_Slots)
            {
                var rect = slot.layout;
                float height = rect.height;

                // Once any slot lacks real geometry, every slot below it counts as unmeasured too,
                // because its y offset was built from an unknown height.
                measured &= !float.IsNaN(height) && height > 0;
                // userData holds the flag from the previous pass; it is true only when this slot
                // and every slot above it were measured both then and now.
                bool firstPaint = slot.userData is bool b && b && measured;
                UIMotion.MoveTo(slot, new Vector2(0, y), Vector2.one, firstPaint);
                slot.userData = measured;

                // A NaN height adds nothing, so the slots below move up into its space until it
                // has been measured.
                if (!float.IsNaN(height)) y += height + gap;
            }
        }
    }
}
