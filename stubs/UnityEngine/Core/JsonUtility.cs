// Stand-in for Unity's JsonUtility: JSON of the fields Unity serializes (public or [SerializeField], [Serializable] nested types, arrays, lists).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = SerializedFields.NewInstance(type);
            JsonDocument doc;
            // Text that is not JSON is refused with an ArgumentException, as Unity's JsonUtility refuses it.
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, nameof(json)); }
            using (doc) Populate(doc.RootElement, obj);
            return obj;
        }


        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
                foreach (FieldInfo f in SerializedFields.FieldsOf(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type type, int depth)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { float f = (float)v; if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteNumberValue(0); return; }
            if (type == typeof(double)) { double d = (double)v; if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteNumberValue(0); return; }
            if (type == typeof(char)) { w.WriteNumberValue((int)(char)v); return; }
            if (type.IsPrimitive || type == typeof(decimal)) { w.WriteNumberValue(Convert.ToDecimal(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0); w.WriteEndObject();
                return;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, item, element, depth + 1);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? SerializedFields.NewInstance(type), depth + 1);
        }

        static Type ElementType(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        internal static void Populate(JsonElement e, object obj)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in SerializedFields.FieldsOf(obj.GetType()))
            {
                if (!TryProperty(e, f, out JsonElement value)) continue;
                try { f.SetValue(obj, Read(value, f.FieldType, f.GetValue(obj))); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException || ex is InvalidCastException) { }
            }
        }

        static bool TryProperty(JsonElement e, FieldInfo f, out JsonElement value)
        {
            if (e.TryGetProperty(f.Name, out value)) return true;
            foreach (var old in f.GetCustomAttributes<FormerlySerializedAsAttribute>())
                if (e.TryGetProperty(old.oldName, out value)) return true;
            return false;
        }

        static object Read(JsonElement v, Type type, object existing)
        {
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.String ? bool.Parse(v.GetString()) : v.GetBoolean();
            if (type.IsEnum)
                return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString(), true) : Enum.ToObject(type, v.GetInt64());
            if (type.IsPrimitive || type == typeof(decimal))
            {
                string text = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                if (type == typeof(char)) return v.ValueKind == JsonValueKind.String && text.Length == 1 ? text[0] : (char)int.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return Convert.ChangeType(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // A reference to another asset is written as its Resources path; a scriptable object may also be written inline.
                if (v.ValueKind == JsonValueKind.String) return Resources.Load(v.GetString(), type);
                // Unity's JsonUtility does not load an asset from a path string or build a
                // scriptable object from an inline JSON object. This stub does both, and gives
                // null for any other value here.
                if (v.ValueKind == JsonValueKind.Object && typeof(ScriptableObject).IsAssignableFrom(type) && !v.TryGetProperty("instanceID", out _))
                    return ScriptableObject.CreateInstance(type, so => Populate(v, so));
                return null;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return existing;
                var items = new List<object>();
                foreach (JsonElement item in v.EnumerateArray()) items.Add(Read(item, element, null));
                if (type.IsArray)
                {
                    Array arr = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (v.ValueKind != JsonValueKind.Object) return existing;
            object target = existing ?? SerializedFields.NewInstance(type);
            Populate(v, target);
            return target;
        }
    }
}
