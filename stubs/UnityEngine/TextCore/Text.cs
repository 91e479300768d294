// Stand-in for the text engine's settings and font assets (UnityEngine.TextCore.Text): they hold their values, no glyphs are made.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class TextSettings : ScriptableObject
    {
        public List<FontAsset> fallbackFontAssets { get; set; } = new List<FontAsset>();
    }

    public class FontAsset : ScriptableObject
    {
        public string familyName { get; private set; }
        public string styleName { get; private set; }
        public int pointSize { get; private set; }

        /// <summary>A font asset for an installed font family; null when the family is not installed.</summary>
        public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            if (System.Array.IndexOf(Font.GetOSInstalledFontNames(), familyName) < 0) return null;
            var font = CreateInstance<FontAsset>();
            font.familyName = familyName;
            font.styleName = styleName;
            font.pointSize = pointSize;
            font.name = familyName + " " + styleName;
            return font;
        }
    }
}
