// Stand-in for Unity's Shader and Material: shaders are names; materials hold their properties and keywords, drawing nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        internal Shader() { }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        // Every shader name is known to the stand-in: it draws nothing, so any shader will do.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out Shader s) || s == null) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
    }

    public class Material : Object
    {
        Dictionary<int, object> m_Props = new Dictionary<int, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_MainTex = Shader.PropertyToID("_MainTex");

        internal Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        /// <summary>
        /// Unity's HasProperty and HasColor ask whether the material's shader declares the
        /// property. Here they only find properties already set on this material, so a fresh
        /// material reports none, and a property set with SetFloat is not a colour.
        /// </summary>
        public bool HasProperty(int nameID) => m_Props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => m_Props.TryGetValue(nameID, out object v) && v is Color;
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => m_Props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(int nameID, Vector4 value) => m_Props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Props.TryGetValue(nameID, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Props = new Dictionary<int, object>(mat.m_Props);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            renderQueue = mat.renderQueue;
            enableInstancing = mat.enableInstancing;
        }

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.m_Props = new Dictionary<int, object>(m_Props);
            copy.m_Keywords = new HashSet<string>(m_Keywords);
            return copy;
        }
    }
}
