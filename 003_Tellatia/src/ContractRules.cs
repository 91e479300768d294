using System;
using System.Collections.Generic;
using System.Globalization;
using Tellatia.Economy;

namespace Tellatia
{
    /// <summary>An item already sitting on the delivery pad, and how much is there to deliver of it.</summary>
    public readonly struct DeliverySource
    {
        public readonly ContainerId Container;
        public readonly int Available;

        public DeliverySource(ContainerId container, int available)
        {
            Container = container;
            Available = available;
        }
    }

    /// <summary>
    /// Pure rules for contracts. No Unity objects are touched here beyond reading a
    /// catalog asset or an item's volume.
    /// </summary>
    public static class ContractRules
    {
        /// <summary>How much of the reward each jump hop adds: a one-hop job pays half again.</summary>
        public const double RewardPerHop = 0.5;

        // What a delivery is asked for comes out of the item's own volume: a one metre^3
        // crate holds however many units of it its volume allows, so "deliver crates" and
        // "deliver units" are the same question asked two ways.

        /// <summary>How many units of this item exactly fill a one metre^3 delivery crate. 0 for nothing.</summary>
        public static int UnitsPerCrate(ItemDefinition resource)
        {
            if (resource == null || resource.VolumeUnits <= 0) return 0;
            // Truncated, so a crate is never overfilled: with 1000 units to the cubic metre and a
            // volume of 300, a crate holds 3. An item bigger than the crate gives 0 and is dropped
            // from deliveries.
            return (int)(ItemUnits.FromCubicMetres(1f) / resource.VolumeUnits);
        }

        public static int UnitsPerCrate(string itemId)
        {
            return UnitsPerCrate(ItemCatalog.Default.Find(itemId));
        }

        // ------------------------------------------------------------------ rewards

        /// <summary>Credits paid out for an offer: what the vendor asks for the same thing times the catalog's multiplier, rounded up to something round. 0 only when there is nothing to reward.</summary>
        public static long Reward(ContractCatalog catalog, VendorCatalog vendor, string itemId, int quantity)
        {
            if (catalog == null || quantity <= 0) return 0L;
            long unit = 1L;
            if (vendor != null && vendor.TryGetBuyPrice(itemId, out long buy) && buy > 0L) unit = buy;
            double raw = (double)unit * quantity * Math.Max(1f, catalog.CreditMultiplier);
            long round = Math.Max(1, catalog.RoundTo);
            // Rounded up to the step and never below one step. A buy price of 12 for 7 units with
            // a multiplier of 1.5 and a step of 25 gives 126, which rounds to 150. A multiplier
            // under 1 counts as 1, and with no price each unit is worth 1.
            return Math.Max(round, (long)Math.Ceiling(raw / round) * round);
        }

        // ------------------------------------------------------------------ offers

        /// <summary>
        /// One board's fresh set of contracts: clear-camp contracts and deliveries to fill
        /// out the count, in the order they appear in.
        ///
        /// With no camps in the system every slot is a delivery, so callers that don't know
        /// the camps get deliveries only.
        /// </summary>
        public static List<ContractTerms> GenerateOffers(ContractCatalog catalog, VendorCatalog vendor, Random rng, int count, string boardId, ICollection<string> avoid = null)
        {
            return GenerateOffers(catalog, vendor, rng, count, boardId, avoid, null);
        }

        public static List<ContractTerms> GenerateOffers(ContractCatalog catalog, VendorCatalog vendor, Random rng, int count, string boardId, ICollection<string> avoid, IReadOnlyList<ScavCampSite> camps)
        {
            var result = new List<ContractTerms>();
            if (catalog == null || rng == null || count <= 0) return result;

            // Decided up front, off the same generator as everything else, so one seed gives
            // one board: which slots are camps, which deliveries fill the rest.
            var free = new List<ScavCampSite>();
            if (camps != null)
            {
                foreach (ScavCampSite camp in camps)
                {
                    if (camp == null) continue;
                    if (avoid != null && avoid.Contains(camp.Id)) continue;
                    free.Add(camp);
                }
            }

            var deliveries = new List<ContractTerms>();
            int deliveryCount = 0;
            var isCamp = new List<bool>(count);

            for (int i = 0; i < count; i++)
            {
                // The roll is only drawn while a free camp remains, so how many numbers the
                // generator gives up depends on the camp list. Changing this order changes every
                // board that comes from the same seed.
                bool camp = free.Count > 0 && rng.NextDouble() < catalog.ClearCampShare;
                if (camp)
                {
                    // Camps are taken from the front in the order given, which is why CampTargets
                    // sorts them first. A camp fills at most one slot.
                    ScavCampSite site = free[0];
                    free.RemoveAt(0);
                    result.Add(ClearCampOffer(catalog, site, rng));
                }
                else
                {
                    deliveryCount++;
                    // A placeholder that holds the slot's place. Deliveries are drawn afterwards
                    // in one batch, so their draws all come after every camp draw.
                    result.Add(default);
                }
                isCamp.Add(camp);
            }

            // Each ContractTerms here carries boardId as its target; avoid lists both camp ids and
            // item ids.
            deliveries.AddRange(GenerateDeliveries(catalog, vendor, rng, deliveryCount, boardId, avoid));

            // The slots hold their place in the order; the two offers are drawn separately.
            var ordered = new List<ContractTerms>(result.Count);
            int next = 0;
            for (int i = 0; i < result.Count; i++)
            {
                // A delivery slot stays empty only if fewer deliveries came back than were asked
                // for, for example when the catalog has nothing deliverable. The board then comes
                // out shorter than count.
                if (isCamp[i]) ordered.Add(result[i]);
                else if (next < deliveries.Count) ordered.Add(deliveries[next++]);
            }
            return ordered;
        }

        /// <summary>One clear-camp offer. No item, no quantity: the target is the site, and finishing the camp is the requirement.</summary>
        public static ContractTerms ClearCampOffer(ContractCatalog catalog, ScavCampSite camp, Random rng)
        {
            string blueprint = "";
            if (catalog.BlueprintPool.Count > 0 && rng.NextDouble() < catalog.ClearCampBlueprintChance)
            {
                ItemDefinition rolled = catalog.BlueprintPool[rng.Next(catalog.BlueprintPool.Count)];
                if (rolled != null) blueprint = rolled.Id;
            }
            long reward = ClearCampReward(catalog, catalog.ClearCampRewardPerScavenger > 0L && camp != null ? camp.Scavengers : 0);
            reward = WithDistance(catalog, reward, HopsFromHome(camp));
            // The camp is dereferenced here with no null check, although the lines above allow for
            // a null camp.
            return new ContractTerms(ContractKind.ClearCamp, "", 1u, reward, blueprint, camp.Id);
        }

        /// <summary>
        /// How far a camp sits from where jobs are taken, in jump hops: the home system is 0,
        /// a system you could jump straight to from it is 1. 0 when the camp has no system.
        /// </summary>
        public static int HopsFromHome(ScavCampSite camp)
        {
            GalaxySystem system = camp != null ? camp.Planet.System : null;
            if (system == null) return 0;
            // A negative hop count, such as an unreachable system, is treated as home.
            return Math.Max(0, JumpRules.Hops(SystemLayout.HomeSystem, system));
        }

        /// <summary>
        /// A reward pushed up for distance, never down and never off the round number: 0 and
        /// home-system camps pay what they asked, every extra hop adds half again. Stepping
        /// into another zone therefore always raises the amount, whoever's camp it is.
        /// </summary>
        public static long WithDistance(ContractCatalog catalog, long reward, int hops)
        {
            if (hops <= 0 || reward <= 0L) return reward;
            long round = Math.Max(1, catalog != null ? catalog.RoundTo : 1);
            // With 1000 at two hops and a step of 50, 1000 × (1 + 0.5 × 2) = 2000, which is
            // already on the step. At one hop, 1230 × 1.5 = 1845 rounds up to 1850.
            return (long)Math.Ceiling(reward * (1.0 + RewardPerHop * hops) / round) * round;
        }

        /// <summary>
        /// What a clear-camp contract pays: the catalog's base sum, and more for a camp that
        /// fields a bigger force. Rounded up to the catalogue's step, and never negative.
        /// </summary>
        public static long ClearCampReward(ContractCatalog catalog, int scavengers)
        {
            if (catalog == null) return 0L;
            double raw = catalog.ClearCampReward;
            long perExtra = catalog.ClearCampRewardPerScavenger;
            if (perExtra > 0L && scavengers > 0)
            {
                // Each scavenger beyond the base count adds perExtra and each one short removes
                // it, floored at one perExtra. With a base of 1000, 3 base scavengers and 200 per
                // extra, a camp of 5 gives 1400 and a camp of 1 gives 600.
                raw = Math.Max(perExtra, raw + (scavengers - Math.Max(1, catalog.ClearCampBaseScavengers)) * perExtra);
            }
            long round = Math.Max(1, catalog.RoundTo);
            return Math.Max(0L, (long)Math.Ceiling(raw / round) * round);
        }

        /// <summary>
        /// Which refresh window the clock is in: whole offer lifetimes since the unix epoch,
        /// so every board reading the same clock agrees on it.
        /// </summary>
        public static long BoardRefresh(ContractCatalog catalog, DateTime utcNow)
        {
            long life = catalog != null ? catalog.OfferLifetimeSeconds : 1800L;
            // Integer division of the whole seconds, so every moment inside one lifetime maps to
            // the same window. A lifetime of 0 or less counts as 1 second.
            return (long)(utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / Math.Max(1L, life);
        }

        /// <summary>
        /// The camp slots a board's offers draw on for one refresh window: only camps whose
        /// zone has been explored and that lie within the catalog's distance, banded by jump
        /// hops from home. The bands take turns, each in an order hashed from the board and
        /// the window, and the camps cleared recently come last.
        /// </summary>
        public static List<ScavCampSite> CampTargets(IEnumerable<ScavCampSite> camps, ContractCatalog catalog, string boardId, long refresh, Func<string, bool> recentlyCleared = null)
        {
            var scored = new List<(ScavCampSite camp, int priority, ulong order)>();
            if (camps == null) return new List<ScavCampSite>();
            float maxDistance = catalog != null ? catalog.ClearCampMaxZoneDistance : 0f;
            // The first value seeds the hash chain. Mixing in the board and the window gives each
            // board a different camp order every window, and the same order on every machine.
            ulong bandsKey = LootSeed.Hash(
                LootSeed.Hash(14695981039346656037UL, "tellatia/clear-camp/" + boardId),
                "/" + refresh.ToString(CultureInfo.InvariantCulture));
            var ids = new HashSet<string>();
            foreach (ScavCampSite camp in camps)
            {
                // Duplicate ids are dropped after their first appearance, so the later copy never
                // counts.
                if (camp == null || !ids.Add(camp.Id)) continue;
                if (string.IsNullOrEmpty(camp.ZoneId)) continue; // never reconnoitred, nothing to show
                if (maxDistance > 0f && camp.ZoneDistance > maxDistance) continue;
                bool recent = recentlyCleared != null && recentlyCleared(camp.Id);
                // Priority 1 sorts recently cleared camps after all others. Among equals the hash
                // decides, and the id breaks ties, so the sort is the same whatever order the
                // input came in.
                scored.Add((camp, recent ? 1 : 0, LootSeed.Hash(bandsKey, camp.Id)));
            }
            scored.Sort((a, b) =>
            {
                if (a.priority != b.priority) return a.priority.CompareTo(b.priority);
                return a.order != b.order ? a.order.CompareTo(b.order) : string.CompareOrdinal(a.camp.Id, b.camp.Id);
            });

            // Band by jump hops from home, each band cycled in its own hash order.
            var bySystem = new SortedDictionary<int, Queue<ScavCampSite>>();
            // A system beyond the hop table falls into band 0.
            GalaxySystem home = SystemLayout.HomeSystem;
            int[] hops = home != null ? JumpRules.HopsFrom(home) : new int[0];
            var cycled = new List<ScavCampSite>(scored.Count);
            var fallback = new List<ScavCampSite>();
            foreach (var s in scored)
            {
                // Recently cleared camps skip banding entirely and are appended in their sorted
                // order.
                if (s.priority != 0) { fallback.Add(s.camp); continue; }
                GalaxySystem system = s.camp.Planet.System;
                // A system with no entry in the hop table, or a negative hop count, lands in band
                // 0 together with home.
                int band = system != null && system.Index < hops.Length ? Math.Max(0, hops[system.Index]) : 0;
                if (!bySystem.TryGetValue(band, out Queue<ScavCampSite> queue))
                {
                    bySystem[band] = queue = new Queue<ScavCampSite>();
                }
                queue.Enqueue(s.camp);
            }
            // Round robin in rising hop order, one camp per band each pass. Near bands with bodies
            // {0: a, b; 1: c} give a, c, b.
            while (bySystem.Count > 0)
            {
                var empty = new List<int>();
                foreach (var band in bySystem)
                {
                    cycled.Add(band.Value.Dequeue());
                    if (band.Value.Count == 0) empty.Add(band.Key);
                }
                foreach (int key in empty) bySystem.Remove(key);
            }
            cycled.AddRange(fallback);
            return cycled;
        }

        // ------------------------------------------------------------------ deliveries

        /// <summary>The delivery half of <see cref="GenerateOffers(ContractCatalog, VendorCatalog, Random, int, string, ICollection{string}, IReadOnlyList{ScavCampSite})"/>.</summary>
        static List<ContractTerms> GenerateDeliveries(ContractCatalog catalog, VendorCatalog vendor, Random rng, int count, string boardId, ICollection<string> avoid)
        {
            var result = new List<ContractTerms>();
            if (catalog == null || rng == null || count <= 0) return result;

            // Only deliveries the ruleset can actually deliver: a resource with no size has
            // no crate count, and a weightless entry could never be rolled out.
            var deliveries = new List<ContractCatalog.Delivery>();
            foreach (ContractCatalog.Delivery d in catalog.Deliveries)
            {
                // A null entry, one with no resource, or one with zero weight is skipped, so
                // PickWeighted never sees a null or a total weight of 0.
                if (d == null || d.Resource == null || d.Weight <= 0f) continue;
                if (UnitsPerCrate(d.Resource) <= 0) continue;
                deliveries.Add(d);
            }
            if (deliveries.Count == 0) return result;

            // Distinct resources where there are enough to be, and repeats only once there
            // aren't — a board of one item isn't a variety.
            var taken = new HashSet<string>();
            if (avoid != null)
            {
                foreach (string id in avoid)
                {
                    if (!string.IsNullOrEmpty(id)) taken.Add(id);
                }
            }

            for (int i = 0; i < count; i++)
            {
                // Items already taken or avoided are left out until none remain; then the whole
                // list is allowed again and repeats appear.
                var pool = deliveries.FindAll(d => !taken.Contains(d.Resource.Id));
                if (pool.Count == 0) pool = deliveries;

                ContractCatalog.Delivery pick = PickWeighted(pool, rng);
                taken.Add(pick.Resource.Id);

                int minCrates = Math.Max(1, pick.MinCrates);
                int maxCrates = Math.Max(minCrates, pick.MaxCrates);
                // Inclusive of both ends. A minimum below 1 becomes 1, and a maximum below the
                // minimum becomes the minimum.
                int crates = rng.Next(minCrates, maxCrates + 1);

                // Asked for in whole crates of the resource, recorded as units.
                int quantity = crates * UnitsPerCrate(pick.Resource);

                string blueprint = "";
                if (catalog.BlueprintPool.Count > 0 && rng.NextDouble() < catalog.BlueprintChance)
                {
                    ItemDefinition rolled = catalog.BlueprintPool[rng.Next(catalog.BlueprintPool.Count)];
                    if (rolled != null) blueprint = rolled.Id;
                }

                result.Add(new ContractTerms(
                    ContractKind.Delivery,
                    pick.Resource.Id,
                    (uint)quantity,
                    Reward(catalog, vendor, pick.Resource.Id, quantity),
                    blueprint,
                    boardId));
            }

            return result;
        }

        static ContractCatalog.Delivery PickWeighted(List<ContractCatalog.Delivery> pool, Random rng)
        {
            float totalWeight = 0f;
            foreach (ContractCatalog.Delivery d in pool) totalWeight += d.Weight;

            // Walks down the weights until the roll goes negative. The final return only catches
            // floating-point round-off that leaves the roll at the total.
            double roll = rng.NextDouble() * totalWeight;
            foreach (ContractCatalog.Delivery d in pool)
            {
                roll -= d.Weight;
                if (roll < 0d) return d;
            }
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// The takes one delivery makes: from each source in order, as much as it holds, until the
        /// contract has what it still needs. <paramref name="deliveries"/> gets one take per source
        /// used; returns the total planned, 0 when there is nothing to take.
        /// </summary>
        public static int PlanDelivery(ContractInfo contract, List<DeliverySource> sources, List<ContractDelivery> deliveries)
        {
            deliveries.Clear();
            if (contract == null || sources == null) return 0;
            int planned = 0;
            foreach (DeliverySource source in sources)
            {
                int take = Math.Min(source.Available, contract.Remaining - planned);
                if (take <= 0) continue;
                deliveries.Add(new ContractDelivery(source.Container, (uint)take));
                planned += take;
            }
            return planned;
        }

        // ------------------------------------------------------------------ splitting

        /// <summary>
        /// Who one finished contract is split between: the crew's identities, once each,
        /// with the finisher always among them.
        /// </summary>
        public static List<PlayerKey> Payees(IEnumerable<string> crewIdentities, PlayerKey finisher)
        {
            var result = new List<PlayerKey>();
            if (crewIdentities != null)
            {
                foreach (string identity in crewIdentities)
                {
                    if (string.IsNullOrEmpty(identity)) continue;
                    var key = new PlayerKey(identity);
                    if (!result.Contains(key)) result.Add(key);
                }
            }
            // The finisher is added last if missing; a finisher already in the crew is not counted
            // twice.
            if (!finisher.IsNone && !result.Contains(finisher)) result.Add(finisher);
            return result;
        }

        /// <summary>One person's share: the reward, split evenly, rounded up.</summary>
        public static long Share(long reward, int payees)
        {
            if (reward <= 0L) return 0L;
            if (payees <= 1) return reward;
            // Ceiling division, so the shares add up to at least the reward. 100 split between 3
            // pays 34 each, 102 in all.
            return (reward + payees - 1L) / payees;
        }

        // ------------------------------------------------------------------ refusals

        public static ContractRefusal RefusalOf(EconomyResult result)
        {
            switch (result.Error)
            {
                case EconomyError.None: return ContractRefusal.None;
                case EconomyError.NoContract: return ContractRefusal.Gone;
                case EconomyError.ContractLimit: return ContractRefusal.TooMany;
                case EconomyError.NotEnoughItems:
                case EconomyError.NoContainer: return ContractRefusal.PadChanged;
                // No data slot at all (or nowhere to mount one), or the one that was
                // free moved — either way the blueprint has nowhere to go right now.
                case EconomyError.NoDataStorage:
                case EconomyError.NoDataSpace: return ContractRefusal.NoDataSpace;
                // Network down, the board elsewhere, any of the rest — the board can't
                // take it either way, and retrying the same request later may well work.
                default: return ContractRefusal.Unavailable;
            }
        }
    }

    /// <summary>
    /// Every word the job board shows the player. Credits use <see cref="VendorText.Credits"/>,
    /// so separators and the credit sign are one decision for the whole game.
    /// </summary>
    public static class ContractText
    {
        /// <summary>The single verb on the board's prompt, in both worlds.</summary>
        public const string Verb = "Open";

        /// <summary>What the board's prompt names it.</summary>
        public const string Target = "job board";

        /// <summary>The screen's own header.</summary>
        public const string ScreenTitle = "Job board";

        /// <summary>One line under the header, shown whether there are contracts or not.</summary>
        public const string Lede = "Take a contract for your crew. Fill crates with what it asks for, put them on the delivery pad and deliver them here to get paid.";

        /// <summary>The open contracts, above the tracker once one has been taken.</summary>
        public const string AvailableHeader = "Available";

        /// <summary>The tracker's heading when there's only one of them running.</summary>
        public const string ActiveHeaderSolo = "Your contracts";

        /// <summary>The tracker's heading when a crew shares them.</summary>
        public const string ActiveHeaderCrew = "Your crew's contracts";

        /// <summary>What a delivery contract is called on the board and in the tracker.</summary>
        public const string DeliveryKind = "Delivery";

        /// <summary>What a clear-camp contract is called on the board and in the tracker.</summary>
        public const string ClearCampKind = "Clear camp";

        /// <summary>The small caption over the detail's objective.</summary>
        public const string TrackerOverline = "Contract";

        /// <summary>How a delivery is picked out on the pad, in the objective and the world hint.</summary>
        public const string DeliveryPadLabel = "Delivery pad";

        public const string AcceptText = "Accept";
        public const string DeliverText = "Deliver";
        public const string AbandonText = "Abandon";

        /// <summary>The value rows — labels kept whole word.</summary>
        public const string RewardLabel = "Reward";
        public const string ShareLabel = "Your share";
        public const string BlueprintLabel = "Blueprint";
        public const string DeliveredLabel = "Delivered";

        /// <summary>The caption for what's on the delivery pad.</summary>
        public const string OnPadLabel = "On the delivery pad";

        /// <summary>One crate, the unit a delivery is asked for in.</summary>
        public const string PerCrateLabel = "1 crate";

        // The item's name, never its ID.
        public const string DeliveryTitleFormat = "Deliver {0} crates of {1}";
        public const string DeliveryTitleOne = "Deliver 1 crate of {0}";
        public const string DeliveryObjectiveFormat = "Bring {0} {1} to the delivery pad next to the job board, in crates of any size.";
        public const string ProgressFormat = "{0} / {1} {2}";
        public const string AmountFormat = "{0} {1}";

        /// <summary>A reward that comes with a blueprint — the blueprint's name, not its ID.</summary>
        public const string RewardWithBlueprintFormat = "{0} + {1}";

        /// <summary>Kind · reward, the detail's caption line.</summary>
        public const string CaptionFormat = "{0} · {1}";

        /// <summary>The row's tag for a contract that also pays out a blueprint.</summary>
        public const string BlueprintTag = "+ blueprint";
        public const string ActiveCountFormat = "{0} / {1}";

        /// <summary>The clear-camp wording: near the zone, a distance and direction from it, and either in another system.</summary>
        public const string ClearCampTitleFormat = "Clear the scav camp near {0}";
        public const string ClearCampObjectiveFormat = "Defeat every scavenger at the scav camp near {0} on {1}. It counts when the last one falls while you or a crewmate are close by.";
        public const string ClearCampObjectiveFarFormat = "Defeat every scavenger at the scav camp {0} {1} of {2} on {3}. It counts when the last one falls while you or a crewmate are close by.";
        public const string ClearCampObjectiveAwayFormat = "Defeat every scavenger at the scav camp near {0} on {1}, in the {2} system. It counts when the last one falls while you or a crewmate are close by.";
        public const string ClearCampObjectiveFarAwayFormat = "Defeat every scavenger at the scav camp {0} {1} of {2} on {3}, in the {4} system. It counts when the last one falls while you or a crewmate are close by.";

        /// <summary>The empty states of the board, the tracker and the detail.</summary>
        public const string NoOffersTitle = "No contracts right now";
        public const string NoOffersText = "New contracts come up on the board soon. Check back in a moment.";
        public const string NoActiveTitle = "No active contracts";
        public const string NoActiveText = "Accept a contract from the board to start one.";
        public const string NoSelectionTitle = "No contract selected";
        public const string NoSelectionText = "Choose a contract to see what it asks for and what it pays.";

        // The toasts.
        public const string AcceptedTitle = "Contract accepted";
        public const string AcceptedFormat = "{0}. Put the crates on the delivery pad, then deliver them here.";
        public const string DeliveredTitle = "Delivered";
        public const string DeliveredFormat = "{0} {1}. {2} more to go.";
        public const string CompletedTitle = "Contract complete";
        public const string CompletedSoloFormat = "You earned {0}.";
        public const string CompletedCrewFormat = "Your crew earned {0} each.";

        /// <summary>Appended when the contract also paid out a blueprint.</summary>
        public const string CompletedBlueprintFormat = "{0} The {1} is in your inventory's data storage.";
        public const string AbandonedTitle = "Contract abandoned";
        public const string RefusedTitle = "Can't do that";

        public const string NothingToDeliverFormat = "No {0} on the delivery pad. Put crates of it on the pad and let go of them.";
        public const string ReadyToDeliverFormat = "{0} {1} on the delivery pad, ready to deliver.";
        public const string TooManyFormat = "You already have {0} contracts. Finish or abandon one first.";
        public const string TooManyCrewFormat = "Your crew already has {0} contracts. Finish or abandon one first.";

        /// <summary>How the reward is split, solo or in a crew.</summary>
        public const string SplitNoteCrew = "Split evenly across your crew when it's done.";
        public const string SplitNoteSolo = "Paid to you when it's done. In a crew, it's split evenly.";
        public const string AbandonNote = "Abandoning a contract can't be undone. What you delivered isn't paid.";

        // Thousands separated, the same whatever the player's culture.
        static string N(long n) { return n.ToString("N0", CultureInfo.InvariantCulture); }

        // The item's name, lower-cased to sit mid-sentence.
        static string Resource(string itemId) { return ItemCatalog.Default.NameOf(itemId).ToLowerInvariant(); }

        public static string ClearCampTitle(ScavCampSite camp)
        {
            // A null camp falls back to a fixed placeholder zone name rather than failing.
            return string.Format(CultureInfo.InvariantCulture, ClearCampTitleFormat, camp != null ? camp.ZoneName : "Cinder");
        }

        // Distance from the zone to the camp itself, not to the planet.
        public static string ClearCampObjective(ScavCampSite camp)
        {
            string planet = camp != null ? camp.Planet.Name : "Cinder";
            if (camp == null)
            {
                return string.Format(CultureInfo.InvariantCulture, ClearCampObjectiveFormat, "Cinder", planet);
            }
            float distance = camp.ZoneDistance;
            string direction = camp.DirectionFromZone;
            GalaxySystem system = camp.Planet.System;
            bool away = system != null && system != SystemLayout.HomeSystem;

            // Close to the zone centre, or with no direction known, only "near" wording is used.
            if (distance < ClearCampNearDistance || direction.Length == 0)
            {
                return away
                    ? string.Format(CultureInfo.InvariantCulture, ClearCampObjectiveAwayFormat, camp.ZoneName, planet, system.Name)
                    : string.Format(CultureInfo.InvariantCulture, ClearCampObjectiveFormat, camp.ZoneName, planet);
            }

            // Whole hectometres; a direction alone is hopeless out past a zone centre, but
            // "2 km south-west" is walkable.
            float rounded = distance < 1000f ? Math.Max(100f, (float)Math.Round(distance / 100f) * 100f) : (float)Math.Round(distance / 100f) * 100f;
            string formatted = Hud.FormatDistance(rounded);
            return away
                ? string.Format(CultureInfo.InvariantCulture, ClearCampObjectiveFarAwayFormat, formatted, direction, camp.ZoneName, planet, system.Name)
                : string.Format(CultureInfo.InvariantCulture, ClearCampObjectiveFarFormat, formatted, direction, camp.ZoneName, planet);
        }

        /// <summary>The clear-camp tracker line, before and after.</summary>
        public const string ClearCampOpen = "Scavengers still hold the camp";
        public const string ClearCampDone = "Camp cleared";

        /// <summary>Inside this distance of the zone the board gives no direction: a bearing out of a ring that size is noise, not navigation.</summary>
        public const float ClearCampNearDistance = 400f;

        /// <summary>What a clear-camp contract says about what the player has to do.</summary>
        public const string ClearCampNote = "Fly to the camp and defeat every scavenger there. You get paid the moment the camp is cleared.";

        public static string KindName(ContractKind kind)
        {
            return kind == ContractKind.ClearCamp ? ClearCampKind : DeliveryKind;
        }

        /// <summary>A resource's name, for wording placed around a number or an icon.</summary>
        public static string ResourceName(string itemId) { return Resource(itemId); }

        /// <summary>The delivery line, counted in crates.</summary>
        public static string DeliveryTitle(string itemId, int quantity)
        {
            int size = ContractRules.UnitsPerCrate(itemId);
            // Back from units to crates, rounded to the nearest whole crate and never fewer than
            // 1. 12 units at 3 per crate gives "4 crates".
            int crates = size > 0
                ? Math.Max(1, (int)Math.Round((double)quantity / size))
                : 1;
            return crates == 1
                ? string.Format(CultureInfo.InvariantCulture, DeliveryTitleOne, Resource(itemId))
                : string.Format(CultureInfo.InvariantCulture, DeliveryTitleFormat, crates, Resource(itemId));
        }

        public static string DeliveryObjective(string itemId, int quantity)
        {
            return string.Format(CultureInfo.InvariantCulture, DeliveryObjectiveFormat, N(quantity), Resource(itemId));
        }

        public static string Progress(string itemId, int progress, int quantity)
        {
            return string.Format(CultureInfo.InvariantCulture, ProgressFormat, N(progress), N(quantity), Resource(itemId));
        }

        public static string Amount(string itemId, int count)
        {
            return string.Format(CultureInfo.InvariantCulture, AmountFormat, N(count), Resource(itemId));
        }

        public static string Reward(ContractInfo c)
        {
            if (c == null) return "";
            if (!c.HasBlueprint) return VendorText.Credits(c.RewardCredits);
            return string.Format(CultureInfo.InvariantCulture, RewardWithBlueprintFormat,
                VendorText.Credits(c.RewardCredits), ItemCatalog.Default.NameOf(c.RewardBlueprint));
        }

        /// <summary>The toast when the player takes a contract.</summary>
        public static string Accepted(ContractInfo c)
        {
            return string.Format(CultureInfo.InvariantCulture, AcceptedFormat, ContractObjectives.Title(c));
        }

        public static string Delivered(ContractInfo c, int delivered)
        {
            return string.Format(CultureInfo.InvariantCulture, DeliveredFormat,
                N(delivered), Resource(c.ItemId), N(c.Remaining));
        }

        /// <summary>The award toast: what each payee earned, and the blueprint if there was one.</summary>
        public static string Completed(ContractInfo c, long each, int payees)
        {
            string award = string.Format(CultureInfo.InvariantCulture, payees > 1 ? CompletedCrewFormat : CompletedSoloFormat, VendorText.Credits(each));
            return c != null && c.HasBlueprint
                ? string.Format(CultureInfo.InvariantCulture, CompletedBlueprintFormat, award, ItemCatalog.Default.NameOf(c.RewardBlueprint))
                : award;
        }

        public static string NothingToDeliver(string itemId)
        {
            return string.Format(CultureInfo.InvariantCulture, NothingToDeliverFormat, Resource(itemId));
        }

        public static string ReadyToDeliver(string itemId, int count)
        {
            return string.Format(CultureInfo.InvariantCulture, ReadyToDeliverFormat, N(count), Resource(itemId));
        }

        public static string TooMany(int max, bool crew)
        {
            return string.Format(CultureInfo.InvariantCulture, crew ? TooManyCrewFormat : TooManyFormat, max);
        }

        public static string Refusal(ContractRefusal why, ContractInfo contract = null, int maxActive = 0, bool crew = false)
        {
            switch (why)
            {
                case ContractRefusal.None: return "";
                case ContractRefusal.Gone: return "That contract isn't on the board anymore.";
                case ContractRefusal.TooMany: return TooMany(Math.Max(1, maxActive), crew);
                case ContractRefusal.NotYours: return "That contract isn't active anymore. Someone in your crew may have finished or abandoned it.";
                case ContractRefusal.NothingOnPad:
                    // The crate wording is used only when the contract names an item; a clear-camp
                    // contract has an empty item id.
                    return contract != null && contract.ItemId.Length > 0
                        ? NothingToDeliver(contract.ItemId)
                        : "Nothing on the delivery pad for this contract.";
                case ContractRefusal.PadChanged: return "The crates on the delivery pad changed. Try again.";
                case ContractRefusal.OutOfReach: return "Too far from the job board. Move closer and try again.";
                case ContractRefusal.NoDataSpace: return "Not enough data storage in your inventory for the blueprint. Move a blueprint to a crate first.";
                case ContractRefusal.NotDeliverable: return "This contract is finished out in the field, not at the board.";
                default: return "The job board can't do that right now. Try again in a moment.";
            }
        }
    }
}
