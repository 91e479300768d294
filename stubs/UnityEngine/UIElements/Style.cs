// Stand-in for UI Toolkit's style values, inline style, resolved style and custom (USS variable) style, plus a small USS reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    [Flags]
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2, MaskContainer = 4, DynamicColor = 8, DynamicPostProcessing = 16, LargePixelCoverage = 32 }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        internal float Resolve(float of) => unit == LengthUnit.Percent ? of * value / 100f : value;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct Angle
    {
        public float value;
        public AngleUnit unit;
        public Angle(float value, AngleUnit unit = AngleUnit.Degree) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static implicit operator Angle(float degrees) => new Angle(degrees);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Radian => value * Mathf.Rad2Deg,
            AngleUnit.Gradian => value * 0.9f,
            AngleUnit.Turn => value * 360f,
            _ => value
        };
        public float ToRadians() => ToDegrees() * Mathf.Deg2Rad;
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
    }

    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    // One shape for every StyleXxx value: a value, or a keyword (Null/Undefined = not set inline).
    public interface IStyleValue
    {
        StyleKeyword keyword { get; }
        object boxed { get; }
    }

    public struct StyleFloat : IStyleValue
    {
        public float value; public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        object IStyleValue.boxed => value;
    }

    public struct StyleLength : IStyleValue
    {
        public Length value; public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        object IStyleValue.boxed => value;
    }

    public struct StyleColor : IStyleValue
    {
        public Color value; public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        object IStyleValue.boxed => value;
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && o == this;
        public override int GetHashCode() => value.GetHashCode();
        object IStyleValue.boxed => value;
    }

    public struct StyleTranslate : IStyleValue
    {
        public Translate value; public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        object IStyleValue.boxed => value;
    }

    public struct StyleScale : IStyleValue
    {
        public Scale value; public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        object IStyleValue.boxed => value;
    }

    public struct StyleBackground : IStyleValue
    {
        public Background value; public StyleKeyword keyword { get; set; }
        public StyleBackground(Texture2D t) { value = Background.FromTexture2D(t); keyword = t == null ? StyleKeyword.Null : StyleKeyword.Undefined; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        object IStyleValue.boxed => value;
    }

    /// <summary>
    /// Only these sixteen properties exist here, whereas Unity's IStyle also has margins, padding,
    /// flex, font and the other border properties.
    /// </summary>
    public interface IStyle
    {
        StyleFloat opacity { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
    }

    // The element's inline style: what was set reads back; a Null/Undefined keyword clears it.
    sealed class InlineStyle : IStyle
    {
        readonly VisualElement m_Owner;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public InlineStyle(VisualElement owner) { m_Owner = owner; }

        T Get<T>(string property, T unset) where T : struct, IStyleValue
            => values.TryGetValue(property, out var v) ? (T)v : unset;

        void Put<T>(string property, T value) where T : struct, IStyleValue
        {
            if (value.keyword == StyleKeyword.Null) values.Remove(property);
            else values[property] = value;
        }

        public StyleFloat opacity { get => Get("opacity", new StyleFloat(StyleKeyword.Null)); set => Put("opacity", value); }
        public StyleTranslate translate { get => Get("translate", new StyleTranslate(StyleKeyword.Null)); set => Put("translate", value); }
        public StyleScale scale { get => Get("scale", new StyleScale(StyleKeyword.Null)); set => Put("scale", value); }
        public StyleEnum<DisplayStyle> display { get => Get("display", new StyleEnum<DisplayStyle>(StyleKeyword.Null)); set => Put("display", value); }
        public StyleEnum<Visibility> visibility { get => Get("visibility", new StyleEnum<Visibility>(StyleKeyword.Null)); set => Put("visibility", value); }
        public StyleEnum<Position> position { get => Get("position", new StyleEnum<Position>(StyleKeyword.Null)); set => Put("position", value); }
        public StyleLength width { get => Get("width", new StyleLength(StyleKeyword.Null)); set => Put("width", value); }
        public StyleLength height { get => Get("height", new StyleLength(StyleKeyword.Null)); set => Put("height", value); }
        public StyleLength left { get => Get("left", new StyleLength(StyleKeyword.Null)); set => Put("left", value); }
        public StyleLength top { get => Get("top", new StyleLength(StyleKeyword.Null)); set => Put("top", value); }
        public StyleBackground backgroundImage { get => Get("background-image", new StyleBackground(StyleKeyword.Null)); set => Put("background-image", value); }
        public StyleColor backgroundColor { get => Get("background-color", new StyleColor(StyleKeyword.Null)); set => Put("background-color", value); }
        public StyleColor color { get => Get("color", new StyleColor(StyleKeyword.Null)); set => Put("color", value); }
        public StyleColor borderTopColor { get => Get("border-top-color", new StyleColor(StyleKeyword.Null)); set => Put("border-top-color", value); }
        public StyleFloat borderTopWidth { get => Get("border-top-width", new StyleFloat(StyleKeyword.Null)); set => Put("border-top-width", value); }
        public StyleLength borderTopLeftRadius { get => Get("border-top-left-radius", new StyleLength(StyleKeyword.Null)); set => Put("border-top-left-radius", value); }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color borderTopColor { get; }
        float borderTopWidth { get; }
        float borderTopLeftRadius { get; }
    }

    // Inline value first, then the style sheets' rules, then the default.
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement m_Owner;
        public ResolvedStyle(VisualElement owner) { m_Owner = owner; }

        /// <summary>
        /// The stored value is returned whatever its keyword, so an inline Initial or Auto reads as
        /// the struct's default (0, Flex, clear). Unity instead resolves those keywords to the
        /// property's initial or automatic value.
        /// </summary>
        object Inline(string property) => m_Owner.inlineStyle.values.TryGetValue(property, out var v) ? ((IStyleValue)v).boxed : null;

        T Enum<T>(string property, T fallback) where T : struct
            => Inline(property) is T t ? t : System.Enum.TryParse<T>(StyleSheet.Find(m_Owner, property)?.Replace("-", ""), true, out var p) ? p : fallback;

        float Number(string property, float fallback)
        {
            var inline = Inline(property);
            if (inline is float f) return f;
            // A percent length yields its bare number, so a radius of 50% reads as 50, whereas
            // Unity's resolved style turns percentages into pixels.
            if (inline is Length l) return l.value;
            return StyleSheet.Number(StyleSheet.Find(m_Owner, property)) ?? fallback;
        }

        /// <summary>
        /// Color does not inherit here, because Find is called without inherit and an ancestor's
        /// inline color is never read. In Unity, color is an inherited property that flows down
        /// from the parent.
        /// </summary>
        Color Colour(string property, Color fallback)
            => Inline(property) is Color c ? c : StyleSheet.ParseColor(StyleSheet.Find(m_Owner, property)) ?? fallback;

        public DisplayStyle display => Enum("display", DisplayStyle.Flex);
        public Visibility visibility => Enum("visibility", Visibility.Visible);
        public Position position => Enum("position", Position.Relative);
        public float opacity => Number("opacity", 1f);
        public float width => m_Owner.layout.width;
        public float height => m_Owner.layout.height;
        public Color color => Colour("color", Color.white);
        public Color backgroundColor => Colour("background-color", Color.clear);
        public Color borderTopColor => Colour("border-top-color", Color.clear);
        public float borderTopWidth => Number("border-top-width", 0f);
        public float borderTopLeftRadius => Number("border-top-left-radius", 0f);

        internal Length? Length(string property)
        {
            var inline = Inline(property);
            if (inline is Length l) return l;
            var raw = StyleSheet.Find(m_Owner, property);
            if (raw == null) return null;
            raw = raw.Trim();
            if (raw.EndsWith("%") && float.TryParse(raw.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                return UIElements.Length.Percent(pct);
            return StyleSheet.Number(raw) is float px ? new Length(px) : (Length?)null;
        }
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    public struct CustomStyleProperty<T>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
    }

    // The element's own custom properties (--name: value) from the rules that match it; no inheritance.
    sealed class CustomStyle : ICustomStyle
    {
        readonly VisualElement m_Owner;
        public CustomStyle(VisualElement owner) { m_Owner = owner; }

        string Raw(string name) => StyleSheet.Find(m_Owner, name, inherit: false);

        public bool TryGetValue(CustomStyleProperty<float> property, out float value)
        {
            var n = StyleSheet.Number(Raw(property.name));
            value = n ?? 0f;
            return n.HasValue;
        }

        public bool TryGetValue(CustomStyleProperty<int> property, out int value)
        {
            var ok = TryGetValue(new CustomStyleProperty<float>(property.name), out float f);
            value = (int)f;
            return ok;
        }

        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value)
        {
            var raw = Raw(property.name);
            value = raw != null && raw.Trim() == "true";
            return raw != null;
        }

        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
        {
            var c = StyleSheet.ParseColor(Raw(property.name));
            value = c ?? default;
            return c.HasValue;
        }

        public bool TryGetValue(CustomStyleProperty<string> property, out string value)
        {
            value = Raw(property.name);
            return value != null;
        }
    }

    /// <summary>
    /// A USS file, read for the few things the stand-in acts on: simple selectors (.class, #name,
    /// Type, compounds of these, and descendant chains) and their declarations, kept as text.
    /// </summary>
    public class StyleSheet : Object
    {
        sealed class Rule
        {
            public string[][] chain;    // descendant chain of compound selectors, outermost first
            public Dictionary<string, string> declarations;
        }

        readonly List<Rule> m_Rules = new List<Rule>();
        // The rules that declare each property, in sheet order.
        readonly Dictionary<string, List<Rule>> m_ByProperty = new Dictionary<string, List<Rule>>();

        /// <summary>Stand-in only: reads a .uss file.</summary>
        public static StyleSheet LoadFromFile(string path) => Parse(File.ReadAllText(path));

        public static StyleSheet Parse(string text) => Read(new StyleSheet(), text);

        internal static T Read<T>(T sheet, string text) where T : StyleSheet
        {
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match block in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                var declarations = new Dictionary<string, string>();
                foreach (var part in block.Groups[2].Value.Split(';'))
                {
                    var colon = part.IndexOf(':');
                    if (colon > 0) declarations[part.Substring(0, colon).Trim()] = part.Substring(colon + 1).Trim();
                }
                foreach (var selector in block.Groups[1].Value.Split(','))
                {
                    var chain = selector.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    var compounds = new string[chain.Length][];
                    for (int i = 0; i < chain.Length; i++)
                        compounds[i] = Array.FindAll(Regex.Split(chain[i], @"(?=[.#:])"), s => s.Length > 0);
                    var rule = new Rule { chain = compounds, declarations = declarations };
                    sheet.m_Rules.Add(rule);
                    foreach (var property in declarations.Keys)
                        (sheet.m_ByProperty.TryGetValue(property, out var list) ? list : sheet.m_ByProperty[property] = new List<Rule>()).Add(rule);
                }
            }
            return sheet;
        }

        static bool Matches(string[] compound, VisualElement e)
        {
            foreach (var part in compound)
            {
                if (part == ":root") { if (e.styleSheets.count == 0) return false; continue; }
                if (part.StartsWith(":")) return false;    // pseudo-states are not modelled
                if (part.StartsWith(".")) { if (!e.ClassListContains(part.Substring(1))) return false; }
                else if (part.StartsWith("#")) { if (e.name != part.Substring(1)) return false; }
                else if (part != "*" && e.GetType().Name != part) return false;
            }
            return true;
        }

        static bool Matches(Rule rule, VisualElement e)
        {
            if (!Matches(rule.chain[rule.chain.Length - 1], e)) return false;
            var a = e.hierarchy.parent;
            for (int i = rule.chain.Length - 2; i >= 0; i--)
            {
                while (a != null && !Matches(rule.chain[i], a)) a = a.hierarchy.parent;
                if (a == null) return false;
                a = a.hierarchy.parent;
            }
            return true;
        }

        /// <summary>
        /// The property's text for the element from the sheets on it and its ancestors (a later rule
        /// wins); color and custom properties inherit from ancestors when asked to.
        /// </summary>
        internal static string Find(VisualElement element, string property, bool inherit = false)
        {
            for (var e = element; e != null; e = inherit ? e.hierarchy.parent : null)
            {
                string found = null;
                for (var holder = e; holder != null; holder = holder.hierarchy.parent)
                {
                    if (holder.styleSheets.count == 0) continue;
                    foreach (var sheet in holder.styleSheets.sheets)
                        if (sheet.m_ByProperty.TryGetValue(property, out var rules))
                            foreach (var rule in rules)
                                if (Matches(rule, e)) found = rule.declarations[property];
                    if (found != null) return found;
                }
            }
            return null;
        }

        internal static float? Number(string raw)
        {
            if (raw == null) return null;
            raw = raw.Trim();
            float scale = 1f;
            if (raw.EndsWith("ms")) { raw = raw.Substring(0, raw.Length - 2); scale = 0.001f; }
            else if (raw.EndsWith("px")) raw = raw.Substring(0, raw.Length - 2);
            else if (raw.EndsWith("s")) raw = raw.Substring(0, raw.Length - 1);
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f * scale : (float?)null;
        }

        internal static Color? ParseColor(string raw)
        {
            if (raw == null) return null;
            raw = raw.Trim();
            // Only six- or eight-digit hex and rgb()/rgba() are read here, so a three-digit hex or
            // a named color such as red gives null, whereas USS in Unity accepts both.
            if (raw.StartsWith("#") && (raw.Length == 7 || raw.Length == 9)
                && uint.TryParse(raw.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            {
                if (raw.Length == 7) hex = (hex << 8) | 0xff;
                return new Color((hex >> 24) / 255f, ((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f);
            }
            var m = Regex.Match(raw, @"rgba?\(([^)]*)\)");
            if (!m.Success) return null;
            var p = m.Groups[1].Value.Split(',');
            float F(int i) => i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 1f;
            return new Color(F(0) / 255f, F(1) / 255f, F(2) / 255f, p.Length > 3 ? F(3) : 1f);
        }
    }

    public sealed class VisualElementStyleSheetSet
    {
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public int count => sheets.Count;
        /// <summary>
        /// A null sheet is silently ignored in this stub, unlike Unity, which throws
        /// ArgumentNullException.
        /// </summary>
        public void Add(StyleSheet sheet) { if (sheet != null && !sheets.Contains(sheet)) sheets.Add(sheet); }
        public bool Remove(StyleSheet sheet) => sheets.Remove(sheet);
        public bool Contains(StyleSheet sheet) => sheets.Contains(sheet);
        public void Clear() => sheets.Clear();
    }
}
