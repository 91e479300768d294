/*
 * Turns an element into a drag source and lets any element find its nearest source. Attaching
 * stores the source in a weak table keyed by element, and FindFrom walks up the hierarchy through
 * that table. Pointer move, up and cancel events are caught in the trickle-down phase and
 * forwarded to the element's drag controller, but only by the innermost source for the event's
 * target. Stack size and selection are read from and written to the bound element according to its
 * type. Detaching removes the table entry, the callbacks and the classes.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Marks an element as draggable and forwards its pointer moves,
    /// releases and cancels to the drag controller.
    /// </summary>
    public class DragSource : Manipulator
    {
        public const string ussClassName = "hv-drag-source";
        public const string draggingUssClassName = "hv-drag-source--dragging";
        public const string selectedUssClassName = "hv-drag-source--selected";

        /// <summary>
        /// Backing value for selected. The setter also pushes the state onto the element.
        /// </summary>
        bool m_Selected;

        /// <summary>
        /// Keys are held weakly, so a registration does not keep a removed element alive. Each
        /// element maps to at most one source.
        /// </summary>
        static readonly ConditionalWeakTable<VisualElement, DragSource> s_ByElement =
            new ConditionalWeakTable<VisualElement, DragSource>();

        public DragSource(object item, Func<int> count = null)
        {
            this.item = item;
            this.count = count;
        }

        /// <summary>The logical identity; returned verbatim via
        /// <see cref="DragEntry.item"/>.</summary>
        public object item { get; set; }

        /// <summary>Stack size. Null: the bound <see cref="ItemSlot"/>
        /// quantity, else 1.</summary>
        public Func<int> count { get; set; }

        /// <summary>Alternate ghost picture. Null: a clone of the element.</summary>
        public Func<VisualElement> createGhost { get; set; }

        /// <summary>Optional ghost size.</summary>
        public Vector2? ghostSize { get; set; }

        /// <summary>The live stack: the count callback floored at 0, else
        /// the slot quantity floored at 1, else 1.</summary>
        public int stack
        {
            // Worked values: if count returns -2 the stack is 0, and if it returns 7 the stack is
            // 7. With no callback, a slot with quantity 0 gives 1. Before attachment target is
            // null, which also gives 1.
            get
            {
                if (count != null)
                {
                    return Math.Max(0, count());
                }
                if (target is ItemSlot slot)
                {
                    return Math.Max(1, slot.quantity);
                }
                return 1;
            }
        }

        /// <summary>
        /// Null until the manipulator is attached.
        /// </summary>
        public VisualElement element => target;

        /// <summary>Selection state, shown through the element's own
        /// selected state where it has one, else through a class.</summary>
        public bool selected
        {
            get => m_Selected;
            // Slots and both row types show the state through their own selected property. Any
            // other element toggles the selected class. With no target yet, only the field
            // changes.
            internal set
            {
                m_Selected = value;

                switch (target)
                {
                    case ItemSlot slot:
                        slot.selected = value;
                        break;
                    case ListRow row:
                        row.selected = value;
                        break;
                    case ItemRow row:
                        row.selected = value;
                        break;
                    default:
                        target?.EnableInClassList(selectedUssClassName, value);
                        break;
                }
            }
        }

        /// <summary>
        /// With trickle-down, an outer source's callback runs before an inner one's. Suppose source
        /// A contains an element with source B and the pointer is over B. A's handler finds B
        /// through FindFrom, sees that B is not itself and stays silent, so only B forwards.
        /// Without this check every nested source would forward the same event.
        /// </summary>
        bool IsInnermost(EventBase evt) => FindFrom(evt.target as VisualElement) == this;

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (IsInnermost(evt))
            {
                // When no controller is found for the target, the move is dropped.
                DragDropController.Of(target)?.HandlePointerMove(evt);
            }
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (IsInnermost(evt))
            {
                DragDropController.Of(target)?.HandlePointerUp(evt);
            }
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (IsInnermost(evt))
            {
                DragDropController.Of(target)?.HandlePointerCancel(evt);
            }
        }

        /// <summary>
        /// Returns null for a null element or one with no registered source.
        /// </summary>
        public static DragSource Of(VisualElement element)
        {
            return element != null && s_ByElement.TryGetValue(element, out var source) ? source : null;
        }

        /// <summary>The nearest source at or above the element.</summary>
        public static DragSource FindFrom(VisualElement element)
        {
            // Follows hierarchy.parent, so it climbs through internal parents too and finds the
            // closest source.
            for (var e = element; e != null; e = e.hierarchy.parent)
            {
                if (Of(e) is { } source)
                {
                    return source;
                }
            }
            return null;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            // ConditionalWeakTable.Add throws when the key is already present. Removing first lets
            // this source take over an element that was registered before.
            s_ByElement.Remove(target);
            s_ByElement.Add(target, this);
            target.AddToClassList(ussClassName);

            // Trickle-down lets the source see pointer events aimed at its descendants before they
            // reach them.
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            s_ByElement.Remove(target);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            target.RemoveFromClassList(ussClassName);
            // Removes every class the source may have added, including the dragging and selected
            // marks, so none stay on the element after detaching.
            target.RemoveFromClassList(draggingUssClassName);
            target.RemoveFromClassList(selectedUssClassName);
        }
    }
}
