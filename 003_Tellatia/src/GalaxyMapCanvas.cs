using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>The galaxy chart. Stars are flat-shaded dots coloured and sized by spectral class,
    /// over a bearing grid and the galactic core. The disc of reach around where the ship is sits
    /// under the stars, with a line to each reachable star; the plotted route is drawn from here
    /// through each stop, and here, the hovered and the selected system are marked.</summary>
    [UxmlElement]
    public partial class GalaxyMapCanvas : MapCanvas
    {
        /// <summary>The radius, in ly, that the fit-to-panel view frames.</summary>
        public const float FitRadius = 105f;

        private GalaxySystem m_Here;
        private GalaxySystem m_Course;
        private IReadOnlyList<GalaxySystem> m_Systems = Array.Empty<GalaxySystem>();
        private readonly List<GalaxySystem> m_Route = new List<GalaxySystem>();
        /// <summary>The radius, in lightyears, out to which the bearing grid is drawn.</summary>
        private float m_GalaxyRadius = 200f;

        public GalaxyMapCanvas()
        {
            AddToClassList("hv-map--galaxy");
            minScale = 1.1f;
            maxScale = 22f;
        }

        public IReadOnlyList<GalaxySystem> systems => m_Systems;
        public GalaxySystem here => m_Here;

        /// <summary>The index a system draws at, or -1. A system's own index is checked first, so
        /// this is one comparison in the common case rather than a scan.</summary>
        public int IndexOf(GalaxySystem system)
        {
            if (system == null) return -1;
            // The cached index is trusted only when the list slot holds this very instance. A
            // stale index from an earlier list falls through to the scan.
            if (system.Index >= 0 && system.Index < m_Systems.Count && ReferenceEquals(m_Systems[system.Index], system))
                return system.Index;
            for (int i = 0; i < m_Systems.Count; i++)
                if (ReferenceEquals(m_Systems[i], system)) return i;
            return -1;
        }

        public GalaxySystem SystemAt(int index) => index >= 0 && index < m_Systems.Count ? m_Systems[index] : null;

        /// <summary>
        /// Swaps the chart's data: the systems, where the ship is and its course. A different list
        /// of systems clears the selection and re-fits; the same list with a new here or course keeps
        /// the view and the selection and just redraws.
        /// </summary>
        public void SetData(IReadOnlyList<GalaxySystem> systems, GalaxySystem here, Destination course)
        {
            // Reference equality: the galaxy publishes a new array whenever it is rebuilt.
            bool systemsChanged = !ReferenceEquals(systems, m_Systems);

            m_Systems = systems ?? Array.Empty<GalaxySystem>();
            m_Here = here;
            // A course in the system you are in has no star to mark and no route to draw.
            GalaxySystem target = course.System;
            m_Course = target != null && !ReferenceEquals(target, here) ? target : null;
            m_Route.Clear();
            if (m_Course != null && here != null)
            {
                // Null when the course is out of reach: no route is drawn then.
                List<GalaxySystem> route = JumpRules.Route(here, m_Course);
                if (route != null) m_Route.AddRange(route);
            }
            Universe universe = Locations.Universe;
            m_GalaxyRadius = universe != null ? Mathf.Max(1f, universe.GalaxyRadius) : 200f;

            if (systemsChanged)
            {
                SetSelected(-1, false);
                Refit();
            }
            ViewChanged();
        }

        /// <summary>Centre the view on a system at the scale that fits <see cref="FitRadius"/> into
        /// the panel, or at a scale of 4 while the panel has no size yet.</summary>
        public void FocusOn(GalaxySystem system, bool animate)
        {
            if (system == null) return;
            Rect rect = contentRect;
            // FitRadius maps to half the panel's shorter side, so a 600x400 panel gives 200 * 0.5
            // / 105 ≈ 0.95 px per ly. That value is not clamped here, so the view bounds decide
            // whether it is kept.
            float scale = rect.width > 1f ? Mathf.Min(rect.width, rect.height) * 0.5f / FitRadius : 4f;
            SetView(system.Position, scale, animate);
        }

        protected override int ItemCount => m_Systems.Count;
        protected override Vector2 ItemWorld(int index) => m_Systems[index].Position;

        /// <summary>Home at the centre: where the ship is, which is what the chart is for.</summary>
        protected override void Fit(Rect rect)
        {
            Vector2 centre = m_Here != null ? m_Here.Position : Vector2.zero;
            m_TargetCenter = centre;
            // Unlike FocusOn, the fit scale is clamped to minScale..maxScale. A small panel
            // therefore starts at 1.1 even when that frames less than FitRadius.
            m_TargetScale = Mathf.Clamp(
                Mathf.Min(rect.width, rect.height) * 0.5f / FitRadius, minScale, maxScale
            );
        }

        protected override int LabelPriority(int index)
        {
            int priority = StarMapGalaxy.LabelPriority(
                m_Systems[index], m_Here, SystemAt(selectedIndex), SystemAt(hoveredIndex), m_Course, scale
            );
            // A route stop's label is raised to at least 75, so its name stays alongside the course.
            return priority < 75 && m_Route.Contains(m_Systems[index])
                ? 75
                : priority;
        }

        protected override string LabelText(int index) => m_Systems[index].Name;

        protected override string LabelModifier(int index)
        {
            GalaxySystem system = m_Systems[index];
            if (index == selectedIndex || ReferenceEquals(system, m_Here) || ReferenceEquals(system, m_Course))
                return labelAccentUssClassName;
            // Out of reach, unauthored and not on the route: dimmed.
            if (m_Here != null && !JumpRules.CanJump(m_Here, system) && !system.IsAuthored && !m_Route.Contains(system))
                return labelDimUssClassName;
            return null;
        }

        protected override float LabelOffset(int index)
        {
            GalaxySystem system = m_Systems[index];
            float mark = index == selectedIndex
                ? 11f
                : (ReferenceEquals(system, m_Here) || ReferenceEquals(system, m_Course) ? 8f : 0f);
            // The label clears the star, any mark drawn around it and a 10 px gap. The 11 and 8
            // track the outer reach of the selection ring and the here or course diamond.
            return StarRadius(system) + mark + 10f;
        }

        /// <summary>One star's apparent radius: its spectral size times a clamp of sqrt(scale), so a
        /// star grows with the zoom only within bounds.</summary>
        private float StarRadius(GalaxySystem s)
        {
            float cells;
            switch (s.Star.Class)
            {
                case StarClass.M: cells = 2.2f; break;
                case StarClass.K: cells = 2.6f; break;
                case StarClass.G: cells = 3.0f; break;
                case StarClass.F: cells = 3.4f; break;
                case StarClass.A: cells = 3.9f; break;
                default: cells = 4.6f; break;
            }
            // The scale term is clamped to 0.85..1.9, so at scale 3 a G star is 3.0 px. From scale
            // 10.83 upward it stays at 3.0 * 1.9 = 5.7 px however far the view zooms.
            return cells * Mathf.Clamp(Mathf.Sqrt(scale / 3f), 0.85f, 1.9f);
        }

        protected override void Draw(MeshGenerationContext context, Painter2D p)
        {
            Vector2 centre = WorldToScreen(Vector2.zero);
            float cell = scale;

            // A ring every 50ly with a faint spoke every 30deg: a bearing grid.
            Color ringInk = Ink[0];
            // The 0.1 slack lets the last ring at exactly m_GalaxyRadius survive float
            // accumulation of the 50 ly step.
            for (float r = 50f; r <= m_GalaxyRadius + 0.1f; r += 50f)
                MapCanvas.Ring(p, centre, r * cell, ringInk, 1f);
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(a), -Mathf.Sin(a));
                // Spokes start at 8% of the radius, leaving the centre clear.
                MapCanvas.Line(p, centre + d * (m_GalaxyRadius * 0.08f * cell), centre + d * (m_GalaxyRadius * cell), ringInk, 1f);
            }

            // The galactic core: a filled disc with a dashed edge, on the same scale as everything else.
            float coreRadius = StarMapGalaxy.CoreRadius;
            if (coreRadius > 0f)
            {
                Vector2 core = WorldToScreen(StarMapGalaxy.CoreCentre);
                MapCanvas.Circle(p, core, coreRadius * cell, Ink[5]);
                MapCanvas.DashedRing(p, core, coreRadius * cell, Ink[4], 1f,
                    Mathf.Clamp(Mathf.RoundToInt(coreRadius * cell / 3f), 12, 64), 0.5f);
            }

            if (m_Here != null)
            {
                Vector2 here = WorldToScreen(m_Here.Position);
                float reach = JumpRules.RangeOf(m_Here) * cell;
                MapCanvas.Circle(p, here, reach, Ink[10]);
                MapCanvas.DashedRing(p, here, reach, Ink[4], 1.5f,
                    Mathf.Clamp(Mathf.RoundToInt(reach / 5f), 24, 160), 0.6f);
                // A line from here to each reachable star.
                Color link = Ink[1];
                IReadOnlyList<GalaxySystem> near = JumpRules.Reachable(m_Here);
                for (int i = 0; i < near.Count; i++)
                {
                    GalaxySystem s = near[i];
                    Vector2 step = WorldToScreen(s.Position);
                    Vector2 d = step - here;
                    float dist = d.magnitude;
                    // Skipped under a pixel apart, since a zero-length direction would divide by
                    // zero.
                    if (dist < 1f) continue;
                    Vector2 u = d / dist;
                    // Each link is trimmed by both star radii plus 4 px, so it runs between the
                    // discs rather than through them.
                    MapCanvas.Line(p, here + u * (StarRadius(m_Here) + 4f), step - u * (StarRadius(s) + 4f), link, 1f);
                }
            }

            // The plotted route: from here through each stop, with a diamond on the course.
            if (m_Route.Count > 0 && m_Here != null)
            {
                Color study = Ink[2];
                // Legs chain from here: each stop is drawn from the one before it, not from here.
                GalaxySystem prev = m_Here;
                foreach (GalaxySystem s in m_Route)
                {
                    Vector2 a = WorldToScreen(prev.Position);
                    Vector2 b = WorldToScreen(s.Position);
                    Vector2 d = b - a;
                    float dist = d.magnitude;
                    if (dist > 1f)
                    {
                        Vector2 u = d / dist;
                        MapCanvas.Line(p, a + u * (StarRadius(prev) + 5f), b - u * (StarRadius(s) + 5f), study, 2f);
                    }
                    prev = s;
                }
                // Assumes m_Course is set whenever the route is non-empty; otherwise this
                // dereferences null.
                MapCanvas.Diamond(p, WorldToScreen(m_Course.Position), StarRadius(m_Course) + 7f, default, study, 1.5f);
            }

            Rect view = contentRect;
            for (int i = 0; i < m_Systems.Count; i++)
            {
                GalaxySystem s = m_Systems[i];
                Vector2 pos = WorldToScreen(s.Position);
                // Stars more than 20 px outside the panel are culled. The margin keeps a glow
                // still reaching the edge from popping out.
                if (pos.x < view.xMin - 20f || pos.x > view.xMax + 20f || pos.y < view.yMin - 20f || pos.y > view.yMax + 20f)
                    continue;
                // With no ship position every star counts as within. Authored systems and the
                // ship's own system stay bright even out of range.
                bool within = m_Here == null || ReferenceEquals(s, m_Here) || s.IsAuthored || JumpRules.CanJump(m_Here, s);
                float starRadius = StarRadius(s);
                Color star = s.Star.Color;
                // The glow is 2.6 times the star radius, drawn first so the core disc sits on top.
                MapCanvas.Circle(p, pos, starRadius * 2.6f, new Color(star.r, star.g, star.b, within ? 0.14f : Smoothing));
                MapCanvas.Circle(p, pos, starRadius, new Color(star.r, star.g, star.b, within ? 1f : 0.5f));
            }

            if (m_Here != null)
            {
                Vector2 here = WorldToScreen(m_Here.Position);
                MapCanvas.Diamond(p, here, StarRadius(m_Here) + 8f, default, Ink[2], 2f);
            }
            // A hovered star that is also selected gets only the selection ring, not both.
            if (hoveredIndex >= 0 && hoveredIndex != selectedIndex)
            {
                GalaxySystem hovered = m_Systems[hoveredIndex];
                MapCanvas.Ring(p, WorldToScreen(hovered.Position), StarRadius(hovered) + 7f, Ink[7], 1f);
            }
            if (selectedIndex >= 0)
            {
                GalaxySystem selected = m_Systems[selectedIndex];
                float t = SelectionT;
                // As SelectionT runs 0 to 1 the ring closes from 18 px to 10 px outside the star,
                // with its alpha rising alongside.
                float settle = StarRadius(selected) + Mathf.Lerp(18f, 10f, t);
                MapCanvas.Ring(p, WorldToScreen(selected.Position), settle, MapCanvas.Alpha(Ink[3], t), 1.5f);
            }
        }

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() => new GalaxyMapCanvas();
        }
    }
}
