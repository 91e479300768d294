using System;
using System.Collections.Generic;
using System.Text;
using Nebula;
using Nebula.World;
using NebulaClient = Nebula.NebulaClient;
using QFSW.QC;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The client's quantum console commands. Open the console and type `help` for the list;
    /// `whoami` shows who you are, `give iron_ore 5` puts items in your own inventory, `crate`
    /// gives a crate and `crategive iron_ore 50` puts items in the nearest one. They go to your
    /// worker through the pawn's requests.
    /// </summary>
    public static class DevCommands
    {
        static bool _claimsHooked;
        static bool _craftHooked;
        static bool _useHooked;
        static bool _structuresHooked;
        static bool _itemsHooked;
        static bool _contractsHooked;
        static JobBoardListing _lastListing;
        static bool _gotoHooked;
        static bool _regrowHooked;
        static bool _campHooked;

        /// <summary>
        /// Your own pawn or an explanation of why not. The first call hooks the claim answers, so
        /// the console shows whether a claim went through or was refused.
        /// </summary>
        static PlayerController ClaimPlayer(out string error)
        {
            error = "";
            PlayerController player = LocalPlayer;
            if (player == null) { error = "no pawn yet: join the game first"; return null; }
            // The hook is added once. Later calls reuse it, so each answer is printed a single
            // time.
            if (!_claimsHooked)
            {
                _claimsHooked = true;
                PlayerController.ClaimNoticeReceived += (_, notice, name, number) =>
                {
                    string text = notice == ClaimNotice.Placed
                        ? ClaimText.Placed(name, number)
                        : ClaimText.Notice(notice, name, number);
                    DevConsole.Print($"claims: {notice}{(text.Length > 0 ? ": " + text : "")}");
                };
            }
            return player;
        }

        [Command("placebeacon")]
        public static string PlaceBeacon()
        {
            PlayerController player = ClaimPlayer(out string error);
            if (player == null) return error;
            return player.BeginPlacingBeacon(out string reason)
                ? "placing a claim beacon: aim at the ground and fire"
                : reason;
        }

        /// <summary>Place a claim beacon where you're aiming, without the aiming mode.</summary>
        [Command("beaconhere")]
        public static string BeaconHere()
        {
            PlayerController player = ClaimPlayer(out string error);
            if (player == null) return error;
            RuntimeGrid grid = NebulaChunks.GridFor(player.Identity.ScopeKey);
            // The ray uses the beacon's own reach from the catalog and ignores triggers, so
            // trigger volumes never stop it.
            if (grid == null
                || !player.Identity.PhysicsScene.Raycast(player.EyePosition, player.AimDirection,
                    out RaycastHit hit, ClaimCatalog.Default.BeaconReach, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                return "Aim at open ground to place it.";
            Vector3 absolute = SystemLayout.ToAbsolute(grid, player.Identity.ToScope(hit.point));
            // Yaw plus 180° turns the beacon to face back toward the player.
            player.RequestPlaceBeacon(absolute, player.transform.eulerAngles.y + 180f);
            return $"asking your worker to place a claim beacon at {absolute}...";
        }

        /// <summary>The claims this client knows of, the one you're inside marked with a star.</summary>
        [Command("claims")]
        public static string Claims()
        {
            PlayerController player = ClaimPlayer(out string error);
            if (player == null) return error;
            ClaimTracker tracker = ClaimTracker.Instance;
            if (tracker == null) return "no claim tracker on this client";
            Vector3 absolute = SystemLayout.ToAbsolute(
                NebulaChunks.GridFor(player.Identity.ScopeKey),
                player.Identity.ToScope(player.transform.position));
            var text = new StringBuilder();
            // Only claims in your current scope get a distance, because the absolute position is
            // only comparable within the same scope.
            foreach (KnownClaim claim in tracker.Claims)
            {
                // Distance to the centre minus the radius. Inside a claim this is negative: 30 m
                // from the centre of a 50 m claim reads -20 m.
                string distance = claim.Scope == player.Identity.ScopeKey
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, ", {0:0} m from its edge",
                        claim.DistanceFrom(absolute.x, absolute.z) - claim.Radius)
                    : "";
                string owner = claim.Owner.Length > 0 ? " of " + claim.Owner : "";
                text.AppendLine($"{(tracker.Inside == claim.Id ? "* " : "  ")}{claim.Name} ({claim.Kind}{owner}) on {claim.Scope} at ({claim.X:0}, {claim.Z:0}) r {claim.Radius:0} m{distance}");
            }
            return text.Length == 0 ? "no claims known" : text.ToString().TrimEnd();
        }

        static void HookCraft()
        {
            if (_craftHooked) return;
            _craftHooked = true;
            PlayerController.CraftResultReceived += (_, result) => DevConsole.Print(result.Ok
                ? "craft: " + CraftText.Crafted(ItemCatalog.Default.NameOf(result.ProductId), result.Count)
                : "craft: " + CraftText.Refusal(result.Refusal));
        }

        static BlueprintDefinition FindBlueprint(string id)
        {
            Crafting crafting = Crafting.Default;
            // A copy's id usually carries the blueprint_ prefix; allow the bare recipe name too.
            return crafting.Blueprint(id) ?? crafting.Blueprint("blueprint_" + id);
        }

        /// <summary>Every recipe: the id, its inputs and its outputs (`recipes`).</summary>
        [Command("recipes")]
        public static string Recipes()
        {
            var text = new StringBuilder();
            foreach (BlueprintDefinition blueprint in Crafting.Default.Blueprints)
            {
                text.Append(blueprint.Id).Append(": ");
                for (int i = 0; i < blueprint.Inputs.Count; i++)
                    text.Append(i > 0 ? " + " : "").Append(blueprint.Inputs[i].Quantity)
                        .Append(' ').Append(blueprint.Inputs[i].ItemId);
                text.Append(" -> ");
                for (int i = 0; i < blueprint.Outputs.Count; i++)
                    text.Append(i > 0 ? " + " : "").Append(blueprint.Outputs[i].Quantity)
                        .Append(' ').Append(blueprint.Outputs[i].ItemId);
                text.AppendLine();
            }
            return text.Length > 0 ? text.ToString().TrimEnd() : "no blueprints";
        }

        /// <summary>
        /// Move your pawn to the town Fabricator, so it's within reach before you press E on it
        /// (visit tessera first).
        /// </summary>
        [Command("gotofabricator")]
        public static string GotoFabricator()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            Fabricator fabricator = Fabricator.Find("town");
            RuntimeGrid grid = NebulaChunks.GridFor(player.Identity.ScopeKey);
            // A Fabricator in another loaded scene is refused, because its position would not be
            // in this scene's frame.
            if (fabricator == null || grid == null || fabricator.gameObject.scene != player.gameObject.scene)
                return "the town Fabricator isn't loaded here: 'goto tessera' first";
            // Without a use spot, the Fabricator's own position is used.
            Vector3 hand = fabricator.UseSpot != null ? fabricator.UseSpot.position : fabricator.transform.position;
            Vector3 absolute = SystemLayout.ToAbsolute(
                grid,
                player.Identity.ToScope(hand)) + Vector3.up * 0.2f;
            player.RequestWarp(absolute);
            return "going to the Fabricator: press E on it to use it";
        }

        /// <summary>
        /// Ask your worker for a blueprint copy and its inputs (`craftkit blueprint_copper_wire`,
        /// or its short name `craftkit copper_wire`). They arrive in your inventory.
        /// </summary>
        /// <param name="crafts">How many crafts' worth of inputs to ask for
        /// (`craftkit blueprint_pump 5`).</param>
        [Command("craftkit")]
        public static string CraftKit(string id, int crafts = 1)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            BlueprintDefinition blueprint = FindBlueprint(id);
            if (blueprint == null) return $"no blueprint for '{id}' ('recipes' lists them)";
            // Checked after the blueprint lookup, so an unknown id is reported first. Zero and
            // negative counts are refused here, unlike in `craft`.
            if (crafts <= 0) return "crafts must be 1 or more";
            HookItems();
            // Only one copy of the blueprint is asked for, whatever the count.
            player.RequestGiveItem(blueprint.Id, 1);
            foreach (RecipeLine line in blueprint.Inputs)
                player.RequestGiveItem(line.ItemId, line.Quantity * crafts);
            return $"asking your worker for {blueprint.Id} and the inputs for {crafts} craft(s)...";
        }

        /// <summary>
        /// Craft at the Fabricator you're using: press E on one first, with the blueprint copy and
        /// its inputs in your inventory (`craft copper_wire`, `craft copper_wire 3`).
        /// </summary>
        [Command("craft")]
        public static string Craft(string id, int times = 1)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            BlueprintDefinition blueprint = FindBlueprint(id);
            if (blueprint == null) return $"no blueprint for '{id}' ('recipes' lists them)";
            // The Fabricator check runs on this client's value, before any request is sent.
            if (string.IsNullOrEmpty(player.FabricatorInUse.Value))
                return "you aren't using a Fabricator: press E on one first";
            HookCraft();
            player.RequestCraft(blueprint.Id, times);
            return $"asking your worker to craft {times} x {blueprint.Id}...";
        }

        static PlayerController UsePlayer(out string error)
        {
            error = "";
            PlayerController player = LocalPlayer;
            if (player == null) { error = "no pawn yet: join the game first"; return null; }
            if (!_useHooked)
            {
                _useHooked = true;
                PlayerController.ItemUseReceived += (_, use, outcome, itemId) => DevConsole.Print(
                    $"{use} {itemId}: {(outcome == ItemUseOutcome.Done ? ItemUseText.Done(use, ItemCatalog.Default.NameOf(itemId)).Item2 : ItemUseText.Outcome(outcome))}");
            }
            return player;
        }

        /// <summary>Take a collapsed crate out of your inventory and put it down where you're
        /// aiming, expanded: `expand`, or `expand 4` to choose the collapsed_crate_4 in your
        /// inventory.</summary>
        [Command("expand")]
        public static string ExpandCrate(int size = 0)
        {
            PlayerController player = UsePlayer(out string error);
            if (player == null) return error;
            ItemStorage inventory = player.Inventory;
            if (inventory == null) return "no inventory";
            foreach (ItemStack stack in inventory.Stacks)
            {
                CollapsedCrateDefinition crate = Crafting.Default.CollapsedCrate(stack.ItemId);
                // A size of 0 accepts the first collapsed crate of any size.
                if (crate == null || (size != 0 && (int)crate.Size != size)) continue;
                // Stops at the first matching stack, so only one crate is put down per command.
                return player.BeginExpandingCrate(stack.ItemId, stack.Metadata, out string reason)
                    ? $"expanding a {Tellatia.Crate.DisplayNameOf(crate.Size)}: aim at level ground and fire"
                    : reason;
            }
            return "no collapsed crate of that size in your inventory " +
                   "('craftkit collapsed_crate_1' and a Fabricator make one; 'give collapsed_crate_1 1' for a quick one)";
        }

        /// <summary>Collapse a crate within reach: `collapse`.</summary>
        [Command("collapse")]
        public static string CollapseCrate()
        {
            PlayerController player = UsePlayer(out string error);
            if (player == null) return error;
            foreach (ItemContainer container in ItemContainer.InReach(player))
            {
                if (!container.TryGetComponent(out Crate crate)) continue;
                player.RequestCollapseCrate(crate);
                return $"asking your worker to collapse the {crate.DisplayName}...";
            }
            return "no crate within 4 m";
        }

        /// <summary>Equip a kit in your gear slot: `equip basic_mining_tool`.</summary>
        [Command("equip")]
        public static string Equip(string itemId)
        {
            PlayerController player = UsePlayer(out string error);
            if (player == null) return error;
            player.RequestEquip(itemId);
            return $"asking your worker to equip {itemId}...";
        }

        /// <summary>Take a kit off and back into your inventory: `unequip basic_mining_tool`.</summary>
        [Command("unequip")]
        public static string Unequip(string itemId)
        {
            PlayerController player = UsePlayer(out string error);
            if (player == null) return error;
            player.RequestUnequip(itemId);
            return $"asking your worker to unequip {itemId}...";
        }

        /// <summary>Install an upgrade in your gear slot: `install mining_upgrade_mk1`.</summary>
        [Command("install")]
        public static string Install(string itemId)
        {
            PlayerController player = UsePlayer(out string error);
            if (player == null) return error;
            player.RequestInstall(itemId);
            return $"asking your worker to install {itemId}...";
        }

        /// <summary>What you're wearing and what it adds up to (`gear`).</summary>
        [Command("gear")]
        public static string GearList()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            ItemStorage gear = player.Gear;
            var text = new StringBuilder();
            if (gear != null)
                foreach (ItemStack stack in gear.Stacks)
                    text.AppendLine("  " + stack.ItemId);
            if (text.Length == 0) text.AppendLine("  nothing");
            ItemStorage inventory = player.Inventory;
            // With no inventory, both used volume and capacity are passed as 0.
            text.Append($"inventory {ItemUnits.FormatVolumeFraction(inventory != null ? inventory.UsedVolume : 0, inventory != null ? inventory.VolumeCapacity : 0)}, " +
                        $"mining x{player.MiningRate:0.##}, weapon x{player.WeaponDamageFactor:0.##}");
            return "worn:\n" + text;
        }

        /// <summary>
        /// The contents of every part of the Fabricator you're using (`fabdump`).
        /// </summary>
        [Command("fabdump")]
        public static string FabDump()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (string.IsNullOrEmpty(player.FabricatorInUse.Value))
                return "you aren't using a Fabricator: press E on one first";
            var text = new StringBuilder($"Fabricator '{player.FabricatorInUse.Value}':\n");
            foreach (FabricatorPart part in Fabricator.Parts)
                text.AppendLine(Contents(player.Items, player.FabricatorIndex(part)));
            return text.ToString().TrimEnd();
        }

        static readonly List<string> _listedDungeons = new();
        static readonly List<string> _listedSettlements = new();

        /// <summary>
        /// The dungeon entrances near you, numbered in distance order, with their bearings:
        /// `dungeons`, or `dungeons 3000` to see further (20 km at most). Inside a dungeon, what's
        /// left of it.
        /// </summary>
        [Command("dungeons")]
        public static string DungeonsNear([CommandParameterDescription("metres round you, 5000 by default")] float radius = 5000f)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            NetworkIdentity identity = player.Identity;
            // Inside a dungeon run the scope key itself parses as the run, so no planet lookup is
            // needed.
            if (Dungeons.TryParse(identity.ScopeKey, out DungeonRun run))
            {
                ObjectState? dungeonState = Dungeons.StateOf(run);
                LocationBlocks footprint = Dungeons.BlocksOf(run);
                long now = ChunkState.NowUnixMs;
                string remains = ScavCampRules.IsCleared(dungeonState, now)
                    ? "cleared"
                    : $"{ScavCampRules.AliveCount(dungeonState, footprint.Spawns.Count, now)} of {footprint.Spawns.Count} standing";
                // Clamped at 0, so a reset time that has already passed reads 0 s rather than a
                // negative number.
                string resets = dungeonState.HasValue
                    ? $", resets {Math.Max(0, (dungeonState.Value.ExpiresAtUnixMs - now) / 1000)} s after the last of you leaves (pushed back while you're in)"
                    : "";
                return $"you're in {run.ScopeKey}: variant {run.Variant}, entrance {run.LocationId}, " +
                       $"party {run.Party}; {remains}{resets}";
            }

            PlanetRef planet = SystemLayout.PlanetOf(identity.ScopeKey);
            if (!planet.IsValid) return "you're not on a planet";
            Vector3 absolute = SystemLayout.ToAbsolute(
                NebulaChunks.GridFor(identity.ScopeKey),
                identity.ToScope(player.transform.position));
            Vector2 at = new(absolute.x, absolute.z);
            // The radius is kept between 1 m and 20 km; `dungeons 50000` searches 20000 m and says
            // so in the reply.
            radius = Mathf.Clamp(radius, 1f, 20000f);

            var entrances = new List<PlacedLocation>();
            foreach (PlacedLocation candidate in Locations.All)
                if (candidate.Planet == planet && candidate.Kind == LocationKind.Dungeon &&
                    (candidate.Point - at).sqrMagnitude <= radius * radius) entrances.Add(candidate);
            // Settlements whose location is a dungeon count too.
            foreach (Settlement settlement in Settlements.Near(planet, at, radius))
                if (settlement.Location.Kind == LocationKind.Dungeon) entrances.Add(settlement.Location);
            // Nearest first, by squared distance, which gives the same order as the plain
            // distance.
            entrances.Sort((a, b) =>
            {
                Vector2 first = a.Point - at, second = b.Point - at;
                return first.sqrMagnitude.CompareTo(second.sqrMagnitude);
            });
            // The list is cleared before the empty check, so numbers from an earlier list never
            // resolve against a search that found nothing.
            _listedDungeons.Clear();
            if (entrances.Count == 0)
                return $"no dungeon entrances within {radius:0} m on {planet.Name}";

            var text = new StringBuilder();
            text.Append($"{entrances.Count} dungeon entrance(s) within {radius:0} m on {planet.Name}:");
            for (int index = 0; index < entrances.Count; index++)
            {
                PlacedLocation entrance = entrances[index];
                _listedDungeons.Add(entrance.Id);
                DungeonEntrance marker = Dungeons.EntranceOf(entrance);
                text.Append('\n').Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}. {1}  {2} ({3})  {4:0} m, bearing {5:000}  at {6:0}, {7:0}{8}",
                    index + 1, entrance.Id,
                    marker != null ? Dungeons.NounOf(marker.Style) : "?",
                    marker != null ? marker.Variant : "no entrance",
                    Vector2.Distance(entrance.Point, at), CompassProjection.Bearing(absolute, entrance.Ground),
                    entrance.Point.x, entrance.Point.y,
                    entrance.Zone != null ? ", landing zone " + entrance.Zone.DisplayName : ""));
            }
            return text.ToString();
        }

        /// <summary>
        /// Go to one of those entrances: its id from 'dungeons', or its number in that list.
        /// </summary>
        [Command("gotodungeon")]
        public static string GotoDungeon([CommandParameterDescription("a dungeon location id, or its number from 'dungeons'")]
            string dungeon)
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            string key = (dungeon ?? "").Trim();
            // NumberStyles.None accepts digits only, so "-1", "+2" or " 3" do not parse as numbers
            // and are treated as ids. The string has already been trimmed above, so outer spaces
            // do not get in the way.
            if (int.TryParse(key, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number))
            {
                // Numbers refer to the last 'dungeons' list. After an empty or fresh search the
                // list is empty, so every number is refused until a list is printed again.
                if (number < 1 || number > _listedDungeons.Count)
                    return $"no dungeon {number} in the last list ('dungeons' lists them)";
                // The list is 1-based, so 1 is the nearest entrance.
                key = _listedDungeons[number - 1];
            }
            PlacedLocation entrance = Locations.Find(key);
            // A settlement id that is not a dungeon location is refused here, even though
            // 'dungeons' lists dungeon settlements.
            if (entrance == null || entrance.Kind != LocationKind.Dungeon)
                return $"no dungeon '{key}' ('dungeons' lists them)";
            player.RequestGotoLocation(entrance.Id);
            return $"going to {entrance.Id} on {entrance.Planet.Name}...";
        }

        /// <summary>
        /// The renderer check on demand: every renderer and camera with a non-finite bound
        /// (`rendercheck`).
        /// </summary>
        [Command("rendercheck")]
        public static string RendererCheckNow()
        {
            var found = new List<string>();
            int count = RendererCheck.Scan(found);
            // A count of 0 means nothing non-finite was found.
            if (count == 0) return "every renderer and camera is finite";
            // The count goes at the top of the list of findings.
            found.Insert(0, $"{count} non-finite:");
            return string.Join("\n", found);
        }

        /// <summary>
        /// The settlements of the planet you're on within a radius of you, numbered by distance
        /// (`settlements`, `settlements 5000` to reach further out). `gotosettlement` takes a
        /// number from this list as well as the id.
        /// </summary>
        [Command("settlements")]
        public static string SettlementsNear([CommandParameterDescription("metres round you, 3000 by default")]
            float radius = 3000f)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            NetworkIdentity identity = player.Identity;
            PlanetRef planet = SystemLayout.PlanetOf(identity.ScopeKey);
            if (!planet.IsValid) return "you're not on a planet";
            Vector3 absolute = SystemLayout.ToAbsolute(
                NebulaChunks.GridFor(identity.ScopeKey),
                identity.ToScope(player.transform.position));
            // The same 1 m to 20 km range as 'dungeons'.
            radius = Mathf.Clamp(radius, 1f, 20000f);

            List<Settlement> nearby = Settlements.Near(planet, new Vector2(absolute.x, absolute.z), radius);
            // Cleared before the empty check, for the same reason as the dungeon list: old numbers
            // must not point at a new search.
            _listedSettlements.Clear();
            // An empty list also says whether the planet has settlement rules at all.
            if (nearby.Count == 0)
                return $"no settlements within {radius:0} m on {planet.Name}" +
                       (Settlements.HasRules(planet) ? "" : " (it has no settlement rules)");
            var text = new StringBuilder();
            text.Append($"{nearby.Count} settlement(s) within {radius:0} m on {planet.Name}:");
            long now = ChunkState.NowUnixMs;
            for (int index = 0; index < nearby.Count; index++)
            {
                Settlement settlement = nearby[index];
                _listedSettlements.Add(settlement.Id);
                float distance = Vector2.Distance(settlement.Point, new Vector2(absolute.x, absolute.z));
                float bearing = CompassProjection.Bearing(absolute, settlement.Ground);
                string near = settlement.Zone != null ? $", landing zone {settlement.Zone.DisplayName}"
                            : settlement.Camp != null ? $", near {settlement.Camp.ZoneName} ({settlement.Camp.ZoneDistance:0} m)"
                            : "";
                text.Append('\n').Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}. {1}  {2} ({3})  {4:0} m, bearing {5:000}  at {6:0}, {7:0}{8}: {9}",
                    index + 1, settlement.Id, settlement.KindId, settlement.Prefab.name,
                    distance, bearing, settlement.Point.x, settlement.Point.y,
                    near, StateOf(settlement.Location, now)));
            }
            return text.ToString();
        }

        /// <summary>
        /// The state line for a location: how many of its people are standing, and when they
        /// regroup or repopulate. A location this client knows nothing about says that, not zero.
        /// </summary>
        static string StateOf(PlacedLocation location, long now)
        {
            LocationBlocks blocks = LocationBlocks.Of(location);
            var clauses = new List<string>();
            if (!blocks.HasSpawns) clauses.Add("no NPCs");
            else
            {
                // For example, a RepopulateMs result of 900000 ms reads as 900 s.
                long seconds = ScavCampRules.RepopulateMs(blocks.RepopulateMinutes) / 1000;
                string repopulates = $"repopulates {seconds} s after a clear";
                // An unknown location reports its spawn count with "state not known", so it is
                // never shown as zero standing.
                if (!LocationStates.IsKnown(location))
                    clauses.Add($"{blocks.Spawns.Count} NPCs, state not known here; {repopulates}");
                else
                {
                    ObjectState? state = LocationStates.StateOf(location);
                    int spawns = blocks.Spawns.Count;
                    // The ExpiresAt time of a cleared state is when it repopulates; Math.Max keeps
                    // an overdue time at 0 s.
                    if (ScavCampRules.IsCleared(state, now))
                        clauses.Add($"cleared, repopulates in {Math.Max(0, (state.Value.ExpiresAtUnixMs - now) / 1000)} s");
                    else
                    {
                        // A live state means some have fallen and regroup at ExpiresAt. With no
                        // state, or an expired one, everyone counts as standing.
                        if (state.HasValue && state.Value.IsLiveAt(now))
                            clauses.Add($"{ScavCampRules.AliveCount(state, spawns, now)} of {spawns} standing, " +
                                        $"the fallen regroup in {Math.Max(0, (state.Value.ExpiresAtUnixMs - now) / 1000)} s; {repopulates}");
                        else
                            clauses.Add($"{spawns} of {spawns} standing; {repopulates}");
                    }
                }
            }
            string proposals = LocationDirector.RestockText(location, blocks, now);
            // RestockText returns an empty string when there is nothing to add, and no clause is
            // added then.
            if (proposals.Length > 0) clauses.Add(proposals);
            return string.Join("; ", clauses);
        }

        /// <summary>
        /// The landing zones of the planet you're on, nearest first, with their bearings; the zones
        /// beside a settlement say so (`zones`, or `zones 40` to see more of them).
        /// </summary>
        [Command("zones")]
        public static string ZonesNear([CommandParameterDescription("how many, 10 by default")] int count = 10)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            NetworkIdentity identity = player.Identity;
            PlanetRef planet = SystemLayout.PlanetOf(identity.ScopeKey);
            if (!planet.IsValid) return "you're not on a planet ('planets' lists every planet's authored zones)";
            Vector3 absolute = SystemLayout.ToAbsolute(
                NebulaChunks.GridFor(identity.ScopeKey),
                identity.ToScope(player.transform.position));
            Vector2 me = new(absolute.x, absolute.z);

            List<LandingZone> zones = SystemLayout.ZonesOf(planet);
            var order = new List<int>();
            // The zone list itself is left unsorted, so each zone keeps its own index for its
            // number.
            for (int index = 0; index < zones.Count; index++) order.Add(index);
            order.Sort((a, b) =>
            {
                Vector2 first = zones[a].Position - me, second = zones[b].Position - me;
                return first.sqrMagnitude.CompareTo(second.sqrMagnitude);
            });
            // Clamped to between 1 and the number of zones. With no zones Mathf.Clamp gives 0, so
            // only the header is printed.
            count = Mathf.Clamp(count, 1, zones.Count);

            var text = new StringBuilder();
            int beside = Settlements.ZonesOn(planet).Count;
            text.Append($"{zones.Count} landing zone(s) on {planet.Name} ({beside} beside settlements); the {count} nearest:");
            for (int i = 0; i < count; i++)
            {
                LandingZone zone = zones[order[i]];
                Vector3 ground = SystemLayout.ZoneGround(zone);
                string kind = zone.Settlement != null
                    ? $"beside a {zone.Settlement.KindName} ({zone.Settlement.Id})"
                    : "authored";
                text.Append('\n').Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}. {1}  {2}  {3}  {4:0} m, bearing {5:000}",
                    order[i] + 1, zone.DisplayName, zone.Id, kind,
                    Vector2.Distance(zone.Position, me), CompassProjection.Bearing(absolute, ground)));
            }
            return text.ToString();
        }

        /// <summary>
        /// Go to a settlement: its id from 'settlements', or its number in that list.
        /// </summary>
        [Command("gotosettlement")]
        public static string GotoSettlement([CommandParameterDescription("a settlement id (gen:...), or its number from 'settlements'")]
            string settlement)
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            string key = (settlement ?? "").Trim();
            if (int.TryParse(key, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number))
            {
                // Numbers refer to the last 'settlements' list; the list starts at 1.
                if (number < 1 || number > _listedSettlements.Count)
                    return $"no settlement {number} in the last list ('settlements' lists them)";
                key = _listedSettlements[number - 1];
            }
            Settlement target = Settlements.Find(key);
            if (target == null) return $"no settlement '{key}' ('settlements' lists them)";
            player.RequestGotoLocation(target.Id);
            return $"going to {target.Id} ({target.KindName}) on {target.Planet.Name}...";
        }

        /// <summary>
        /// Your own pawn or why not; the first call hooks the structure answers to the console.
        /// </summary>
        static PlayerController BuildPlayer(out string error)
        {
            error = "";
            PlayerController player = LocalPlayer;
            if (player == null) { error = "no pawn yet: join the game first"; return null; }
            if (!_structuresHooked)
            {
                _structuresHooked = true;
                PlayerController.StructureResultReceived += (_, result, claim) => DevConsole.Print(
                    result == StructureResult.Done ? "structures: done" : $"structures: {result}: {StructureText.Refusal(result, claim)}");
            }
            return player;
        }

        /// <summary>
        /// Every build piece: its id, its name, its shape in grid cells, its features and
        /// functions, and the item it stows as (`pieces`).
        /// </summary>
        [Command("pieces")]
        public static string Pieces()
        {
            var text = new StringBuilder();
            foreach (BuildPieceDefinition entry in BuildPieceCatalog.Default.All)
                text.AppendLine($"{entry.Id} (type {entry.Type}): {entry.DisplayName}, {entry.Category}, " +
                                $"{entry.Cells.x} x {entry.Cells.y} x {entry.Cells.z} cells" +
                                $"{(entry.Features != 0 ? ", " + entry.Features : "")}" +
                                $"{(entry.Functions != 0 ? ", " + entry.Functions : "")}, item {(entry.Item != null ? entry.Item.Id : "none")}");
            return text.Length > 0 ? text.ToString().TrimEnd() : "no build pieces (Tellatia > Structures > Build Structure Assets)";
        }

        /// <summary>
        /// Place a build piece where you're looking, within 8 m (`piece frame_floor_1m`,
        /// `piece godrock_block 2` to turn it twice). The id has to be typed exactly ('pieces'
        /// lists them).
        /// </summary>
        [Command("piece")]
        public static string Piece([CommandParameterDescription("a piece id from 'pieces'")] string id,
                                   [CommandParameterDescription("0 to 3")] int turns = 0)
        {
            PlayerController player = BuildPlayer(out string error);
            if (player == null) return error;
            BuildPieceDefinition entry = BuildPieceCatalog.Default.Find(id);
            if (entry == null) return $"no build piece '{id}' ('pieces' lists them)";
            RuntimeGrid grid = NebulaChunks.GridFor(player.Identity.ScopeKey);
            // The 8 m reach here matches the wording of the reply and the summary.
            if (grid == null || !player.Identity.PhysicsScene.Raycast(player.EyePosition, player.AimDirection,
                    out RaycastHit hit, 8f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                return "aim at the ground or a piece within 8 m";
            // Moves the point 5 cm out along the surface normal, so it sits just outside the face
            // that was hit rather than on it or inside it.
            Vector3 absolute = SystemLayout.ToAbsolute(grid, player.Identity.ToScope(hit.point + hit.normal * 0.05f));
            // A piece set straight on the ground rather than on a section gets a whole-metre height.
            if (StructureSection.ForCollider(Nebula.PhysicsFrames.SourceOf(hit.collider)) == null)
                absolute.y = Mathf.Round(absolute.y);
            // Wraps any turn count into 0 to 3, negatives included: 5 gives 1, -1 gives 3, -4
            // gives 0. The extra +4 is needed because C# % keeps the sign of the left operand.
            player.RequestPlacePiece(absolute, entry.Type, (byte)(((turns % 4) + 4) % 4));
            return $"asking your worker to place {entry.DisplayName} at {absolute}...";
        }

        /// <summary>
        /// Collapsed pieces for building: `buildkit` for one of each, `buildkit 5` for five of
        /// each, `buildkit frame_floor_1m 3` for three of that one.
        /// </summary>
        [Command("buildkit")]
        public static string BuildKit(string idOrCount = "1", int count = 1)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookItems();
            // A numeric first argument is a count for every piece, so `buildkit 5` and `buildkit
            // frame_floor_1m 5` take different paths. In the first form the second argument is
            // ignored.
            if (int.TryParse(idOrCount, out int first))
            {
                int restocked = 0;
                foreach (BuildPieceDefinition entry in BuildPieceCatalog.Default.All)
                    if (entry.Item != null)
                    {
                        // Counts of 0 or less become 1.
                        player.RequestGiveItem(entry.Item.Id, Mathf.Max(1, first));
                        restocked++;
                    }
                return $"asking your worker for {Mathf.Max(1, first)} of each of {restocked} collapsed pieces (what doesn't fit is refused)...";
            }
            BuildPieceDefinition definition = BuildPieceCatalog.Default.Find(idOrCount);
            if (definition == null || definition.Item == null)
                return $"no build piece '{idOrCount}' ('pieces' lists them)";
            // The count is at least 1 here as well.
            player.RequestGiveItem(definition.Item.Id, Mathf.Max(1, count));
            return $"asking your worker for {Mathf.Max(1, count)} x {definition.Item.Id}...";
        }

        /// <summary>
        /// Take down the build piece you're looking at (`piecerm`).
        /// </summary>
        [Command("piecerm")]
        public static string PieceRemove()
        {
            PlayerController player = BuildPlayer(out string error);
            if (player == null) return error;
            if (!player.PieceUnderCrosshair(out StructureSection section, out int index, out StructurePiece piece))
                return "aim at a build piece within 8 m";
            player.RequestRemovePiece(section, index, piece);
            return $"asking your worker to take down {piece} of {section.Key}...";
        }

        /// <summary>
        /// Switch the build piece you're looking at on or off (`piecetoggle`).
        /// </summary>
        [Command("piecetoggle")]
        public static string PieceToggle()
        {
            PlayerController player = BuildPlayer(out string error);
            if (player == null) return error;
            if (!player.PieceUnderCrosshair(out StructureSection section, out int index, out StructurePiece piece))
                return "aim at a build piece within 8 m";
            player.RequestTogglePiece(section, index, piece);
            return $"asking your worker to switch {piece} of {section.Key}...";
        }

        /// <summary>Let your pawn die, so the death and respawn path can be driven without waiting
        /// for an enemy (`killme`).</summary>
        [Command("killme")]
        public static string Die()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestDevDie();
            return "asking your worker to let you die...";
        }

        /// <summary>Put your pawn down now instead of waiting for its health to run out (`down`).</summary>
        [Command("down")]
        public static string Down()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestDevDown();
            return "asking your worker to put you down...";
        }

        /// <summary>
        /// The outposts this client currently knows of (`outposts`).
        /// </summary>
        [Command("outposts")]
        public static string OutpostList()
        {
            var text = new StringBuilder();
            foreach (HudMarker marker in HudMarkers.All)
                if (marker.Kind == HudMarkerKind.Outpost)
                    text.AppendLine($"{marker.Label} on {marker.Scope} at {marker.Absolute}");
            return text.Length > 0 ? text.ToString().TrimEnd()
                : "no outposts (place a claim beacon)";
        }

        /// <summary>
        /// The outpost sections spawned on this machine right now (`sections`).
        /// </summary>
        [Command("sections")]
        public static string Sections()
        {
            var text = new StringBuilder();
            foreach (StructureSection section in StructureSection.All)
                if (section != null && section.IsSpawned)
                    text.AppendLine($"{section.Key}: {section.List.Count} piece(s), anchor {section.Anchor.Value}, at {section.transform.position}");
            return text.Length > 0 ? text.ToString().TrimEnd() : "no outpost sections in view";
        }

        /// <summary>
        /// Null before the bootstrap exists, so every command can check for it without throwing.
        /// </summary>
        static NebulaClient Client => NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;

        static PlayerController LocalPlayer
        {
            get
            {
                NebulaClient client = Client;
                // Null until the client is up and its local player exists.
                return client != null && client.LocalPlayer != null
                    ? client.LocalPlayer.GetComponent<PlayerController>()
                    : null;
            }
        }

        [Command("whoami")]
        public static string WhoAmI()
        {
            NebulaClient client = Client;
            if (client == null || client.ConnectionState != NebulaClient.State.Connected) return "not connected";
            PlayerController pawn = LocalPlayer;
            string pawnText = pawn != null
                ? $"pawn {pawn.name} (owner identity {pawn.GetComponent<NetworkIdentity>().OwnerIdentity})"
                : "no pawn yet";
            // This is the same key the game mode saves the player under, built here from this
            // client's details.
            string persistentKey = TellatiaGameMode.PlayerKey(new PlayerInfo(
                client.ClientId,
                client.PlayerName,
                client.Identity,
                false));
            return string.Join("\n",
                $"client {client.ClientId} '{client.PlayerName}'",
                $"identity {client.Identity}",
                $"saved as {persistentKey}",
                pawnText);
        }

        /// <summary>
        /// Ask your worker for a ship of your own (`ship`).
        /// </summary>
        [Command("ship")]
        public static string Ship()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestShip(ShipKind.Starhopper);
            return "asking your worker for a ship...";
        }

        /// <summary>Ask your worker for a ship of a named kind: `ship minerva` for the miner.</summary>
        [Command("ship")]
        public static string Ship([CommandParameterDescription("starhopper or minerva")] string kind)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (!TryParseShipKind(kind, out ShipKind requested)) return "kind must be starhopper or minerva";
            player.RequestShip(requested);
            return $"asking your worker for a {ShipKinds.DisplayName(requested)}...";
        }

        /// <summary>A ship kind by its display name, ignoring case.</summary>
        public static bool TryParseShipKind(string text, out ShipKind kind)
        {
            foreach (ShipKind candidate in ShipKinds.All)
                if (string.Equals(text, ShipKinds.DisplayName(candidate), StringComparison.OrdinalIgnoreCase))
                { kind = candidate; return true; }
            kind = ShipKind.Starhopper;
            return false;
        }

        /// <summary>
        /// Ask your worker for a crate of your own (`crate 2` for a two-unit one: 1, 2, 4 or 8).
        /// </summary>
        [Command("crate")]
        public static string Crate([CommandParameterDescription("1, 2, 4 or 8")] int ssu)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (!Tellatia.Crate.TryParseSize(ssu, out CrateSize size)) return "size must be 1, 2, 4 or 8";
            player.RequestCrate(size);
            return $"asking your worker for a {Tellatia.Crate.DisplayNameOf(size)}...";
        }

        // Every item report the worker sends back is printed, with the reason for a refusal.
        static void HookItems()
        {
            if (_itemsHooked) return;
            _itemsHooked = true;
            PlayerController.ItemReportReceived += (_, report) =>
            {
                string name = ItemCatalog.Default.NameOf(report.ItemId);
                string reason = report.Refusal != ItemRefusal.None ? " (" + report.RefusalText + ")" : "";
                DevConsole.Print($"items: {report.Action}: {report.Moved} of {report.Requested} {name}{reason}");
            };
        }

        /// <summary>
        /// Ask your worker to give your own pawn some of an item; what doesn't fit is refused
        /// ('inv' shows what came of it). `give` alone lists the item ids.
        /// </summary>
        [Command("give")]
        public static string Give([CommandParameterDescription("an item id, such as iron_ore")] string itemId = "",
                                  [CommandParameterDescription("how many")] int count = 1)
        {
            // An empty id lists the items instead of giving any.
            if (string.IsNullOrEmpty(itemId)) return ItemList();
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // An unknown id is reported together with the full item list.
            if (ItemCatalog.Default.Find(itemId) == null) return $"no item '{itemId}'\n{ItemList()}";
            if (count <= 0) return "count must be 1 or more";
            HookItems();
            player.RequestGiveItem(itemId, count);
            return $"asking your worker for {count} x {itemId}...";
        }

        /// <summary>Your own pawn's items, as this client knows them ('inv').</summary>
        [Command("inv")]
        public static string Inv()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            return Contents(player.Items, player.InventoryIndex);
        }

        /// <summary>
        /// Ask your worker to put items in the nearest crate ('cratedump' shows what's in it).
        /// </summary>
        [Command("crategive")]
        public static string CrateGive([CommandParameterDescription("an item id, such as iron_ore")] string itemId,
                                       [CommandParameterDescription("how many")] int count = 1)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (ItemCatalog.Default.Find(itemId) == null) return $"no item '{itemId}'\n{ItemList()}";
            if (count <= 0) return "count must be 1 or more";
            HookItems();
            player.RequestGiveNearestContainer(itemId, count);
            return $"asking your worker to put {count} x {itemId} in the nearest crate...";
        }

        /// <summary>The contents of the crates within reach, as this client sees them.</summary>
        [Command("cratedump")]
        public static string CrateDump()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            List<ItemContainer> inReach = ItemContainer.InReach(player);
            if (inReach.Count == 0) return "no crate within 4 m";
            var lines = new List<string>();
            foreach (ItemContainer container in inReach)
                lines.Add(Contents(container, 0));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Ask your worker to scrap the nearest crate, its contents into your inventory, or, with
        /// `destroy`, destroying them.
        /// </summary>
        [Command("scrapcrate")]
        public static string ScrapCrate([CommandParameterDescription("destroy, to destroy the contents")] string mode = "")
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // The match ignores case; any other non-empty word is refused below.
            bool destroyContents = string.Equals(mode, "destroy", StringComparison.OrdinalIgnoreCase);
            if (!destroyContents && mode.Length > 0) return "scrapcrate takes nothing, or 'destroy'";
            player.RequestScrapCrate(destroyContents);
            return destroyContents
                ? "asking your worker to scrap the nearest crate and destroy its contents..."
                : "asking your worker to scrap the nearest crate, its contents into your inventory...";
        }

        /// <summary>Your own pawn's wallet, as this client knows it (`wallet`).</summary>
        [Command("wallet")]
        public static string Wallet()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            PlayerWallet wallet = player.Wallet;
            if (wallet == null) return "no wallet on this pawn (rebuild the prefabs: Tellatia > Build World)";
            if (!wallet.Known) return "wallet not received yet";
            return $"credits: {wallet.Credits}\nblueprints: {(wallet.Blueprints.Count == 0 ? "none" : string.Join(", ", wallet.Blueprints))}";
        }

        /// <summary>
        /// Ask your worker to pay you credits (`givecredits 500`); `wallet` shows the result.
        /// </summary>
        [Command("givecredits")]
        public static string GiveCredits([CommandParameterDescription("how many credits")] long amount)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // Only zero is refused, so a negative amount is sent as it is.
            if (amount == 0) return "amount must not be 0";
            player.RequestGiveCredits(amount);
            return $"asking your worker for {amount} credits... ('wallet' shows them)";
        }

        /// <summary>The prices the vendor works from, so a buy or sell command can be
        /// typed against a stated price (`vendorprices`).</summary>
        [Command("vendorprices")]
        public static string VendorPrices()
        {
            VendorCatalog catalog = VendorCatalog.Default;
            var lines = new List<string> { "the vendor buys:" };
            foreach (VendorCatalog.BuyPrice buy in catalog.Buys)
                if (buy != null && buy.Item != null)
                    lines.Add($"  {buy.Item.Id}: {buy.UnitPrice} each");
            lines.Add("the vendor sells:");
            foreach (VendorCatalog.Offer offer in catalog.Offers)
                if (offer != null && offer.Item != null)
                    lines.Add($"  {offer.ItemId} ({offer.Kind}): {offer.Price}");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Ask your worker to sell the nearest vendor the stacks it buys out of one of your
        /// containers: name the container's net id, or `vendorsell` alone for your own inventory.
        /// </summary>
        [Command("vendorsell")]
        public static string VendorSell([CommandParameterDescription("the crate's net id, or 0 for your inventory")] ulong source = 0)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            Vendor vendor = NearestVendor(player);
            if (vendor == null) return "no vendor in this scene";
            // 0 stands for your own inventory. Any other value is looked up among the containers
            // this client has loaded.
            ItemStorage storage = source == 0 ? player.Inventory : ItemContainer.Find(source)?.Primary;
            if (storage == null) return $"no container {source} on this client";
            // Only the stacks the catalog buys are sent, worked out on this client from what it
            // currently sees.
            List<ItemStack> stacks = VendorRules.SellableStacks(VendorCatalog.Default, storage);
            if (stacks.Count == 0) return "nothing the vendor buys there (on a client, a crate's contents arrive within a few metres of it)";
            player.RequestVendorSale(vendor.VendorId, source, stacks);
            return $"selling {stacks.Count} stacks to '{vendor.VendorId}' ({vendor.DistanceFrom(player):0.0} m away)... the answer is logged as [vendor]";
        }

        /// <summary>
        /// Ask your worker to buy one unit of an item the vendor sells ('vendorprices' lists them)
        /// into your own inventory: `vendorbuy blueprint_copper_wire`.
        /// </summary>
        [Command("vendorbuy")]
        public static string VendorBuy([CommandParameterDescription("the item id, such as blueprint_copper_wire")] string itemId)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            Vendor vendor = NearestVendor(player);
            if (vendor == null) return "no vendor in this scene";
            if (VendorCatalog.Default.FindOffer(itemId) == null)
                return $"the vendor doesn't sell '{itemId}' (see 'vendorprices')";
            player.RequestVendorPurchase(vendor.VendorId, itemId);
            return $"buying {itemId} from '{vendor.VendorId}' ({vendor.DistanceFrom(player):0.0} m away)... the answer is logged as [vendor]";
        }

        static void HookContracts()
        {
            if (_contractsHooked) return;
            _contractsHooked = true;
            // A listing is printed only when a 'jobboard' request cleared the last one.
            PlayerController.JobBoardListingReceived += (_, listing) =>
            {
                // A null listing means a 'jobboard' request is waiting, so only its answer is
                // printed; listings that arrive unasked are stored for 'contracts' and the
                // numbered commands without being printed.
                bool bidResponse = _lastListing == null;
                // This is stored before the print so the next unasked listing sees a non-null
                // value and stays quiet.
                _lastListing = listing;
                if (bidResponse) DevConsole.Print(DescribeListing(listing));
            };
            PlayerController.ContractResultReceived += (_, result) =>
                DevConsole.Print($"contracts: {result}");
        }

        static string DescribeListing(JobBoardListing listing)
        {
            var lines = new List<string>
            {
                $"job board '{listing.BoardId}': {listing.Offers.Count} offers, {listing.CratesOnPad} crates on the delivery pad"
            };
            for (int index = 0; index < listing.Offers.Count; index++)
            {
                ContractInfo offer = listing.Offers[index];
                lines.Add(
                    $"  {index + 1}. #{offer.Id} {ContractObjectives.Title(offer)} ({offer.Quantity} {offer.ItemId}) for {ContractText.Reward(offer)}");
            }
            foreach (ItemStack stack in listing.PadStock)
                lines.Add($"  on the pad: {stack.Count} {stack.ItemId}");
            return string.Join("\n", lines);
        }

        /// <summary>The nearest job board in this scene, or null.</summary>
        static JobBoard NearestJobBoard(PlayerController player)
        {
            JobBoard nearest = null;
            float nearestDistance = float.PositiveInfinity;
            foreach (JobBoard board in JobBoard.All)
            {
                float distance = board != null ? board.DistanceFrom(player) : float.PositiveInfinity;
                if (distance < nearestDistance) { nearest = board; nearestDistance = distance; }
            }
            // Falls back to the first board when no distance beat infinity, for example when every
            // entry is destroyed, so a scene with boards still answers.
            return nearest ?? (JobBoard.All.Count > 0 ? JobBoard.All[0] : null);
        }

        /// <summary>Your active contracts and the last thing the board listed (`contracts`).</summary>
        [Command("contracts")]
        public static string ListContracts()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookContracts();
            PlayerContracts contracts = player.Contracts;
            if (contracts == null)
                return "no contracts on this pawn (rebuild the prefabs: Tellatia > Build World)";
            var lines = new List<string>();
            lines.Add($"active ({(player.InCrew ? "crew" : "yours")}, {contracts.Active.Count} of {ContractCatalog.Default.MaxActive}):");
            foreach (ContractInfo contract in contracts.Active)
                lines.Add($"  #{contract.Id} {ContractObjectives.Title(contract)}: {ContractObjectives.ProgressText(contract)}, pays {ContractText.Reward(contract)}");
            if (contracts.Active.Count == 0) lines.Add("  none");
            lines.Add(_lastListing != null ? DescribeListing(_lastListing) : "no job board listing yet: use 'jobboard' at the board");
            return string.Join("\n", lines);
        }

        /// <summary>Ask your worker for the nearest job board's listing: its open offers and what's on its pad.</summary>
        [Command("jobboard")]
        public static string JobBoardCommand()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            JobBoard board = NearestJobBoard(player);
            if (board == null) return "no job board in this scene";
            HookContracts();
            // Clearing the listing marks a request as waiting; the hook in HookContracts then
            // prints the answer once.
            _lastListing = null;
            player.RequestJobBoard(board.BoardId);
            return $"asking for job board '{board.BoardId}' ({board.DistanceFrom(player):0.0} m away)...";
        }

        /// <summary>
        /// Accept an offer: by its id, or by its number in the last listing: `contractaccept 1`.
        /// </summary>
        [Command("contractaccept")]
        public static string ContractAccept([CommandParameterDescription("an offer id, or 1, 2, 3... from 'jobboard'")] ulong offer)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            JobBoard board = NearestJobBoard(player);
            if (board == null) return "no job board in this scene";
            HookContracts();
            ulong id = offer;
            // A value from 1 to the number of offers in the last listing is read as a position in
            // it, not as an id. With three offers listed, `contractaccept 2` accepts the id of the
            // second offer, while `contractaccept 57` sends 57 as it stands.
            if (_lastListing != null && offer >= 1 && offer <= (ulong)_lastListing.Offers.Count)
                id = _lastListing.Offers[(int)offer - 1].Id;
            player.RequestContractAccept(board.BoardId, id);
            return $"accepting offer #{id} at '{board.BoardId}'... the answer is logged as [contracts]";
        }

        /// <summary>
        /// Deliver against one of your contracts at the nearest job board: `contractdeliver 3`,
        /// or just `contractdeliver` for your first active one.
        /// </summary>
        [Command("contractdeliver")]
        public static string ContractDeliver([CommandParameterDescription("a contract id from 'contracts'")] ulong contract = 0)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            JobBoard board = NearestJobBoard(player);
            if (board == null) return "no job board in this scene";
            // A contract of 0 means "none given", so the first active contract stands in for it.
            if (contract == 0 && player.Contracts != null && player.Contracts.Active.Count > 0)
                contract = player.Contracts.Active[0].Id;
            // Zero here means no contract was named and none is active, so no request is sent.
            if (contract == 0) return "no active contract (see 'contracts')";
            HookContracts();
            player.RequestContractDelivery(board.BoardId, contract);
            return $"delivering to contract #{contract} at '{board.BoardId}'... the answer is logged as [contracts]";
        }

        /// <summary>Give up an active contract: `contractabandon 3`.</summary>
        [Command("contractabandon")]
        public static string ContractAbandon([CommandParameterDescription("a contract id from 'contracts'")] ulong contract = 0)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // As in ContractDeliver, 0 picks the first active contract.
            if (contract == 0 && player.Contracts != null && player.Contracts.Active.Count > 0)
                contract = player.Contracts.Active[0].Id;
            if (contract == 0) return "no active contract (see 'contracts')";
            HookContracts();
            player.RequestContractAbandon(contract);
            return $"abandoning contract #{contract}... the answer is logged as [contracts]";
        }

        /// <summary>The nearest loaded vendor, or null.</summary>
        static Vendor NearestVendor(PlayerController player)
        {
            Vendor nearest = null;
            float nearestDistance = float.PositiveInfinity;
            foreach (Vendor vendor in Vendor.All)
            {
                float distance = vendor != null ? vendor.DistanceFrom(player) : float.PositiveInfinity;
                if (distance < nearestDistance) { nearest = vendor; nearestDistance = distance; }
            }
            // As with the job boards, the first vendor is the fallback when no distance is finite.
            return nearest ?? (Vendor.All.Count > 0 ? Vendor.All[0] : null);
        }

        /// <summary>The one report the item commands share, so `cratedump` reads like `inv`.</summary>
        static string Contents(ItemContainer container, int index)
        {
            ItemStorage storage = container != null ? container.Storage(index) : null;
            if (storage == null) return "no item container (rebuild the prefabs: Tellatia > Build World)";
            // When contents are not known, only the storage name is shown, so a missing contents
            // list is never read as an empty one.
            if (!container.ContentsKnown)
                return $"{container.name} / {storage.Name}: contents not received on this client " +
                       $"(they arrive within {5f:0} m and go beyond {6f:0} m)";
            var lines = new List<string>();
            lines.Add($"{container.name} / {storage.Name}: volume {ItemUnits.FormatVolume(storage.UsedVolume)} of {ItemUnits.FormatVolume(storage.VolumeCapacity)} ({ItemUnits.FormatVolume(storage.FreeVolume)} free), data {ItemUnits.FormatData(storage.UsedData)} of {ItemUnits.FormatData(storage.DataCapacity)} ({ItemUnits.FormatData(storage.FreeData)} free)");
            if (storage.IsEmpty) lines.Add("  (empty)");
            foreach (ItemStack stack in storage.Stacks)
            {
                // Items that carry data are sized by their data, others by their volume, each
                // multiplied by the stack count. For example, 4 items of 250 volume units read as
                // 1000.
                storage.TryGetSize(stack.ItemId, out long volume, out long data);
                string size = data > 0 ? ItemUnits.FormatData(data * stack.Count) : ItemUnits.FormatVolume(volume * stack.Count);
                lines.Add($"  {stack.Count} x {ItemCatalog.Default.NameOf(stack.ItemId)} ({stack.ItemId}{(stack.Metadata.Length > 0 ? " [" + stack.Metadata + "]" : "")}), {size}");
            }
            return string.Join("\n", lines);
        }

        static string ItemList()
        {
            var parts = new List<string>();
            foreach (ItemDefinition item in ItemCatalog.Default.All)
                parts.Add($"{item.Id} ({(item.IsData ? ItemUnits.FormatData(item.DataUnits) : ItemUnits.FormatVolume(item.VolumeUnits))} each)");
            return parts.Count > 0 ? "items: " + string.Join(", ", parts) : "no items defined";
        }

        /// <summary>Ask your worker to store your ship back (`scrapship`); an unowned one is scrapped.</summary>
        [Command("scrapship")]
        public static string ScrapShip()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestScrapShip();
            return "asking the ship's worker to store it (an unowned ship is scrapped)...";
        }

        static bool _whereShipHooked;

        /// <summary>
        /// Ask the mesh where your ship is (`whereship`); the answer is printed when it arrives.
        /// </summary>
        [Command("whereship")]
        public static string WhereShip()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (!_whereShipHooked)
            {
                _whereShipHooked = true;
                PlayerController.ShipLocated += (_, where) => DevConsole.Print($"your ship: {where}");
            }
            player.RequestShipLocation();
            return "asking the mesh where your ship is...";
        }

        // With domain reload off the statics outlive a play session, so these hooks are made again.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // The flags are cleared at subsystem registration, before the first scene loads, so
            // the next session hooks its events again.
            _regrowHooked = _itemsHooked = _travelHooked = _gotoHooked = _crewHooked = _whereShipHooked = false;
            _claimsHooked = _craftHooked = _useHooked = _structuresHooked = _contractsHooked = false;
        }

        static bool _crewHooked;

        /// <summary>
        /// The player's crew notices and invites are printed here, so `crew`, `crewinvite`,
        /// `crewaccept` and `crewleave` answer in the console.
        /// </summary>
        static void HookCrew()
        {
            if (_crewHooked) return;
            _crewHooked = true;
            PlayerController.CrewNoticeReceived += (_, notice, name) =>
                DevConsole.Print("crew: " + CrewNotices.Text(notice, name));
            PlayerController.CrewInvited += (_, from) =>
                DevConsole.Print($"crew: {from} invites you to their crew ('crewaccept' within {60f:0} s)");
        }

        /// <summary>Your crew and its members (`crew`).</summary>
        [Command("crew")]
        public static string Crew()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookCrew();
            string invite = player.HasPendingCrewInvite
                ? $"\ninvite from {player.PendingCrewInviteFrom} ({player.PendingCrewInviteSecondsLeft:0} s left)"
                : "";
            if (!player.InCrew) return "not in a crew" + invite;
            // Shows the member count against a crew of four.
            var text = new List<string> { $"crew {player.CrewId.Value} ({player.CrewMembers.Count}/4)" };
            foreach (CrewRoster.SummaryMember member in player.CrewMembers)
                text.Add($"  {member.Name}{(member.IsLeader ? " (leader)" : "")}{(member.Identity == player.CrewIdentity ? " (you)" : "")}  {member.Identity}");
            return string.Join("\n", text) + invite;
        }

        /// <summary>Ask your worker to invite someone by name, into your crew or to form one (`crewinvite name`).</summary>
        [Command("crewinvite")]
        public static string CrewInvite(string name)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookCrew();
            player.RequestCrewInviteByName(name);
            return $"inviting {name}...";
        }

        /// <summary>Answer an invite waiting on you (`crewaccept`).</summary>
        [Command("crewaccept")]
        public static string CrewAccept()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookCrew();
            player.RequestCrewAccept();
            // The request is sent even when no invite shows on this client, because the worker may
            // know of one.
            return player.HasPendingCrewInvite
                ? $"joining {player.PendingCrewInviteFrom}'s crew..."
                : "no invite is waiting here; asking the worker anyway...";
        }

        /// <summary>Leave your crew (`crewleave`).</summary>
        [Command("crewleave")]
        public static string CrewLeave()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookCrew();
            if (!player.InCrew) return "not in a crew";
            player.RequestCrewLeave();
            return "leaving the crew...";
        }

        /// <summary>Remove a crew member by name (`crewkick name`).</summary>
        [Command("crewkick")]
        public static string CrewKick(string name)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookCrew();
            if (!player.InCrew) return "not in a crew";
            // The kick returns false when the name is not one of your crew members.
            if (!player.RequestCrewKick(name)) return $"nobody called {name} is in your crew";
            return $"removing {name}...";
        }

        /// <summary>
        /// Move your pawn (`warp 0 120 0`).
        /// </summary>
        [Command("warp")]
        public static string Warp(float x, float y, float z)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestWarp(new Vector3(x, y, z));
            return $"warping to ({x}, {y}, {z})...";
        }

        /// <summary>Another name for `warp`.</summary>
        [Command("teleport")]
        public static string Teleport(float x, float y, float z) => Warp(x, y, z);

        /// <summary>Sit in the nearest seat (`sit`).</summary>
        [Command("sit")]
        public static string Sit()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            player.RequestSit();
            return "looking for a seat...";
        }

        /// <summary>
        /// On foot: push your pawn along (x, y) for `seconds` (`walk 0 1 2.5` walks forward).
        /// `yaw` is a heading for the pawn to face (`walk 0 1 2.5 90`); left out, the pawn keeps
        /// facing whatever it was facing.
        /// </summary>
        [Command("walk")]
        public static string Walk(float x, float y, float seconds, float yaw = float.NaN)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // Only sets the override: the pawn's own per-fixed-tick step turns and moves it.
            player.WalkOverride = new Vector2(x, y);
            // NaN is the marker for "no yaw given". A null override lets the pawn keep its
            // heading.
            player.WalkOverrideYaw = float.IsNaN(yaw) ? null : yaw;
            // Unscaled time, so the length of the walk does not depend on the time scale. Negative
            // durations end at once.
            player.WalkOverrideUntil = Time.unscaledTime + Mathf.Max(0f, seconds);
            return $"walking for {seconds:0.#} s";
        }

        /// <summary>Stand up out of the seat you're sitting in (`stand`).</summary>
        [Command("stand")]
        public static string Stand()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (!player.IsSeated) return "not in a seat";
            player.RequestStand();
            return "standing up...";
        }

        /// <summary>
        /// Fly the ship you're sitting in (`fly 1 0 0 0 0 0 2.5` thrusts straight ahead). Overrides
        /// your own controls for the time given, like `walk`; needs you in a seat.
        /// </summary>
        [Command("fly")]
        public static string Fly(float throttle, float strafe, float lift, float pitch, float yaw, float roll, float seconds)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // The override is set before the seat check, so it takes effect if you sit down before
            // it runs out.
            player.FlightOverride = new ShipController.PilotInput { Throttle = throttle, Strafe = strafe, Lift = lift, Pitch = pitch, Yaw = yaw, Roll = roll };
            // Uses the same unscaled clock as 'walk'.
            player.FlightOverrideUntil = Time.unscaledTime + Mathf.Max(0f, seconds);
            if (!player.IsSeated) return "not in a seat ('sit' first); the input will apply once you are";
            return $"flying for {seconds:0.#} s";
        }

        /// <summary>
        /// Where your pawn is right now: its scope, its absolute coordinates, its chunk and the
        /// worker that owns it (`where`).
        /// </summary>
        [Command("where")]
        public static string Where()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            NetworkIdentity identity = player.Identity;
            Vector3 absolute = SystemLayout.ToAbsolute(NebulaChunks.GridFor(identity.ScopeKey),
                identity.ToScope(player.transform.position));
            return $"{identity.ScopeKey} absolute ({absolute.x:0.0}, {absolute.y:0.0}, {absolute.z:0.0}) " +
                   $"chunk {SystemLayout.CoordOfAbsolute(identity.ScopeKey, absolute)} worker {identity.OwnerWorkerIndex}";
        }

        /// <summary>
        /// The home system's planets with their authored landing zones, and how many more stand
        /// beside settlements (`planets`).
        /// </summary>
        [Command("planets")]
        public static string Planets()
        {
            var lines = new List<string>();
            GalaxySystem home = SystemLayout.HomeSystem;
            if (home == null) return "the world's data is missing";
            lines.Add($"{home.Name} system ({home.SpaceKey})");
            foreach (GalaxyPlanet planet in home.Planets)
            {
                lines.Add($"{planet.Name} ({planet.Key}, {planet.Archetype})");
                List<LandingZone> zones = SystemLayout.AuthoredZonesOf(planet.Ref);
                for (int i = 0; i < zones.Count; i++)
                {
                    Vector3 ground = SystemLayout.ZoneGround(zones[i]);
                    lines.Add($"  {i + 1}. {zones[i].DisplayName}  at ({ground.x:0}, {ground.y:0.0}, {ground.z:0})");
                }
                int beside = Settlements.ZonesOn(planet.Ref).Count;
                if (beside > 0)
                    lines.Add($"  and {beside} more beside settlements, {zones.Count + 1} to {zones.Count + beside} ('zones' lists the nearest; 'goto' takes their names too)");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The star systems nearest to the one you're in, with how many jumps each is away
        /// (`systems`, or `systems 40` to see more of them).
        /// </summary>
        [Command("systems")]
        public static string Systems([CommandParameterDescription("how many, 20 by default")] int count = 20)
        {
            GalaxySystem home = SystemLayout.HomeSystem;
            if (home == null) return "the world's data is missing";
            PlayerController player = LocalPlayer;
            // Without a pawn, or with a scope outside any system, the home system stands in.
            GalaxySystem here = player != null ? SystemLayout.SystemOf(player.Identity.ScopeKey) : null;
            if (here == null) here = home;
            var systems = new List<GalaxySystem>(Galaxy.Systems);
            // Sorted by distance from the current system, so that system comes first at distance
            // 0.
            systems.Sort((a, b) => here.DistanceTo(a).CompareTo(here.DistanceTo(b)));
            // At least 1 and no more than the number of systems.
            count = Mathf.Clamp(count, 1, systems.Count);
            int[] hops = JumpRules.HopsFrom(here);
            int reachable = 0;
            int farthest = 0;
            // A negative hop count marks a system no route reaches. Only the reachable ones are
            // counted, and the largest hop count is kept.
            foreach (int hop in hops)
                if (hop >= 0) { reachable++; farthest = Mathf.Max(farthest, hop); }
            var lines = new List<string>
            {
                $"{Galaxy.Systems.Count} systems ({Galaxy.Planets.Count} planets); jump range 60 ly; " +
                $"{JumpRules.Reachable(here).Count} in range of {here.Name}, {reachable} reachable, the farthest {farthest} jumps away. " +
                $"The {count} nearest {here.Name}:"
            };
            for (int index = 0; index < count; index++)
            {
                GalaxySystem system = systems[index];
                var planets = new List<string>();
                foreach (GalaxyPlanet planet in system.Planets)
                    planets.Add($"{planet.Name} ({planet.Archetype})");
                // Hop counts are indexed by each system's Index, not by its place in the sorted
                // list.
                int jumps = hops[system.Index];
                // "in range" means one jump. A hop count of 0 or less that is not the current
                // system reads as out of reach.
                string reach = ReferenceEquals(system, here) ? "here"
                    : JumpRules.CanJump(here, system) ? "in range"
                    : jumps > 0 ? $"{jumps} jumps"
                    : "out of reach";
                lines.Add($"  {system.Name}  {system.SpaceKey}  {system.Star.Class}  {here.DistanceTo(system):0.0} ly  {reach}{(system.IsAuthored ? "  authored" : "")}: {string.Join(", ", planets)}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The one destination the travel commands take, from one or two of its names: a system
        /// name, a planet's name or key, or one of its landing zones' names or ids (`travel tessera
        /// orbital_approach`). An unresolved name gives Destination.None and `error` says why.
        /// </summary>
        static Destination DevDestination(string what, string zone, out string error)
        {
            error = null;
            what = (what ?? "").Trim();
            zone = (zone ?? "").Trim();
            // With a second word, the first word must be a planet and the second names a zone on
            // it; system names are not tried.
            if (zone.Length > 0)
            {
                PlanetRef onPlanet = DevPlanet(what, out error);
                // On an unknown planet the error from DevPlanet is returned as it stands.
                if (error != null) return Destination.None;
                LandingZone landingZone = SystemLayout.FindZone(onPlanet, zone);
                if (landingZone == null) { error = $"{onPlanet.Name} has no landing zone '{zone}' ('planets' lists them)"; return Destination.None; }
                return Destination.Of(landingZone);
            }
            // A name that starts with a digit never matches a system, so a number like "2" goes on
            // to the planet and landing zone lookups. An empty name still goes through FindSystem.
            GalaxySystem system = what.Length == 0 || !char.IsDigit(what[0]) ? Galaxy.FindSystem(what) : null;
            if (system != null) return Destination.Of(system);
            PlanetRef planet = SystemLayout.FindPlanet(what);
            if (planet.IsValid) return Destination.Of(planet);
            // Zone ids are searched across every planet, so an id can be used without naming its
            // planet.
            LandingZone alone = SystemLayout.FindZoneById(what);
            if (alone != null) return Destination.Of(alone);
            // Last, the first authored zone whose display name matches.
            foreach (LandingZone candidate in SystemLayout.AuthoredZones)
                if (string.Equals(candidate.DisplayName, what, StringComparison.OrdinalIgnoreCase))
                    return Destination.Of(candidate);
            // The error is set only on this path; every successful return leaves it null, which is
            // the signal callers check.
            error = $"no system, planet or landing zone called '{what}' ('systems' and 'planets' list them)";
            return Destination.None;
        }

        /// <summary>A planet by name, or PlanetRef.None and an error naming it.</summary>
        static PlanetRef DevPlanet(string planet, out string error)
        {
            PlanetRef found = SystemLayout.FindPlanet(planet);
            error = found.IsValid ? null : $"no planet called '{planet}' ('planets' lists them)";
            // PlanetRef.None is returned whenever the error is set, so callers can test either
            // one.
            return error == null ? found : PlanetRef.None;
        }

        /// <summary>
        /// Go to a landing zone by name (`goto tessera` for the first zone on Tessera, `goto cinder
        /// dunes`). `planets` lists every planet's landing zones.
        /// </summary>
        [Command("goto")]
        public static string Goto([CommandParameterDescription("tessera or cinder")] string planet,
                                  [CommandParameterDescription("a landing zone's name, id or number")] string zone = "")
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            PlanetRef into = DevPlanet(planet, out string planetError);
            if (planetError != null) return planetError;
            LandingZone target = SystemLayout.FindZone(into, zone);
            if (target == null) return $"{into.Name} has no landing zone '{zone}' ('planets' lists them)";
            if (!_gotoHooked)
            {
                _gotoHooked = true;
                // Once this hook exists, the copy in CampPlayer stops printing.
                PlayerController.GotoFinished += (_, ok, text) => DevConsole.Print(ok ? text : "goto failed: " + text);
            }
            player.RequestGoto(target);
            return $"going to {target.DisplayName} on {into.Name}...";
        }

        static bool _travelHooked;

        static void HookTravel()
        {
            if (_travelHooked) return;
            _travelHooked = true;
            // Dev notices print as they are; the others get a "travel: " prefix.
            PlayerController.ShipNoticeReceived += (_, text, kind) =>
                DevConsole.Print(kind == ShipNoticeKind.Dev ? text : "travel: " + text);
        }

        /// <summary>
        /// Move your ship to a system, a planet's first landing zone, or a named landing zone on it
        /// (`travel cinder basin`, `travel tessera orbital_approach`, `travel tessera orbit`);
        /// `travel space` puts it into orbit.
        /// </summary>
        [Command("travel")]
        public static string Travel([CommandParameterDescription("a system, a planet, or space")] string planet,
                                    [CommandParameterDescription("a landing zone's name, id or number")] string zone = "")
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookTravel();
            // "space" is checked before any name lookup, so a system or planet called "space"
            // could not be reached with this command.
            if (string.Equals((planet ?? "").Trim(), "space", StringComparison.OrdinalIgnoreCase))
            {
                // Destination.None here means orbit.
                player.RequestDevTravel(Destination.None);
                return "moving your ship into orbit...";
            }
            // 'orbit' as the zone keeps the planet itself as the destination.
            bool orbit = string.Equals((zone ?? "").Trim(), "orbit", StringComparison.OrdinalIgnoreCase);
            Destination destination = DevDestination(planet, orbit ? "" : zone, out string error);
            if (error != null) return error;
            // A bare planet name is replaced by its first landing zone; with 'orbit' the planet
            // itself is kept.
            if (destination.Kind == DestinationKind.Planet && !orbit)
            {
                // A bare planet name goes to its first landing zone.
                LandingZone first = SystemLayout.FindZone(destination.Planet, "");
                if (first == null) return $"{destination.Planet.Name} has no landing zone";
                destination = Destination.Of(first);
            }
            player.RequestDevTravel(destination);
            return $"moving your ship to {TravelRules.CourseText(destination)}...";
        }

        /// <summary>
        /// Set a course for the ship you're piloting (`course alpha`, `course tessera
        /// orbital_approach`): system by system, within jump range. `course clear` drops it.
        /// </summary>
        [Command("course")]
        public static string Course([CommandParameterDescription("a system, a planet, or a landing zone")] string where,
                                    [CommandParameterDescription("a landing zone's name, id or number, on that planet")] string zone = "")
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookTravel();
            // "clear" counts as the clear command only when no zone follows it, so `course clear
            // somezone` is looked up as a destination.
            if (string.Equals((where ?? "").Trim(), "clear", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(zone))
            {
                if (!player.IsPiloting) return "sit in the pilot seat first";
                player.RequestTravel(TravelCommand.ClearCourse, default);
                return "clearing the course...";
            }
            Destination destination = DevDestination(where, zone, out string error);
            if (error != null) return error;
            // The pilot check comes after the name lookup, so a typo is reported even when you are
            // not seated.
            if (!player.IsPiloting) return "sit in the pilot seat first";
            // The route line for the reply; the ship checks the course itself.
            GalaxySystem here = SystemLayout.SystemOf(player.Identity.ScopeKey);
            // A null route means no chain of jumps reaches the system. An empty route means the
            // destination is in the current system.
            List<GalaxySystem> route = JumpRules.Route(here, destination.System);
            if (route == null)
                return $"{destination.System.Name} is out of reach of {(here != null ? here.Name : "here")} (jump range 60 ly)";
            player.RequestTravel(TravelCommand.SetCourse, destination);
            // For example, a route of two systems reads "2 jumps: A > B", and a route of one reads
            // "1 jump: A".
            string legs = route.Count == 0 ? "in this system"
                : $"{route.Count} jump{(route.Count == 1 ? "" : "s")}: {string.Join(" > ", route.ConvertAll(s => s.Name))}";
            return $"setting course for {TravelRules.CourseText(destination, here)} ({legs})...";
        }

        /// <summary>Jump with the ship you're piloting (`jump`).</summary>
        [Command("jump")]
        public static string Jump()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookTravel();
            if (!player.IsPiloting) return "sit in the pilot seat first";
            player.RequestTravel(TravelCommand.Jump, default);
            return "jumping...";
        }

        /// <summary>Re-enter with the ship you're piloting (`reenter`).</summary>
        [Command("reenter")]
        public static string ReEnter()
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            HookTravel();
            if (!player.IsPiloting) return "sit in the pilot seat first";
            player.RequestTravel(TravelCommand.ReEnter, default);
            return "re-entering...";
        }

        /// <summary>
        /// Colour objects by the worker that owns them (`debugworkers on`); `debugworkers off`
        /// puts things back.
        /// </summary>
        [Command("debugworkers")]
        public static string DebugWorkers([CommandParameterDescription("on or off")] string state)
        {
            state = (state ?? "").Trim().ToLowerInvariant();
            // The check runs after trimming and lowering the case, so "ON" and " off " are
            // accepted.
            if (state != "on" && state != "off") return "state must be on or off";
            PlayerVisuals.DebugWorkerColors = state == "on";
            return "worker colours " + state;
        }

        /// <summary>
        /// Show or hide the debug overlay (`overlay on`, `overlay off`).
        /// </summary>
        [Command("overlay")]
        public static string Overlay([CommandParameterDescription("on or off")] string state)
        {
            state = (state ?? "").Trim().ToLowerInvariant();
            if (state != "on" && state != "off") return "state must be on or off";
            // Takes whichever overlay Unity finds first when the scene holds more than one.
            NebulaDebugOverlay overlay = UnityEngine.Object.FindAnyObjectByType<NebulaDebugOverlay>();
            if (overlay == null) return "no debug overlay in this scene";
            overlay.Visible = state == "on";
            return "overlay " + state;
        }

        /// <summary>
        /// What building the ground's scatter has cost so far, and what's drawn instanced
        /// (`scatter`): the chunks built, how long each takes on average and at worst, the
        /// colliders they put on the ground, the instanced draws, the far scatter and the frame
        /// times.
        /// </summary>
        [Command("scatter")]
        public static string Scatter()
        {
            FrameTimes frame = FrameTimes.Ensure();
            double average = PlanetScatter.ChunksBuilt > 0
                ? PlanetScatter.MillisecondsTotal / PlanetScatter.ChunksBuilt : 0;
            // Far scatter is placed off the main thread outside the web build, so its cost is
            // reported on its own.
            double farAverage = FarScatter.ChunksPlaced > 0
                ? FarScatter.PlaceMsTotal / FarScatter.ChunksPlaced : 0;
            return string.Join("\n",
                $"chunks built {PlanetScatter.ChunksBuilt} ({average:0.0} ms each, worst {PlanetScatter.MillisecondsMax:0.0} ms), {PlanetScatter.CollidersBuilt} collider props, {PlanetScatter.ItemsDrawn} props drawn instanced",
                $"loaded {ScatterDrawer.Loaded} chunk drawers; last frame {ScatterDrawer.LastFrameDrawCalls} instanced draws of {ScatterDrawer.LastFrameInstances} instances",
                $"far scatter: {FarScatter.ChunksShown} chunks shown, {FarScatter.ChunksPlaced} placed ({farAverage:0.0} ms each, off the main thread outside the web build); last frame {FarScatter.LastFrameDrawCalls} instanced draws of {FarScatter.LastFrameInstances} instances",
                frame.Report());
        }

        /// <summary>The frame times of the last ten seconds or so (`fps`), as `scatter` ends with.</summary>
        [Command("fps")]
        public static string Fps() => FrameTimes.Ensure().Report();

        /// <summary>
        /// What's minable within range, nearest first, with how much of each is left
        /// (`nodes`, or `nodes 30 12` to list up to 30 within 12 metres).
        /// </summary>
        [Command("nodes")]
        public static string Nodes([CommandParameterDescription("how many to list")] int count = 10,
                                   [CommandParameterDescription("how far to look")] float metres = 120f)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            // The search radius is at least 1 m, but the reply shows the value that was typed.
            var here = ResourceNodes.Near(player.transform.position, Mathf.Max(1f, metres));
            if (here.Count == 0) return $"no resource nodes within {metres:0} m ({ResourceNodes.Count} built on this client)";
            long now = ChunkState.NowUnixMs;
            var lines = new List<string> { $"{here.Count} nodes within {metres:0} m ({ResourceNodes.Count} built on this client); nearest first:" };
            // Shows at least one node even when the count is 0 or negative.
            for (int index = 0; index < here.Count && index < Mathf.Max(1, count); index++)
            {
                ResourceNode node = here[index];
                ObjectState? state = node.State;
                // The remaining amount is worked out from the state and the time, so an expired
                // state counts as full.
                int left = Mining.Remaining(state, node.Yield, now);
                // Milliseconds to minutes: 90000 ms left reads 1.5 min.
                string refill = state is ObjectState s && s.Expires ? $", full again in {(s.ExpiresAtUnixMs - now) / 1000f / 60f:0.0} min" : "";
                string aimed = ReferenceEquals(node, player.LookingAtNode) ? " <- aiming at" : "";
                float distance = Vector3.Distance(node.Root.position, player.transform.position);
                lines.Add($"  {distance,5:0.0} m  {node.DisplayName,-14} {left,3}/{node.Yield}{(left == 0 ? " depleted" : "")}{refill}  [{node}]{aimed}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>Ask your worker to regrow the nodes near you (`regrow`, or `regrow 60` to reach
        /// further); the answer is printed in the console.</summary>
        [Command("regrow")]
        public static string Regrow([CommandParameterDescription("how far, in metres")] float metres = 30f)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            if (!_regrowHooked)
            {
                _regrowHooked = true;
                PlayerController.RegrowAnswered += (_, asked, cleared) =>
                    DevConsole.Print($"regrow: {cleared} of {asked} nodes reset");
            }
            player.RequestRegrowNodes(metres);
            return $"asking your worker to regrow the nodes within {metres:0} m...";
        }

        /// <summary>
        /// Set your damage mode: `damage all` or `damage none`.
        /// </summary>
        [Command("damage")]
        public static string Damage([CommandParameterDescription("all or none")] string mode)
        {
            PlayerController player = LocalPlayer;
            if (player == null) return "no pawn yet: join the game first";
            mode = (mode ?? "").Trim().ToLowerInvariant();
            // Only "all" and "none" are sent, after trimming and lowering the case.
            if (mode != "all" && mode != "none") return "mode must be all or none";
            player.RequestDamageMode(mode);
            return $"asking the mesh to set damage to {mode}...";
        }

        /// <summary>
        /// Your pawn or why not, with the travel and goto answers hooked to the console for the
        /// location commands.
        /// </summary>
        static PlayerController CampPlayer(out string error)
        {
            PlayerController player = LocalPlayer;
            error = player == null ? "no pawn yet: join the game first" : null;
            // The travel notices are hooked as well, because the location commands move the pawn
            // and that route reports through the ship notices.
            if (player != null) HookTravel();
            if (player != null && !_campHooked)
            {
                // Hooked only once per session, so repeated location commands add no extra
                // printers.
                _campHooked = true;
                // Printed only while 'goto' hasn't hooked its own copy of this answer.
                PlayerController.GotoFinished += (_, ok, text) =>
                {
                    // Both this hook and the one in Goto listen to GotoFinished. This one stays
                    // quiet once 'goto' has hooked, so each answer is printed once.
                    if (!_gotoHooked) DevConsole.Print(ok ? text : "gotocamp failed: " + text);
                };
            }
            return player;
        }

        /// <summary>
        /// Ask your worker about the scav camps (`camps`).
        /// </summary>
        [Command("camps")]
        public static string Camps()
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            player.RequestCampCommand(CampCommand.List, "", 0f);
            return "asking your worker about the scav camps...";
        }

        /// <summary>
        /// Go to a scav camp by number, id or the landing zone it sits beside ('camps' lists them).
        /// </summary>
        [Command("gotocamp")]
        public static string GotoCamp([CommandParameterDescription("1, 2, 3, a camp id (gen:... too), or a landing zone's name")] string camp = "")
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            ScavCampSite site = SystemLayout.FindCamp(camp);
            if (site == null) return $"no scav camp '{camp}' ('camps' lists them)";
            player.RequestGotoCamp(site);
            return $"going to the scav camp near {site.ZoneName} on {site.Planet.Name}...";
        }

        /// <summary>
        /// Repopulate a camp, by number, id or zone name.
        /// </summary>
        [Command("campreset")]
        public static string CampReset([CommandParameterDescription("1, 2, 3, a camp id, or a landing zone's name")] string camp = "")
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            ScavCampSite site = SystemLayout.FindCamp(camp);
            if (site == null) return $"no scav camp '{camp}' ('camps' lists them)";
            player.RequestCampCommand(CampCommand.Repopulate, site.Id, 0f);
            return $"asking to repopulate {site.Id}...";
        }

        /// <summary>
        /// Defeat a camp's people at once, by number, id or zone name.
        /// </summary>
        [Command("campkill")]
        public static string CampKill([CommandParameterDescription("1, 2, 3, a camp id, or a landing zone's name")] string camp = "")
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            ScavCampSite site = SystemLayout.FindCamp(camp);
            if (site == null) return $"no scav camp '{camp}' ('camps' lists them)";
            player.RequestCampCommand(CampCommand.Kill, site.Id, 0f);
            return $"asking to defeat the scavengers of {site.Id}...";
        }

        /// <summary>
        /// Change how long a cleared camp stays cleared before it repopulates, in seconds
        /// (0 for each camp's own).
        /// </summary>
        [Command("camprepopulate")]
        public static string CampRepopulate([CommandParameterDescription("seconds, or 0 for each camp's own")] float seconds)
        {
            PlayerController player = CampPlayer(out string error);
            if (player == null) return error;
            // Negative values become 0, which means each camp keeps its own time.
            player.RequestCampCommand(CampCommand.RepopulateSeconds, "", Mathf.Max(0f, seconds));
            return "asking the mesh to change how long cleared camps stay cleared...";
        }
    }
}
