/*
 * Drives the player's jobs through the host session and checks them on the pawn. These cover
 * walking, jumping and the jetpack, the multitool and tractor beam, mining, beacons and building,
 * shooting, downing, revive, give-up, respawn and moving items. Each test joins a guest with Join
 * and then runs input and console lines through Run in sixtieths of a second. Some tests add a
 * second pawn with Buddy and turn the view with AimAt. Dispose resets the shared engine state
 * between tests of the "Engine" collection. The theories at the end check the pure rules behind
 * those jobs without the engine: revive reach, health regeneration, tool choice and the tractor
 * beam's byte.
 */
using System;
using System.IO;
using Nebula;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The player's jobs through the host: moving on foot, the multitool, the tractor beam, shooting,
    /// down/revive/give up, death and respawn, item moves.</summary>
    [Collection("Engine")]
    public sealed class PlayerJobTests : IDisposable
    {
        /// <summary>
        /// Collects the host's screen output, where HUD text such as tool labels and nametags is
        /// matched.
        /// </summary>
        readonly StringWriter _out = new StringWriter();
        HostSession _host;

        public void Dispose()
        {
            // Reset in this order so the next test rebuilds the engine, runtime and command line
            // from scratch.
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        PlayerController Join()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_out);
            // Two seconds after the join let the guest's pawn land in town before input starts.
            Run("wait 0.5", "click join-guest", "wait 2");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        /// <summary>
        /// Every line set runs at one sixtieth of a second a step.
        /// </summary>
        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        /// <summary>Another player's pawn `metres` ahead of the local one, facing it, as a worker spawns one it drives.</summary>
        static PlayerController Buddy(PlayerController player, float metres)
        {
            // Looks up the network id of the player prefab so the second pawn is built as a real
            // networked player.
            NetworkPrefabs.TryGetId(TellatiaGameMode.Instance.PlayerPrefab, out ushort id);
            // Placed the given metres ahead and turned 180 degrees so it faces the local player,
            // under the same chunk container.
            var identity = NetworkPrefabs.Instantiate(id, player.transform.position + player.transform.forward * metres,
                player.transform.rotation * Quaternion.Euler(0f, 180f, 0f), player.Container.transform);
            var buddy = identity.GetComponent<PlayerController>();
            buddy.PlayerName.Value = "Buddy";
            // Hands the pawn to the worker to drive, as it would a joined player.
            NebulaBootstrap.Instance.Worker.SpawnServerDriven(identity, player.Container);
            return buddy;
        }

        /// <summary>Turns the view onto the target's chest with the mouse (0.08 degrees a count).</summary>
        void AimAt(PlayerController player, PlayerController target) => AimAt(player, target.transform.position + Vector3.up);

        void AimAt(PlayerController player, Vector3 point)
        {
            // The aim is taken from the eye, not the pawn's feet.
            Vector3 to = point - player.EyePosition;
            // The bearing from atan2(x, z) is 0 along +z and 90 along +x; DeltaAngle gives the
            // shortest signed turn from the current heading.
            float yaw = Mathf.DeltaAngle(player.transform.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            // Pitch grows looking down, so the elevation is negated and the current pitch
            // subtracted; a point 10 m ahead and 1 m below a level eye gives about 5.7 degrees.
            float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg - player.ViewPitch;
            // Degrees are turned into mouse counts at 0.08 degrees a count, with the vertical
            // negated: 5.7 degrees down is about -71 counts.
            Run(FormattableString.Invariant($"look {yaw / 0.08f} {-pitch / 0.08f}"), "wait 0.05");
        }

        [Fact]
        public void Walking_sprinting_jumping_and_looking_move_the_pawn_and_its_camera()
        {
            var player = Join();
            var start = player.transform.position;
            Run("hold W 1", "wait 1.1");
            // At 6 m/s, 1 s of holding gives 6 m; the range allows for acceleration and the extra
            // 0.1 s.
            Assert.InRange(player.transform.position.z - start.z, 5.5f, 6.6f);   // 6 m/s

            start = player.transform.position;
            Run("hold W 1", "hold LeftShift 1", "wait 1.1");
            // Sprint at 9.5 m/s over the same hold.
            Assert.InRange(player.transform.position.z - start.z, 8.8f, 10.5f);   // 9.5 m/s

            Run("key Space", "wait 0.3");
            Assert.False(player.IsGrounded);
            // Three tenths of a second into the jump, the pawn is between 0.6 m and 1 m up.
            Assert.InRange(player.transform.position.y, 0.6f, 1f);
            Run("wait 0.6");
            Assert.True(player.IsGrounded);
            // Landed back on flat ground at height zero.
            Assert.InRange(player.transform.position.y, -0.05f, 0.05f);

            Run("look 1125 0", "wait 0.1");   // 0.08 degrees a count: a quarter turn to the right
            start = player.transform.position;
            Run("hold W 0.5", "wait 0.6");
            // After the turn, forward is +x: 0.5 s at 6 m/s gives about 3 m, with no drift along
            // z.
            Assert.InRange(player.transform.position.x - start.x, 2.5f, 3.5f);
            Assert.InRange(player.transform.position.z - start.z, -0.1f, 0.1f);
            var camera = Camera.main.transform;
            // The camera sits at the eye and looks along +x after the quarter turn.
            Assert.InRange(Vector3.Distance(camera.position, player.EyePosition), 0f, 0.3f);
            Assert.InRange(Vector3.Angle(camera.forward, Vector3.right), 0f, 3f);
        }

        [Fact]
        public void Jetpack_lifts_a_held_jump_above_a_plain_one_and_glides_down()
        {
            var player = Join();
            Run("hold Space 1", "wait 0.9");
            Assert.True(player.IsJetpacking);
            // Holding the jump for a second lifts the pawn well past a plain jump's top.
            Assert.InRange(player.transform.position.y, 2f, 10f);   // a plain jump tops out at 0.76 m
            Run("wait 1");
            Assert.False(player.IsGrounded);
            // Once the lift ends, the vertical speed holds at -2.5 m/s while airborne.
            Assert.Equal(-2.5f, player.Identity.Motion.Velocity.y, 3);   // a glide, not a fall
        }

        [Fact]
        public void The_tool_keys_and_the_cycle_key_switch_the_multitool()
        {
            var player = Join();
            Run("key Digit3", "wait 0.1");
            Assert.Equal(MultitoolMode.MiningLaser, player.CurrentTool);
            // The mode is also written to the networked tool byte, so other clients see it.
            Assert.Equal((byte)MultitoolMode.MiningLaser, player.ToolMode.Value);
            Run("key C", "wait 0.1", "show hud-tool");
            Assert.Equal(MultitoolMode.Build, player.CurrentTool);
            // The HUD tool label, printed by "show hud-tool", reads BUILD after the cycle key.
            Assert.Contains("\"BUILD\"", _out.ToString());
            Run("key C", "wait 0.1");
            Assert.Equal(MultitoolMode.Weapon, player.CurrentTool);
        }

        [Fact]
        public void The_tractor_beam_grabs_a_crate_carries_it_and_lets_it_down()
        {
            var player = Join();
            // The crate is spawned first; Digit2 picks the tractor beam and the attack key grabs
            // it.
            Run("crate 8", "wait 0.5", "key Digit2", "wait 0.1", "key Player/Attack", "wait 0.3");
            var crate = Crate.All[0];
            // The hold is recorded on both sides: the player stores the crate's net id and the
            // crate stores the player's.
            Assert.Equal(crate.NetId, player.HeldCrateNetId.Value);
            Assert.Equal(player.NetId, crate.HolderNetId.Value);

            var from = crate.transform.position;
            Run("hold W 1", "wait 1.5");
            // Walking 1 s carries the crate forward with the player.
            Assert.InRange(crate.transform.position.z - from.z, 4f, 8f);

            Run("key Player/Attack", "wait 1");
            Assert.Equal(0UL, player.HeldCrateNetId.Value);
            Assert.Equal(0UL, crate.HolderNetId.Value);
            // A crate let go settles with its centre about a metre above the ground.
            Assert.InRange(crate.transform.position.y, 0.9f, 1.1f);   // resting on the ground
        }

        [Fact]
        public void The_mining_laser_held_on_a_node_puts_its_ore_in_the_inventory()
        {
            var player = Join();
            var node = ResourceNodes.Near(player.transform.position, 150f)[0];
            var grid = Nebula.World.NebulaChunks.GridFor(player.Identity.ScopeKey);
            // Stands 4 m from the node on the player's side of it; the point is made absolute
            // because teleport expects absolute coordinates.
            Vector3 stand = SystemLayout.ToAbsolute(grid, node.Root.position + (player.transform.position - node.Root.position).normalized * 4f);
            Run(FormattableString.Invariant($"teleport {stand.x} {stand.y + 1f} {stand.z}"), "wait 0.5", "key Digit3", "wait 0.1");
            AimAt(player, node.Root.position);
            Run("hold leftButton 1.5", "wait 1.6");
            // At least one ore arrived in 1.5 s of laser, and no more than the node holds.
            Assert.InRange(player.Items.Primary.Count(node.ItemId), 1, node.Yield);
            // Ore moves one for one: what left the node is what the inventory gained.
            Assert.Equal(node.Yield - player.Items.Primary.Count(node.ItemId), node.Remaining);
        }

        [Fact]
        public void A_claim_beacon_is_placed_on_open_ground_and_picked_up_again()
        {
            var player = Join();
            // Looking 40 degrees down (500 counts) puts the placement point on open ground before
            // the attack key sets the beacon.
            Run("give claim_beacon 1", "teleport 128 0 300", "wait 1", "placebeacon", "look 0 -500", "wait 0.1", "key Player/Attack", "wait 1");
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<ClaimBeacon>());
            Assert.Equal(0, player.Inventory.Count("claim_beacon"));
            Run("key E", "wait 1");
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<ClaimBeacon>());
            Assert.Equal(1, player.Inventory.Count("claim_beacon"));
        }

        [Fact]
        public void The_build_tool_places_a_chosen_piece_in_the_own_claim_and_a_held_take_down_returns_it()
        {
            var player = Join();
            // Beaconhere sets the claim under the player, so the piece can go inside it. Looking
            // 1125 right and 100 down turns the view a quarter turn and 8 degrees down. Digit4
            // picks the build tool and V opens the build menu.
            Run("give claim_beacon 1", "buildkit", "teleport 128 0 300", "wait 1", "look 0 -500", "wait 0.1", "beaconhere", "wait 1",
                "look 1125 100", "key Digit4", "wait 0.2", "key V", "wait 0.3", "click buildmenu-choose", "wait 0.3", "key Player/Attack", "wait 1");
            // The claim's structure section holds one piece, and the foundation left the
            // inventory.
            Assert.Single(StructureSection.All[0].List);
            Assert.Equal(0, player.Inventory.Count("piece_foundation"));
            // The take-down is a held key; holding for 1 s returns the piece to the inventory.
            Run("hold X 1", "wait 1.2");
            Assert.Empty(StructureSection.All[0].List);
            Assert.Equal(1, player.Inventory.Count("piece_foundation"));
        }

        [Fact]
        public void Shots_wound_and_down_another_player_with_a_kill_credited_and_a_health_bar_over_them()
        {
            var player = Join();
            var buddy = Buddy(player, 4f);
            // The 1.6 s wait passes the new pawn's spawn protection; one shot takes 100 down to
            // 75.
            Run("wait 1.6", "key Player/Attack", "wait 0.2");   // past the spawn protection
            // Each hit deals 25 damage.
            Assert.Equal(75f, buddy.Health.Value);
            Run("show hud-nametags");
            Assert.Contains("Buddy", _out.ToString());

            // With damage switched off, a hit changes nothing.
            Run("damage none", "key Player/Attack", "wait 0.2");
            Assert.Equal(75f, buddy.Health.Value);
            // Three more hits at 25 each take 75 to 0, which downs the pawn instead of killing it.
            Run("damage all");
            for (var i = 0; i < 3; i++) Run("key Player/Attack", "wait 0.2");
            Assert.True(buddy.IsDown.Value);
            Assert.Equal(0f, buddy.Health.Value);
            // Downing the player counts as a kill for the shooter.
            Assert.Equal(1, player.Kills.Value);
        }

        [Fact]
        public void Shots_fell_a_scavenger_of_the_camp_with_the_kill_credited()
        {
            var player = Join();
            // The teleport stands the player 87 m along z from the camp's point, out of the
            // guards' sight; the 1.5 s passes their spawn protection.
            Run("gotocamp 1", "wait 0.5", "teleport 640 0 215", "wait 1.5");   // out of the guards' sight, past their spawn protection
            var scav = Scavenger.All[0].Pawn;
            // The aim is renewed before every shot, because the scavenger may move; eight shots at
            // most.
            for (var i = 0; i < 8 && !scav.IsDead.Value; i++)
            {
                AimAt(player, scav);
                Run("key Player/Attack", "wait 0.15");
            }
            Assert.True(scav.IsDead.Value);
            // A scavenger dies outright with no downed state, unlike a player.
            Assert.False(scav.IsDown.Value);
            Assert.Equal(1, player.Kills.Value);
            Run("camps", "wait 0.2");
            // The camp's count drops from 3 standing to 2.
            Assert.Contains("2 of 3 standing", string.Join("\n", UnityEngine.Object.FindAnyObjectByType<QFSW.QC.QuantumConsole>().Log));
        }

        [Fact]
        public void Holding_interact_on_a_downed_player_revives_them_and_health_then_regenerates()
        {
            var player = Join();
            var buddy = Buddy(player, 3f);
            Run("wait 1.6");
            // Four hits at 25 each down the pawn standing 3 m ahead.
            for (var i = 0; i < 4; i++) Run("key Player/Attack", "wait 0.2");
            Assert.True(buddy.IsDown.Value);

            // The revive is a held interact; the hold outlasts the two waits, so it is not let go
            // early.
            Run("hold E 3.3", "wait 1.5");
            // Halfway through the revive's roughly three seconds, progress sits between 0.3 and
            // 0.7.
            Assert.InRange(player.ReviveProgress.Value, 0.3f, 0.7f);
            Run("wait 1.9");
            Assert.False(buddy.IsDown.Value);
            // A revived player comes back at 40 health.
            Assert.Equal(40f, buddy.Health.Value);
            Run("wait 5.5");
            // After 5 quiet seconds, health regenerates at 20 a second, so it is above 45 by now.
            Assert.InRange(buddy.Health.Value, 45f, 100f);
        }

        [Fact]
        public void A_downed_player_gives_up_dies_and_respawns_in_town_and_falling_out_of_the_world_respawns_too()
        {
            var player = Join();
            // The walk and wait take the player off the spawn point; "down" then downs them.
            Run("walk 0 1 1", "wait 1.1", "down", "wait 0.2");
            Assert.True(player.IsDown.Value);
            // Holding interact while down gives up, which kills the player and counts a death.
            Run("hold E 2.7", "wait 2.8");
            Assert.True(player.IsDead.Value);
            Assert.Equal(1, player.Deaths.Value);
            // Respawn comes about 3 s after death, at full health.
            Run("wait 3.2");
            Assert.False(player.IsDead.Value);
            Assert.Equal(100f, player.Health.Value);
            // The respawn lands on one of the town's two spawn points.
            Assert.Contains(player.transform.position, new[] { new Vector3(3f, 0f, 3f), new Vector3(-3f, 0f, 3f) });

            // Sixty metres below the ground counts as out of the world and respawns the player in
            // town too.
            Run("teleport 128 -60 140", "wait 0.3");
            Assert.Contains(player.transform.position, new[] { new Vector3(3f, 0f, 3f), new Vector3(-3f, 0f, 3f) });
        }

        [Fact]
        public void Dragging_items_moves_them_into_a_nearby_crate_and_drop_puts_them_in_a_pouch()
        {
            var player = Join();
            // Opens the tab screen and its second tab, then drags inventory row 1 (the iron ore,
            // as the asserts show) onto the crate panel.
            Run("give iron_ore 5", "give copper_ore 3", "crate 8", "wait 1", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[1]",
                "wait 0.3", "press inv-left/ItemRow[1]", "move inv-right", "release inv-right", "wait 0.5");
            var crate = Crate.All[0].GetComponent<ItemContainer>();
            Assert.Equal(5, crate.Primary.Count(ItemIds.IronOre));
            Assert.Equal(0, player.Items.Primary.Count(ItemIds.IronOre));

            // Hovering a row and pressing G drops that stack into a pouch in the world.
            Run("move inv-left/ItemRow[0]", "key G", "wait 0.5");
            Assert.Equal(0, player.Items.Primary.Count(ItemIds.CopperOre));
            var pouch = UnityEngine.Object.FindAnyObjectByType<ItemPouch>();
            Assert.Equal(3, pouch.GetComponent<ItemContainer>().Primary.Count(ItemIds.CopperOre));
        }

        [Theory]
        [InlineData(false, false, true, false, 3.5f, true)]   // the reach is inclusive
        [InlineData(false, false, true, false, 3.6f, false)]
        [InlineData(true, false, true, false, 1f, false)]     // the reviver is down itself
        [InlineData(false, true, true, false, 1f, false)]     // or seated
        [InlineData(false, false, false, false, 1f, false)]   // the target is up
        [InlineData(false, false, true, true, 1f, false)]     // no reviving oneself
        public void A_revive_needs_a_reviver_up_on_foot_within_reach_of_someone_else_who_is_down(
            bool reviverDown, bool seated, bool targetDown, bool self, float distance, bool allowed) =>
            Assert.Equal(allowed, DownedRules.CanRevive(reviverDown, seated, targetDown, self, distance));

        /// <summary>
        /// Regeneration needs at least 5 quiet seconds (inclusive) and runs at 20 a second: 50 + 20
        /// × 0.1 = 52. It caps at the max (99 gives 100) and stops while down.
        /// </summary>
        [Theory]
        [InlineData(50f, 4.9f, false, 50f)]   // not quiet long enough
        [InlineData(50f, 5f, false, 52f)]     // 20 a second
        [InlineData(99f, 9f, false, 100f)]    // never past the max
        [InlineData(50f, 9f, true, 50f)]      // not while down
        public void Health_regenerates_after_five_quiet_seconds_up_to_the_max(float health, float quiet, bool down, float after) =>
            Assert.Equal(after, DownedRules.Regenerate(health, 100f, quiet, 0.1f, down), 3);

        /// <summary>
        /// A mode key beats the cycle key, and weapon, tractor, mining and build are checked in
        /// that order. The cycle goes to the next mode: mining laser goes to build, and build wraps
        /// to weapon.
        /// </summary>
        [Theory]
        [InlineData(MultitoolMode.Build, true, true, false, false, false, MultitoolMode.Weapon)]   // the first-named key wins
        [InlineData(MultitoolMode.Weapon, false, true, true, false, true, MultitoolMode.TractorBeam)]   // a mode key beats the cycle
        [InlineData(MultitoolMode.MiningLaser, false, false, false, false, true, MultitoolMode.Build)]
        [InlineData(MultitoolMode.Build, false, false, false, false, true, MultitoolMode.Weapon)]   // the cycle wraps
        public void Tool_keys_resolve_toward_the_first_named_mode_and_the_cycle_wraps(MultitoolMode current, bool weapon,
            bool tractor, bool mining, bool build, bool cycle, MultitoolMode chosen) =>
            Assert.Equal(chosen, Multitool.Resolve(current, weapon, tractor, mining, build, cycle));

        /// <summary>
        /// The distance is clamped to 2–8 m and sent at 40 counts a metre from 2 m: 5 m gives (5 −
        /// 2) × 40 = 120, and 8 m gives 240.
        /// </summary>
        [Theory]
        [InlineData(1f, 0, 2f)]      // held no nearer than 2 m
        [InlineData(5f, 120, 5f)]
        [InlineData(30f, 240, 8f)]   // nor further than 8 m
        public void The_held_distance_goes_over_the_wire_in_a_byte_within_its_clamp(float metres, byte wire, float back)
        {
            Assert.Equal(wire, TractorBeam.EncodeDistance(metres));
            Assert.Equal(back, TractorBeam.DecodeDistance(wire), 3);
            // Bytes above 240 decode to the clamp's far end of 8 m.
            Assert.Equal(8f, TractorBeam.DecodeDistance(255), 3);
        }
    }
}
