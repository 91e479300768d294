/*
 * Holds an economy entirely in process memory: containers with item stacks and capacities, player
 * credit balances, learned blueprints, item sizes, contract offers and contracts, camp clears,
 * land claims and gear capacity bonuses, all in plain dictionaries and lists. Each changing call
 * runs its body through Run, which resets per-call journals, lets the helpers record before-images
 * the first time they touch something, and on a Refusal or overflow puts every journaled piece
 * back and returns a failed result. When the body finishes, Run raises one event per touched
 * container, wallet, player, board or contract owner. Results come back as already-completed
 * tasks, and the read methods hand out copies rather than the stored objects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tellatia.Economy
{
    /// <summary>The economy in this process's own memory — no network, nothing saved.</summary>
    public sealed class InMemoryEconomyStore : IEconomy, IEconomyStore, IEconomyView, IEconomyPump
    {
        /// <summary>
        /// Containers keyed by the raw ContainerId value; each Box holds its kind, owner, two
        /// capacities and its item stacks.
        /// </summary>
        private readonly Dictionary<ulong, Box> _boxes = new Dictionary<ulong, Box>();
        /// <summary>
        /// Credit balances. A player with no entry is reported as 0 in CreditsChanged, but
        /// TryGetCredits returns false for them.
        /// </summary>
        private readonly Dictionary<PlayerKey, long> _wallets = new Dictionary<PlayerKey, long>();
        /// <summary>
        /// Blueprint ids each player has learned. A player's set is created the first time they
        /// learn one.
        /// </summary>
        private readonly Dictionary<PlayerKey, HashSet<string>> _blueprints =
            new Dictionary<PlayerKey, HashSet<string>>();
        /// <summary>
        /// Per-unit volume and data for each item id. Add refuses an item with no entry here, while
        /// Used counts such an item as taking no room.
        /// </summary>
        private readonly Dictionary<string, ItemSize> _sizes = new Dictionary<string, ItemSize>();

        // Contracts. Here the server's memory really is the world's memory: there is no
        // other server, so a contract in this dictionary is in-game contract and nothing
        // stands for it elsewhere.
        private Dictionary<ulong, ContractOfferSnapshot> _offers = new Dictionary<ulong, ContractOfferSnapshot>();
        /// <summary>
        /// Accepted contracts, keyed by the id their offer had, because AcceptContract moves an
        /// offer across without changing its id.
        /// </summary>
        private Dictionary<ulong, ContractSnapshot> _contracts = new Dictionary<ulong, ContractSnapshot>();
        /// <summary>
        /// Next id handed to a posted offer; it starts at 1 and is saved and restored together with
        /// the offers journal.
        /// </summary>
        private ulong _nextContractId = 1;

        // The clear last recorded for each camp.
        private readonly Dictionary<string, string> _campClears = new Dictionary<string, string>();

        /// <summary>
        /// Claims keyed by claim id. On rollback the whole dictionary is swapped for the copy taken
        /// by TouchClaims.
        /// </summary>
        private Dictionary<ulong, ClaimSpec> _claims = new Dictionary<ulong, ClaimSpec>();

        // The extra room each container's gear has given it: the container's number, the
        // item, and the volume and data it added.
        private List<(ulong,string itemId,ulong volume,ulong data)> _bonuses =
            new List<(ulong,string itemId,ulong volume,ulong data)>();

        // To raise events after a call succeeds, and to be able to take changes
        // back when something later in the same call refuses.
        private readonly Dictionary<ulong, Box> _boxJournal = new Dictionary<ulong, Box>();
        /// <summary>
        /// A player's balance before the call first changed it; null means the player had no entry,
        /// so Rollback removes the entry instead of writing 0.
        /// </summary>
        private readonly Dictionary<PlayerKey, long?> _walletJournal = new Dictionary<PlayerKey, long?>();
        /// <summary>
        /// Players whose blueprint set gained an entry in this call; each gets one
        /// BlueprintsChanged on success.
        /// </summary>
        private readonly HashSet<PlayerKey> _blueprintsTouched = new HashSet<PlayerKey>();
        /// <summary>
        /// Blueprints learned in this call that Rollback must unlearn. Only ClearCamp records here;
        /// in the other learning calls nothing that can refuse comes after the set is added to.
        /// </summary>
        private readonly List<(PlayerKey, string)> _blueprintsLearned = new List<(PlayerKey, string)>();
        /// <summary>
        /// Boards whose offers changed in this call, for OffersChanged.
        /// </summary>
        private readonly HashSet<string> _boardsTouched = new HashSet<string>();
        /// <summary>
        /// Contract owners whose contracts changed in this call, for ContractsChanged.
        /// </summary>
        private readonly HashSet<ContractOwner> _ownersTouched = new HashSet<ContractOwner>();
        /// <summary>
        /// Null until TouchContracts runs in this call; once set, the offers, the next id and the
        /// contracts have all been copied.
        /// </summary>
        private Dictionary<ulong, ContractOfferSnapshot> _offersJournal;
        /// <summary>
        /// Holds a separate copy of each contract, because DeliverContract and MoveContracts change
        /// Progress and Owner on the stored objects themselves.
        /// </summary>
        private Dictionary<ulong, ContractSnapshot> _contractsJournal;
        /// <summary>
        /// The value of _nextContractId at the start of the call, valid only while _offersJournal
        /// is set.
        /// </summary>
        private ulong _nextContractIdJournal;
        /// <summary>
        /// Null until TouchClaims copies the claims in this call.
        /// </summary>
        private Dictionary<ulong, ClaimSpec> _claimsJournal;
        /// <summary>
        /// Null until TouchBonuses copies the bonus list in this call.
        /// </summary>
        private List<(ulong,string itemId,ulong volume,ulong data)> _bonusesJournal;

        /// <summary>Set by a host that wants a clock other than UTC now; read on every check.</summary>
        public Func<DateTime> Clock = () => DateTime.UtcNow;

        /// <summary>
        /// Seeds the item sizes. Entries with a null or empty ItemId are skipped, and a later entry
        /// for the same id replaces an earlier one.
        /// </summary>
        public InMemoryEconomyStore(IEnumerable<ItemSize> items = null)
        {
            if (items != null)
            {
                foreach (var s in items)
                {
                    if (!string.IsNullOrEmpty(s.ItemId)) _sizes[s.ItemId] = s;
                }
            }
        }

        public bool IsPersistent => false;
        public string Description => "in-memory store (nothing is kept after the process ends)";

        /// <summary>
        /// Raised only from Run, after a body has finished without refusing, and at most once per
        /// touched key per call.
        /// </summary>
        public event Action<ContainerSnapshot> ContainerChanged;
        public event Action<ContainerId> ContainerRemoved;
        public event Action<PlayerKey, long> CreditsChanged;
        public event Action<PlayerKey> BlueprintsChanged;
        public event Action<string> OffersChanged;
        public event Action<ContractOwner> ContractsChanged;

        /// <summary>
        /// Has no work to do, because every change is made directly by the calls themselves.
        /// </summary>
        public void Tick()
        {
            // Nothing arrives from outside an in-memory store.
        }

        /// <summary>
        /// Runs one changing call as a unit. The journals are emptied first so that they only ever
        /// hold before-images from this call. The body runs synchronously. A Refusal becomes a
        /// failed result with its own code, and an OverflowException from checked arithmetic
        /// becomes InvalidArgument; both roll back first. Other exception types are not caught
        /// here. The returned task is always already completed.
        /// </summary>
        private Task<EconomyResult> Run(Action body)
        {
            _boxJournal.Clear();
            _walletJournal.Clear();
            _blueprintsTouched.Clear();
            _blueprintsLearned.Clear();
            _offersJournal = null;
            _contractsJournal = null;
            _claimsJournal = null;
            _bonusesJournal = null;
            _boardsTouched.Clear();
            _ownersTouched.Clear();
            try
            {
                body();
            }
            catch (Refusal r)
            {
                Rollback();
                return Task.FromResult(EconomyResult.Fail(r.Code, r.Message));
            }
            catch (OverflowException e)
            {
                Rollback();
                return Task.FromResult(EconomyResult.Fail(EconomyError.InvalidArgument, e.Message));
            }

            // A touched container that still exists is reported as changed. One that is gone now
            // but had a non-null before-image existed before the call, so it is reported as
            // removed. One that was touched while absent and is still absent raises nothing.
            foreach (var id in new List<ulong>(_boxJournal.Keys))
            {
                if (_boxes.TryGetValue(id, out _))
                {
                    ContainerChanged?.Invoke(Snapshot(id));
                }
                else if (_boxJournal[id] != null)
                {
                    ContainerRemoved?.Invoke(new ContainerId(id));
                }
            }
            // The balance reported is the one after the call, or 0 if the player still has no
            // entry.
            foreach (var p in new List<PlayerKey>(_walletJournal.Keys))
            {
                CreditsChanged?.Invoke(p, _wallets.TryGetValue(p, out var c) ? c : 0);
            }
            foreach (var p in new List<PlayerKey>(_blueprintsTouched))
            {
                BlueprintsChanged?.Invoke(p);
            }
            foreach (var b in new List<string>(_boardsTouched)) OffersChanged?.Invoke(b);
            foreach (var o in new List<ContractOwner>(_ownersTouched)) ContractsChanged?.Invoke(o);
            return Task.FromResult(EconomyResult.Success);
        }

        /// <summary>
        /// Restores each container and wallet from its before-image, where null means it did not
        /// exist and is removed. Offers, contracts, claims and bonuses are swapped back whole if
        /// they were copied in this call. Finally it unlearns the blueprints ClearCamp recorded.
        /// </summary>
        private void Rollback()
        {
            foreach (var kv in _boxJournal)
            {
                if (kv.Value == null) _boxes.Remove(kv.Key);
                else _boxes[kv.Key] = kv.Value;
            }
            foreach (var kv in _walletJournal)
            {
                if (kv.Value == null) _wallets.Remove(kv.Key);
                else _wallets[kv.Key] = kv.Value.Value;
            }
            // The next id goes back only together with the offers, since TouchContracts captures
            // both at the same moment.
            if (_offersJournal != null) { _offers = _offersJournal; _nextContractId = _nextContractIdJournal; }
            if (_contractsJournal != null) _contracts = _contractsJournal;
            if (_claimsJournal != null) _claims = _claimsJournal;
            if (_bonusesJournal != null) _bonuses = _bonusesJournal;
            foreach (var l in _blueprintsLearned)
                if (_blueprints.TryGetValue(l.Item1, out var learned)) learned.Remove(l.Item2);
        }

        #region Claims
        // The claims, one small set copied over what was here before each call that moves one.

        /// <summary>Every claim, in the order of their ids.</summary>
        public IReadOnlyList<ClaimSpec> Claims
        {
            // Builds a new list, sorted by id, on every read, so a caller never holds the live
            // dictionary.
            get
            {
                var all = new List<ClaimSpec>(_claims.Values);
                all.Sort((a, b) => a.Id.CompareTo(b.Id));
                return all;
            }
        }

        /// <summary>
        /// Copies only on the first change of a call, so the journal keeps the state from before
        /// the call and not from partway through it.
        /// </summary>
        private void TouchClaims()
        {
            if (_claimsJournal == null) _claimsJournal = new Dictionary<ulong, ClaimSpec>(_claims);
        }

        #endregion
        #region Contracts
        // The posted offers and the accepted contracts, as one small copy of each taken over
        // what was here before the contract call that moves one.

        private void TouchContracts()
        {
            // A second call within the same Run keeps the first copy, which still shows the state
            // from before the call.
            if (_offersJournal != null) return;
            _offersJournal = new Dictionary<ulong, ContractOfferSnapshot>(_offers);
            _nextContractIdJournal = _nextContractId;
            _contractsJournal = new Dictionary<ulong, ContractSnapshot>();
            // Each contract is copied field by field so that later edits to the live objects do
            // not reach the journal.
            foreach (var kv in _contracts) _contractsJournal[kv.Key] = Copy(kv.Value);
        }

        /// <summary>
        /// Copies a contract's own fields into a new snapshot; Terms is carried over as it stands.
        /// </summary>
        private static ContractSnapshot Copy(ContractSnapshot c)
        {
            return new ContractSnapshot
            {
                Id = c.Id, Owner = c.Owner, BoardId = c.BoardId,
                Terms = c.Terms, Progress = c.Progress, AcceptedBy = c.AcceptedBy,
            };
        }

        /// <summary>
        /// Counts, by a linear scan over every contract, the contracts that belong to one owner.
        /// </summary>
        private int CountOwned(ContractOwner owner)
        {
            int n = 0;
            foreach (var c in _contracts.Values) if (c.Owner.Equals(owner)) n++;
            return n;
        }

        /// <summary>
        /// Refuses with NoContract both when the id does not exist and when it belongs to another
        /// owner, so a caller cannot tell the two cases apart.
        /// </summary>
        private ContractSnapshot OwnedContract(ulong id, ContractOwner owner)
        {
            if (!_contracts.TryGetValue(id, out var c) || !c.Owner.Equals(owner))
                throw new Refusal(EconomyError.NoContract, $"no contract {id} for {owner}");
            return c;
        }
        #endregion

        #region Small helpers

        /// <summary>
        /// Records the container's before-image the first time it is touched in a call: a clone if
        /// it exists, or null if it does not. It then returns the live box, or null, for the caller
        /// to change. Later touches in the same call leave the first image in place.
        /// </summary>
        private Box Touch(ulong id)
        {
            _boxes.TryGetValue(id, out var box);
            if (!_boxJournal.ContainsKey(id)) _boxJournal[id] = box?.Clone();
            return box;
        }

        /// <summary>
        /// Even a missing container is journaled with null before this refuses; Run's event loop
        /// treats that entry as nothing to report.
        /// </summary>
        private Box Get(ulong id) => Touch(id) ?? throw new Refusal(EconomyError.NoContainer, $"no container {id}");

        /// <summary>
        /// A null id is looked up as an empty string. Neither the constructor nor DefineItems ever
        /// stores an empty key, so a null or empty id always refuses as UnknownItem.
        /// </summary>
        private ItemSize SizeOf(string itemId)
        {
            if (!_sizes.TryGetValue(itemId ?? "", out var s))
                throw new Refusal(EconomyError.UnknownItem, $"unknown item '{itemId}'");
            return s;
        }

        /// <summary>
        /// Adds up quantity times per-unit size over every stack. For example, 3 units of an item
        /// with volume 10 and data 0, plus 2 units with volume 5 and data 4, gives volume 40 and
        /// data 8.
        /// </summary>
        private void Used(Box b, out ulong volume, out ulong data)
        {
            volume = 0; data = 0;
            foreach (var it in b.Items)
            {
                if (_sizes.TryGetValue(it.ItemId, out var s))
                {
                    volume += s.Volume * it.Quantity;
                    data += s.Data * it.Quantity;
                }
            }
        }

        /// <summary>
        /// Adds units to a container. The checks run in this order: a zero quantity, whether the
        /// container exists, whether the item is known, data storage, single-unit size, then free
        /// volume and free data. Stacks merge on item id plus metadata, with null metadata treated
        /// as an empty string.
        /// </summary>
        private void Add(ulong id, string itemId, string metadata, uint qty)
        {
            if (qty == 0) throw new Refusal(EconomyError.InvalidArgument, "quantity must be more than 0");
            metadata = metadata ?? "";
            var b = Get(id);
            var size = SizeOf(itemId);
            // Checked before the size tests so that an item needing data in a container with no
            // data room reports why.
            if (size.Data > 0 && b.DataCapacity == 0)
                throw new Refusal(EconomyError.NoDataStorage, $"container {id} has no data storage");
            // A single unit that is larger than the whole capacity gets TooBig rather than
            // NoSpace.
            if (size.Volume > b.VolumeCapacity || size.Data > b.DataCapacity)
                throw new Refusal(EconomyError.TooBig, $"one {itemId} is bigger than container {id}");
            Used(b, out var vu, out var du);
            // Capacity 100 with 70 in use and an item of volume 10: a quantity of 4 needs 110 and
            // refuses, while 3 reaches exactly 100 and fits. An overflowing product throws
            // OverflowException, which Run turns into InvalidArgument.
            if (vu + checked(size.Volume * qty) > b.VolumeCapacity)
                throw new Refusal(EconomyError.NoSpace, $"container {id} full");
            if (du + checked(size.Data * qty) > b.DataCapacity)
                throw new Refusal(EconomyError.NoDataSpace, $"container {id} data full");
            int i = IndexOf(b, itemId, metadata);
            // Merges into the existing stack; the checked sum refuses a stack that would go past
            // uint.MaxValue.
            if (i >= 0) b.Items[i] = new ItemAmount(itemId, metadata, checked(b.Items[i].Quantity + qty));
            else b.Items.Add(new ItemAmount(itemId, metadata, qty));
        }

        /// <summary>
        /// Removes units without consulting item sizes, so items with unknown sizes can still be
        /// taken out. A stack that is missing counts as having 0 units.
        /// </summary>
        private void Take(ulong id, string itemId, string metadata, uint qty)
        {
            if (qty == 0) throw new Refusal(EconomyError.InvalidArgument, "quantity must be more than 0");
            metadata = metadata ?? "";
            var b = Get(id);
            int i = IndexOf(b, itemId, metadata);
            uint have = i < 0 ? 0u : b.Items[i].Quantity;
            // With 5 units held, a request for 7 refuses. A request for 5 removes the stack, so no
            // zero-quantity stack is ever left behind, and a request for 2 leaves 3.
            if (have < qty)
                throw new Refusal(EconomyError.NotEnoughItems, $"container {id} has {have} {itemId}, needs {qty}");
            if (have == qty) b.Items.RemoveAt(i);
            else b.Items[i] = new ItemAmount(itemId, metadata, have - qty);
        }

        /// <summary>
        /// Returns the index of the first stack whose item id and metadata both match exactly. Add
        /// and Take keep at most one stack per pair.
        /// </summary>
        private static int IndexOf(Box b, string itemId, string metadata)
        {
            for (int i = 0; i < b.Items.Count; i++)
                if (b.Items[i].ItemId == itemId && b.Items[i].Metadata == metadata) return i;
            return -1;
        }

        /// <summary>
        /// Changes a balance by delta, refusing a player of none. The before-image is journaled
        /// before the checks, which does no harm because Rollback just restores it. Balances cannot
        /// go below 0 this way: a balance of 50 with a delta of -80 refuses, with a message saying
        /// 80 is needed.
        /// </summary>
        private void AdjustWallet(PlayerKey p, long delta)
        {
            if (p.IsNone) throw new Refusal(EconomyError.InvalidArgument, "no player");
            bool had = _wallets.TryGetValue(p, out long v);
            if (!_walletJournal.ContainsKey(p)) _walletJournal[p] = had ? v : (long?)null;
            long next = checked(v + delta);
            if (next < 0) throw new Refusal(EconomyError.InsufficientFunds, $"{p} has {v} credits, needs {-delta}");
            _wallets[p] = next;
        }
        #endregion

        #region IEconomy

        /// <summary>
        /// Replaces item sizes without journaling and without raising events. From then on, Used
        /// and the capacity checks read the new sizes, including for items already stored.
        /// </summary>
        public Task<EconomyResult> DefineItems(IReadOnlyList<ItemSize> items)
        {
            return Run(() =>
            {
                if (items == null) return;
                foreach (var s in items)
                {
                    if (!string.IsNullOrEmpty(s.ItemId)) _sizes[s.ItemId] = s;
                }
            });
        }

        public Task<EconomyResult> EnsureContainer(ContainerId id, ContainerSpec spec)
        {
            return Run(() => Ensure(id, spec));
        }

        /// <summary>
        /// Works out capacity as the spec's capacity plus every bonus recorded for this id; for
        /// example, a spec of 100 with bonuses of 20 and 30 gives 150. An existing box keeps its
        /// kind, owner and items, and only its capacities are reset. Otherwise a new empty box is
        /// created.
        /// </summary>
        private void Ensure(ContainerId id, ContainerSpec spec)
        {
            if (id.IsNone) throw new Refusal(EconomyError.InvalidArgument, "container id 0");
            // Whatever gear has already added stays.
            ulong volume = spec.VolumeCapacity, data = spec.DataCapacity;
            foreach (var bonus in _bonuses)
            {
                if (bonus.Item1 == id.Value) { volume = checked(volume + bonus.Item3); data = checked(data + bonus.Item4); }
            }
            var existing = Touch(id.Value);
            if (existing != null)
            {
                existing.VolumeCapacity = volume;
                existing.DataCapacity = data;
                return;
            }
            _boxes[id.Value] = new Box
            {
                Kind = spec.Kind, Owner = spec.Owner,
                VolumeCapacity = volume, DataCapacity = data,
            };
        }

        /// <summary>
        /// The bonus list is copied whole, once per call, the first time it is about to change.
        /// </summary>
        private void TouchBonuses()
        {
            // Copied before the first change of a call, and put back if the call fails —
            // the same as the claims and the contracts.
            if (_bonusesJournal == null) _bonusesJournal =
                new List<(ulong,string itemId,ulong volume,ulong data)>(_bonuses);
        }

        public Task<EconomyResult> DeleteContainer(ContainerId id, ContainerId? moveContentsTo)
        {
            return Delete(id, moveContentsTo, onlyIfEmpty: false);
        }

        public Task<EconomyResult> DeleteEmptyContainer(ContainerId id)
        {
            return Delete(id, null, onlyIfEmpty: true);
        }

        /// <summary>
        /// Deleting a container that does not exist succeeds with nothing done and no event. Any
        /// bonuses recorded against the deleted id are dropped. Its contents then go to the target
        /// one stack at a time through Add, so a target without room, or contents of unknown size,
        /// rolls back the whole delete. A target of none discards the contents.
        /// </summary>
        private Task<EconomyResult> Delete(ContainerId id, ContainerId? moveTo, bool onlyIfEmpty)
        {
            return Run(() =>
            {
                var b = Touch(id.Value);
                if (b == null) return;
                if (moveTo.HasValue && moveTo.Value == id)
                    throw new Refusal(EconomyError.InvalidArgument, "a container can't take its own contents");
                if (onlyIfEmpty && b.Items.Count > 0)
                    throw new Refusal(EconomyError.NotEmpty, $"container {id} isn't empty");
                _boxes.Remove(id.Value);
                if (_bonuses.Exists(x => x.Item1 == id.Value))
                {
                    TouchBonuses();  // an inventory it was standing for goes with it
                    _bonuses.RemoveAll(x => x.Item1 == id.Value);
                }
                if (moveTo.HasValue && !moveTo.Value.IsNone)
                {
                    foreach (var it in b.Items) Add(moveTo.Value.Value, it.ItemId, it.Metadata, it.Quantity);
                }
            });
        }

        /// <summary>
        /// Each of these moves one stack, with every check Add or Take makes.
        /// </summary>
        public Task<EconomyResult> Grant(ContainerId container, ItemAmount items) =>
            Run(() => Add(container.Value, items.ItemId, items.Metadata, items.Quantity));

        public Task<EconomyResult> Remove(ContainerId container, ItemAmount items) =>
            Run(() => Take(container.Value, items.ItemId, items.Metadata, items.Quantity));

        /// <summary>
        /// For each line the source is taken from before the destination is added to, so a line's
        /// capacity check on the destination also counts the earlier lines of the same call. If any
        /// line refuses, the earlier lines are undone by Run.
        /// </summary>
        public Task<EconomyResult> Transfer(ContainerId from, ContainerId to,
                                            IReadOnlyList<ItemAmount> items)
        {
            return Run(() =>
            {
                if (from == to) throw new Refusal(EconomyError.InvalidArgument, "same container");
                if (items == null || items.Count == 0) throw new Refusal(EconomyError.InvalidArgument, "nothing to move");
                foreach (var it in items)
                {
                    Take(from.Value, it.ItemId, it.Metadata, it.Quantity);
                    Add(to.Value, it.ItemId, it.Metadata, it.Quantity);
                }
            });
        }

        /// <summary>
        /// The items are removed first and then the seller is credited with price times quantity. A
        /// price of 0 is accepted, and a quantity of 0 is refused by Take.
        /// </summary>
        public Task<EconomyResult> Sell(ContainerId from, PlayerKey seller, ItemAmount items, long unitPrice)
        {
            return Run(() =>
            {
                if (unitPrice < 0) throw new Refusal(EconomyError.InvalidArgument, "negative price");
                Take(from.Value, items.ItemId, items.Metadata, items.Quantity);
                AdjustWallet(seller, checked(unitPrice * items.Quantity));
            });
        }

        /// <summary>
        /// The buyer is charged first. If the items do not fit, the refusal rolls the charge back;
        /// for example, a unit price of 25 and a quantity of 4 charge 100.
        /// </summary>
        public Task<EconomyResult> Buy(PlayerKey buyer, ContainerId into, ItemAmount items, long unitPrice)
        {
            return Run(() =>
            {
                if (unitPrice < 0) throw new Refusal(EconomyError.InvalidArgument, "negative price");
                AdjustWallet(buyer, -checked(unitPrice * items.Quantity));
                Add(into.Value, items.ItemId, items.Metadata, items.Quantity);
            });
        }

        /// <summary>
        /// Every line is removed and its Total is added up with checked arithmetic, then the seller
        /// is credited once with the sum. A negative price on any line refuses the whole sale.
        /// </summary>
        public Task<EconomyResult> SellMany(ContainerId from, PlayerKey seller,
                                            IReadOnlyList<SaleLine> lines, string reason)
        {
            return Run(() =>
            {
                if (lines == null || lines.Count == 0) throw new Refusal(EconomyError.InvalidArgument, "nothing to sell");
                long total = 0;
                foreach (var l in lines)
                {
                    if (l.UnitPrice < 0) throw new Refusal(EconomyError.InvalidArgument, "negative price");
                    Take(from.Value, l.Items.ItemId, l.Items.Metadata, l.Items.Quantity);
                    total = checked(total + l.Total);
                }
                AdjustWallet(seller, total);
            });
        }

        /// <summary>
        /// Charges the price, puts one copy of the blueprint item, with empty metadata, into the
        /// container, and only then learns it. The blueprint id therefore has to be a defined item
        /// with room in the container, and nothing after the learning step can refuse.
        /// </summary>
        public Task<EconomyResult> BuyBlueprint(PlayerKey buyer, ContainerId into, string blueprintId, long price)
        {
            return Run(() =>
            {
                if (price < 0) throw new Refusal(EconomyError.InvalidArgument, "negative price");
                if (buyer.IsNone || string.IsNullOrEmpty(blueprintId))
                    throw new Refusal(EconomyError.InvalidArgument, "no player or blueprint");
                AdjustWallet(buyer, -price);
                Add(into.Value, blueprintId, "", 1);
                if (!_blueprints.TryGetValue(buyer, out var set)) _blueprints[buyer] = set = new HashSet<string>();
                if (set.Add(blueprintId)) _blueprintsTouched.Add(buyer);
            });
        }

        /// <summary>
        /// A zero amount is allowed; it still creates and journals the wallet entry, so
        /// CreditsChanged fires with the unchanged balance.
        /// </summary>
        public Task<EconomyResult> Credit(PlayerKey player, long amount, string reason)
        {
            return Run(() =>
            {
                if (amount < 0) throw new Refusal(EconomyError.InvalidArgument, "negative amount");
                AdjustWallet(player, amount);
            });
        }

        /// <summary>
        /// Refuses as InsufficientFunds when the balance would go below 0. A zero amount behaves as
        /// it does in Credit.
        /// </summary>
        public Task<EconomyResult> Debit(PlayerKey player, long amount, string reason)
        {
            return Run(() =>
            {
                if (amount < 0) throw new Refusal(EconomyError.InvalidArgument, "negative amount");
                AdjustWallet(player, -amount);
            });
        }

        /// <summary>
        /// Raises BlueprintsChanged only when the blueprint is new to the player.
        /// </summary>
        public Task<EconomyResult> LearnBlueprint(PlayerKey player, string blueprintId)
        {
            return Run(() =>
            {
                if (player.IsNone || string.IsNullOrEmpty(blueprintId))
                    throw new Refusal(EconomyError.InvalidArgument, "no player or blueprint");
                if (!_blueprints.TryGetValue(player, out var set)) _blueprints[player] = set = new HashSet<string>();
                if (set.Add(blueprintId)) _blueprintsTouched.Add(player);
            });
        }

        #endregion

        #region IEconomyStore

        /// <summary>
        /// Returns a copy of the player's set, or an empty array if the player has none.
        /// </summary>
        public IReadOnlyCollection<string> BlueprintsOf(PlayerKey player)
        {
            return _blueprints.TryGetValue(player, out var set)
                ? new List<string>(set) : (IReadOnlyCollection<string>)Array.Empty<string>();
        }

        /// <summary>
        /// Creates the container, or empties an existing one, and sets its capacities to the spec's
        /// values as given; an existing box keeps its kind and owner. It then adds the listed items
        /// through the usual checks, skipping zero-quantity lines instead of refusing them.
        /// </summary>
        public Task<EconomyResult> StockContainer(ContainerId id, ContainerSpec spec, IReadOnlyList<ItemAmount> items)
        {
            return Run(() =>
            {
                if (id.IsNone) throw new Refusal(EconomyError.InvalidArgument, "container id 0");
                var b = Touch(id.Value);
                if (b == null)
                {
                    _boxes[id.Value] = new Box
                    {
                        Kind = spec.Kind, Owner = spec.Owner,
                        VolumeCapacity = spec.VolumeCapacity, DataCapacity = spec.DataCapacity,
                    };
                }
                else
                {
                    b.VolumeCapacity = spec.VolumeCapacity; b.DataCapacity = spec.DataCapacity;
                    b.Items.Clear();
                }
                if (items == null) return;
                foreach (var a in items)
                {
                    if (a.Quantity > 0) Add(id.Value, a.ItemId, a.Metadata, a.Quantity);
                }
            });
        }

        /// <summary>
        /// Records that a camp was cleared and pays out each credited owner's clear-camp contracts
        /// for that camp. Calling again with the clear id already recorded succeeds without paying
        /// twice. Credits with no owner are skipped, and payees are deduplicated in first-seen
        /// order. Each matching contract pays every payee the rounded-up Share, teaches them its
        /// blueprint, and is removed.
        /// </summary>
        public Task<EconomyResult> ClearCamp(string campId, string clearId, IReadOnlyList<CampCredit> credits)
        {
            // The camp's mark is not part of the journal, so it is remembered here and
            // given back if the call refuses.
            string previous = null; bool had = false;
            if (!string.IsNullOrEmpty(campId)) had = _campClears.TryGetValue(campId, out previous);
            // Run executes the body synchronously and returns a completed task, so reading
            // task.Result below does not block.
            var task = Run(() =>
            {
            if (string.IsNullOrEmpty(campId) || string.IsNullOrEmpty(clearId))
                throw new Refusal(EconomyError.InvalidArgument, "no camp or clear");
            if (had && previous == clearId) return;                 // the same clear, said again
            _campClears[campId] = clearId;
            if (credits == null) return;
            // Taken before any contract is removed, so a refusal for a later credit also restores
            // contracts already paid out.
            TouchContracts();
            foreach (var c in credits)
            {
                if (c.Owner.IsNone) continue;
                var who = new List<PlayerKey>();
                if (c.Payees != null) foreach (var p in c.Payees) if (!p.IsNone && !who.Contains(p)) who.Add(p);
                if (who.Count == 0) throw new Refusal(EconomyError.InvalidArgument,
                                                      $"{c.Owner} has nobody to pay");
                // Their own contracts over this camp, in the order of their ids.
                var done = new List<ContractSnapshot>();
                foreach (var x in _contracts.Values)
                {
                    if (x.Owner.Equals(c.Owner) && x.Terms.Kind == ContractKind.ClearCamp
                        && x.Terms.Target == campId) done.Add(x);
                }
                // Sorted so that payouts, and any refusal partway through, happen in id order
                // rather than in dictionary order.
                done.Sort((a, b) => a.Id.CompareTo(b.Id));
                foreach (var x in done)
                {
                    // For example, a reward of 100 split among 3 payees gives each of them 34.
                    long share = Share(x.Terms.RewardCredits, who.Count);
                    foreach (var p in who) AdjustWallet(p, share);
                    string blueprint = x.Terms.RewardBlueprint;
                    if (!string.IsNullOrEmpty(blueprint))
                    {
                        // Checked with Fits first, so a full or missing container just does not
                        // get the item, while the payees still learn the blueprint.
                        if (!c.BlueprintInto.IsNone && Fits(c.BlueprintInto.Value, blueprint, 1))
                            Add(c.BlueprintInto.Value, blueprint, "", 1);
                        foreach (var p in who)
                        {
                            if (!_blueprints.TryGetValue(p, out var set)) _blueprints[p] = set = new HashSet<string>();
                            // Recorded so that a refusal on a later contract or credit unlearns
                            // the blueprint again.
                            if (set.Add(blueprint)) { _blueprintsTouched.Add(p); _blueprintsLearned.Add((p, blueprint)); }
                        }
                    }
                    _contracts.Remove(x.Id);
                    _ownersTouched.Add(c.Owner);
                }
            }
            });
            // If it refused, the camp's mark goes back to what it was.
            if (!task.Result.Ok && !string.IsNullOrEmpty(campId))
            {
                if (had) _campClears[campId] = previous;
                else _campClears.Remove(campId);
            }
            return task;
        }
        #endregion

        /// <summary>
        /// Places a claim or re-places an existing id; re-placing is allowed only when the kind and
        /// owner are unchanged. The radius is tested as !(Radius &gt; 0) so that NaN fails too. An
        /// outpost must have an owner, and any other kind must have none. A claim in the same scope
        /// that reports Overlaps refuses as ClaimOverlap, with that claim's name as the message.
        /// </summary>
        public Task<EconomyResult> PlaceClaim(ClaimSpec claim, ContainerId takeFrom, ItemAmount cost)
        {
            return Run(() =>
            {
                if (claim.Id == 0) throw new Refusal(EconomyError.InvalidArgument, "claim id 0");
                if (string.IsNullOrEmpty(claim.Scope) || !(claim.Radius > 0))
                    throw new Refusal(EconomyError.InvalidArgument, "a claim needs a planet and a radius");
                if ((claim.Kind == ClaimKind.Outpost) == claim.Owner.IsNone)
                    throw new Refusal(EconomyError.InvalidArgument,
                                      "an outpost has an owner and a settlement has none");
                if (_claims.TryGetValue(claim.Id, out var existing))
                {
                    if (existing.Kind != claim.Kind || !existing.Owner.Equals(claim.Owner))
                        throw new Refusal(EconomyError.InvalidArgument,
                                          $"claim {claim.Id:x16} belongs to someone else");
                }
                foreach (var other in _claims.Values)
                {
                    if (other.Id != claim.Id && other.Scope == claim.Scope
                        && other.Overlaps(claim.X, claim.Z, claim.Radius))
                        throw new Refusal(EconomyError.ClaimOverlap, other.Name);
                }
                // The claims are copied before the cost is taken, so a refusal from Take leaves
                // the claims as they were. A cost with a quantity of 0 is skipped.
                TouchClaims();
                if (cost.Quantity > 0) Take(takeFrom.Value, cost.ItemId, cost.Metadata, cost.Quantity);
                _claims[claim.Id] = claim;
            });
        }

        /// <summary>
        /// With an owner of none, only the claim's existence is checked, so the claim is removed
        /// whoever owns it. If the refund does not fit in returnTo, the removal is rolled back.
        /// </summary>
        public Task<EconomyResult> RemoveClaim(ulong claimId, PlayerKey owner, ContainerId returnTo, ItemAmount refund)
        {
            return Run(() =>
            {
                if (!_claims.TryGetValue(claimId, out var existing) || (!owner.IsNone && !existing.Owner.Equals(owner)))
                    throw new Refusal(EconomyError.NoClaim, $"no claim {claimId:x16} of {owner}");
                TouchClaims();
                _claims.Remove(claimId);
                if (refund.Quantity > 0) Add(returnTo.Value, refund.ItemId, refund.Metadata, refund.Quantity);
            });
        }

        /// <summary>
        /// Changes nothing but runs through Run to get the same refusal handling; with no touched
        /// keys, no events fire. Every claim in the scope that reports Overlaps for the build
        /// circle must be an outpost owned by one of the builders, or the call refuses as
        /// NotPermitted, checking in id order. At least one of those claims must also contain the
        /// point (x, z), otherwise the call refuses as NoClaim, which is also the result when no
        /// claim is met at all.
        /// </summary>
        public Task<EconomyResult> CheckBuild(string scope, float x, float z, float radius,
            IReadOnlyList<PlayerKey> builders)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(scope) || radius < 0)
                    throw new Refusal(EconomyError.InvalidArgument, "a build check needs a planet");
                bool inside = false;
                var all = new List<ClaimSpec>(_claims.Values);
                all.Sort((a, b) => a.Id.CompareTo(b.Id));
                foreach (var claim in all)
                {
                    if (claim.Scope != scope || !claim.Overlaps(x, z, radius)) continue;
                    if (claim.Kind != ClaimKind.Outpost || builders == null || !Contains(builders, claim.Owner))
                        throw new Refusal(EconomyError.NotPermitted, claim.Name);
                    if (ClaimGeometry.Contains(claim.X, claim.Z, claim.Radius, x, z)) inside = true;
                }
                if (!inside) throw new Refusal(EconomyError.NoClaim, "not inside a claim of the builder's");
            });
        }

        /// <summary>
        /// A key of none never matches, even if the builders list contains one.
        /// </summary>
        private static bool Contains(IReadOnlyList<PlayerKey> keys, PlayerKey key)
        {
            if (key.IsNone) return false;
            foreach (var k in keys) if (k.Equals(key)) return true;
            return false;
        }

        /// <summary>
        /// Needs a stack of the blueprint with empty metadata in the data container. It then takes
        /// every input times the count and adds every output times the count; for example, an input
        /// of 2 ore and a count of 3 takes 6. Get journals the data container, so it also gets a
        /// ContainerChanged on success.
        /// </summary>
        public Task<EconomyResult> Craft(ContainerId data, string blueprintId, ContainerId input,
            ContainerId output, IReadOnlyList<ItemAmount> inputs, IReadOnlyList<ItemAmount> outputs,
            uint times)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(blueprintId) || times == 0 || outputs == null || outputs.Count == 0)
                    throw new Refusal(EconomyError.InvalidArgument, "a craft needs a blueprint, outputs and a count");
                if (input == output) throw new Refusal(EconomyError.InvalidArgument, "the input and output containers must differ");
                if (IndexOf(Get(data.Value), blueprintId, "") < 0)
                    throw new Refusal(EconomyError.NoBlueprint, $"container {data} has no {blueprintId}");
                if (inputs != null) foreach (var a in inputs) Take(input.Value, a.ItemId, a.Metadata, checked(a.Quantity * times));
                foreach (var a in outputs) Add(output.Value, a.ItemId, a.Metadata, checked(a.Quantity * times));
            });
        }

        /// <summary>
        /// The container must be empty. Its capacities are set to 0 but the box is kept, and the
        /// item standing for it is added to into.
        /// </summary>
        public Task<EconomyResult> CollapseContainer(ContainerId id, ContainerId into, ItemAmount item)
        {
            return Run(() =>
            {
                if (id == into) throw new Refusal(EconomyError.InvalidArgument, "a container can't hold itself");
                var b = Get(id.Value);
                if (b.Items.Count > 0) throw new Refusal(EconomyError.NotEmpty, $"container {id} isn't empty");
                b.VolumeCapacity = 0; b.DataCapacity = 0;
                Add(into.Value, item.ItemId, item.Metadata, item.Quantity);
            });
        }

        /// <summary>
        /// Takes the item out of from, then creates or resizes the container through Ensure, so
        /// bonuses recorded for it are counted.
        /// </summary>
        public Task<EconomyResult> ExpandContainer(ContainerId from, ItemAmount item, ContainerId id, ContainerSpec spec)
        {
            return Run(() =>
            {
                if (id == from) throw new Refusal(EconomyError.InvalidArgument, "a container can't hold itself");
                Take(from.Value, item.ItemId, item.Metadata, item.Quantity);
                Ensure(id, spec);
            });
        }

        /// <summary>
        /// Moves one unit of the item, with empty metadata, from the source to the gear container.
        /// When there is a bonus, it also records the entry against enlarge and adds the bonus to
        /// that container's capacities.
        /// </summary>
        public Task<EconomyResult> EquipGear(ContainerId from, ContainerId gear, string itemId,
            ContainerId enlarge, ulong volumeBonus, ulong dataBonus)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(itemId) || from == gear)
                    throw new Refusal(EconomyError.InvalidArgument, "equip one item into a gear container");
                Take(from.Value, itemId, "", 1);
                Add(gear.Value, itemId, "", 1);
                if (volumeBonus == 0 && dataBonus == 0) return;
                var b = Get(enlarge.Value);
                TouchBonuses();
                _bonuses.Add((enlarge.Value, itemId, volumeBonus, dataBonus));
                // Added, not set: several pieces of gear may enlarge the same container.
                b.VolumeCapacity = checked(b.VolumeCapacity + volumeBonus);
                b.DataCapacity = checked(b.DataCapacity + dataBonus);
            });
        }

        /// <summary>
        /// Looks for the first bonus recorded for this item on the enlarged container. If there is
        /// one, it shrinks the capacities, stopping at 0, but refuses if the current contents would
        /// no longer fit. For example, capacity 150 with a bonus of 50 refuses when 120 is in use
        /// and drops to 100 when 90 is. It then moves one unit out of the gear container; with no
        /// recorded bonus, only that move happens.
        /// </summary>
        public Task<EconomyResult> UnequipGear(ContainerId gear, ContainerId to,
            string itemId, ContainerId enlarged)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(itemId) || to == gear)
                    throw new Refusal(EconomyError.InvalidArgument, "unequip one item out of a gear container");
                int i = _bonuses.FindIndex(x => x.Item1 == enlarged.Value && x.Item2 == itemId);
                if (i >= 0)
                {
                    var bonus = _bonuses[i];
                    var b = Get(enlarged.Value);
                    ulong volume = b.VolumeCapacity >= bonus.Item3 ? b.VolumeCapacity - bonus.Item3 : 0;
                    ulong data = b.DataCapacity >= bonus.Item4 ? b.DataCapacity - bonus.Item4 : 0;
                    Used(b, out var vu, out var du);
                    if (vu > volume || du > data)
                        throw new Refusal(EconomyError.NoSpace, $"container {enlarged} holds more than it would without {itemId}");
                    b.VolumeCapacity = volume;
                    b.DataCapacity = data;
                    TouchBonuses();
                    _bonuses.RemoveAt(i);
                }
                Take(gear.Value, itemId, "", 1);
                Add(to.Value, itemId, "", 1);
            });
        }

        // Whether an item of this size fits in a container, counting what it already
        // holds.
        private bool Fits(ulong id, string itemId, uint qty)
        {
            // Makes the same size tests as Add but returns false instead of refusing. It reads
            // _boxes directly, so it journals nothing.
            if (!_boxes.TryGetValue(id, out var box)) return false;
            if (!_sizes.TryGetValue(itemId ?? "", out var s)) return false;
            if (s.Data > 0 && box.DataCapacity == 0) return false;
            Used(box, out var vu, out var du);
            return vu + s.Volume * qty <= box.VolumeCapacity
                && du + s.Data * qty <= box.DataCapacity;
        }
        #region Contract calls

        /// <summary>
        /// One taker's share of a reward, rounded up, so splitting a reward never loses a
        /// credit.
        /// </summary>
        public static long Share(long reward, int payees)
        {
            // For example, a reward of 100 split among 3 payees gives (100 + 2) / 3 = 34 each, so
            // 102 is paid out in total. A reward of 0 or less gives 0, and 1 payee or fewer gets
            // the whole reward.
            if (reward <= 0) return 0;
            return payees <= 1 ? reward : (reward + payees - 1) / payees;
        }

        /// <summary>
        /// Prunes the offers on this board that have expired, counts the ones still standing, then
        /// posts candidates in order until the board holds boardSize offers. For example, a size of
        /// 5 with 3 standing and 4 candidates posts 2. A candidate that is never reached is not
        /// validated. The clock is read once, so every offer in one call gets the same expiry.
        /// </summary>
        public Task<EconomyResult> PostContractOffers(string boardId,
                                                      IReadOnlyList<ContractTerms> candidates,
                                                      int boardSize, long lifetimeSeconds)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(boardId))
                    throw new Refusal(EconomyError.InvalidArgument, "no board");
                if (boardSize < 0 || lifetimeSeconds <= 0)
                    throw new Refusal(EconomyError.InvalidArgument, "bad board size or lifetime");
                TouchContracts();
                var now = Clock();
                int standing = 0;
                // Loops over a copy because expired offers are removed from _offers inside the
                // loop.
                foreach (var o in new List<ContractOfferSnapshot>(_offers.Values))
                {
                    if (o.BoardId != boardId) continue;
                    if (o.ExpiresAtUtc <= now)
                    {
                        // Expired: taken off the board.
                        _offers.Remove(o.Id);
                        _boardsTouched.Add(boardId);
                        continue;
                    }
                    standing++;
                }
                if (candidates == null) return;
                foreach (var t in candidates)
                {
                    if (standing >= boardSize) return;
                    if (t.Quantity == 0 || t.RewardCredits < 0)
                        throw new Refusal(EconomyError.InvalidArgument,
                                          "an offer needs a quantity, and a reward of 0 or more");
                    // Offers and contracts share one sequence of ids, since an accepted contract
                    // keeps its offer's id.
                    ulong id = _nextContractId++;
                    _offers[id] = new ContractOfferSnapshot
                    {
                        Id = id, BoardId = boardId, Terms = t,
                        ExpiresAtUtc = now.AddSeconds(lifetimeSeconds),
                    };
                    _boardsTouched.Add(boardId);
                    standing++;
                }
            });
        }

        /// <summary>
        /// Turns an offer into a contract with progress 0, as long as the owner holds fewer than
        /// maxActive contracts.
        /// </summary>
        public Task<EconomyResult> AcceptContract(ulong offerId, ContractOwner owner,
                                                  PlayerKey acceptedBy, int maxActive)
        {
            return Run(() =>
            {
                if (owner.IsNone)
                    throw new Refusal(EconomyError.InvalidArgument, "no owner");
                TouchContracts();
                // An offer still stored but at or past its expiry counts as gone, because pruning
                // only happens in PostContractOffers.
                if (!_offers.TryGetValue(offerId, out var o) || o.ExpiresAtUtc <= Clock())
                    throw new Refusal(EconomyError.NoContract, $"offer {offerId} is gone");
                if (CountOwned(owner) >= maxActive)
                    throw new Refusal(EconomyError.ContractLimit,
                                      $"{owner} already has {maxActive} contracts");
                _offers.Remove(offerId);
                _contracts[offerId] = new ContractSnapshot
                {
                    Id = offerId, Owner = owner, BoardId = o.BoardId,
                    Terms = o.Terms, Progress = 0, AcceptedBy = acceptedBy,
                };
                _boardsTouched.Add(o.BoardId);
                _ownersTouched.Add(owner);
            });
        }

        /// <summary>
        /// Removes the contract without paying anything and without returning anything.
        /// </summary>
        public Task<EconomyResult> AbandonContract(ulong contractId, ContractOwner owner)
        {
            return Run(() =>
            {
                TouchContracts();
                OwnedContract(contractId, owner);
                _contracts.Remove(contractId);
                _ownersTouched.Add(owner);
            });
        }

        /// <summary>
        /// Takes the contract's item, with empty metadata, from each delivery's source, and refuses
        /// if the total is more than the contract's Remaining; Run then puts the taken items back.
        /// A partial delivery only raises Progress. Completing the contract pays each deduplicated
        /// payee a Share, puts the reward blueprint into blueprintInto, teaches it to them, and
        /// removes the contract.
        /// </summary>
        public Task<EconomyResult> DeliverContract(ulong contractId, ContractOwner owner,
                                                   IReadOnlyList<ContractDelivery> deliveries,
                                                   IReadOnlyList<PlayerKey> payees,
                                                   ContainerId blueprintInto)
        {
            return Run(() =>
            {
                TouchContracts();
                var c = OwnedContract(contractId, owner);
                if (c.Terms.Kind != ContractKind.Delivery)
                    throw new Refusal(EconomyError.InvalidArgument,
                                      $"contract {contractId} isn't a delivery");
                if (deliveries == null || deliveries.Count == 0)
                    throw new Refusal(EconomyError.InvalidArgument, "nothing to deliver");
                ulong count = 0;
                foreach (var d in deliveries)
                {
                    Take(d.From.Value, c.Terms.ItemId, "", d.Quantity);
                    count += d.Quantity;
                }
                if (count > c.Remaining)
                    throw new Refusal(EconomyError.InvalidArgument,
                                      $"contract {contractId} needs {c.Remaining}, not {count}");
                // The cast is safe because the count has just been checked to be no more than
                // Remaining.
                c.Progress += (uint)count;
                _ownersTouched.Add(owner);
                // Items handed in on a partial delivery stay taken, and the progress change is
                // reported to the owner.
                if (c.Progress < c.Terms.Quantity) return; // only the amount taken

                var who = new List<PlayerKey>();
                if (payees != null) foreach (var p in payees) if (!p.IsNone && !who.Contains(p)) who.Add(p);
                if (who.Count == 0)
                    throw new Refusal(EconomyError.InvalidArgument, "a finished contract needs someone to pay");
                long share = Share(c.Terms.RewardCredits, who.Count);
                foreach (var p in who) AdjustWallet(p, share);
                string blueprint = c.Terms.RewardBlueprint;
                if (!string.IsNullOrEmpty(blueprint))
                {
                    // Unlike ClearCamp, a missing blueprint container here refuses the whole
                    // delivery, including the items taken and the payouts.
                    if (blueprintInto.IsNone)
                        throw new Refusal(EconomyError.InvalidArgument, "no container for the reward blueprint");
                    Add(blueprintInto.Value, blueprint, "", 1);
                    foreach (var p in who)
                    {
                        if (!_blueprints.TryGetValue(p, out var set)) _blueprints[p] = set = new HashSet<string>();
                        if (set.Add(blueprint)) _blueprintsTouched.Add(p);
                    }
                }
                _contracts.Remove(contractId);
            });
        }

        /// <summary>
        /// The room is maxActive minus what the target already owns, and the lowest ids move first.
        /// For example, with a limit of 5, a target owning 3 and a source owning 4, 2 contracts
        /// move. With no room, the call succeeds without moving anything or raising events.
        /// </summary>
        public Task<EconomyResult> MoveContracts(ContractOwner from, ContractOwner to, int maxActive)
        {
            return Run(() =>
            {
                if (from.IsNone || to.IsNone || from.Equals(to))
                    throw new Refusal(EconomyError.InvalidArgument, "move contracts between two owners");
                TouchContracts();
                int room = maxActive - CountOwned(to);
                var ids = new List<ContractSnapshot>();
                foreach (var c in _contracts.Values) if (c.Owner.Equals(from)) ids.Add(c);
                ids.Sort((a, b) => a.Id.CompareTo(b.Id));
                foreach (var c in ids)
                {
                    if (room <= 0) return; // the rest keep their owner
                    c.Owner = to;
                    room--;
                    _ownersTouched.Add(from);
                    _ownersTouched.Add(to);
                }
            });
        }

        /// <summary>
        /// Returns copies sorted by id. Offers past their expiry are still listed until
        /// PostContractOffers prunes the board.
        /// </summary>
        public IReadOnlyList<ContractOfferSnapshot> OffersOn(string boardId)
        {
            var all = new List<ContractOfferSnapshot>();
            foreach (var o in _offers.Values)
            {
                if (o.BoardId == boardId)
                    all.Add(new ContractOfferSnapshot
                    {
                        Id = o.Id, BoardId = o.BoardId, Terms = o.Terms, ExpiresAtUtc = o.ExpiresAtUtc,
                    });
            }
            all.Sort((a, b) => a.Id.CompareTo(b.Id));
            return all;
        }

        /// <summary>
        /// Returns copies sorted by id, so a caller changing them does not affect the store.
        /// </summary>
        public IReadOnlyList<ContractSnapshot> ContractsOf(ContractOwner owner)
        {
            var all = new List<ContractSnapshot>();
            foreach (var c in _contracts.Values) if (c.Owner.Equals(owner)) all.Add(Copy(c));
            all.Sort((a, b) => a.Id.CompareTo(b.Id));
            return all;
        }
        #endregion

        // Watching has no wire in this store: everything is already here, so there is
        // nothing to subscribe to and nothing to stop subscribing to — each call just succeeds.
        public Task<EconomyResult> Watch(ContainerId id) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> Unwatch(ContainerId id) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> WatchPlayer(PlayerKey player) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> UnwatchPlayer(PlayerKey player) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> WatchBoard(string boardId) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> UnwatchBoard(string boardId) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> WatchContracts(ContractOwner owner) => Task.FromResult(EconomyResult.Success);
        public Task<EconomyResult> UnwatchContracts(ContractOwner owner) => Task.FromResult(EconomyResult.Success);

        /// <summary>
        /// The snapshot is built fresh, so it shows the state at the moment of the call.
        /// </summary>
        public bool TryGetContainer(ContainerId id, out ContainerSnapshot snapshot)
        {
            snapshot = _boxes.ContainsKey(id.Value) ? Snapshot(id.Value) : null;
            return snapshot != null;
        }

        /// <summary>
        /// Returns false for a player whose wallet has never been touched.
        /// </summary>
        public bool TryGetCredits(PlayerKey player, out long credits) => _wallets.TryGetValue(player, out credits);

        /// <summary>
        /// Measures the space in use at the time of the call, and copies the stacks into an array
        /// so that later changes do not show through.
        /// </summary>
        private ContainerSnapshot Snapshot(ulong id)
        {
            var b = _boxes[id];
            Used(b, out var vu, out var du);
            return new ContainerSnapshot
            {
                Id = new ContainerId(id), Kind = b.Kind, Owner = b.Owner,
                VolumeCapacity = b.VolumeCapacity, DataCapacity = b.DataCapacity,
                UsedVolume = vu, UsedData = du,
                Items = b.Items.ToArray(),
            };
        }

        /// <summary>
        /// A mutable container record. Stacks are replaced, never edited in place, throughout this
        /// code, so copying the list in Clone is enough for a before-image.
        /// </summary>
        private sealed class Box
        {
            public ContainerKind Kind;
            public PlayerKey Owner;
            public ulong VolumeCapacity;
            public ulong DataCapacity;
            public Box Clone() => new Box
            {
                Kind = Kind, Owner = Owner, VolumeCapacity = VolumeCapacity, DataCapacity = DataCapacity,
                Items = new List<ItemAmount>(Items),
            };
            public List<ItemAmount> Items = new List<ItemAmount>();
        }

        /// <summary>
        /// Thrown by the helpers inside a Run body and caught there; Code becomes the failed
        /// result's error.
        /// </summary>
        private sealed class Refusal : Exception
        {
            public readonly EconomyError Code;
            public Refusal(EconomyError code, string message) : base(message) { Code = code; }
        }
    }
}
