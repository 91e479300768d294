using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// A three-dot "working" pulse for unbounded waits - a refresh, a connection check.
    /// For an actual fraction of progress use <see cref="ProgressBar"/> instead: a busy
    /// dot row would be a lie about how long is left.
    ///
    /// The pulse runs on real time, so it keeps moving while the game is paused or
    /// slowed.
    /// </summary>
    [UxmlElement]
    public partial class BusyIndicator : VisualElement
    {
        public const string ussClassName = "hv-busy";
        public const string dotUssClassName = "hv-busy__dot";

        /// <summary>
        /// Seconds for one full pulse cycle - a style token, so the game overrides it
        /// in USS without touching C#.
        /// </summary>
        public const string CycleToken = "--hv-dur-busy-cycle";

        const int DotCount = 3;
        const float FallbackCycle = 1.2f;

        // Opacity floor so a dot is never fully gone even at the trough.
        const float Floor = 0.25f;

        readonly VisualElement[] m_Dots = new VisualElement[DotCount];
        IVisualElementScheduledItem m_Tick;

        public BusyIndicator()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;
            for (int i = 0; i < DotCount; i++)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList(dotUssClassName);
                hierarchy.Add(dot);
                m_Dots[i] = dot;
            }

            // Pulse only while attached - the tick is per-frame.
            RegisterCallback<AttachToPanelEvent>(_ => Start());
            RegisterCallback<DetachFromPanelEvent>(_ => Stop());
        }

        void Start()
        {
            m_Tick?.Pause();
            // Pausing the old item first keeps a reattach from leaving two ticks running.
            m_Tick = schedule.Execute(Step).Every(0);
        }

        void Stop()
        {
            m_Tick?.Pause();
            m_Tick = null;
        }

        void Step()
        {
            // Hidden indicators skip the work but keep their schedule, so they pick up in phase
            // when shown.
            if (resolvedStyle.display == DisplayStyle.None || !visible)
                return;

            bool reduced = UIMotion.IsReduced(this);
            float cycle = MotionTokens.Seconds(this, CycleToken);
            // A missing or non-positive token falls back to 1.2 s, so the phase never divides by
            // zero.
            if (cycle <= 0f)
                cycle = FallbackCycle;

            // Real time, not scaled time: a paused game would freeze every dot.
            float phase = (float) (Time.realtimeSinceStartupAsDouble / cycle);
            for (int i = 0; i < DotCount; i++)
            {
                // Each dot leads the previous by a third of the cycle - a wave across.
                float p = Mathf.Repeat(phase - i / (float) DotCount, 1f);
                // Triangle 0..1..0 across the cycle. `reduced` drops the swing itself:
                // a steady three dots.
                float tri = reduced ? 1f : Mathf.Clamp01(1f - Mathf.Abs((p * 2f) - 1f) * 1.5f);
                // Opacity runs from 0.25 to 1.
                m_Dots[i].style.opacity = Floor + ((1f - Floor) * tri);
            }
        }
    }
}
