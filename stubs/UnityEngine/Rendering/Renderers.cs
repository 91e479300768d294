// Stand-in for Unity's Renderer, MeshRenderer, MeshFilter, LineRenderer and MaterialPropertyBlock: they hold their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        /// <summary>
        /// Only the first probe is kept, under key -1, and the rest of the array is ignored; Unity
        /// copies the coefficients of every probe in the array.
        /// </summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes) { if (lightProbes.Length > 0) m_Values[-1] = lightProbes[0]; }
        internal void CopyFrom(MaterialPropertyBlock other) { m_Values.Clear(); foreach (var p in other.m_Values) m_Values[p.Key] = p.Value; }
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] m_Materials = Array.Empty<Material>();
        [SerializeField] bool m_Enabled = true;
        bool m_Instanced;
        MaterialPropertyBlock m_Block;

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        // The first read gives this renderer its own copies of its materials, as Unity does.
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_Blocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) { m_Blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[materialIndex] = copy;
        }
        Dictionary<int, MaterialPropertyBlock> m_Blocks;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_Block != null) dest.CopyFrom(m_Block); }

        public virtual Bounds localBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                return Geometry.BoundsOf(Geometry.BoxCorners(transform.localToWorldMatrix, local.center, local.extents));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.localBounds;
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        bool m_Instanced;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Mesh mesh
        {
            get
            {
                if (!m_Instanced && m_Mesh != null) { m_Instanced = true; m_Mesh = Instantiate(m_Mesh); }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    /// <summary>
    /// This stub keeps the base class's empty localBounds, so a line's bounds come from an empty
    /// box at its local origin, while Unity's LineRenderer bounds enclose the line's positions.
    /// </summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new List<Vector3>();

        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor = Color.white, endColor = Color.white;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int numCapVertices, numCornerVertices;

        public int positionCount
        {
            get => m_Positions.Count;
            set { while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value); }
        }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_Positions.Count; i++) m_Positions[i] = positions[i]; }
    }
}
