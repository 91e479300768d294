/*
 * Covers the galaxy data, travel rules and the star and nav maps, partly by calling rule and
 * layout functions directly and partly by driving a host session. The constructor reruns the
 * subsystem-registration startup hooks so that statics such as the galaxy are rebuilt for each
 * test, and Dispose resets the engine, runtime and command line. Start opens the game with the
 * in-memory economy and can also join as a guest. Board then spawns a Starhopper, warps the pawn
 * below its pilot camera anchor and sits, returning the ship the pawn pilots.
 */
using System;
using System.IO;
using System.Linq;
using Nebula;
using Nebula.World;
using QFSW.QC;
using Tellatia.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tellatia.Tests
{
    /// <summary>The galaxy, the star and nav maps and travel, run from the host's start.</summary>
    [Collection("Engine")]
    public sealed class WorldJobTests : IDisposable
    {
        /// <summary>
        /// The usual host step of 30 a second. Long flights and waits use a coarser 0.1 s step
        /// instead.
        /// </summary>
        const float Frame = 1f / 30;
        /// <summary>
        /// This session's output is never read. Tests that check output make a second session with
        /// their own writer.
        /// </summary>
        readonly HostSession _host = new HostSession(new StringWriter());

        // A fresh play session's statics (the galaxy is read again from the data), as for every run of the game.
        public WorldJobTests() => EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.SubsystemRegistration);

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        void Start(bool join = true)
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host.Run(Frame, "wait 0.5");
            // Without joining, only the scene runs, which is enough for console commands such as
            // systems.
            if (join) _host.Run(Frame, "click join-guest", "wait 2");
        }

        /// <summary>
        /// Runs a line directly in the scene's Quantum Console and returns the text it produces.
        /// </summary>
        static string Console(string line) => Object.FindAnyObjectByType<QuantumConsole>().InvokeCommand(line);

        /// <summary>`ship starhopper`, a warp beside its pilot seat and `sit`: the guest pilots the ship.</summary>
        ShipController Board()
        {
            _host.Run(Frame, "ship starhopper", "wait 0.5");
            var ship = Object.FindAnyObjectByType<ShipController>();
            var id = ship.Identity;
            // Moves the pilot camera anchor into the ship's scope, then into absolute coordinates
            // on the grid of that scope key, because warp takes absolute positions.
            var at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(id.ScopeKey), id.ToScope(ship.PilotSeat.CameraAnchor.position));
            // Warps 1.6 m below the camera anchor and then sits in the seat.
            _host.Run(Frame, FormattableString.Invariant($"warp {at.x} {at.y - 1.6f} {at.z}"), "wait 0.2", "sit", "wait 0.2");
            Assert.True(Pawn.IsPiloting);
            return ship;
        }

        /// <summary>
        /// Looked up again on every use, from the client's local player.
        /// </summary>
        static PlayerController Pawn => NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();

        static GalaxySystem Ardar => Galaxy.FindSystem("Ardar");
        static PlanetRef Cinder => SystemLayout.FindPlanet("cinder");

        [Fact]
        public void Systems_lists_the_generated_galaxy_around_home_nearest_first()
        {
            Start(join: false);
            var text = Console("systems");
            // Compares exact text, so any change in generation, naming or formatting shows up
            // here.
            Assert.StartsWith("7 systems (29 planets); jump range 60 ly; 6 in range of Hearth, 7 reachable", text);
            Assert.Contains("\n  Hearth  space/1  G  0.0 ly  here  authored: Tessera (temperate), Cinder (volcanic)\n  Ardar  space/284988  A  22.9 ly  in range:", text);
        }

        [Fact]
        public void The_generator_keeps_the_authored_system_and_draws_the_same_spaced_galaxy_every_time()
        {
            var settings = Galaxy.SettingsOf(Locations.Universe);
            var a = GalaxyGenerator.Generate(settings);
            var b = GalaxyGenerator.Generate(settings);
            // Generating twice from the same settings must give the same ids, names and positions
            // in the same order.
            Assert.Equal(a.Select(s => (s.Id, s.Name, s.Position)), b.Select(s => (s.Id, s.Name, s.Position)));
            Assert.Equal((1, "Hearth"), (a[0].Id, a[0].Name));
            // Every generated system after Hearth has an id between 100000 and 999999.
            Assert.All(a.Skip(1), s => Assert.InRange(s.Id, 100000, 999999));
            foreach (var s in a)
                Assert.All(a.Where(t => t != s), t => Assert.True(s.DistanceTo(t) >= settings.MinSeparation));
        }

        [Fact]
        public void A_route_takes_the_fewest_jumps_each_within_range()
        {
            var systems = Galaxy.Systems;
            foreach (var from in systems)
            {
                var hops = JumpRules.HopsFrom(from);
                foreach (var to in systems)
                {
                    var route = JumpRules.Route(from, to);
                    // The route's length equals HopsFrom's count at the destination's index, so
                    // both agree on the fewest jumps.
                    Assert.Equal(hops[to.Index], route.Count);
                    var last = from;
                    // Each hop must be a jump allowed from the one before, starting from the
                    // origin.
                    foreach (var hop in route) { Assert.True(JumpRules.CanJump(last, hop)); last = hop; }
                    // An empty route must leave last at the origin, and any other route must end
                    // at the destination.
                    Assert.Equal(route.Count == 0 ? from : to, last);
                }
            }
            // At least one pair needs more than one hop, so routes with several hops are tested.
            Assert.Contains(systems, s => systems.Any(t => JumpRules.Route(s, t).Count > 1));
        }

        [Theory]
        [InlineData("planet/1/0", false, true, 0f, TravelAction.Jump, "planet:planet/1/1", TravelRules.LandedText)]
        [InlineData("planet/1/0", false, false, 100f, TravelAction.Jump, "planet:planet/1/1", TravelRules.TooLowText)]
        [InlineData("planet/1/0", false, false, 400f, TravelAction.Jump, "planet:planet/1/1", null)]
        [InlineData("planet/1/0", false, false, 400f, TravelAction.SystemJump, "system:284988", TravelRules.SystemJumpFromPlanetText)]
        [InlineData("planet/1/0", false, false, 400f, TravelAction.ReEnter, "planet:planet/1/1", TravelRules.NotInSpaceText)]
        [InlineData("space/1", false, false, 0f, TravelAction.SystemJump, "system:284988", null)]
        [InlineData("space/1", false, false, 0f, TravelAction.Jump, "system:1", "You're in Hearth. Choose a planet or landing zone.")]
        [InlineData("space/1", true, false, 0f, TravelAction.Jump, "planet:planet/1/1", "You're in orbit of Cinder. Choose a landing zone to descend.")]
        [InlineData("space/1", false, false, 0f, TravelAction.Jump, "system:12", TravelRules.NoCourseText)]
        public void Travel_is_refused_with_the_reason_the_pilot_reads(string scope, bool atCinder, bool landed, float height,
            TravelAction action, string course, string reason)
        {
            // Away from Cinder, the point is absolute (0, 1024, 0).
            var absolute = atCinder ? SystemLayout.MarkerAbsolute(Cinder) : new Vector3(0f, 1024f, 0f);
            // A null reason means the travel is allowed. On a planet, the rows check being landed,
            // flying at 100 m (too low), flying at 400 m (allowed), and system jumps and re-entry
            // being refused. In space at Hearth, a jump needs a planet or zone; in Cinder's orbit
            // it needs a zone; and system 12 gives no course.
            Assert.Equal(reason, TravelRules.Refusal(scope, absolute, landed, height, action, Destination.Parse(course)));
        }

        [Fact]
        public void A_course_to_another_system_steps_to_orbit_first_then_jumps_system_by_system()
        {
            var course = Destination.Of(Ardar);
            // From the ground, the first step towards Ardar is a jump to Tessera with Hops 1.
            var fromGround = TravelRules.Step("planet/1/0", Vector3.zero, course);
            Assert.Equal((TravelAction.Jump, "Tessera", 1), (fromGround.Action, fromGround.Planet.Name, fromGround.Hops));
            var fromSpace = TravelRules.Step("space/1", new Vector3(0f, 1024f, 0f), course);
            Assert.Equal((TravelAction.SystemJump, Ardar), (fromSpace.Action, fromSpace.System));
            // A system jump targets that system's space key.
            Assert.Equal(Ardar.SpaceKey, TravelRules.TargetScope(in fromSpace));
        }

        [Fact]
        public void A_pilot_climbs_jumps_to_a_planets_orbit_and_warps_on_to_the_next_system()
        {
            Start();
            var ship = Board();
            // The jump is refused on the pad, so the phase stays Idle.
            _host.Run(Frame, "course cinder", "jump", "wait 0.5");
            Assert.Equal(TravelPhase.Idle, ship.TravelPhase);   // landed: refused
            // Flies for 16 s at 0.1 s steps to climb well above the jump height.
            _host.Run(0.1f, "fly 0 0 1 0 0 0 16", "wait 16");
            _host.Run(Frame, "jump", "wait 0.5");
            Assert.Equal(TravelPhase.Charging, ship.TravelPhase);
            _host.Run(Frame, "wait 4");
            // After charging, both the ship and the pawn are in Hearth's space scope, orbiting
            // Cinder.
            Assert.Equal(("space/1", "space/1"), (ship.Identity.ScopeKey, Pawn.Identity.ScopeKey));
            Assert.Equal(Cinder, SystemLayout.OrbitingPlanet("space/1", TravelRules.AbsoluteOf(ship)));

            _host.Run(Frame, "course ardar", "jump", "wait 4");
            Assert.Equal(TravelPhase.Warping, ship.TravelPhase);
            _host.Run(0.1f, "wait 70");
            // 70 s at 0.1 s steps covers the warp. Both end in Ardar's space, and Committed reads
            // 2.
            Assert.Equal((Ardar.SpaceKey, Ardar.SpaceKey, 2), (ship.Identity.ScopeKey, Pawn.Identity.ScopeKey, TravelDirector.Committed));
        }

        [Fact]
        public void Dev_travel_moves_the_ship_and_its_pilot_at_once()
        {
            Start();
            var ship = Board();
            // The dev travel command moves the ship and pilot without charging or flying.
            _host.Run(Frame, "travel cinder orbit", "wait 1");
            Assert.Equal(("space/1", Cinder), (Pawn.Identity.ScopeKey, SystemLayout.OrbitingPlanet("space/1", TravelRules.AbsoluteOf(ship))));
            _host.Run(Frame, "travel ardar", "wait 1");
            Assert.Equal((Ardar.SpaceKey, Ardar.SpaceKey), (ship.Identity.ScopeKey, Pawn.Identity.ScopeKey));
        }

        [Fact]
        public void The_nav_map_opens_for_the_pilot_and_sets_the_course_picked_on_the_star_map()
        {
            Start();
            var ship = Board();
            var output = new StringWriter();
            var host = new HostSession(output);
            // Opens the map with M, picks result row 2, sets the course, prints the nav status and
            // presses go. The ship is still landed, so the phase stays Idle.
            host.Run(Frame, "key M", "wait 0.2", "click starmap-results/ItemRow[2]", "wait 0.2", "show starmap-action",
                "click starmap-action", "wait 0.2", "show navmap-status", "click navmap-go", "wait 0.5");
            var nav = Object.FindAnyObjectByType<NavMapScreen>();
            Assert.True(nav.IsOpen);
            Assert.Equal(Destination.Of(Cinder), ship.Course);
            Assert.Equal(TravelPhase.Idle, ship.TravelPhase);
            Assert.Contains("#starmap-action \"SET COURSE\"", output.ToString());
            Assert.Contains("#navmap-status \"Take off and climb above 300 m to jump.\"", output.ToString());
            // The pad's start is the pilot's nav map button: it closes the map, and no tab screen opens.
            host.Run(Frame, "key <Gamepad>/start", "wait 0.2");
            Assert.False(nav.IsOpen);
            Assert.False(Object.FindAnyObjectByType<TabScreen>().IsOpen);
        }

        [Fact]
        public void Holding_the_travel_key_in_orbit_descends_to_the_courses_landing_zone()
        {
            Start();
            var ship = Board();
            var output = new StringWriter();
            // A separate session with its own writer, so the show output can be searched. It
            // drives the same game.
            new HostSession(output).Run(Frame, "travel tessera orbit", "wait 1", "course tessera 1", "wait 0.3", "show");
            Assert.Contains("CapsLabel \"HOLD TO DESCEND TO FRONTIER TOWN\"", output.ToString());   // the pilot HUD's prompt
            // Holding B for 2 s in orbit with a zone course starts the descent. Five seconds later
            // the ship is in Tessera's planet scope, within 100 m of the zone across the ground
            // and 200 to 500 m up.
            _host.Run(Frame, "hold B 2", "wait 5");
            var zone = SystemLayout.FindZone(SystemLayout.Tessera, "1");
            var at = TravelRules.AbsoluteOf(ship);
            Assert.Equal(("planet/1/0", "Frontier Town"), (ship.Identity.ScopeKey, zone.DisplayName));
            Assert.InRange(Vector2.Distance(new Vector2(at.x, at.z), zone.Position), 0f, 100f);
            Assert.InRange(TravelRules.HeightAboveGround(ship), 200f, 500f);
        }

        [Fact]
        public void The_tab_star_map_finds_a_system_by_name_and_opens_it()
        {
            Start();
            var output = new StringWriter();
            var host = new HostSession(output);
            // Tab opens the tab screen, whose first tab is the star map. Typing norm into search
            // narrows the results.
            host.Run(Frame, "key Tab", "wait 0.3", "click tabscreen-tabs/Button[0]", "wait 0.3", "click starmap-search", "type norm",
                "wait 0.3", "show starmap-count", "click starmap-results/ItemRow[0]", "wait 0.3", "show starmap-details-stats",
                "click starmap-open", "wait 0.3", "show starmap-crumbs");
            var text = output.ToString();
            Assert.Contains("#starmap-count \"4\"", text);   // Normira and its three planets
            // Carriage returns are removed so the line-break match works on any platform.
            Assert.Contains("\"JUMPS\"\n  Label \"1 jump away\"\n  CapsLabel \"JUMP RANGE\"\n  Label \"In range\"", text.Replace("\r", ""));
            Assert.Contains("CapsButton \"NORMIRA\"", text);
        }

        [Theory]
        [InlineData("tessera", "tessera", 0)]
        [InlineData("tes", "tessera", 100)]
        [InlineData("town", "frontier town", 100)]
        [InlineData("era", "tessera", 304)]
        [InlineData("tsr", "tessera", 403)]
        [InlineData("ts", "tessera", StarMapDirectory.NoMatch)]
        [InlineData("xyz", "tessera", StarMapDirectory.NoMatch)]
        public void The_directory_ranks_exact_then_word_start_then_inside_then_scattered_letters(string query, string name, int score)
        {
            // A lower score is a better match: 0 for exact, 100 for a word start, 304 for inside a
            // word, 403 for scattered letters, and NoMatch otherwise.
            Assert.Equal(score, StarMapDirectory.Score(query, name));
        }

        [Fact]
        public void The_map_context_and_planet_data_of_a_guest_in_town()
        {
            ContractCatalog.Default.ClearCampShare = 1f;   // the board offers camps
            Start();
            // Teleports into town, opens the job board and accepts contract 1.
            _host.Run(Frame, "teleport 118 0 128", "jobboard", "wait 0.5", "contractaccept 1", "wait 0.5");
            var context = new StarMapContext();
            StarMapContext.FromPawn(Pawn, context);
            var id = Pawn.Identity;
            // The pawn's absolute position in the grid of its scope, whose x and z the context
            // should report.
            var at = SystemLayout.ToAbsolute(NebulaChunks.GridFor(id.ScopeKey), id.ToScope(Pawn.transform.position));
            Assert.Equal((Galaxy.Home, SystemLayout.Tessera, true), (context.System, context.Planet, context.HasPosition));
            Assert.Equal(new Vector2(at.x, at.z), context.Position);
            Assert.Equal(Pawn.Contracts.Active.Single().Target, context.Contracts.Single().Id);   // the contracted camp's pin

            var data = PlanetMapData.Of(SystemLayout.Tessera);
            Assert.Equal(SystemLayout.ZonesOf(SystemLayout.Tessera).Count, data.LandingZones);
            Assert.Equal(1 + Settlements.CampsOn(SystemLayout.Tessera).Count, data.ScavCamps);   // Ash camp and the generated ones
            Assert.Contains(data.Locations, item => item.Kind == MapItemKind.Town && item.Name == "Frontier Town");
        }

        [Theory]
        [InlineData("system:1", DestinationKind.System, "Hearth")]
        [InlineData("planet:planet/1/1", DestinationKind.Planet, "Cinder")]
        [InlineData("zone:nowhere", DestinationKind.Zone, "")]
        [InlineData("system:007", DestinationKind.None, "")]
        [InlineData("moon:1", DestinationKind.None, "")]
        public void A_destination_reads_back_from_its_saved_text(string text, DestinationKind kind, string name)
        {
            var destination = Destination.Parse(text);
            // An unknown kind and a zero-padded system id parse as None. A zone that names nothing
            // keeps the Zone kind with an empty name.
            Assert.Equal((kind, name), (destination.Kind, destination.Name));
            // Encode returns the original text for any accepted destination, and an empty string
            // for None.
            Assert.Equal(kind == DestinationKind.None ? "" : text, destination.Encode());
        }

        [Theory]
        [InlineData("planet/1/2", true)]
        [InlineData("planet/01/2", false)]
        [InlineData("planet/1", false)]
        [InlineData("planet/1/2/3", false)]
        [InlineData("space/1/2", false)]
        public void Scope_keys_have_one_spelling(string key, bool planet)
        {
            // Only planet/n/n with no leading zero parses as a planet key, and none of the rows
            // parse as a space key, including space/1/2.
            Assert.Equal(planet, SystemLayout.TryParsePlanetKey(key, out _, out _));
            Assert.False(SystemLayout.TryParseSpaceKey(key, out _));
        }

        [Fact]
        public void An_orbit_arrival_is_in_orbit_of_its_planet_and_the_planets_look_is_drawn_from_its_key()
        {
            // An orbit arrival at Cinder from the +x direction.
            var arrival = SystemLayout.OrbitArrival(Cinder, Vector3.right).position;
            Assert.Equal(Cinder, SystemLayout.OrbitingPlanet("space/1", arrival));
            var planet = Ardar.Planets[0].Ref;
            var look = SystemLayout.VariationOf(planet);
            // Building the variation again from biome, key and star gives the same terrain scale,
            // which shows VariationOf derives it from those inputs.
            Assert.Equal(look.TerrainScale, new PlanetVariation(SystemLayout.Biome(planet), planet.Key, Ardar.Star).TerrainScale);
            var range = SystemLayout.Biome(planet).Variation.ScaleRange;
            Assert.InRange(look.TerrainScale, range.x, range.y);
        }

        [Fact]
        public void The_compass_reads_bearings_clockwise_from_north_on_the_ground_plane()
        {
            // Bearings ignore height: -x reads 270 and +x reads 90. Distance also ignores y, so
            // (3, 4) gives 5.
            Assert.Equal(270f, CompassProjection.Bearing(Vector3.zero, Vector3.left));
            Assert.Equal(90f, CompassProjection.Bearing(Vector3.zero, new Vector3(5f, 9f, 0f)));
            Assert.Equal(5f, CompassProjection.Distance(Vector3.zero, new Vector3(3f, 10f, 4f)));
        }

        [Fact]
        public void The_region_list_opens_on_the_saved_region_and_refuses_an_address_with_a_port()
        {
            // Loads the region list. It validates with no errors, and an unknown saved region
            // falls back to index 0.
            var regions = RegionList.Load();
            Assert.Empty(regions.Validate());
            Assert.Equal(0, regions.InitialIndex("gone", isEditor: false));
            // An address with a port makes Validate report region 'local'.
            regions.regions[0].address = "127.0.0.1:7600";
            Assert.Contains("region 'local' needs a host name or IP address without a port", regions.Validate());
        }
    }
}
