/*
 * Exercises the economy through an EconomyRouter attached to an InMemoryEconomyStore built from a
 * fixed item table. Each test calls a job and reads back containers, wallets, blueprints, offers,
 * contracts and claims. Every call returns a task of EconomyResult, and Ok and Fails read its
 * result at once, so each test runs its calls in strict order. The store's clock reads the _now
 * field, which a test moves forward to expire offers. Other tests check that a router queues calls
 * until a store attaches, and that refused calls leave no change and fire no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Tellatia.Economy;
using Xunit;
using static Tellatia.Economy.EconomyError;

namespace Tellatia.Tests
{
    /// <summary>The economy's jobs through an EconomyRouter with an InMemoryEconomyStore attached, as the game's host joins them.</summary>
    public sealed class EconomyTests
    {
        static readonly PlayerKey P = new PlayerKey("ann"), Q = new PlayerKey("bob"), W = new PlayerKey("cy");
        static readonly ContainerId A = new ContainerId(1), B = new ContainerId(2), D = new ContainerId(3);
        /// <summary>
        /// Going by the tests below, the middle number is the volume one unit fills and the last
        /// the data room it needs. Ore fills 10 per unit, a chip is refused by a container with no
        /// data room, and a crate at 40 is too big for a box of 30.
        /// </summary>
        static readonly ItemSize[] Sizes =
        {
            new ItemSize("ore", 10, 0), new ItemSize("chip", 1, 1), new ItemSize("bp", 0, 1),
            new ItemSize("crate", 40, 0), new ItemSize("pack", 5, 0),
        };

        readonly InMemoryEconomyStore _store = new InMemoryEconomyStore(Sizes);
        readonly EconomyRouter R = new EconomyRouter();
        /// <summary>
        /// A fixed start time makes offer expiry depend only on how far a test advances this field.
        /// </summary>
        DateTime _now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public EconomyTests()
        {
            // Set before Attach so the store reads this field rather than the real clock.
            _store.Clock = () => _now;
            R.Attach(_store);
        }

        static ItemAmount I(string id, uint n) => new ItemAmount(id, n);
        /// <summary>
        /// Crates with the given volume and data capacities; the second ContainerSpec argument is
        /// left default.
        /// </summary>
        static ContainerSpec Spec(ulong volume, ulong data = 0) => new ContainerSpec(ContainerKind.Crate, default, volume, data);
        static ContractTerms Deliver(uint qty, long reward, string blueprint = "") =>
            new ContractTerms(ContractKind.Delivery, "ore", qty, reward, blueprint, "");
        /// <summary>
        /// Fails the test with the result's own text, so a refusal shows which error it carried.
        /// </summary>
        static void Ok(Task<EconomyResult> t) => Assert.True(t.Result.Ok, t.Result.ToString());
        static void Fails(EconomyError e, Task<EconomyResult> t) => Assert.Equal(e, t.Result.Error);
        static ulong[] Ids(IEnumerable<ContractSnapshot> cs) => cs.Select(c => c.Id).ToArray();

        /// <summary>
        /// Stocks a container with its capacities and items in one call, failing the test if that
        /// is refused.
        /// </summary>
        void Box(ContainerId id, ulong volume, ulong data, params ItemAmount[] items) =>
            Ok(R.StockContainer(id, Spec(volume, data), items));

        ContainerSnapshot Snap(ContainerId id)
        {
            Assert.True(R.TryGetContainer(id, out var s));
            return s;
        }

        uint N(ContainerId id, string item) => Snap(id).Count(item);
        /// <summary>
        /// A player with no wallet yet reads as -1, which keeps it apart from an empty wallet at 0.
        /// </summary>
        long Cr(PlayerKey p) => R.TryGetCredits(p, out var c) ? c : -1;

        [Fact]
        public void Containers_grant_remove_and_transfer_within_capacity()
        {
            Ok(R.EnsureContainer(A, Spec(100)));
            Ok(R.EnsureContainer(B, Spec(30)));
            Ok(R.Grant(A, I("ore", 6)));
            // A has no data capacity, so a chip is refused while ore is not.
            Fails(NoDataStorage, R.Grant(A, I("chip", 1)));
            Fails(TooBig, R.Grant(B, I("crate", 1)));
            Ok(R.Transfer(A, B, new[] { I("ore", 3) }));
            // Three ore at 10 each fill B's 30 volume, so one more is refused.
            Fails(NoSpace, R.Transfer(A, B, new[] { I("ore", 1) }));
            Ok(R.Remove(A, I("ore", 2)));
            Ok(R.EnsureContainer(B, Spec(50)));
            // A keeps 6 - 3 - 2 = 1 ore, or 10 volume. Ensuring B again with 50 raises its
            // capacity but keeps its 3 ore.
            Assert.Equal((1u, 10ul), (N(A, "ore"), Snap(A).UsedVolume));
            Assert.Equal((3u, 50ul), (N(B, "ore"), Snap(B).VolumeCapacity));
        }

        [Fact]
        public void Vendor_sells_buys_and_sells_blueprints()
        {
            Box(A, 100, 10, I("ore", 5), I("chip", 2));
            // Sell takes items from A and credits P per unit, and Buy debits P and adds to A. The
            // sums are 2×5 + 1×4 + 2×3 = 20 in and 3×2 + 9 = 15 out, leaving 5.
            Ok(R.Sell(A, P, I("ore", 2), 5));
            Ok(R.SellMany(A, P, new[] { new SaleLine(I("ore", 1), 4), new SaleLine(I("chip", 2), 3) }, "shop"));
            Ok(R.Buy(P, A, I("ore", 3), 2));
            Ok(R.BuyBlueprint(P, A, "bp", 9));
            Assert.Equal(5, Cr(P));
            // Ore ends at 5 - 2 - 1 + 3 = 5 and both chips are sold; the bought blueprint lands in
            // A as an item as well as being learned.
            Assert.Equal((5u, 0u, 1u), (N(A, "ore"), N(A, "chip"), N(A, "bp")));
            Assert.Contains("bp", R.BlueprintsOf(P));
        }

        [Fact]
        public void Wallet_credits_debits_and_refuses_an_overdraft()
        {
            var seen = new List<(PlayerKey, long)>();
            R.CreditsChanged += (p, c) => seen.Add((p, c));
            // P has no wallet until it is first credited.
            Assert.False(R.TryGetCredits(P, out _));
            Ok(R.Credit(P, 100, "test"));
            Ok(R.Debit(P, 30, "test"));
            // 71 exceeds the 70 left, so the debit is refused and raises no CreditsChanged.
            Fails(InsufficientFunds, R.Debit(P, 71, "test"));
            Assert.Equal(70, Cr(P));
            Assert.Equal(new[] { (P, 100L), (P, 70L) }, seen);
        }

        [Fact]
        public void LearnBlueprint_is_known_once_and_to_that_player_only()
        {
            int changed = 0;
            R.BlueprintsChanged += p => changed++;
            Ok(R.LearnBlueprint(P, "bp"));
            // Learning a known blueprint again still succeeds but fires no second event.
            Ok(R.LearnBlueprint(P, "bp"));
            Assert.Equal(new[] { "bp" }, R.BlueprintsOf(P));
            Assert.Empty(R.BlueprintsOf(Q));
            Assert.Equal(1, changed);
        }

        [Fact]
        public void Board_tops_up_to_its_size_and_prunes_expired_offers()
        {
            var t = Deliver(2, 10);
            // Three terms on a board of size 2 post only two, numbered 1 and 2; the second post
            // adds nothing to a full board.
            Ok(R.PostContractOffers("b", new[] { t, t, t }, 2, 60));
            Ok(R.PostContractOffers("b", new[] { t }, 2, 60));
            Assert.Equal(new ulong[] { 1, 2 }, R.OffersOn("b").Select(o => o.Id));
            // After 60 s both offers have expired, so the next post prunes them and adds one offer
            // whose id keeps counting at 3.
            _now = _now.AddSeconds(60);
            Ok(R.PostContractOffers("b", new[] { t }, 2, 60));
            Assert.Equal(new ulong[] { 3 }, R.OffersOn("b").Select(o => o.Id));
        }

        [Fact]
        public void Contracts_accept_up_to_the_limit_and_deliver_in_parts()
        {
            var solo = ContractOwner.Solo(P);
            Ok(R.PostContractOffers("b", new[] { Deliver(5, 10, "bp"), Deliver(1, 1) }, 5, 60));
            // Accepting takes the offer off the board, and the last argument is the owner's
            // contract limit. A second accept at limit 1 is therefore refused and offer 2 stays
            // posted.
            Ok(R.AcceptContract(1, solo, P, 1));
            Fails(ContractLimit, R.AcceptContract(2, solo, P, 1));
            Assert.Equal(2ul, R.OffersOn("b").Single().Id);
            Box(A, 100, 0, I("ore", 5));
            Box(D, 0, 5);
            // Two of the five ore are delivered, leaving 3 to go.
            Ok(R.DeliverContract(1, solo, new[] { new ContractDelivery(A, 2) }, null, ContainerId.None));
            Assert.Equal(3u, R.ContractsOf(solo).Single().Remaining);
            // Three distinct payees (Q twice) share 10 credits, rounded up to 4 each.
            Ok(R.DeliverContract(1, solo, new[] { new ContractDelivery(A, 3) }, new[] { P, Q, Q, W }, D));
            Assert.Empty(R.ContractsOf(solo));
            Assert.Equal((4L, 4L, 4L), (Cr(P), Cr(Q), Cr(W)));
            // Finishing empties A, puts the contract's blueprint item into D and teaches the
            // blueprint, here checked for W.
            Assert.Equal((0u, 1u), (N(A, "ore"), N(D, "bp")));
            Assert.Contains("bp", R.BlueprintsOf(W));
        }

        [Fact]
        public void Contracts_abandon_and_move_to_a_crew_up_to_its_limit()
        {
            var solo = ContractOwner.Solo(P);
            var crew = ContractOwner.Crew("c");
            var t = Deliver(1, 1);
            Ok(R.PostContractOffers("b", new[] { t, t, t }, 3, 60));
            for (ulong id = 1; id <= 3; id++) Ok(R.AcceptContract(id, solo, P, 3));
            // The crew owns nothing yet, so abandoning through it finds no contract.
            Fails(NoContract, R.AbandonContract(1, crew));
            Ok(R.AbandonContract(1, solo));
            // A crew limit of 1 lets only one of the two remaining contracts move, here id 2,
            // leaving id 3 with P.
            Ok(R.MoveContracts(solo, crew, 1));
            Assert.Equal(new ulong[] { 2 }, Ids(R.ContractsOf(crew)));
            Assert.Equal(new ulong[] { 3 }, Ids(R.ContractsOf(solo)));
        }

        [Fact]
        public void ClearCamp_pays_the_owners_camp_contracts_once_per_clear()
        {
            var crew = ContractOwner.Crew("c");
            var t = new ContractTerms(ContractKind.ClearCamp, "", 1, 30, "", "camp");
            Ok(R.PostContractOffers("b", new[] { t, t }, 2, 60));
            Ok(R.AcceptContract(1, crew, P, 5));
            // Refused (nobody to pay), so the clear id is not used up.
            Fails(InvalidArgument, R.ClearCamp("camp", "x1", new[] { new CampCredit(crew, null, ContainerId.None) }));
            var credit = new[] { new CampCredit(crew, new[] { P, Q }, ContainerId.None) };
            // Two payees split the 30 reward into 15 each.
            Ok(R.ClearCamp("camp", "x1", credit));
            Ok(R.AcceptContract(2, crew, P, 5));
            // Reusing clear id x1 pays nothing, so credits stay at 15 and the newly accepted
            // contract 2 stays open.
            Ok(R.ClearCamp("camp", "x1", credit));
            Assert.Equal((15L, 15L), (Cr(P), Cr(Q)));
            Assert.Equal(new ulong[] { 2 }, Ids(R.ContractsOf(crew)));
            // A new clear id pays contract 2, bringing each payee to 30.
            Ok(R.ClearCamp("camp", "x2", credit));
            Assert.Equal((30L, 30L), (Cr(P), Cr(Q)));

            // A clear refused at a later credit takes back the blueprint an earlier one taught.
            var solo = ContractOwner.Solo(W);
            Ok(R.PostContractOffers("c", new[] { new ContractTerms(ContractKind.ClearCamp, "", 1, 30, "bp", "camp") }, 1, 60));
            Ok(R.AcceptContract(3, solo, W, 5));
            // The second credit names nobody to pay, so the whole clear is refused even though the
            // first credit's contract would already have taught bp.
            Fails(InvalidArgument, R.ClearCamp("camp", "x3", new[] { new CampCredit(solo, new[] { W }, ContainerId.None), new CampCredit(crew, null, ContainerId.None) }));
            Assert.Empty(R.BlueprintsOf(W));
        }

        [Fact]
        public void Claims_refuse_overlap_gate_building_and_refund_on_removal()
        {
            Box(A, 100, 0, I("ore", 3));
            Ok(R.PlaceClaim(new ClaimSpec(7, ClaimKind.Outpost, P, "mine", "moon", 0, 0, 0, 10), A, I("ore", 1)));
            // Two claims 15 apart in scope moon overlap, so the second is refused and its ore is
            // not taken; the same spot in scope sun is accepted.
            Fails(ClaimOverlap, R.PlaceClaim(new ClaimSpec(8, ClaimKind.Outpost, Q, "near", "moon", 15, 0, 0, 10), A, I("ore", 1)));
            Ok(R.PlaceClaim(new ClaimSpec(8, ClaimKind.Outpost, Q, "near", "sun", 15, 0, 0, 10), A, I("ore", 1)));
            // 3 - 1 - 1 leaves one ore, since the refused placement cost nothing.
            Assert.Equal(1u, N(A, "ore"));
            // Building inside a claim is allowed when any listed player owns it. Q alone is
            // refused, and a spot 30 away lies outside every claim.
            Ok(R.CheckBuild("moon", 5, 0, 1, new[] { Q, P }));
            Fails(NotPermitted, R.CheckBuild("moon", 5, 0, 1, new[] { Q }));
            Fails(NoClaim, R.CheckBuild("moon", 30, 0, 1, new[] { P }));
            // Only the owner can remove a claim; for Q the call reads as no claim at all.
            Fails(NoClaim, R.RemoveClaim(7, Q, A, default));
            // Removal refunds the ore into A, bringing it back to 2, and the spot is unclaimed
            // afterwards.
            Ok(R.RemoveClaim(7, P, A, I("ore", 1)));
            Assert.Equal(2u, N(A, "ore"));
            Fails(NoClaim, R.CheckBuild("moon", 5, 0, 1, new[] { P }));
        }

        [Fact]
        public void Craft_needs_the_blueprint_and_makes_outputs_times_over()
        {
            Box(D, 0, 5);
            Box(A, 100, 0, I("ore", 7));
            Box(B, 100, 10);
            var ins = new[] { I("ore", 3) };
            var outs = new[] { I("chip", 1) };
            // The blueprint must be held as an item in D. Crafting twice then takes 2 × 3 ore from
            // A and puts 2 chips into B.
            Fails(NoBlueprint, R.Craft(D, "bp", A, B, ins, outs, 2));
            Ok(R.Grant(D, I("bp", 1)));
            Ok(R.Craft(D, "bp", A, B, ins, outs, 2));
            // Only 7 - 6 = 1 ore remains, short of the 3 that one craft needs.
            Fails(NotEnoughItems, R.Craft(D, "bp", A, B, ins, outs, 1));
            Assert.Equal((1u, 2u), (N(A, "ore"), N(B, "chip")));
        }

        [Fact]
        public void Crate_collapses_into_an_item_and_expands_back()
        {
            Box(A, 100, 0);
            Box(B, 30, 0, I("ore", 1));
            // A container must be empty before it collapses into a crate item.
            Fails(NotEmpty, R.CollapseContainer(B, A, I("crate", 1)));
            Ok(R.Remove(B, I("ore", 1)));
            Ok(R.CollapseContainer(B, A, I("crate", 1)));
            // Collapsing drops B's capacity to 0 and puts one crate into A; expanding takes the
            // crate back and restores the given spec.
            Assert.Equal((0ul, 1u), (Snap(B).VolumeCapacity, N(A, "crate")));
            Ok(R.ExpandContainer(A, I("crate", 1), B, Spec(30)));
            Assert.Equal((30ul, 0u), (Snap(B).VolumeCapacity, N(A, "crate")));
        }

        [Fact]
        public void Gear_enlarges_a_container_until_unequipped_when_contents_fit()
        {
            Box(A, 50, 0, I("pack", 1));
            Box(B, 10, 0);
            Box(D, 10, 0);
            // Moving the pack out of A onto B adds 40 volume to A, on top of its 50.
            Ok(R.EquipGear(A, B, "pack", A, 40, 0));
            Ok(R.EnsureContainer(A, Spec(50)));  // resizing keeps what the gear adds
            // Six ore take 60 volume, which fits only while the pack's 40 is added.
            Ok(R.Grant(A, I("ore", 6)));
            // Unequipping would shrink A back to 50, below its 60 used, so it is refused until two
            // ore are removed.
            Fails(NoSpace, R.UnequipGear(B, D, "pack", A));
            Ok(R.Remove(A, I("ore", 2)));
            Ok(R.UnequipGear(B, D, "pack", A));
            Assert.Equal((50ul, 1u, 0u), (Snap(A).VolumeCapacity, N(D, "pack"), N(B, "pack")));
        }

        [Fact]
        public void Refused_calls_undo_every_change_and_raise_no_event()
        {
            var solo = ContractOwner.Solo(P);
            // Two ore fill A's 20 volume, so buying one more cannot fit.
            Box(A, 20, 0, I("ore", 2));
            Ok(R.Credit(P, 10, "test"));
            Ok(R.PostContractOffers("b", new[] { Deliver(1, 5) }, 1, 60));
            Ok(R.AcceptContract(1, solo, P, 1));
            Ok(R.PlaceClaim(new ClaimSpec(7, ClaimKind.Outpost, P, "mine", "moon", 0, 0, 0, 10), A, default));
            int events = 0;
            R.ContainerChanged += _ => events++;
            R.CreditsChanged += (_, _) => events++;
            R.ContractsChanged += _ => events++;
            Fails(NoSpace, R.Buy(P, A, I("ore", 1), 1));
            Fails(UnknownItem, R.Grant(A, I("rock", 1)));
            // Completing with nobody to pay is refused after the progress was counted.
            Fails(InvalidArgument, R.DeliverContract(1, solo, new[] { new ContractDelivery(A, 1) }, null, ContainerId.None));
            // The refund needs room in an already full A, so removal is refused and the claim
            // still stands, as CheckBuild shows.
            Fails(NoSpace, R.RemoveClaim(7, P, A, I("ore", 1)));
            Ok(R.CheckBuild("moon", 0, 0, 1, new[] { P }));
            // Credits, ore and contract progress are as they were before the refused calls.
            Assert.Equal((10L, 2u, 0u), (Cr(P), N(A, "ore"), R.ContractsOf(solo).Single().Progress));
            Assert.Equal(0, events);
        }

        [Fact]
        public void Router_holds_calls_until_a_store_attaches_and_replays_its_watches()
        {
            var router = new EconomyRouter();
            var store = DispatchProxy.Create<IEconomy, Recorder>();
            var rec = (Recorder)(object)store;
            rec.Inner = new InMemoryEconomyStore(Sizes);
            var owner = ContractOwner.Solo(P);
            // Watches made before any store is attached are replayed on Attach; B was unwatched,
            // so only A's watch is replayed.
            router.Watch(A);
            router.Watch(B);
            router.Unwatch(B);
            router.WatchPlayer(P);
            router.WatchBoard("b");
            router.WatchContracts(owner);
            var ensure = router.EnsureContainer(A, Spec(100));
            var grant = router.Grant(A, I("ore", 2));
            // Both calls wait unfinished in the queue, and reads find nothing while no store is
            // attached.
            Assert.Equal((false, 2), (grant.IsCompleted, router.Waiting));
            Assert.False(router.TryGetContainer(A, out _));
            int changed = 0, attached = 0;
            router.ContainerChanged += _ => changed++;
            router.Attached += () => attached++;
            // Attach replays the watches first and then the queued calls in their order, as the
            // recorded call list shows.
            router.Attach(store);
            Ok(ensure);
            Ok(grant);
            Assert.Equal(new[] { $"Watch {A}", $"WatchPlayer {P}", "WatchBoard b", $"WatchContracts {owner}",
                                 $"EnsureContainer {A}", $"Grant {A}" }, rec.Calls);
            // Both replayed calls raised ContainerChanged, and Attached fired once.
            Assert.Equal((2u, 2, 1), (router.TryGetContainer(A, out var s) ? s.Count("ore") : 0, changed, attached));

            var unattached = new EconomyRouter();
            var credit = unattached.Credit(P, 1, "test");
            // FailWaiting completes every queued call with Unavailable on a router that never gets
            // a store.
            unattached.FailWaiting("no store");
            Fails(Unavailable, credit);
        }

        /// <summary>
        /// A refusal text is "Error: message", where the prefix may be the error's name with exact
        /// case or its number (9 reads as NoSpace). Any other prefix gives Internal with the whole
        /// text as the message.
        /// </summary>
        [Theory]
        [InlineData("NoSpace: container full", NoSpace, "container full")]
        [InlineData("9: x", NoSpace, "x")]
        [InlineData("None: x", Internal, "None: x")]
        [InlineData("nospace: x", Internal, "nospace: x")]
        public void Parse_reads_a_refusal_text(string text, EconomyError error, string message)
        {
            var r = EconomyResult.Parse(text);
            Assert.Equal((error, message), (r.Error, r.Message));
        }

        /// <summary>A store that notes each call by name and first argument and hands it on.</summary>
        public class Recorder : DispatchProxy
        {
            public IEconomy Inner;
            public readonly List<string> Calls = new List<string>();

            protected override object Invoke(MethodInfo m, object[] args)
            {
                // Special-name methods such as event accessors are left out of the list, so only
                // job calls and watches appear; every call is still forwarded to Inner.
                if (!m.IsSpecialName) Calls.Add(m.Name + " " + (args.Length > 0 ? args[0] : ""));
                return m.Invoke(Inner, args);
            }
        }
    }
}
