using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The ordered list of the regions a player can join - the dropdown on the join screen, with the
    /// defaults a build picks until the player chooses one.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Region List", fileName = "Regions")]
    public sealed class RegionList : ScriptableObject
    {
        public const string ResourcePath = "Regions";
        public const string PrefRegion = "tellatia.region";

        [Serializable]
        public sealed class Region
        {
            [Tooltip("Stable key, saved in PlayerPrefs as the last region picked. Never rename a shipped id.")]
            public string id = "";
            [Tooltip("What the player sees: the dropdown, and \"Connecting to US-1\".")]
            public string displayName = "";
            [Tooltip("The gateway's host name or IP address. Only the log shows it.")]
            public string address = "";
            public ushort port = 7600;
            [Tooltip("Where a web build connects instead, when it differs: the gateway's WebRTC " +
                     "signaling host, over HTTPS from an HTTPS page. Empty: the same as address (a " +
                     "Nebula Cloud gateway serves both).")]
            public string webAddress = "";
            [Tooltip("The gateway's web port (NebulaConfig.WebPort, TCP) for web builds. 0: the same as " +
                     "port, which is Nebula's default.")]
            public ushort webPort;
            [Tooltip("The mesh behind this region accepts players who haven't signed in (AuthAnonymous). The join screen offers " +
                     "Play as guest here, and only in the Editor and development builds.")]
            public bool allowsGuests;
        }

        public List<Region> regions = new List<Region>();

        [Tooltip("The region a player build picks until the player chooses one.")]
        public string defaultRegion = "us-1";
        [Tooltip("The region the Editor picks until you choose one.")]
        public string editorDefaultRegion = "local";

        static RegionList _loaded;

        /// <summary>The host and port one build connects to: a native build uses address and port; a web
        /// build uses the web address and web port, falling back to those.</summary>
        public static (string, ushort) EndpointFor(Region region, bool webBuild)
        {
            if (region == null) return ("", (ushort)0);
            if (!webBuild) return (region.address, region.port);
            // Only the web address is trimmed; a native build gets address exactly as stored.
            var host = string.IsNullOrWhiteSpace(region.webAddress) ? region.address : region.webAddress.Trim();
            // 0 for the web port falls back to the native port.
            var port = region.webPort != 0 ? region.webPort : region.port;
            return (host, port);
        }

        /// <summary>True in a built web page.</summary>
        public static bool IsWebBuild => Application.platform == RuntimePlatform.WebGLPlayer;

        public static RegionList Load()
        {
            // Loaded once and then cached; if the resource is missing this stays null and a later
            // call tries again.
            if (_loaded == null) _loaded = Resources.Load<RegionList>(ResourcePath);
            return _loaded;
        }

        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (var i = 0; i < regions.Count; i++)
                if (regions[i] != null && string.Equals(regions[i].id, id, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public Region Find(string id)
        {
            var i = IndexOf(id);
            return i < 0 ? null : regions[i];
        }

        /// <summary>The region the join screen opens on: the saved one if it still exists, else the
        /// build's default, else the first in the list. -1 when the list is empty.</summary>
        public int InitialIndex(string savedId, bool isEditor)
        {
            if (regions.Count == 0) return -1;
            var i = IndexOf(savedId);
            // If the build's own default isn't in the list, the Editor falls back to the player
            // default before taking the first entry.
            if (i < 0) i = IndexOf(isEditor ? editorDefaultRegion : defaultRegion);
            if (i < 0) i = IndexOf(defaultRegion);
            // Returns 0 when nothing matches, so a non-empty list always opens on some region.
            return i >= 0 ? i : 0;
        }

        /// <summary>Every reason this list can't drive a join screen; empty when it's fine.</summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            // Ignoring case here lines up with IndexOf, which could otherwise never reach the
            // second of two ids that differ only by case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (regions.Count == 0) problems.Add("no regions");
            for (var i = 0; i < regions.Count; i++)
            {
                var r = regions[i];
                // A null entry skips all further checks for that slot.
                if (r == null) { problems.Add($"region {i} is empty"); continue; }
                if (string.IsNullOrWhiteSpace(r.id)) problems.Add($"region {i} has no id");
                else if (!seen.Add(r.id)) problems.Add($"duplicate region id '{r.id}'");
                if (string.IsNullOrWhiteSpace(r.displayName)) problems.Add($"region '{r.id}' has no display name");
                // A colon is refused so that a port can't be tucked into address; note this also
                // refuses IPv6 literals.
                if (string.IsNullOrWhiteSpace(r.address) || r.address.IndexOf(' ') >= 0 || r.address.IndexOf(':') >= 0)
                    problems.Add($"region '{r.id}' needs a host name or IP address without a port");
                if (r.port == 0) problems.Add($"region '{r.id}' has no port");
                if (!string.IsNullOrWhiteSpace(r.webAddress)
                    && (r.webAddress.IndexOf(' ') >= 0 || r.webAddress.IndexOf(':') >= 0 || r.webAddress.IndexOf('/') >= 0))
                    problems.Add($"region '{r.id}' needs a web address that's a host name, without a scheme or port");
            }
            // Both defaults are checked even though InitialIndex still falls back to the first
            // region without them.
            if (IndexOf(defaultRegion) < 0) problems.Add($"defaultRegion '{defaultRegion}' is not in the list");
            if (IndexOf(editorDefaultRegion) < 0) problems.Add($"editorDefaultRegion '{editorDefaultRegion}' is not in the list");
            return problems;
        }
    }
}
