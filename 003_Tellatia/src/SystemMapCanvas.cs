/*
 * Lays out and paints one star system on a map that never pans or zooms. SetData stores the system
 * and the here and course refs, fills a growing pool of reusable cards, then calls Layout. Layout
 * also runs on every geometry change: it sizes the star at the panel's left, spaces the planets
 * along a level row to its right, records each planet's offset from the panel centre in
 * m_Positions, and moves each card. Draw reads those positions to stroke orbit arcs, the star and
 * the planets. It also reads m_Staggered, set by Layout, so each arc opens on the same side as its
 * card.
 */
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;
using MeshGenerationContext = UnityEngine.UIElements.MeshGenerationContext;

namespace Tellatia
{
    /// <summary>The Star Map's view of one system: its star with a thin ring, and each planet on its orbit arc with a
    /// card beside it (NAME, KIND, landing zones, scav camps). There's no panning and no zooming: the whole arrangement
    /// fits one panel. When planets crowd, every other card is placed above its planet instead of below. Cards are
    /// <c>pick-ignore</c>; the base map owns the gestures.</summary>
    [UxmlElement]
    public partial class SystemMapCanvas : MapCanvas
    {
        public const string cardUssClassName = "hv-map-card";
        public const string cardAboveUssClassName = "hv-map-card--above";
        public const string cardSelectedUssClassName = "hv-map-card--selected";

        /// <summary>A card's width; a card is centred on its planet.</summary>
        public const float CardWidth = 176f;

        /// <summary>How far the orbit arc stays clear of a planet on its card's side.</summary>
        public const float CardGap = 132f;

        /// <summary>
        /// m_Here and m_Course are compared with each planet's ref to choose a card's tag and the
        /// diamond mark drawn in Draw.
        /// </summary>
        private GalaxySystem m_System;
        private PlanetRef m_Here;
        private PlanetRef m_Course;

        private readonly VisualElement m_CardLayer;
        private readonly CapsLabel m_StarName;
        private readonly Label m_StarClass;
        private Vector2 m_StarCentre;
        private float m_StarRadius;
        /// <summary>
        /// Set by Layout and read by Draw, so cards and arc openings agree on which planets have
        /// their card above.
        /// </summary>
        private bool m_Staggered;

        /// <summary>
        /// One offset per planet after a successful Layout, each with y 0. It is left empty when
        /// there is no system or the panel is too narrow, so ItemCount is then 0 and nothing is
        /// drawn.
        /// </summary>
        private readonly List<Vector2> m_Positions = new List<Vector2>();
        /// <summary>
        /// The pool only grows. Cards past the current planet count stay in the layer and are
        /// hidden with hv-motion-hidden.
        /// </summary>
        private readonly List<Card> m_Cards = new List<Card>();

        /// <summary>
        /// Keeps references to one card's labels so SetData can rewrite their text in place.
        /// </summary>
        private sealed class Card
        {
            public VisualElement Root;
            public CapsLabel Tag;
            public CapsLabel Name;
            public Label Kind;
            public Label Zones;
            public Label Settlements;
        }

        public SystemMapCanvas()
        {
            AddToClassList("hv-map--system");

            // Panning is off and the scale is pinned at 1, matching Fit, so the view stays on the
            // laid-out arrangement.
            pannable = false;
            minScale = maxScale = 1f;

            // The card layer ignores picking, so pointer input reaches the map beneath it.
            m_CardLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            m_CardLayer.AddToClassList(labelLayerUssClassName);
            hierarchy.Add(m_CardLayer);

            // The star's caption: NAME over its spectral class.
            var caption = new VisualElement { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("hv-map__star-caption");
            m_StarName = new CapsLabel { pickingMode = PickingMode.Ignore }; m_StarName.AddToClassList("hv-map__star-name");
            m_StarClass = new Label { pickingMode = PickingMode.Ignore }; m_StarClass.AddToClassList("hv-map__star-class");
            caption.Add(m_StarName);
            caption.Add(m_StarClass);
            hierarchy.Add(caption);

            // Every position comes from contentRect, so any size change reruns Layout.
            RegisterCallback<GeometryChangedEvent>(_ =>
            {
                Layout();
            });
        }

        public GalaxySystem system { get { return m_System; } }

        public void SetData(GalaxySystem system, PlanetRef here, PlanetRef course)
        {
            // This is a reference comparison. Passing the same system object again, for example to
            // update only here or course, keeps the current selection. A different object clears
            // it further down.
            bool systemChanged = !ReferenceEquals(system, m_System);

            m_System = system;
            m_Here = here;
            m_Course = course;

            m_StarName.text = system != null ? system.Name : "";
            m_StarClass.text = system != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "Class {0} star", system.Star.Class) : "";

            int count = system != null ? system.Planets.Count : 0;

            // Builds cards only for the shortfall; the pool never shrinks.
            while (m_Cards.Count < count)
                m_Cards.Add(NewCard());

            for (int i = 0; i < m_Cards.Count; i++)
            {
                Card c = m_Cards[i];
                bool used = i < count;
                // Surplus cards are hidden rather than removed, so they can be reused when a
                // larger system arrives.
                c.Root.EnableInClassList("hv-motion-hidden", !used);

                if (!used)
                    continue;

                GalaxyPlanet p = system.Planets[i];
                PlanetMapData m = PlanetMapData.Of(p.Ref);

                c.Name.text = p.Name;
                c.Kind.text = StarMapText.ArchetypeName(p.Archetype);
                c.Zones.text = StarMapText.Count(m.LandingZones, "1 landing zone", "{0} landing zones");
                c.Settlements.text = StarMapText.Count(m.ScavCamps, "1 scav camp", "{0} scav camps");

                bool isHere = p.Ref == here;
                bool isCourse = p.Ref == course;
                // "You're here" wins when a planet is both here and course. The tag is hidden when
                // the planet is neither.
                c.Tag.text = isHere ? "You're here" : "Course";
                c.Tag.EnableInClassList("hv-motion-hidden", !isHere && !isCourse);
            }

            if (systemChanged)
                SetSelected(-1, false);

            // Layout is called directly because a data change need not change the geometry, so the
            // geometry callback may not fire.
            Layout();
        }

        /// <summary> The canvas index of the planet with this ref, or -1. (Index = the system's <c>Planets</c> order.)
        /// </summary>
        public int IndexOf(PlanetRef planet)
        {
            // Returns -1 at once for an invalid ref. Otherwise it scans in Planets order and the
            // first match wins.
            if (m_System == null || !planet.IsValid)
                return -1;

            for (int i = 0; i < m_System.Planets.Count; i++)
            {
                if (m_System.Planets[i].Ref == planet)
                    return i;
            }

            return -1;
        }

        /// <summary>The ref for the planet at a canvas index. (<see cref="PlanetRef.None"/> out of range.)</summary>
        public PlanetRef PlanetAt(int index)
        {
            if (m_System == null || index < 0 || index >= m_System.Planets.Count)
                return PlanetRef.None;

            return m_System.Planets[index].Ref;
        }

        private Card NewCard()
        {
            var c = new Card { Root = new VisualElement { pickingMode = PickingMode.Ignore } };
            c.Root.AddToClassList(cardUssClassName);

            c.Tag = new CapsLabel { pickingMode = PickingMode.Ignore };
            c.Tag.AddToClassList("hv-tag");
            c.Tag.AddToClassList("hv-map-card__tag");

            c.Name = new CapsLabel { pickingMode = PickingMode.Ignore };
            c.Name.AddToClassList("hv-map-card__name");

            c.Kind = new Label { pickingMode = PickingMode.Ignore };
            c.Kind.AddToClassList("hv-map-card__kind");

            c.Zones = new Label { pickingMode = PickingMode.Ignore };
            c.Zones.AddToClassList("hv-map-card__count");

            c.Settlements = new Label { pickingMode = PickingMode.Ignore };
            c.Settlements.AddToClassList("hv-map-card__count");

            // The order of these adds sets the card's reading order, from tag down to settlements.
            c.Root.Add(c.Tag);
            c.Root.Add(c.Name);
            c.Root.Add(c.Kind);
            c.Root.Add(c.Zones);
            c.Root.Add(c.Settlements);

            m_CardLayer.Add(c.Root);
            return c;
        }

        private void Layout()
        {
            Rect rect = contentRect;
            m_Positions.Clear();

            // Before the first real layout the width can be 1 or less. Positions stay empty, but
            // ViewChanged still runs so dependent state refreshes.
            if (rect.width <= 1f || m_System == null)
            {
                ViewChanged();
                return;
            }

            int count = m_System.Planets.Count;

            // The star radius is 24% of the height, clamped to 56–170. For example, a height of
            // 500 gives 120. The centre sits only 0.35 radii in from the left, so the disc's left
            // side runs past the panel edge.
            m_StarRadius = Mathf.Clamp(rect.height * 0.24f, 56f, 170f);
            m_StarCentre = new Vector2(rect.xMin + m_StarRadius * 0.35f, rect.center.y);

            // The planet field runs from 72 px right of the star's edge to 96 px short of the
            // right edge. For example, with x from 0 to 1200 and a height of 500, the star centre
            // is at 42, fieldLeft is 234 and fieldRight is 1104.
            float fieldLeft = m_StarCentre.x + m_StarRadius + 72f;
            float fieldRight = rect.xMax - 96f;
            float step = count > 1
                ? (fieldRight - fieldLeft) / (count - 1)
                : 0f;

            // Caps the spacing at 240 px so a few planets don't spread across the whole field.
            if (count > 1 && step > 240f)
                step = 240f;

            // Cards 176 px wide would collide at tighter spacing, so alternate cards go above. For
            // example, six planets across 870 px gives a step of 174, which is staggered.
            m_Staggered = count > 1 && step < 192f;

            Vector2 worldCentre = rect.center;

            for (int i = 0; i < count; i++)
            {
                float x = count == 1
                    ? (fieldLeft + fieldRight) * 0.5f
                    : fieldLeft + step * i;

                // When the step was capped, the leftover width is split to centre the row. For
                // example, four planets across 870 px leave 150, so the row shifts 75 and the
                // planets land at x = 309, 549, 789 and 1029. An uncapped step of exactly 240
                // leaves 0, so there is no shift.
                if (count > 1 && step >= 240f)
                    x += (fieldRight - fieldLeft - step * (count - 1)) * 0.5f;

                // Stored relative to the panel centre with y 0, so every planet sits level with
                // the star's centre line.
                m_Positions.Add(new Vector2(x - worldCentre.x, 0f));

                Card card = m_Cards[i];

                // Draw repeats this same odd-index test, so it must stay in step with it.
                bool above = m_Staggered && i % 2 == 1;
                card.Root.EnableInClassList(cardAboveUssClassName, above);

                // The card's y is 16 px beyond the planet's top or bottom edge. The above class is
                // set alongside it.
                float cardY = above
                    ? worldCentre.y - PlanetRadius(i) - 16f
                    : worldCentre.y + PlanetRadius(i) + 16f;

                // Centred on its planet, above or below it; whole pixels keep the lettering sharp.
                card.Root.style.translate = new Translate(Mathf.Round(x - CardWidth * 0.5f), Mathf.Round(cardY));
            }

            ViewChanged();
        }

        /// <summary>
        /// Falls back to 16 for an index outside the planet list and to 20 for any unlisted
        /// archetype.
        /// </summary>
        private float PlanetRadius(int index)
        {
            if (m_System == null || index < 0 || index >= m_System.Planets.Count)
                return 16f;

            switch (m_System.Planets[index].Archetype)
            {
                case "barren-moon":
                    return 13f;
                case "ice":
                    return 17f;
                case "desert":
                    return 18f;
                case "volcanic":
                    return 18f;
                default:
                    return 20f;
            }
        }

        /// <summary>The archetype's ink.</summary>
        private static MapInk InkOf(string archetype)
        {
            // Any archetype not listed here is drawn in the Temperate ink.
            switch (archetype)
            {
                case "volcanic":
                    return MapInk.Volcanic;
                case "ice":
                    return MapInk.Ice;
                case "desert":
                    return MapInk.Desert;
                case "barren-moon":
                    return MapInk.BarrenMoon;
                default:
                    return MapInk.Temperate;
            }
        }

        protected override int ItemCount { get { return m_Positions.Count; } }
        protected override Vector2 ItemWorld(int index) { return m_Positions[index]; }

        /// <summary>
        /// Ignores the rect: the target is always centre zero at scale 1.
        /// </summary>
        protected override void Fit(Rect rect)
        {
            m_TargetCenter = Vector2.zero;
            m_TargetScale = 1f;
        }

        protected override void Draw(MeshGenerationContext context, Painter2D p)
        {
            if (m_System == null)
                return;

            // Each planet's orbit: an arc about the star through the planet, kept clear of the planet on one side and of
            // its card on the other.
            for (int i = 0; i < m_Positions.Count; i++)
            {
                // This horizontal distance is the orbit radius. Because each planet is level with
                // the star, the arc passes through it.
                float gap = WorldToScreen(m_Positions[i]).x - m_StarCentre.x;

                // Skips any planet at or left of the star's centre, where no arc can pass through
                // it.
                if (gap <= 1f)
                    continue;

                Color stroke = i == selectedIndex ? Ink[4] : Ink[1];

                // Each value is the half-angle, seen from the star, of the clearance needed around
                // the planet. Clamp01 keeps Asin defined when the clearance exceeds the gap. For
                // example, with r = 20 and gap = 400, nearAngle is asin(28/400) ≈ 4.0° and
                // cardAngle is asin(152/400) ≈ 22.3°.
                float nearAngle = Mathf.Asin(Mathf.Clamp01((PlanetRadius(i) + 8f) / gap)) * Mathf.Rad2Deg;
                float cardAngle = Mathf.Asin(Mathf.Clamp01((PlanetRadius(i) + CardGap) / gap)) * Mathf.Rad2Deg;

                bool above = m_Staggered && i % 2 == 1;
                // Angle 0 points at the planet, and angles grow downward on screen. A card below
                // therefore gets the wide opening from 0° to cardAngle, while the narrow opening
                // sits above. In the example above, the arc runs from 22.3° round to about 356°.
                float startAngle = above ? nearAngle : cardAngle;
                float endAngle = 360f - (above ? cardAngle : nearAngle);

                p.strokeColor = stroke;
                p.lineWidth = 1f;

                p.BeginPath();
                p.Arc(m_StarCentre, gap, startAngle, endAngle, ArcDirection.Clockwise);
                p.Stroke();
            }

            // The star: a disc in its class colour with a faint ring of the same hue a few pixels out.
            Color sun = m_System.Star.Color;
            // The disc is drawn at 0.92 alpha and the ring 10 px out at 0.35, both in the star's
            // hue.
            MapCanvas.Circle(p, m_StarCentre, m_StarRadius, new Color(sun.r, sun.g, sun.b, 0.92f));
            MapCanvas.Ring(p, m_StarCentre, m_StarRadius + 10f, new Color(sun.r, sun.g, sun.b, 0.35f), 1f);

            // The planets: halo, disc, a shaded half, then the here / course / hover marks.
            for (int i = 0; i < m_Positions.Count; i++)
            {
                Vector2 t = WorldToScreen(m_Positions[i]);
                float r = PlanetRadius(i);

                GalaxyPlanet planet = m_System.Planets[i];
                Color ink = Ink[(int)InkOf(planet.Archetype)];

                // The halo is painted first, 3 px wider, so the disc sits inside a dark rim.
                MapCanvas.Circle(p, t, r + 3f, Ink[9]);
                MapCanvas.Circle(p, t, r, ink);

                // The shaded east half.
                p.fillColor = MapCanvas.Alpha(Ink[9], 0.45f);
                p.BeginPath();
                // The arc from -90° to 90° is the right half, the side facing away from the star.
                p.Arc(t, r, -90f, 90f);
                p.ClosePath();
                p.Fill();

                // The here mark takes priority, so a planet that is both here and course shows
                // only the heavier diamond.
                if (planet.Ref == m_Here)
                    MapCanvas.Diamond(p, t, r + 10f, default(Color), Ink[2], 2f);
                else if (planet.Ref == m_Course)
                    MapCanvas.Diamond(p, t, r + 10f, default(Color), Ink[4], 1.5f);

                // No hover ring is drawn on the selected planet, where the selection ring already
                // sits.
                if (i == hoveredIndex && i != selectedIndex)
                    MapCanvas.Ring(p, t, r + 6f, Ink[7], 1f);
            }

            // The selection ring, converging onto its planet — alpha and radius from the selection transition.
            if (selectedIndex >= 0 && selectedIndex < m_Positions.Count)
            {
                float a = SelectionT;
                Vector2 t = WorldToScreen(m_Positions[selectedIndex]);

                // As SelectionT goes from 0 to 1, the ring's radius closes from r+16 to r+7 while
                // it fades in. For example, at 0.5 it sits at r+11.5 with alpha 0.5.
                MapCanvas.Ring(p, t, PlanetRadius(selectedIndex) + Mathf.Lerp(16f, 7f, a), MapCanvas.Alpha(Ink[3], a), 1.5f);
            }
        }

        protected override void OnViewChanged()
        {
            // The selected planet's card is marked as selected.
            for (int i = 0; i < m_Cards.Count && i < m_Positions.Count; i++)
                m_Cards[i].Root.EnableInClassList(cardSelectedUssClassName, i == selectedIndex);
        }
    }
}
