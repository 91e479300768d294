// Stands in for the economy module on the database server: its reducers run InMemoryEconomyStore's rules, its worker_* tables publish the result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SpacetimeDB;
using SpacetimeDB.BSATN;
using SpacetimeDB.ClientApi;
using Tellatia.Economy;
using Bind = Tellatia.Economy.Spacetime.Bindings;
using R = Tellatia.Economy.Spacetime.Bindings.Reducer;

namespace SpacetimeServer
{
    /// <summary>One client's link.</summary>
    public sealed class Session
    {
        public Stream Stream;
        public ConnectionId Id;
        public bool Registered;
        public readonly HashSet<string> Tables = new HashSet<string>();
    }

    /// <summary>
    /// The economy and its tables. One call at a time: every reducer runs under the lock, and its row
    /// changes (a changed row as its old row deleted and its new row inserted) go out with its outcome.
    /// </summary>
    public sealed class Keeper
    {
        const string Containers = "worker_containers", Items = "worker_items", Wallets = "worker_wallets",
            Blueprints = "worker_blueprints", Offers = "worker_offers", Contracts = "worker_contracts";
        static readonly Regex SelectAll = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);

        readonly InMemoryEconomyStore _store = new InMemoryEconomyStore();
        readonly List<Session> _sessions = new List<Session>();
        /// <summary>Each table's rows as BSATN bytes, by a key made of the row's identifying parts.</summary>
        readonly Dictionary<string, Dictionary<string, byte[]>> _rows = new[] { Containers, Items, Wallets, Blueprints, Offers, Contracts }
            .ToDictionary(t => t, t => new Dictionary<string, byte[]>());
        readonly Dictionary<string, (ulong Id, Timestamp At)> _born = new Dictionary<string, (ulong, Timestamp)>();
        List<TableUpdate> _changes = new List<TableUpdate>();
        ulong _lastRowId;
        string _secret;

        public Keeper(string secret)
        {
            _secret = secret;
            _store.ContainerChanged += PublishContainer;
            _store.ContainerRemoved += id =>
            {
                Set(Containers, id.Value.ToString(), null);
                Replace(Items, id.Value.ToString(), new Dictionary<string, IStructuralReadWrite>());
            };
            _store.CreditsChanged += (p, _) =>
                Set(Wallets, p.Value, _store.TryGetCredits(p, out var credits) ? new Bind.Wallet(p.Value, credits) : null);
            _store.BlueprintsChanged += p =>
            {
                var rows = new Dictionary<string, IStructuralReadWrite>();
                foreach (var b in _store.BlueprintsOf(p))
                {
                    var key = p.Value + "\n" + b;
                    var born = Born(Blueprints, key);
                    rows[key] = new Bind.KnownBlueprint(born.Id, p.Value, b, born.At);
                }
                Replace(Blueprints, p.Value, rows);
            };
            _store.OffersChanged += board =>
            {
                var rows = new Dictionary<string, IStructuralReadWrite>();
                foreach (var o in _store.OffersOn(board))
                    rows[board + "\n" + o.Id] = new Bind.ContractOffer(o.Id, board, (Bind.ContractKind)o.Terms.Kind, o.Terms.ItemId,
                        o.Terms.Quantity, o.Terms.RewardCredits, o.Terms.RewardBlueprint, o.Terms.Target,
                        Timestamp.FromDateTime(o.ExpiresAtUtc).MicrosecondsSinceUnixEpoch);
                Replace(Offers, board, rows);
            };
            _store.ContractsChanged += owner =>
            {
                var rows = new Dictionary<string, IStructuralReadWrite>();
                foreach (var c in _store.ContractsOf(owner))
                    rows[owner.Value + "\n" + c.Id] = new Bind.Contract(c.Id, owner.Value, c.BoardId, (Bind.ContractKind)c.Terms.Kind,
                        c.Terms.ItemId, c.Terms.Quantity, c.Terms.RewardCredits, c.Terms.RewardBlueprint, c.Terms.Target,
                        c.Progress, c.AcceptedBy.Value ?? "", Born(Contracts, c.Id.ToString()).At);
                Replace(Contracts, owner.Value, rows);
            };
        }

        void PublishContainer(ContainerSnapshot s)
        {
            var id = s.Id.Value.ToString();
            Set(Containers, id, new Bind.Container(s.Id.Value, (Bind.ContainerKind)s.Kind, s.Owner.Value ?? "",
                s.VolumeCapacity, s.DataCapacity, s.UsedVolume, s.UsedData));
            var rows = new Dictionary<string, IStructuralReadWrite>();
            foreach (var i in s.Items)
            {
                var key = id + "\n" + i.ItemId + "\n" + i.Metadata;
                rows[key] = new Bind.ItemStack(Born(Items, key).Id, s.Id.Value, i.ItemId, i.Metadata, i.Quantity);
            }
            Replace(Items, id, rows);
        }

        /// <summary>A row's id and time, the same for as long as the row stands.</summary>
        (ulong Id, Timestamp At) Born(string table, string key)
        {
            if (!_born.TryGetValue(table + "\n" + key, out var born))
                _born[table + "\n" + key] = born = (++_lastRowId, Timestamp.FromDateTime(DateTime.UtcNow));
            return born;
        }

        /// <summary>Puts a row in (null: takes it out), noting the change unless the row is the same.</summary>
        void Set(string table, string key, IStructuralReadWrite row)
        {
            var rows = _rows[table];
            rows.TryGetValue(key, out var old);
            var now = row == null ? null : Wire.Encode(row);
            if (old == null && now == null || old != null && now != null && old.AsSpan().SequenceEqual(now)) return;
            var update = _changes.Find(u => u.Table == table);
            if (update == null) _changes.Add(update = new TableUpdate { Table = table });
            if (old != null) update.Deletes.Add(old);
            if (now != null) { update.Inserts.Add(now); rows[key] = now; }
            else { rows.Remove(key); _born.Remove(table + "\n" + key); }
        }

        /// <summary>Makes the rows of one group (one container's stacks, one board's offers...) exactly these.</summary>
        void Replace(string table, string group, Dictionary<string, IStructuralReadWrite> rows)
        {
            foreach (var key in _rows[table].Keys.Where(k => k.StartsWith(group + "\n", StringComparison.Ordinal) && !rows.ContainsKey(k)).ToList())
                Set(table, key, null);
            foreach (var kv in rows) Set(table, kv.Key, kv.Value);
        }

        public void Join(Session s) { lock (this) _sessions.Add(s); }

        public void Leave(Session s) { lock (this) _sessions.Remove(s); }

        public void Subscribe(Session s, uint request, List<string> queries)
        {
            lock (this)
            {
                string error = s.Registered ? null : "NotAuthorized: register_worker first";
                var tables = new List<string>();
                foreach (var q in queries)
                {
                    var m = SelectAll.Match(q);
                    if (m.Success && _rows.ContainsKey(m.Groups[1].Value)) tables.Add(m.Groups[1].Value);
                    else error ??= "unsupported query: " + q;
                }
                if (error != null)
                {
                    Send(s, w => { w.Write((byte)ServerMessage.SubscriptionError); w.Write(request); Wire.Text.Write(w, error); });
                    return;
                }
                s.Tables.UnionWith(tables);
                var current = tables.Distinct().Select(t => new TableUpdate { Table = t, Inserts = _rows[t].Values.ToList() }).ToList();
                Send(s, w => { w.Write((byte)ServerMessage.SubscribeApplied); w.Write(request); Wire.WriteUpdates(w, current); });
            }
        }

        public void Call(Session caller, uint request, string reducer, BinaryReader args)
        {
            lock (this)
            {
                _changes = new List<TableUpdate>();
                EconomyResult result;
                try { result = Run(caller, reducer, args).Result; }
                catch (EndOfStreamException) { result = EconomyResult.Fail(EconomyError.InvalidArgument, "malformed arguments for " + reducer); }
                Status status = result.Ok ? new Status.Committed() : new Status.Failed(result.ToString());
                Console.WriteLine($"{reducer}: {result}");
                foreach (var s in _sessions.ToList())
                {
                    var changes = _changes.Where(u => s.Tables.Contains(u.Table)).ToList();
                    if (s != caller && changes.Count == 0) continue;
                    Send(s, w =>
                    {
                        w.Write((byte)ServerMessage.TransactionUpdate);
                        new ConnectionId.BSATN().Write(w, caller.Id);
                        w.Write(request);
                        Wire.WriteStatus(w, status);
                        Wire.WriteUpdates(w, changes);
                    });
                }
            }
        }

        void Send(Session s, Action<BinaryWriter> body)
        {
            try { Wire.WriteFrame(s.Stream, body); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { _sessions.Remove(s); }
        }

        static T Args<T>(BinaryReader r) where T : IStructuralReadWrite, new()
        {
            var args = new T();
            args.ReadFields(r);
            return args;
        }

        static ContainerId C(ulong id) => new ContainerId(id);
        static PlayerKey P(string key) => new PlayerKey(key);
        static ContractOwner O(string key) => new ContractOwner(key);
        static int N(uint n) => (int)Math.Min(n, int.MaxValue);
        static ItemAmount A(Bind.ItemAmount a) => new ItemAmount(a.ItemId, a.Metadata, a.Quantity);
        static List<ItemAmount> A(List<Bind.ItemAmount> list) => list.Select(A).ToList();
        static ContainerSpec Spec(Bind.ContainerKind kind, string owner, ulong volume, ulong data) =>
            new ContainerSpec((ContainerKind)kind, P(owner), volume, data);
        static Task<EconomyResult> Refuse(EconomyError error, string why) => Task.FromResult(EconomyResult.Fail(error, why));

        /// <summary>Each reducer: its arguments read in field order, then the store's own rule for it.</summary>
        Task<EconomyResult> Run(Session caller, string reducer, BinaryReader r)
        {
            if (reducer == "register_worker")
            {
                var a = Args<R.RegisterWorker>(r);
                if (a.Secret != _secret) return Refuse(EconomyError.NotAuthorized, $"wrong worker secret from '{a.Label}'");
                caller.Registered = true;
                return Task.FromResult(EconomyResult.Success);
            }
            if (!caller.Registered) return Refuse(EconomyError.NotAuthorized, "register_worker first");
            switch (reducer)
            {
                case "set_worker_secret": _secret = Args<R.SetWorkerSecret>(r).Secret; return Task.FromResult(EconomyResult.Success);
                case "define_items": return _store.DefineItems(Args<R.DefineItems>(r).Items.Select(i => new ItemSize(i.Id, i.Volume, i.Data)).ToList());
                case "watch_container": return _store.Watch(C(Args<R.WatchContainer>(r).ContainerId));
                case "unwatch_container": return _store.Unwatch(C(Args<R.UnwatchContainer>(r).ContainerId));
                case "watch_player": return _store.WatchPlayer(P(Args<R.WatchPlayer>(r).OwnerKey));
                case "unwatch_player": return _store.UnwatchPlayer(P(Args<R.UnwatchPlayer>(r).OwnerKey));
                case "watch_board": return _store.WatchBoard(Args<R.WatchBoard>(r).BoardId);
                case "unwatch_board": return _store.UnwatchBoard(Args<R.UnwatchBoard>(r).BoardId);
                case "watch_contracts": return _store.WatchContracts(O(Args<R.WatchContracts>(r).OwnerKey));
                case "unwatch_contracts": return _store.UnwatchContracts(O(Args<R.UnwatchContracts>(r).OwnerKey));
                case "ensure_container":
                {
                    var a = Args<R.EnsureContainer>(r);
                    return _store.EnsureContainer(C(a.Id), Spec(a.Kind, a.OwnerKey, a.VolumeCapacity, a.DataCapacity));
                }
                case "delete_container":
                {
                    var a = Args<R.DeleteContainer>(r);
                    return a.OnlyIfEmpty ? _store.DeleteEmptyContainer(C(a.Id)) : _store.DeleteContainer(C(a.Id), a.MoveTo == 0 ? null : C(a.MoveTo));
                }
                case "stock_container":
                {
                    var a = Args<R.StockContainer>(r);
                    return _store.StockContainer(C(a.Id), Spec(a.Kind, a.OwnerKey, a.VolumeCapacity, a.DataCapacity), A(a.Items));
                }
                case "grant_items": { var a = Args<R.GrantItems>(r); return _store.Grant(C(a.ContainerId), A(a.Items)); }
                case "remove_items": { var a = Args<R.RemoveItems>(r); return _store.Remove(C(a.ContainerId), A(a.Items)); }
                case "transfer_items": { var a = Args<R.TransferItems>(r); return _store.Transfer(C(a.FromContainer), C(a.ToContainer), A(a.Items)); }
                case "sell_items": { var a = Args<R.SellItems>(r); return _store.Sell(C(a.FromContainer), P(a.SellerKey), A(a.Items), a.UnitPrice); }
                case "buy_items": { var a = Args<R.BuyItems>(r); return _store.Buy(P(a.BuyerKey), C(a.IntoContainer), A(a.Items), a.UnitPrice); }
                case "sell_lines":
                {
                    var a = Args<R.SellLines>(r);
                    var lines = a.Lines.Select(l => new SaleLine(new ItemAmount(l.ItemId, l.Metadata, l.Quantity), l.UnitPrice)).ToList();
                    return _store.SellMany(C(a.FromContainer), P(a.SellerKey), lines, a.Reason);
                }
                case "buy_blueprint": { var a = Args<R.BuyBlueprint>(r); return _store.BuyBlueprint(P(a.BuyerKey), C(a.IntoContainer), a.BlueprintId, a.Price); }
                case "adjust_credits":
                {
                    // The wire carries one signed delta: a credit, or the debit of its negation.
                    var a = Args<R.AdjustCredits>(r);
                    return a.Delta >= 0 ? _store.Credit(P(a.OwnerKey), a.Delta, a.Reason) : _store.Debit(P(a.OwnerKey), -a.Delta, a.Reason);
                }
                case "learn_blueprint": { var a = Args<R.LearnBlueprint>(r); return _store.LearnBlueprint(P(a.OwnerKey), a.BlueprintId); }
                case "post_contract_offers":
                {
                    var a = Args<R.PostContractOffers>(r);
                    var terms = a.Candidates.Select(t => new ContractTerms((ContractKind)t.Kind, t.ItemId, t.Quantity, t.RewardCredits, t.RewardBlueprint, t.Target)).ToList();
                    return _store.PostContractOffers(a.BoardId, terms, N(a.BoardSize), a.LifetimeSeconds);
                }
                case "accept_contract": { var a = Args<R.AcceptContract>(r); return _store.AcceptContract(a.OfferId, O(a.OwnerKey), P(a.AcceptedBy), N(a.MaxActive)); }
                case "abandon_contract": { var a = Args<R.AbandonContract>(r); return _store.AbandonContract(a.ContractId, O(a.OwnerKey)); }
                case "deliver_contract":
                {
                    var a = Args<R.DeliverContract>(r);
                    return _store.DeliverContract(a.ContractId, O(a.OwnerKey), a.Deliveries.Select(d => new ContractDelivery(C(d.ContainerId), d.Quantity)).ToList(),
                        a.Payees.Select(P).ToList(), C(a.BlueprintInto));
                }
                case "move_contracts": { var a = Args<R.MoveContracts>(r); return _store.MoveContracts(O(a.FromOwner), O(a.ToOwner), N(a.MaxActive)); }
                case "clear_camp":
                {
                    var a = Args<R.ClearCamp>(r);
                    return _store.ClearCamp(a.CampId, a.ClearId, a.Credits.Select(c => new CampCredit(O(c.OwnerKey), c.Payees.Select(P).ToList(), C(c.BlueprintInto))).ToList());
                }
                case "place_claim":
                {
                    var a = Args<R.PlaceClaim>(r);
                    return _store.PlaceClaim(new ClaimSpec(a.Id, (ClaimKind)a.Kind, P(a.OwnerKey), a.Name, a.Scope, a.X, a.Y, a.Z, a.Radius), C(a.TakeFrom), A(a.Cost));
                }
                case "remove_claim": { var a = Args<R.RemoveClaim>(r); return _store.RemoveClaim(a.Id, P(a.OwnerKey), C(a.ReturnTo), A(a.Refund)); }
                case "check_build": { var a = Args<R.CheckBuild>(r); return _store.CheckBuild(a.Scope, a.X, a.Z, a.Radius, a.Builders.Select(P).ToList()); }
                case "craft":
                {
                    var a = Args<R.Craft>(r);
                    return _store.Craft(C(a.DataContainer), a.BlueprintId, C(a.InputContainer), C(a.OutputContainer), A(a.Inputs), A(a.Outputs), a.Times);
                }
                case "collapse_container": { var a = Args<R.CollapseContainer>(r); return _store.CollapseContainer(C(a.Id), C(a.IntoContainer), A(a.Item)); }
                case "expand_container":
                {
                    var a = Args<R.ExpandContainer>(r);
                    return _store.ExpandContainer(C(a.FromContainer), A(a.Item), C(a.Id), Spec(a.Kind, a.OwnerKey, a.VolumeCapacity, a.DataCapacity));
                }
                case "equip_gear":
                {
                    var a = Args<R.EquipGear>(r);
                    return _store.EquipGear(C(a.FromContainer), C(a.GearContainer), a.ItemId, C(a.EnlargeContainer), a.VolumeBonus, a.DataBonus);
                }
                case "unequip_gear": { var a = Args<R.UnequipGear>(r); return _store.UnequipGear(C(a.GearContainer), C(a.ToContainer), a.ItemId, C(a.EnlargedContainer)); }
                default: return Refuse(EconomyError.InvalidArgument, "no reducer named " + reducer);
            }
        }
    }
}
