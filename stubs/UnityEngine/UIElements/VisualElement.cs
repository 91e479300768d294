// Stand-in for UI Toolkit's element tree (UnityEngine.UIElements.VisualElement): names, classes, children, queries, style, schedule.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry
        {
            public Type type;
            public Delegate callback;
            public bool trickle;
            public Action<EventBase> invoke;
        }

        List<Entry> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks ??= new List<Entry>();
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            // Registering the same callback twice for one phase keeps one registration.
            if (m_Callbacks.Exists(e => e.type == typeof(TEventType) && e.trickle == trickle && e.callback.Equals(callback))) return;
            m_Callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, trickle = trickle, invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            m_Callbacks?.RemoveAll(e => e.type == typeof(TEventType) && e.trickle == trickle && e.callback.Equals(callback));
        }

        internal void Invoke(EventBase evt, bool trickle)
        {
            if (m_Callbacks == null) return;
            var type = evt.GetType();
            foreach (var entry in m_Callbacks.ToArray())
            {
                if (entry.type != type || entry.trickle != trickle || !m_Callbacks.Contains(entry)) continue;
                try
                {
                    entry.invoke(evt);
                }
                catch (Exception e)
                {
                    // As in the engine, a failing callback is logged and the dispatch goes on.
                    Debug.LogException(e);
                }
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable && this is VisualElement ve && ve.panel != null && ve.enabledInHierarchy && ve.IsDisplayed();
        public abstract FocusController focusController { get; }

        public virtual void Focus() => focusController?.Focus(this);

        public virtual void Blur()
        {
            if (focusController?.focusedElement == this) focusController.Focus(null);
        }
    }

    /// <summary>
    /// This stub has only position and scale, while Unity's ITransform also has rotation and
    /// matrix.
    /// </summary>
    public interface ITransform
    {
        Vector3 position { get; set; }
        Vector3 scale { get; set; }
    }

    public class VisualElement : Focusable, ITransform
    {
        public class UxmlSerializedData
        {
            public virtual object CreateInstance() => new VisualElement();
        }

        public static readonly string disabledUssClassName = "unity-disabled";

        readonly List<string> m_Classes = new List<string>();
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        VisualElement m_PhysicalParent;
        VisualElement m_LogicalParent;
        internal Panel m_Panel;
        internal readonly InlineStyle inlineStyle;
        ResolvedStyle m_Resolved;
        CustomStyle m_Custom;
        bool m_EnabledSelf = true;
        internal readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        internal bool repaintPending = true;
        internal Rect m_Layout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        public VisualElement()
        {
            inlineStyle = new InlineStyle(this);
            hierarchy = new Hierarchy(this);
            styleSheets = new VisualElementStyleSheetSet();
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => m_Custom ??= new CustomStyle(this);
        public VisualElementStyleSheetSet styleSheets { get; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IPanel panel => m_Panel;
        public override FocusController focusController => m_Panel?.focusController;
        /// <summary>
        /// Always 1 in this stub, while in Unity it follows the panel's scaling and the screen's
        /// pixel density.
        /// </summary>
        public float scaledPixelsPerPoint => 1f;
        public ITransform transform => this;
        Vector3 ITransform.position { get; set; }
        Vector3 ITransform.scale { get; set; } = Vector3.one;

        // ----- classes -----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();
        public void ClearClassList() => m_Classes.Clear();

        // ----- tree -----

        /// <summary>The element's own children, bypassing content containers.</summary>
        public readonly struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }

            public VisualElement parent => m_Owner.m_PhysicalParent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int index] => m_Owner.m_Children[index];
            public void Add(VisualElement child) => Insert(childCount, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == m_Owner) throw new ArgumentException("An element cannot be its own child");
                if (child.m_PhysicalParent == m_Owner && m_Owner.m_Children.IndexOf(child) < index) index--;
                child.RemoveFromHierarchy();
                m_Owner.m_Children.Insert(Math.Min(index, childCount), child);
                child.m_PhysicalParent = child.m_LogicalParent = m_Owner;
                if (m_Owner.m_Panel != null) child.SetPanel(m_Owner.m_Panel);
            }

            public void Remove(VisualElement child)
            {
                if (child?.m_PhysicalParent != m_Owner) throw new ArgumentException("This element is not my child");
                RemoveAt(IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = m_Owner.m_Children[index];
                if (child.m_Panel != null) child.SetPanel(null);
                m_Owner.m_Children.RemoveAt(index);
                child.m_PhysicalParent = child.m_LogicalParent = null;
            }

            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToArray();
            public VisualElement ElementAt(int index) => this[index];

            public void Clear()
            {
                while (childCount > 0) RemoveAt(childCount - 1);
            }
        }

        public Hierarchy hierarchy { get; }

        /// <summary>Where Add, Insert, Clear and indexing put children; a control may redirect them to an inner element.</summary>
        public virtual VisualElement contentContainer => this;

        /// <summary>The logical parent: the control a child was added to, even when it sits in its content container.</summary>
        public VisualElement parent => m_LogicalParent;

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Insert(index, child);
            else container?.Insert(index, child);
            if (child != null) child.m_LogicalParent = this;
        }

        public void Remove(VisualElement child)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Remove(child);
            else container?.Remove(child);
        }

        public void RemoveAt(int index)
        {
            var container = contentContainer;
            if (container == this) hierarchy.RemoveAt(index);
            else container?.RemoveAt(index);
        }

        public void Clear()
        {
            var container = contentContainer;
            if (container == this) hierarchy.Clear();
            else container?.Clear();
        }

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer?.childCount ?? 0;
        public VisualElement this[int index] => contentContainer == this ? m_Children[index] : contentContainer[index];
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer?.IndexOf(element) ?? -1;
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer?.Children() ?? Array.Empty<VisualElement>();

        public void RemoveFromHierarchy()
        {
            m_PhysicalParent?.hierarchy.Remove(this);
        }

        /// <summary>True when the element is a descendant of this one (or this one).</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_PhysicalParent)
                if (e == this) return true;
            return false;
        }

        public void BringToFront()
        {
            var p = m_PhysicalParent;
            if (p == null) return;
            p.m_Children.Remove(this);
            p.m_Children.Add(this);
        }

        public void SendToBack()
        {
            var p = m_PhysicalParent;
            if (p == null) return;
            p.m_Children.Remove(this);
            p.m_Children.Insert(0, this);
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = m_PhysicalParent; e != null; e = e.m_PhysicalParent)
                if (e is T t) return t;
            return null;
        }

        internal void SetPanel(Panel newPanel)
        {
            var old = m_Panel;
            if (old == newPanel) return;
            if (old != null)
            {
                foreach (var child in m_Children) child.SetPanel(null);
                Panel.Dispatch(new DetachFromPanelEvent { originPanel = old, destinationPanel = newPanel }, this);
                old.OnDetached(this);
                m_Panel = null;
            }
            if (newPanel != null)
            {
                m_Panel = newPanel;
                repaintPending = true;
                Panel.Dispatch(new AttachToPanelEvent { originPanel = old, destinationPanel = newPanel }, this);
                foreach (var child in m_Children.ToArray()) child.SetPanel(newPanel);
            }
        }

        // ----- state -----

        public bool enabledSelf => m_EnabledSelf;

        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.m_PhysicalParent)
                    if (!e.m_EnabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            m_EnabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        internal bool IsDisplayed()
        {
            for (var e = this; e != null; e = e.m_PhysicalParent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        public void MarkDirtyRepaint() => repaintPending = true;

        // ----- geometry (filled by the panel's plain layout) -----

        /// <summary>Position and size relative to the physical parent; NaN until laid out.</summary>
        public Rect layout => m_Layout;

        /// <summary>
        /// This stub returns the full layout size, while Unity's contentRect leaves out padding and
        /// border widths.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, m_Layout.width, m_Layout.height);

        /// <summary>Panel-space rectangle: the parents' positions and translates added up.</summary>
        public Rect worldBound
        {
            get
            {
                var origin = WorldOrigin();
                return new Rect(origin.x, origin.y, m_Layout.width, m_Layout.height);
            }
        }

        /// <summary>
        /// Only layout positions and the inline translate are added here. transform.position and
        /// transform.scale are not applied in this sum, while Unity includes an element's transform
        /// in its world coordinates.
        /// </summary>
        internal Vector2 WorldOrigin()
        {
            var p = m_Layout.position + Translation();
            return m_PhysicalParent == null ? p : m_PhysicalParent.WorldOrigin() + p;
        }

        internal Vector2 Translation()
        {
            if (!inlineStyle.values.TryGetValue("translate", out var v)) return Vector2.zero;
            var t = ((StyleTranslate)v).value;
            return new Vector2(t.x.Resolve(m_Layout.width), t.y.Resolve(m_Layout.height));
        }

        public bool ContainsPoint(Vector2 localPoint) => contentRect.Contains(localPoint);

        // ----- schedule -----

        public IVisualElementScheduler schedule => new Scheduler(this);

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement m_Owner;
            public Scheduler(VisualElement owner) { m_Owner = owner; }
            public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(m_Owner, timerUpdateEvent);
            public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(m_Owner, _ => updateEvent());
        }

        public override void SendEvent(EventBase e) => Panel.Dispatch(e, this);

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    /// <summary>
    /// A scheduled call on an element. It runs on the updates of the panel the element is in; its
    /// delay counts from the first update after it was (re)started.
    /// </summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> m_Action;
        long m_Delay;
        long m_Interval = -1;
        long m_Duration = -1;
        Func<bool> m_Until;
        double? m_Start;
        double? m_LastRun;

        public ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            m_Action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            isActive = true;
            m_Start = m_LastRun = null;
            if (!element.scheduled.Contains(this)) element.scheduled.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            element.scheduled.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            m_Delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { m_Delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_Until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { m_Duration = durationMs; return this; }

        internal void Tick(double nowMs)
        {
            if (!isActive) return;
            m_Start ??= nowMs;
            if (m_Until != null && m_Until()) { Pause(); return; }
            if (m_Duration >= 0 && nowMs - m_Start.Value > m_Delay + m_Duration) { Pause(); return; }
            var due = m_LastRun.HasValue ? m_LastRun.Value + Math.Max(0, m_Interval) : m_Start.Value + m_Delay;
            if (nowMs < due) return;
            var previous = m_LastRun ?? m_Start.Value;
            m_LastRun = nowMs;
            if (m_Interval < 0 && m_Duration < 0) Pause();
            m_Action(new TimerState { start = (long)previous, now = (long)nowMs });
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = null;
        }

        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => p - ele.WorldOrigin();
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => p + ele.WorldOrigin();

        public static Rect WorldToLocal(this VisualElement ele, Rect r) => new Rect(ele.WorldToLocal(r.position), r.size);
        public static Rect LocalToWorld(this VisualElement ele, Rect r) => new Rect(ele.LocalToWorld(r.position), r.size);

        public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point)
            => dest.WorldToLocal(src.LocalToWorld(point));
    }

    /// <summary>The result of Query: the matching elements of the physical tree, the root included, in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly string m_Name;
        readonly string[] m_Classes;

        public UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            m_Root = root;
            m_Name = name;
            m_Classes = classes;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            if (m_Root != null) Collect(m_Root, list, false);
            return list;
        }

        internal bool Collect(VisualElement e, List<T> into, bool firstOnly)
        {
            if (e is T t && (m_Name == null || e.name == m_Name) && Array.TrueForAll(m_Classes ?? Array.Empty<string>(), c => c == null || e.ClassListContains(c)))
            {
                into.Add(t);
                if (firstOnly) return true;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
                if (Collect(e.hierarchy[i], into, firstOnly)) return true;
            return false;
        }

        public T First()
        {
            var list = new List<T>();
            if (m_Root != null) Collect(m_Root, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T Last()
        {
            var list = ToList();
            return list.Count > 0 ? list[list.Count - 1] : null;
        }

        public T AtIndex(int index)
        {
            var list = ToList();
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        public void ForEach(Action<T> funcCall) => ToList().ForEach(funcCall);

        public UQueryBuilder<T> Build() => this;
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, new[] { className }).First();

        public static T Q<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Q<VisualElement>(name, className);

        public static VisualElement Q(this VisualElement e, string name, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, new[] { className });
    }
}
