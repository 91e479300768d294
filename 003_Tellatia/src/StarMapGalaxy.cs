using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The star graph's derived geometry, shared by every consumer and
    /// recomputed whenever the galaxy's system list is replaced.
    /// </summary>
    public static class StarMapGalaxy
    {
        // At or above these map scales the systems in jump range, and then
        // all systems, get names. Below them they are dots only.
        public const float LabelRangeScale = 3.2f;
        /// <summary>
        /// Above LabelRangeScale, so range labels appear before all labels as the scale grows.
        /// </summary>
        public const float LabelAllScale = 7f;
        static GalaxySystem s_HopsFrom;
        static int[] s_Hops;
        static object s_Built;
        static Vector2 s_CoreCentre;
        static float s_CoreRadius;

        /// <summary>Fewest route-hops from <paramref name="from"/> to every
        /// system, -1 where none; cached per origin and dropped on rebuild.</summary>
        public static int[] HopsFrom(GalaxySystem from)
        {
            Refresh();
            // Only one origin is cached; asking for a different origin recomputes and replaces it.
            if (from != s_HopsFrom || s_Hops == null)
            {
                s_HopsFrom = from;
                s_Hops = JumpRules.HopsFrom(from);
            }
            return s_Hops;
        }

        public static int Hops(GalaxySystem from, GalaxySystem to)
        {
            if (from == null || to == null)
            {
                return -1;
            }
            var hops = HopsFrom(from);
            // An index outside the hop table gives -1, the same as unreachable.
            return to.Index >= 0 && to.Index < hops.Length ? hops[to.Index] : -1;
        }

        /// <summary>The centroid and outer radius of the authored graph: the
        /// frame "the whole galaxy" fits. Zero radius means no authored graph.</summary>
        public static Vector2 CoreCentre { get { Refresh(); return s_CoreCentre; } }
        public static float CoreRadius { get { Refresh(); return s_CoreRadius; } }

        static void Refresh()
        {
            var systems = Galaxy.Systems;
            if (ReferenceEquals(s_Built, systems))
            {
                return;
            }
            s_Built = systems;
            // The hop cache belongs to the old list and is dropped with it.
            s_HopsFrom = null;
            s_Hops = null;

            var centre = Vector2.zero;
            int n = 0;
            foreach (var s in systems)
            {
                if (s.IsAuthored)
                {
                    centre += s.Position;
                    n++;
                }
            }
            s_CoreCentre = n > 0 ? centre / n : Vector2.zero;
            float radius = 0f;
            foreach (var s in systems)
            {
                if (s.IsAuthored)
                {
                    radius = Mathf.Max(radius, Vector2.Distance(s.Position, s_CoreCentre));
                }
            }
            // 4 units of margin so the outermost authored system is not on the frame edge; e.g. a
            // farthest system 20 from the centre gives a radius of 24.
            s_CoreRadius = n > 0 ? radius + 4f : 0f;
        }

        /// <summary>What a system's name is worth when space is short.
        ///
        /// The selected system, the hovered one and the one you are in are
        /// forced (above <see cref="MapLabels.Forced"/>). Then come your course,
        /// authored systems, systems a jump away (from
        /// <see cref="LabelRangeScale"/>) and every other system (from
        /// <see cref="LabelAllScale"/>). -1 means no name at this scale.
        /// </summary>
        public static int LabelPriority(GalaxySystem s, GalaxySystem here, GalaxySystem selected, GalaxySystem hovered, GalaxySystem course, float scale)
        {
            // The forced values 1001 to 1003 are all at or above MapLabels.Forced, so these three
            // are always placed; their order sets who draws first.
            if (s == selected)
            {
                return 1003;
            }
            if (s == hovered)
            {
                return 1002;
            }
            if (s == here)
            {
                return 1001;
            }
            if (s == course)
            {
                return 80;
            }
            if (s.IsAuthored)
            {
                return 60;
            }
            // The here system is checked above, so this only covers systems other than the current
            // one.
            if (JumpRules.CanJump(here, s))
            {
                return scale >= LabelRangeScale ? 40 : -1;
            }
            return scale >= LabelAllScale ? 10 : -1;
        }
    }

    /// <summary>
    /// One label under contention: who it is for and how badly it wants to be read.
    ///
    /// <para><c>Left</c>, when set, is the same name written the other way round: its
    /// pivot at the same world point and its body hanging on the other side. The
    /// declutter pass falls back to it when <c>Rect</c> does not fit.</para>
    /// </summary>
    public struct MapLabelCandidate
    {
        public int Index;
        public int Priority;
        public Rect Rect;
        public Rect Left;

        public MapLabelCandidate(int index, int priority, Rect rect, Rect left = default)
        {
            Index = index;
            Priority = priority;
            Rect = rect;
            Left = left;
        }
    }

    /// <summary>The map's one way to decide what gets read when there is not room for
    /// everything in it.</summary>
    public static class MapLabels
    {
        /// <summary>At or above this a name wins over anything, however close.</summary>
        public const int Forced = 1000;

        /// <summary>Lay names down by priority, highest first; a negative priority is
        /// never drawn, and a name at or above <see cref="Forced"/> is always placed.
        ///
        /// Any other name whose padded rect falls on a placed name or on one of
        /// <paramref name="marks"/> is tried at its <see cref="MapLabelCandidate.Left"/>
        /// rect, and dropped if that does not fit either.
        ///
        /// <paramref name="onLeft"/> receives the flip per placed label so the readability
        /// mark draws over the same body the name did.</summary>
        public static void Declutter(List<MapLabelCandidate> candidates, List<int> placed,
            float padding, List<bool> onLeft = null, List<MapLabelCandidate> marks = null)
        {
            placed.Clear();
            onLeft?.Clear();
            // Sorts the caller's list in place; equal priorities keep index order, so the layout
            // is the same from frame to frame.
            candidates.Sort(s_ByPriority);

            // s_Rects is shared static state, so Declutter is not reentrant and expects one caller
            // at a time, such as the main thread.
            s_Rects.Clear();
            foreach (var candidate in candidates)
            {
                var c = candidate;
                if (c.Priority < 0)
                {
                    continue;
                }
                var rect = Pad(c.Rect, padding);
                bool left = false;
                if (c.Priority < Forced)
                {
                    // Forced names skip both tests and may overlap anything already placed.
                    if (Collides(rect) || Covers(rect, marks, c.Index))
                    {
                        // A zero or negative width means no fallback rect was given.
                        if (c.Left.width <= 0f)
                        {
                            continue;
                        }
                        rect = Pad(c.Left, padding);
                        if (Collides(rect) || Covers(rect, marks, c.Index))
                        {
                            continue;
                        }
                        left = true;
                    }
                }
                s_Rects.Add(rect);
                placed.Add(c.Index);
                // onLeft stays index-aligned with placed, one flag per placed label.
                onLeft?.Add(left);
            }
        }

        static Rect Pad(Rect r, float padding)
        {
            return new Rect(r.x - padding, r.y - padding, r.width + padding * 2f, r.height + padding * 2f);
        }

        /// <summary>True when the rect would land on any mark other than the label's
        /// own.</summary>
        static bool Covers(Rect r, List<MapLabelCandidate> marks, int own)
        {
            if (marks == null)
            {
                return false;
            }
            foreach (var candidate in marks)
            {
                var c = candidate;
                if (c.Index != own && c.Rect.Overlaps(r))
                {
                    return true;
                }
            }
            return false;
        }

        static bool Collides(Rect r)
        {
            foreach (var placed in s_Rects)
            {
                if (placed.Overlaps(r))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Width for a string in the world-space default font at the given size.</summary>
        public static float EstimateWidth(string text, float fontSize)
        {
            // Each character is taken as 0.6 of the font size plus 1; e.g. "Sol" at size 10 gives
            // 3 × 7 = 21.
            return string.IsNullOrEmpty(text) ? 0f : text.Length * (fontSize * 0.6f + 1f);
        }

        /// <summary>
        /// Higher priority first; ties go to the lower index.
        /// </summary>
        static readonly Comparison<MapLabelCandidate> s_ByPriority = (a, b) =>
        {
            int c = b.Priority.CompareTo(a.Priority);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        };
        static readonly List<Rect> s_Rects = new List<Rect>();
    }
}
