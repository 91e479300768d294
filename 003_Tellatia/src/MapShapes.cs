/*
 * Draws the map's symbols with UI Toolkit's Painter2D, all as vector paths with no textures. Draw
 * picks a shape from the MapItemKind and builds it from three helpers: a filled disc, a stroked
 * ring and a regular polygon. Every radius is a fixed pixel value multiplied by size. Ink is the
 * symbol's main colour, and well is a backing colour that either fills the outline or sits as a
 * disc underneath. StarGlyph and MapGlyph are standalone elements that draw from
 * generateVisualContent: StarGlyph paints its own two discs, and MapGlyph passes its kind and two
 * style-resolved colours to Draw.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Serialization;

namespace Tellatia
{
    /// <summary>
    /// The mesh vocabulary of the maps, drawn with Painter2D. No art assets: a town is a dot in a ring, a scav camp a triangle, a derelict a hexagon, a crash site a cross, an outpost a square, a bounty a double diamond, the ship a chevron, anything else a diamond. Sizes are screen pixels, regardless of zoom.
    /// </summary>
    public static class MapShapes
    {
        public static void Draw(Painter2D p, MapItemKind kind, Vector2 c, Color ink, Color well, float size = 1.0f)
        {
            // Shared stroke width for the outlined symbols: town ring, scav camp, derelict and the
            // default diamond.
            float line = 1.5f;
            switch (kind)
            {
                case MapItemKind.Town:
                    // Town: a solid disc of radius 5×size inside a ring of radius 9×size, so at
                    // size 0.9 these are 4.5 and 8.1 pixels.
                    Fill(p, c, 5f * size, ink);
                    Stroke(p, c, 9f * size, ink, line);
                    break;

                case MapItemKind.ScavCamp:
                    // A start of -90° puts the first vertex at sin = -1, which is above the centre
                    // when screen y grows downward, so the triangle points up.
                    Polygon(p, c, 7f * size, 3, -90f, well, ink, line);
                    break;

                case MapItemKind.Derelict:
                    // A start of 0° puts a vertex on the right, so the hexagon has flat top and
                    // bottom edges.
                    Polygon(p, c, 6.5f * size, 6, 0f, well, ink, line);
                    break;

                case MapItemKind.CrashSite:
                    {
                        float h = 5f * size;
                        // A well-coloured disc 2 pixels wider than the cross's half-size sits
                        // behind the cross.
                        Fill(p, c, h + 2f, well);
                        p.strokeColor = ink;
                        p.lineWidth = 2f;
                        p.lineCap = LineCap.Round;
                        p.BeginPath();
                        // The two diagonals are separate subpaths in one path, so a single Stroke
                        // draws both.
                        p.MoveTo(c + new Vector2(-h, -h)); p.LineTo(c + new Vector2(h, h));
                        p.MoveTo(c + new Vector2(h, -h)); p.LineTo(c + new Vector2(-h, h));
                        p.Stroke();
                        break;
                    }

                case MapItemKind.Outpost:
                    {
                        float h = 5f * size;
                        // Outpost: a solid ink square 2h on a side, with no outline.
                        p.fillColor = ink;
                        p.BeginPath();
                        p.MoveTo(c + new Vector2(-h, -h));
                        p.LineTo(c + new Vector2(h, -h));
                        p.LineTo(c + new Vector2(h, h));
                        p.LineTo(c + new Vector2(-h, h));
                        p.ClosePath();
                        p.Fill();
                        break;
                    }

                case MapItemKind.Contract:
                    // Bounty: a ringed diamond with a solid one inside.
                    Polygon(p, c, 10f * size, 4, -90f, well, ink, 2.5f);
                    // A transparent stroke with width 0 makes Polygon skip the outline, so the
                    // inner diamond is fill only.
                    Polygon(p, c, 4f * size, 4, -90f, ink, new Color(0, 0, 0, 0), 0f);
                    break;

                case MapItemKind.You:
                    {
                        float h = 8f * size;
                        // Backing disc 3 pixels wider than the chevron's reach.
                        Fill(p, c, h + 3f, well);
                        p.fillColor = ink;
                        p.BeginPath();
                        // Chevron at size 1: the tip is 8 pixels up, the wings are 5.76 pixels to
                        // each side and 6 down, and a notch sits at 2.8 down between them.
                        p.MoveTo(c + new Vector2(0f, -h));
                        p.LineTo(c + new Vector2(h * 0.72f, h * 0.75f));
                        p.LineTo(c + new Vector2(0f, h * 0.35f));
                        p.LineTo(c + new Vector2(-h * 0.72f, h * 0.75f));
                        p.ClosePath();
                        p.Fill();
                        break;
                    }

                default:
                    // Any other kind, LandingZone among them, gets a radius 7 diamond.
                    Polygon(p, c, 7f * size, 4, -90f, well, ink, line);
                    break;
            }
        }

        /// <summary>
        /// Fills a full 0°–360° arc, which gives a solid disc of radius r.
        /// </summary>
        static void Fill(Painter2D p, Vector2 c, float r, Color col)
        {
            p.fillColor = col;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Same circle as Fill, but stroked with the given colour and width, which gives a ring.
        /// </summary>
        static void Stroke(Painter2D p, Vector2 c, float r, Color col, float width)
        {
            p.strokeColor = col;
            p.lineWidth = width;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Stroke();
        }

        /// <summary>
        /// Builds a regular polygon with evenly spaced vertices starting at startDegrees. It then
        /// fills it and/or strokes it; either step is skipped when its colour is effectively
        /// transparent.
        /// </summary>
        public static void Polygon(Painter2D p, Vector2 c, float r, int sides, float startDegrees, Color fill, Color stroke, float width)
        {
            p.BeginPath();
            for (int i = 0; i < sides; i++)
            {
                // For example, sides 4 and start -90 give vertices at -90°, 0°, 90° and 180°: a
                // diamond with a point at the top.
                float a = (startDegrees + 360f * i / sides) * Mathf.Deg2Rad;
                Vector2 v = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                if (i == 0) p.MoveTo(v); else p.LineTo(v);
            }
            p.ClosePath();
            // An alpha of 0.001 or less skips the fill, so callers can ask for an outline only.
            if (fill.a > 0.001f) { p.fillColor = fill; p.Fill(); }
            // Miter joins keep polygon corners sharp.
            if (stroke.a > 0.001f && width > 0f) { p.strokeColor = stroke; p.lineWidth = width; p.lineJoin = LineJoin.Miter; p.Stroke(); }
        }
    }

    /// <summary>
    /// A star, drawn as a small glowing disc in its own colour.
    /// </summary>
    public sealed class StarGlyph : VisualElement
    {
        /// <summary>
        /// Colour and size factor come from the last Set call; until then the star is a white disc
        /// at factor 1.
        /// </summary>
        Color m_Color = Color.white;
        float m_Size = 1f;

        public StarGlyph()
        {
            AddToClassList("hv-map-glyph");
            // The glyph takes no pointer events.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            Painter2D p = ctx.painter2D;
            Vector2 c = contentRect.center;
            // Core radius 3.5 pixels times the size factor; the halo drawn first is 2.4 times
            // that, in the star's colour at alpha 0.18.
            float r = 3.5f * m_Size;
            p.fillColor = new Color(m_Color.r, m_Color.g, m_Color.b, 0.18f);
            p.BeginPath();
            p.Arc(c, r * 2.4f, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Fill();
            p.fillColor = m_Color;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Fill();
        }

        public void Set(in StarInfo star)
        {
            m_Color = star.Color;
            // The size factor grows by 0.12 per step of the class value. Class 0 gives 0.8; class
            // 5 gives 1.4, which makes the core 4.9 pixels and the halo 11.76.
            m_Size = 0.8f + 0.12f * (int)star.Class;
            // Requests a new generateVisualContent pass so the new colour and size are drawn.
            MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// A location's glyph on its own, as a UXML element.
    /// </summary>
    [UxmlElement]
    public partial class MapGlyph : VisualElement
    {
        /// <summary>
        /// Hides the base VisualElement.ussClassName with this element's own class name.
        /// </summary>
        public new const string ussClassName = "hv-map-glyph";

        MapItemKind m_Kind;
        /// <summary>
        /// An invisible child that exists to be styled through hv-map-glyph__well. Its resolved
        /// colour is used as the symbol's well colour.
        /// </summary>
        readonly VisualElement m_Well;

        /// <summary>
        /// Exposes kind as a UXML attribute; each set repaints.
        /// </summary>
        [UxmlAttribute]
        public MapItemKind kind
        {
            get => m_Kind;
            set
            {
                m_Kind = value;
                MarkDirtyRepaint();
            }
        }

        public MapGlyph()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;
            m_Well = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Well.AddToClassList("hv-map-glyph__well");
            // Goes into the hierarchy directly rather than the content container.
            hierarchy.Add(m_Well);
            // The ink comes from this element's resolved text colour and the well from the
            // child's; the symbol is drawn at 0.9 size at the centre of the content rect.
            generateVisualContent += ctx => MapShapes.Draw(ctx.painter2D, m_Kind, contentRect.center, resolvedStyle.color, m_Well.resolvedStyle.color, 0.9f);
        }
    }
}
