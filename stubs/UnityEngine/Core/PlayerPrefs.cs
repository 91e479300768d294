// Stand-in for Unity's PlayerPrefs: keeps preferences in memory, and in the file EngineLoop.PlayerPrefsFile names
// when one is set (the host sets one beside the program, so they survive a restart as Unity's do); Save and quitting
// write it. EngineLoop.Reset clears the ones in memory.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetString(string key, string value) => s_Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();

        /// <summary>Writes the preferences to the file, when there is one: {"ints": {...}, "floats": {...}, "strings": {...}}.</summary>
        public static void Save()
        {
            string file = EngineLoop.PlayerPrefsFile;
            if (string.IsNullOrEmpty(file)) return;
            var kinds = new Dictionary<string, Dictionary<string, object>>
            {
                ["ints"] = new Dictionary<string, object>(), ["floats"] = new Dictionary<string, object>(), ["strings"] = new Dictionary<string, object>(),
            };
            foreach (var pair in s_Values) kinds[pair.Value is int ? "ints" : pair.Value is float ? "floats" : "strings"][pair.Key] = pair.Value;
            File.WriteAllText(file, JsonSerializer.Serialize(kinds, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Reads the preferences saved in the file (none when it is missing) in place of the ones in memory.</summary>
        internal static void Load(string file)
        {
            s_Values.Clear();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (JsonProperty kind in doc.RootElement.EnumerateObject())
                foreach (JsonProperty p in kind.Value.EnumerateObject())
                    s_Values[p.Name] = kind.Name == "ints" ? p.Value.GetInt32() : kind.Name == "floats" ? p.Value.GetSingle() : (object)p.Value.GetString();
        }
    }
}
