/*
 * Stores a progress value clamped to 0–1 and a round flag. Changing either marks the element for
 * repaint. The draw callback then uses Painter2D to stroke either a circular arc or part of a
 * rectangle outline. The stroke uses the resolved text color and a width read from a style token,
 * with a minimum of 1.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Hold progress: a stroke traced from 12 o'clock in the element's color,
    /// filling clockwise as <see cref="progress"/> goes 0 → 1. The host
    /// drives it; the element paints nothing while empty.
    /// </summary>
    public class HoldRing : VisualElement
    {
        public const string ussClassName = "hv-hint__ring";
        public float progress
        {
            get => m_Progress;
            set
            {
                // Out-of-range input is clamped: setting 1.5 stores 1, and setting -0.2 stores 0.
                value = Mathf.Clamp01(value);
                // A value that is about the same as the stored one returns early and causes no
                // repaint.
                if (Mathf.Approximately(value, m_Progress))
                {
                    return;
                }
                m_Progress = value;
                MarkDirtyRepaint();
            }
        }

        public bool round
        {
            get => m_Round;
            set
            {
                // Setting this always repaints, even when the value has not changed.
                m_Round = value;
                MarkDirtyRepaint();
            }
        }

        float m_Progress;
        bool m_Round;

        public HoldRing()
        {
            AddToClassList(ussClassName);
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            // Draw runs whenever the element's visual content is regenerated, for example after
            // MarkDirtyRepaint.
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            // Progress of 0.001 or less counts as empty and draws nothing.
            if (m_Progress <= 0.001f)
            {
                return;
            }

            var r = contentRect;
            // Before layout gives a size, the content rect can be zero, and nothing is drawn.
            if (r.width <= 0f || r.height <= 0f)
            {
                return;
            }

            // Whatever the token yields, the stroke is at least 1 pixel wide.
            var border = Mathf.Max(
                1f, MotionTokens.Number(this, "--hv-size-rule-strong"));
            var painter = context.painter2D;
            painter.strokeColor = resolvedStyle.color;
            painter.lineWidth = border;
            painter.lineCap = LineCap.Butt;

            // Stroke centered on the border edge.
            var inset = border * 0.5f;
            // Example: with a border of 2, the inset is 1. The path then runs 1 pixel inside each
            // edge, so the 2-pixel stroke stays within the content rect.
            painter.BeginPath();
            if (m_Round)
            {
                var center = r.center;
                // Uses the shorter side. For a 40 by 30 rect with border 2, the radius is 15 - 1 =
                // 14.
                var radius = Mathf.Min(r.width, r.height) * 0.5f - inset;
                // With y pointing down, -90° is the top. Progress 0.25 sweeps to 0°, the right
                // side, and progress 1 makes a full circle.
                painter.Arc(center, radius, Angle.Degrees(-90f),
                    Angle.Degrees(-90f + 360f * m_Progress));
            }
            else
            {
                TraceRect(painter,
                    new Rect(r.x + inset, r.y + inset, r.width - border, r.height - border),
                    m_Progress);
            }
            painter.Stroke();
        }

        // 12 → clockwise: top edge to the top-right corner, right edge down,
        // bottom edge left to the bottom-left corner, left edge up.
        static void TraceRect(Painter2D painter, Rect r, float progress)
        {
            var corners = new[]
            {
                new Vector2(r.center.x, r.yMin),
                new Vector2(r.xMax, r.yMin),
                new Vector2(r.xMax, r.yMax),
                new Vector2(r.xMin, r.yMax),
                new Vector2(r.xMin, r.yMin),
                new Vector2(r.center.x, r.yMin)
            };
            // The length to draw is the perimeter times progress. For a 20 by 10 rect at 0.5, the
            // perimeter is 60 and the length is 30. That covers 10 to the top-right corner and 10
            // down the right edge, then stops halfway along the bottom edge.
            var remaining = 2f * (r.width + r.height) * progress;
            painter.MoveTo(corners[0]);
            // Stops once the length is used up. The first and last points are both the top center,
            // which closes the loop at progress 1.
            for (var i = 1; i < corners.Length && remaining > 0f; i++)
            {
                var from = corners[i - 1];
                var to = corners[i];
                var length = Vector2.Distance(from, to);
                if (remaining >= length)
                {
                    painter.LineTo(to);
                    remaining -= length;
                }
                else
                {
                    // A partial segment ends at the matching fraction of the edge. With 10 left on
                    // a 20-long edge, it ends at its midpoint.
                    painter.LineTo(Vector2.Lerp(from, to, remaining / length));
                    remaining = 0f;
                }
            }
        }
    }
}
