using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        // --- claims ------------------------------------------------------------------

        /// <summary>
        /// Pick up one of my claim beacons: the store removes the claim and gives the
        /// beacon item back, then the beacon leaves the world.
        /// </summary>
        [ServerRpc]
        void RpcPickUpBeacon(ulong netId)
        {
            // Every guard runs on the server whatever the client did; an incapacitated or seated
            // player cannot pick up even a beacon in reach.
            if (!HasAuthority || IsIncapacitated || IsSeated) return;

            var spawned = FindEntity(netId);
            var beacon = spawned == null ? null : spawned.GetComponent<ClaimBeacon>();
            if (beacon == null || !beacon.IsSpawned) return;

            // Own reach: the server trusts nothing the client says.
            if ((EyePosition - Identity.FromScope(beacon.transform.position)).sqrMagnitude > 49f) return;

            if (!beacon.IsOwnedBy(this))
            {
                // Not yours: say so.
                SendClaimNotice(ClaimNotice.NotOwner, "", 0);
                return;
            }

            string identity = CrewIdentity;
            var catalog = ClaimCatalog.Default;
            // With no item container the beacon has nowhere to go, so the pickup is refused before
            // the store is asked.
            var container = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;
            if (container.IsNone || string.IsNullOrEmpty(catalog.BeaconItemId))
            {
                SendClaimNotice(ClaimNotice.Unavailable, "", 0);
                return;
            }

            // Pieces still inside the claim refuse the pickup.
            var target = beacon.Known;
            // When no counter is set, the claim is treated as holding no pieces and the pickup
            // goes ahead.
            int inside = ClaimBeacon.PiecesInside != null ? ClaimBeacon.PiecesInside(target) : 0;
            if (inside > 0)
            {
                // The notice carries the claim's name and how many pieces still block it, so the
                // player can clear them.
                SendClaimNotice(ClaimNotice.PiecesInside, target.Name, inside);
                return;
            }

            // Store first, then the world: a refused remove needs no cleanup.
            EconomyService.Store.RemoveClaim(target.Id, new PlayerKey(identity), container,
                    new ItemAmount(catalog.BeaconItemId, 1))
                .Then(r =>
                {
                    // The reply is asynchronous; a player destroyed while waiting compares equal
                    // to null in Unity, and nothing more is done.
                    if (this == null) return;
                    if (r.Error == EconomyError.NoClaim)
                    {
                        // Gone from the store but still in the world: remove the beacon.
                        NebulaLog.Warn($"[claims] {target} is not in the store; its beacon is removed");
                        // The beacon can have been removed while the store call was pending, so it
                        // is checked again before it is removed.
                        if (beacon != null) beacon.RequestRemove();
                        SendClaimNotice(ClaimNotice.Unavailable, "", 0);
                        return;
                    }

                    if (!r.Ok)
                    {
                        // Both a full inventory and no room mean the beacon item could not be
                        // handed back, so both map to the same notice.
                        bool room = r.Error == EconomyError.NoSpace || r.Error == EconomyError.TooBig;
                        SendClaimNotice(room ? ClaimNotice.NoRoom : ClaimNotice.Unavailable, "", 0);
                        return;
                    }

                    // The beacon leaves the world only after the store has confirmed the claim is
                    // removed and the item is given.
                    if (beacon != null) beacon.RequestRemove();
                    NebulaLog.Info($"[claims] {PlayerName.Value} picked up {target}");

                    // The outpost entry is keyed by claim id alone, so the id is enough to mark
                    // this outpost as gone.
                    NoteOutpost(new OutpostEntry { ClaimId = target.Id }, false);

                    SendClaimNotice(ClaimNotice.PickedUp, target.Name, 0);
                });
        }


        // --- contracts: jobs from the board ------------------------------------------

        /// <summary>This player's contracts component, looked up once.</summary>
        public PlayerContracts Contracts => _contracts != null ? _contracts : (_contracts = GetComponent<PlayerContracts>());

        /// <summary>Raised on the owner when it opens a kiosk's job board.</summary>
        public static event Action<PlayerController, JobBoard> JobBoardOpened;
        /// <summary>The reply every request leads to: the open listing.</summary>
        public static event Action<PlayerController, JobBoardListing> JobBoardListingReceived;
        /// <summary>The outcome of every contract action this player asked for.</summary>
        public static event Action<PlayerController, ContractResult> ContractResultReceived;

        /// <summary>
        /// With domain reload off, statics outlive play sessions; clearing them here drops stale
        /// listeners, debounce times and the random source.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetContractStatics()
        {
            JobBoardOpened = null;
            JobBoardListingReceived = null;
            ContractResultReceived = null;
            s_BoardStockedAt.Clear();
            s_ContractRandom = null;
        }

        void OpenJobBoard(JobBoardKiosk kiosk)
        {
            // Only the owning client opens its own board UI; kiosks with no board are ignored.
            if (!IsOwner || kiosk == null || kiosk.Board == null) return;
            JobBoardOpened?.Invoke(this, kiosk.Board);
        }

        /// <summary>
        /// The active board UI asks for the open listing, by board id. Owner only.
        /// </summary>
        public void RequestJobBoard(string boardId)
        {
            if (!IsOwner || string.IsNullOrEmpty(boardId)) return;
            // The reply comes back through RpcJobBoardListing, not as a return value.
            ServerRpc(RpcJobBoard, boardId);
        }

        /// <summary>
        /// Accept offer `offerId` at `boardId`'s kiosk.
        /// Owner only. Refusals: out of reach or gone (board), too many (contracts).
        /// </summary>
        public void RequestContractAccept(string boardId, ulong offerId)
        {
            // Id 0 is never sent, so it can stand for no offer on the client.
            if (!IsOwner || string.IsNullOrEmpty(boardId) || offerId == 0) return;
            ServerRpc(RpcContractAccept, boardId, offerId);
        }

        /// <summary>
        /// Deliver to my turn-in-at-this-kiosk contract at `boardId` from the crates on
        /// its pad. Owner only. Refusals: out of reach, not yours, not deliverable here,
        /// empty pad.
        /// </summary>
        public void RequestContractDelivery(string boardId, ulong contractId)
        {
            if (!IsOwner || string.IsNullOrEmpty(boardId) || contractId == 0) return;
            ServerRpc(RpcContractDeliver, boardId, contractId);
        }

        /// <summary>Give up the contract. Owner only.</summary>
        public void RequestContractAbandon(ulong contractId)
        {
            if (!IsOwner || contractId == 0) return;
            ServerRpc(RpcContractAbandon, contractId);
        }

        /// <summary>
        /// Stock a kiosk's open board: a no-op while the board is full and nothing has
        /// expired, debounced otherwise, and a no-op off the server. `now` bypasses the
        /// debounce. Static so the entry point needs no host. Returns the post, or null when
        /// nothing is posted.
        /// </summary>
        public static System.Threading.Tasks.Task<EconomyResult> StockBoard(JobBoard board, bool now = false)
        {
            // Watching the board keeps the router's view of its offers current for the loop below.
            if (board == null || string.IsNullOrEmpty(board.BoardId) || !NebulaRuntime.IsServer) return null;
            var router = EconomyService.Router;
            router.WatchBoard(board.BoardId);

            float now0 = Time.unscaledTime;
            // Repeat stocking of one board within 5 seconds is skipped unless `now` is set, which
            // accept uses after it takes an offer.
            if (!now && s_BoardStockedAt.TryGetValue(board.BoardId, out float stockedAt) && now0 - stockedAt < 5f)
                return null;
            // The time is recorded before the early return for a full board, so a full board is
            // also debounced.
            s_BoardStockedAt[board.BoardId] = now0;

            var catalog = ContractCatalog.Default;
            var now1 = DateTime.UtcNow;
            int open = 0;
            bool haveExpired = false;
            var offeredKeys = new List<string>();
            // Off the router's own view of the board.
            foreach (var offer in router.OffersOn(board.BoardId))
            {
                // An expired offer takes no slot but marks the board for restock, even when the
                // open count is at the board size.
                if (offer.ExpiresAtUtc <= now1) { haveExpired = true; continue; }
                open++;
                // The keys of open offers, the target for hunts and the item otherwise, go to the
                // generator, which can use them to avoid repeats.
                offeredKeys.Add(offer.Terms.Kind == ContractKind.ClearCamp ? offer.Terms.Target : offer.Terms.ItemId);
            }

            if (open >= catalog.BoardSize && !haveExpired) return null;
            // The random source is made once and seeded from a fresh Guid, so each run draws
            // different offers.
            if (s_ContractRandom == null) s_ContractRandom = new System.Random(Guid.NewGuid().GetHashCode());

            // Recently cleared camps are told apart by the world's location states.
            long nowMs = ChunkState.NowUnixMs;
            var targets = ContractRules.CampTargets(SystemLayout.AllCamps(), catalog,
                board.BoardId, ContractRules.BoardRefresh(catalog, now1),
                id => LocationStates.IsRecentlyCleared(id, nowMs));
            var terms = ContractRules.GenerateOffers(catalog, VendorCatalog.Default, s_ContractRandom,
                Math.Max(1, catalog.BoardSize - open), board.BoardId, offeredKeys, targets);
            var post = router.PostContractOffers(board.BoardId, terms, catalog.BoardSize,
                    catalog.OfferLifetimeSeconds);
            post.Then(r =>
                {
                    // A failed post is logged only; the next request after the debounce tries
                    // again.
                    if (!r.Ok) NebulaLog.Warn($"[contracts] could not stock board '{board.BoardId}': {r}");
                });
            return post;
        }

        static List<ContractInfo> OpenOffers(string boardId)
        {
            var openOffers = new List<ContractInfo>();
            var now = DateTime.UtcNow;
            foreach (var offer in EconomyService.View.OffersOn(boardId))
            {
                // Expired offers are dropped and the listing holds at most 16; the rest are
                // skipped, not queued.
                if (offer.ExpiresAtUtc <= now || openOffers.Count >= 16) continue;
                openOffers.Add(ContractInfo.From(offer));
            }
            return openOffers;
        }

        /// <summary>
        /// The pad stock at this kiosk, for the listing: the number of crates on the
        /// pad and the plain stack totals per item over them.
        /// </summary>
        static void FillPadStock(JobBoard board, JobBoardListing listing)
        {
            var crates = board.CratesOnPad();
            listing.CratesOnPad = crates.Count;

            var padCounts = new Dictionary<string, int>();
            var padOrder = new List<string>();
            foreach (var crate in crates)
            {
                var contents = crate.Contents;
                if (contents == null) continue;

                // Plain stacks only; stacks with metadata are skipped.
                foreach (var entry in contents.Stacks)
                {
                    // Empty stacks and stacks with metadata are left out, so only plain items
                    // count toward the pad totals.
                    if (entry.Count <= 0 || entry.Metadata.Length > 0) continue;
                    // The first sighting of an item fixes its place in the listing, so items
                    // appear in the order the crates are walked.
                    if (!padCounts.ContainsKey(entry.ItemId)) { padCounts[entry.ItemId] = 0; padOrder.Add(entry.ItemId); }
                    padCounts[entry.ItemId] += entry.Count;
                }
            }
            // The listing holds at most 32 items; counts for further items are still summed but
            // not sent.
            foreach (var itemId in padOrder)
                if (listing.PadStock.Count < 32)
                    listing.PadStock.Add(new ItemStack(itemId, "", padCounts[itemId]));
        }

        /// <summary>The server's own checks for a contract action: availability and reach.</summary>
        ContractRefusal BoardRefusal(JobBoard board)
        {
            var wallet = Wallet;
            // A missing wallet or contracts owner makes every contract action unavailable; reach
            // is only checked after that.
            if (IsIncapacitated || IsSeated || board == null || wallet == null || wallet.Owner.IsNone
                || Contracts == null || Contracts.Owner.IsNone)
                return ContractRefusal.Unavailable;
            // Reach uses a margin of 1.5 on the kiosk's own reach test.
            if (!board.InReach(this, 1.5f)) return ContractRefusal.OutOfReach;
            return ContractRefusal.None;
        }

        [ServerRpc]
        void RpcJobBoard(string boardId)
        {
            if (!HasAuthority) return;

            var board = JobBoard.Find(boardId);
            var listing = new JobBoardListing { BoardId = boardId ?? "" };
            // Out of reach or an unknown board still gets a reply, an empty listing with the asked
            // id, so the UI is never left waiting.
            if (board != null && board.InReach(this, 1.5f))
            {
                // A post under way is waited for, so the listing holds the offers it posts.
                var post = StockBoard(board);
                if (post != null && !post.IsCompleted) { post.Then(_ => RpcJobBoard(boardId)); return; }
                listing.Offers.AddRange(OpenOffers(board.BoardId));
                FillPadStock(board, listing);
            }

            // A server-driven body has no owning client to receive the listing.
            if (!IsSpawned || Identity.IsServerDriven) return;
            // The listing goes to the owner only.
            OwnerRpc(RpcJobBoardListing, listing);
        }

        [ServerRpc]
        void RpcContractAccept(string boardId, ulong offerId)
        {
            if (!HasAuthority) return;

            var board = JobBoard.Find(boardId);
            var result = new ContractResult { Action = ContractAction.Accept, Refusal = BoardRefusal(board) };
            // The server's clock decides "still open".
            ContractOfferSnapshot offer = null;
            // Only once the board checks pass is the offer looked up; otherwise the board may be
            // null.
            if (result.Refusal == ContractRefusal.None)
            {
                foreach (var candidate in EconomyService.View.OffersOn(board.BoardId))
                    if (candidate.Id == offerId) offer = candidate;
                // An offer can have expired since the listing was sent, so the server's clock is
                // checked again at accept.
                if (offer == null || offer.ExpiresAtUtc <= DateTime.UtcNow)
                    result.Refusal = ContractRefusal.Gone;
                else result.Contract = ContractInfo.From(offer);
            }

            if (result.Refusal != ContractRefusal.None) { SendContractResult(result, $"accept {offerId} at '{boardId}'"); return; }

            var owner = Contracts.Owner;
            int max = ContractCatalog.Default.MaxActive;
            EconomyService.Store.AcceptContract(offerId, owner, Wallet.Owner, max).Then(r =>
            {
                result.Refusal = ContractRules.RefusalOf(r);
                // On a refusal for too many contracts, the cap travels with the result so the UI
                // can show it.
                if (result.Refusal == ContractRefusal.TooMany) result.MaxActive = max;
                // Restock the board once the accept went through.
                if (result.Ok) StockBoard(board, now: true);
                SendContractResult(result, $"accept {offer} for {owner}: {r}");
            });
        }

        [ServerRpc]
        void RpcContractDeliver(string boardId, ulong contractId)
        {
            if (!HasAuthority) return;

            var board = JobBoard.Find(boardId);
            var result = new ContractResult { Action = ContractAction.Deliver, Refusal = BoardRefusal(board) };
            ContractInfo contract = null;
            if (result.Refusal == ContractRefusal.None)
            {
                contract = FindOwnContract(contractId);
                // A contract not among this player's own, or the crew's, reads as not yours,
                // whether it exists or not.
                if (contract == null) result.Refusal = ContractRefusal.NotYours;
                // Only deliveries that turn in at the board are delivered here.
                else if (!ContractObjectives.TurnsInAtBoard(contract) || contract.Kind != ContractKind.Delivery)
                    result.Refusal = ContractRefusal.NotDeliverable;
            }
            // The contract goes into the result even when refused, so the UI can show which one it
            // was.
            if (contract != null) result.Contract = contract;

            var deliveries = new List<ContractDelivery>();
            int planned = 0;
            if (result.Refusal == ContractRefusal.None)
            {
                // Count what this kiosk's pad holds of the item, capped at what the
                // contract has left, and plan the crate takes.
                planned = ContractRules.PlanDelivery(contract, DeliveryObjective.Sources(board, contract.ItemId), deliveries);
                // Nothing of the item on the pad means nothing is planned, and the delivery is
                // refused before the store is asked.
                if (planned <= 0) result.Refusal = ContractRefusal.NothingOnPad;
            }
            if (result.Refusal != ContractRefusal.None) { SendContractResult(result, $"deliver to {contractId} at '{boardId}'"); return; }

            var owner = Contracts.Owner;
            var identities = new List<string>();
            // A solo player passes no crew identities; the wallet owner is given to the payee list
            // in every case.
            if (InCrew) foreach (var member in CrewMembers) identities.Add(member.Identity);
            var payees = ContractRules.Payees(identities, Wallet.Owner);
            var container = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;
            // Worked out before the call, from the same plan: with 3 left and 5 planned, the plan
            // is capped at 3 and finishes the contract.
            bool finishes = planned >= contract.Remaining;

            EconomyService.Store.DeliverContract(contractId, owner, deliveries, payees, container)
                .Then(r =>
                {
                    result.Refusal = ContractRules.RefusalOf(r);
                    // The store's not-found reads as not yours here, matching the check above for
                    // a contract another player may have finished.
                    if (r.Error == EconomyError.NoContract) result.Refusal = ContractRefusal.NotYours;
                    if (result.Ok)
                    {
                        // Progress is rebuilt from the known plan rather than re-read, so the
                        // result does not wait on a fresh view.
                        var progress = ContractInfo.From(contract.Id, contract.BoardId, contract.Terms, (uint)(contract.Progress + planned));
                        result.Contract = progress;
                        result.Delivered = planned;
                        result.Completed = finishes;
                        if (finishes)
                        {
                            result.Payees = payees.Count;
                            // Pay is split evenly over the payees, and only on the delivery that
                            // finishes the contract.
                            result.CreditsEach = ContractRules.Share(contract.RewardCredits, payees.Count);
                        }
                    }
                    SendContractResult(result, $"deliver {planned} {contract.ItemId} to {contract} for {owner} ({string.Join(", ", deliveries)}), paying {payees.Count}: {r}");
                });
        }

        [ServerRpc]
        void RpcContractAbandon(ulong contractId)
        {
            if (!HasAuthority) return;

            var result = new ContractResult { Action = ContractAction.Abandon };
            var wallet = Wallet;
            // Abandon needs no board or reach, so it can be done from anywhere, though not while
            // incapacitated.
            if (IsIncapacitated || wallet == null || wallet.Owner.IsNone || Contracts == null || Contracts.Owner.IsNone)
                result.Refusal = ContractRefusal.Unavailable;

            ContractInfo contract = result.Refusal == ContractRefusal.None ? FindOwnContract(contractId) : null;
            if (result.Refusal == ContractRefusal.None && contract == null) result.Refusal = ContractRefusal.NotYours;
            if (contract != null) result.Contract = contract;
            if (result.Refusal != ContractRefusal.None) { SendContractResult(result, $"abandon {contractId}"); return; }

            var owner = Contracts.Owner;
            EconomyService.Store.AbandonContract(contractId, owner).Then(r =>
            {
                // A contract gone from the store by the time of the call reads as not yours, the
                // same as in the lookup above.
                result.Refusal = r.Error == EconomyError.NoContract ? ContractRefusal.NotYours : ContractRules.RefusalOf(r);
                SendContractResult(result, $"abandon {contract} for {owner}: {r}");
            });
        }

        /// <summary>
        /// One of my contracts by id, from the store's view of my contracts;
        /// `null` when it is not there.
        /// </summary>
        ContractInfo FindOwnContract(ulong contractId)
        {
            // Without a contracts component the owner is default, which is treated as none and
            // finds nothing.
            var owner = Contracts != null ? Contracts.Owner : default;
            if (owner.IsNone) return null;
            foreach (var contract in EconomyService.View.ContractsOf(owner))
                if (contract.Id == contractId) return ContractInfo.From(contract);

            return null;
        }

        void SendContractResult(ContractResult result, string what)
        {
            // Called from store replies that can arrive after the player is destroyed.
            if (this == null) return;
            NebulaLog.Info($"[contracts] {PlayerName.Value} {what}: {result}");

            // The log above is written even when no client can receive the result.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            // The result goes to the owner only.
            OwnerRpc(RpcContractResult, result);
        }

        /// <summary>
        /// When a solo player joins a crew, their contracts move to the crew's
        /// account, up to the crew's maximum. Server only. The crew account's own
        /// end is handled by <see cref="GiveEndedCrewContracts"/>.
        /// </summary>
        void MoveContractsOnJoin(string oldCrew, string newCrew)
        {
            var wallet = Wallet;
            if (wallet == null || wallet.Owner.IsNone || !NebulaRuntime.IsServer) return;
            // Only a move from no crew into a crew moves contracts; switching crews or leaving
            // does not.
            if (!string.IsNullOrEmpty(oldCrew) || string.IsNullOrEmpty(newCrew)) return;

            var from = ContractOwner.Solo(wallet.Owner);
            var into = ContractOwner.Crew(newCrew);
            // Contracts past the crew's maximum stay behind in the solo account, as the store
            // applies the cap.
            EconomyService.Store.MoveContracts(from, into, ContractCatalog.Default.MaxActive)
                .Then(r => NebulaLog.Info($"[contracts] {PlayerName.Value} joined crew {newCrew}: their contracts go with them: {r}"));
        }

        /// <summary>
        /// When a crew ends, its contracts go to the solo account of its last
        /// member. Server only.
        /// </summary>
        internal static void GiveEndedCrewContracts(string crewId, string lastIdentity)
        {
            if (string.IsNullOrEmpty(crewId) || string.IsNullOrEmpty(lastIdentity) || !NebulaRuntime.IsServer) return;
            var from = ContractOwner.Crew(crewId);
            var to = ContractOwner.Solo(new PlayerKey(lastIdentity));
            EconomyService.Store.MoveContracts(from, to, ContractCatalog.Default.MaxActive).Then(r =>
            {
                NebulaLog.Info($"[contracts] crew {crewId} ended: its contracts go to {to}: {r}");
            });
        }

        [ClientRpc]
        void RpcJobBoardListing(JobBoardListing listing)
        {
            // Listings are meant for the owner; any other copy is dropped.
            if (!IsOwner || listing == null) return;
            JobBoardListingReceived?.Invoke(this, listing);
        }

        [ClientRpc]
        void RpcContractResult(ContractResult result)
        {
            if (!IsOwner || result == null) return;
            NebulaLog.Info($"[contracts] result for {PlayerName.Value}: {result}");
            ContractResultReceived?.Invoke(this, result);
        }


        // --- items: collapsed crates -------------------------------------------------

        public static event System.Action<PlayerController, ItemUseKind, ItemUseOutcome, string> ItemUseReceived;

        /// <summary>
        /// Domain reload starts clean: no listener can outlive its scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCrateStatics()
        {
            ItemUseReceived = null;
        }

        /// <summary>The local, unconfirmed placement. Idle when not active.</summary>
        public CratePlacement CratePlacing => _cratePlacement;

        /// <summary>
        /// Start placing one collapsed crate of `itemId` from my backpack:
        /// validated against the inventory and whether the body can act. A
        /// held crate is let go first (you carry one or the other). Owner
        /// only; a new call replaces an in-flight placement. Returns `false`
        /// with the reason in `refusal` when it cannot begin.
        /// </summary>
        public bool BeginExpandingCrate(string itemId, string metadata, out string refusal)
        {
            refusal = "";
            // An item that is not a collapsed crate has no definition and is refused as
            // unavailable.
            var def = Crafting.Default.CollapsedCrate(itemId);
            if (!IsOwner || IsIncapacitated || IsSeated || def == null)
            {
                refusal = ItemUseText.Outcome(ItemUseOutcome.Unavailable);
                return false;
            }

            metadata = metadata ?? "";
            if (Inventory == null || Inventory.Count(itemId, metadata) <= 0)
            {
                refusal = ItemUseText.Outcome(ItemUseOutcome.NoItem);
                return false;
            }

            // A held crate and a placement are exclusive, so the grab is let go before the
            // placement starts.
            if (IsHoldingCrate) RequestTractorRelease();
            CancelPlacing();
            _cratePlacement = new CratePlacement
            {
                Active = true,
                ItemId = itemId,
                Metadata = metadata,
                Size = def.Size,
                Refusal = "",
                Rotation = Quaternion.identity,
            };
            // A new placement may send at once, clearing any wait left by an earlier request.
            _placePendingUntil = 0f;
            NebulaLog.Info($"[items] expanding {itemId}");
            return true;
        }

        /// <summary>
        /// Per-frame owner tick of an active placement: recompute the planted
        /// spot and its validity, publish the prompt (Attack to expand),
        /// cancel if the item is gone, and send the request on a press while
        /// valid.
        /// </summary>
        void UpdateCratePlacing()
        {
            var outcome = CrateSpot(_cratePlacement.Size,
                out var center, out var rotation);
            // Ground found but blocked still shows a spot, so the player sees where the crate
            // would go and why it cannot.
            _cratePlacement.HasSpot = outcome != ItemUseOutcome.NoGround;
            _cratePlacement.Valid = outcome == ItemUseOutcome.Done;
            _cratePlacement.Center = center;
            _cratePlacement.Rotation = rotation;
            _cratePlacement.Refusal = ItemUseText.Outcome(outcome);

            // The item can leave the inventory mid-placement, through use or a trade, which ends
            // the placement.
            if (Inventory == null
                || Inventory.Count(_cratePlacement.ItemId, _cratePlacement.Metadata) <= 0)
            {
                CancelPlacing();
                return;
            }

            var prompt = _cratePlacement.Valid
                ? new InteractionPrompt(TractorGrabAction, "Expand", "crate", "")
                : new InteractionPrompt(TractorGrabAction, "", "", _cratePlacement.Refusal);
            SetPrompt(prompt);

            // Attack is the confirm, same as the tractor grab.
            if (!GameControls.Attack.WasPressedThisFrame()) return;
            if (!_cratePlacement.Valid || Time.unscaledTime < _placePendingUntil) return;
            // After a send, further presses are ignored for 5 seconds or until the server's reply
            // clears the wait.
            _placePendingUntil = Time.unscaledTime + 5f;
            RequestExpandCrate(_cratePlacement.ItemId, _cratePlacement.Metadata);
        }

        /// <summary>
        /// Where the centre of a crate of `size` would sit if placed now, and
        /// with what yaw: a raycast from the eye along the aim within reach
        /// onto level enough ground, the centre half the crate's height plus a
        /// small lift above the hit, the yaw from where I face. `Done` when the
        /// ground is found and nothing but my own body is in the box;
        /// otherwise the outcome that failed.
        /// </summary>
        public ItemUseOutcome CrateSpot(CrateSize size,
            out Vector3 center, out Quaternion rotation)
        {
            center = default;
            var facing = transform.forward;
            facing.y = 0f;
            // Looking straight up or down leaves no horizontal facing, so the yaw falls back to
            // identity instead of a degenerate rotation.
            rotation = facing.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(facing.normalized, Vector3.up)
                : Quaternion.identity;

            // The body's own physics scene.
            var scene = Identity.PhysicsScene;
            if (!scene.Raycast(EyePosition, AimDirection, out var hit,
                    6f, LevelMask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < CrateGroundUp)
                return ItemUseOutcome.NoGround;

            // Half the crate's cell extents: a crate of 2 by 2 by 2 cells gives half extents of 1,
            // with its centre 1 plus the lift above the hit.
            var dims = (Vector3)Crate.CellsOf(size) * 0.5f;
            center = hit.point + Vector3.up * (dims.y + CrateLift);

            int count = scene.OverlapBox(center,
                dims - Vector3.one * 0.05f, CrateOverlaps,
                rotation, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var other = CrateOverlaps[i];
                if (other == null) continue;
                // My own body does not block the spot; anything else in the box does.
                if (Nebula.PhysicsFrames.SourceOf(other).GetComponentInParent<PlayerController>() == this)
                    continue;
                return ItemUseOutcome.NoRoom;
            }

            return ItemUseOutcome.Done;
        }

        /// <summary>
        /// Ask the server to expand a collapsed crate of `itemId` from my
        /// backpack. `metadata` names the exact stack; pass "" for a plain
        /// crate. The outcome comes back via ItemUseReceived. Owner only.
        /// </summary>
        public void RequestExpandCrate(string itemId, string metadata)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId)) return;
            // Null metadata becomes "", the plain-crate stack.
            ServerRpc(RpcExpandCrate, itemId, metadata ?? "");
        }

        /// <summary>
        /// Ask the server to collapse one of my crates. The outcome comes back
        /// via ItemUseReceived. Owner only.
        /// </summary>
        public void RequestCollapseCrate(Crate crate)
        {
            // Only a spawned crate has a net id the server can find.
            if (!IsOwner || crate == null || !crate.IsSpawned) return;
            ServerRpc(RpcCollapseCrate, crate.NetId);
        }

        /// <summary>
        /// The action prompt for a crate in reach, on the `Player/Interact`
        /// binding: "Collapse" with the crate's name, and the refusal reason
        /// when it cannot be collapsed so the player knows why nothing
        /// happens.
        /// </summary>
        InteractionPrompt CollapsePrompt(Crate crate)
        {
            // The client check only explains the prompt; the server decides the collapse itself.
            ItemUseOutcome outcome = crate.CollapseCheck();
            var label = "Collapse";
            var name = crate.DisplayName;
            return outcome == ItemUseOutcome.Done
                ? new InteractionPrompt("Player/Interact", label, name, "")
                : new InteractionPrompt("Player/Interact", label, name,
                    ItemUseText.Outcome(outcome));
        }

        [ClientRpc]
        void RpcItemUse(byte kind, byte outcome, string itemId)
        {
            if (!IsOwner) return;

            // Kind and outcome are sent as bytes to keep the message small and are cast back here.
            var use = (ItemUseKind)kind;
            var result = (ItemUseOutcome)outcome;
            NebulaLog.Info($"[items] {PlayerName.Value}: {use} {itemId}: {result}");

            // An accepted expand ends the placement; a refused one may be tried again at once.
            if (use == ItemUseKind.Expand) { if (result == ItemUseOutcome.Done) CancelPlacing(); else _placePendingUntil = 0f; }

            ItemUseReceived?.Invoke(this, use, result, itemId ?? "");
        }

        void SendItemUse(ItemUseKind kind, ItemUseOutcome outcome, string itemId)
        {
            if (this == null) return;
            NebulaLog.Info($"[items] {PlayerName.Value} {kind} {itemId}: {outcome}");
            // The log is written on the server even when no owner can receive the outcome.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            // The outcome goes to the owner only.
            OwnerRpc(RpcItemUse, (byte)kind, (byte)outcome, itemId ?? "");
        }
    }
}
