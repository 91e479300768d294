using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    // A screen-space glass plane over the whole HUD. It carries no action and no input: the
    // glass and its scanlines ignore pointers, so nothing behind the HUD is blocked.
    //
    // The glass holds a shade, a warm and a cool fringe and a sheen, all styled by USS. The
    // scanlines are drawn as a mesh, each stroke fading toward the plane's edges, and the
    // whole set drifts down one device pixel per scan step, wrapping every pitch rows.
    //
    // off (or reduced motion, or a hidden visor) holds it still: no drift and no flicker.
    // Timing and strength come from the theme's custom properties: the scan steps every
    // --hv-dur-visor-scan over a --hv-visor-scan-pitch row pattern, and the flicker dims the
    // glass's opacity over a sum of two sines with period --hv-dur-visor-flicker, scaled by
    // --hv-visor-flicker and rounded to 1/200. Neither rebuilds the scanline mesh.
    [UxmlElement]
    public partial class VisorFringe : VisualElement
    {
        public const string ussClassName = "hv-visor";
        public const string glassUssClassName = ussClassName + "__glass";
        public const string shadeUssClassName = ussClassName + "__shade";
        public const string fringeUssClassName = ussClassName + "__fringe";
        public const string warmUssClassName = fringeUssClassName + "--warm";
        public const string coolUssClassName = fringeUssClassName + "--cool";
        public const string sheenUssClassName = ussClassName + "__sheen";
        public const string linesUssClassName = ussClassName + "__lines";
        public const string offUssClassName = ussClassName + "--off";

        // Tokens the visor reads, resolved at runtime.
        const string TokenBand = "--hv-visor-band";
        const string TokenPitch = "--hv-visor-scan-pitch";
        const string TokenScan = "--hv-dur-visor-scan";
        const string TokenFlicker = "--hv-visor-flicker";
        const string TokenFlickerPeriod = "--hv-dur-visor-flicker";

        // Columns along each row: fine enough that the fade along a row reads as a gradient,
        // cheap enough to regenerate whenever the geometry or the tokens change.
        const int Segments = 32;

        readonly VisualElement m_Glass;
        readonly VisualElement m_Lines;
        IVisualElementScheduledItem m_Tick;
        float m_Band;
        float m_Pitch;
        float m_ScanStep;
        float m_Flicker;
        float m_FlickerPeriod;
        /// <summary>
        /// The -1 sentinels can never equal a computed value, so the first tick always writes
        /// translate and opacity.
        /// </summary>
        int m_Drift = -1;
        float m_Opacity = -1f;

        public VisorFringe()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;

            m_Glass = Part(glassUssClassName);
            // The opacity flicker restyles this every few frames.
            m_Glass.usageHints = UsageHints.DynamicColor;
            hierarchy.Add(m_Glass);
            m_Glass.Add(Part(shadeUssClassName));
            var warm = Part(fringeUssClassName);
            warm.AddToClassList(warmUssClassName);
            m_Glass.Add(warm);
            var cool = Part(fringeUssClassName);
            cool.AddToClassList(coolUssClassName);
            m_Glass.Add(cool);
            m_Glass.Add(Part(sheenUssClassName));

            m_Lines = Part(linesUssClassName);
            // Translated on every scan step.
            m_Lines.usageHints = UsageHints.DynamicTransform;
            m_Lines.generateVisualContent += DrawLines;
            m_Glass.Add(m_Lines);

            RegisterCallback<AttachToPanelEvent>(_ => Start());
            RegisterCallback<DetachFromPanelEvent>(_ => Stop());
            RegisterCallback<CustomStyleResolvedEvent>(_ => ReadTokens());
            // The mesh depends on the lines' size, so it is rebuilt on every layout change.
            m_Lines.RegisterCallback<GeometryChangedEvent>(_ => m_Lines.MarkDirtyRepaint());
        }

        // Holds the visor still: no scan drift and no flicker.
        public bool off
        {
            get => ClassListContains(offUssClassName);
            set => EnableInClassList(offUssClassName, value);
        }

        void ReadTokens()
        {
            // Zero, negative or unresolved tokens fall back to defaults. The flicker strength has
            // no fallback and clamps to 0..1, so a missing token means no flicker.
            m_Band = Positive(MotionTokens.Number(this, TokenBand), 280f);
            // Pitch is a whole number of device pixels, at least 2, so each 1-pixel row leaves a
            // gap and the modulo drift wraps on a row boundary.
            m_Pitch = Mathf.Max(2f, Mathf.Round(Positive(MotionTokens.Number(this, TokenPitch), 3f)));
            m_ScanStep = Positive(MotionTokens.Seconds(this, TokenScan), 0.4f);
            m_Flicker = Mathf.Clamp01(MotionTokens.Number(this, TokenFlicker));
            m_FlickerPeriod = Positive(MotionTokens.Seconds(this, TokenFlickerPeriod), 7f);
            // The band changes the mesh, so the lines are redrawn. The pitch change only takes
            // effect through this redraw.
            m_Lines.MarkDirtyRepaint();
        }

        static float Positive(float value, float fallback) => value > 0f ? value : fallback;

        void Start()
        {
            ReadTokens();
            // Pauses any earlier schedule so a re-attach never leaves two ticks running.
            m_Tick?.Pause();
            // An interval of 0 runs the tick on every scheduler update.
            m_Tick = schedule.Execute(Tick).Every(0L);
        }

        void Stop()
        {
            m_Tick?.Pause();
            m_Tick = null;
        }

        // Once a frame while attached: the drift moves only when its step changes, the
        // flicker restyles only when its rounded value does.
        void Tick()
        {
            // Held still when off, under reduced motion, or when hidden.
            var static_ = off || UIMotion.IsReduced(this) || resolvedStyle.display == DisplayStyle.None;
            var time = Time.realtimeSinceStartupAsDouble;

            // Drift counts whole scan steps since startup and wraps every pitch rows. With step
            // 0.4 s and pitch 3, at 10 s it is 25 % 3 = 1. Holding still pins it to 0, so the
            // lines snap back to rest.
            var drift = static_ ? 0 : (int)(time / m_ScanStep % m_Pitch);
            if (drift != m_Drift)
            {
                m_Drift = drift;
                // Drift is in device pixels, so it is divided by the device-pixel-per-point scale
                // to get points. The 0.01 floor keeps a zero scale from dividing by zero.
                var pixels = Mathf.Max(0.01f, scaledPixelsPerPoint);
                m_Lines.style.translate = new Translate(0f, drift / pixels);
            }

            var opacity = 1f;
            if (!static_ && m_Flicker > 0f)
            {
                var phase = time / m_FlickerPeriod * 2.0 * Mathf.PI;
                // Two sines at unrelated rates keep the dimming from repeating visibly. The shape
                // runs roughly 0 to 1 around a 0.5 midpoint, and the clamp bounds it.
                var shape = 0.5f + 0.35f * Mathf.Sin((float)phase) + 0.15f * Mathf.Sin((float)(phase * 2.71 + 1.3));
                // At full strength 1 the glass dims down to opacity 0. At 0.2 it never drops below
                // 0.8.
                opacity = 1f - m_Flicker * Mathf.Clamp01(shape);
            }
            // Rounding to 1/200 lets small changes share a value, so the style is only written
            // when the visible step changes. Holding still settles on exactly 1.
            opacity = Mathf.Round(opacity * 200f) / 200f;
            if (!Mathf.Approximately(opacity, m_Opacity))
            {
                m_Opacity = opacity;
                m_Glass.style.opacity = opacity;
            }
        }

        // Edge fade at a point: how far inside the band it lies from the nearest vertical and
        // horizontal edge, combined radially and smoothstepped. 1 at the edges, 0 inside.
        public static float Mask(float x, float y, float width, float height, float band)
        {
            // The name "off" here is local and shadows the property. It holds the horizontal edge
            // proximity, 0 beyond band and 1 at the edge.
            var off = 1f - Mathf.Clamp01(Mathf.Min(x, width - x) / band);
            var fromEdge = 1f - Mathf.Clamp01(Mathf.Min(y, height - y) / band);
            // Combining radially rounds the corners. The clamp keeps a corner from exceeding 1
            // before the smoothstep.
            var c = Mathf.Clamp01(Mathf.Sqrt(off * off + fromEdge * fromEdge));
            return c * c * (3f - 2f * c);
        }

        // One row every pitch device pixels, one device pixel tall, starting one pitch above
        // the top so the drift leaves no gap. Each row is split into columns and one quad is
        // drawn per column with any fade, its colour's alpha scaled by the edge mask.
        void DrawLines(MeshGenerationContext context)
        {
            var area = m_Lines.contentRect;
            var width = area.width;
            var height = area.height;
            // No mesh is drawn for an empty area or a transparent colour.
            if (width < 1f || height < 1f || m_Band <= 0f) return;
            var color = m_Lines.resolvedStyle.color;
            if (color.a <= 0f) return;

            var pixels = Mathf.Max(0.01f, scaledPixelsPerPoint);
            var pitch = m_Pitch / pixels;
            var thick = 1f / pixels;

            var xs = new float[Segments + 1];
            var fade = new float[Segments + 1];
            for (var column = 0; column <= Segments; column++) xs[column] = width * column / Segments;

            // Starts one pitch above the top, so after a downward drift of up to pitch-1 pixels
            // the top is still covered.
            for (var row = -pitch; row < height; row += pitch)
            {
                var drawn = 0;
                // Fade is sampled at the row's centre, clamped into the area for the row drawn
                // above the top.
                var mid = Mathf.Clamp(row + thick * 0.5f, 0f, height);
                for (var column = 0; column <= Segments; column++)
                    fade[column] = Mask(xs[column], mid, width, height, m_Band);
                // Quads that are fully faded at both ends are skipped. The first pass counts the
                // rest so Allocate gets the exact size.
                for (var segment = 0; segment < Segments; segment++)
                    if (fade[segment] > 0f || fade[segment + 1] > 0f) drawn++;
                if (drawn == 0) continue;

                // Each quad has 4 vertices and two triangles, which is 6 indices.
                var data = context.Allocate(drawn * 4, drawn * 6);
                // Indices are relative to this row's allocation, so they restart at 0 per row and
                // stay well under the ushort range: at most 32 quads × 4 vertices.
                ushort vertex = 0;
                for (var segment = 0; segment < Segments; segment++)
                {
                    if (fade[segment] <= 0f && fade[segment + 1] <= 0f) continue;
                    var a = Tint(color, fade[segment]);
                    var b = Tint(color, fade[segment + 1]);
                    data.SetNextVertex(new Vertex { position = new Vector3(xs[segment], row, Vertex.nearZ), tint = a });
                    data.SetNextVertex(new Vertex { position = new Vector3(xs[segment + 1], row, Vertex.nearZ), tint = b });
                    data.SetNextVertex(new Vertex { position = new Vector3(xs[segment + 1], row + thick, Vertex.nearZ), tint = b });
                    data.SetNextVertex(new Vertex { position = new Vector3(xs[segment], row + thick, Vertex.nearZ), tint = a });
                    data.SetNextIndex(vertex);
                    data.SetNextIndex((ushort)(vertex + 1));
                    data.SetNextIndex((ushort)(vertex + 2));
                    data.SetNextIndex(vertex);
                    data.SetNextIndex((ushort)(vertex + 2));
                    data.SetNextIndex((ushort)(vertex + 3));
                    vertex += 4;
                }
            }
        }

        static Color32 Tint(Color colour, float strength)
        {
            var c = colour;
            c.a *= strength;
            return c;
        }

        static VisualElement Part(string className)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList(className);
            return e;
        }
    }
}
