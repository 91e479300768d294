/*
 * Animates a ScrollView's offset toward a clamped target that wheel input, paging keys, focus
 * changes and ScrollTo calls all write to. A per-frame scheduled Step moves the view part of the
 * way on each tick with exponential easing, snaps once close, and drops the animation when the
 * offset no longer matches what it last wrote. Wheel events are caught while trickling down, so an
 * outer view yields to nested views that still have room or were just wheeled. A static weak table
 * maps each view to its scroller, which lets Attach reuse one instance and lets parents query
 * nested scrollers.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    // Per-ScrollView animation controller: it owns the eased target offset, while the native ScrollView only
    // mirrors the current frame. External scroll changes, such as dragging its scrollbar, stop the animation.
    public class SmoothScroller : Manipulator
    {
        /// <summary>
        /// Starts at negative infinity, so no latch is active before the first consumed wheel
        /// event.
        /// </summary>
        double m_LastWheelTime = double.NegativeInfinity;
        public const string StepToken = "--hv-scroll-step";
        public const string SmoothingToken = "--hv-scroll-smoothing";
        public const string MarginToken = "--hv-scroll-margin";
        public const string LatchToken = "--hv-scroll-latch";
        /// <summary>
        /// Pixel distance at which the animation snaps to its target and within which an offset
        /// counts as resting at an edge.
        /// </summary>
        const float SettleDistance = .5f;
        /// <summary>
        /// Compared against a squared distance, so the view may differ by up to 1 pixel from the
        /// last written offset before an outside move is assumed.
        /// </summary>
        const float ExternalMoveTolerance = 1f;
        ScrollView m_ScrollView;
        IVisualElementScheduledItem m_Tick;
        /// <summary>
        /// m_LastApplied is the offset read back after the last write, which Step uses to detect
        /// outside moves.
        /// </summary>
        Vector2 m_Target, m_LastApplied;
        double m_LastTickTime;
        bool m_Animating;

        public Vector2 targetOffset => m_Target;
        // Lets tests substitute a deterministic virtual clock.
        public Func<double> clock = () => Time.realtimeSinceStartupAsDouble;
        static double Now(SmoothScroller s) => s.clock();
        public bool isAnimating => m_Animating;

        protected override void RegisterCallbacksOnTarget()
        {
            m_ScrollView = target as ScrollView;
            if (m_ScrollView == null) throw new InvalidOperationException("SmoothScroller must be added to a ScrollView.");
            m_ScrollView.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
            m_ScrollView.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            m_ScrollView.RegisterCallback<KeyDownEvent>(OnKeyDown);
            m_ScrollView.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            m_ScrollView.RegisterCallback<DetachFromPanelEvent>(OnDetach);
            // Starting from the current offset keeps the first wheel step from jumping back to
            // zero.
            m_Target = m_ScrollView.scrollOffset;
        }
        protected override void UnregisterCallbacksFromTarget()
        {
            // Runs before unregistering, while m_ScrollView is still set, so the target resyncs to
            // the final offset.
            Stop();
            m_ScrollView.UnregisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
            m_ScrollView.UnregisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            m_ScrollView.UnregisterCallback<KeyDownEvent>(OnKeyDown);
            m_ScrollView.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            m_ScrollView.UnregisterCallback<DetachFromPanelEvent>(OnDetach);
        }
        public Vector2 maxOffset
        {
            get
            {
                var content = m_ScrollView.contentContainer.layout;
                var viewport = m_ScrollView.contentViewport.layout;
                // NaN sizes, as before a layout pass, count as 0; content 1200 tall in a 400-high
                // viewport gives a vertical maximum of 800.
                return new Vector2(Mathf.Max(0.0f, Valid(content.width) - Valid(viewport.width)),
                    Mathf.Max(0.0f, Valid(content.height) - Valid(viewport.height)));
            }
        }
        public void ScrollTo(Vector2 offset, bool animate = true)
        {
            m_Target = Clamp(offset);
            // Jumps without animating when the caller asks, when the smoothing token is zero or
            // less, or when the view is off a panel; pausing the tick stops a running animation
            // from overwriting the jump.
            if (!animate || Smoothing() <= 0.0f || m_ScrollView.panel == null)
            { m_Animating = false; m_Tick?.Pause(); Apply(m_Target); return; }
            Start();
        }
        public void ScrollIntoView(VisualElement element, bool animate = true)
        {
            if (element == null || element.panel == null || !m_ScrollView.contentContainer.Contains(element)) return;
            float margin = MotionTokens.Number(m_ScrollView, MarginToken);
            var viewport = m_ScrollView.contentViewport.worldBound;
            var bound = element.worldBound;
            // The part of the motion still pending; subtracting it from the element's bounds
            // predicts where the element will sit once the target is reached.
            var view = m_Target - (Vector2)m_ScrollView.scrollOffset;
            float low = bound.yMin - view.y, high = bound.yMax - view.y;
            var next = m_Target;
            // An element taller than the viewport minus both margins, or above the top margin, is
            // aligned to the top margin; one past the bottom margin is aligned to the bottom. With
            // a viewport from 100 to 500, margin 10 and an element from 520 to 560 with nothing
            // pending, next.y grows by 70.
            if (bound.height + margin * 2.0f > viewport.height || low < viewport.yMin + margin) next.y += low - (viewport.yMin + margin);
            else if (high > viewport.yMax - margin) next.y += high - (viewport.yMax - margin);
            else return;
            ScrollTo(next, animate);
        }
        public void Stop()
        {
            m_Animating = false; m_Tick?.Pause();
            // Resyncing keeps later wheel steps relative to where the view actually stopped.
            if (m_ScrollView != null) m_Target = m_ScrollView.scrollOffset;
        }
        // Public deterministic tick for non-panel tests and package tooling.
        public void Step()
        {
            if (!m_Animating) return;
            var current = m_ScrollView.scrollOffset;
            // Movement of more than 1 pixel since the last write, such as a scrollbar drag, ends
            // the animation rather than fighting it.
            if (((Vector2)current - m_LastApplied).sqrMagnitude > ExternalMoveTolerance) { Stop(); return; }
            double now = Now(this); float elapsed = Mathf.Max(0.0f, (float)(now - m_LastTickTime));
            m_LastTickTime = now;
            m_Target = Clamp(m_Target);
            float smoothing = Smoothing();
            // The fraction of the remaining distance covered this tick depends on elapsed time and
            // not on frame count: with smoothing 0.1 s and 0.016 s elapsed, progress is 1 -
            // e^-0.16, about 0.148.
            float progress = smoothing <= 0.0f ? 1.0f : 1.0f - Mathf.Exp(-elapsed / smoothing);
            var next = Vector2.LerpUnclamped(current, m_Target, progress);
            if ((m_Target - next).sqrMagnitude <= SettleDistance * SettleDistance) { Apply(m_Target); m_Animating = false; m_Tick?.Pause(); }
            else Apply(next);
        }
        void OnWheel(WheelEvent evt)
        {
            float vertical = evt.delta.y / 3.0f, horizontal = evt.delta.x / 3.0f;
            // Wheel events with no movement on either axis are left to other handlers.
            if (Mathf.Approximately(vertical, 0) && Mathf.Approximately(horizontal, 0)) return;
            // Inner-first routing: a nested ScrollView wins while it can still move in the requested direction,
            // or while it still holds the latch of the previous wheel event. Otherwise this ScrollView takes over.
            if (NestedClaims(evt.target as VisualElement, Mathf.Sign(vertical))) return;
            var max = maxOffset;
            // With vertical overflow, the vertical part scrolls y and any horizontal part scrolls
            // x; without it, the vertical part scrolls x unless a horizontal part is present.
            bool verticalTrack = max.y > 0.0f;
            var start = m_Target;
            float step = MotionTokens.Number(m_ScrollView, StepToken);
            if (verticalTrack) m_Target.y += vertical * step;
            else m_Target.x += (Mathf.Approximately(horizontal, 0) ? vertical : horizontal) * step;
            if (verticalTrack && !Mathf.Approximately(horizontal, 0)) m_Target.x += horizontal * step;
            m_Target = Clamp(m_Target);
            // True when this event moved the target by more than 0.1 pixel or an earlier animation
            // is still running.
            bool wasAnimating = (m_Target - start).sqrMagnitude > 0.01f || m_Animating;
            // Counts as an edge only when nothing moved and the current offset already rests
            // within the settle distance of the top for upward input, or of the bottom otherwise.
            bool atEdge = !wasAnimating && (vertical < 0 ? m_ScrollView.scrollOffset.y <= SettleDistance : m_ScrollView.scrollOffset.y >= max.y - SettleDistance);
            bool latched = Now(this) - m_LastWheelTime < MotionTokens.Seconds(m_ScrollView, LatchToken);
            // An unhandled event can reach an outer view, but an event that arrives within the
            // latch time of the last consumed one is still consumed, so a fling that hits the end
            // does not spill into the parent.
            if (atEdge && !latched) return;
            m_LastWheelTime = Now(this);
            evt.StopPropagation();
            // The event stays consumed even when the target did not move, such as a latched wheel
            // at an edge.
            if (!wasAnimating) return;
            ScrollTo(m_Target, true);
        }
        bool NestedClaims(VisualElement element, float direction)
        {
            // Walks from the event target up to, but not including, this view, and asks each
            // ScrollView in between whether it takes the wheel.
            for (var local = element; local != null && local != m_ScrollView; local = local.hierarchy.parent)
                if (local is ScrollView view)
                {
                    var own = SmoothScrollerOf(view);
                    if (own != null) { if (own.CanScroll(direction) || own.IsLatched()) return true; continue; }
                    // A view without a recorded scroller is judged by its current offset against
                    // its native vertical scroller's high value.
                    float high = view.verticalScroller.highValue, value = view.scrollOffset.y;
                    if (direction < 0 ? value > SettleDistance : value < high - SettleDistance) return true;
                }
            return false;
        }
        /// <summary>
        /// Uses the target rather than the current offset, so room already claimed by a pending
        /// animation counts as used.
        /// </summary>
        bool CanScroll(float direction) => direction < 0 ? m_Target.y > SettleDistance : m_Target.y < maxOffset.y - SettleDistance;
        bool IsLatched() => Now(this) - m_LastWheelTime < MotionTokens.Seconds(m_ScrollView, LatchToken);
        /// <summary>
        /// A press, such as on a scrollbar, ends the animation and resyncs the target.
        /// </summary>
        void OnPointerDown(PointerDownEvent evt) { if (m_Animating) Stop(); }
        void OnFocusIn(FocusInEvent evt)
        {
            // Defer until layout is valid.
            if (evt.target is VisualElement element && element != m_ScrollView) element.schedule.Execute(() => ScrollIntoView(element));
        }
        void OnKeyDown(KeyDownEvent evt)
        {
            // Pages by 85% of the viewport height from the target, 340 for a 400-pixel viewport,
            // so repeated presses add up before the animation lands; only the four handled keys
            // stop propagation.
            float page = m_ScrollView.contentViewport.layout.height * .85f; bool handled = true;
            switch (evt.keyCode)
            {
                case KeyCode.PageDown: ScrollTo(m_Target + new Vector2(0, page)); break;
                case KeyCode.PageUp: ScrollTo(m_Target - new Vector2(0, page)); break;
                case KeyCode.Home: ScrollTo(new Vector2(m_Target.x, 0)); break;
                case KeyCode.End: ScrollTo(new Vector2(m_Target.x, maxOffset.y)); break;
                default: handled = false; break;
            }
            if (handled) evt.StopPropagation();
        }
        void OnDetach(DetachFromPanelEvent evt) => Stop();
        void Start()
        {
            // Returning early keeps the last tick time, so a call during an animation does not
            // reset the elapsed time.
            if (m_Animating) return;
            // Recording the current offset stops the first Step from mistaking the starting
            // position for an outside move.
            m_Animating = true; m_LastApplied = m_ScrollView.scrollOffset; m_LastTickTime = Now(this);
            // The scheduled item is created once and later paused and resumed; Every(0) repeats it
            // on each scheduler update.
            if (m_Tick == null) m_Tick = m_ScrollView.schedule.Execute(Step).Every(0);
            else m_Tick.Resume();
        }
        /// <summary>
        /// Reading the offset back records what the view actually holds, which is the value Step
        /// compares against.
        /// </summary>
        void Apply(Vector2 offset) { m_ScrollView.scrollOffset = offset; m_LastApplied = m_ScrollView.scrollOffset; }
        float Smoothing() => MotionTokens.Seconds(m_ScrollView, SmoothingToken);
        Vector2 Clamp(Vector2 offset)
        {
            var max = maxOffset;
            return new Vector2(Mathf.Clamp(offset.x, 0.0f, max.x), Mathf.Clamp(offset.y, 0.0f, max.y));
        }
        static float Valid(float v) => float.IsNaN(v) ? 0.0f : v;
        /// <summary>
        /// Weakly keyed, so an entry does not on its own keep its ScrollView alive. Only scrollers
        /// created through Attach are recorded; one added directly with AddManipulator is not found
        /// by SmoothScrollerOf.
        /// </summary>
        static readonly ConditionalWeakTable<ScrollView, SmoothScroller> s_ByView = new ConditionalWeakTable<ScrollView, SmoothScroller>();
        public static SmoothScroller SmoothScrollerOf(ScrollView view)
            => view != null && s_ByView.TryGetValue(view, out var result) ? result : null;
        public static SmoothScroller Attach(ScrollView view)
        {
            // Reusing the recorded scroller keeps each view to a single manipulator and a single
            // target.
            var existing = SmoothScrollerOf(view);
            if (existing != null) return existing;
            var scroller = new SmoothScroller();
            s_ByView.Add(view, scroller);
            view.AddManipulator(scroller);
            return scroller;
        }
    }

    // Authorable ScrollView with a SmoothScroller attached.
    [UxmlElement]
    public partial class SmoothScrollView : ScrollView
    {
        public SmoothScrollView() : this(ScrollViewMode.Vertical) {}
        /// <summary>
        /// Attaching through Attach records the scroller, so parent scrollers' nested-view checks
        /// find it.
        /// </summary>
        public SmoothScrollView(ScrollViewMode mode) : base(mode) { scroller = SmoothScroller.Attach(this); }
        public SmoothScroller scroller { get; }
    }
}
