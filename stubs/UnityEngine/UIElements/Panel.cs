// Stand-in for a UI Toolkit runtime panel: event dispatch, focus, pointer capture, the scheduler, a plain layout and picking.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        readonly Panel m_Panel;
        internal FocusController(Panel panel) { m_Panel = panel; }

        public Focusable focusedElement { get; private set; }

        /// <summary>Stops the focus move that a navigation event would otherwise make.</summary>
        public void IgnoreEvent(EventBase evt) => evt.focusIgnored = true;

        internal void Focus(Focusable next)
        {
            if (next != null && !next.canGrabFocus) return;
            var previous = focusedElement;
            if (previous == next) return;
            if (previous is VisualElement before)
            {
                Panel.Dispatch(new FocusOutEvent { relatedTarget = next }, before);
                focusedElement = null;
                Panel.Dispatch(new BlurEvent { relatedTarget = next }, before);
            }
            focusedElement = next;
            if (next is VisualElement after)
            {
                Panel.Dispatch(new FocusInEvent { relatedTarget = previous }, after);
                Panel.Dispatch(new FocusEvent { relatedTarget = previous }, after);
            }
        }

        internal void Move(NavigationMoveEvent.Direction direction)
        {
            var ring = new List<VisualElement>();
            Collect(m_Panel.visualTree, ring);
            if (ring.Count == 0) return;
            var forward = direction is NavigationMoveEvent.Direction.Next or NavigationMoveEvent.Direction.Right or NavigationMoveEvent.Direction.Down;
            var at = ring.IndexOf(focusedElement as VisualElement);
            var index = at < 0 ? (forward ? 0 : ring.Count - 1) : (at + (forward ? 1 : -1) + ring.Count) % ring.Count;
            Focus(ring[index]);
        }

        static void Collect(VisualElement e, List<VisualElement> ring)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.canGrabFocus && e.tabIndex >= 0) ring.Add(e);
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], ring);
        }
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.m_Panel?.Capture(handler, pointerId);

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
            => handler is VisualElement ve && ve.m_Panel != null && ve.m_Panel.GetCapturingElement(pointerId) == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler.HasPointerCapture(pointerId)) ((VisualElement)handler).m_Panel.Capture(null, pointerId);
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) => (panel as Panel)?.GetCapturingElement(pointerId);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen point (origin bottom-left) to panel point (origin top-left); the stand-in's screen is the panel's size.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
            => panel is Panel p ? new Vector2(screenPosition.x, p.size.y - screenPosition.y) : screenPosition;
    }

    /// <summary>
    /// A panel: the root of one element tree, with its focus, pointer capture and scheduler.
    /// UIDocuments share one per PanelSettings; tests may make their own. The input helpers
    /// (PointerDown/Move/Up, Click, PressKey, Type) and Dump are stand-in only: they play the
    /// player's mouse and keyboard and print what is shown.
    /// </summary>
    public class Panel : IPanel
    {
        public const int MousePointerId = 0;

        readonly Dictionary<int, IEventHandler> m_Capture = new Dictionary<int, IEventHandler>();
        readonly Queue<(EventBase evt, VisualElement target)> m_Deferred = new Queue<(EventBase, VisualElement)>();
        readonly Dictionary<int, VisualElement> m_PressedOn = new Dictionary<int, VisualElement>();
        readonly List<VisualElement> m_Hovered = new List<VisualElement>();
        static int s_Depth;
        int m_PressedButtons;
        Vector2 m_PointerPosition;
        int m_LastFrame = -1;

        public Panel() : this(1920, 1080) { }

        public Panel(float width, float height)
        {
            size = new Vector2(width, height);
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "panel-root", pickingMode = PickingMode.Ignore };
            visualTree.m_Panel = this;
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public Vector2 size { get; set; }

        // ----- dispatch -----

        /// <summary>Trickle-down from the root to the target, then bubble back up; StopPropagation ends the path after the current element.</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (target == null) return;
            evt.target ??= target;
            var path = new List<VisualElement>();
            for (var e = target; e != null; e = e.hierarchy.parent) path.Add(e);
            s_Depth++;
            try
            {
                if (evt.tricklesDown)
                    for (int i = path.Count - 1; i > 0 && !evt.isPropagationStopped; i--)
                        Invoke(evt, path[i], PropagationPhase.TrickleDown, true);
                // At the target both kinds of callback run; only an immediate stop skips the rest.
                if (!evt.isPropagationStopped) Invoke(evt, target, PropagationPhase.AtTarget, true);
                if (!evt.isImmediatePropagationStopped) Invoke(evt, target, PropagationPhase.AtTarget, false);
                if (evt.bubbles)
                    for (int i = 1; i < path.Count && !evt.isPropagationStopped; i++)
                        Invoke(evt, path[i], PropagationPhase.BubbleUp, false);
            }
            finally
            {
                s_Depth--;
            }
            if (s_Depth == 0) target.m_Panel?.Flush();
        }

        static void Invoke(EventBase evt, VisualElement e, PropagationPhase phase, bool trickle)
        {
            evt.currentTarget = e;
            evt.propagationPhase = phase;
            e.Invoke(evt, trickle);
        }

        // Capture-out events wait until the dispatch that released the pointer has finished.
        void Flush()
        {
            while (m_Deferred.Count > 0)
            {
                var (evt, target) = m_Deferred.Dequeue();
                Dispatch(evt, target);
            }
        }

        internal IEventHandler GetCapturingElement(int pointerId) => m_Capture.TryGetValue(pointerId, out var h) ? h : null;

        internal void Capture(IEventHandler handler, int pointerId)
        {
            var previous = GetCapturingElement(pointerId);
            if (previous == handler) return;
            if (handler == null) m_Capture.Remove(pointerId);
            else m_Capture[pointerId] = handler;
            if (previous is VisualElement before)
                m_Deferred.Enqueue((new PointerCaptureOutEvent { pointerId = pointerId, relatedTarget = handler }, before));
            if (handler is VisualElement after)
                m_Deferred.Enqueue((new PointerCaptureEvent { pointerId = pointerId, relatedTarget = previous }, after));
            if (s_Depth == 0) Flush();
        }

        internal void OnDetached(VisualElement e)
        {
            foreach (var pair in new List<KeyValuePair<int, IEventHandler>>(m_Capture))
                if (pair.Value == e) Capture(null, pair.Key);
            if (focusController.focusedElement == e) focusController.Focus(null);
            m_Hovered.Remove(e);
        }

        // ----- update: scheduler, layout, repaint -----

        /// <summary>Runs the scheduled items of every element in the tree, then lays out and repaints. Once a frame.</summary>
        public void Update() => Update(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal void UpdateOncePerFrame()
        {
            if (m_LastFrame == Time.frameCount) return;
            m_LastFrame = Time.frameCount;
            Update();
        }

        public void Update(double nowMs)
        {
            var items = new List<ScheduledItem>();
            CollectItems(visualTree, items);
            foreach (var item in items)
            {
                if (item.element.m_Panel != this) continue;
                try
                {
                    item.Tick(nowMs);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                Flush();
            }
            Layout();
            Repaint(visualTree);
        }

        static void CollectItems(VisualElement e, List<ScheduledItem> into)
        {
            into.AddRange(e.scheduled);
            for (int i = 0; i < e.hierarchy.childCount; i++) CollectItems(e.hierarchy[i], into);
        }

        void Repaint(VisualElement e)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.repaintPending)
            {
                e.repaintPending = false;
                if (e.generateVisualContent != null && e.layout.width > 0 && e.layout.height > 0)
                {
                    try
                    {
                        e.generateVisualContent(new MeshGenerationContext(e));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Repaint(e.hierarchy[i]);
        }

        /// <summary>
        /// A plain block layout, enough for positions and picking: children stack top to bottom in
        /// their parent's width (absolute ones sit at left/top); width and height come from the
        /// style (px or %) or else from the parent and the children; a leaf is one line high.
        /// </summary>
        public void Layout()
        {
            m_Measured.Clear();
            var changed = new List<(VisualElement, Rect)>();
            Place(visualTree, new Rect(0, 0, size.x, size.y), changed);
            foreach (var (e, old) in changed)
                Dispatch(new GeometryChangedEvent { oldRect = old, newRect = e.layout }, e);
        }

        const float LineHeight = 20f;

        static float? Resolve(Length? length, float of) => length.HasValue ? length.Value.Resolve(of) : (float?)null;

        void Place(VisualElement e, Rect rect, List<(VisualElement, Rect)> changed)
        {
            var old = e.m_Layout;
            e.m_Layout = rect;
            if (!Same(old, rect)) changed.Add((e, old));
            float y = 0;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var child = e.hierarchy[i];
                var style = (ResolvedStyle)child.resolvedStyle;
                if (style.display == DisplayStyle.None)
                {
                    Place(child, new Rect(0, 0, 0, 0), changed);
                    continue;
                }
                var width = Resolve(style.Length("width"), rect.width) ?? rect.width;
                var height = Resolve(style.Length("height"), rect.height) ?? Measure(child, width);
                var left = Resolve(style.Length("left"), rect.width) ?? 0f;
                var top = Resolve(style.Length("top"), rect.height) ?? 0f;
                if (style.position == Position.Absolute) Place(child, new Rect(left, top, width, height), changed);
                else
                {
                    Place(child, new Rect(left, y + top, width, height), changed);
                    y += height;
                }
            }
        }

        // Heights measured in this layout pass, by element and width: a parent's measure already walked its children.
        readonly Dictionary<(VisualElement, float), float> m_Measured = new Dictionary<(VisualElement, float), float>();

        float Measure(VisualElement e, float width)
        {
            if (m_Measured.TryGetValue((e, width), out var measured)) return measured;
            return m_Measured[(e, width)] = MeasureOnce(e, width);
        }

        float MeasureOnce(VisualElement e, float width)
        {
            var style = (ResolvedStyle)e.resolvedStyle;
            var fixedHeight = style.Length("height");
            if (fixedHeight.HasValue && fixedHeight.Value.unit == LengthUnit.Pixel) return fixedHeight.Value.value;
            float sum = 0;
            bool any = false;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var child = e.hierarchy[i];
                var cs = (ResolvedStyle)child.resolvedStyle;
                if (cs.display == DisplayStyle.None || cs.position == Position.Absolute) continue;
                any = true;
                sum += Measure(child, Resolve(cs.Length("width"), width) ?? width);
            }
            return any ? sum : LineHeight;
        }

        static bool Same(Rect a, Rect b)
            => Same(a.x, b.x) && Same(a.y, b.y) && Same(a.width, b.width) && Same(a.height, b.height);

        static bool Same(float a, float b) => a == b || float.IsNaN(a) && float.IsNaN(b);

        // ----- picking -----

        /// <summary>The topmost displayed, visible element under the point that takes pointer events.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            var style = e.resolvedStyle;
            if (style.display == DisplayStyle.None) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                var hit = Pick(e.hierarchy[i], point);
                if (hit != null) return hit;
            }
            if (e.pickingMode == PickingMode.Ignore || style.visibility == Visibility.Hidden) return null;
            var bound = e.worldBound;
            return !float.IsNaN(bound.x) && bound.Contains(point) ? e : null;
        }

        // ----- input (stand-in only) -----

        /// <summary>The first shown element of that name, or null.</summary>
        public VisualElement FindByName(string elementName)
            => visualTree.Query<VisualElement>(elementName).ToList().Find(e => e.IsDisplayed() && e.resolvedStyle.visibility == Visibility.Visible);

        static Vector2 Centre(VisualElement e)
        {
            var b = e.worldBound;
            return new Vector2(b.x + b.width / 2, b.y + b.height / 2);
        }

        VisualElement PointerTarget(Vector2 position, out VisualElement picked)
        {
            picked = Pick(position) ?? visualTree;
            return GetCapturingElement(MousePointerId) as VisualElement ?? picked;
        }

        void Hover(VisualElement picked, Vector2 position)
        {
            var chain = new List<VisualElement>();
            for (var e = picked; e != null; e = e.hierarchy.parent) chain.Add(e);
            foreach (var left in m_Hovered.ToArray())
                if (!chain.Contains(left)) Dispatch(new PointerLeaveEvent { position = position, pressedButtons = m_PressedButtons }, left);
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!m_Hovered.Contains(chain[i])) Dispatch(new PointerEnterEvent { position = position, pressedButtons = m_PressedButtons }, chain[i]);
            m_Hovered.Clear();
            m_Hovered.AddRange(chain);
        }

        /// <summary>Moves the mouse to a panel point: enter/leave, then a move event.</summary>
        public void PointerMove(Vector2 position, EventModifiers modifiers = EventModifiers.None)
        {
            Layout();
            var delta = position - m_PointerPosition;
            m_PointerPosition = position;
            var target = PointerTarget(position, out var picked);
            Hover(picked, position);
            Dispatch(new PointerMoveEvent { position = position, deltaPosition = delta, pressedButtons = m_PressedButtons, modifiers = modifiers }, target);
        }

        /// <summary>Presses a mouse button at a panel point; the pressed focusable element takes focus.</summary>
        public void PointerDown(Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            PointerMove(position, modifiers);
            m_PressedButtons |= 1 << button;
            var target = PointerTarget(position, out var picked);
            m_PressedOn[button] = picked;
            Dispatch(new PointerDownEvent { position = position, button = button, pressedButtons = m_PressedButtons, modifiers = modifiers, clickCount = 1 }, target);
            for (var e = picked; e != null; e = e.hierarchy.parent)
                if (e.focusable)
                {
                    if (e.canGrabFocus) e.Focus();
                    break;
                }
        }

        /// <summary>Releases a mouse button at a panel point; a press and release on the same element is a click.</summary>
        public void PointerUp(Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            if (position != m_PointerPosition) PointerMove(position, modifiers);
            m_PressedButtons &= ~(1 << button);
            var target = PointerTarget(position, out var picked);
            Dispatch(new PointerUpEvent { position = position, button = button, pressedButtons = m_PressedButtons, modifiers = modifiers }, target);
            if (m_PressedOn.TryGetValue(button, out var pressed) && pressed == picked && picked.m_Panel == this)
                Dispatch(new ClickEvent { position = position, button = button, modifiers = modifiers, clickCount = 1 }, picked);
            m_PressedOn.Remove(button);
        }

        public void PointerDown(VisualElement element, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            Layout();
            PointerDown(Centre(element), button, modifiers);
        }

        public void PointerUp(VisualElement element, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            Layout();
            PointerUp(Centre(element), button, modifiers);
        }

        public void PointerMove(VisualElement element, EventModifiers modifiers = EventModifiers.None)
        {
            Layout();
            PointerMove(Centre(element), modifiers);
        }

        /// <summary>Presses and releases the mouse on the element's centre.</summary>
        public void Click(VisualElement element, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            PointerDown(element, button, modifiers);
            PointerUp(element, button, modifiers);
        }

        /// <summary>Clicks the first shown element of that name; false when there is none.</summary>
        public bool Click(string elementName)
        {
            var element = FindByName(elementName);
            if (element == null) return false;
            Click(element);
            return true;
        }

        public void Wheel(VisualElement element, Vector2 delta, EventModifiers modifiers = EventModifiers.None)
        {
            Layout();
            var position = Centre(element);
            PointerMove(position, modifiers);
            Dispatch(new WheelEvent { delta = delta, mousePosition = position, modifiers = modifiers }, PointerTarget(position, out _));
        }

        VisualElement KeyTarget => focusController.focusedElement as VisualElement ?? visualTree;

        /// <summary>
        /// Presses and releases a key on the focused element (the root when nothing has focus), with the
        /// navigation event it stands for: Return/Enter/Space submit, Escape cancels, arrows and Tab move focus.
        /// </summary>
        public void PressKey(KeyCode key, EventModifiers modifiers = EventModifiers.None, char character = '\0')
        {
            KeyDown(key, modifiers, character);
            KeyUp(key, modifiers);
        }

        /// <summary>Puts a key down on the focused element, with the navigation event it stands for (PressKey's first half: a held key).</summary>
        public void KeyDown(KeyCode key, EventModifiers modifiers = EventModifiers.None, char character = '\0')
        {
            Dispatch(new KeyDownEvent { keyCode = key, character = character, modifiers = modifiers }, KeyTarget);
            switch (key)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                case KeyCode.Space:
                    if (!(KeyTarget is TextField) || key != KeyCode.Space)
                        Dispatch(new NavigationSubmitEvent { modifiers = modifiers }, KeyTarget);
                    break;
                case KeyCode.Escape:
                    Dispatch(new NavigationCancelEvent { modifiers = modifiers }, KeyTarget);
                    break;
                case KeyCode.Tab:
                    Navigate((modifiers & EventModifiers.Shift) != 0 ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next, modifiers);
                    break;
                case KeyCode.LeftArrow: Navigate(NavigationMoveEvent.Direction.Left, modifiers); break;
                case KeyCode.RightArrow: Navigate(NavigationMoveEvent.Direction.Right, modifiers); break;
                case KeyCode.UpArrow: Navigate(NavigationMoveEvent.Direction.Up, modifiers); break;
                case KeyCode.DownArrow: Navigate(NavigationMoveEvent.Direction.Down, modifiers); break;
            }
        }

        /// <summary>Lets a key go on the focused element.</summary>
        public void KeyUp(KeyCode key, EventModifiers modifiers = EventModifiers.None)
            => Dispatch(new KeyUpEvent { keyCode = key, modifiers = modifiers }, KeyTarget);

        /// <summary>A navigation submit or cancel on the focused element, as a gamepad's south or east button sends.</summary>
        public void Submit() => Dispatch(new NavigationSubmitEvent(), KeyTarget);
        public void Cancel() => Dispatch(new NavigationCancelEvent(), KeyTarget);

        /// <summary>Sends a navigation move to the focused element; unless a handler ignores it, focus moves.</summary>
        public void Navigate(NavigationMoveEvent.Direction direction, EventModifiers modifiers = EventModifiers.None)
        {
            var evt = new NavigationMoveEvent { direction = direction, modifiers = modifiers };
            Dispatch(evt, KeyTarget);
            if (!evt.focusIgnored) focusController.Move(direction);
        }

        /// <summary>Types text into the focused element, one key-down event per character.</summary>
        public void Type(string text)
        {
            foreach (var c in text)
                Dispatch(new KeyDownEvent { character = c }, KeyTarget);
        }

        // ----- what is shown (stand-in only) -----

        /// <summary>
        /// The shown tree as text, one element a line: type, #name, and text or value. Elements
        /// with neither a name nor text are left out (their children move up a level).
        /// </summary>
        public string Dump(VisualElement from = null)
        {
            var sb = new StringBuilder();
            Dump(from ?? visualTree, 0, sb);
            return sb.ToString();
        }

        static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            var style = e.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden) return;
            var text = e switch
            {
                TextField f => f.value,
                TextElement t => t.text,
                Toggle t => t.value ? "[x] " + t.label : "[ ] " + t.label,
                Slider s => s.value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ScrollView v when v.scrollOffset.y != 0f => $"scrolled to {v.scrollOffset.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}",
                _ => null
            };
            var named = !string.IsNullOrEmpty(e.name) && !e.name.StartsWith("unity-");
            var shown = named || !string.IsNullOrEmpty(text);
            if (shown)
            {
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (named) sb.Append(" #").Append(e.name);
                if (!e.enabledInHierarchy) sb.Append(" (disabled)");
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text).Append('"');
                sb.Append('\n');
            }
            if (text != null && !(e is TextElement) && !(e is ScrollView)) return;    // a field's own parts are in its line
            for (int i = 0; i < e.hierarchy.childCount; i++) Dump(e.hierarchy[i], shown ? depth + 1 : depth, sb);
        }
    }
}
