// Stand-in engine internals: Unity's serialization rules (which fields are saved) and Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        // Fields Unity saves: public or [SerializeField], not static/readonly/[NonSerialized], of a type it can save.
        internal static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    // A [SerializeReference] field of an interface or abstract type fails
                    // IsSerializable and is skipped here, so CopyFields never copies it. Unity
                    // saves such a field.
                    if (IsSerializable(f.FieldType, 0)) list.Add(f);
                }
            found = list.ToArray();
            s_Fields[type] = found;
            return found;
        }

        internal static bool IsSerializable(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (depth == 0 && t.IsArray && t.GetArrayRank() == 1) return IsSerializable(t.GetElementType(), 1);
            if (depth == 0 && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0], 1);
            if (t.IsArray || t.IsInterface || t.IsAbstract || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        internal static object NewInstance(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
    }

    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Pose? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = ScriptableObject.CreateInstance(so.GetType(), s => CopyFields(so, s, new Dictionary<object, object>(), 0));
                copy.name = so.name + "(Clone)";
                return copy;
            }
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(src, null, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map, 0);
            root.name = src.name + "(Clone)";

            Transform rt = root.transform;
            if (pose.HasValue)
            {
                Pose p = pose.Value;
                rt.m_LocalPosition = parent == null ? p.position : parent.InverseTransformPoint(p.position);
                rt.m_LocalRotation = parent == null ? p.rotation : Quaternion.Inverse(parent.rotation) * p.rotation;
            }
            else if (parent != null && worldPositionStays)
            {
                Vector3 worldPos = src.transform.position; Quaternion worldRot = src.transform.rotation;
                rt.m_LocalPosition = parent.InverseTransformPoint(worldPos);
                rt.m_LocalRotation = Quaternion.Inverse(parent.rotation) * worldRot;
            }
            if (parent != null)
            {
                root.m_IsAsset = false;
                root.m_Scene = parent.gameObject.m_Scene;
                bool wasActive = false;
                rt.m_Parent = parent; parent.m_Children.Add(rt);
                rt.localPosition = rt.m_LocalPosition;   // marks the cached matrices dirty
                Lifecycle.ActiveChanged(root, wasActive);
            }
            else
            {
                root.m_IsAsset = false;
                root.m_Scene = SceneManager.s_ActiveScene;
                Lifecycle.ActiveChanged(root, false);
            }
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, parent == null)
            {
                layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, m_ActiveSelf = src.m_ActiveSelf
            };
            Transform t = go.transform, s = src.transform;
            t.m_LocalPosition = s.m_LocalPosition; t.m_LocalRotation = s.m_LocalRotation; t.m_LocalScale = s.m_LocalScale;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            map[src] = go; map[s] = t;
            foreach (Component c in src.m_Components)
                if (!(c is Transform) && !c.m_Destroyed) map[c] = Lifecycle.Attach(go, c.GetType());
            foreach (Transform child in s.m_Children) CloneTree(child.m_GameObject, t, map);
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields.FieldsOf(src.GetType()))
                f.SetValue(dst, CloneValue(f.GetValue(src), map, depth));
        }

        static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map, depth), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(CloneValue(item, map, depth));
                    return copy;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            object clone = t.IsValueType ? v : SerializedFields.NewInstance(t);
            CopyFields(v, clone, map, depth + 1);
            return clone;
        }
    }
}
