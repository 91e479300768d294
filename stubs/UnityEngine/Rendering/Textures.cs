// Stand-in for Unity's Texture, Texture2D, RenderTexture, Sprite and Font: image/font assets that hold their sizes and pixels, drawing nothing.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;

        internal Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// In this stub mipChain and linear are ignored, and no mip levels or colour-space setting
        /// are kept, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        Color32[] Pixels => m_Pixels ??= new Color32[width * height];
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels, and optionally mipmaps, to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Create only sets a flag and always returns true, while Unity allocates the GPU texture
        /// here and can fail.
        /// </summary>
        public bool Create() => m_Created = true;
        public void Release() => m_Created = false;
        bool m_Created;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is ignored in this stub, while Unity stores it on the sprite and uses it to
        /// place the sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        static string[] s_Installed;

        /// <summary>The family names of the fonts in the machine's font folders (read from each TrueType/OpenType file's name table).</summary>
        public static string[] GetOSInstalledFontNames()
        {
            if (s_Installed != null) return (string[])s_Installed.Clone();
            var names = new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                         home + "/.fonts", home + "/.local/share/fonts", "/System/Library/Fonts", "/Library/Fonts", home + "/Library/Fonts" })
            {
                if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) continue;
                foreach (var file in System.IO.Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories))
                {
                    var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                    try { foreach (var n in FamilyNames(System.IO.File.ReadAllBytes(file))) names.Add(n); }
                    catch (Exception) { /* not a font file it can read */ }
                }
            }
            s_Installed = new string[names.Count];
            names.CopyTo(s_Installed);
            return (string[])s_Installed.Clone();
        }

        // Name id 1 (the family) of each font in a file: one font, or several in a 'ttcf' collection.
        static System.Collections.Generic.IEnumerable<string> FamilyNames(byte[] data)
        {
            int U16(int at) => (data[at] << 8) | data[at + 1];
            int U32(int at) => (U16(at) << 16) | U16(at + 2);
            var fonts = new System.Collections.Generic.List<int> { 0 };
            if (U32(0) == 0x74746366)    // 'ttcf'
            {
                fonts.Clear();
                for (int i = 0; i < U32(8); i++) fonts.Add(U32(12 + 4 * i));
            }
            foreach (var font in fonts)
                for (int t = 0; t < U16(font + 4); t++)
                {
                    var record = font + 12 + 16 * t;
                    if (U32(record) != 0x6E616D65) continue;    // 'name'
                    int table = U32(record + 8), strings = table + U16(table + 4);
                    string mac = null, windows = null;
                    for (int r = 0; r < U16(table + 2); r++)
                    {
                        var n = table + 6 + 12 * r;
                        if (U16(n + 6) != 1) continue;
                        int platform = U16(n), length = U16(n + 8), at = strings + U16(n + 10);
                        if (platform == 3 && (windows == null || U16(n + 4) == 0x409))
                            windows = System.Text.Encoding.BigEndianUnicode.GetString(data, at, length);
                        else if (platform == 1 && mac == null) mac = System.Text.Encoding.Latin1.GetString(data, at, length);
                    }
                    if ((windows ?? mac) != null) yield return windows ?? mac;
                }
        }
    }
}
