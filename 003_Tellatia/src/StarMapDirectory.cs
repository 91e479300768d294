using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Tellatia
{
    /// <summary>What one search hit is about, which decides where it lands.</summary>
    public sealed class DirectoryEntry
    {
        public DirectoryKind Kind;
        public string Name;
        public string Caption;     // what kind of thing it is
        public string Where;       // its system (or planet) for the detail line
        public GalaxySystem System; // what to centre on
        public PlanetRef Planet;   // set for planets and landing zones
        public string ZoneId;      // set for landing zones
        public Vector2 Position;   // on the surface, for a zone

        internal string Lower;     // the name, normalised for the search below
        internal string SystemLower;
    }

    /// <summary>
    /// Searchable index over systems, planets and landing zones. Pure: no UI,
    /// no network, and constructible from a plain system list so the search
    /// can be tested without generating a galaxy.
    ///
    /// Systems and planets are indexed up front; landing zones materialise the
    /// procedural site index, which is expensive, so they are indexed lazily:
    /// the panel appears at once and fills in when the index is warm.
    /// </summary>
    public sealed class StarMapDirectory
    {
        public const int NoMatch = int.MaxValue;

        struct Hit
        {
            public DirectoryEntry Entry;
            public int Score;
            public float Near;
        }

        readonly List<DirectoryEntry> _entries = new List<DirectoryEntry>();
        readonly List<Hit> _hits = new List<Hit>();

        /// <summary>Rebuilt off the main thread and published in one
        /// reference store; null until it lands.</summary>
        volatile List<DirectoryEntry> _zones;
        int _indexing;
        object _built;

        static StarMapDirectory s_Shared;
        /// <summary>The index both maps share: gathered once for the session,
        /// rebuilt only when the galaxy under it is regenerated (which is the
        /// only thing that can change a landing zone's id or position).</summary>
        public static StarMapDirectory Shared
        {
            get
            {
                var systems = Galaxy.Systems;
                // A regenerated system list replaces the whole index, including any landing zones
                // already gathered.
                if (s_Shared == null || !ReferenceEquals(s_Shared._built, systems))
                {
                    s_Shared = new StarMapDirectory(systems);
                }
                return s_Shared;
            }
        }
        public IReadOnlyList<DirectoryEntry> Entries => _entries;
        public bool LocationsReady { get; private set; }

        public StarMapDirectory(IReadOnlyList<GalaxySystem> systems)
        {
            _built = systems;
            foreach (var s in systems)
            {
                Add(new DirectoryEntry { Kind = DirectoryKind.System, Name = s.Name, System = s, Where = "", Caption = string.Format(CultureInfo.InvariantCulture, "Class {0} star", s.Star.Class) });
                foreach (var p in s.Planets)
                {
                    // "Polaris III" says its own system in its name.
                    Add(new DirectoryEntry
                    {
                        Kind = DirectoryKind.Planet, Name = p.Name, System = s, Planet = p.Ref, Where = p.Name.StartsWith(s.Name, StringComparison.Ordinal) ? "" : s.Name,
                        Caption = StarMapText.ArchetypeName(p.Archetype)
                    });
                }
            }
        }

        void Add(DirectoryEntry e)
        {
            e.Lower = Normalize(e.Name);
            e.SystemLower = e.System != null ? Normalize(e.System.Name) : "";
            _entries.Add(e);
        }

        /// <summary>Gather the landing zones on a worker thread; Poll publishes
        /// them on the main thread.</summary>
        public void StartIndexing()
        {
            // Only the first call starts a worker; this instance never resets the flag, so it
            // indexes once.
            if (Interlocked.Exchange(ref _indexing, 1) != 0)
            {
                return;
            }
            // The planet list is copied on the main thread, so the worker never reads Galaxy
            // statics.
            var planets = new List<GalaxyPlanet>(Galaxy.Planets);
            Task.Run(() =>
            {
                try
                {
                    _zones = GatherZones(planets);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    // On failure an empty list is published, so Poll still completes and search
                    // runs without zones.
                    _zones = new List<DirectoryEntry>();
                }
            });
        }

        /// <summary>Thread-safe: no Unity API, no Galaxy statics.</summary>
        public static List<DirectoryEntry> GatherZones(IReadOnlyList<GalaxyPlanet> planets)
        {
            var list = new List<DirectoryEntry>();
            foreach (var p in planets)
            {
                var planet = p.Ref;
                var where = p.Name;
                foreach (var z in SystemLayout.ZonesOf(planet))
                {
                    var entry = new DirectoryEntry
                        { Kind = DirectoryKind.LandingZone, Name = z.DisplayName, System = p.System, Planet = planet, ZoneId = z.Id, Position = z.Position, Where = where, Caption = ZoneCaption(z) };
                    // SystemLower is left unset here, so zones never match by system name.
                    entry.Lower = Normalize(entry.Name);
                    list.Add(entry);
                }
            }
            return list;
        }

        public static string ZoneCaption(LandingZone z)
            => PlanetMapData.KindName(PlanetMapData.KindOf(z.Settlement != null ? z.Settlement.LocationKind : z.Location.Kind));

        /// <summary>
        /// Fold the background index in if it has landed: true exactly once,
        /// when a search should be recomputed. Returns false while indexing or
        /// after the zones are already in.
        /// </summary>
        public bool Poll()
        {
            if (LocationsReady)
            {
                return false;
            }
            // The volatile read is taken once so the null test and the AddRange see the same list.
            var gathered = _zones;
            if (gathered == null)
            {
                return false;
            }
            _entries.AddRange(gathered);
            LocationsReady = true;
            return true;
        }

        /// <summary>
        /// Synchronous catch-up for callers that cannot wait a frame: gathers
        /// the zones now unless the background worker already has, and folds
        /// them in.
        /// </summary>
        public void IndexNow()
        {
            if (LocationsReady)
            {
                return;
            }
            if (_zones == null)
            {
                _zones = GatherZones(new List<GalaxyPlanet>(Galaxy.Planets));
            }
            // Marks indexing as started, so a later StartIndexing does not launch a worker.
            _indexing = 1;
            Poll();
        }

        /// <summary>
        /// Matches for <paramref name="query"/>, best first, capped at
        /// <paramref name="max"/>; the result is the total match count so the
        /// panel can say "12 of 430". An empty query lists the filter's kind
        /// by how near it is to the context.
        /// </summary>
        public int Search(string query, DirectoryFilter filter, StarMapContext context,
            List<DirectoryEntry> into, int max)
        {
            into.Clear();
            _hits.Clear();
            string q = Normalize(query);
            var here = context != null ? context.System : null;

            foreach (var e in _entries)
            {
                if (!Passes(e.Kind, filter))
                {
                    continue;
                }
                // An empty query ranks by closeness to the context instead of by text.
                int score = q.Length == 0 ? EmptyScore(e, context) : Score(q, e.Lower);
                if (score == NoMatch && e.Kind == DirectoryKind.Planet && e.System != null)
                {
                    // A planet also answers to its system's name, ranked after
                    // the direct matches.
                    int system = Score(q, e.SystemLower);
                    // Only exact, prefix, word-start and substring matches on the system name
                    // count; a subsequence hit does not. E.g. a prefix match gives 600 + 100 =
                    // 700.
                    if (system <= 300)
                    {
                        score = 600 + system;
                    }
                }
                if (score == NoMatch)
                {
                    continue;
                }
                _hits.Add(new Hit { Entry = e, Score = score, Near = Nearness(e, context, here) });
            }

            _hits.Sort(s_Order);
            for (int i = 0; i < _hits.Count && into.Count < max; i++)
            {
                into.Add(_hits[i].Entry);
            }
            // The total counts every hit, not just the ones copied into the list, up to max.
            return _hits.Count;
        }

        static bool Passes(DirectoryKind kind, DirectoryFilter filter)
        {
            switch (filter)
            {
                case DirectoryFilter.Systems: return kind == DirectoryKind.System;
                case DirectoryFilter.Planets: return kind == DirectoryKind.Planet;
                case DirectoryFilter.LandingZones: return kind == DirectoryKind.LandingZone;
                default: return true;
            }
        }

        /// <summary>
        /// Ranking for an empty query: your system, its planets, zones on your
        /// planet, zones in your system, systems a jump away, then the other
        /// systems and planets. Zones in other systems are left out.
        /// </summary>
        static int EmptyScore(DirectoryEntry e, StarMapContext c)
        {
            var here = c != null ? c.System : null;
            switch (e.Kind)
            {
                case DirectoryKind.System:
                    return e.System == here ? 0 : JumpRules.CanJump(here, e.System) ? 20 : 40;
                case DirectoryKind.Planet:
                    return e.System != here ? 50 : 10;
                default:
                    if (c != null && c.Planet.IsValid && e.Planet == c.Planet) return 30;
                    // With no context, here is null, so zones count as in this system only if they
                    // have no system.
                    return e.System != here ? NoMatch : 35;
            }
        }

        static float Nearness(DirectoryEntry e, StarMapContext c, GalaxySystem here)
        {
            float fly = here != null && e.System != null ? here.DistanceTo(e.System) : 0f;
            if (e.Kind == DirectoryKind.LandingZone)
            {
                // Zones on your own planet are scaled by 1e-6 so even far ones sort before any
                // zone reached by flying.
                return c != null && c.HasPosition && e.Planet == c.Planet
                    ? Vector2.Distance(c.Position, e.Position) * 1e-6f
                    : fly + 0.5f + e.Planet.Orbit * 0.01f;
            }
            return e.Kind == DirectoryKind.Planet ? fly + e.Planet.Orbit * 0.01f : fly;
        }

        /// <summary>Lower is better; NoMatch is none.</summary>
        public static int Score(string query, string name)
        {
            if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(name))
            {
                return NoMatch;
            }
            if (name == query)
            {
                return 0;
            }
            if (name.StartsWith(query, StringComparison.Ordinal))
            {
                return 100;
            }

            int at = name.IndexOf(query, StringComparison.Ordinal);
            // at == 0 would have been a prefix, so a hit here always has a character before it.
            if (at > 0)
            {
                // A substring at a word start ranks with a prefix; one only
                // found inside a word ranks lower.
                int first = at;
                while (first >= 0)
                {
                    if (name[first - 1] == ' ')
                    {
                        return 100;
                    }
                    // Scans every later occurrence; any one at a word start raises the rank to
                    // 100.
                    first = first + 1 < name.Length ? name.IndexOf(query, first + 1, StringComparison.Ordinal) : -1;
                }
                // The penalty grows with how far in the first hit lies, capped at 99, so this
                // range stays within 300 to 399.
                return 300 + Math.Min(99, at);
            }

            // A subsequence in order, for misspellings and second thoughts.
            // Queries shorter than three characters never reach it.
            if (query.Length < 3)
            {
                return NoMatch;
            }
            int gaps = 0, qi = 0, prev = -1;
            for (int i = 0; i < name.Length && qi < query.Length; i++)
            {
                if (name[i] == query[qi])
                {
                    if (prev >= 0)
                    {
                        gaps += i - prev - 1;
                    }
                    else if (i > 0 && name[i - 1] != ' ')
                    {
                        // A first match inside a word costs its whole offset; e.g. matching from
                        // index 4 adds 4.
                        gaps += i;               // had to start inside a word
                    }
                    prev = i;
                    qi++;
                }
            }
            // Drops matches spread more thinly than the name's own length.
            if (qi < query.Length || gaps > name.Length)
            {
                return NoMatch;
            }
            // Capped at 599, so a subsequence match always ranks below a substring match.
            return 400 + Math.Min(199, gaps);
        }

        /// <summary>Lower-case, with spaces, hyphens, underscores and tabs
        /// collapsed to single spaces between words: the query is typed, the
        /// name is read, and the pair must agree on everything that is not the
        /// name itself.</summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var sb = new System.Text.StringBuilder(text.Length);
            bool gap = false;
            foreach (char ch in text)
            {
                if (ch == ' ' || ch == '-' || ch == '_' || ch == '\t')
                {
                    // Leading separators are dropped, and trailing ones add nothing because the
                    // space is only written before the next word.
                    gap = sb.Length > 0;
                    continue;
                }
                if (gap)
                {
                    sb.Append(' ');
                    gap = false;
                }
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        static readonly Comparison<Hit> s_Order = (a, b) =>
        {
            int c = a.Score.CompareTo(b.Score);
            if (c != 0) return c;
            // Equal scores sort by kind in its enum order, then by nearness, then by name, so the
            // order is fully determined.
            c = ((byte)a.Entry.Kind).CompareTo((byte)b.Entry.Kind);
            if (c != 0) return c;
            c = a.Near.CompareTo(b.Near);
            return c != 0 ? c : string.CompareOrdinal(a.Entry.Name, b.Entry.Name);
        };
    }
}
