using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// A heading strip that scrolls under a fixed caret.
    ///
    /// The strip holds a mark at every 15° around the circle. Setting <see cref="heading"/>
    /// translates each mark relative to the caret, hides marks outside the visible span
    /// and fades those near its ends.
    ///
    /// Markers are keyed by id and carry their own world bearing. A marker beyond the
    /// visible span is clamped onto the strip's edge and gets
    /// <c>hv-compass__marker--edge</c>. The shown, labelled marker nearest the heading
    /// within the focus window gets <c>hv-compass__marker--focus</c>, and its label is
    /// shown in the focus lozenge.
    /// </summary>
    [UxmlElement]
    public partial class Compass : VisualElement
    {
        public const string ussClassName = "hv-compass";
        public const string ruleUssClassName = "hv-compass__rule";
        public const string caretUssClassName = "hv-compass__caret";
        public const string markUssClassName = "hv-compass__mark";
        public const string tickUssClassName = "hv-compass__tick";
        public const string tickMajorUssClassName = "hv-compass__tick--major";
        public const string pointUssClassName = "hv-compass__point";
        public const string pointNorthUssClassName = "hv-compass__point--north";
        public const string markerUssClassName = "hv-compass__marker";
        public const string markerIconUssClassName = "hv-compass__marker-icon";
        public const string markerCaptionUssClassName = "hv-compass__marker-caption";
        public const string markerEdgeUssClassName = "hv-compass__marker--edge";
        public const string markerFocusUssClassName = "hv-compass__marker--focus";
        public const string windowUssClassName = "hv-compass__window";
        public const string focusUssClassName = "hv-compass__focus";
        public const string focusOnUssClassName = "hv-compass__focus--on";

        /// <summary>The style token giving the strip's visible span, in degrees.</summary>
        public const string SpanToken = "--hv-compass-span";

        /// <summary>The style token giving the focus half-window, in degrees either side
        /// of the heading.</summary>
        public const string FocusSpanToken = "--hv-compass-focus-span";

        const float TickStep = 15f;
        static readonly string[] s_Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        const float FallbackSpan = 150f;
        const float FallbackFocusSpan = 10f;
        const float FadeStart = 0.6f;

        readonly VisualElement m_Strip;
        readonly VisualElement m_MarkerLayer;
        readonly Label m_Focus;
        string m_FocusId;

        float m_Heading;
        readonly List<Mark> m_Marks = new();
        readonly Dictionary<string, Marker> m_Markers = new();

        public Compass()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;

            var window = Part(windowUssClassName);
            hierarchy.Add(window);
            window.Add(Part(ruleUssClassName));

            m_Strip = Part("hv-compass__strip");
            window.Add(m_Strip);

            for (var bearing = 0f; bearing < 360f; bearing += TickStep)
            {
                // Marks fall on multiples of 15°, so every third one (0, 45, 90, …) is major and
                // carries a compass point.
                var major = Mathf.Approximately(Mathf.Repeat(bearing, 45f), 0f);

                var mark = Part(markUssClassName);
                // Translated on every heading change.
                mark.usageHints = UsageHints.DynamicTransform;

                var tick = Part(tickUssClassName);
                tick.EnableInClassList(tickMajorUssClassName, major);
                mark.Add(tick);

                if (major)
                {
                    // Bearing 135 gives 135 / 45 = 3, which is "SE"; the modulo keeps the index
                    // inside the eight points.
                    var point = s_Points[Mathf.RoundToInt(bearing / 45f) % s_Points.Length];
                    var north = bearing == 0f;
                    var label = new CapsLabel(point) { pickingMode = PickingMode.Ignore };
                    label.AddToClassList(pointUssClassName);
                    label.EnableInClassList(pointNorthUssClassName, north);
                    mark.Add(label);
                }

                m_Strip.Add(mark);
                m_Marks.Add(new Mark { element = mark, bearing = bearing });
            }

            m_MarkerLayer = Part("hv-compass__markers");
            window.Add(m_MarkerLayer);
            // The caret is added after the marker layer so it draws on top of both the strip and
            // the markers.
            window.Add(Part(caretUssClassName));

            m_Focus = new Label { pickingMode = PickingMode.Ignore, enableRichText = false };
            m_Focus.AddToClassList(focusUssClassName);
            hierarchy.Add(m_Focus);

            // Lay out as soon as resolvedStyle.width exists; Place() sees it as 0 until then.
            RegisterCallback<GeometryChangedEvent>(_ => Place());
        }

        /// <summary>Heading in degrees, <c>[0, 360)</c>. Setting it re-places the strip
        /// at once rather than waiting for a geometry pass.</summary>
        [UxmlAttribute]
        public float heading
        {
            get => m_Heading;
            set
            {
                // Normalises first so that 360 and 0, or -90 and 270, compare equal and skip a
                // redundant re-place.
                value = Mathf.Repeat(value, 360f);
                if (Mathf.Approximately(value, m_Heading)) return;
                m_Heading = value;
                Place();
            }
        }

        /// <summary>Places or updates a strip marker, keyed by id; calling again with the
        /// same id updates that marker in place. Pass <paramref name="bearing"/> the absolute
        /// world heading, in degrees, that the marker points to.</summary>
        public void SetMarker(string id, float bearing, string caption = "",
                              string modifier = null, string label = null)
        {
            if (!m_Markers.TryGetValue(id, out var marker))
            {
                marker = new Marker { element = Part(markerUssClassName) };
                // Re-translated whenever the heading changes.
                marker.element.usageHints = UsageHints.DynamicTransform;
                marker.element.Add(Part(markerIconUssClassName));

                marker.caption = new Label { pickingMode = PickingMode.Ignore };
                marker.caption.AddToClassList(markerCaptionUssClassName);
                marker.element.Add(marker.caption);

                m_MarkerLayer.Add(marker.element);
                m_Markers[id] = marker;
            }

            // An empty modifier is treated as no modifier, so "" never produces a bare
            // "hv-compass__marker--" class.
            modifier = string.IsNullOrEmpty(modifier) ? null : modifier;
            if (marker.modifier != modifier)
            {
                // Only one modifier class is held at a time; the old one is removed before the new
                // one is added.
                if (marker.modifier != null)
                    marker.element.RemoveFromClassList(markerUssClassName + "--" + marker.modifier);
                if (modifier != null)
                    marker.element.AddToClassList(markerUssClassName + "--" + modifier);
                marker.modifier = modifier;
            }

            marker.label = label ?? "";
            // The stored bearing is kept in [0, 360), so bearings such as 370 and 10 place the
            // marker identically.
            marker.bearing = Mathf.Repeat(bearing, 360f);

            if (marker.caption.text != (caption ?? "")) marker.caption.text = caption ?? "";

            // Hides an empty caption but keeps its element, so giving a caption later needs no new
            // child.
            marker.caption.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(caption));

            if (!marker.shown)
            {
                marker.shown = true;
                marker.element.RemoveFromClassList("hv-motion-hidden");
            }

            // Placing happens here as well as in Place(), so a new or moved marker updates without
            // waiting for a heading change.
            PlaceMarker(marker, Metrics());
            UpdateFocus();
        }

        /// <summary>Stops drawing marker <paramref name="id"/> without destroying it, so it
        /// comes back identical on the next <see cref="SetMarker"/>.</summary>
        public void ClearMarker(string id)
        {
            // Hiding only flips a flag and a class, so the element, its modifier and caption
            // survive until SetMarker shows it again.
            if (m_Markers.TryGetValue(id, out var marker) && marker.shown)
            {
                marker.shown = false;
                marker.element.AddToClassList("hv-motion-hidden");
                UpdateFocus();
            }
        }

        /// <summary>The marker id whose lozenge is live, or <c>null</c>.</summary>
        public string focusedMarker => m_FocusId;

        /// <summary>The focused marker's label, or <c>""</c> while none is live.</summary>
        public string focusText => m_FocusId == null ? "" : m_Focus.text;

        /// <summary>Whether marker <paramref name="id"/> is drawn; <paramref name="pinned"/>
        /// tells whether it is clamped to the strip's edge.</summary>
        public bool TryGetMarker(string id, out bool pinned)
        {
            pinned = false;
            if (!m_Markers.TryGetValue(id, out var marker) || !marker.shown) return false;
            pinned = marker.element.ClassListContains(markerEdgeUssClassName);
            return true;
        }

        (float center, float pxPerDeg, float span) Metrics()
        {
            // Before the first layout pass this width is NaN or 0, which makes pxPerDeg 0 and
            // tells callers to skip placement.
            var strip = resolvedStyle.width;
            var span = MotionTokens.Number(this, SpanToken);
            if (span <= 0f) span = FallbackSpan;

            // With a 300 px strip and a 150° span, the centre is 150 px and the scale is 2 px per
            // degree.
            return float.IsNaN(strip) || strip <= 0f
                ? (0f, 0f, span)
                : (strip * 0.5f, strip / span, span);
        }

        void Place()
        {
            var metrics = Metrics();
            // With no width yet there is nothing to place, but the focus lozenge can still be
            // resolved from the bearings alone.
            if (metrics.pxPerDeg <= 0f)
            {
                UpdateFocus();
                return;
            }

            var half = metrics.span * 0.5f;
            foreach (var mark in m_Marks)
            {
                // DeltaAngle gives the signed shortest turn in [-180, 180]; heading 350 to a mark
                // at 10 is +20, not -340.
                var delta = Mathf.DeltaAngle(m_Heading, mark.bearing);
                var visible = Mathf.Abs(delta) <= half;
                mark.element.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
                if (visible)
                {
                    mark.element.style.translate = new Translate(metrics.center + delta * metrics.pxPerDeg, 0f);
                    // The distance from the caret is normalised to 0..1 across the half-span; Fade
                    // keeps full opacity up to 0.6.
                    mark.element.style.opacity = Fade(Mathf.Abs(delta) / half);
                }
            }

            foreach (var marker in m_Markers.Values)
                PlaceMarker(marker, metrics);

            UpdateFocus();
        }

        void UpdateFocus()
        {
            var window = MotionTokens.Number(this, FocusSpanToken);
            if (window <= 0f) window = FallbackFocusSpan;

            string focusId = null;
            Marker focused = null;
            // Starting best at the window rejects anything outside it; equal distances leave the
            // earlier marker focused, so ties do not flip.
            var best = window;
            foreach (var pair in m_Markers)
            {
                var marker = pair.Value;
                // Hidden or unlabelled markers can never take focus.
                if (!marker.shown || marker.label.Length == 0) continue;

                var delta = Mathf.Abs(Mathf.DeltaAngle(m_Heading, marker.bearing));
                if (delta > best) continue;

                best = delta;
                focusId = pair.Key;
                focused = marker;
            }

            // Only the previous holder loses the class; a marker that stays focused keeps it
            // without being toggled.
            if (m_FocusId != null && m_FocusId != focusId && m_Markers.TryGetValue(m_FocusId, out var previous))
                previous.element.RemoveFromClassList(markerFocusUssClassName);

            m_FocusId = focusId;
            if (focused != null)
            {
                focused.element.AddToClassList(markerFocusUssClassName);
                if (m_Focus.text != focused.label) m_Focus.text = focused.label;
            }

            // The lozenge keeps its last text while off; focusText reports "" in that state
            // instead.
            m_Focus.EnableInClassList(focusOnUssClassName, focused != null);
        }

        void PlaceMarker(Marker marker, (float center, float pxPerDeg, float span) metrics)
        {
            if (!marker.shown || metrics.pxPerDeg <= 0f) return;

            var half = metrics.span * 0.5f;
            var delta = Mathf.DeltaAngle(m_Heading, marker.bearing);
            // Beyond the half-span the marker is pinned: with a 75° half-span, a delta of 120 is
            // clamped to 75, the right edge.
            var edge = Mathf.Abs(delta) > half;
            var x = metrics.center + Mathf.Clamp(delta, -half, half) * metrics.pxPerDeg;

            if (edge)
            {
                // Keep the whole glyph inside the strip.
                var halfWidth = marker.element.resolvedStyle.width * 0.5f;
                // The marker's width is NaN before its own layout, so the extra inset is skipped
                // until it is measured.
                if (!float.IsNaN(halfWidth))
                    x = Mathf.Clamp(x, halfWidth, metrics.center * 2f - halfWidth);
            }

            marker.element.style.translate = new Translate(x, 0f);
            marker.element.EnableInClassList(markerEdgeUssClassName, edge);
        }

        /// <summary>
        /// Quadratic ease-out past FadeStart; t = 0.8 gives 1 − 0.5² = 0.75 opacity, and t = 1
        /// gives 0.
        /// </summary>
        static float Fade(float t) => t <= FadeStart ? 1f
            : 1f - Mathf.Clamp01((t - FadeStart) / (1f - FadeStart)) * Mathf.Clamp01((t - FadeStart) / (1f - FadeStart));

        static VisualElement Part(string className)
        {
            var ve = new VisualElement { pickingMode = PickingMode.Ignore };
            ve.AddToClassList(className);
            return ve;
        }

        sealed class Marker
        {
            public VisualElement element;
            public Label caption;
            public float bearing;
            public bool shown;
            public string modifier;
            public string label = "";
        }

        struct Mark { public VisualElement element; public float bearing; }
    }
}
