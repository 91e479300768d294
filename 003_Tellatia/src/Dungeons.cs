/*
 * Maps dungeon runs to and from string keys and resolves what a run needs: the interior prefab
 * loaded from Resources, its location blocks, the host location with its entrance, and the run's
 * saved object state. A run's scope key has the form "dungeon/<variant>/<locationId>|<party>".
 * TryParse accepts a key only if DungeonRun.ScopeKey rebuilds exactly the same string. Loaded
 * content and resolved blocks are cached in static dictionaries, which Unity empties at subsystem
 * registration and Invalidate empties on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    public static class Dungeons
    {
        public const string TemplatePrefix = "dungeon/";
        public const string PartId         = "interior";
        public const string ContentFolder  = "Dungeons";
        public const float  ResetMinutes   = 10f;
        public const float  RefreshSeconds = 30f;
        /// <summary>
        /// 10 minutes times 60000 gives 600000 milliseconds.
        /// </summary>
        public static long  ResetMs => (long)Math.Round(ResetMinutes * 60000.0);

        public const string CrewPartyPrefix = "crew:";
        public const string SoloPartyPrefix = "solo:";
        const char KeySeparator = '|';

        public static string TemplateIdOf(string variant) => TemplatePrefix + variant;
        /// <summary>
        /// Accepts only the prefix followed by a non-empty name that holds no further slash.
        /// "dungeon/crypt" gives "crypt", while "dungeon/" and "dungeon/a/b" give null.
        /// </summary>
        public static string VariantOf(string templateId)
            => templateId != null
               && templateId.StartsWith(TemplatePrefix, StringComparison.Ordinal)
               && templateId.Length > TemplatePrefix.Length
               && templateId.IndexOf('/', TemplatePrefix.Length) < 0
               ? templateId.Substring(TemplatePrefix.Length) : null;
        public static string ContentResourceOf(string variant)
            => "Dungeons/" + variant;
        /// <summary>
        /// A null or empty crew id makes the party private to one identity. Otherwise every member
        /// of the crew gets the same party string.
        /// </summary>
        public static string PartyOf(string crewId, string identity)
            => string.IsNullOrEmpty(crewId) ? SoloPartyPrefix + identity : CrewPartyPrefix + crewId;
        public static string KeyOf(string locationId, string party)
            => locationId + KeySeparator + party;

        /// <summary>
        /// Splits at the first slash after the prefix and at the first separator after that slash,
        /// so the variant cannot hold a slash and the location id cannot hold a separator. Variant,
        /// location and party must all be non-empty. Example: "dungeon/crypt/loc7|solo:ab" gives
        /// variant "crypt", location "loc7" and party "solo:ab".
        /// </summary>
        public static bool TryParse(string scopeKey, out DungeonRun run)
        {
            run = default;
            if (scopeKey == null || !scopeKey.StartsWith(TemplatePrefix, StringComparison.Ordinal))
                return false;
            var slash = scopeKey.IndexOf('/', TemplatePrefix.Length);
            if (slash <= TemplatePrefix.Length) return false;
            var pipe = scopeKey.IndexOf(KeySeparator, slash + 1);
            if (pipe <= slash + 1 || pipe == scopeKey.Length - 1) return false;
            var variant = scopeKey.Substring(TemplatePrefix.Length, slash - TemplatePrefix.Length);
            var locationId = scopeKey.Substring(slash + 1, pipe - slash - 1);
            var party = scopeKey.Substring(pipe + 1);
            // A second separator in the party would not round-trip, so it is rejected here.
            if (party.IndexOf(KeySeparator) >= 0) return false;
            run = new DungeonRun(variant, locationId, party);
            // Returns false when the rebuilt key differs from the input, although run has already
            // been assigned by then.
            return run.ScopeKey == scopeKey;
        }
        public static bool IsRun(string scopeKey) => TryParse(scopeKey, out _);

        static readonly Dictionary<string, GameObject>    Contents    = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, LocationBlocks> BlocksByRun = new Dictionary<string, LocationBlocks>();

        /// <summary>
        /// Unity calls this at subsystem registration before scenes load, so both caches start
        /// empty in each play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Contents.Clear();
            BlocksByRun.Clear();
        }

        public static void Invalidate() => ResetStatics();

        public static GameObject ContentOf(string variant)
        {
            if (string.IsNullOrEmpty(variant)) return null;
            // The Unity null check also treats destroyed objects as missing. A cached null never
            // returns early, so a missing resource is looked up again on every call.
            if (Contents.TryGetValue(variant, out var found) && found != null) return found;
            found = Resources.Load<GameObject>(ContentResourceOf(variant));
            // Stores the result even when it is null.
            Contents[variant] = found;
            return found;
        }
        public static DungeonInterior InteriorOf(string variant)
        {
            var content = ContentOf(variant);
            return content != null ? content.GetComponent<DungeonInterior>() : null;
        }
        public static LocationBlocks BlocksOf(DungeonRun run)
        {
            if (!run.IsValid) return LocationBlocks.Empty;
            // Results are cached by ScopeKey, including Empty when the content is missing. Content
            // added later therefore needs Invalidate. Invalid runs return Empty without being
            // cached.
            if (BlocksByRun.TryGetValue(run.ScopeKey, out var cached)) return cached;
            var content = ContentOf(run.Variant);
            // Resolves with an identity position mapping and identity rotation, so the blocks stay
            // in the interior prefab's own space.
            var blocks = content != null
                ? LocationBlocks.Resolve(content, p => p, Quaternion.identity, run.LocationId, false)
                : LocationBlocks.Empty;
            BlocksByRun[run.ScopeKey] = blocks;
            return blocks;
        }

        public static PlacedLocation HostOf(in DungeonRun run) => Locations.Find(run.LocationId);
        public static string HostScopeOf(in DungeonRun run) => HostOf(run)?.ScopeKey ?? "";

        public static DungeonEntrance EntranceOf(PlacedLocation location)
            => location != null && location.Prefab != null
               ? location.Prefab.GetComponentInChildren<DungeonEntrance>(true) : null;

        /// <summary>
        /// Carries the entrance's OutsidePoint from entrance-local space into the host prefab
        /// root's space, then to absolute coordinates through the host's placement. When the host
        /// exists but has no entrance, hostScope is still filled even though the method returns
        /// false.
        /// </summary>
        public static bool TryOutside(in DungeonRun run, out string hostScope,
                                      out Vector3 absolute, out float yaw)
        {
            var host = HostOf(run);
            var entrance = EntranceOf(host);
            hostScope = host?.ScopeKey ?? "";
            absolute = default; yaw = 0f;
            if (host == null || entrance == null) return false;

            var assetRoot = host.Prefab.transform;
            var offset = assetRoot.InverseTransformPoint(entrance.transform.TransformPoint(entrance.OutsidePoint));
            absolute = host.PrefabToAbsolute(offset);
            // Yaw is the host heading, plus the entrance's world yaw relative to the prefab root,
            // plus OutsideYaw. Heading 90, entrance 30, OutsideYaw 180 and root 0 give 300.
            yaw = host.Heading + entrance.transform.eulerAngles.y + entrance.OutsideYaw - assetRoot.eulerAngles.y;
            return true;
        }

        /// <summary>
        /// Null when the run is invalid or the chunk state holds no entry for the object id derived
        /// from the run's scope key.
        /// </summary>
        public static Nebula.World.ObjectState? StateOf(in DungeonRun run)
            => run.IsValid && Nebula.World.ChunkState.TryGet(run.ContainerId, ScavCampRules.ObjectIdOf(run.ScopeKey),
                                                             out var state)
               ? state : (Nebula.World.ObjectState?)null;
        /// <summary>
        /// A missing state reaches ScavCampRules as null, together with the current time in
        /// milliseconds.
        /// </summary>
        public static bool IsCleared(in DungeonRun run)
            => ScavCampRules.IsCleared(StateOf(run), Nebula.World.ChunkState.NowUnixMs);

        public static PlanetBiome BiomeOf(string scopeKey)
            => TryParse(scopeKey, out var run) ? InteriorOf(run.Variant)?.Biome : null;

        /// <summary>
        /// Any style other than Cave reads as bunker.
        /// </summary>
        public static string NounOf(DungeonStyle style)
            => style == DungeonStyle.Cave ? DungeonText.CaveNoun : DungeonText.BunkerNoun;
        /// <summary>
        /// Falls back to Bunker when the interior prefab or its DungeonInterior component is
        /// missing.
        /// </summary>
        public static DungeonStyle StyleOf(in DungeonRun run)
            => InteriorOf(run.Variant)?.Style ?? DungeonStyle.Bunker;

        internal static string Minutes(double minutes)
        {
            // Rounds up with a floor of one. 0.2 gives "1 minute", 2.5 gives "3 minutes" and 10
            // gives "10 minutes"; zero or negative input also gives "1 minute".
            var n = Math.Max(1, (int)Math.Ceiling(minutes));
            return n == 1 ? "1 minute" : string.Format(CultureInfo.InvariantCulture, "{0} minutes", n);
        }
    }
}
