/*
 * Drives the game through a HostSession the way a guest player would, sending scripted lines
 * (warp, walk, key, click, wait and console commands) and then checking the spawned ships, the
 * player and the text the host writes. Every test calls Join first. Join opens the game with the
 * in-memory economy, creates the session over the shared writer and joins as a guest. Every later
 * Run goes through that session at 60 steps a second. Said reads what the host has written and
 * then clears it, and Dispose resets the engine, the runtime and the command line between tests.
 */
using System;
using System.IO;
using Nebula;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The ship jobs through the host: calling a ship at a pad, sitting, flying, gear and ramp, storing,
    /// locating and recalling it, upgrades, a free-standing ship, the parked ship and idle pad clearing.</summary>
    [Collection("Engine")]
    public sealed class ShipJobTests : IDisposable
    {
        /// <summary>
        /// Collects everything the host session writes. Join hands it to the session and Said
        /// drains it, so each read shows only the output since the previous Said.
        /// </summary>
        readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Stays null until Join runs, so Run, CallAtPad1 and every scripted step need Join to have
        /// been called first.
        /// </summary>
        HostSession _host;

        public void Dispose()
        {
            // Resets the engine loop, the networking runtime and the command-line arguments after
            // each test, so the next test's OpenGame begins from fresh statics.
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        PlayerController Join()
        {
            // Selects the economy backend by name on the command line, the same way a game launch
            // would.
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_out);
            // Gives the scene half a second to start, clicks the guest join, then waits two
            // seconds so the local player exists before it is looked up below.
            Run("wait 0.5", "click join-guest", "wait 2");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        /// <summary>
        /// Every script line advances in steps of 1/60 s. CallAtPad1 and all of the tests run their
        /// lines through here.
        /// </summary>
        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        string Said()
        {
            var text = _out.ToString();
            // Clearing the builder after reading means each check sees only the output that came
            // after the previous call.
            _out.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>Stands at pad 1's button (town x 23, z 40, absolute 151, 168), opens the picker and picks a row.</summary>
        void CallAtPad1(int row = 0) => Run("warp 149 0 168", "wait 0.2", "walk 0 0 0.2 90", "wait 0.3", "key E", "wait 0.3",
            $"click ship-picker-rows/ListRow[{row}]", "wait 1");

        static ShipController ShipOf(PlayerController player)
        {
            // Matches a spawned ship whose ownership is the player's owner key. Unspawned ships
            // are skipped, so a stored or scrapped ship is not found, and the method returns null,
            // which the store tests assert.
            foreach (var ship in UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (ship.IsSpawned && ShipOwnership.IsOwnedBy(ship, ShipOwnership.OwnerOf(player))) return ship;
            return null;
        }

        /// <summary>The ship spawned last (the town's parked ship is the first).</summary>
        static ShipController Newest()
        {
            ShipController newest = null;
            foreach (var ship in UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (ship.IsSpawned && (newest == null || ship.NetId > newest.NetId)) newest = ship;
            return newest;
        }

        /// <summary>A warp line to a point of the ship (ship-local), in the town's absolute frame.</summary>
        static string WarpInto(ShipController ship, Vector3 local)
        {
            // TransformPoint gives the world position, and adding 128 on x and z moves it into the
            // town's absolute frame. For example, pad 1's button at town (23, 40) becomes absolute
            // (151, 168).
            var at = ship.transform.TransformPoint(local) + new Vector3(128f, 0f, 128f);
            // Invariant formatting keeps a decimal point in the numbers whatever the machine's
            // culture is, so the warp line reads back correctly.
            return FormattableString.Invariant($"warp {at.x} {at.y} {at.z}");
        }

        [Fact]
        public void The_pad_button_opens_the_picker_and_a_pick_brings_the_players_ship_onto_the_pad()
        {
            var player = Join();
            // Takes the same steps as CallAtPad1 but stops at the open picker so its contents can
            // be printed and checked.
            Run("warp 149 0 168", "wait 0.2", "walk 0 0 0.2 90", "wait 0.3", "key E", "wait 0.3", "show ship-picker");
            var picker = Said();
            Assert.Contains("CALL A SHIP TO PAD 1", picker);
            Assert.Contains("Too big for this pad", picker);   // Minerva, at the small pad 1

            Run("click ship-picker-rows/ListRow[0]", "wait 1");
            var ship = ShipOf(player);
            Assert.Equal(ShipKind.Starhopper, ship.Kind);
            // Only the ship's world x and z are compared: after the pick it stands at (40, 40) on
            // pad 1.
            Assert.Equal(new Vector2(40f, 40f), new Vector2(ship.transform.position.x, ship.transform.position.z));
            Assert.False(ShipPicker.Instance.IsOpen);

            // Reopens the picker while the ship is already on the pad, to check that its row no
            // longer offers a call.
            Run("key E", "wait 0.3", "show ship-picker-rows");
            Assert.Contains("Ship on pad", Said());   // the Starhopper's row: nothing to call
        }

        [Fact]
        public void A_pawn_sits_in_the_pilot_seat_flies_up_raises_the_gear_lowers_the_ramp_and_stands()
        {
            var player = Join();
            Run("ship", "wait 1");
            var ship = Newest();
            // Warps to the pilot seat point, which is 1.1 m below and 7 m ahead of the ship's
            // origin in ship-local space, then sits.
            Run(WarpInto(ship, new Vector3(0f, -1.1f, 7f)), "wait 0.3", "sit", "wait 0.3");
            Assert.True(player.IsSeated);
            Assert.Equal(player.NetId, ship.PilotNetId.Value);

            var start = ship.transform.position;
            // The asserts only need the ship to leave the ground, rise more than 2 m and move
            // along z.
            Run("fly 0.5 0 1 0 0 0 1", "wait 1.2");
            Assert.False(ship.Landed.Value);
            Assert.True(ship.transform.position.y > start.y + 2f && ship.transform.position.z != start.z);

            // Both toggles are sent in the air in a single run. The gear goes up and the ramp
            // comes down.
            Run("key Flight/ToggleGear", "key Flight/ToggleRamp", "wait 0.2");
            Assert.False(ship.GearDown.Value);
            Assert.True(ship.Ramp.Active.Value);

            Run("key Flight/StandUp", "wait 0.3");
            Assert.False(player.IsSeated);
            // A pilot id of 0 is how the ship shows an empty seat.
            Assert.Equal(0ul, ship.PilotNetId.Value);
        }

        [Fact]
        public void An_installed_upgrade_stays_with_the_ship_through_storing_locating_and_recalling_it()
        {
            var player = Join();
            CallAtPad1();
            // The item must be given before it can be installed. Installing sets the CargoRack
            // flag and activates the child object named CargoRackName.
            Run("give cargo_rack_upgrade 1", "wait 0.3", "install cargo_rack_upgrade", "wait 0.5");
            Assert.True(ShipOf(player).Has(ShipUpgrades.CargoRack));
            Assert.True(ShipOf(player).transform.Find(ShipController.CargoRackName).gameObject.activeSelf);

            // Scrapping an owned ship stores it: the ship despawns, but whereship then reports
            // Stored rather than nothing.
            Run("scrapship", "wait 1", "whereship", "wait 0.5");
            Assert.Null(ShipOf(player));
            Assert.Equal(ShipWhereabouts.Stored, player.LastShipLocation.Whereabouts);

            // A second call at the pad brings the stored ship back live, with its upgrade still
            // set.
            CallAtPad1();
            Run("whereship", "wait 0.5");
            Assert.Equal("Live at absolute (168.0, 2.9, 168.0) in 'planet/1/0'", player.LastShipLocation.ToString());
            Assert.True(ShipOf(player).Has(ShipUpgrades.CargoRack));
        }

        [Fact]
        public void The_ship_command_spawns_an_unowned_minerva_ahead_which_scrapship_scraps()
        {
            var player = Join();
            // A ship spawned by console command has an empty owner identity, unlike a ship called
            // at a pad.
            Run("ship minerva", "wait 1");
            var ship = Newest();
            Assert.Equal(ShipKind.Minerva, ship.Kind);
            Assert.Equal("", ship.OwnerIdentity.Value);
            // The ship spawns about 40 m from the player, within a metre either way.
            Assert.InRange(Vector3.Distance(ship.transform.position, player.transform.position), 39f, 41f);

            Run("scrapship", "wait 0.5");
            Assert.False(ship.IsSpawned);
        }

        [Fact]
        public void Scrapping_an_unowned_ship_while_seated_in_it_sets_the_pawn_down_beside_it()
        {
            var player = Join();
            Run("ship", "wait 1");
            var ship = Newest();
            Run(WarpInto(ship, new Vector3(0f, -1.1f, 7f)), "wait 0.3", "sit", "wait 0.3");
            Assert.True(player.IsPiloting);

            Run("scrapship", "wait 1");
            Assert.False(ship.IsSpawned);
            // Unity overrides equality for null checks, so player != null also fails if the pawn
            // object had been destroyed.
            Assert.True(player != null && player.IsSpawned && !player.IsSeated);
            // The client's local player is still this pawn's identity after being set down.
            Assert.Same(player.Identity, NebulaBootstrap.Instance.Client.LocalPlayer);
            Assert.True(player.IsGrounded);
        }

        [Fact]
        public void A_crate_with_iron_ore_in_the_hold_comes_back_with_the_stored_ship()
        {
            var player = Join();
            CallAtPad1();
            // Goes into the hold, places crate 1, fills it with 5 iron ore, then warps out to pad
            // 1's button before storing the ship.
            Run(WarpInto(ShipOf(player), new Vector3(-0.45f, -0.55f, 1.5f)), "walk 0 0 0.3 180", "wait 0.5", "crate 1", "wait 0.5",
                "crategive iron_ore 5", "wait 0.5", "warp 149 0 168", "wait 0.3", "scrapship", "wait 1");
            Assert.Null(ShipOf(player));
            // The crate leaves the world along with the stored ship.
            Assert.Empty(Crate.All);

            CallAtPad1();
            // Exactly one crate returns, inside the recalled ship's interior container and still
            // holding the 5 ore.
            var crate = Assert.Single(Crate.All);
            Assert.Same(ShipOf(player).Interior, crate.Identity.Container);
            Assert.Equal(5, crate.GetComponent<ItemContainer>().Primary.Count(ItemIds.IronOre, ""));
        }

        [Fact]
        public void The_parking_pad_gets_an_unowned_ship_and_a_ship_left_alone_on_a_town_pad_is_stored()
        {
            var player = Join();
            // Right after joining, before any call, the newest ship is the town's parked ship.
            var parked = Newest();
            Assert.Equal("", parked.OwnerIdentity.Value);
            Assert.Equal(new Vector2(-70f, 0f), new Vector2(parked.transform.position.x, parked.transform.position.z));

            // Lowers the pad-clear limit to 5 s through the control plane before the ship is
            // called.
            NebulaBootstrap.Instance.Worker.ControlPlane.SetSetting(PadClearing.PadClearSecondsSetting, "5");
            CallAtPad1();
            var ship = ShipOf(player);
            Run("warp 328 0 128");   // 160 m from pad 1
            // Waits 31 s at a coarser 0.25 s step, which is 124 steps and far past the 5 s limit.
            _host.Run(0.25f, "wait 31");
            Assert.False(ship.IsSpawned);
            Run("whereship", "wait 0.5");
            Assert.Equal(ShipWhereabouts.Stored, player.LastShipLocation.Whereabouts);
        }
    }
}
