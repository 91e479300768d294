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
        const float Frame = 1f / 60;
        const string Camp = "ash-camp";
        HostSession _host;

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        /// <summary>The game as the host starts it, a guest joined in town and the camp's director settled.</summary>
        PlayerController Join()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(new StringWriter());
            _host.Run(Frame, "wait 0.5", "click join-guest", "wait 5");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        /// <summary>Game time runs on until the condition holds (at most ten seconds of it).</summary>
        void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 20 && !done(); i++) _host.Run(Frame, "wait 0.5");
        }

        /// <summary>What the dev console printed.</summary>
        static string ConsoleLog() => string.Join("\n", UnityEngine.Object.FindAnyObjectByType<QFSW.QC.QuantumConsole>()?.Log ?? Array.Empty<string>());

        static List<Scavenger> Guards(string camp = Camp) => Scavenger.All.Where(s => s.CampId.Value == camp && !s.IsDead).ToList();

        [Fact]
        public void The_placed_camp_is_built_and_kept_manned_with_its_cache_locked()
        {
            Join();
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
            // Every board offers camps in its first slots; the first may be a generated one, far off.
            ContractCatalog.Default.ClearCampShare = 1f;
            var player = Join();
            _host.Run(Frame, "teleport 118 0 128", "jobboard", "wait 0.5", "contractaccept 1", "wait 0.5");
            var contract = player.Contracts.Active.Single();
            Assert.Equal(ContractKind.ClearCamp, contract.Kind);

            _host.Run(Frame, "gotocamp " + contract.Target);
            WaitFor(() => Guards(contract.Target).Count == 3);
            // Past the guards' spawn protection.
            _host.Run(Frame, "wait 2", "campkill " + contract.Target, "wait 1");

            Assert.Empty(Guards(contract.Target));
            Assert.True(LocationStates.IsCleared(Locations.Find(contract.Target)));
            Assert.Equal(contract.RewardCredits, player.GetComponent<PlayerWallet>().Credits);
            Assert.Empty(player.Contracts.Active);
            var cache = ScavCache.Of(contract.Target, "cache");
            Assert.True(cache.IsOpen);
            Assert.False(cache.Contents.IsEmpty);
            Assert.Equal(3, ItemPouch.All.Count);
        }

        [Fact]
        public void Settlement_rules_place_camps_with_named_landing_zones_and_the_nearest_is_manned()
        {
            Join();
            _host.Run(Frame, "settlements 1000");
            var line = Regex.Match(ConsoleLog(), @"1\. (gen:\S+)  scav-camp \(ScavCamp\)  \d+ m, bearing \d+  at -?\d+, -?\d+, landing zone [A-Z]\w+ [A-Z]\w+: 3 of 3 standing");
            Assert.True(line.Success, ConsoleLog());
            Assert.Equal(3, Guards(line.Groups[1].Value).Count);
        }

        [Fact]
        public void Camp_commands_set_the_repopulate_time_and_bring_a_cleared_camp_back()
        {
            Join();
            _host.Run(Frame, "camprepopulate 30", "campkill 1", "wait 0.5", "camps");
            Assert.Matches(@"cleared, repopulates in \d+ s; repopulates 30 s after a clear", ConsoleLog());

            _host.Run(Frame, "campreset 1", "wait 0.5");
            Assert.False(LocationStates.IsCleared(Locations.Find(Camp)));
        }

        [Fact]
        public void Gotocamp_takes_the_player_to_the_camp_whose_guards_down_them_up_close()
        {
            var player = Join();
            _host.Run(Frame, "gotocamp 1", "wait 1");
            var camp = Locations.Find(Camp).Point;
            Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), player.transform.position);
            Assert.InRange(Vector2.Distance(new Vector2(at.x, at.z), camp), 0f, 100f);

            // Strolling guards look round: one of them soon has the player in its cone.
            _host.Run(Frame, "teleport 640 -3 150");
            WaitFor(() => player.IsIncapacitated);
            Assert.True(player.IsIncapacitated);
        }

        [Fact]
        public void A_chunk_holds_full_mining_nodes_clear_of_the_town()
        {
            var player = Join();
            var nodes = ResourceNodes.Near(player.transform.position, 200f);
            Assert.NotEmpty(nodes);
            var town = Locations.Find("frontier-town");
            foreach (var node in nodes)
            {
                Assert.Equal(node.Yield, node.Remaining);
                Vector3 at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(player.Identity.ScopeKey), node.Root.position);
                Assert.True(Vector2.Distance(new Vector2(at.x, at.z), town.Point) > town.Footprint.Radius);
            }
        }

        [Fact]
        public void Chunks_carry_collider_boulders_drawn_instanced_and_marked_landing_zones()
        {
            Join();
            _host.Run(Frame, "scatter");
            var built = Regex.Match(ConsoleLog(), @"(\d+) collider props, (\d+) props drawn instanced");
            Assert.True(int.Parse(built.Groups[1].Value) > 0 && int.Parse(built.Groups[2].Value) > 0, ConsoleLog());

            // A generated camp's zone gets the biome's marker to land on; the town's asks for none.
            var zones = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("landing zone ")).ToList();
            Assert.Contains(zones, z => z.name.StartsWith("landing zone gen:") && z.Find("marker")?.GetComponentInChildren<Collider>() != null);
            Assert.Null(zones.Single(z => z.name == "landing zone frontier-town").Find("marker"));
        }
    }
}
