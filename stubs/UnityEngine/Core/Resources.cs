// Stand-in for Unity's Resources and TextAsset: assets read from the "Resources" folder beside the program.
// A scriptable object is one JSON file (path + ".json", its serialized fields; "m_Script": "ClassName" when it is
// of a subclass of the type asked for); a TextAsset is a text file;
// art (textures, sprites, clips, materials, fonts...) loads as a blank object of the asked type when a file
// of that name exists (a clip has its .wav file's length). Prefabs and other objects made in code are added with EngineLoop.AddResource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string m_Text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        public string text => m_Text;
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(m_Text);
        public override string ToString() => m_Text;
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_Added = new Dictionary<string, Object>();
        internal static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        // Paths asked for and not found, so adding one of them later reloads the assets that referred to it.
        internal static readonly HashSet<string> s_Missed = new HashSet<string>();

        internal static void Reset() { s_Added.Clear(); s_Cache.Clear(); s_Missed.Clear(); }

        internal static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            EngineLoop.RequireMainThread("Resources.Load");
            path = Normalize(path);
            if (s_Added.TryGetValue(path, out Object added) && added != null && systemTypeInstance.IsInstanceOfType(added)) return added;
            foreach (var pair in s_Cache) if (pair.Key.Item1 == path && pair.Value != null && systemTypeInstance.IsInstanceOfType(pair.Value)) return pair.Value;
            Object loaded = FromFile(path, systemTypeInstance);
            if (loaded != null) s_Cache[(path, systemTypeInstance)] = loaded;
            else s_Missed.Add(path);
            return loaded;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in LoadAll(path, typeof(T))) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            EngineLoop.RequireMainThread("Resources.LoadAll");
            path = Normalize(path);
            string prefix = path.Length == 0 ? "" : path + "/";
            var paths = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string key in s_Added.Keys) if (key.StartsWith(prefix, StringComparison.Ordinal)) paths.Add(key);
            string dir = Path.Combine(EngineLoop.ResourcesFolder, path);
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = Path.GetRelativePath(EngineLoop.ResourcesFolder, file).Replace('\\', '/');
                    paths.Add(rel.Substring(0, rel.Length - Path.GetExtension(rel).Length));
                }
            var found = new List<Object>();
            foreach (string p in paths)
            {
                Object o = Load(p, systemTypeInstance);
                if (o != null && !found.Contains(o)) found.Add(o);
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = Registry.Find<T>(true, true);
            foreach (Object o in s_Added.Values) if (o is T t && o != null && !found.Contains(t)) found.Add(t);
            foreach (Object o in s_Cache.Values) if (o is T t && o != null && !found.Contains(t)) found.Add(t);
            return found.ToArray();
        }


        static Object FromFile(string path, Type type)
        {
            string dir = Path.Combine(EngineLoop.ResourcesFolder, Path.GetDirectoryName(path) ?? "");
            string name = Path.GetFileName(path);
            if (name.Length == 0 || !Directory.Exists(dir)) return null;
            string file = null;
            foreach (string f in Directory.GetFiles(dir, name + ".*"))
                if (Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) { file = f; break; }
            if (file == null) return null;

            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                // An asset of a subclass of the asked type names its class, as Unity's asset names its script.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("m_Script", out JsonElement script))
                {
                    Type asked = type;
                    type = null;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        type ??= Array.Find(asm.GetTypes(), t => t.Name == script.GetString() && asked.IsAssignableFrom(t));
                }
                if (type == null || type.IsAbstract) return null;
                asset = ScriptableObject.CreateInstance(type, so => { so.name = name; JsonUtility.Populate(doc.RootElement, so); });
            }
            else if (type == typeof(TextAsset) || type == typeof(Object)) asset = new TextAsset(File.ReadAllText(file));
            else if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            else if (type == typeof(AudioClip)) asset = AudioClip.Load(file);
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }
}
