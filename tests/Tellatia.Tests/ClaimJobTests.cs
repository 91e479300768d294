/*
 * Drives the game's claim and building jobs end to end. Each test opens a game on the in-memory
 * economy and joins as guest through a HostSession that plays scripted input lines frame by frame.
 * It then checks the claim tracker, the structure pieces, and the results and banners caught from
 * static events. Join must run before Run, since it creates the host, and its event handlers are
 * added before the join lines so the arrival banner is caught. Dispose resets the engine, runtime
 * and command line so the next test in the Engine collection starts from a fresh scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nebula;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The claim and building jobs through the host: the seeded settlement claim and the entry banner, an
    /// outpost's claim, the build menu's card, a landing pad piece that calls the owner's ship, a door piece opened (and
    /// closed again, aimed at its frame), and building refused in the town. (Placing and picking up a beacon, and the build tool's place and take down, are
    /// PlayerJobTests'.)</summary>
    [Collection("Engine")]
    public sealed class ClaimJobTests : IDisposable
    {
        /// <summary>
        /// Everything the host prints, including the labels that "show" lines dump; assertions
        /// search this text for exact label lines.
        /// </summary>
        readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Each structure result the local player receives, in order, so a test can require exactly
        /// one Done or exactly one NotPermitted.
        /// </summary>
        readonly List<StructureResult> _results = new List<StructureResult>();
        /// <summary>
        /// Entry banners as "Title: Caption", the same form the assertions build from
        /// ClaimRules.Caption.
        /// </summary>
        readonly List<string> _banners = new List<string>();
        HostSession _host;

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        /// <summary>
        /// The economy is opened as "memory", so claims and pieces start empty apart from the
        /// seeded town. The waits let the menu appear and the guest spawn before the local player
        /// is read.
        /// </summary>
        PlayerController Join()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_out);
            PlayerController.StructureResultReceived += (_, result, _) => _results.Add(result);
            ClaimTracker.Entered += text => _banners.Add(text.Title + ": " + text.Caption);
            Run("wait 0.5", "click join-guest", "wait 2");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        /// <summary>
        /// Every line is stepped in frames of one sixtieth of a second, so "wait 0.5" runs about 30
        /// frames.
        /// </summary>
        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        /// <summary>
        /// Returns null when no claim has the name; callers take .Value, so a missing claim fails
        /// the test with an exception rather than an assertion.
        /// </summary>
        static KnownClaim? Claim(string name)
        {
            foreach (var claim in ClaimTracker.Instance.Claims) if (claim.Name == name) return claim;
            return null;
        }

        static int Pieces()
        {
            var count = 0;
            // Sections that are gone or not spawned are skipped, so the count only covers pieces
            // in live sections.
            foreach (var section in StructureSection.All) if (section != null && section.IsSpawned) count += section.List.Count;
            return count;
        }

        [Fact]
        public void The_town_is_a_seeded_settlement_claim_whose_banner_shows_on_arrival()
        {
            Join();
            var town = Claim("Frontier Town").Value;
            Assert.Equal((Tellatia.Economy.ClaimKind.Settlement, 128f, 128f, 110f), (town.Kind, town.X, town.Z, town.Radius));
            // Inside holds the id of the claim the player stands in, so the guest spawns within
            // the town's 110 m radius.
            Assert.Equal(town.Id, ClaimTracker.Instance.Inside);
            Assert.Equal(new[] { "Frontier Town: " + ClaimRules.Caption(ClaimRelation.World) }, _banners);
        }

        [Fact]
        public void An_outpost_landing_pad_from_the_build_menu_calls_the_owners_ship_and_a_door_piece_opens()
        {
            var player = Join();
            // x 300 lies 172 m from the town centre at x 128, beyond its 110 m radius, so the
            // beacon founds a new outpost instead of landing inside the town.
            Run("give claim_beacon 1", "buildkit landing_pad 1", "buildkit door 1", "warp 300 0 128", "wait 0.3", "look 0 -500",
                "wait 0.2", "beaconhere", "wait 1");
            var outpost = Claim("Guest's outpost").Value;
            Assert.Equal((Tellatia.Economy.ClaimKind.Outpost, "name:Guest", outpost.Id), (outpost.Kind, outpost.Owner, ClaimTracker.Instance.Inside));
            Assert.Contains("Guest's outpost: " + ClaimRules.Caption(ClaimRelation.Own), _banners);

            // Hovering row 1 fills the card without choosing the item; the size label is then read
            // from the printed output.
            Run("warp 308 0 118", "wait 0.3", "key Digit4", "wait 0.2", "key V", "wait 0.3", "move buildmenu-list/ItemRow[1]", "wait 0.2",
                "show buildmenu-card");
            Assert.Contains("Label #buildmenu-size \"8 × 1 × 14 m\"", _out.ToString());
            Run("click buildmenu-list/ItemRow[1]", "wait 0.2", "key Player/Attack", "wait 1");
            Assert.Equal(new[] { StructureResult.Done }, _results);
            // The town's pads are public, so the first non-public pad is the one just placed.
            var pad = ShipPad.All.Find(p => p != null && !p.Public);
            Assert.False(pad.ClearIdleShips);

            var button = Array.Find(UnityEngine.Object.FindObjectsByType<ShipPadButton>(FindObjectsSortMode.None), b => b.Pad == pad);
            // The warp target is the button's position plus a fixed offset.
            // FormattableString.Invariant keeps a dot as the decimal separator whatever the
            // machine's culture, so the host can parse the numbers.
            var at = button.transform.position + new Vector3(126f, 0f, 128f);
            Run("key Digit1", FormattableString.Invariant($"warp {at.x} 0 {at.z}"), "wait 0.2", "look 0 500", "walk 0 0 0.2 90", "wait 0.3",
                "key E", "wait 0.3", "click ship-picker-rows/ListRow[0]", "wait 1");
            // Only a called ship has an owner, so an empty OwnerIdentity marks ships that belong
            // to nobody.
            var ship = Array.Find(UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None), s => s.OwnerIdentity.Value != "");
            Assert.Equal("name:Guest", ship.OwnerIdentity.Value);
            Assert.True(Vector3.Distance(ship.transform.position, pad.transform.position) < 4f);

            // The door is placed while looking down; the player then steps beside it and looks up
            // before piecetoggle opens it.
            Run("warp 294 0 110", "walk 0 0 0.2 0", "wait 0.3", "look 0 -500", "wait 0.2", "piece door", "wait 0.5",
                "warp 294.6 0 110", "look 0 500", "wait 0.3", "piecetoggle", "wait 0.5");
            Assert.Contains(Door(), p => p.Has(BuildPieceState.Open));
        }

        [Fact]
        public void An_opened_door_keeps_its_frame_and_closes_again()
        {
            Join();
            Run("give claim_beacon 1", "buildkit door 1", "warp 300 0 128", "wait 0.3", "look 0 -500", "wait 0.2", "beaconhere",
                "wait 1", "look 0 500", "warp 294 0 108", "walk 0 0 0.2 0", "wait 0.3", "look 0 -500", "wait 0.2", "piece door", "wait 0.5",
                "look 0 500", "warp 293.6 0 106", "walk 0 0 0.2 0", "wait 0.3", "piecetoggle", "wait 0.5");
            Assert.Contains(Door(), p => p.Has(BuildPieceState.Open));
            Run("piecetoggle", "wait 0.5");   // aimed at the open door's frame
            // Assert.Single requires the second toggle to leave exactly one door piece, so opening
            // and closing neither replace nor split the frame.
            Assert.False(Assert.Single(Door()).Has(BuildPieceState.Open));
        }

        [Fact]
        public void The_outpost_directory_reads_back_every_pad_and_the_outposts_after_them()
        {
            var entries = new List<OutpostEntry>();
            var outpost = new OutpostEntry { ClaimId = 1, Scope = "tessera", Name = "Guest's outpost" };
            // Sixty-five pads go to the same outpost entry and a second outpost follows. The round
            // trip must therefore keep a pad count above 64 and still find the entry after it.
            for (int i = 0; i < 65; i++) OutpostDirectory.AddPad(entries, outpost, new Vector3(i, 0f, 0f));
            entries.Add(new OutpostEntry { ClaimId = 2, Scope = "tessera", Name = "Bob's outpost" });

            var read = OutpostDirectory.Decode(OutpostDirectory.Encode(entries));
            Assert.Equal((65, 2ul), (read[0].PadCount, read[1].ClaimId));
        }

        static List<StructurePiece> Door()
        {
            var doors = new List<StructurePiece>();
            foreach (var section in StructureSection.All)
                foreach (var piece in section.List) if (piece.Type == 3) doors.Add(piece);
            return doors;
        }

        [Fact]
        public void Building_inside_the_town_claim_is_refused()
        {
            Join();
            // The guest spawns inside the town claim, so the foundation is tried there without
            // warping; the refusal must leave no piece behind.
            Run("buildkit 1", "wait 0.5", "look 0 -500", "wait 0.2", "piece foundation", "wait 1");
            Assert.Equal(new[] { StructureResult.NotPermitted }, _results);
            Assert.Equal(0, Pieces());
        }
    }
}
