using System;
using System.Collections.Generic;
using System.IO;
using Nebula;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The claim and building jobs through the host: settlement claims and the entry banner, placing and
    /// picking up a claim beacon, the build menu, placing, switching and taking down pieces, and who may build.</summary>
    [Collection("Engine")]
    public sealed class ClaimJobTests : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        readonly List<StructureResult> _results = new List<StructureResult>();
        readonly List<string> _banners = new List<string>();
        HostSession _host;

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        PlayerController Join()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_out);
            PlayerController.StructureResultReceived += (_, result, _) => _results.Add(result);
            ClaimTracker.Entered += text => _banners.Add(text.Title + ": " + text.Caption);
            Run("wait 0.5", "click join-guest", "wait 2");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        static KnownClaim? Claim(string name)
        {
            foreach (var claim in ClaimTracker.Instance.Claims) if (claim.Name == name) return claim;
            return null;
        }

        static int Pieces()
        {
            var count = 0;
            foreach (var section in StructureSection.All) if (section != null && section.IsSpawned) count += section.List.Count;
            return count;
        }

        /// <summary>Places the player's outpost 172 m east of the town (absolute 300, 128), looking down at the ground.</summary>
        void PlaceOutpost() => Run("give claim_beacon 1", "warp 300 0 128", "wait 0.3", "look 0 -500", "wait 0.2",
            "placebeacon", "wait 0.2", "hold leftButton 0.1", "wait 1");

        [Fact]
        public void The_town_is_a_seeded_settlement_claim_whose_banner_shows_on_arrival()
        {
            Join();
            var town = Claim("Frontier Town").Value;
            Assert.Equal((Tellatia.Economy.ClaimKind.Settlement, 128f, 128f, 110f), (town.Kind, town.X, town.Z, town.Radius));
            Assert.Equal(town.Id, ClaimTracker.Instance.Inside);
            Assert.Equal(new[] { "Frontier Town: " + ClaimRules.Caption(ClaimRelation.World) }, _banners);
        }

        [Fact]
        public void A_beacon_placed_with_the_placing_mode_claims_an_outpost_and_picking_it_up_gives_it_back()
        {
            var player = Join();
            PlaceOutpost();
            var outpost = Claim("Guest's outpost").Value;
            Assert.Equal((Tellatia.Economy.ClaimKind.Outpost, "name:Guest", 35f), (outpost.Kind, outpost.Owner, outpost.Radius));
            Assert.Equal(outpost.Id, ClaimTracker.Instance.Inside);
            Assert.Contains("Guest's outpost: " + ClaimRules.Caption(ClaimRelation.Own), _banners);
            Assert.Equal(0, player.Inventory.Count(ItemIds.ClaimBeacon));
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<ClaimBeacon>());

            Run("key E", "wait 1");
            Assert.Null(Claim("Guest's outpost"));
            Assert.Equal(1, player.Inventory.Count(ItemIds.ClaimBeacon));
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<ClaimBeacon>());
        }

        [Fact]
        public void In_the_outpost_the_build_menu_picks_a_piece_fire_places_it_and_holding_x_takes_it_down()
        {
            var player = Join();
            PlaceOutpost();
            Run("warp 306 0 128", "buildkit 2", "wait 0.5", "key Digit4", "wait 0.3", "key V", "wait 0.5", "show buildmenu-card");
            var card = _out.ToString();
            Assert.Contains("Label #buildmenu-size \"4 × 1 × 4 m\"", card);
            Assert.Contains("Label #buildmenu-have \"2\"", card);

            Run("click buildmenu-choose", "wait 0.3", "look 0 200", "wait 0.2", "hold leftButton 0.1", "wait 1");
            Assert.Equal(new[] { StructureResult.Done }, _results);
            Assert.Equal(1, Pieces());
            Assert.Equal(1, player.Inventory.Count("piece_foundation"));

            Run("hold X 2", "wait 2.5");
            Assert.Equal(0, Pieces());
            Assert.Equal(2, player.Inventory.Count("piece_foundation"));
        }

        [Fact]
        public void Building_inside_the_town_claim_is_refused()
        {
            Join();
            Run("buildkit 1", "wait 0.5", "look 0 -500", "wait 0.2", "piece foundation", "wait 1");
            Assert.Equal(new[] { StructureResult.NotPermitted }, _results);
            Assert.Equal(0, Pieces());
        }
    }
}
