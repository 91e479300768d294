// Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event types the project handles; Panel dispatches them.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3 }

    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        protected EventBase(bool bubbles, bool tricklesDown)
        {
            this.bubbles = bubbles;
            this.tricklesDown = tricklesDown;
            timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000);
        }

        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public long timestamp { get; }
        public bool bubbles { get; }
        public bool tricklesDown { get; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        internal bool focusIgnored;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation() => isPropagationStopped = isImmediatePropagationStopped = true;

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where disposing a pooled event hands it
        /// back to its pool.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        protected EventBase() : this(true, true) { }
        protected EventBase(bool bubbles, bool tricklesDown) : base(bubbles, tricklesDown) { }

        /// <summary>
        /// Every call builds a fresh event in this stub, unlike Unity, which takes a released
        /// instance from a pool and resets it.
        /// </summary>
        public static T GetPooled() => new T();
    }

    // ----- pointer -----

    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { }
        protected PointerEventBase(bool bubbles, bool tricklesDown) : base(bubbles, tricklesDown) { }

        public int pointerId { get; set; }
        public string pointerType { get; set; } = "mouse";
        public bool isPrimary => pointerId == 0;
        public int button { get; set; } = -1;
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position;
        public Vector3 deltaPosition { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() : base(false, false) { } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() : base(false, false) { } }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public IEventHandler relatedTarget { get; set; }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
        public EventModifiers modifiers { get; set; }
    }

    // ----- keyboard and navigation -----

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool actionKey => (modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0;
    }

    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }

        public Direction direction { get; set; }

        public Vector2 move => direction switch
        {
            Direction.Left => new Vector2(-1, 0),
            Direction.Right => new Vector2(1, 0),
            Direction.Up => new Vector2(0, 1),
            Direction.Down => new Vector2(0, -1),
            _ => Vector2.zero
        };
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    // ----- focus -----

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        protected FocusEventBase() { }
        protected FocusEventBase(bool bubbles, bool tricklesDown) : base(bubbles, tricklesDown) { }
        public Focusable relatedTarget { get; set; }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() : base(false, false) { } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() : base(false, false) { } }

    // ----- panel, layout, style, values -----

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public AttachToPanelEvent() : base(false, false) { }
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public DetachFromPanelEvent() : base(false, false) { }
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() : base(false, false) { }
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public CustomStyleResolvedEvent() : base(false, false) { }
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        /// <summary>
        /// The pair is stored on a newly built event each time, with no pool reuse as in Unity.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
            => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
}
