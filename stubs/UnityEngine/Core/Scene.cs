// Stand-in for Unity's SceneManagement: scenes (the loaded one, created ones, DontDestroyOnLoad) and sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0 && SceneManager.s_Scenes.ContainsKey(m_Handle);
        public string name => SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) ? s.name : null;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in Registry.s_GameObjects)
                if (!go.m_Destroyed && go.transform.m_Parent == null && !go.m_IsAsset && go.m_Scene.m_Handle == m_Handle) roots.Add(go);
            return roots.ToArray();
        }

        public PhysicsScene GetPhysicsScene() =>
            new PhysicsScene { m_Handle = SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) ? s.physics : 0 };

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, (string name, int physics)> s_Scenes = new Dictionary<int, (string, int)>();
        internal static Scene s_ActiveScene, s_DontDestroyScene;
        static int s_NextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => Reset();

        // Fresh state: the main scene (default physics scene 0) and the DontDestroyOnLoad scene.
        internal static void Reset()
        {
            s_Scenes.Clear();
            s_NextHandle = 0;
            sceneLoaded = null;
            s_ActiveScene = Add("Main", 0);
            s_DontDestroyScene = Add("DontDestroyOnLoad", 0);
        }

        static Scene Add(string name, int physics)
        {
            var scene = new Scene { m_Handle = ++s_NextHandle };
            s_Scenes[scene.m_Handle] = (name, physics);
            return scene;
        }

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        public static Scene GetActiveScene() => s_ActiveScene;

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, new CreateSceneParameters(LocalPhysicsMode.None));
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            Scene scene = Add(sceneName, 0);
            // Only the Physics3D flag gives a scene its own physics handle here. Physics2D is
            // ignored, while Unity creates a local 2D physics scene for it.
            if (parameters.localPhysicsMode.HasFlag(LocalPhysicsMode.Physics3D)) s_Scenes[scene.m_Handle] = (sceneName, scene.m_Handle);
            return scene;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.m_Parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            // This stub does not check the target scene. Unity throws an ArgumentException when
            // the scene is not valid or not loaded.
            go.m_Scene = scene;
        }

    }
}
