/*
 * Drives the vendor, the job board, the Fabricator, the crate dispenser, crates, the cargo grid,
 * gear and pouches through HostSession lines. It asserts on the player's wallet, inventory and
 * contracts, and on text that the show command writes to the shared _out writer. Join opens a
 * memory-economy game and returns the guest's PlayerController, while Use and Hold wrap the
 * interact key and press-and-hold buttons. Two tests start a SpacetimeServer process on a free
 * loopback port and check that EconomyService.Router attaches to it. The last group calls
 * VendorRules, CraftRules, ContractRules and LootTable directly, on storages built after a catalog
 * reset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Nebula;
using Tellatia.Economy;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The item and trade jobs through the host: the vendor, the job board, the Fabricator, the crate
    /// dispenser, crates and their cargo grid, gear, pouches; the economy keeper taken up when it comes up after the
    /// game. Frontier Town stands at (128, 0, 128).</summary>
    [Collection("Engine")]
    public sealed class ItemsJobTests : IDisposable
    {
        /// <summary>
        /// Warp spots beside the vendor and the job board, 10.5 m either side of the town's x of
        /// 128, and 0.2 m up.
        /// </summary>
        const string AtVendor = "warp 138.5 0.2 128", AtBoard = "warp 117.5 0.2 128";
        /// <summary>
        /// One writer serves the whole test, so text from earlier show lines can still be searched
        /// through _out.ToString().
        /// </summary>
        readonly StringWriter _out = new StringWriter();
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
            Run("wait 0.5", "click join-guest", "wait 2");
            // Throws if no pawn has spawned within the two seconds, because LocalPlayer is then
            // null.
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        /// <summary>Faces the given heading (0 north, 90 east...) and presses the interact key.</summary>
        void Use(float yaw) => Run($"walk 0 0 0.1 {yaw}", "wait 0.2", "key E", "wait 0.5");

        /// <summary>
        /// Presses, holds for the given seconds, releases, then runs 0.3 s more. The default is 1.2
        /// s; longer holds are passed where a button needs them, such as 2.5 s for abandon.
        /// </summary>
        void Hold(string button, float seconds = 1.2f) => Run($"press {button}", $"wait {seconds}", $"release {button}", "wait 0.3");

        [Fact]
        public void The_economy_keeper_that_comes_up_after_the_game_is_used()
        {
            // Port 0 makes the OS pick a free loopback port. The probe is stopped so the keeper
            // can bind that port later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SceneBuilder.OpenGame(new[] { "-tellatia-economy-uri", "http://127.0.0.1:" + port });
            _host = new HostSession(_out);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 2) Run("wait 0.1");   // nothing listens yet: the connection is refused
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, UseShellExecute = false };
            // The keeper gets the port and EconomySettings.DevWorkerSecret. The game itself was
            // started with no secret argument.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SpacetimeServer.dll"), port.ToString(), "--secret",
                         EconomySettings.DevWorkerSecret }) info.ArgumentList.Add(a);
            using var keeper = Process.Start(info);
            // Drains the keeper's output in the background so a full pipe cannot stall it.
            _ = keeper.StandardOutput.ReadToEndAsync();
            try
            {
                while (!EconomyService.Router.IsAttached && clock.Elapsed.TotalSeconds < 25) Run("wait 0.1");
                Assert.StartsWith("SpacetimeDB", EconomyService.Router.Description);
            }
            finally { keeper.Kill(); keeper.WaitForExit(); }
        }

        [Fact]
        public void The_vendor_screen_sells_one_of_the_inventory_ore_and_then_all_the_rest_for_credits()
        {
            var player = Join();
            Run("give iron_ore 5", AtVendor);
            Use(90);
            // One ore is put up for sale and sold for 10 credits, leaving 4. Sell all then adds 40
            // for those 4, making 50 in all.
            Run("click vendor-sale-one");
            Hold("vendor-sell");
            Assert.Equal(10, player.Wallet.Credits);
            Assert.Equal(4, player.Inventory.Count(ItemIds.IronOre));
            Hold("vendor-sources/CapsButton[0]");   // the inventory's "Sell all"
            // show writes the toasts into _out, where the message for the last 4 items is looked
            // for.
            Run("show vendor-toasts");
            Assert.Equal(50, player.Wallet.Credits);
            Assert.Equal(0, player.Inventory.Count(ItemIds.IronOre));
            Assert.Contains("4 items for 40 credits.", _out.ToString());
        }

        [Fact]
        public void Pointed_at_the_economy_keeper_the_game_keeps_the_sale_there()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, UseShellExecute = false };
            // Here the keeper gets the secret "s" and the database "t", and the game is started
            // with the same two values.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SpacetimeServer.dll"), port.ToString(), "--secret", "s", "--db", "t" })
                info.ArgumentList.Add(a);
            using var keeper = System.Diagnostics.Process.Start(info);
            try
            {
                // Reads stdout until a line starts with "listening", or until the stream ends.
                for (string line; (line = keeper.StandardOutput.ReadLine()) != null && !line.StartsWith("listening");) { }
                _ = keeper.StandardOutput.ReadToEndAsync();
                SceneBuilder.OpenGame(new[] { "-tellatia-economy-uri", $"http://127.0.0.1:{port}", "-tellatia-economy-db", "t", "-tellatia-economy-secret", "s" });
                _host = new HostSession(_out);
                Run("wait 2", "click join-guest", "wait 2", "give iron_ore 5", "wait 0.5", AtVendor, "wait 0.2", "vendorsell", "wait 1");
                Assert.StartsWith("SpacetimeDB", EconomyService.Router.Description);
                Assert.Equal(50, NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>().Wallet.Credits);
            }
            finally { keeper.Kill(); keeper.WaitForExit(); }
        }

        [Fact]
        public void The_vendor_screen_sells_a_crate_on_its_sell_pad_with_sell_all()
        {
            var player = Join();
            // A crate of 10 copper ore is placed by the vendor's sell pad. Selling all of it gives
            // 120 credits, 12 each, and leaves the crate empty.
            Run("warp 138.5 0.2 129.5", "walk 0 0 0.1 0", "crate 1", "wait 0.5", "crategive copper_ore 10", AtVendor);
            Use(90);
            Run("wait 1");   // the pad's listing comes every second
            Hold("vendor-sources/CapsButton[0]");
            Assert.Equal(120, player.Wallet.Credits);
            Assert.True(Crate.All[0].Contents.IsEmpty);
        }

        [Fact]
        public void The_vendor_screen_buys_a_blueprint_into_the_wallet_and_vendorbuy_an_item_into_the_inventory()
        {
            var player = Join();
            Run("givecredits 1000", AtVendor);
            Use(90);
            Run("click vendor-tabs/Button[1]", "wait 0.2");
            Hold("vendor-buy");   // the first offer: the copper wire blueprint, 200
            Assert.Equal(800, player.Wallet.Credits);
            Assert.Contains("blueprint_copper_wire", player.Wallet.Blueprints);
            // Two backpacks are asked for. After the 200 blueprint, 800 credits remain; the first
            // backpack costs 600 and leaves 200.
            Run("vendorbuy small_backpack", "wait 0.3", "vendorbuy small_backpack", "wait 0.3");
            Assert.Equal(1, player.Inventory.Count("small_backpack"));
            Assert.Equal(200, player.Wallet.Credits);   // the second one was refused: 600 is more than 200
        }

        [Fact]
        public void The_job_board_screen_accepts_a_delivery_and_a_crate_on_its_pad_delivers_it_for_the_reward()
        {
            var player = Join();
            ContractCatalog.Default.ClearCampShare = 0f;   // every offer a delivery
            // A crate on the delivery pad with enough of every resource the board asks for.
            Run("warp 116 0.2 130", "walk 0 0 0.1 0", "crate 8", "wait 0.5",
                "crategive iron_ore 200", "crategive copper_ore 200", "crategive quartz_crystal 100", AtBoard);
            Use(270);
            // The offers are read from the screen object to learn which row holds the first
            // delivery and what it pays. The UI click then picks that row by its index.
            var offers = UnityEngine.Object.FindAnyObjectByType<JobBoardScreen>().Offers.ToList();
            int index = offers.FindIndex(o => o.Kind == ContractKind.Delivery);
            var offer = offers[index];
            Run($"click jobboard-offers/ItemRow[{index}]");
            Hold("jobboard-accept");
            Assert.Equal(offer.Id, Assert.Single(player.Contracts.Active).Id);

            Hold("jobboard-deliver");
            Assert.Empty(player.Contracts.Active);
            Assert.Equal(offer.RewardCredits, player.Wallet.Credits);
            // The crate held 100 quartz, or 200 of each ore, so what the delivery took from it
            // must equal what the offer said remained.
            Assert.Equal(offer.Remaining, (offer.ItemId == ItemIds.QuartzCrystal ? 100 : 200) - Crate.All[0].Contents.Count(offer.ItemId));
        }

        [Fact]
        public void The_job_board_screen_abandons_an_accepted_contract()
        {
            var player = Join();
            // The contract is accepted through commands first. The screen is then opened facing
            // west, 270, only to abandon it.
            Run(AtBoard, "jobboard", "wait 0.5", "contractaccept 1", "wait 0.3");
            Assert.Single(player.Contracts.Active);
            Use(270);
            Run("click jobboard-active/ItemRow[0]");
            Hold("jobboard-abandon", 2.5f);
            Assert.Empty(player.Contracts.Active);
        }

        [Fact]
        public void The_fabricator_crafts_from_a_blueprint_and_inputs_dragged_into_it()
        {
            var player = Join();
            // craftkit is asked for two copper wires' worth, and gotofabricator brings the pawn to
            // the Fabricator before Use faces north.
            Run("craftkit copper_wire 2", "wait 0.3", "gotofabricator");
            Use(0);
            // Each drag is a press on a row, a move onto a stat bar, and a release on that same
            // bar, with 0.3 s for the move to land.
            Run("press inv-left/ItemRow[1]", "move inv-right/StatBar[0]", "release inv-right/StatBar[0]", "wait 0.3",   // blueprint
                "press inv-left/ItemRow[0]", "move inv-right/StatBar[1]", "release inv-right/StatBar[1]", "wait 0.3");  // ore
            Hold("fabricator-craft-all");
            var items = player.Items;
            // The Fabricator's input and output are separate storages in the player's
            // ItemContainer, found by their names.
            Assert.Equal(2, items.Storage(items.IndexOf(ItemContainer.FabricatorOutputName)).Count("copper_wire"));
            Assert.Equal(0, items.Storage(items.IndexOf(ItemContainer.FabricatorInputName)).Count(ItemIds.CopperOre));
        }

        [Fact]
        public void The_dispenser_button_drops_a_crate_on_its_spot_and_refuses_while_the_spot_is_taken()
        {
            Join();
            Run("warp 126.5 0.2 117.5");
            Use(180);   // the 1 SSU button
            var crate = Assert.Single(Crate.All);
            Assert.Equal(CrateSize.One, crate.Size);
            Assert.InRange(Vector3.Distance(crate.transform.position, new Vector3(0f, 0.5f, -15f)), 0f, 0.05f);   // resting on the spot
            // After 3 s, E on the button again must be refused while the first crate still sits on
            // the spot. The prompt text is shown into _out.
            Run("wait 3", "key E", "wait 0.5", "show hud-prompt");
            Assert.Single(Crate.All);
            Assert.Contains("DROP SPOT BLOCKED", _out.ToString());
        }

        [Fact]
        public void A_collapsed_crate_expands_where_aimed_and_collapses_back_and_scrapping_a_crate_empties_it_into_the_inventory()
        {
            var player = Join();
            // The collapsed crate is placed with Attack after expand and a downward look.
            // Afterwards the crate exists and the item is gone from the inventory.
            Run("give collapsed_crate_1 1", "wait 0.3", "expand", "look 0 -500", "wait 0.2", "key Player/Attack", "wait 0.5");
            Assert.Single(Crate.All);
            Assert.Equal(0, player.Inventory.Count("collapsed_crate_1"));
            Run("collapse", "wait 0.5");
            Assert.Empty(Crate.All);
            Assert.Equal(1, player.Inventory.Stacks.Where(s => s.ItemId == "collapsed_crate_1").Sum(s => s.Count));

            // Scrapping a crate that holds 10 iron ore removes the crate and moves all 10 into the
            // inventory.
            Run("crate 2", "wait 0.5", "crategive iron_ore 10", "scrapcrate", "wait 0.5");
            Assert.Empty(Crate.All);
            Assert.Equal(10, player.Inventory.Count(ItemIds.IronOre));
        }

        [Fact]
        public void A_crate_let_go_over_the_town_cargo_grid_snaps_into_it()
        {
            Join();
            // The crate is made, grabbed with the second slot and Attack, carried forward by
            // holding W for 0.4 s, and let go with Attack again. It must then snap to grid
            // town-ground-1 and be attached.
            Run("warp 134 0.2 107", "walk 0 0 0.1 0", "crate 1", "wait 0.5", "key Digit2", "look 0 -250", "wait 0.2",
                "key Player/Attack", "wait 0.3", "hold W 0.4", "wait 0.8", "key Player/Attack", "wait 0.5");
            var crate = Assert.Single(Crate.All);
            Assert.Equal("town-ground-1", crate.SnapGridId.Value);
            Assert.True(crate.GetComponent<FrameAttachment>().Attached);
        }

        [Fact]
        public void The_inventory_page_equips_gear_and_takes_all_back_from_a_dropped_pouch_picked_among_its_side_tabs()
        {
            var player = Join();
            Run("give small_backpack 1", "give iron_ore 4", "crate 1", "wait 0.5", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[1]",
                "wait 0.3", "click inv-left/ItemRow[1]", "click inv-details-place", "wait 0.5");
            Assert.Equal(1, player.Gear.Count("small_backpack"));
            Assert.Equal(750000, player.Inventory.VolumeCapacity);   // 0.25 m³ more

            Run("move inv-left/ItemRow[0]", "key G", "wait 0.5", "show inv-right");
            Assert.Contains("\"1 SSU CRATE\"", _out.ToString());   // the crate stays on the right until the pouch's tab is picked
            Run("click inv-right-tabs/CapsLabel[1]", "wait 0.3", "click inv-take-all", "wait 0.5");
            Assert.Equal(4, player.Inventory.Count(ItemIds.IronOre));
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<ItemPouch>());
        }

        // ---- the rules the trade jobs rest on, with the game's own catalogs ----

        static ItemStorage Storage(float cubicMetres, params (string Id, int Count)[] stacks)
        {
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.SubsystemRegistration);   // fresh catalogs, as at a start
            // Builds a storage named "test" with a volume of cubicMetres, then adds the given
            // stacks in order.
            var storage = ItemStorage.Create("test", cubicMetres, 50f, ItemCatalog.Default);
            foreach (var (id, count) in stacks) storage.Add(id, count);
            return storage;
        }

        /// <summary>
        /// The source holds 5 iron ore, 3 copper ore and a backpack. "All" takes every unit, so all
        /// 5 iron plus 1 more overdraws, and the whole sale is refused with 0 credits.
        /// </summary>
        [Theory]
        [InlineData("iron_ore 2,copper_ore All", VendorRefusal.None, 56)]   // 2 x 10 + all 3 x 12
        [InlineData("iron_ore 6", VendorRefusal.NotEnoughItems, 0)]
        [InlineData("iron_ore All,iron_ore 1", VendorRefusal.NotEnoughItems, 0)]   // all 5, then one more
        [InlineData("iron_ore 1,small_backpack 1", VendorRefusal.NotSellable, 0)]
        [InlineData("iron_ore 0", VendorRefusal.NothingToSell, 0)]
        public void A_sale_is_planned_whole_or_refused(string request, VendorRefusal refusal, long total)
        {
            var source = Storage(1f, ("iron_ore", 5), ("copper_ore", 3), ("small_backpack", 1));
            // Each request part is "id count", split on a space, with "All" turned into
            // VendorRules.All.
            var asked = request.Split(',').Select(r => r.Split(' '))
                .Select(r => new ItemStack(r[0], "", r[1] == "All" ? VendorRules.All : int.Parse(r[1]))).ToList();
            Assert.Equal(refusal, VendorRules.PlanSale(VendorCatalog.Default, source, asked, new List<SaleLine>(), out long credits));
            Assert.Equal(total, credits);
            // Whatever the row, a backpack cannot be bought with 599 credits.
            Assert.Equal(VendorRefusal.NotEnoughCredits, VendorRules.CheckPurchase(VendorCatalog.Default, "small_backpack", 599, out _));
        }

        [Theory]
        [InlineData(true, 4, 1f, 2, CraftRefusal.None)]
        [InlineData(false, 4, 1f, 1, CraftRefusal.NoBlueprint)]
        [InlineData(true, 3, 1f, 2, CraftRefusal.MissingInputs)]   // a batch of 2 needs 4
        [InlineData(true, 4, 0.003f, 2, CraftRefusal.NoSpace)]     // 2 wires of 2 L don't fit in 3 L
        public void A_craft_is_checked_for_the_whole_batch(bool blueprint, int ore, float outputRoom, int times, CraftRefusal refusal)
        {
            // The data storage holds the blueprint or nothing. Two wires need 4 copper ore, so
            // with 3 ore the whole batch is refused.
            var data = Storage(0f, blueprint ? new[] { ("blueprint_copper_wire", 1) } : new (string, int)[0]);
            Assert.Equal(refusal, CraftRules.Check(Crafting.Default.Blueprint("blueprint_copper_wire"), data,
                Storage(1f, (ItemIds.CopperOre, ore)), Storage(outputRoom), times));
        }

        [Fact]
        public void A_delivery_takes_only_what_the_contract_still_needs_and_the_pay_splits_rounded_up()
        {
            // A delivery of 100 iron ore with 40 given as the last argument leaves 60 to take.
            // That is all 30 from the first source, then 30 of the second's 50, and nothing from
            // the third.
            var contract = ContractInfo.From(1, "town", new ContractTerms(ContractKind.Delivery, ItemIds.IronOre, 100, 100, "", ""), 40);
            var takes = new List<ContractDelivery>();
            var sources = new List<DeliverySource> { new(new ContainerId(1), 30), new(new ContainerId(2), 50), new(new ContainerId(3), 40) };
            Assert.Equal(60, ContractRules.PlanDelivery(contract, sources, takes));
            Assert.Equal(new uint[] { 30, 30 }, takes.Select(t => t.Quantity));
            // The repeated "a" counts once and "c" is added, making three payees. 100 split three
            // ways rounds up to 34.
            var payees = ContractRules.Payees(new[] { "a", "b", "a" }, new PlayerKey("c"));
            Assert.Equal(3, payees.Count);
            Assert.Equal(34, ContractRules.Share(100, payees.Count));
        }

        [Fact]
        public void A_loot_roll_repeats_for_its_seed_merges_ids_and_stops_a_table_that_holds_itself()
        {
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.SubsystemRegistration);
            var cache = Resources.Load<LootTable>("Loot/ScavCache");   // 2 or 3 picks of iron ore 5-10, boards 1-2, cells 1-2
            string Rolled(ulong seed) => string.Join(",", cache.Roll(seed).Select(a => a.ItemId + " " + a.Quantity));
            // Rolling seed 7 twice must give identical lists, and merging means no item id appears
            // twice in one roll.
            Assert.Equal(Rolled(7), Rolled(7));
            var roll = cache.Roll(7);
            Assert.Equal(roll.Count, roll.Select(a => a.ItemId).Distinct().Count());
            Assert.InRange(roll.Sum(a => (long)a.Quantity), 2, 30);

            var loop = ScriptableObject.CreateInstance<LootTable>();
            // The table lists itself as an entry picked twice, plus one iron ore as an extra.
            // Visits over eight levels are 1 + 2 + 4 + ... + 128 = 255, each adding one ore,
            // merged into one stack.
            loop.Entries.Add(new LootTable.Entry { Table = loop, Min = 2, Max = 2 });
            loop.Extras.Add(new LootTable.Entry { Item = ItemCatalog.Default.Find(ItemIds.IronOre) });
            Assert.Equal(255u, Assert.Single(loop.Roll(1)).Quantity);   // two rolls a level, eight levels deep
        }
    }
}
