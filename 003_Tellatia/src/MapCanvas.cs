/*
 * Turns a UI Toolkit element into a pannable, zoomable 2D map whose items come from a subclass
 * through ItemCount, ItemWorld and Draw. Every view change funnels into ViewChanged, which
 * repaints, re-places labels and calls the overlay hook. One world-to-screen mapping serves
 * drawing, picking, arrow travel and labels. The view is a current centre and scale that ease
 * towards targets on a scheduled tick, which pauses once settled; drags and reduced motion write
 * both at once. Pointer, wheel and navigation input ends in SetSelected, SetHovered and the
 * picked, activated and hoverChanged events, and colours are read back from hidden styled children
 * into Ink on each generate.
 */
using System;
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// 2D map substrate: a flat surface with pan, zoom, hover, selection and keyboard
    /// travel as pure geometry. Concrete maps supply the items, their world positions,
    /// the fit and the detail drawing, then call <see cref="ViewChanged"/> once their own
    /// state is consistent. The ink colours and the decluttered labels are kept here.
    /// </summary>
    public abstract class MapCanvas : VisualElement
    {
        /// <summary>
        /// Class names applied to the canvas, its ink children, the label layer and each label; the
        /// label modifier names are also compared against LabelModifier's return value.
        /// </summary>
        public const string ussClassName = "hv-map";
        public const string inkUssClassName = "hv-map__ink";
        public const string labelLayerUssClassName = "hv-map__labels";
        public const string labelUssClassName = "hv-map__label";
        public const string labelShownUssClassName = "hv-map__label--shown";
        public const string labelAccentUssClassName = "hv-map__label--accent";
        public const string labelDimUssClassName = "hv-map__label--dim";
        public const string draggingUssClassName = "hv-map--dragging";

        /// <summary>Travel beyond this, held, becomes a drag; a shorter contact is a pick.</summary>
        public const float DragThreshold = 6f;

        /// <summary>Pick radius in pixels, touch-deep by design.</summary>
        public const float PickRadius = 16f;

        /// <summary>Scale factor one wheel notch applies.</summary>
        public const float WheelZoom = 1.25f;

        /// <summary>Exponential smoothing time constant for programmatic pans.</summary>
        public const float Smoothing = 0.07f;

        /// <summary>Label type size, line height and gap from its item, in pixels.</summary>
        public const float LabelFontSize = 14f;
        public const float LabelHeight = 18f;
        public const float LabelGap = 10f;
        /// <summary>Half the size of the mark kept clear around each visible item.</summary>
        public const float MarkRadius = 5f;

        /// <summary>
        /// One hidden child per entry of s_InkNames, in the same order, so index i of m_Inks, Ink
        /// and s_InkNames all describe the same ink.
        /// </summary>
        readonly VisualElement[] m_Inks = new VisualElement[17];
        /// <summary>Resolved ink colours, read once per generate and shared with subclasses.</summary>
        protected readonly Color[] Ink = new Color[17];
        /// <summary>
        /// Child layer that holds the recycled label elements; it is added after the ink layer and
        /// children draw over the generated mesh, so labels sit above the subclass's drawing.
        /// </summary>
        readonly VisualElement m_LabelLayer;
        /// <summary>
        /// Pooled labels; the pool only grows, and surplus entries are hidden by dropping the shown
        /// class.
        /// </summary>
        readonly List<CapsLabel> m_Labels = new();
        /// <summary>
        /// Parallel to m_Labels: the string reference last assigned to each label, compared by
        /// reference to skip redundant text updates.
        /// </summary>
        readonly List<string> m_LabelSources = new();
        /// <summary>
        /// Working lists kept as fields and cleared on every label pass, so each update reuses
        /// their storage.
        /// </summary>
        readonly List<MapLabelCandidate> m_Candidates = new();
        readonly List<MapLabelCandidate> m_Marks = new();
        /// <summary>
        /// Filled by MapLabels.Declutter; m_Placed holds item indices and m_PlacedLeft, read at the
        /// same index, says whether that label goes on the left side.
        /// </summary>
        readonly List<int> m_Placed = new();
        readonly List<bool> m_PlacedLeft = new();

        /// <summary>Current centre and scale, and the targets they ease towards.</summary>
        protected Vector2 m_Center;
        protected float m_Scale = 1f;
        protected Vector2 m_TargetCenter;
        protected float m_TargetScale = 1f;
        /// <summary>
        /// Set once the subclass's Fit has run against a usable size; later geometry changes then
        /// keep the person's view instead of refitting.
        /// </summary>
        bool m_Fitted;

        /// <summary>
        /// The single scheduled animation item, created lazily by StartTick, paused when motion
        /// settles and dropped on detach.
        /// </summary>
        IVisualElementScheduledItem m_Tick;
        double m_LastTick;
        /// <summary>
        /// Time the current selection began its entrance; negative infinity makes SelectionT read
        /// as already finished.
        /// </summary>
        double m_SelectedAt = double.NegativeInfinity;

        /// <summary>
        /// Press state for the one tracked pointer: whether it is down, whether it has crossed the
        /// drag threshold, its id, where it went down and its last seen position.
        /// </summary>
        bool m_Down;
        bool m_Dragging;
        int m_PointerId = -1;
        Vector2 m_DownPos;
        Vector2 m_LastPos;

        /// <summary>
        /// Item indices, -1 meaning none.
        /// </summary>
        int m_Selected = -1;
        int m_Hovered = -1;

        public int selectedIndex => m_Selected;
        public int hoveredIndex => m_Hovered;
        public Vector2 center => m_Center;
        public float scale => m_Scale;
        /// <summary>
        /// Subclasses set these bounds; SetView and ZoomBy clamp every target scale into them, and
        /// pannable false turns off PanBy, ZoomBy, wheel zoom and drag panning.
        /// </summary>
        public float minScale { get; protected set; } = 0.01f;
        public float maxScale { get; protected set; } = 100f;
        public bool pannable { get; protected set; } = true;

        /// <summary>A press that reached the surface and picked this item. Fires from
        /// pointer-up, after the motion test — a drag never emits it.</summary>
        public event Action<int> picked;

        /// <summary>Confirmation of the current selection: a double press, or submit.</summary>
        public event Action<int> activated;

        /// <summary>Fires when the surface hovers a different item, including clearing to -1.</summary>
        public event Action<int> hoverChanged;

        protected MapCanvas()
        {
            AddToClassList(ussClassName);
            // Focusable with a tab index so the element can hold focus and receive navigation move
            // and submit events.
            focusable = true;
            tabIndex = 0;
            // Hints that the element's transform is expected to change often.
            usageHints = UsageHints.DynamicTransform;
            generateVisualContent += OnGenerate;

            // The colour layer: one child per ink, resolved through the stylesheet.
            var inks = new VisualElement { pickingMode = PickingMode.Ignore };
            inks.AddToClassList("hv-map__inks");
            // Each ink child gets a class "hv-map__ink--" plus its name, so the stylesheet decides
            // the colour that OnGenerate reads back.
            for (var i = 0; i < m_Inks.Length; i++)
            {
                var ink = new VisualElement { pickingMode = PickingMode.Ignore };
                ink.AddToClassList(inkUssClassName);
                ink.AddToClassList("hv-map__ink--" + s_InkNames[i]);
                inks.Add(ink);
                m_Inks[i] = ink;
            }
            hierarchy.Add(inks);

            m_LabelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            m_LabelLayer.AddToClassList(labelLayerUssClassName);
            hierarchy.Add(m_LabelLayer);

            RegisterCallback<GeometryChangedEvent>(OnGeometry);
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            // Losing capture ends the press, so a drag cannot stay stuck when the pointer is taken
            // elsewhere.
            RegisterCallback<PointerCaptureOutEvent>(_ => EndPress());
            // Hover clears on leave only when no press is active, keeping the hover stable during
            // a captured drag.
            RegisterCallback<PointerLeaveEvent>(_ => { if (!m_Down) SetHovered(-1); });
            RegisterCallback<WheelEvent>(OnWheel);
            RegisterCallback<NavigationMoveEvent>(OnNavigationMove);
            RegisterCallback<NavigationSubmitEvent>(OnSubmit);
            // Pausing and forgetting the tick on detach makes StartTick schedule a fresh one if
            // the element is attached again.
            RegisterCallback<DetachFromPanelEvent>(_ => { m_Tick?.Pause(); m_Tick = null; });
        }

        // ------------------------------------------------------------------
        // Subclass contract
        // ------------------------------------------------------------------

        protected abstract int ItemCount { get; }
        /// <summary>
        /// World coordinates use Y up; WorldToScreen flips Y onto the screen.
        /// </summary>
        protected abstract Vector2 ItemWorld(int index);
        protected abstract void Draw(MeshGenerationContext context, Painter2D painter);

        /// <summary>
        /// Decide centre and scale from the contained bounds so the whole subject is
        /// seen on first layout, locked so a resize cannot change the zoom a person chose.
        /// </summary>
        protected abstract void Fit(Rect rect);

        // ------------------------------------------------------------------
        // View
        // ------------------------------------------------------------------

        /// <summary>Where a world point lands on screen. Exposed rather than replicated
        /// so labels, rings, and connectors share one mapping.</summary>
        public Vector2 WorldToScreen(Vector2 world)
        {
            // Example: scale 2, centre (10,0), content centre (200,150); world (15,5) maps to x =
            // 200 + 5·2 = 210 and y = 150 − 5·2 = 140, higher on screen because world Y points up.
            var rect = contentRect;
            return new Vector2(
                rect.center.x + (world.x - m_Center.x) * m_Scale,
                rect.center.y - (world.y - m_Center.y) * m_Scale);
        }

        public Vector2 ScreenToWorld(Vector2 screen)
        {
            // Exact inverse of WorldToScreen for the current, not target, view, so it matches what
            // is on screen this frame.
            var rect = contentRect;
            return new Vector2(
                m_Center.x + (screen.x - rect.center.x) / m_Scale,
                m_Center.y - (screen.y - rect.center.y) / m_Scale);
        }

        /// <param name="pixelsPerUnit">
        /// Target scale; pass -1 to change the centre alone and leave the zoom a
        /// person chose.
        /// </param>
        public void SetView(Vector2 worldCenter, float pixelsPerUnit, bool animate = true)
        {
            m_TargetCenter = worldCenter;
            // Any value of zero or below keeps the existing target scale, which is how
            // EnsureVisible pans without touching the zoom.
            if (pixelsPerUnit > 0f)
                m_TargetScale = Mathf.Clamp(pixelsPerUnit, minScale, maxScale);

            // Without animation, under reduced motion, or with no panel to schedule on, the target
            // is applied at once and the view repainted.
            if (!animate || UIMotion.IsReduced(this) || panel == null)
            {
                m_Center = m_TargetCenter;
                m_Scale = m_TargetScale;
                ViewChanged();
            }
            else
            {
                StartTick();
            }
        }

        /// <summary>Pan by a screen-space offset in pixels, Y pointing down.</summary>
        public void PanBy(Vector2 pixels)
        {
            if (!pannable || pixels.sqrMagnitude < 0.0001f)
                return;
            // Both the target and the current centre shift, each by its own scale, so a pan during
            // an eased zoom moves the view now without disturbing where it is heading.
            m_TargetCenter += new Vector2(pixels.x, -pixels.y) / m_TargetScale;
            m_Center += new Vector2(pixels.x, -pixels.y) / m_Scale;
            ViewChanged();
        }

        public void ZoomBy(float factor, Vector2? about = null)
        {
            if (!pannable || Mathf.Approximately(factor, 1f))
                return;
            // Without an explicit point the zoom is about the centre of the content rectangle.
            var anchor = about ?? contentRect.center;
            float newTarget = Mathf.Clamp(m_TargetScale * factor, minScale, maxScale);

            // Zoom about a point: whatever lies under it stays put.
            var rect = contentRect;
            // The world point under the anchor is measured in the target view, so several wheel
            // notches during one animation compound instead of restarting from the current frame.
            var beneath = new Vector2(
                m_TargetCenter.x + (anchor.x - rect.center.x) / m_TargetScale,
                m_TargetCenter.y - (anchor.y - rect.center.y) / m_TargetScale);
            // Solves for the centre that puts that world point back under the anchor at the new
            // scale. Example: anchor 100 px right of centre, scale 2 to 4: the point is 50 units
            // right of the old centre, so the new centre is that point minus 25 units. If clamping
            // leaves the scale unchanged, the centre comes out unchanged.
            m_TargetCenter = new Vector2(
                beneath.x - (anchor.x - rect.center.x) / newTarget,
                beneath.y + (anchor.y - rect.center.y) / newTarget);
            m_TargetScale = newTarget;

            if (UIMotion.IsReduced(this))
            {
                m_Center = m_TargetCenter;
                m_Scale = m_TargetScale;
                ViewChanged();
            }
            else
            {
                StartTick();
            }
        }

        /// <summary>Pan, only when the point is not already well inside the frame — used
        /// to keep the open selection on screen as the view moves under it.</summary>
        public void EnsureVisible(Vector2 world, float margin = 64f)
        {
            // Tested against the target view, so the check reflects where an animating view will
            // settle rather than its current frame.
            var rect = contentRect;
            var screen = new Vector2(
                rect.center.x + (world.x - m_TargetCenter.x) * m_TargetScale,
                rect.center.y - (world.y - m_TargetCenter.y) * m_TargetScale);
            bool inside = screen.x >= rect.xMin + margin && screen.x <= rect.xMax - margin
                        && screen.y >= rect.yMin + margin && screen.y <= rect.yMax - margin;
            // Only recentres on the point, with -1 keeping the target zoom.
            if (!inside)
                SetView(world, -1f, animate: true);
        }

        /// <summary>Discard any manual view and take the subclass's own fit.</summary>
        public void Refit()
        {
            m_Fitted = false;
            // With no usable width yet, m_Fitted stays false and OnGeometry fits on the next
            // layout instead.
            if (contentRect.width > 1f)
            {
                m_Fitted = true;
                Fit(contentRect);
                // Fit is expected to write the targets; copying them to the current values shows
                // the fit without easing.
                m_Center = m_TargetCenter;
                m_Scale = m_TargetScale;
                ViewChanged();
            }
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------

        void OnGeometry(GeometryChangedEvent evt)
        {
            var size = contentRect.size;
            // Ignores sizes of one pixel or less, so Fit never sees an empty rectangle.
            if (size.x <= 1f || size.y <= 1f)
                return;
            if (!m_Fitted)
            {
                m_Fitted = true;
                Fit(contentRect);
                m_Center = m_TargetCenter;
                m_Scale = m_TargetScale;
            }
            // Runs on every resize even after the first fit, because labels and the screen mapping
            // depend on the content rectangle.
            ViewChanged();
        }

        /// <summary>Repaint the canvas and the labels from the current view — call after
        /// the subclass has changed anything that can alter picking, colour, or drawing.</summary>
        protected void ViewChanged()
        {
            // Order: repaint is requested, labels are recomputed against the same view, then the
            // subclass hook runs.
            MarkDirtyRepaint();
            UpdateLabels();
            OnViewChanged();
        }

        /// <summary>Hook for overlays that must re-place against the new view.</summary>
        protected virtual void OnViewChanged() { }

        // ------------------------------------------------------------------
        // Motion — one scheduled tick while travelling, idle otherwise
        // ------------------------------------------------------------------

        void StartTick()
        {
            // Resetting the last tick time keeps the first step's dt from covering the idle period
            // before this start.
            m_LastTick = Time.realtimeSinceStartupAsDouble;
            if (m_Tick == null)
                m_Tick = schedule.Execute(Tick).Every(0);
            else
                m_Tick.Resume();
        }

        void Tick()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // Clamped to 0.1 s so a stall does not jump the view in one step.
            float dt = Mathf.Clamp((float)(now - m_LastTick), 0f, 0.1f);
            m_LastTick = now;

            bool moving = false;
            // Frame-rate independent easing: at 60 fps dt is about 0.0167, dt/Smoothing about
            // 0.238, so alpha is about 0.21 of the remaining distance per frame.
            float alpha = 1f - Mathf.Exp(-dt / Smoothing);

            // Settle when within a tenth of a pixel.
            if ((m_Center - m_TargetCenter).sqrMagnitude * m_Scale * m_Scale > 0.01f
                || Mathf.Abs(m_Scale - m_TargetScale) > m_TargetScale * 0.001f)
            {
                // Scale eases in log space, so zooming 1 to 4 passes through 2 at halfway rather
                // than 2.5, which looks even across zoom levels.
                m_Scale = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_Scale), Mathf.Log(m_TargetScale), alpha));
                m_Center = Vector2.Lerp(m_Center, m_TargetCenter, alpha);
                moving = true;
            }
            else
            {
                // Snapping the last sub-threshold remainder makes current and target equal, so the
                // next settle test fails cleanly.
                m_Center = m_TargetCenter;
                m_Scale = m_TargetScale;
            }

            // The tick also keeps running for the selection entrance even when the view itself is
            // still.
            bool animating = SelectionT < 1f;
            if (moving || animating)
                ViewChanged();
            else
            {
                // One final repaint at the settled values, then the tick pauses until StartTick
                // resumes it.
                ViewChanged();
                m_Tick?.Pause();
            }
        }

        /// <summary>0 → 1 as the entrance after a selection change completes.</summary>
        protected float SelectionT
        {
            get
            {
                // A duration of zero or below, from the style variable, reports the entrance as
                // finished.
                float dur = MotionTokens.Seconds(this, "--hv-dur-base");
                if (dur <= 0f)
                    return 1f;
                float f = Mathf.Clamp01((float)((Time.realtimeSinceStartupAsDouble - m_SelectedAt) / dur));
                // Cubic ease-out: at half the duration f = 0.5 gives 1 − 0.125 = 0.875. When
                // m_SelectedAt is negative infinity the elapsed time is infinite, f clamps to 1
                // and the result is 1.
                return 1f - (1f - f) * (1f - f) * (1f - f);
            }
        }

        // ------------------------------------------------------------------
        // Selection
        // ------------------------------------------------------------------

        public void SetSelected(int index, bool reveal = false)
        {
            // Indices past the item count become -1, so a stale index after the item set shrinks
            // clears the selection.
            if (index >= ItemCount)
                index = -1;
            if (index == m_Selected)
            {
                // Re-selecting the current item still honours reveal, but does not restart the
                // entrance or fire a repaint.
                if (reveal && index >= 0)
                    EnsureVisible(ItemWorld(index), 64f);
                return;
            }
            m_Selected = index;
            // Under reduced motion the start time is negative infinity so SelectionT is 1 at once
            // and no entrance plays.
            m_SelectedAt = UIMotion.IsReduced(this) ? double.NegativeInfinity : Time.realtimeSinceStartupAsDouble;
            if (reveal && index >= 0)
                EnsureVisible(ItemWorld(index), 64f);
            // Starts the tick so the entrance gets frames; Tick keeps running while SelectionT is
            // below 1.
            if (panel != null)
                StartTick();
            ViewChanged();
        }

        void SetHovered(int index)
        {
            if (index == m_Hovered)
                return;
            m_Hovered = index;
            // The view is repainted before listeners hear of the new hover.
            ViewChanged();
            hoverChanged?.Invoke(index);
        }

        // ------------------------------------------------------------------
        // Picking — the nearest item within a touch-sized radius, else none
        // ------------------------------------------------------------------

        public int Pick(Vector2 screen, float radius = PickRadius)
        {
            int best = -1;
            // Starts at the radius squared (16 px gives 256), so only items within the radius
            // qualify; with none, -1 is returned.
            float bestDist = radius * radius;
            int count = ItemCount;
            for (var i = 0; i < count; i++)
            {
                var d = (WorldToScreen(ItemWorld(i)) - screen).sqrMagnitude;
                // Because equal distances are not skipped, a tie goes to the later index.
                if (d > bestDist)
                    continue;
                bestDist = d;
                best = i;
            }
            return best;
        }

        /// <summary>Nearest item from the current one along a screen direction, for
        /// arrow-key travel — the best-scoring item within a forward cone.</summary>
        public int InDirection(Vector2 direction)
        {
            if (direction.sqrMagnitude < 0.0001f)
                return -1;
            direction.Normalize();
            // With nothing selected, travel starts from the middle of the content rectangle.
            var origin = m_Selected >= 0 ? WorldToScreen(ItemWorld(m_Selected)) : contentRect.center;
            int best = -1;
            float bestAlong = float.MaxValue;
            int count = ItemCount;
            for (var i = 0; i < count; i++)
            {
                // Only the selected item is skipped; when the selection is -1 every item is a
                // candidate.
                if (i == m_Selected)
                    continue;
                var delta = WorldToScreen(ItemWorld(i)) - origin;
                float along = Vector2.Dot(delta, direction);
                // Items must lie more than half a pixel ahead along the direction.
                if (along <= 0.5f)
                    continue;
                // Perpendicular distance from the travel line, the 2D cross product with the unit
                // direction.
                float across = Mathf.Abs(delta.x * direction.y - delta.y * direction.x);
                // Keeps a forward cone of about 60 degrees either side, since atan(1.75) is about
                // 60.3 degrees.
                if (across > along * 1.75f)
                    continue;
                // Sideways offset costs double. Travelling right, an item at (150,0) scores 150
                // and beats one at (100,30), which scores 160; on equal scores the earlier index
                // is kept.
                float score = along + across * 2f;
                if (score >= bestAlong)
                    continue;
                bestAlong = score;
                best = i;
            }
            return best;
        }

        // ------------------------------------------------------------------
        // Pointer — a deliberate contact displaces nothing; motion past the
        // threshold is a pan that begins from motion, not from the press
        // ------------------------------------------------------------------

        void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0)
                return;
            Focus();

            // Double press is confirmation, not a second pick.
            if (evt.clickCount == 2)
            {
                int pick = Pick(evt.localPosition);
                if (pick >= 0)
                {
                    SetSelected(pick);
                    picked?.Invoke(pick);
                    activated?.Invoke(pick);
                }
                evt.StopPropagation();
                return;
            }

            m_Down = true;
            m_Dragging = false;
            m_PointerId = evt.pointerId;
            m_LastPos = m_DownPos = evt.localPosition;
            // Capturing keeps move and up events arriving here even if the pointer leaves the
            // element mid-press.
            this.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            Vector2 pos = evt.localPosition;
            if (m_Down && evt.pointerId == m_PointerId)
            {
                // Compares squared distances; with a 6 px threshold the press becomes a drag once
                // it is more than 36 squared pixels from where it went down, and only when the map
                // is pannable.
                if (!m_Dragging && (pos - m_DownPos).sqrMagnitude > DragThreshold * DragThreshold && pannable)
                {
                    m_Dragging = true;
                    AddToClassList(draggingUssClassName);
                }
                if (m_Dragging)
                {
                    var delta = pos - m_LastPos;
                    // Subtracting the pointer delta, with Y flipped, keeps the world point under
                    // the finger following it.
                    m_Center -= new Vector2(delta.x, -delta.y) / m_Scale;
                    // Targets are set to the dragged view so an eased motion in progress cannot
                    // pull it back on the next tick.
                    m_TargetCenter = m_Center;
                    m_TargetScale = m_Scale;
                    ViewChanged();
                }
                m_LastPos = pos;
            }
            else
            {
                // Hover tracks the pointer only when no press is in progress.
                SetHovered(Pick(pos));
            }
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Down || evt.pointerId != m_PointerId)
                return;
            bool moved = m_Dragging;
            var pos = evt.localPosition;
            // EndPress runs before release; releasing capture raises the capture-out event, which
            // calls EndPress again harmlessly.
            EndPress();
            if (this.HasPointerCapture(evt.pointerId))
                this.ReleasePointer(evt.pointerId);

            // A press that became a drag ends here without selecting or firing picked.
            if (moved)
                return;

            // A tap on empty space picks -1, which clears the selection, and picked still fires
            // with -1.
            int pick = Pick(pos);
            SetSelected(pick);
            picked?.Invoke(pick);
            evt.StopPropagation();
        }

        void EndPress()
        {
            m_Down = false;
            m_Dragging = false;
            RemoveFromClassList(draggingUssClassName);
        }

        void OnWheel(WheelEvent evt)
        {
            if (!pannable)
                return;
            // The delta is divided by 3, so a delta.y of 3 counts as one notch.
            float notches = evt.delta.y / Mathf.Max(0.01f, 3f);
            // The factor is 1.25 to the minus notches: one notch down gives 0.8 and zooms out, one
            // notch up gives 1.25 and zooms in, about the pointer.
            ZoomBy(Mathf.Pow(WheelZoom, -notches), evt.localMousePosition);
            evt.StopPropagation();
        }

        void OnNavigationMove(NavigationMoveEvent evt)
        {
            // Navigation Y points up; screen Y points down.
            var dir = new Vector2(evt.move.x, -evt.move.y);
            // Ignores near-zero navigation input.
            if (dir.sqrMagnitude < 0.01f)
                return;
            int next = InDirection(dir);
            // With no item in that direction, the event is left to propagate.
            if (next < 0)
                return;
            SetSelected(next, reveal: true);
            picked?.Invoke(next);
            evt.StopPropagation();
            // Keeps the focus system from also acting on this move, so arrow travel stays inside
            // the map.
            focusController?.IgnoreEvent(evt);
        }

        void OnSubmit(NavigationSubmitEvent evt)
        {
            // Submit with nothing selected does nothing and lets the event propagate.
            if (m_Selected < 0)
                return;
            activated?.Invoke(m_Selected);
            evt.StopPropagation();
        }

        // ------------------------------------------------------------------
        // Drawing — the subclass paints the surface, labels sit in their own layer
        // ------------------------------------------------------------------

        void OnGenerate(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (rect.width <= 1f || rect.height <= 1f)
                return;
            // Colours are read from the styled children on every generate, so a stylesheet change
            // reaches Ink by the next repaint, before Draw runs.
            for (var i = 0; i < m_Inks.Length; i++)
                Ink[i] = m_Inks[i].resolvedStyle.color;
            Draw(context, context.painter2D);
        }

        void UpdateLabels()
        {
            m_Candidates.Clear();
            m_Marks.Clear();
            var rect = contentRect;
            int count = ItemCount;

            for (var i = 0; i < count; i++)
            {
                var screen = WorldToScreen(ItemWorld(i));
                // Items up to 40 px beyond the sides or 20 px beyond the top or bottom still
                // reserve a mark area, so labels near the edge avoid marks just off screen.
                if (screen.x < rect.xMin - 40f || screen.x > rect.xMax + 40f
                    || screen.y < rect.yMin - 20f || screen.y > rect.yMax + 20f)
                    continue;

                // A mark is a keep-clear square around the item, passed to Declutter separately
                // from label candidates.
                m_Marks.Add(new MapLabelCandidate(i, 0,
                    new Rect(screen.x - MarkRadius, screen.y - MarkRadius, LabelGap, LabelGap), default(Rect)));

                int priority = LabelPriority(i);
                // Only items with priority zero or above, not past the right edge and vertically
                // inside the frame, offer a label; the default priority of -1 offers none.
                if (priority < 0 || screen.x > rect.xMax || screen.y < rect.yMin || screen.y > rect.yMax)
                    continue;

                float width = MapLabels.EstimateWidth(LabelText(i), LabelFontSize);
                float offset = LabelOffset(i);
                float y = screen.y - LabelHeight * 0.5f;
                // Each candidate carries the right-side rectangle first and the left-side
                // alternative second, both centred vertically on the item.
                m_Candidates.Add(new MapLabelCandidate(i, priority,
                    new Rect(screen.x + offset, y, width, LabelHeight),
                    new Rect(screen.x - offset - width, y, width, LabelHeight)));
            }

            MapLabels.Declutter(m_Candidates, m_Placed, 3f, m_PlacedLeft, m_Marks);

            // Recycle: append or retire only the difference, never rebuild.
            while (m_Labels.Count < m_Placed.Count)
            {
                var label = new CapsLabel { pickingMode = PickingMode.Ignore };
                label.AddToClassList(labelUssClassName);
                m_LabelLayer.Add(label);
                m_Labels.Add(label);
                m_LabelSources.Add(null);
            }

            // Pool entries past the placed count are hidden rather than removed.
            for (var i = 0; i < m_Labels.Count; i++)
            {
                var label = m_Labels[i];
                if (i >= m_Placed.Count)
                {
                    label.RemoveFromClassList(labelShownUssClassName);
                    continue;
                }

                int item = m_Placed[i];
                var screen = WorldToScreen(ItemWorld(item));
                string text = LabelText(item);
                // LabelText is expected to return a cached string; only a new reference
                // resets the label's text.
                if (!ReferenceEquals(m_LabelSources[i], text))
                {
                    m_LabelSources[i] = text;
                    label.text = text;
                }
                string modifier = LabelModifier(item);
                // A modifier equal to neither class name, including null, turns both variants off.
                label.EnableInClassList(labelAccentUssClassName, modifier == labelAccentUssClassName);
                label.EnableInClassList(labelDimUssClassName, modifier == labelDimUssClassName);
                label.AddToClassList(labelShownUssClassName);

                float offset = LabelOffset(item);
                float x = screen.x + offset;
                // Left placement prefers the laid-out width, since the estimate may differ; before
                // layout resolves, the width is NaN and the estimate stands in.
                if (m_PlacedLeft[i])
                {
                    float width = label.resolvedStyle.width;
                    if (float.IsNaN(width) || width <= 1f)
                        width = MapLabels.EstimateWidth(text, LabelFontSize);
                    x = screen.x - offset - width;
                }
                // Positions are rounded to whole pixels.
                label.style.translate = new Translate(Mathf.Round(x), Mathf.Round(screen.y - LabelHeight * 0.5f));
            }
        }

        /// <summary>
        /// Defaults: no priority, so no labels, and the standard gap from the item.
        /// </summary>
        protected virtual int LabelPriority(int index) => -1;
        protected virtual string LabelText(int index) => "";
        protected virtual string LabelModifier(int index) => null;
        protected virtual float LabelOffset(int index) => LabelGap;

        // ------------------------------------------------------------------
        // Painter vocabulary for subclasses
        // ------------------------------------------------------------------

        protected static void Circle(Painter2D p, Vector2 c, float r, Color fill)
        {
            // Nearly transparent colours and non-positive radii draw nothing.
            if (fill.a <= 0.001f || r <= 0f)
                return;
            p.fillColor = fill;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
        }

        protected static void Ring(Painter2D p, Vector2 c, float r, Color stroke, float width)
        {
            if (stroke.a <= 0.001f || r <= 0f)
                return;
            p.strokeColor = stroke;
            p.lineWidth = width;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Stroke();
        }

        protected static void DashedRing(Painter2D p, Vector2 c, float r, Color stroke, float width,
            int dashes, float fill = 0.55f)
        {
            if (stroke.a <= 0.001f || r <= 0f)
                return;
            p.strokeColor = stroke;
            p.lineWidth = width;
            p.lineCap = LineCap.Butt;
            // Each step is one dash plus its gap. With 12 dashes and the default 0.55, each step
            // is 30 degrees: a 16.5 degree dash then a 13.5 degree gap.
            float step = 360f / dashes;
            for (var i = 0; i < dashes; i++)
            {
                float from = i * step;
                // Each dash is a separate open path so gaps are not stroked; butt caps keep each
                // dash to its exact arc length.
                p.BeginPath();
                p.Arc(c, r, Angle.Degrees(from), Angle.Degrees(from + step * fill));
                p.Stroke();
            }
        }

        protected static void Line(Painter2D p, Vector2 a, Vector2 b, Color stroke, float width)
        {
            if (stroke.a <= 0.001f)
                return;
            p.strokeColor = stroke;
            p.lineWidth = width;
            // Round caps extend the stroke by half the width past each end.
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        /// <summary>A four-point diamond marker, filled and outlined.</summary>
        protected static void Diamond(Painter2D p, Vector2 c, float r, Color fill, Color stroke, float width)
        {
            // The first point has the smaller Y, which is the top on screen since screen Y points
            // down; one path is shared by fill and stroke.
            p.BeginPath();
            p.MoveTo(new Vector2(c.x, c.y - r));
            p.LineTo(new Vector2(c.x + r, c.y));
            p.LineTo(new Vector2(c.x, c.y + r));
            p.LineTo(new Vector2(c.x - r, c.y));
            p.ClosePath();
            if (fill.a > 0.001f)
            {
                p.fillColor = fill;
                p.Fill();
            }
            if (stroke.a > 0.001f)
            {
                p.strokeColor = stroke;
                p.lineWidth = width;
                p.lineJoin = LineJoin.Miter;
                p.Stroke();
            }
        }

        /// <summary>
        /// Scales the existing alpha rather than replacing it: a colour at 0.5 alpha with a = 0.5
        /// gives 0.25.
        /// </summary>
        protected static Color Alpha(Color c, float a)
            => new Color(c.r, c.g, c.b, c.a * a);

        /// <summary>
        /// Order sets the index into Ink and m_Inks; its 17 entries match their array lengths.
        /// </summary>
        static readonly string[] s_InkNames =
        {
            "grid", "line", "accent", "accent-bright", "accent-dim", "accent-wash",
            "text-1", "text-2", "text-3", "well", "range",
            "temperate", "volcanic", "ice", "desert", "barren-moon", "terrain"
        };
    }
}
