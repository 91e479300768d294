using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Nebula.Runtime;

namespace Tellatia
{
    // The jump graph on top of Galaxy: which systems a ship can reach, and the shortest route when it can't
    // reach directly. One rule decides an edge (CanJump below); the route search is stable about everything
    // else.
    //
    // The range is the only rule: a star inside it is one jump away, a point outside it is out of reach.
    // A point already reached is left with no jump to make. Nothing here knows about save or the UI.
    //
    // The search minimises jumps first and, for equal counts, the summed distance of the jumps, so a flight
    // does not go a long way around when an equally short chain of nearer jumps exists.
    public static class JumpRules
    {
        // What one jump reaches: a sphere of this radius around the start, one number for every star.
        public const float JumpRange = 60f;

        // How many seconds of warp one unit of distance takes.
        public const float SecondsPerLightYear = 3f;

        // The range of a start: JumpRange. Per point so the router's question is always "can one jump from this
        // point to that one".
        public static float RangeOf(GalaxySystem from) => JumpRange;

        // The scale of a start: SecondsPerLightYear, and likewise per point.
        public static float SecondsPerLightYearOf(GalaxySystem from) => SecondsPerLightYear;

        // The warp seconds of one jump between two points: how far apart the two are, in the start's scale.
        // Zero for the same point or no point.
        public static float WarpSeconds(GalaxySystem from, GalaxySystem to)
        {
            if (from == null || to == null || from == to) return 0f;
            return from.DistanceTo(to) * SecondsPerLightYearOf(from);
        }

        // The warp seconds of the whole shortest route: the legs between consecutive hops, each measured in
        // the scale of the point it starts at. -1 when there is no route at all.
        public static float RouteWarpSeconds(GalaxySystem from, GalaxySystem to)
        {
            List<GalaxySystem> route = Route(from, to);
            if (route == null) return -1f;
            float seconds = 0f;
            // The route omits `from`, so the first leg is measured from `from` itself. A route [B,
            // C] sums from→B and B→C.
            GalaxySystem last = from;
            foreach (GalaxySystem hop in route)
            {
                seconds += WarpSeconds(last, hop);
                last = hop;
            }
            return seconds;
        }

        // Whether a point can jump to a star: the range rule nothing else decides. No jump to nothing and
        // none to itself.
        public static bool CanJump(GalaxySystem from, GalaxySystem to)
        {
            return from != null && to != null
                && from != to
                && from.DistanceTo(to) <= RangeOf(from);
        }

        // The stars one jump reaches, nearest first. Cached for stars of the current chart.
        public static IReadOnlyList<GalaxySystem> Reachable(GalaxySystem from)
        {
            if (from == null) return Array.Empty<GalaxySystem>();
            Graph graph = Current;
            // Only a star sitting at its own index in the cached chart gets the cached list. Any
            // other star is measured against the chart afresh, so it never reads another star's
            // neighbours.
            if (from.Index >= 0 && from.Index < graph.Neighbours.Length && graph.Systems[from.Index] == from)
                return graph.Neighbours[from.Index];
            return Neighbours(from, graph.Systems);
        }

        // The shortest route to a star: the hops after `from`, in order, ending at `to`. Empty when they are
        // the same star, null when there is no route at all. Stable: ties break on distance then system order
        // at every hop, so the picked route is the same every time it is asked.
        public static List<GalaxySystem> Route(GalaxySystem from, GalaxySystem to)
        {
            if (from == null || to == null) return null;
            if (from == to) return new List<GalaxySystem>();

            Graph graph = Current;
            // A point the chart does not own: no cached graph to search, only the one rule.
            if (!Owns(graph, from) || !Owns(graph, to))
            {
                return CanJump(from, to) ? new List<GalaxySystem> { to } : null;
            }
            // Packs both indices into one key, from in the high 32 bits and to in the low 32. The
            // uint cast keeps to.Index from sign-extending into the high half. For example, from 3
            // and to 7 give 0x0000000300000007.
            long key = ((long)from.Index << 32) | (uint)to.Index;
            // A null result is cached too, so an unreachable pair is never searched twice. Under
            // contention GetOrAdd may run Search more than once for one key, but only one result
            // is kept.
            GalaxySystem[] cached = graph.Routes.GetOrAdd(key, _ => Search(graph, from, to));
            // A fresh list each call, so a caller can change it without touching the cached array.
            return cached == null ? null : new List<GalaxySystem>(cached);
        }

        // The search behind Route: Dijkstra over the cached neighbour lists, minimising hops, then summed
        // distance, then the lower predecessor index, so every tie resolves the same way.
        static GalaxySystem[] Search(Graph graph, GalaxySystem from, GalaxySystem to)
        {
            int count = graph.Systems.Count;
            var hops = new int[count];
            var seconds = new double[count];
            var via = new int[count];
            var done = new bool[count];
            for (int i = 0; i < count; i++)
            {
                hops[i] = int.MaxValue;
                seconds[i] = double.MaxValue;
                via[i] = -1;
            }
            hops[from.Index] = 0;
            seconds[from.Index] = 0;

            while (true)
            {
                int best = -1;
                for (int i = 0; i < count; i++)
                {
                    if (done[i] || hops[i] == int.MaxValue) continue;
                    if (best < 0 || hops[i] < hops[best]
                        || (hops[i] == hops[best] && seconds[i] < seconds[best])) best = i;
                }
                // No unfinished star is reachable any more: the target lies outside the start's
                // part of the chart.
                if (best < 0) return null;
                // Stop once the target is the best unfinished star. Every jump adds a hop, so its
                // hops and distance can no longer improve.
                if (best == to.Index) break;

                done[best] = true;
                GalaxySystem at = graph.Systems[best];
                foreach (GalaxySystem neighbour in graph.Neighbours[best])
                {
                    int next = neighbour.Index;
                    if (done[next]) continue;
                    var step = at.DistanceTo(neighbour);
                    var stepHops = hops[best] + 1;
                    // Summed raw distance, not warp seconds. The scale is applied only in
                    // RouteWarpSeconds.
                    var stepSeconds = seconds[best] + step;
                    // Hops, then the distance, then the lower predecessor index for every near-tie the doubles
                    // can wobble across.
                    if (stepHops < hops[next]
                        || (stepHops == hops[next] && (stepSeconds < seconds[next] - 1e-6
                            || (Math.Abs(stepSeconds - seconds[next]) <= 1e-6 && best < via[next]))))
                    {
                        // An unreached star still has int.MaxValue hops, so its first offer always
                        // wins on the hop test and via -1 never meets the index test.
                        hops[next] = stepHops;
                        seconds[next] = stepSeconds;
                        via[next] = best;
                    }
                }
            }

            var route = new List<GalaxySystem>();
            // Walk the predecessors back from the target. Every reached star has a via, so the
            // chain ends at from. The reverse yields start-first order, leaving from itself out.
            for (int i = to.Index; i != from.Index; i = via[i]) route.Add(graph.Systems[i]);
            route.Reverse();
            return route.ToArray();
        }

        // The hop count of the shortest route: how many jumps reaching the star takes, zero for the one it is
        // at, -1 when there is no route at all.
        public static int Hops(GalaxySystem from, GalaxySystem to)
        {
            List<GalaxySystem> route = Route(from, to);
            return route == null ? -1 : route.Count;
        }

        // The first star of the route: where the ship is headed next.
        public static GalaxySystem NextHop(GalaxySystem from, GalaxySystem to)
        {
            List<GalaxySystem> route = Route(from, to);
            // Null both when there is no route and when the ship is already at the star.
            return route == null || route.Count == 0 ? null : route[0];
        }

        // Breadth-first hop counts from one star to every star: how far the chart reaches. -1 where the star
        // cannot be reached at all.
        public static int[] HopsFrom(GalaxySystem from)
        {
            Graph graph = Current;
            var hops = new int[graph.Systems.Count];
            // -1 marks unreached. A start the chart does not own leaves every entry at -1, its own
            // included.
            for (int i = 0; i < hops.Length; i++) hops[i] = -1;
            if (!Owns(graph, from)) return hops;

            var queue = new Queue<GalaxySystem>();
            hops[from.Index] = 0;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                GalaxySystem at = queue.Dequeue();
                // Every jump counts one, so breadth-first order gives the same hop counts Route
                // would, without the distance tie-breaks.
                foreach (GalaxySystem neighbour in graph.Neighbours[at.Index])
                    if (hops[neighbour.Index] < 0)
                    {
                        hops[neighbour.Index] = hops[at.Index] + 1;
                        queue.Enqueue(neighbour);
                    }
            }
            return hops;
        }

        // --- the graph ------------------------------------------------------
        // The neighbour lists and routes of the current chart, rebuilt whenever Galaxy.Systems is a different
        // list than the one the cache was built from.
        private static volatile Graph _graph;

        private static JumpRules.Graph Current
        {
            get
            {
                IReadOnlyList<GalaxySystem> systems = Galaxy.Systems;
                Graph graph = _graph;
                // The cache is keyed on list identity. Galaxy handing out a new list rebuilds it,
                // but changing the same list in place does not.
                if (graph != null && ReferenceEquals(graph.Systems, systems)) return graph;

                // The graph is filled completely before the volatile write publishes it, so a
                // reader never sees a half-built one. Two threads may both build; either result is
                // whole.
                graph = new Graph { Systems = systems, Neighbours = new GalaxySystem[systems.Count][] };
                for (int i = 0; i < systems.Count; i++)
                    graph.Neighbours[i] = Neighbours(systems[i], systems);
                _graph = graph;
                return graph;
            }
        }

        // Whether `s` is a star of the cached chart, so `Systems[s.Index] == s` holds. A star the cache does
        // not own gets no cached route.
        private static bool Owns(Graph graph, GalaxySystem s)
        {
            return s != null && s.Index >= 0 && s.Index < graph.Systems.Count
                && ReferenceEquals(graph.Systems[s.Index], s);
        }

        // The stars one jump reaches from one of a chart's, nearest first and by ascending index on equal
        // distance.
        private static GalaxySystem[] Neighbours(GalaxySystem from, IReadOnlyList<GalaxySystem> systems)
        {
            var list = new List<GalaxySystem>();
            foreach (GalaxySystem candidate in systems)
                if (CanJump(from, candidate)) list.Add(candidate);
            // List.Sort is not stable, so the index tie-break is what makes equal-distance
            // neighbours come out in the same order every time.
            list.Sort((a, b) =>
            {
                int byDistance = from.DistanceTo(a).CompareTo(from.DistanceTo(b));
                return byDistance != 0 ? byDistance : a.Index.CompareTo(b.Index);
            });
            return list.ToArray();
        }

        // The cached chart: its systems, each one's neighbours, and the routes found so far.
        private sealed class Graph
        {
            public IReadOnlyList<GalaxySystem> Systems;
            public GalaxySystem[][] Neighbours;
            /// <summary>
            /// Routes live on the graph, so a rebuilt chart starts with an empty route cache.
            /// </summary>
            public readonly ConcurrentDictionary<long, GalaxySystem[]> Routes = new ConcurrentDictionary<long, GalaxySystem[]>();
        }
    }
}
