// Stand-in for UI Toolkit's built-in controls: text, buttons (Clickable), fields, toggles, sliders and scroll views.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => m_Text;
            set
            {
                m_Text = value ?? string.Empty;
                MarkDirtyRepaint();
            }
        }

        public bool enableRichText { get; set; } = true;
        public ITextSelection selection { get; } = new TextSelection();
        public bool displayTooltipWhenElided { get; set; }
        public bool parseEscapeSequences { get; set; }
    }

    public interface ITextSelection
    {
        bool isSelectable { get; set; }
    }

    sealed class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    /// <summary>Press and release on the element (or Submit on a Button) is a click.</summary>
    public class Clickable : Manipulator
    {
        int m_PointerId = -1;

        public Clickable(Action handler) { clicked += handler; }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo += handler; }

        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public bool active => m_PointerId >= 0;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != (int)MouseButton.LeftMouse || !target.enabledInHierarchy) return;
            m_PointerId = evt.pointerId;
            target.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (evt.pointerId != m_PointerId || evt.button != (int)MouseButton.LeftMouse) return;
            m_PointerId = -1;
            target.ReleasePointer(evt.pointerId);
            var bound = target.worldBound;
            // A target with no layout yet (NaN bounds) counts every release as inside in this
            // stub, whereas Unity's Clickable needs the pointer within the target's bounds.
            if (target.enabledInHierarchy && (float.IsNaN(bound.x) || bound.Contains(evt.position))) Invoke(evt);
            evt.StopPropagation();
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (evt.pointerId != m_PointerId) return;
            m_PointerId = -1;
            target.ReleasePointer(evt.pointerId);
        }

        void OnCaptureOut(PointerCaptureOutEvent evt) => m_PointerId = -1;

        internal void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable m_Clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                if (!enabledInHierarchy) return;
                m_Clickable?.Invoke(evt);
                evt.StopPropagation();
            });
        }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null) this.RemoveManipulator(m_Clickable);
                m_Clickable = value;
                if (value != null) this.AddManipulator(value);
            }
        }

        public event Action clicked
        {
            // If clickable has been set to null this throws NullReferenceException, whereas
            // Unity's Button creates a new Clickable for the handler.
            add => m_Clickable.clicked += value;
            remove => m_Clickable.clicked -= value;
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    /// <summary>A labelled value; setting value sends ChangeEvent, SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        protected BaseField(string label)
        {
            focusable = true;
            labelElement = new Label(label ?? string.Empty);
            hierarchy.Add(labelElement);
        }

        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set => labelElement.text = value;
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                var previous = m_Value;
                SetValueWithoutNotify(value);
                if (Equals(previous, m_Value)) return;
                // This stub calls SendEvent whether or not the field is attached to a panel, while
                // Unity only sends ChangeEvent from a field that is in a panel.
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, m_Value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }

    public class TextEdition
    {
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
    }

    /// <summary>Typed characters (key-down events with a character) go into the value; Backspace takes one out.</summary>
    public class TextField : BaseField<string>
    {
        public static readonly string ussClassName = "unity-text-field";

        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(string.Empty);
            RegisterCallback<KeyDownEvent>(OnKeyDown);
        }

        public TextEdition textEdition { get; } = new TextEdition();
        public int maxLength { get; set; } = -1;
        public bool isReadOnly { get; set; }
        public bool isDelayed { get; set; }
        public bool multiline { get; set; }
        public string text => value;

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);

        /// <summary>
        /// Empty body: nothing is selected here, while Unity selects all of the field's text.
        /// </summary>
        public void SelectAll() { }

        void OnKeyDown(KeyDownEvent evt)
        {
            if (isReadOnly || !enabledInHierarchy) return;
            // Only Backspace edits here: there is no cursor, and Delete and the arrow keys do
            // nothing. Characters below space, such as Enter's newline, are dropped even when
            // multiline is set. isDelayed is ignored, so every key sets value and sends
            // ChangeEvent, whereas Unity with isDelayed waits for Enter or focus loss.
            if (evt.keyCode == KeyCode.Backspace)
            {
                if (value.Length > 0) value = value.Substring(0, value.Length - 1);
            }
            else if (evt.character >= ' ' && (maxLength < 0 || value.Length < maxLength))
            {
                value += evt.character;
            }
            else return;
            evt.StopPropagation();
        }
    }

    public class Toggle : BaseField<bool>
    {
        public static readonly string ussClassName = "unity-toggle";

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            AddToClassList(ussClassName);
            this.AddManipulator(new Clickable(() => value = !value));
            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                value = !value;
                evt.StopPropagation();
            });
        }

        public string text { get; set; }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_Low, m_High;

        protected BaseSlider(string label, TValueType start, TValueType end) : base(label)
        {
            m_Low = start;
            m_High = end;
            // A press on the track puts the value where the pointer is (low at the left edge, high at the right), a drag moves it.
            RegisterCallback<PointerDownEvent>(evt => { if (evt.button == 0) { this.CapturePointer(evt.pointerId); Seek(evt.position.x); } });
            RegisterCallback<PointerMoveEvent>(evt => { if (this.HasPointerCapture(evt.pointerId)) Seek(evt.position.x); });
            RegisterCallback<PointerUpEvent>(evt => this.ReleasePointer(evt.pointerId));
        }

        void Seek(float x)
        {
            var bound = worldBound;
            if (!(bound.width > 0f)) return;
            float low = Convert.ToSingle(m_Low), high = Convert.ToSingle(m_High);
            // The whole element's width is the track, and x is used even when direction is
            // Vertical, unlike Unity's vertical slider, which follows y. For example, with a bound
            // of x 100 and width 200, a pointer at 150 and a range of 0 to 10 gives 0.25 × 10 =
            // 2.5.
            value = (TValueType)Convert.ChangeType(low + Mathf.Clamp01((x - bound.x) / bound.width) * (high - low), typeof(TValueType));
        }

        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(this.value); } }
        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }
        public float pageSize { get; set; }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            var (min, max) = m_Low.CompareTo(m_High) <= 0 ? (m_Low, m_High) : (m_High, m_Low);
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end) { AddToClassList("unity-slider"); }
        public Slider(float start, float end) : this(null, start, end) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }
        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end) { AddToClassList("unity-slider-int"); }
        public SliderInt(int start, int end) : this(null, start, end) { }
    }

    public class Scroller : VisualElement
    {
        /// <summary>
        /// Scrollers are always hidden in this stub, and the visibility settings are ignored,
        /// whereas Unity shows scrollbars that take space in the view.
        /// </summary>
        public Scroller() { style.position = Position.Absolute; style.display = DisplayStyle.None; }
        public float lowValue { get; set; }
        public float highValue { get; set; }
        /// <summary>
        /// Setting value here only stores it and does not scroll the ScrollView, while in Unity a
        /// scroller's value moves its view.
        /// </summary>
        public float value { get; set; }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>A viewport showing its content container moved by scrollOffset (kept within the content's overflow).</summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        readonly VisualElement m_Content;
        Vector2 m_Offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.height = Length.Percent(100);
            m_Content = new VisualElement { name = "unity-content-container" };
            contentViewport.hierarchy.Add(m_Content);
            hierarchy.Add(contentViewport);
            verticalScroller = new Scroller();
            horizontalScroller = new Scroller();
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            // This stub does not react to the mouse wheel or to drags, and only setting
            // scrollOffset moves the content, while Unity's ScrollView scrolls on wheel events.
            RegisterCallback<GeometryChangedEvent>(_ => scrollOffset = m_Offset);
            m_Content.RegisterCallback<GeometryChangedEvent>(_ => scrollOffset = m_Offset);
        }

        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => m_Content;
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        static float Valid(float v) => float.IsNaN(v) ? 0f : v;

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                var maxX = Mathf.Max(0f, Valid(m_Content.layout.width) - Valid(contentViewport.layout.width));
                var maxY = Mathf.Max(0f, Valid(m_Content.layout.height) - Valid(contentViewport.layout.height));
                horizontalScroller.highValue = maxX;
                verticalScroller.highValue = maxY;
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0f, maxX), Mathf.Clamp(value.y, 0f, maxY));
                horizontalScroller.value = m_Offset.x;
                verticalScroller.value = m_Offset.y;
                m_Content.style.translate = new Translate(-m_Offset.x, -m_Offset.y);
            }
        }
    }
}
