// Stand-in for UI Toolkit's custom drawing (MeshGenerationContext, Painter2D): paths and meshes are built and kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        internal readonly Vertex[] vertices;
        internal readonly ushort[] indices;
        int m_V, m_I;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            vertices = new Vertex[vertexCount];
            indices = new ushort[indexCount];
        }

        public int vertexCount => vertices.Length;
        public int indexCount => indices.Length;
        public void SetNextVertex(Vertex vertex) => vertices[m_V++] = vertex;
        public void SetNextIndex(ushort index) => indices[m_I++] = index;
        public void SetAllVertices(Vertex[] all) => Array.Copy(all, vertices, vertices.Length);
        public void SetAllIndices(ushort[] all) => Array.Copy(all, indices, indices.Length);
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }

    /// <summary>Vector drawing: keeps the current path's points; Stroke and Fill count what would be drawn.</summary>
    public class Painter2D
    {
        readonly List<Vector2> m_Path = new List<Vector2>();

        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public float miterLimit { get; set; } = 10f;
        public int strokes { get; private set; }
        public int fills { get; private set; }

        public void BeginPath() => m_Path.Clear();
        public void MoveTo(Vector2 pos) => m_Path.Add(pos);
        public void LineTo(Vector2 pos) => m_Path.Add(pos);
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { m_Path.Add(p1); m_Path.Add(p2); }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => m_Path.Add(p3);
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) => m_Path.Add(p2);

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            // Only the end point is added, and the start angle and direction are ignored. ArcTo
            // and the curve methods likewise add only control or end points, while Unity
            // tessellates arcs and curves into many points.
            var a = endAngle.ToRadians();
            m_Path.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
        }

        public void ClosePath()
        {
            // The whole path's first point is appended, so after several MoveTo calls it closes to
            // the first one, whereas Unity's ClosePath closes the current subpath.
            if (m_Path.Count > 0) m_Path.Add(m_Path[0]);
        }

        public void Stroke() => strokes++;
        public void Fill(FillRule fillRule = FillRule.NonZero) => fills++;
    }
}
