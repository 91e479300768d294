// Stand-in for UXML: the [UxmlElement]/[UxmlAttribute] attributes and VisualTreeAsset, a small UXML reader that builds the elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UxmlElementAttribute : Attribute
    {
        public UxmlElementAttribute() { }
        public UxmlElementAttribute(string name) { this.name = name; }
        public string name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UxmlAttributeAttribute : Attribute
    {
        public UxmlAttributeAttribute() { }
        public UxmlAttributeAttribute(string name) { this.name = name; }
        public string name { get; }
    }

    public class TemplateContainer : VisualElement
    {
        public string templateId { get; set; }
    }

    /// <summary>
    /// A parsed .uxml view. Tags name the element types (built-in controls, or a project's
    /// VisualElement classes by type name or full name); name=, class=, style= and the other
    /// attributes set the element's name, classes, inline style and properties (kebab-case names).
    /// &lt;Style src&gt; attaches a .uss file, &lt;Template&gt;/&lt;Instance&gt; nest another view.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        XElement m_Root;
        string m_Directory;

        /// <summary>Stand-in only: reads a .uxml file.</summary>
        public static VisualTreeAsset LoadFromFile(string path)
            => FromXml(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path));

        /// <summary>Stand-in only: reads UXML text; src paths are taken relative to directory.</summary>
        public static VisualTreeAsset FromXml(string xml, string directory = null, string name = null)
            => new VisualTreeAsset { m_Root = XDocument.Parse(xml).Root, m_Directory = directory ?? Directory.GetCurrentDirectory(), name = name };

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer { templateId = name };
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, VisualTreeAsset>();
            foreach (var child in m_Root.Elements()) Build(child, target, templates);
        }

        void Build(XElement node, VisualElement parent, Dictionary<string, VisualTreeAsset> templates)
        {
            var tag = node.Name.LocalName;
            switch (tag)
            {
                case "Style":
                    var src = Attr(node, "src");
                    if (src != null) parent.styleSheets.Add(StyleSheet.LoadFromFile(Source(src)));
                    return;
                case "Template":
                    templates[Attr(node, "name") ?? ""] = LoadFromFile(Source(Attr(node, "src") ?? Attr(node, "path")));
                    return;
                case "Instance":
                    var instance = templates.TryGetValue(Attr(node, "template") ?? "", out var template) ? template.Instantiate() : new TemplateContainer();
                    Apply(instance, node);
                    parent.Add(instance);
                    foreach (var child in node.Elements()) Build(child, instance, templates);
                    return;
            }
            var type = FindType(node.Name.NamespaceName, tag)
                ?? throw new InvalidOperationException($"UXML: no element type '{tag}'");
            var element = (VisualElement)Activator.CreateInstance(type);
            Apply(element, node);
            parent.Add(element);
            foreach (var child in node.Elements()) Build(child, element, templates);
        }

        string Source(string src)
        {
            src = src.Split('?')[0];
            if (src.StartsWith("project://database/")) src = src.Substring("project://database/".Length);
            src = Uri.UnescapeDataString(src);
            var local = Path.Combine(m_Directory, src);
            return File.Exists(local) ? local : Path.Combine(m_Directory, Path.GetFileName(src));
        }

        static string Attr(XElement node, string name) => node.Attribute(name)?.Value;

        static void Apply(VisualElement element, XElement node)
        {
            foreach (var attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                var key = attribute.Name.LocalName;
                var value = attribute.Value;
                switch (key)
                {
                    case "name": element.name = value; continue;
                    case "class":
                        foreach (var c in value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c);
                        continue;
                    case "style": InlineStyle(element, value); continue;
                    case "picking-mode": element.pickingMode = Enum.Parse<PickingMode>(value, true); continue;
                    case "enabled": element.SetEnabled(value == "true"); continue;
                    case "template": continue;
                }
                var member = FindProperty(element.GetType(), key);
                if (member == null) continue;
                var converted = Convert(value, member.PropertyType);
                if (converted != null) member.SetValue(element, converted);
            }
        }

        /// <summary>
        /// Only display, visibility, position, opacity, width, height, left and top are copied from
        /// style=; every other inline property is dropped in this stub, while Unity applies all of
        /// them.
        /// </summary>
        static void InlineStyle(VisualElement element, string text)
        {
            var sheet = StyleSheet.Parse("* {" + text + "}");
            var probe = new VisualElement();
            probe.styleSheets.Add(sheet);
            var resolved = (ResolvedStyle)probe.resolvedStyle;
            if (text.Contains("display")) element.style.display = resolved.display;
            if (text.Contains("visibility")) element.style.visibility = resolved.visibility;
            if (text.Contains("position")) element.style.position = resolved.position;
            if (text.Contains("opacity")) element.style.opacity = resolved.opacity;
            foreach (var (prop, set) in new (string, Action<Length>)[]
                     {
                         ("width", l => element.style.width = l), ("height", l => element.style.height = l),
                         ("left", l => element.style.left = l), ("top", l => element.style.top = l)
                     })
                if (resolved.Length(prop) is Length l) set(l);
        }

        static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> s_Properties = new Dictionary<Type, Dictionary<string, PropertyInfo>>();

        static PropertyInfo FindProperty(Type type, string attribute)
        {
            if (!s_Properties.TryGetValue(type, out var map))
            {
                map = new Dictionary<string, PropertyInfo>();
                // Only properties are searched here, so a field marked with [UxmlAttribute] is
                // never set from UXML in this stub, unlike Unity, which also fills marked fields.
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var marked = p.GetCustomAttribute<UxmlAttributeAttribute>();
                        // Any settable public property takes an attribute of its kebab-case name
                        // here, even without [UxmlAttribute]; Unity sets only the attributes an
                        // element declares for UXML.
                        if (p.SetMethod == null || (marked == null && !p.SetMethod.IsPublic)) continue;
                        var key = marked?.name ?? Kebab(p.Name);
                        if (!map.ContainsKey(key)) map[key] = p;
                    }
                s_Properties[type] = map;
            }
            return map.TryGetValue(attribute, out var found) ? found : null;
        }

        static string Kebab(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append('-');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only string, bool, int, long, float, double and enum values convert here. A property of
        /// any other type, such as Color or Vector2, gets null and stays unset, while Unity
        /// converts those types too.
        /// </summary>
        static object Convert(string value, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return value == "true" || value == "True";
            if (type == typeof(int)) return int.Parse(value, inv);
            if (type == typeof(long)) return long.Parse(value, inv);
            if (type == typeof(float)) return float.Parse(value, inv);
            if (type == typeof(double)) return double.Parse(value, inv);
            if (type.IsEnum) return Enum.Parse(type, value.Replace("-", ""), true);
            return null;
        }

        static Dictionary<string, Type> s_Types;

        static int s_ScannedAssemblies;

        static Type FindType(string ns, string tag)
        {
            var type = s_Types != null ? Lookup(ns, tag) : null;
            if (type == null && (LoadReferences() | s_ScannedAssemblies != AppDomain.CurrentDomain.GetAssemblies().Length || s_Types == null))
            {
                s_Types = Scan();
                type = Lookup(ns, tag);
            }
            return type;
        }

        static Type Lookup(string ns, string tag)
        {
            if (s_Types == null) return null;
            if (!string.IsNullOrEmpty(ns) && s_Types.TryGetValue(ns + "." + tag, out var full)) return full;
            if (s_Types.TryGetValue(tag, out var t)) return t;
            return s_Types.TryGetValue("UnityEngine.UIElements." + tag, out var builtIn) ? builtIn : null;
        }

        static readonly HashSet<string> s_Loaded = new HashSet<string>();

        // Project assemblies that no code has touched yet are loaded so their element types can be found.
        static bool LoadReferences()
        {
            var any = false;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var reference in assembly.GetReferencedAssemblies())
                    if (s_Loaded.Add(reference.FullName))
                    {
                        try
                        {
                            Assembly.Load(reference);
                            any = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
            return any;
        }

        static Dictionary<string, Type> Scan()
        {
            var types = new Dictionary<string, Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            s_ScannedAssemblies = assemblies.Length;
            foreach (var assembly in assemblies)
            {
                Type[] all;
                try
                {
                    all = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    all = Array.FindAll(e.Types, t => t != null);
                }
                foreach (var t in all)
                {
                    if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    types[t.FullName] = t;
                    var shortName = t.GetCustomAttribute<UxmlElementAttribute>()?.name ?? t.Name;
                    if (!types.ContainsKey(shortName) || t.Namespace == "UnityEngine.UIElements") types[shortName] = t;
                }
            }
            return types;
        }
    }
}
