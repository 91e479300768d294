/*
 * Stands in for an economy store that may arrive later, so callers can use one object from startup
 * onward. Until a store is attached, each operation is queued together with a completion source,
 * and the caller gets that source's task. Watches are kept in sets here, and read-only queries
 * give empty answers. Attach happens at most once: it wires the store's change events through to
 * this object's events, registers the remembered watches, then runs the queued calls in the order
 * they were made. After that, every operation goes straight to the attached store.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tellatia.Economy
{
    /// <summary>
    /// One <see cref="IEconomy"/> that stands in front of the store behind it.
    ///
    /// Every call completes against whatever store is attached at the moment it is made.
    /// Calls made while nothing is attached complete once one arrives. Watches are
    /// remembered here and registered against the store when it attaches.
    ///
    /// That lets the economy be late without the consuming mod noticing.
    ///
    /// It is also an <see cref="IEconomyView"/>: it forwards only while a store is
    /// attached, and otherwise says - non-persistently, so nobody saves it - that it knows
    /// nothing yet. That keeps the consumer's wiring the same whether it holds the real
    /// store or this.
    /// </summary>
    public sealed class EconomyRouter : IEconomy, IEconomyStore, IEconomyView, IEconomyPump
    {
        /// <summary>
        /// Pending operations, first in first out. Each entry pairs the deferred call, which needs
        /// a store, with the completion source whose task the caller already holds. Both Attach and
        /// FailWaiting empty it completely.
        /// </summary>
        private readonly Queue<(Func<IEconomy, Task<EconomyResult>> call,
                                TaskCompletionSource<EconomyResult> done)> _waiting = new();
        /// <summary>
        /// Container watches made through this router, kept so Attach can register them on the
        /// store. Being a set, repeated watches of one id collapse into a single registration.
        /// </summary>
        private readonly HashSet<ContainerId> _watched = new();
        private readonly HashSet<PlayerKey> _watchedPlayers = new();
        private readonly HashSet<string> _watchedBoards = new();
        private readonly HashSet<ContractOwner> _watchedContractOwners = new();

        /// <summary>
        /// Set only by Attach, and only while it is null, so the first store attached stays for the
        /// life of this object.
        /// </summary>
        private IEconomy _store;

        /// <summary>The store currently behind this, or null.</summary>
        public IEconomy Store => _store;

        public bool IsAttached => _store != null;

        /// <summary>How many calls are waiting for a store that has not arrived.</summary>
        public int Waiting => _waiting.Count;

        /// <summary>
        /// These return the live sets, not copies, so a caller holding one sees later watch and
        /// unwatch changes.
        /// </summary>
        public IReadOnlyCollection<ContainerId> Watched => _watched;
        public IReadOnlyCollection<PlayerKey> WatchedPlayers => _watchedPlayers;
        public IReadOnlyCollection<string> WatchedBoards => _watchedBoards;
        public IReadOnlyCollection<ContractOwner> WatchedContractOwners => _watchedContractOwners;

        /// <summary>False while nothing is attached, so nobody saves the placeholder.</summary>
        public bool IsPersistent => _store != null && _store.IsPersistent;

        /// <summary>
        /// Before attach this is a fixed placeholder text, not the store's own description.
        /// </summary>
        public string Description => _store == null ? "no store yet" : _store.Description;

        /// <summary>
        /// These are raised only by the forwarding handlers that Attach adds to the store, so
        /// nothing fires before a store is attached.
        /// </summary>
        public event Action<ContainerSnapshot> ContainerChanged;
        public event Action<ContainerId> ContainerRemoved;
        public event Action<PlayerKey, long> CreditsChanged;
        public event Action<PlayerKey> BlueprintsChanged;
        public event Action<string> OffersChanged;
        public event Action<ContractOwner> ContractsChanged;

        /// <summary>Raised, once per attach, after the queued calls have been served.</summary>
        public event Action Attached;

        // ------------------------------------------------------------ Attach

        /// <summary>
        /// Hands the real store to whoever is waiting on this. Does nothing when given null
        /// or when a store is already attached.
        /// </summary>
        public void Attach(IEconomy store)
        {
            // Ignoring a second store keeps queued calls, watches and event wiring tied to the
            // first one; the handlers below are added exactly once.
            if (store == null || _store != null) return;

            _store = store;

            // Each handler reads this router's event field when the store raises, so subscribers
            // added after Attach still receive the change.
            store.ContainerChanged += s => ContainerChanged?.Invoke(s);
            store.ContainerRemoved += id => ContainerRemoved?.Invoke(id);
            store.CreditsChanged += (p, c) => CreditsChanged?.Invoke(p, c);
            store.BlueprintsChanged += p => BlueprintsChanged?.Invoke(p);
            store.OffersChanged += b => OffersChanged?.Invoke(b);
            store.ContractsChanged += o => ContractsChanged?.Invoke(o);

            // Watches are registered before the queued calls are run, so the store already knows
            // every remembered watch when those calls execute.
            foreach (var id in _watched) store.Watch(id);
            foreach (var p in _watchedPlayers) store.WatchPlayer(p);
            foreach (var b in _watchedBoards) store.WatchBoard(b);
            foreach (var o in _watchedContractOwners) store.WatchContracts(o);

            // The queue drains in the order the calls were made; for example, an EnsureContainer
            // queued before a Grant to that container reaches the store first.
            while (_waiting.Count > 0)
            {
                var (call, done) = _waiting.Dequeue();
                // The store's task for the deferred call is linked to the caller's waiting task by
                // Forward.
                Forward(call(store), done);
            }

            // Raised after every queued call has been handed to the store, though the store's
            // tasks for those calls need not have finished yet.
            Attached?.Invoke();
        }

        /// <summary>
        /// Completes every queued call with <see cref="EconomyError.Unavailable"/>.
        /// </summary>
        public void FailWaiting(string why)
        {
            // Each call dequeued here gets an Unavailable result carrying the given reason. Calls
            // made afterward, while still unattached, queue again as usual.
            while (_waiting.Count > 0)
                _waiting.Dequeue().done.TrySetResult(EconomyResult.Fail(EconomyError.Unavailable, why));
        }

        public void Tick()
        {
            // Before a store is attached, ticking does nothing.
            _store?.Tick();
        }

        // ------------------------------------------------------- IEconomy

        /// <summary>
        /// Runs now against the attached store, or queues the call until a store is
        /// attached. Either way the caller holds a task for the result.
        /// </summary>
        private Task<EconomyResult> Call(Func<IEconomy, Task<EconomyResult>> call)
        {
            // Once attached, the caller receives the store's own task directly, with no completion
            // source in between.
            if (_store != null)
                return call(_store);

            // The caller's task stays pending until Attach forwards the store's result or
            // FailWaiting fails it.
            var done = new TaskCompletionSource<EconomyResult>();
            _waiting.Enqueue((call, done));
            return done.Task;
        }

        private static void Forward(Task<EconomyResult> task, TaskCompletionSource<EconomyResult> done)
        {
            // Whatever result the store's task produces is copied into the caller's waiting task.
            task.Then(r => done.TrySetResult(r));
        }

        /// <summary>
        /// When this is queued, the lambda keeps a reference to the caller's list, so the store
        /// sees the list as it is at attach time, not as it was at the call.
        /// </summary>
        public Task<EconomyResult> DefineItems(IReadOnlyList<ItemSize> items)
            => Call(s => s.DefineItems(items));

        public Task<EconomyResult> EnsureContainer(ContainerId id, ContainerSpec spec)
            => Call(s => s.EnsureContainer(id, spec));

        public Task<EconomyResult> DeleteContainer(ContainerId id, ContainerId? moveContentsTo)
        {
            // The watch entry is dropped at call time, even when the delete is queued. A later
            // Attach therefore does not register a watch for the deleted container.
            _watched.Remove(id);
            return Call(s => s.DeleteContainer(id, moveContentsTo));
        }

        public Task<EconomyResult> DeleteEmptyContainer(ContainerId id)
            => Call(s => s.DeleteEmptyContainer(id));

        public Task<EconomyResult> Grant(ContainerId container, ItemAmount items)
            => Call(s => s.Grant(container, items));

        public Task<EconomyResult> Remove(ContainerId container, ItemAmount items)
            => Call(s => s.Remove(container, items));

        public Task<EconomyResult> Transfer(ContainerId from, ContainerId to, IReadOnlyList<ItemAmount> items)
            => Call(s => s.Transfer(from, to, items));

        /// <summary>
        /// Price and amount are passed through unchanged; any checks on them happen in the store.
        /// </summary>
        public Task<EconomyResult> Sell(ContainerId from, PlayerKey seller, ItemAmount items, long unitPrice)
            => Call(s => s.Sell(from, seller, items, unitPrice));

        public Task<EconomyResult> Buy(PlayerKey buyer, ContainerId into, ItemAmount items, long unitPrice)
            => Call(s => s.Buy(buyer, into, items, unitPrice));

        public Task<EconomyResult> SellMany(ContainerId from, PlayerKey seller,
                                            IReadOnlyList<SaleLine> lines, string reason)
            => Call(s => s.SellMany(from, seller, lines, reason));

        public Task<EconomyResult> BuyBlueprint(PlayerKey buyer, ContainerId into,
                                                string blueprintId, long price)
            => Call(s => s.BuyBlueprint(buyer, into, blueprintId, price));

        public Task<EconomyResult> Credit(PlayerKey player, long amount, string reason)
            => Call(s => s.Credit(player, amount, reason));

        public Task<EconomyResult> Debit(PlayerKey player, long amount, string reason)
            => Call(s => s.Debit(player, amount, reason));

        public Task<EconomyResult> LearnBlueprint(PlayerKey player, string blueprintId)
            => Call(s => s.LearnBlueprint(player, blueprintId));

        /// <summary>
        /// As with every operation here, boardSize and lifetimeSeconds are captured now and only
        /// acted on once a store runs the call.
        /// </summary>
        public Task<EconomyResult> PostContractOffers(string boardId,
                                                      IReadOnlyList<ContractTerms> candidates,
                                                      int boardSize, long lifetimeSeconds)
            => Call(s => s.PostContractOffers(boardId, candidates, boardSize, lifetimeSeconds));

        public Task<EconomyResult> AcceptContract(ulong offerId, ContractOwner owner,
                                                  PlayerKey acceptedBy, int maxActive)
            => Call(s => s.AcceptContract(offerId, owner, acceptedBy, maxActive));

        public Task<EconomyResult> AbandonContract(ulong contractId, ContractOwner owner)
            => Call(s => s.AbandonContract(contractId, owner));

        public Task<EconomyResult> DeliverContract(ulong contractId, ContractOwner owner,
                                                   IReadOnlyList<ContractDelivery> deliveries,
                                                   IReadOnlyList<PlayerKey> payees,
                                                   ContainerId blueprintInto)
            => Call(s => s.DeliverContract(contractId, owner, deliveries, payees, blueprintInto));

        public Task<EconomyResult> MoveContracts(ContractOwner from, ContractOwner to, int maxActive)
            => Call(s => s.MoveContracts(from, to, maxActive));

        public Task<EconomyResult> StockContainer(ContainerId id, ContainerSpec spec,
                                                  IReadOnlyList<ItemAmount> items)
            => Call(s => s.StockContainer(id, spec, items));

        public Task<EconomyResult> ClearCamp(string campId, string clearId,
                                             IReadOnlyList<CampCredit> credits)
            => Call(s => s.ClearCamp(campId, clearId, credits));

        public Task<EconomyResult> PlaceClaim(ClaimSpec claim, ContainerId takeFrom, ItemAmount cost)
            => Call(s => s.PlaceClaim(claim, takeFrom, cost));

        public Task<EconomyResult> RemoveClaim(ulong claimId, PlayerKey owner,
                                               ContainerId returnTo, ItemAmount refund)
            => Call(s => s.RemoveClaim(claimId, owner, returnTo, refund));

        /// <summary>
        /// Even this check is queued before attach, so a build check made early resolves only when
        /// a store arrives or FailWaiting is called.
        /// </summary>
        public Task<EconomyResult> CheckBuild(string scope, float x, float z, float radius,
                                              IReadOnlyList<PlayerKey> builders)
            => Call(s => s.CheckBuild(scope, x, z, radius, builders));

        public Task<EconomyResult> Craft(ContainerId data, string blueprintId,
                                         ContainerId input, ContainerId output,
                                         IReadOnlyList<ItemAmount> inputs,
                                         IReadOnlyList<ItemAmount> outputs,
                                         uint times)
            => Call(s => s.Craft(data, blueprintId, input, output, inputs, outputs, times));

        public Task<EconomyResult> CollapseContainer(ContainerId id, ContainerId into,
                                                     ItemAmount item)
            => Call(s => s.CollapseContainer(id, into, item));

        public Task<EconomyResult> ExpandContainer(ContainerId from, ItemAmount item,
                                                   ContainerId id, ContainerSpec spec)
            => Call(s => s.ExpandContainer(from, item, id, spec));

        public Task<EconomyResult> EquipGear(ContainerId from, ContainerId gear, string itemId,
                                             ContainerId enlarge, ulong volumeBonus, ulong dataBonus)
            => Call(s => s.EquipGear(from, gear, itemId, enlarge, volumeBonus, dataBonus));

        public Task<EconomyResult> UnequipGear(ContainerId gear, ContainerId to,
                                               string itemId, ContainerId enlarged)
            => Call(s => s.UnequipGear(gear, to, itemId, enlarged));

        // ------------------------------------------------ Watching: remembered AND forwarded

        public Task<EconomyResult> Watch(ContainerId id)
        {
            // Before attach, Success only means the watch was remembered; the store registers it
            // later in Attach. The watch is also recorded when a store is already attached, so
            // Watched always lists it.
            _watched.Add(id);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.Watch(id);
        }

        public Task<EconomyResult> Unwatch(ContainerId id)
        {
            // Before attach, removing the id from the set is enough, because Attach replays only
            // what the set holds.
            _watched.Remove(id);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.Unwatch(id);
        }

        public Task<EconomyResult> WatchPlayer(PlayerKey player)
        {
            // Player watches follow the same remember-then-replay rule as container watches.
            _watchedPlayers.Add(player);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.WatchPlayer(player);
        }

        public Task<EconomyResult> UnwatchPlayer(PlayerKey player)
        {
            _watchedPlayers.Remove(player);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.UnwatchPlayer(player);
        }

        public Task<EconomyResult> WatchBoard(string boardId)
        {
            // A null board id is stored as an empty string, so a null watch and an empty-string
            // watch are one entry, and Attach replays it as the empty string. The store itself
            // receives the id unchanged when already attached.
            _watchedBoards.Add(boardId ?? "");
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.WatchBoard(boardId);
        }

        public Task<EconomyResult> UnwatchBoard(string boardId)
        {
            // The null-to-empty mapping matches WatchBoard, so unwatching with null removes an
            // entry that was added with null.
            _watchedBoards.Remove(boardId ?? "");
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.UnwatchBoard(boardId);
        }

        public Task<EconomyResult> WatchContracts(ContractOwner owner)
        {
            // Contract-owner watches are kept and replayed on attach in the same way.
            _watchedContractOwners.Add(owner);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.WatchContracts(owner);
        }

        public Task<EconomyResult> UnwatchContracts(ContractOwner owner)
        {
            _watchedContractOwners.Remove(owner);
            return _store == null ? Task.FromResult(EconomyResult.Success) : _store.UnwatchContracts(owner);
        }

        // ----------------------------------------------------------- IEconomyView

        public IReadOnlyList<ContractOfferSnapshot> OffersOn(string boardId)
            => _store == null ? Array.Empty<ContractOfferSnapshot>() : _store.OffersOn(boardId);

        /// <summary>
        /// Before attach this gives an empty list, not null, so callers can iterate it without a
        /// check.
        /// </summary>
        public IReadOnlyList<ContractSnapshot> ContractsOf(ContractOwner owner)
            => _store == null ? Array.Empty<ContractSnapshot>() : _store.ContractsOf(owner);

        public bool TryGetContainer(ContainerId id, out ContainerSnapshot snapshot)
        {
            // The out value must be set before the short-circuit returns false, so an unattached
            // router reports no snapshot as null.
            snapshot = null;
            return _store != null && _store.TryGetContainer(id, out snapshot);
        }

        public bool TryGetCredits(PlayerKey player, out long credits)
        {
            // Credits default to 0 when there is no store; the false return, not the zero, tells
            // the caller that nothing is known yet.
            credits = 0;
            return _store != null && _store.TryGetCredits(player, out credits);
        }

        public IReadOnlyCollection<string> BlueprintsOf(PlayerKey player)
            => _store == null ? Array.Empty<string>() : _store.BlueprintsOf(player);
    }
}
