// Stand-in for Unity's Application: a running (non-editor) player on this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed names here; Unity takes both names from the project's Player settings.
        /// </summary>
        public static string productName => "Tellatia";
        public static string companyName => "Tellatia";

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), companyName, productName)).FullName;

        // No browser here: the address is written to the log.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => Quit(0);
        /// <summary>
        /// Here a repeated call does nothing, and quitting only sets flags for the host; Unity's
        /// player ends the process.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (EngineLoop.QuitRequested) return;
            EngineLoop.QuitRequested = true;
            EngineLoop.ExitCode = exitCode;
            foreach (MonoBehaviour mb in Registry.s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken) Lifecycle.Send(mb, Magic.OnApplicationQuit);
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
        internal static void ResetEvents() { logMessageReceived = null; quitting = null; }
    }
}
