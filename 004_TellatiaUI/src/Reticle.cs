/*
 * Reticle is a cursor element that ignores picking, built from a ring, a dot and a group of four
 * side bars. The interactable and hitState properties and the timed Hit call only switch USS
 * classes, and the style sheet supplies the look. A timed hit and a manual state share one
 * scheduled item, m_Release. Each of them pauses it first, so a pending release cannot clear a
 * state that was set afterwards.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>The on-screen cursor: a ring, a dot and a set of hit bars.
    /// pickingMode stays Ignore so it never steals a click.</summary>
    [UxmlElement]
    public partial class Reticle : VisualElement
    {
        public const string ussClassName       = "hv-reticle";
        public const string ringUssClassName   = "hv-reticle__ring";
        public const string dotUssClassName    = "hv-reticle__dot";
        public const string hitUssClassName    = "hv-reticle__hit";
        public const string hitBarUssClassName = "hv-reticle__hit-bar";
        public const string interactUssClassName = "hv-reticle--interact";
        public const string hitOnUssClassName  = "hv-reticle__hit--on";
        public const string killUssClassName   = "hv-reticle__hit--kill";

        static readonly string[] s_Sides = { "top", "right", "bottom", "left" };

        readonly VisualElement m_Hit;
        bool m_Interactable;
        ReticleHit m_HitState;
        IVisualElementScheduledItem m_Release;

        public Reticle()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;

            var ring = Part(ringUssClassName);
            // This hint tells the renderer that the ring's transform is expected to change often.
            ring.usageHints = UsageHints.DynamicTransform;

            hierarchy.Add(ring);

            hierarchy.Add(Part(dotUssClassName));

            // One bar per side; this set is what a hit turns on.
            m_Hit = Part(hitUssClassName);
            foreach (var side in s_Sides)
            {
                var bar = Part(hitBarUssClassName);
                bar.AddToClassList("hv-reticle__hit-bar--" + side);
                m_Hit.Add(bar);
            }
            hierarchy.Add(m_Hit);
        }

        [UxmlAttribute]
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                m_Interactable = value;
                EnableInClassList(interactUssClassName, value);
            }
        }

        [UxmlAttribute]
        public ReticleHit hitState
        {
            get => m_HitState;
            set
            {
                m_HitState = value;
                m_Release?.Pause();   // a manual state cancels a timed hit
                // Kill adds the kill class, and any value other than None turns the bars on.
                m_Hit.EnableInClassList(killUssClassName, value == ReticleHit.Kill);
                m_Hit.EnableInClassList(hitOnUssClassName, value != ReticleHit.None);
            }
        }

        /// <summary>A timed hit: the bars turn on now and clear two
        /// scheduler frames later.</summary>
        public void Hit(bool kill = false)
        {
            m_Release?.Pause();
            // Set from the argument every time, so a plain hit clears a kill class left by an
            // earlier one; the release removes only the on class.
            m_Hit.EnableInClassList(killUssClassName, kill);
            m_Hit.AddToClassList(hitOnUssClassName);
            var frames = 0;
            m_Release = schedule.Execute(() =>
            {
                // Runs on every scheduler tick; the first run only counts, and the second pauses
                // the item and turns the bars off.
                if (++frames < 2) return;
                m_Release.Pause();
                m_Hit.RemoveFromClassList(hitOnUssClassName);
            }).Every(0);
        }

        /// <summary>
        /// Hit does not change hitState, so this class check, not that property, tells whether the
        /// bars are showing.
        /// </summary>
        public bool hitShowing => m_Hit.ClassListContains(hitOnUssClassName);

        static VisualElement Part(string className)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList(className);
            return e;
        }
    }
}
