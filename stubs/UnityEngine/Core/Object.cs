// Stand-in for Unity's Object: base of engine objects, with Unity's null rule (a destroyed object == null).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_NextId;
        /// <summary>
        /// Instance IDs here count up from 1 for every object. Unity gives objects created at
        /// runtime negative instance IDs.
        /// </summary>
        int m_InstanceId = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value; else m_Name = value ?? ""; }
        }

        public int GetInstanceID() => m_InstanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceId;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Copy for Instantiate of a non-GameObject asset (materials, meshes, scriptable objects...).
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceId = ++s_NextId;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, true, new Pose(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, true, new Pose(position, rotation));
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            Registry.s_PendingDestroy.Add((obj, Time.time + Mathf.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so an asset is destroyed either way.
        /// Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Lifecycle.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // This stub moves the root of any child's hierarchy. Unity's DontDestroyOnLoad only
            // acts on root GameObjects, or components on them, and does nothing for a child.
            go.transform.root.gameObject.m_Scene = SceneManager.s_DontDestroyScene;
        }

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = Registry.Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
        /// <summary>
        /// This stub ignores sortMode, so results are never sorted by instance ID. Unity sorts them
        /// when the mode is InstanceID.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) =>
            Registry.Find<Object>(false, false).FindAll(type.IsInstanceOfType).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> found = Registry.Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            return found.Count > 0 ? found[0] : null;
        }
    }
}
