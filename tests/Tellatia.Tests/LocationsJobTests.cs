/*
 * Drives the whole game through a host session and checks the locations area from outside. It
 * covers scav camps (placement, guards, cache, clear, payout and dev commands), dungeon runs,
 * mining nodes and chunk scatter. Each test opens the game with the in-memory economy and joins a
 * guest through Join. It then feeds console and input lines to the host, and asserts on live
 * components, the dev console log or the host's screen output. Dispose resets the engine, the
 * runtime and the command line so the next test in the serialised "Engine" collection starts from
 * nothing. CampRuleTests needs no engine; it checks the pure rule functions those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Nebula;
using Nebula.World;
using Tellatia.Economy;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The locations area's jobs as the host runs them: the scav camp the data places (its guards, its cache,
    /// its clear and payout, its dev commands), the scavengers' fight, the mining nodes of a chunk.</summary>
    [Collection("Engine")]
    public sealed class LocationsJobTests : IDisposable
    {
        /// <summary>
        /// One host step: every line the host runs advances game time in sixtieths of a second.
        /// </summary>
        const float Frame = 1f / 60;
        const string Camp = "ash-camp";
        /// <summary>
        /// Collects what the host writes, so text drawn on screen (toasts, labels) can be matched
        /// after a run.
        /// </summary>
        readonly StringWriter _screen = new StringWriter();
        HostSession _host;

        public void Dispose()
        {
            // All three resets are needed, because the engine loop, the runtime and the command
            // line are process-wide and would otherwise carry into the next test.
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        /// <summary>The game as the host starts it, a guest joined in town and the camp's director settled.</summary>
        PlayerController Join()
        {
            // The economy flag with "memory" keeps contracts, wallets and location state in
            // process, so every test starts with an empty world state.
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_screen);
            // The guest joins through the same button a player clicks; the five seconds give the
            // town chunk and the placed camp time to load and man.
            _host.Run(Frame, "wait 0.5", "click join-guest", "wait 5");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        /// <summary>Game time runs on until the condition holds (at most ten seconds of it).</summary>
        void WaitFor(Func<bool> done)
        {
            // Twenty half-second steps cap the wait at ten seconds; it returns quietly on timeout,
            // and the caller's own assertion then reports the failure.
            for (var i = 0; i < 20 && !done(); i++) _host.Run(Frame, "wait 0.5");
        }

        /// <summary>What the dev console printed.</summary>
        static string ConsoleLog() => string.Join("\n", UnityEngine.Object.FindAnyObjectByType<QFSW.QC.QuantumConsole>()?.Log ?? Array.Empty<string>());

        /// <summary>
        /// Matches guards by CampId, which for a dungeon run is the run's scope key, so one helper
        /// serves camps and runs alike.
        /// </summary>
        static List<Scavenger> Guards(string camp = Camp) => Scavenger.All.Where(s => s.CampId.Value == camp && !s.IsDead).ToList();

        [Fact]
        public void The_placed_camp_is_built_and_kept_manned_with_its_cache_locked()
        {
            Join();
            // Prints each camp's line to the dev console; the assertion below reads it back from
            // the console log.
            _host.Run(Frame, "camps");

            Assert.NotNull(GameObject.Find("location " + Camp));
            Assert.Equal(3, Guards().Count);
            var cache = ScavCache.Of(Camp, "cache");
            Assert.NotNull(cache);
            Assert.False(cache.IsOpen);
            Assert.Contains(Camp + " near Frontier Town on Tessera at 640, 128: 3 of 3 standing", ConsoleLog());
        }

        [Fact]
        public void Clearing_a_contracted_camp_pays_the_contract_opens_its_cache_and_drops_loot()
        {
            var player = Join();
            // Every board offers camps in its first slots; the first may be a generated one, far off.
            ContractCatalog.Default.ClearCampShare = 1f;
            // The teleport puts the guest by a job board before listing it; slot 1 is a camp
            // contract, because the clear-camp share was raised to 1.
            _host.Run(Frame, "teleport 118 0 128", "jobboard", "wait 0.5", "contractaccept 1", "wait 0.5", "contracts");
            // Single also proves that accepting added exactly one active contract.
            var contract = player.Contracts.Active.Single();
            Assert.Equal(ContractKind.ClearCamp, contract.Kind);
            Assert.Contains(": Scavengers still hold the camp, pays", ConsoleLog());

            // The camp is built once its own chunk is held; the landing spot 70 m out may lie in the next one.
            // Its ground may stand above 0: the pawn is set down a metre over it, not under it.
            var ground = Locations.Find(contract.Target).Ground;
            // Gotocamp takes either a list number or a location id; here it is the contract's
            // target, which may be a generated camp.
            _host.Run(Frame, "gotocamp " + contract.Target);
            WaitFor(() => ConsoleLog().Contains("arrived by the scav camp"));   // it may lie on another planet
            // The invariant format keeps decimal points in the coordinates whatever the machine's
            // culture, so the console parses them.
            _host.Run(Frame, FormattableString.Invariant($"teleport {ground.x} {ground.y + 1} {ground.z}"));
            WaitFor(() => Guards(contract.Target).Count == 3);
            // Past the guards' spawn protection.
            _host.Run(Frame, "wait 2", "campkill " + contract.Target, "wait 1", "show hud-toasts");

            // Campkill fells every living guard at once, so no guard of the target camp may
            // remain.
            Assert.Empty(Guards(contract.Target));
            Assert.True(LocationStates.IsCleared(Locations.Find(contract.Target)));
            // The wallet started at zero, so the balance equals the contract's reward only if the
            // clear paid exactly once.
            Assert.Equal(contract.RewardCredits, player.GetComponent<PlayerWallet>().Credits);
            Assert.Empty(player.Contracts.Active);
            var cache = ScavCache.Of(contract.Target, "cache");
            Assert.True(cache.IsOpen);
            Assert.False(cache.Contents.IsEmpty);
            // Counts every pouch in the scene, so nothing else in this test may drop one.
            Assert.Equal(3, ItemPouch.All.Count);
            // The "show hud-toasts" step printed the toast layout to the screen writer, which is
            // where the clear banner is matched.
            Assert.Matches("CapsLabel \"SCAV CAMP NEAR [A-Z ]+ CLEARED\"", _screen.ToString());
        }

        [Fact]
        public void Settlement_rules_place_camps_with_named_landing_zones_and_the_nearest_is_manned()
        {
            Join();
            _host.Run(Frame, "settlements 1000");
            // Group 1 captures the generated camp's id from the nearest entry, for example
            // "gen:…"; its landing zone must carry a two-word capitalised name.
            var line = Regex.Match(ConsoleLog(), @"1\. (gen:\S+)  scav-camp \(ScavCamp\)  \d+ m, bearing \d+  at -?\d+, -?\d+, landing zone [A-Z]\w+ [A-Z]\w+: 3 of 3 standing");
            Assert.True(line.Success, ConsoleLog());
            // The nearest generated camp must already be manned by the time the list is printed.
            Assert.Equal(3, Guards(line.Groups[1].Value).Count);
        }

        [Fact]
        public void Camp_commands_set_the_repopulate_time_and_bring_a_cleared_camp_back()
        {
            Join();
            // Camp 1 is the placed ash camp; the repopulate time is set first, so the clear it
            // then gets uses 30 s.
            _host.Run(Frame, "camprepopulate 30", "campkill 1", "wait 0.5", "camps");
            Assert.Matches(@"cleared, repopulates in \d+ s; repopulates 30 s after a clear", ConsoleLog());

            // Campreset brings the cleared camp back at once rather than after the 30 s.
            _host.Run(Frame, "campreset 1", "wait 0.5");
            Assert.False(LocationStates.IsCleared(Locations.Find(Camp)));
        }

        [Fact]
        public void Gotocamp_takes_the_player_to_the_camp_whose_guards_down_them_up_close()
        {
            var player = Join();
            _host.Run(Frame, "gotocamp 1", "wait 1");
            var camp = Locations.Find(Camp).Point;
            // Transforms hold chunk-local positions; they are turned into absolute coordinates
            // through the player's chunk grid before comparing with the camp's point.
            Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), player.transform.position);
            // The landing spot lies about 70 m from the camp, so 100 m leaves room for where the
            // pawn settles.
            Assert.InRange(Vector2.Distance(new Vector2(at.x, at.z), camp), 0f, 100f);

            // A guard sees only inside its cone, and its strolls and glances are rolled afresh each run: the
            // player steps in up close before one, whose camp then takes the fight up.
            _host.Run(Frame, "teleport 640 -3 150");
            WaitFor(() => Guards().Count == 3);
            Transform guard = Guards()[0].transform;
            // Six metres along the guard's facing lies inside its cone; the point is made absolute
            // because teleport takes the same coordinates the camp list prints.
            Vector3 before = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), guard.position + guard.forward * 6f);
            // Half a metre up keeps the pawn from being set into the ground.
            _host.Run(Frame, FormattableString.Invariant($"teleport {before.x} {before.y + 0.5f} {before.z}"));
            WaitFor(() => player.IsIncapacitated);
            Assert.True(player.IsIncapacitated);
        }

        [Fact]
        public void A_chunk_holds_full_mining_nodes_clear_of_the_town()
        {
            var player = Join();
            // Nodes within 200 m of the town spawn; the test needs at least one to check anything.
            var nodes = ResourceNodes.Near(player.transform.position, 200f);
            Assert.NotEmpty(nodes);
            var town = Locations.Find("frontier-town");
            foreach (var node in nodes)
            {
                Assert.Equal(node.Yield, node.Remaining);
                Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), node.Root.position);
                // A node counts as clear of the town only outside the town footprint's radius,
                // measured on the ground plane.
                Assert.True(Vector2.Distance(new Vector2(at.x, at.z), town.Point) > town.Footprint.Radius);
            }
        }

        [Fact]
        public void A_node_mined_out_shrinks_until_it_regrows()
        {
            var player = Join();
            var node = ResourceNodes.Near(player.transform.position, 200f)[0];
            // Scale is read before depletion so the shrink can be shown.
            var scale = node.Root.localScale.x;
            // What the mining laser's last pulse writes: nothing left, until the regrow time.
            NebulaBootstrap.Instance.Worker.ChunkStates.CompareAndSet(node.ContainerId, node.ObjectId, null,
                new ObjectState(0, ChunkState.NowUnixMs + 600_000), _ => { }, 5f);
            // A short wait lets the node react to the written state.
            _host.Run(Frame, "wait 0.2");
            Assert.True(node.Depleted);
            Assert.Equal(0, node.Remaining);
            // A depleted node is drawn smaller than a full one.
            Assert.True(node.Root.localScale.x < scale);

            Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), node.Root.position);
            // The player is set 3 m beside the node and 1 m up; the :0 format rounds the
            // coordinates to whole metres.
            _host.Run(Frame, FormattableString.Invariant($"teleport {at.x:0} {at.y + 1:0} {at.z + 3:0}"), "wait 0.5", "regrow 10", "wait 0.5");
            Assert.False(node.Depleted);
            Assert.Equal(node.Yield, node.Remaining);
        }

        [Fact]
        public void A_placed_outpost_is_kept_in_its_owners_outpost_directory()
        {
            Join();
            // Looking down 500 counts (40 degrees at 0.08 degrees a count) aims at the ground
            // before the attack key places the beacon.
            _host.Run(Frame, "give claim_beacon 1", "teleport 128 0 300", "wait 1", "placebeacon", "look 0 -500", "wait 0.1", "key Player/Attack", "wait 2", "outposts");
            Assert.Contains("Guest's outpost on planet/1/0 at (128.00, ", ConsoleLog());
        }

        [Fact]
        public void Chunks_carry_collider_boulders_drawn_instanced_and_marked_landing_zones()
        {
            Join();
            _host.Run(Frame, "scatter");
            // Group 1 counts collider props and group 2 counts instanced ones; both must be above
            // zero.
            var built = Regex.Match(ConsoleLog(), @"(\d+) collider props, (\d+) props drawn instanced");
            Assert.True(int.Parse(built.Groups[1].Value) > 0 && int.Parse(built.Groups[2].Value) > 0, ConsoleLog());

            // A generated camp's zone gets the biome's marker to land on; the town's asks for none.
            var zones = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("landing zone ")).ToList();
            Assert.Contains(zones, z => z.name.StartsWith("landing zone gen:") && z.Find("marker")?.GetComponentInChildren<Collider>() != null);
            // Single also fails if the town had no landing zone or had two of them.
            Assert.Null(zones.Single(z => z.name == "landing zone frontier-town").Find("marker"));
        }

        [Fact]
        public void Walking_through_the_bunkers_door_enters_its_run_with_guards_and_crates_and_the_way_out_returns_beside_it()
        {
            var player = Join();
            // A guest enters with a party: the crew its invite founds.
            _host.Run(Frame, "join Buddy", "wait 1", "crewinvite Buddy", "wait 0.5");
            // The teleport sets the player before the bunker's door, and the walk carries them
            // through it.
            _host.Run(Frame, "dungeons", "teleport 128 3 -146", "wait 0.5", "walk 0 1 1 180", "wait 1.2");
            Assert.Contains("1. old-bunker  bunker (Bunker)", ConsoleLog());
            // Entering moves the player into the run's own scope, whose key must parse as a run;
            // on failure the key is shown.
            Assert.True(Dungeons.TryParse(player.Identity.ScopeKey, out var run), player.Identity.ScopeKey);
            Assert.Equal(("Bunker", "old-bunker"), (run.Variant, run.LocationId));
            // The run builds its guards and strongbox after entry, so the test waits for both.
            WaitFor(() => Guards(run.ScopeKey).Count == 3 && ScavCache.Of(run.ScopeKey, "strongbox") != null);
            Assert.Equal(3, Guards(run.ScopeKey).Count);
            Assert.False(ScavCache.Of(run.ScopeKey, "strongbox").IsOpen);
            // A strongbox starts locked, while a plain crate is open from the start.
            Assert.True(ScavCache.Of(run.ScopeKey, "crate").IsOpen);

            // Walking back out takes the player to the planet scope, within 12 m of the bunker's
            // point.
            _host.Run(Frame, "walk 0 1 1.5 0", "wait 1.7");
            Assert.Equal("planet/1/0", player.Identity.ScopeKey);
            Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor("planet/1/0"), player.transform.position);
            Assert.InRange(Vector2.Distance(new Vector2(at.x, at.z), Locations.Find("old-bunker").Point), 0f, 12f);
        }

        [Fact]
        public void Camp_numbers_are_those_the_camps_list_prints_generated_camps_included()
        {
            Join();
            _host.Run(Frame, "camps", "wait 0.5");
            // Entry 2 of the list is a generated camp; killing camp 2 must hit that camp, not the
            // second placed one.
            var second = Regex.Match(ConsoleLog(), @"\n2\. (gen:\S+) near").Groups[1].Value;
            WaitFor(() => Guards(second).Count == 3);
            // Two seconds pass the guards' spawn protection before the kill.
            _host.Run(Frame, "wait 2", "campkill 2", "wait 1");
            Assert.Empty(Guards(second));
            Assert.True(LocationStates.IsCleared(Locations.Find(second)));
            // The placed camp, number 1, keeps all three guards.
            Assert.Equal(3, Guards().Count);
        }

        [Fact]
        public void A_location_holds_at_most_sixteen_guards_and_skips_a_marker_without_a_group()
        {
            var prefab = new GameObject("camp");
            prefab.AddComponent<LocationDefinition>();
            var group = ScriptableObject.CreateInstance<SpawnGroup>();
            // Each group asks for 10 guards, so the two markers with a group ask 20 between them.
            group.Entries.Add(new SpawnGroup.Entry { Count = 10 });
            // The marker named "none" has no group and sits between the two that do.
            foreach (var (name, withGroup) in new[] { ("a", true), ("none", false), ("b", true) })
            {
                var marker = new GameObject(name);
                marker.transform.SetParent(prefab.transform, false);
                marker.AddComponent<SpawnMarker>().Group = withGroup ? group : null;
            }

            // The identity position map and rotation leave marker positions unchanged.
            var blocks = LocationBlocks.Resolve(prefab, p => p, Quaternion.identity, "camp");

            // The 20 requested spawns are cut to the cap of 16.
            Assert.Equal(16, blocks.Spawns.Count);
            Assert.Equal(new[] { "a", "b" }, blocks.Spawns.Select(s => s.MarkerId).Distinct());
            // Slots run 0 to 15 in order across both markers, with no gap where the empty marker
            // was skipped.
            Assert.Equal(Enumerable.Range(0, 16), blocks.Spawns.Select(s => s.Slot));
        }
    }

    /// <summary>The rules a camp's and a run's recorded state, its clear and its payees follow.</summary>
    public sealed class CampRuleTests
    {
        /// <summary>
        /// Times are in milliseconds: a fallen guard regroups after 5 s, and a cleared camp
        /// repopulates after 60 s.
        /// </summary>
        const long Now = 1_000_000, Regroup = 5_000, Camp = 60_000;

        [Fact]
        public void A_fall_counts_once_regroups_and_the_last_one_clears_the_camp_until_it_repopulates()
        {
            // Guard 0 of a camp of 2 falls when no state is recorded yet (null); one guard still
            // stands, so the camp is not cleared.
            var first = ScavCampRules.AfterFall(null, 0, 2, Now, Regroup, Camp, out bool cleared);
            Assert.False(cleared);
            Assert.Equal(1, ScavCampRules.AliveCount(first, 2, Now));
            Assert.Equal(2, ScavCampRules.AliveCount(first, 2, Now + Regroup));
            // A second fall of the same guard returns null: it counts only once.
            Assert.Null(ScavCampRules.AfterFall(first, 0, 2, Now, Regroup, Camp, out _));

            // Guard 1 falling leaves none standing, so this fall clears the camp.
            var last = ScavCampRules.AfterFall(first, 1, 2, Now, Regroup, Camp, out cleared);
            Assert.True(cleared);
            Assert.True(ScavCampRules.IsCleared(last, Now + Camp - 1));
            // A guard falling in a cleared camp changes nothing.
            Assert.Null(ScavCampRules.AfterFall(last, 0, 2, Now, Regroup, Camp, out _));
            Assert.Equal(2, ScavCampRules.AliveCount(last, 2, Now + Camp));
            // Slot 2 is out of range for a camp of 2 guards, so the fall is ignored.
            Assert.Null(ScavCampRules.AfterFall(null, 2, 2, Now, Regroup, Camp, out _));
        }

        [Theory]
        [InlineData(20f, null, 1_200_000L)]
        [InlineData(20f, "30", 30_000L)]
        [InlineData(20f, "0", 1_200_000L)]
        [InlineData(20f, "soon", 1_200_000L)]
        [InlineData(0f, null, 1_000L)]
        public void The_mesh_setting_overrides_a_camps_repopulate_time_only_when_positive(float minutes, string seconds, long ms)
        {
            // Cases: 20 minutes gives 1,200,000 ms; a seconds setting of "30" overrides it with
            // 30,000 ms; "0" and "soon" are not positive numbers, so they fall back; 0 minutes
            // gives the 1,000 ms floor.
            Assert.Equal(ms, ScavCampRules.RepopulateMs(minutes, seconds));
            // Regroup is the smaller of 5 minutes (300,000 ms) and the repopulate time, so 30,000
            // stays 30,000.
            Assert.Equal(Math.Min(ms, 300_000L), ScavCampRules.RegroupMs(5f, ms));
        }

        [Fact]
        public void A_crew_shares_one_credit_and_a_lone_player_has_their_own()
        {
            var crew = new List<string> { "ann", "bob" };
            // Two crewmates on one crew id give one credit; a player with no crew gives another;
            // an entry with an empty id gives none.
            var credits = ScavCampRules.Credits(new List<CampWitness>
            {
                new CampWitness("ann", "c1", crew), new CampWitness("bob", "c1", crew), new CampWitness("cy", "", null), new CampWitness("", "", null),
            });
            // Two credits: the shared crew credit and the lone player's own.
            Assert.Equal(2, credits.Count);
            Assert.Equal(new[] { "ann", "bob" }, credits[0].Payees.Select(p => p.Value));
            Assert.Equal(new[] { "cy" }, credits[1].Payees.Select(p => p.Value));
        }

        [Theory]
        [InlineData("dungeon/Bunker/old-bunker|solo:ann", true)]
        [InlineData("dungeon/Bunker/old-bunker", false)]
        [InlineData("dungeon/Bunker/old-bunker|", false)]
        [InlineData("dungeon/Bunker/old-bunker|a|b", false)]
        [InlineData("dungeon//old-bunker|crew:c1", false)]
        [InlineData("planet/1/0", false)]
        public void A_run_scope_parses_only_as_the_key_a_run_builds(string scope, bool run)
        {
            // Only "dungeon/variant/location|party" with a non-empty variant and exactly one
            // non-empty party parses; a bare key, an empty party, two parties, an empty variant or
            // a planet scope all fail.
            Assert.Equal(run, Dungeons.TryParse(scope, out var parsed));
            if (run) Assert.Equal(("Bunker", "old-bunker", "solo:ann"), (parsed.Variant, parsed.LocationId, parsed.Party));
        }
    }
}
