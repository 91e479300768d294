/*
 * Plays through the HUD, the tab screen, the dev console, chat, the join screen, sign-in, resume
 * and the bot by feeding HostSession scripted input lines. It then reads UI Toolkit elements by
 * name across every UIDocument in the scene. Join opens a memory-economy game and clicks the guest
 * button, and every later Run advances frames at a fixed 1/60 s step on the same _host. The pure
 * rules (ChatRateLimiter, JoinScreen.Classify, ResumeRules, SmokeReport) are called directly, with
 * no scene. One test calls Dispose partway through to start a second session in the same process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Nebula;
using QFSW.QC;
using Tellatia.Host;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace Tellatia.Tests
{
    /// <summary>The HUD, the tab screen, the dev console, chat and the join screen, as a guest joined through the host
    /// sees them.</summary>
    [Collection("Engine")]
    public sealed class HudJobTests : IDisposable
    {
        /// <summary>
        /// Set by Join or by the tests that open the game themselves. Run dereferences it, so
        /// calling Run before either throws a NullReferenceException.
        /// </summary>
        HostSession _host;

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        /// <summary>Opens the game and joins as a guest.</summary>
        void Join(params string[] lines)
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(new StringWriter());
            // The waits give the join screen frames to appear and the spawn to finish before the
            // caller's own lines run.
            Run("wait 0.5", "click join-guest", "wait 2");
            Run(lines);
        }

        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        /// <summary>
        /// Reads the local player again on every access, so after a relog it returns the new pawn.
        /// It throws when no pawn has spawned, because LocalPlayer is then null.
        /// </summary>
        static PlayerController Pawn => NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();

        /// <summary>
        /// Searches the root of every UIDocument and returns the first element with that name and
        /// type, or null when none has one. Callers dereference the result, so a missing element
        /// fails with a NullReferenceException rather than a failed assertion.
        /// </summary>
        static T Q<T>(string name) where T : VisualElement =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Select(d => d.rootVisualElement.Q<T>(name)).FirstOrDefault(e => e != null);

        static string Text(string name) => Q<TextElement>(name).text;

        /// <summary>
        /// An element counts as hidden when it carries the hv-motion-hidden class, whatever its
        /// style says.
        /// </summary>
        static bool Hidden(string name) => Q<VisualElement>(name).ClassListContains("hv-motion-hidden");

        /// <summary>
        /// Joins the text of every TextElement under the named element with '|', in query order.
        /// For example, the pickup feed after "give iron_ore 5" reads "+5|Iron ore".
        /// </summary>
        static string Texts(string name) =>
            string.Join("|", Q<VisualElement>(name).Query<TextElement>().ToList().Select(t => t.text));

        /// <summary>
        /// Returns any one loaded object of the type, so these tests rely on there being a single
        /// Hud, TabScreen or QuantumConsole in the scene.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

        // ---- HUD ----

        [Fact]
        public void Vitals_show_full_health_and_the_held_tool()
        {
            Join();
            Assert.True(Find<Hud>().Shown);
            Assert.Equal("100", Text("hud-health-value"));
            Assert.Equal("WEAPON", Text("hud-tool"));
        }

        [Theory]
        [InlineData("killme", "YOU DIED", "Killed by Guest", "RESPAWN IN")]
        [InlineData("down", "YOU'RE DOWN", "Downed by Guest", "WAIT FOR A REVIVE")]
        public void Death_card_names_the_killer_and_what_comes_next(string command, string header, string killer, string caption)
        {
            // The half second after the command gives the death card frames to show before its
            // classes and texts are read.
            Join(command, "wait 0.5");
            Assert.False(Hidden("hud-death"));
            Assert.True(Hidden("hud-vitals"));
            Assert.Equal(header, Texts("hud-death-header"));
            Assert.Equal(killer, Text("hud-death-killer"));
            // Only the caption is upper-cased before the comparison; the header and the killer
            // line must match exactly, case included.
            Assert.Equal(caption, Text("hud-death-caption").ToUpperInvariant());
        }

        [Fact]
        public void Prompt_names_the_use_of_what_the_player_looks_at()
        {
            Join("gotofabricator", "wait 0.5");
            Assert.Equal("USE FABRICATOR", Q<InputHint>("hud-prompt").label.ToUpperInvariant());
            Assert.True(Q<Reticle>("hud-reticle").interactable);
        }

        [Fact]
        public void Pickup_feed_shows_what_arrived()
        {
            Join("give iron_ore 5", "wait 0.3");
            Assert.Equal("+5|Iron ore", Texts("hud-pickups"));
        }

        [Fact]
        public void A_refused_item_use_is_toasted()
        {
            Join("equip iron_ore", "wait 0.3");
            Assert.Contains("CAN'T DO THAT", Texts("hud-toasts"));
        }

        [Fact]
        public void Compass_points_at_the_own_ship_once_away_from_it()
        {
            Join("warp 151 0.2 169.4", "wait 1");
            // Called on the pawn directly between Run calls, so its effect lands only in the
            // frames of the following wait, before the warp away.
            Pawn.RequestPressPadButton("1");
            Run("wait 2", "warp 128 0 60", "wait 1.5");
            Assert.True(Q<Compass>("hud-compass").TryGetMarker(Hud.ShipMarker, out _));
        }

        [Fact]
        public void Contract_tracker_lists_an_accepted_contract_and_marks_its_pad_on_the_compass()
        {
            Join();
            ContractCatalog.Default.ClearCampShare = 0f;   // a delivery: a camp offered may lie on another planet, off the compass
            Run("warp 117.5 0 128", "wait 0.5", "jobboard", "wait 1", "contractaccept 1", "wait 1");
            // Single also asserts that exactly one contract is active. Its compass marker key is
            // WorldMarkerPrefix + "contract:" + its id.
            var contract = Pawn.Contracts.Active.Single();
            Assert.Contains(ContractObjectives.Title(contract), Texts("hud-contracts"));
            Assert.True(Q<Compass>("hud-compass").TryGetMarker(Hud.WorldMarkerPrefix + "contract:" + contract.Id, out _));
        }

        [Fact]
        public void Claim_banner_names_the_claim_entered()
        {
            // The town is entered while the join screen is still up; a beacon placed outside it is the next claim.
            Join("give claim_beacon 1", "warp 400 0 400", "wait 1", "look 0 -400", "wait 0.3", "beaconhere", "wait 0.6");
            Assert.Equal("GUEST'S OUTPOST", Text("hud-claim-banner-title").ToUpperInvariant());
        }

        [Fact]
        public void Crew_invite_card_names_who_invites_and_when_it_expires()
        {
            Join();
            // The invite comes straight from CrewService, from a crew and player that exist only
            // as strings here, with an empty callback. The HUD must show it within the half second
            // that follows.
            CrewService.SendInvite(Pawn.CrewIdentity, "crew-buddy", "player-buddy", "Buddy", _ => { });
            Run("wait 0.5");
            Assert.False(Hidden("hud-invite"));
            Assert.Equal("Buddy invites you to their crew", Text("hud-invite-text"));
            Assert.StartsWith("Expires in ", Text("hud-invite-detail"));
            Assert.Equal("HOLD TO ACCEPT", Q<InputHint>("hud-invite-accept").label.ToUpperInvariant());
        }

        // ---- tab screen ----

        [Fact]
        public void Tab_opens_the_remembered_tab_E_switches_and_Tab_closes()
        {
            // The first open is expected on the map tab. E then moves to the inventory tab, and
            // reopening after Tab has closed the screen must land on the inventory tab again, as
            // saved in PlayerPrefs under PrefLastTab.
            Join("key Tab", "wait 0.2");
            var screen = Find<TabScreen>();
            Assert.True(screen.IsOpen);
            Assert.False(Find<Hud>().Shown);
            Assert.Equal(TabScreen.MapTab, screen.SelectedTab);
            Run("key E", "wait 0.2", "key Tab", "wait 0.2");
            Assert.False(screen.IsOpen);
            Run("key Tab", "wait 0.2");
            Assert.Equal(TabScreen.InventoryTab, screen.SelectedTab);
            Assert.Equal(TabScreen.InventoryTab, PlayerPrefs.GetInt(TabScreen.PrefLastTab));
        }

        [Fact]
        public void Wallet_tab_shows_the_credits()
        {
            Join("givecredits 250", "wait 0.3", "key Tab", "wait 0.5");
            Assert.Equal("250 CREDITS", Text("inv-credits").ToUpperInvariant());
        }

        [Fact]
        public void Inventory_tab_lists_what_the_player_carries()
        {
            // Button[1] is the second button of the tab strip. The row reads name, category, count
            // and volume: 5 ore show as 50 L, which is 10 L each.
            Join("give iron_ore 5", "wait 0.3", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[1]", "wait 0.3");
            Assert.Contains("Iron ore|RESOURCE|5|50 L", Texts("inv-left"));
        }

        [Fact]
        public void Crafting_tab_lists_a_bought_blueprint_and_shows_its_recipe()
        {
            // The blueprint is bought at the vendor first. Button[3] then opens the crafting tab,
            // and selecting ItemRow[0], the only blueprint, reveals its recipe.
            Join("givecredits 500", "warp 138.5 0 128", "wait 0.5", "vendorbuy blueprint_copper_wire", "wait 1",
                "key Tab", "wait 0.3", "click tabscreen-tabs/Button[3]", "wait 0.3", "click craft-blueprints/ItemRow[0]", "wait 0.3");
            Assert.Equal("1", Text("craft-blueprints-count"));
            Assert.False(Hidden("craft-recipe"));
            Assert.Equal("COPPER WIRE", Text("craft-recipe-title").ToUpperInvariant());
        }

        [Fact]
        public void Crew_tab_says_how_to_invite_while_alone()
        {
            Join("key Tab", "wait 0.3", "click tabscreen-tabs/Button[4]", "wait 0.3");
            // A lone guest shows a crew count of 0/4 together with the empty-crew hint.
            Assert.Equal("0/4", Text("crew-count"));
            Assert.False(Hidden("crew-empty"));
        }

        [Fact]
        public void Opening_a_pouch_opens_the_inventory_tab_with_the_pouch_beside_it()
        {
            // G on the hovered ore row drops it as a pouch. Tab closes the screen, the view
            // pitches down at the pouch, and E opens it. That must reopen the tab screen on the
            // inventory tab, with the pouch listed on the right.
            Join("give iron_ore 4", "wait 0.3", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[1]", "wait 0.3",
                "move inv-left/ItemRow[0]", "key G", "wait 0.5", "key Tab", "wait 0.5", "look 0 -700", "wait 0.3", "key E", "wait 0.5");
            Assert.True(Find<TabScreen>().IsOpen);
            Assert.Equal(TabScreen.InventoryTab, Find<TabScreen>().SelectedTab);
            Assert.StartsWith("ITEM POUCH|TAKE ALL", Texts("inv-right").ToUpperInvariant());
        }

        [Fact]
        public void Quit_dialog_asks_then_quits()
        {
            Join("key Tab", "wait 0.3", "click tabscreen-quit", "wait 0.3");
            Assert.True(Find<TabScreen>().IsQuitDialogOpen);
            // No wait follows the confirm click, so the quit request must already be set by the
            // click itself.
            Run("click tabscreen-quit-confirm");
            Assert.True(EngineLoop.QuitRequested);
        }

        // ---- dev console ----

        [Fact]
        public void Console_opens_over_the_game_and_help_lists_the_commands()
        {
            // Backquote toggles the console. While it is open the HUD is not shown, and closing it
            // shows the HUD again.
            Join("key Backquote", "wait 0.2");
            Assert.True(DevConsole.IsOpen);
            Assert.False(Find<Hud>().Shown);
            Run("help");
            // The help text is taken as the last line of the QuantumConsole log, so nothing else
            // may log after help.
            var help = Find<QuantumConsole>().Log.Last();
            Assert.Contains("whoami", help);
            Run("key Backquote", "wait 0.2");
            Assert.False(DevConsole.IsOpen);
            Assert.True(Find<Hud>().Shown);
        }

        [Fact]
        public void Debug_commands_tell_who_and_where_the_player_is_and_time_the_frames()
        {
            // Every answer lands in the console log. Scatter is run twice, half a second apart:
            // the first call only says to ask again, and the second reports the average frame
            // time.
            Join("whoami", "where", "rendercheck", "scatter", "wait 0.5", "scatter");
            var log = string.Join("\n", Find<QuantumConsole>().Log);
            // The backreference \1 makes the client number printed by whoami equal the one inside
            // the pawn's name. "identity " followed directly by a newline means the guest has an
            // empty identity.
            Assert.Matches(@"client (\d+) 'Guest'\nidentity \nsaved as player:Guest\npawn Player Guest \(\1\)", log);
            Assert.Contains("planet/1/0 absolute (", log);
            Assert.Contains("every renderer and camera is finite", log);
            Assert.Contains("timing frames: ask again in a few seconds", log);
            Assert.Matches(@"last \d+ frames: [\d.]+ ms average", log);
        }

        [Fact]
        public void Answers_that_come_back_later_still_print_in_a_second_session()
        {
            // The first session's equip refusal is answered late. After Dispose and a second Join,
            // the refusal text must still reach the new session's console.
            Join("equip iron_ore", "wait 0.3");
            Dispose();
            Join("equip iron_ore", "wait 0.3");
            Assert.Contains("Equip iron_ore: Can't do that right now. Try again in a moment.", Find<QuantumConsole>().Log);
        }

        // ---- chat ----

        [Fact]
        public void Chat_refuses_a_sixth_line_sent_at_once()
        {
            Join();
            // Each of the six rounds opens chat, types a line and sends it in about 0.1 s of
            // frames, so all six fall inside one burst.
            for (int i = 1; i <= 6; i++) Run("key Enter", "wait 0.05", "type line " + i, "key Enter", "wait 0.05");
            Run("wait 0.2");
            var log = Texts("hud-chat-log");
            Assert.Contains("line 5", log);
            Assert.DoesNotContain("line 6", log);
            Assert.EndsWith("You're sending messages too fast. Wait a moment, then try again.", log);
        }

        [Theory]
        [InlineData(1.9f, false)]
        [InlineData(2f, true)]
        public void Chat_limiter_gives_back_one_line_every_two_seconds(float later, bool taken)
        {
            // With Burst lines all taken at time 10, one more is refused at 11.9 and taken at 12.
            // A line comes back every two seconds.
            var limiter = new ChatRateLimiter();
            for (int i = 0; i < ChatRateLimiter.Burst; i++) Assert.True(limiter.TryTake(10f));
            Assert.Equal(taken, limiter.TryTake(10f + later));
        }

        [Fact]
        public void One_menu_at_a_time_the_tab_screen_stays_shut_while_chat_holds_the_menu()
        {
            Join("key Enter", "wait 0.2", "key Tab", "wait 0.2");
            // GameMenu.Owner holds the menu that has the screen. With chat open it stays
            // ChatPanel, and the Tab key does not open the tab screen.
            Assert.IsType<ChatPanel>(GameMenu.Owner);
            Assert.False(Find<TabScreen>().IsOpen);
        }

        [Fact]
        public void Global_chat_reaches_the_log()
        {
            Join("key Enter", "wait 0.2", "type hello there", "key Enter", "wait 0.3");
            Assert.Equal("Guest|hello there", Texts("hud-chat-log"));
            // The chat control sends too, as the send hint shows, whatever key or pad button it is bound to.
            Run("key Enter", "wait 0.2", "type by the control", "key Menu/Chat", "wait 0.3");
            // The log alternates sender and text, so two messages make four '|'-separated parts.
            Assert.Equal("Guest|hello there|Guest|by the control", Texts("hud-chat-log"));
        }

        // ---- join, sign-in, resume ----

        [Fact]
        public void Signing_in_through_the_bridge_joins_as_the_account()
        {
            // The bridge runs as a separate dotnet process. The finally block kills it and waits
            // for it to exit, even when an assertion inside fails.
            var bridge = StartBridge(out var url);
            try
            {
                SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory", "-tellatia-bridge", url });
                _host = new HostSession(new StringWriter());
                Run("wait 0.5", "click join-primary");
                // Until is used instead of fixed waits because the code and the approval come back
                // from another process in real time, not from a frame.
                Until(() => TellatiaAccount.UserCode.Length > 0);
                // Visiting the link with the account's name approves the code.
                using (var http = new HttpClient()) http.Send(new HttpRequestMessage(HttpMethod.Get, TellatiaAccount.LinkUrl + "&name=Ada"));
                Until(() => Text("join-account-name") == "Ada");
                Run("wait 0.5", "click join-primary");   // the form crossfades back in first
                Until(() => NebulaBootstrap.Instance.Client.LocalPlayer != null);
            }
            finally
            {
                bridge.Kill();
                bridge.WaitForExit();
            }
            // The subject is read after the bridge is gone. The persistent key "player:" +
            // subject, the wallet owner and the "Player Ada (" name must all follow from the
            // signed-in account.
            var subject = TellatiaAccount.Subject;
            var player = NebulaBootstrap.Instance.Client.LocalPlayer;
            Assert.NotNull(player);
            Assert.StartsWith("user_", subject);
            Assert.StartsWith("Player Ada (", player.name);
            Assert.Equal("player:" + subject, player.GetComponent<PersistentEntity>().Key);
            Assert.Equal(subject, player.GetComponent<PlayerWallet>().Owner.Value);
        }

        [Fact]
        public void An_expired_launcher_token_is_refused_with_the_expiry_message()
        {
            // The claims JSON is made base64url by dropping the '=' padding and swapping '+' and
            // '/' for '-' and '_'. Its exp claim lies in the past, so the token is refused before
            // any join.
            var claims = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"user_test\",\"name\":\"Tester\",\"aud\":\"tellatia\",\"exp\":946684800}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The token is a header, the claims and an empty signature, joined by dots.
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory", "-nebula-auth-token", "eyJhbGciOiJub25lIn0." + claims + "." });
            _host = new HostSession(new StringWriter());
            Run("wait 0.5");
            Assert.Equal("Your sign-in has expired. Sign in again to keep playing.", Text("join-message"));
            Assert.Equal("SIGN IN", Q<CapsButton>("join-primary").text.ToUpperInvariant());
            Assert.Null(NebulaBootstrap.Instance.Client.LocalPlayer);
        }

        /// <summary>The stand-in sign-in bridge on a free loopback port, as its own process.</summary>
        static Process StartBridge(out string url)
        {
            // A TcpListener on port 0 lets the OS pick a free loopback port. It is stopped
            // straight away so the bridge can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // DOTNET_HOST_PATH, when set, names the dotnet host; otherwise "dotnet" is started by
            // name.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, UseShellExecute = false };
            // The bridge gets its DLL path and the port number, cut from the url after its last
            // colon.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SignInBridge.dll"), url.Substring(url.LastIndexOf(':') + 1) }) info.ArgumentList.Add(a);
            var bridge = Process.Start(info);
            // Reading the first stdout line blocks until the bridge reports that it is listening.
            // The rest is drained in the background so the output pipe never fills.
            bridge.StandardOutput.ReadLine();   // listening
            _ = bridge.StandardOutput.ReadToEndAsync();
            return bridge;
        }

        /// <summary>Runs frames until `done`: the bridge answers in real time.</summary>
        void Until(Func<bool> done)
        {
            // Fails with "timed out" after 20 real seconds. Each round runs 0.1 s of frames, then
            // sleeps 10 ms of wall time so the other process can answer.
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                Run("wait 0.1");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Classify sorts join error text into a Problem; text it does not recognise falls to
        /// Other.
        /// </summary>
        [Theory]
        [InlineData("join rejected: token has expired", JoinScreen.Problem.SignInExpired)]
        [InlineData("join rejected: bad token audience", JoinScreen.Problem.SignInRejected)]
        [InlineData("join rejected: world full", JoinScreen.Problem.Refused)]
        [InlineData("Could not reach 127.0.0.1", JoinScreen.Problem.Unreachable)]
        [InlineData("something new", JoinScreen.Problem.Other)]
        public void Join_failures_are_told_apart(string error, JoinScreen.Problem problem) =>
            Assert.Equal(problem, JoinScreen.Classify(error));

        [Fact]
        public void A_guest_who_relogs_resumes_where_they_logged_out()
        {
            // After the disconnect, the same guest rejoins and must stand within 0.5 m of where
            // the pawn was left.
            Join("warp 200 0 140", "wait 1");
            var left = Pawn.transform.position;
            NebulaBootstrap.Instance.Client.Disconnect();
            Run("wait 1", "click join-guest", "wait 2");
            Assert.True(Vector3.Distance(left, Pawn.transform.position) < 0.5f);
        }

        /// <summary>
        /// Each row pairs a saved place and a ship location with the reason Decide gives for
        /// sending the player to town. In the last row the place has no position set, and the ship
        /// parked at (4, 0, 0) gives the reported "moved 4.0 m".
        /// </summary>
        public static TheoryData<ResumePlace, ShipLocation, string> Refusals => new TheoryData<ResumePlace, ShipLocation, string>
        {
            { new ResumePlace { Scope = SystemLayout.PlanetKey, Dead = true }, default, "they logged out dead" },
            { new ResumePlace { Scope = "planet/9/9" }, default, "'planet/9/9' is not a place in this system" },
            { new ResumePlace { Scope = SystemLayout.PlanetKey, ShipKey = "ship:a" }, new ShipLocation(ShipWhereabouts.Stored), "the ship ship:a was stored" },
            { new ResumePlace { Scope = SystemLayout.PlanetKey, ShipKey = "ship:a" },
              new ShipLocation(ShipWhereabouts.Parked, SystemLayout.PlanetKey, new Vector3(4, 0, 0), true), "the ship ship:a moved 4.0 m" },
        };

        [Theory]
        [MemberData(nameof(Refusals))]
        public void Resume_sends_to_town_when_the_saved_place_no_longer_holds(ResumePlace place, ShipLocation ship, string reason)
        {
            // The lambda makes SystemLayout.PlanetKey the only known scope, which is why
            // 'planet/9/9' is refused.
            var plan = ResumeRules.Decide(place, ship, scope => scope == SystemLayout.PlanetKey);
            Assert.True(plan.IsTown);
            Assert.Equal(reason, plan.Reason);
        }

        /// <summary>
        /// The arguments are: colliders present, blocked, floor found, floor height and saved
        /// height, with 10 passed after them as the terrain height. A saved 7 sits 3 m under the
        /// terrain and is refused; a saved 8 sits 2 m under it and is standable.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, 0f, 0f, false)]   // no floor under the spot
        [InlineData(true, true, true, 0f, 0f, false)]     // something in the way
        [InlineData(true, false, true, 0f, 31f, false)]   // a drop of 31 m
        [InlineData(false, false, false, 0f, 7f, false)]  // 3 m under the terrain (at 10)
        [InlineData(false, false, false, 0f, 8f, true)]   // 2 m under it: lifted to the surface
        public void Resume_stands_only_on_a_standable_spot(bool colliders, bool blocked, bool floor, float floorY, float savedY, bool standable) =>
            Assert.Equal(standable, ResumeRules.CheckSpot(colliders, blocked, floor, floorY, savedY, 10f, out _, out _));

        // ---- the bot ----

        [Fact]
        public void A_bot_client_joins_by_itself_and_runs_its_script()
        {
            var output = Path.GetTempFileName();
            // -nebula-bot and -tellatia-bot idle make the client join and run the idle script with
            // no input lines. Its log is written to the temp file named by -tellatia-bot-out.
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory", "-nebula-bot", "-tellatia-bot", "idle", "-tellatia-bot-out", output });
            _host = new HostSession(new StringWriter());
            Run("wait 4");
            var lines = File.ReadAllText(output);
            File.Delete(output);
            Assert.Contains("[bot] Guest spawned: scope 'planet/1/0'", lines);
            Assert.Contains("in town True", lines);
            // Carriage returns are removed so the two adjacent script lines match whatever line
            // endings were written.
            Assert.Contains("[bot] script idle, pad 1\n[bot] script done", lines.Replace("\r", ""));
            Assert.True(Pawn.Autopilot);
            Assert.False(Find<Hud>().enabled);
        }

        [Theory]
        [InlineData(new[] { "a", "b" }, new[] { "a", "b" }, "PASS")]
        [InlineData(new[] { "a", "b" }, new[] { "a" }, "FAIL")]        // ran out of time
        [InlineData(new[] { "a", "b" }, new[] { "b", "a" }, "FAIL")]   // out of order
        [InlineData(new[] { "a" }, new[] { "a", "a" }, "FAIL")]        // a step twice
        public void Smoke_verdict_passes_only_every_step_in_order(string[] steps, string[] passed, string verdict)
        {
            var report = new SmokeReport(steps);
            // Steps that are passed out of order, twice, or only in part all give FAIL.
            foreach (var step in passed) report.Pass(step, 1f);
            Assert.Equal("[smoke] RESULT " + verdict, report.Result());
        }
    }
}
