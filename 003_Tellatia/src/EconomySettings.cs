using System;
using System.IO;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Which database the economy talks to and how.
    ///
    /// <para>While the Editor hosts the game, the worker uses the development database of the
    /// SpacetimeDB the Editor keeps running in the project (its status file lives under
    /// Library/SpacetimeDB). The command line or the environment can name another host, database and
    /// secret. <c>-tellatia-economy memory</c> keeps the tables in the worker's own memory instead,
    /// and so does a store the Editor reports it could not start.</para>
    /// </summary>
    public sealed class EconomySettings
    {
        public string Uri = LocalUri;
        public string Database = "tellatia-mesh";
        public string Secret = "tellatia-local-dev-worker-secret";
        public bool InMemory;
        public bool DevLoop;
        public string FallbackReason = "";

        /// <summary>The port the Editor keeps running its store on.</summary>
        public const int LocalPort = 3100;
        public static readonly string LocalUri = $"http://127.0.0.1:{LocalPort}";

        /// <summary>The database the worker uses while the Editor hosts the game.</summary>
        public const string DevDatabase = "tellatia-dev";
        /// <summary>
        /// This is the same name as the Database default.
        /// </summary>
        public const string MeshDatabase = "tellatia-mesh";

        /// <summary>The worker secret used for local development.</summary>
        public const string DevWorkerSecret = "tellatia-local-dev-worker-secret";

        /// <summary>
        /// How long a game should wait for a store before falling back to the in-memory one.
        /// </summary>
        public const float ConnectSeconds = 20f;

        public override string ToString() => InMemory ? "in-memory" : $"{Database} at {Uri}";

        /// <summary>The Editor's store: inside the project's Library folder.</summary>
        public static string LocalFolder(string projectRoot) => Path.Combine(projectRoot, "Library", "SpacetimeDB");

        /// <summary>The Editor's account of its own store.</summary>
        public static string DevLoopStatusFile(string projectRoot) =>
            Path.Combine(LocalFolder(projectRoot), "devloop-status.json");

        public static EconomySettings Resolve()
        {
            var settings = new EconomySettings();
            var bootstrap = NebulaBootstrap.Instance;
            // Only an Editor run hosting as MultiplayerHost counts as the dev loop. Built players
            // never do.
            settings.DevLoop = Application.isEditor && bootstrap != null &&
                               bootstrap.RunPlan.Player == EditorPlayer.MultiplayerHost;
            // The database the Editor keeps beside the project. Everything else is set explicitly.
            if (settings.DevLoop) settings.Database = DevDatabase;

            string mode = Arg("tellatia-economy", "TELLATIA_ECONOMY");
            // Each explicit value replaces the default. The database override comes after the
            // dev-loop choice, so an explicit database wins over DevDatabase.
            settings.Uri = Arg("tellatia-economy-uri", "TELLATIA_ECONOMY_URI") ?? settings.Uri;
            settings.Database = Arg("tellatia-economy-db", "TELLATIA_ECONOMY_DB") ?? settings.Database;
            settings.Secret = Arg("tellatia-economy-secret", "TELLATIA_ECONOMY_SECRET") ?? settings.Secret;

            // "memory" matches in any case. Any other mode value goes on to the store connection.
            if (string.Equals(mode, "memory", StringComparison.OrdinalIgnoreCase))
            {
                settings.InMemory = true;
                return settings;
            }

            // Hosted from the Editor with no store asked for explicitly: if the Editor's status file
            // says its store did not come up, fall back to the in-memory store rather than wait for a
            // connection that will not come.
            if (settings.DevLoop && mode == null &&
                TryReadDevLoopStatus(out var store) && !store.available)
            {
                settings.InMemory = true;
                settings.FallbackReason = $"the Editor could not start the local SpacetimeDB ({store.problem})";
            }
            return settings;
        }

        static string Arg(string arg, string env)
        {
            // The command line wins over the environment. An empty argument counts as absent.
            string value = CommandLine.Get(arg);
            if (string.IsNullOrEmpty(value)) value = Environment.GetEnvironmentVariable(env);
            // Empty becomes null, so the ?? in Resolve keeps the default.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// The Editor's account of its local SpacetimeDB: <c>{ available, at, uri, database, problem }</c>.
        /// Only a fresh account counts: a file left behind after the Editor stopped is older than two minutes.
        /// </summary>
        public static bool TryReadDevLoopStatus(out DevLoopStatus status)
        {
            status = null;
            try
            {
                string path = DevLoopStatusFile(EditorDevPaths.ProjectRoot(Application.dataPath));
                if (!File.Exists(path)) return false;
                status = JsonUtility.FromJson<DevLoopStatus>(File.ReadAllText(path));
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // For example, a status written 90 s ago (90,000 ms) counts, and one written 150 s
                // ago does not. A missing or zero "at" never counts.
                return status != null && now - status.at < 2 * 60 * 1000;
            }
            catch (Exception)
            {
                // An unreadable or malformed file counts as no status, so the worker tries the
                // store as usual.
                return false;
            }
        }

        [Serializable]
        public sealed class DevLoopStatus
        {
            /// <summary>
            /// JsonUtility maps JSON keys to these field names, so renaming a field stops it from
            /// being read.
            /// </summary>
            public bool available;
            public long at;
            public string uri = "";
            public string database = "";
            public string problem = "";
        }
    }
}
