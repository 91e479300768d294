// Stand-in-only API (not part of Unity): the host program and tests drive the stand-in engine through this class.
// Start-up: RunStartupHooks for SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad,
// then build the scene, then RunStartupHooks(AfterSceneLoad); then call Frame(deltaTime) once per frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Folder Resources.Load reads (default: "Resources" beside the program).</summary>
        public static string ResourcesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        static string s_PrefsFile;

        /// <summary>The file PlayerPrefs are kept in between runs (the host's: beside the program); setting it reads the
        /// preferences saved there. Null (the default, and tests'): they live in memory only.</summary>
        public static string PlayerPrefsFile
        {
            get => s_PrefsFile;
            set { s_PrefsFile = value; PlayerPrefs.Load(value); }
        }

        /// <summary>True once Application.Quit was called; the host then stops its loop.</summary>
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        /// <summary>The thread the scene was started on (0: none since Reset): Resources answers on it alone, as Unity's
        /// main thread rule has it, so work a closed scene left running on other threads loads nothing into the next.</summary>
        internal static int s_MainThread;

        internal static void RequireMainThread(string api)
        {
            if (s_MainThread != 0 && Environment.CurrentManagedThreadId != s_MainThread)
                throw new UnityException(api + " can be called only on the main thread");
        }

        /// <summary>Raised at the end of Reset, so other stand-ins can clear their own static state.</summary>
        public static event Action AfterReset;

        static readonly System.Collections.Concurrent.ConcurrentQueue<Action> s_Posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();

        /// <summary>Runs `action` on the frame loop's thread in the next frame, before Update (work finished on
        /// another thread, such as web requests; the host's key events, which Unity's UI gets in the same frame).</summary>
        public static void Post(Action action) => s_Posted.Enqueue(action);

        /// <summary>
        /// Runs every static method marked [RuntimeInitializeOnLoadMethod(type)] in the loaded assemblies
        /// (the program's referenced assemblies are loaded first). For AfterSceneLoad it first raises
        /// SceneManager.sceneLoaded for the active scene, as the scene has just finished loading.
        /// </summary>
        public static void RunStartupHooks(RuntimeInitializeLoadType type)
        {
            s_MainThread = Environment.CurrentManagedThreadId;
            if (type == RuntimeInitializeLoadType.AfterSceneLoad)
                SceneManager.RaiseSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
            foreach (Assembly asm in GameAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null || attr.loadType != type || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }

        // Assemblies that use the engine, each after the assemblies it references.
        static List<Assembly> GameAssemblies()
        {
            var roots = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null) roots.Insert(0, entry);
            var ordered = new List<Assembly>();
            var seen = new HashSet<string>();
            foreach (Assembly a in roots) Visit(a, seen, ordered);
            string engine = typeof(EngineLoop).Assembly.GetName().Name;
            return ordered.FindAll(a => a.GetName().Name == engine || Array.Exists(a.GetReferencedAssemblies(), r => r.Name == engine));
        }

        static void Visit(Assembly asm, HashSet<string> seen, List<Assembly> ordered)
        {
            if (asm.IsDynamic || IsFramework(asm.GetName().Name) || !seen.Add(asm.GetName().Name)) return;
            foreach (AssemblyName r in asm.GetReferencedAssemblies())
            {
                if (IsFramework(r.Name) || seen.Contains(r.Name)) continue;
                try { Visit(Assembly.Load(r), seen, ordered); }
                catch (Exception e) when (e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException) { }
            }
            ordered.Add(asm);
        }

        static bool IsFramework(string name) =>
            name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
            || name == "mscorlib" || name == "netstandard" || name.StartsWith("xunit", StringComparison.Ordinal)
            || name.StartsWith("testhost", StringComparison.Ordinal);

        /// <summary>
        /// One frame: advances Time, calls Start on new behaviours, FixedUpdate at fixed steps (with physics),
        /// Update, coroutines, LateUpdate, end-of-frame coroutines, then destroys the objects due.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            RunStarts();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    Send(Magic.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    Coroutines.Step(Coroutines.Phase.Fixed);
                }
                finally { Time.s_InFixed = false; }
            }
            RunStarts();
            while (s_Posted.TryDequeue(out Action posted))
            {
                try { posted(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Send(Magic.Update);
            Coroutines.Step(Coroutines.Phase.Update);
            Send(Magic.LateUpdate);
            Coroutines.Step(Coroutines.Phase.EndOfFrame);
            DestroyDue();
            Registry.Compact();
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in Registry.s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Live || mb.m_Started) continue;
                mb.m_Started = true;
                if (Lifecycle.Send(mb, Magic.Start) is System.Collections.IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    mb.StartCoroutine(routine);
            }
        }

        static void Send(Magic magic)
        {
            foreach (MonoBehaviour mb in Registry.s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Live && mb.m_Started) Lifecycle.Send(mb, magic);
        }

        static void DestroyDue()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var due = Registry.s_PendingDestroy.FindAll(p => p.at <= Time.time);
                if (due.Count == 0) return;
                Registry.s_PendingDestroy.RemoveAll(p => p.at <= Time.time);
                foreach (var (obj, _) in due) Lifecycle.DestroyNow(obj);
            }
        }

        /// <summary>Destroys every object and clears the engine's static state, for a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Registry.s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) Lifecycle.DestroyNow(go);
            foreach (ScriptableObject so in Registry.s_ScriptableObjects.ToArray()) Lifecycle.DestroyNow(so);
            Registry.Clear();
            Resources.Reset();
            SceneManager.Reset();
            Time.Reset();
            Physics.Reset();
            PlayerPrefs.DeleteAll();
            Application.ResetEvents();
            QuitRequested = false;
            ExitCode = 0;
            s_MainThread = 0;
            AfterReset?.Invoke();
        }

        /// <summary>A prefab: a GameObject outside every scene that never runs; Instantiate makes live copies.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        /// <summary>Names a layer, as the project's layer settings do (LayerMask.NameToLayer finds it).</summary>
        public static void SetLayerName(int layer, string name) => LayerMask.SetName(layer, name);

        /// <summary>Makes `asset` (a prefab or any object made in code) what Resources.Load(path) returns. Assets loaded
        /// when it was asked for and missing (data read ahead of the scene) are read again, so their references resolve.</summary>
        public static void AddResource(string path, Object asset)
        {
            path = Resources.Normalize(path);
            Resources.s_Added[path] = asset;
            if (Resources.s_Missed.Remove(path)) Resources.s_Cache.Clear();
        }
    }
}
