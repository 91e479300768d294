// Stand-in for Nebula's process-wide runtime: command line, roles, config, log, network time, profiler and small helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Nebula
{
    /// <summary>The process's arguments. Names are given without the leading dash: Has("nebula-bot") matches "-nebula-bot".</summary>
    public static class CommandLine
    {
        static string[] _args;

        /// <summary>Stand-in only: the host or a test sets the arguments; null goes back to the process's own.</summary>
        public static void Set(string[] args) => _args = args;

        static string[] Args => _args ?? Environment.GetCommandLineArgs();

        static int IndexOf(string name)
        {
            string[] args = Args;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == null || !a.StartsWith("-")) continue;
                string bare = a.TrimStart('-');
                int eq = bare.IndexOf('=');
                if (eq >= 0) bare = bare.Substring(0, eq);
                if (string.Equals(bare, name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public static bool Has(string name) => IndexOf(name) >= 0;

        /// <summary>The value after the flag ("-name value" or "-name=value"); null when absent or given without a value.</summary>
        public static string Get(string name)
        {
            int i = IndexOf(name);
            if (i < 0) return null;
            string[] args = Args;
            int eq = args[i].IndexOf('=');
            if (eq >= 0) return args[i].Substring(eq + 1);
            if (i + 1 >= args.Length) return null;
            string next = args[i + 1];
            // A following flag is not a value; a negative number is.
            if (next.StartsWith("-") && !double.TryParse(next, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _)) return null;
            return next;
        }

        public static string Get(string name, string fallback)
        {
            string value = Get(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>Every value of a flag that may be given more than once ("-name a -name=b").</summary>
        public static List<string> GetAll(string name)
        {
            List<string> values = new List<string>();
            string[] args = Args;
            for (int i = 0; i < args.Length; i++)
            {
                string bare = args[i] != null && args[i].StartsWith("-") ? args[i].TrimStart('-') : null;
                int eq = bare != null ? bare.IndexOf('=') : -1;
                if (bare == null || !string.Equals(eq >= 0 ? bare.Substring(0, eq) : bare, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (eq >= 0) values.Add(bare.Substring(eq + 1));
                else if (i + 1 < args.Length) values.Add(args[++i]);
            }
            return values;
        }
    }

    /// <summary>Nebula's log, written into the engine's log.</summary>
    public static class NebulaLog
    {
        public static void Info(string message) => Debug.Log(message);
        public static void Warn(string message) => Debug.LogWarning(message);
        public static void Error(string message) => Debug.LogError(message);
    }

    /// <summary>The roles of this process. A host is both server and client (the default).</summary>
    public static class NebulaRuntime
    {
        static bool _rolesSet;
        static bool _server, _client;

        public static bool IsServer { get { ReadRoles(); return _server; } }
        public static bool IsClient { get { ReadRoles(); return _client; } }

        /// <summary>Set by the bootstrap once it is configured; null until then.</summary>
        public static NebulaConfig Config { get; set; }

        /// <summary>Stand-in only: fixes the roles; otherwise -nebula-server (server only) or
        /// -nebula-client (client only) on the command line, else a host.</summary>
        public static void SetRoles(bool server, bool client)
        {
            _server = server;
            _client = client;
            _rolesSet = true;
        }

        static void ReadRoles()
        {
            if (_rolesSet) return;
            bool serverOnly = CommandLine.Has("nebula-server"), clientOnly = CommandLine.Has("nebula-client");
            SetRoles(!clientOnly || serverOnly, !serverOnly || clientOnly);
        }

        /// <summary>Stand-in only: forgets roles and config so the next session reads them anew.</summary>
        public static void Reset()
        {
            _rolesSet = false;
            Config = null;
        }
    }

    /// <summary>The project's Nebula settings (Resources/NebulaConfig).</summary>
    public class NebulaConfig : ScriptableObject
    {
        public List<GameObject> NetworkPrefabs = new List<GameObject>();

        /// <summary>Issuers whose sign-in tokens the gateway accepts, split on commas and spaces.</summary>
        public string AuthIssuers = "";

        /// <summary>The aud a sign-in token must carry for the gateway to accept it.</summary>
        public string AuthAudience = "";

        public static NebulaConfig Load() => Resources.Load<NebulaConfig>("NebulaConfig");
    }

    /// <summary>The network clock: 60 ticks a second.</summary>
    public static class NetworkTime
    {
        public const int TickRate = 60;

        public static uint Tick { get; internal set; }

        /// <summary>The tick a client renders at; in one process that is the current tick.</summary>
        public static double RenderTick => Tick;
    }

    /// <summary>How the editor runs the game.</summary>
    public enum EditorPlayer { Standalone, MultiplayerHost, Server, Client }

    public sealed class RunPlan
    {
        public EditorPlayer Player;
    }

    /// <summary>Paths of an editor run.</summary>
    public static class EditorDevPaths
    {
        /// <summary>The project folder: the parent of the data path (…/Assets).</summary>
        public static string ProjectRoot(string dataPath) =>
            Path.GetDirectoryName(Path.GetFullPath(dataPath).TrimEnd('/', '\\')) ?? dataPath;
    }

    /// <summary>Named timing sections.</summary>
    public static class NebulaProfiler
    {
        static readonly Dictionary<string, ProfileSection> Sections = new Dictionary<string, ProfileSection>();

        public static ProfileSection Section(string name)
        {
            if (!Sections.TryGetValue(name, out ProfileSection section))
                Sections[name] = section = new ProfileSection(name);
            return section;
        }
    }

    public sealed class ProfileSection
    {
        readonly Stopwatch _watch = new Stopwatch();
        public readonly string Name;
        public int Count { get; private set; }

        internal ProfileSection(string name) { Name = name; }

        public void Begin() => _watch.Start();

        public void End()
        {
            _watch.Stop();
            Count++;
        }

        public double TotalMilliseconds => _watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>The on-screen worker overlay: a colour per worker.</summary>
    public sealed class NebulaDebugOverlay : MonoBehaviour
    {
        static readonly Color[] Palette =
        {
            new Color(0.35f, 0.75f, 1f), new Color(1f, 0.6f, 0.25f), new Color(0.5f, 1f, 0.45f),
            new Color(1f, 0.4f, 0.7f), new Color(0.8f, 0.7f, 1f), new Color(1f, 0.95f, 0.4f),
        };

        public bool Visible { get; set; }

        public static Color ColorForWorker(ushort workerIndex) =>
            workerIndex == ushort.MaxValue ? Color.white : Palette[workerIndex % Palette.Length];
    }

    /// <summary>Hooks into entity lifetimes.</summary>
    public static class NebulaLifecycle
    {
        /// <summary>Whether a retiring scope may discard an entity (null: every entity is kept).</summary>
        public static Func<NetworkIdentity, bool> DiscardOnRetire;
    }

    /// <summary>Scope key helpers.</summary>
    public static class ScopeKeys
    {
        /// <summary>A stable 64-bit hash of a key (FNV-1a over its UTF-8 bytes).</summary>
        public static ulong Hash(string key)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? ""))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }
}
