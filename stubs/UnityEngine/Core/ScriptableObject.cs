// Stand-in for Unity's ScriptableObject: data asset objects, made by CreateInstance or loaded by Resources.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => CreateInstance(type, null);
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in asm.GetTypes())
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }

        // Makes the object, lets `load` fill its data (as an asset load does), then sends Awake and OnEnable.
        internal static ScriptableObject CreateInstance(Type type, Action<ScriptableObject> load)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            load?.Invoke(so);
            Registry.s_ScriptableObjects.Add(so);
            Lifecycle.Send(so, Magic.Awake);
            Lifecycle.Send(so, Magic.OnEnable);
            return so;
        }
    }
}
