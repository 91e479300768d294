/*
 * Pairs two callbacks for a drop site: evaluate judges a payload, and drop carries it out and
 * returns an element. Attaching registers the target in a weak element-keyed table and adds its
 * class. Of and FindFrom look the target up by element or by climbing parents. Unlike the drag
 * source, it registers no event callbacks; other code finds it and calls it.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Marks an element as able to receive a drop. Hover targeting walks up
    /// from the element under the pointer to the innermost element that has
    /// a target.
    /// </summary>
    public class DropTarget : Manipulator
    {
        public const string ussClassName = "hv-drop-target";

        /// <summary>
        /// Holds keys weakly, and each element has at most one target.
        /// </summary>
        static readonly ConditionalWeakTable<VisualElement, DropTarget> s_ByElement =
            new ConditionalWeakTable<VisualElement, DropTarget>();

        public DropTarget(Func<DragPayload, DropResult> evaluate,
            Func<DragPayload, DropResult, VisualElement> drop)
        {
            this.evaluate = evaluate;
            this.drop = drop;
        }

        public Func<DragPayload, DropResult> evaluate { get; set; }

        public Func<DragPayload, DropResult, VisualElement> drop { get; set; }

        /// <summary>Whether this target stands for the world.</summary>
        public bool isWorld { get; set; }

        public VisualElement element => target;

        /// <summary>
        /// A null payload or a missing evaluate callback gives None, whose accepts is false.
        /// </summary>
        public DropResult Evaluate(DragPayload payload)
        {
            if (payload == null || evaluate == null)
            {
                return DropResult.None;
            }
            return evaluate(payload);
        }

        /// <summary>
        /// With no drop callback the result is null. Unlike Evaluate, the payload is not checked
        /// here.
        /// </summary>
        public VisualElement Drop(DragPayload payload, DropResult result)
        {
            if (drop == null)
            {
                return null;
            }
            return drop(payload, result);
        }

        public static DropTarget Of(VisualElement element)
        {
            return element != null && s_ByElement.TryGetValue(element, out var target) ? target : null;
        }

        public static DropTarget FindFrom(VisualElement element)
        {
            // Climbs hierarchy.parent, so the first element with a target, counting from the start
            // element, wins.
            for (var e = element; e != null; e = e.hierarchy.parent)
            {
                if (Of(e) is { } target)
                {
                    return target;
                }
            }
            return null;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            // Add throws on a key that is already present. Removing first lets this target replace
            // one registered on the same element before.
            s_ByElement.Remove(target);
            s_ByElement.Add(target, this);
            target.AddToClassList(ussClassName);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            s_ByElement.Remove(target);
            target.RemoveFromClassList(ussClassName);
        }
    }
}
