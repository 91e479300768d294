// Stand-in engine internals: object registry, component attach, activation and destruction with Unity's callbacks.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    internal static class Registry
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        internal static readonly List<(Object obj, float at)> s_PendingDestroy = new List<(Object, float)>();
        static long s_Seq;

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            var order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.m_Order = order?.order ?? 0;
            mb.m_Seq = ++s_Seq;
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].m_Order > mb.m_Order) i--;
            s_Behaviours.Insert(i, mb);
        }

        internal static List<T> Find<T>(bool includeInactive, bool includeAssets) where T : class
        {
            var found = new List<T>();
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || (!includeAssets && go.IsAsset) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) found.Add(t);
            }
            foreach (ScriptableObject so in s_ScriptableObjects) if (!so.m_Destroyed && so is T t) found.Add(t);
            return found;
        }

        internal static void Compact()
        {
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_ScriptableObjects.RemoveAll(s => s.m_Destroyed);
        }

        internal static void Clear()
        {
            s_GameObjects.Clear(); s_Behaviours.Clear(); s_ScriptableObjects.Clear(); s_PendingDestroy.Clear();
            Coroutines.s_All.Clear();
        }
    }

    internal enum Magic { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

    internal static class Lifecycle
    {
        static readonly Dictionary<Type, Func<object, object>[]> s_Magic = new Dictionary<Type, Func<object, object>[]>();

        // The parameterless message methods of a script type, any visibility, most derived first.
        static Func<object, object>[] MagicOf(Type type)
        {
            if (s_Magic.TryGetValue(type, out var found)) return found;
            var names = Enum.GetNames(typeof(Magic));
            found = new Func<object, object>[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null || m.IsAbstract || m.ContainsGenericParameters) continue;
                    ParameterExpression p = Expression.Parameter(typeof(object));
                    Expression call = Expression.Call(Expression.Convert(p, t), m);
                    Expression body = m.ReturnType == typeof(void) ? Expression.Block(call, Expression.Constant(null))
                        : (Expression)Expression.Convert(call, typeof(object));
                    found[i] = Expression.Lambda<Func<object, object>>(body, p).Compile();
                    break;
                }
            }
            s_Magic[type] = found;
            return found;
        }

        internal static bool Has(Object o, Magic m) => MagicOf(o.GetType())[(int)m] != null;

        internal static object Send(Object o, Magic m)
        {
            Func<object, object> f = MagicOf(o.GetType())[(int)m];
            if (f == null) return null;
            try { return f(o); }
            catch (Exception e) { Debug.LogException(e, o); return null; }
        }

        internal static Component Attach(GameObject go, Type type)
        {
            GameObject previous = Component.s_Attaching;
            Component.s_Attaching = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = go;
                go.m_Components.Add(c);
                if (c is MonoBehaviour mb) Registry.AddBehaviour(mb);
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_Attaching = previous; }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_Destroyed) throw new MissingReferenceException("The GameObject has been destroyed.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
            {
                Debug.LogError($"AddComponent: '{type}' is not a component that can be added.");
                return null;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning($"The component {type.Name} can't be added to '{go.name}' because it already holds one.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && go.GetComponent(r) == null && !r.IsAbstract && r != typeof(Transform)) AddComponent(go, r);
            Component c = Attach(go, type);
            if (c is MonoBehaviour mb && go.activeInHierarchy) Activate(mb);
            return c;
        }

        internal static void Activate(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (!mb.m_Awoken) { mb.m_Awoken = true; Send(mb, Magic.Awake); }
            if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled && !mb.m_Live) { mb.m_Live = true; Send(mb, Magic.OnEnable); }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            Coroutines.StopAll(mb);
            if (mb.m_Live) { mb.m_Live = false; Send(mb, Magic.OnDisable); }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled && !mb.m_Live) { mb.m_Live = true; Send(mb, Magic.OnEnable); }
            else if (!mb.m_Enabled && mb.m_Live) { mb.m_Live = false; Send(mb, Magic.OnDisable); }
        }

        // Called after a change that may have turned a hierarchy on or off (SetActive, SetParent).
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive) Walk(go, now);
        }

        static void Walk(GameObject go, bool active)
        {
            if (go.m_Destroyed || go.activeInHierarchy != active) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (active) { if (go.activeInHierarchy) Activate(mb); }
                else if (!go.activeInHierarchy) Deactivate(mb);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Walk(child.m_GameObject, active);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    Gather(go, all);
                    foreach (GameObject g in all)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is MonoBehaviour mb) Deactivate(mb);
                    foreach (GameObject g in all)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Send(mb, Magic.OnDestroy);
                    if (go.m_Destroyed) return;
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.m_Components) c.m_Destroyed = true;
                        g.m_Destroyed = true;
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour b)
                    {
                        Deactivate(b);
                        if (b.m_Awoken && !b.m_Destroyed) Send(b, Magic.OnDestroy);
                    }
                    comp.m_Destroyed = true;
                    comp.m_GameObject.m_Components.Remove(comp);
                    break;
                case ScriptableObject so:
                    Send(so, Magic.OnDisable);
                    Send(so, Magic.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Gather(child.m_GameObject, all);
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
