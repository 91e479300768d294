/*
 * Runs the economy on a SpacetimeDB connection and keeps a local read copy of what the database
 * reports. Each request becomes a reducer call whose task waits in `_pending`, keyed by the
 * reducer object. The reducer callbacks move it to `_finished`, and `Tick` settles it. Table
 * insert and delete callbacks only record keys in dirty sets, and `Flush` later re-reads the
 * subscribed tables for those keys, rebuilds the dictionaries and raises the change events.
 * `Connect` builds a connection, and `OnConnected` registers the worker, sends the item catalog
 * and subscribes; `Ready` needs all three steps to succeed. `Tick` must be called again and again
 * on one thread, since message processing, timeouts, reconnects, the flush and task completion all
 * happen inside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using Bind = Tellatia.Economy.Spacetime.Bindings;

namespace Tellatia.Economy.Spacetime
{
	/// <summary>The SpacetimeDB backend of the economy.</summary>
	/// <remarks>
	/// It is asynchronous against the world: a request is done when the reducer's result has
	/// arrived, and results settle on the thread that called <see cref="Tick"/>; connection work
	/// is driven from there too (<c>FrameTick</c> processes messages inside the same call).
	///
	/// The connection lost after having been up goes back to <see cref="EconomyBackendState.Connecting"/>
	/// and is retried on its own after <see cref="ReconnectSeconds"/>. The read copy is kept, since
	/// it is what the world last said. Requests in flight then fail. A connection that never came
	/// up leaves the backend <see cref="EconomyBackendState.Failed"/>.
	///
	/// The read copy changes only by the database saying so.
	/// </remarks>
	public sealed class SpacetimeEconomyBackend : IEconomyBackend
	{
		/// <summary>
		/// Applies only while the first attempt has not reached `Ready`. It is measured in seconds
		/// on `_clock` from `_connectStarted`.
		/// </summary>
		public const float ConnectTimeoutSeconds = 10f;
		/// <summary>
		/// Delay between a loss after a first `Ready` and the `Tick` that rebuilds the connection.
		/// </summary>
		public const float ReconnectSeconds = 3f;

		/// <summary>
		/// Unity runs this before the first scene loads, so the factory is registered under
		/// "spacetimedb" before scene code can ask for a backend.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		public static void Register() => EconomyBackends.Register("spacetimedb", s => new SpacetimeEconomyBackend(s));

		/// <summary>
		/// Monotonic clock for every deadline here, independent of Unity's frame time.
		/// </summary>
		readonly Stopwatch _clock = Stopwatch.StartNew();
		readonly EconomyConnectionSettings _settings;
		/// <summary>
		/// The current connection. Callbacks compare against it, so events from a connection that
		/// has since been replaced are ignored.
		/// </summary>
		Bind.DbConnection _conn;
		/// <summary>
		/// A value of -1 means no reconnect is scheduled. `Lost` sets it only when it is unset, and
		/// `Tick` clears it when it fires.
		/// </summary>
		double _reconnectAt = -1;
		/// <summary>
		/// `_connected` is set by `OnConnected`, `_registered` by a successful `RegisterWorker`,
		/// and `_subscribed` by the applied subscription. `_everReady` turns true at the first
		/// `Ready` and decides whether a failure is final or retried.
		/// </summary>
		bool _connected, _registered, _subscribed, _everReady, _disposed;
		/// <summary>
		/// Clock reading when the latest `Connect` began, used for the connect timeout.
		/// </summary>
		double _connectStarted;

		/// <summary>
		/// Requests in flight. `Complete` finds an entry by the reducer object the event carries.
		/// Two calls with equal arguments are still separate entries because the comparer uses
		/// identity.
		/// </summary>
		readonly Dictionary<Bind.Reducer, TaskCompletionSource<EconomyResult>> _pending
			= new Dictionary<Bind.Reducer, TaskCompletionSource<EconomyResult>>(ReferenceComparer.Instance);
		/// <summary>
		/// Results waiting to be delivered. Callbacks and failure paths add here, and the end of
		/// `Tick` drains the list, so continuations run there and never inside a connection
		/// callback.
		/// </summary>
		readonly List<(TaskCompletionSource<EconomyResult>, EconomyResult)> _finished
			= new List<(TaskCompletionSource<EconomyResult>, EconomyResult)>();

		// The read-side copy of the world, rebuilt from table events on Tick.
		readonly Dictionary<ContainerId, ContainerSnapshot> _containers = new Dictionary<ContainerId, ContainerSnapshot>();
		/// <summary>
		/// A player missing from this map has no wallet row, which differs from a balance of zero.
		/// </summary>
		readonly Dictionary<PlayerKey, long> _credits = new Dictionary<PlayerKey, long>();
		readonly Dictionary<PlayerKey, List<string>> _blueprints = new Dictionary<PlayerKey, List<string>>();
		/// <summary>
		/// Raw keys touched by table callbacks since the last `Flush`. `Flush` consumes them:
		/// container ids here, owner or board strings in the sets below.
		/// </summary>
		readonly HashSet<ulong> _dirtyContainers = new HashSet<ulong>();
		readonly HashSet<string> _dirtyWallets = new HashSet<string>();
		readonly HashSet<string> _dirtyBlueprints = new HashSet<string>();
		/// <summary>
		/// Offers per board id, kept sorted by offer id.
		/// </summary>
		readonly Dictionary<string, List<ContractOfferSnapshot>> _offers = new Dictionary<string, List<ContractOfferSnapshot>>();
		/// <summary>
		/// Contracts per owner key string, kept sorted by contract id.
		/// </summary>
		readonly Dictionary<string, List<ContractSnapshot>> _contracts = new Dictionary<string, List<ContractSnapshot>>();
		readonly HashSet<string> _dirtyBoards = new HashSet<string>();
		readonly HashSet<string> _dirtyOwners = new HashSet<string>();

		/// <summary>
		/// Starts connecting at once. Null settings fall back to a default instance.
		/// </summary>
		public SpacetimeEconomyBackend(EconomyConnectionSettings settings)
		{
			_settings = settings ?? new EconomyConnectionSettings();
			Connect();
		}

		public EconomyBackendState State { get; private set; }
		public string Problem { get; private set; } = "";
		public bool IsPersistent => true;
		public string Description => "SpacetimeDB " + _settings.Database + " at " + _settings.Uri;

		public event Action<ContainerSnapshot> ContainerChanged;
		public event Action<ContainerId> ContainerRemoved;
		public event Action<PlayerKey, long> CreditsChanged;
		public event Action<PlayerKey> BlueprintsChanged;
		public event Action<string> OffersChanged;
		public event Action<ContractOwner> ContractsChanged;
		public event Action Reconnected;

		/// <summary>
		/// `Tick` moves `State` to `Ready` when this becomes true.
		/// </summary>
		bool Ready => _connected && _registered && _subscribed;

		// ---------- connection ----------

		void Connect()
		{
			// Reset so that a rebuilt connection has to pass registration and subscription again
			// before it counts as ready.
			_connected = _registered = _subscribed = false;
			_connectStarted = _clock.Elapsed.TotalSeconds;
			// Declared before assignment so the `OnConnectError` lambda, which receives no
			// connection, can compare the builder's own result with `_conn`.
			Bind.DbConnection conn = null;
			conn = Bind.DbConnection.Builder()
				.WithUri(_settings.Uri)
				.WithDatabaseName(_settings.Database)
				.WithToken(null)
				.WithConfirmedReads(true)
				.OnConnect((c, identity, token) => { if (c == _conn) OnConnected(); })
				.OnConnectError(e => { if (conn == _conn) Lost("could not connect: " + e?.Message); })
				.OnDisconnect((c, e) => { if (c == _conn) Lost(e != null ? "disconnected: " + e.Message : "disconnected"); })
				.Build();
			// Set after `Build`. Until this line no callback can match `_conn`, and after a later
			// `Connect` the old callbacks stop matching.
			_conn = conn;
			// Attaches the reducer and table handlers to this connection only.
			Hook(conn);
		}

		void OnConnected()
		{
			_connected = true;
			// Captured so that results arriving after a reconnect can tell they belong to an older
			// connection.
			var conn = _conn;
			// Register and send the item catalog before subscribing.
			Send(new Bind.Reducer.RegisterWorker(_settings.WorkerSecret ?? "", _settings.WorkerLabel ?? "")).Then(r =>
			{
				// A result from a connection that has since been replaced is ignored.
				if (conn != _conn) return;
				// Refusal goes through `Fail`, which disconnects and fails pending calls. Before
				// the first `Ready` this leaves the backend `Failed`.
				if (!r.Ok) { Fail("the store refused this worker (" + r + ")"); return; }
				_registered = true;
			});
			// Null `Items` counts as empty, and an empty catalog is not sent at all.
			var catalog = new List<Bind.ItemSize>();
			foreach (var a in _settings.Items ?? Array.Empty<ItemSize>())
				catalog.Add(new Bind.ItemSize(a.ItemId, a.Volume, a.Data));
			if (catalog.Count > 0)
				Send(new Bind.Reducer.DefineItems(catalog)).Then(r =>
				{ if (!r.Ok && conn == _conn) Fail("could not send the item catalog (" + r + ")"); });

			// When applied, the subscription sets `_subscribed` and marks every key dirty, so the
			// next `Flush` re-reads all rows. It also drops cached entries that the new data no
			// longer holds.
			conn.SubscriptionBuilder()
				.OnApplied(ctx => { if (conn != _conn) return; _subscribed = true; MarkAllDirty(); })
				.OnError((ctx, e) => { if (conn == _conn) Fail("subscription refused: " + e?.Message); })
				.Subscribe(new[]
				{ "SELECT * FROM worker_containers", "SELECT * FROM worker_items", "SELECT * FROM worker_wallets",
					"SELECT * FROM worker_blueprints", "SELECT * FROM worker_offers", "SELECT * FROM worker_contracts" });
		}

		/// <summary>
		/// Records the reason and fails every pending call. The state becomes `Failed` only before
		/// the first `Ready`, and this method schedules no reconnect itself.
		/// </summary>
		void Fail(string why)
		{
			Problem = why;
			if (!_everReady) State = EconomyBackendState.Failed;
			// Errors from disconnecting are swallowed so the pending calls below are still failed.
			try { if (_conn != null && _conn.IsActive) _conn.Disconnect(); } catch { }
			FailPending(EconomyError.Unavailable, why);
		}

		/// <summary>
		/// Fails pending work. Before the first `Ready` it is final (`Failed`, no retry). Later it
		/// becomes `Connecting` with a retry: a loss at t=20 s sets the deadline to 23 s, and a
		/// second loss before then keeps 23.
		/// </summary>
		void Lost(string why)
		{
			Problem = why;
			_connected = _registered = _subscribed = false;
			FailPending(EconomyError.Unavailable, why);
			if (!_everReady) { State = EconomyBackendState.Failed; return; }   // the initial attempt failed — use memory
			State = EconomyBackendState.Connecting;
			if (_reconnectAt < 0) _reconnectAt = _clock.Elapsed.TotalSeconds + ReconnectSeconds;
		}

		/// <summary>
		/// Results go to `_finished` and are not set here, so tasks still settle inside `Tick`.
		/// </summary>
		void FailPending(EconomyError error, string why)
		{
			foreach (var p in _pending)
				_finished.Add((p.Value, EconomyResult.Fail(error, why)));
			_pending.Clear();
		}

		// ---------- pump ----------

		public void Tick()
		{
			// After `Dispose` the pump does nothing, and `Flush` cannot run either.
			if (_disposed) return;
			// `FrameTick` runs connection and reducer callbacks synchronously here. Any exception
			// is treated as a lost connection.
			try { _conn?.FrameTick(); }
			catch (Exception e) { Lost("connection failed: " + e.Message); }

			var now = _clock.Elapsed.TotalSeconds;
			// Only the first attempt times out. With `Connect` at t=0 and no `Ready` by a `Tick`
			// at 10.2 s, `Fail` runs with "no answer from <uri> within 10 s", unless an earlier
			// problem text is already set, which is kept.
			if (State == EconomyBackendState.Connecting && !Ready && !_everReady && now - _connectStarted > ConnectTimeoutSeconds)
			{
				Problem = string.IsNullOrEmpty(Problem) ? $"no answer from {_settings.Uri} within {ConnectTimeoutSeconds:0} s" : Problem;
				Fail(Problem);
			}
			// Promotion happens once per readiness. `Reconnected` fires only when readiness
			// returns after an earlier `Ready`, and never on the first one.
			if (Ready && State != EconomyBackendState.Ready)
			{
				var wasReconnect = _everReady;
				State = EconomyBackendState.Ready;
				_everReady = true;
				Problem = "";
				if (wasReconnect) Reconnected?.Invoke();
			}
			// When the deadline passes, the old connection is closed with errors ignored and
			// replaced. Its late callbacks then fail the `_conn` identity checks.
			if (_reconnectAt >= 0 && now >= _reconnectAt)
			{
				_reconnectAt = -1;
				try { _conn?.Disconnect(); } catch { }
				Connect();
			}
			// The flush runs before tasks settle, so continuations below see the read copy as
			// updated by this call's messages.
			Flush();

			if (_finished.Count > 0)
			{
				// Copying first lets continuations that run inside `TrySetResult` change
				// `_finished` without disturbing this loop. Anything they add waits for the next
				// `Tick`.
				var batch = _finished.ToArray();
				_finished.Clear();
				foreach (var (tcs, r) in batch) tcs.TrySetResult(r);
			}
		}

		/// <summary>
		/// Settles every outstanding task right away on the calling thread, because no further
		/// `Tick` will run.
		/// </summary>
		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			FailPending(EconomyError.Unavailable, "the economy store was shut down");
			foreach (var (tcs, r) in _finished) tcs.TrySetResult(r);
			_finished.Clear();
			try { if (_conn != null && _conn.IsActive) _conn.Disconnect(); } catch { }
			// A null `_conn` makes `Send` fail immediately and makes `Flush` and `MarkAllDirty`
			// return early.
			_conn = null;
		}

		// ---------- the backend ----------

		Task<EconomyResult> Send<T>(T call) where T : Bind.Reducer, SpacetimeDB.IReducerArgs, new()
		{
			var tcs = new TaskCompletionSource<EconomyResult>();
			// This checks `_connected`, not `Ready`, so `RegisterWorker` and `DefineItems` can be
			// sent before registration and subscription finish. Otherwise the result is an
			// immediate `Unavailable` carrying the last problem text.
			if (_disposed || _conn == null || !_connected || !_conn.IsActive)
			{
				tcs.SetResult(EconomyResult.Fail(EconomyError.Unavailable, string.IsNullOrEmpty(Problem) ? "not connected" : Problem));
				return tcs.Task;
			}
			// The call is registered before it is sent. If the send throws, the entry is removed
			// and the task fails at once without waiting for `Tick`.
			_pending[call] = tcs;
			try { ((SpacetimeDB.IDbConnection)_conn).InternalCallReducer(call); }
			catch (Exception e) { _pending.Remove(call); tcs.SetResult(EconomyResult.Fail(EconomyError.Unavailable, e.Message)); }
			return tcs.Task;
		}

		/// <summary>
		/// Reducer events with no pending entry are ignored, such as those already failed by
		/// `FailPending`. The status decides the result: committed means success; a failure message
		/// is handed to `EconomyResult.Parse`; out of energy means `Unavailable`; anything else is
		/// `Internal` with the status text.
		/// </summary>
		void Complete(Bind.ReducerEventContext ctx)
		{
			var reducer = ctx.Event.Reducer;
			if (reducer == null || !_pending.TryGetValue(reducer, out var tcs)) return;
			_pending.Remove(reducer);
			var result = ctx.Event.Status switch
			{
				SpacetimeDB.Status.Committed _ => EconomyResult.Success,
				SpacetimeDB.Status.Failed(var message) => EconomyResult.Parse(message),
				SpacetimeDB.Status.OutOfEnergy _ => EconomyResult.Fail(EconomyError.Unavailable, "the database is out of energy"),
				_ => EconomyResult.Fail(EconomyError.Internal, ctx.Event.Status?.ToString() ?? "unknown"),
			};
			_finished.Add((tcs, result));
		}

		/// <summary>
		/// Every reducer handler routes to `Complete` and ignores its arguments, since the event
		/// carries the reducer object. Table handlers cover only inserts and deletes, and only mark
		/// keys dirty. The real reading happens in `Flush`.
		/// </summary>
		void Hook(Bind.DbConnection conn)
		{
			var reducers = conn.Reducers;
			reducers.OnRegisterWorker += (ctx, _, _) => Complete(ctx);
			reducers.OnSetWorkerSecret += (ctx, _) => Complete(ctx);
			reducers.OnDefineItems += (ctx, _) => Complete(ctx);
			reducers.OnWatchContainer += (ctx, _) => Complete(ctx);
			reducers.OnUnwatchContainer += (ctx, _) => Complete(ctx);
			reducers.OnWatchPlayer += (ctx, _) => Complete(ctx);
			reducers.OnUnwatchPlayer += (ctx, _) => Complete(ctx);
			reducers.OnEnsureContainer += (ctx, _, _, _, _, _) => Complete(ctx);
			reducers.OnDeleteContainer += (ctx, _, _, _) => Complete(ctx);
			reducers.OnGrantItems += (ctx, _, _) => Complete(ctx);
			reducers.OnRemoveItems += (ctx, _, _) => Complete(ctx);
			reducers.OnTransferItems += (ctx, _, _, _) => Complete(ctx);
			reducers.OnSellItems += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnBuyItems += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnSellLines += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnBuyBlueprint += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnAdjustCredits += (ctx, _, _, _) => Complete(ctx);
			reducers.OnLearnBlueprint += (ctx, _, _) => Complete(ctx);
			reducers.OnWatchBoard += (ctx, _) => Complete(ctx);
			reducers.OnUnwatchBoard += (ctx, _) => Complete(ctx);
			reducers.OnWatchContracts += (ctx, _) => Complete(ctx);
			reducers.OnUnwatchContracts += (ctx, _) => Complete(ctx);
			reducers.OnPostContractOffers += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnAcceptContract += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnAbandonContract += (ctx, _, _) => Complete(ctx);
			reducers.OnDeliverContract += (ctx, _, _, _, _, _) => Complete(ctx);
			reducers.OnMoveContracts += (ctx, _, _, _) => Complete(ctx);
			reducers.OnStockContainer += (ctx, _, _, _, _, _, _) => Complete(ctx);
			reducers.OnClearCamp += (ctx, _, _, _) => Complete(ctx);
			reducers.OnPlaceClaim += (ctx, _, _, _, _, _, _, _, _, _, _, _) => Complete(ctx);
			reducers.OnRemoveClaim += (ctx, _, _, _, _) => Complete(ctx);
			reducers.OnCheckBuild += (ctx, _, _, _, _, _) => Complete(ctx);
			reducers.OnCraft += (ctx, _, _, _, _, _, _, _) => Complete(ctx);
			reducers.OnCollapseContainer += (ctx, _, _, _) => Complete(ctx);
			reducers.OnExpandContainer += (ctx, _, _, _, _, _, _, _) => Complete(ctx);
			reducers.OnEquipGear += (ctx, _, _, _, _, _, _) => Complete(ctx);
			reducers.OnUnequipGear += (ctx, _, _, _, _) => Complete(ctx);

			var db = conn.Db;
			// Container rows and item rows both mark the container id, because a snapshot holds
			// the container row together with its stacks.
			db.WorkerContainers.OnInsert += (_, row) => _dirtyContainers.Add(row.Id);
			db.WorkerContainers.OnDelete += (_, row) => _dirtyContainers.Add(row.Id);
			db.WorkerItems.OnInsert += (_, row) => _dirtyContainers.Add(row.ContainerId);
			db.WorkerItems.OnDelete += (_, row) => _dirtyContainers.Add(row.ContainerId);
			db.WorkerWallets.OnInsert += (_, row) => _dirtyWallets.Add(row.OwnerKey);
			db.WorkerWallets.OnDelete += (_, row) => _dirtyWallets.Add(row.OwnerKey);
			db.WorkerBlueprints.OnInsert += (_, row) => _dirtyBlueprints.Add(row.OwnerKey);
			db.WorkerBlueprints.OnDelete += (_, row) => _dirtyBlueprints.Add(row.OwnerKey);
			db.WorkerOffers.OnInsert += (_, row) => _dirtyBoards.Add(row.BoardId);
			db.WorkerOffers.OnDelete += (_, row) => _dirtyBoards.Add(row.BoardId);
			db.WorkerContracts.OnInsert += (_, row) => _dirtyOwners.Add(row.OwnerKey);
			db.WorkerContracts.OnDelete += (_, row) => _dirtyOwners.Add(row.OwnerKey);
		}

		/// <summary>
		/// Null item id or metadata is sent as an empty string.
		/// </summary>
		static Bind.ItemAmount Map(ItemAmount a) => new Bind.ItemAmount(a.ItemId ?? "", a.Metadata ?? "", a.Quantity);

		/// <summary>
		/// A null list is sent as an empty list, whereas `OnConnected` skips sending an empty
		/// catalog.
		/// </summary>
		public Task<EconomyResult> DefineItems(IReadOnlyList<ItemSize> items)
		{
			var list = new List<Bind.ItemSize>();
			if (items != null) foreach (var i in items) list.Add(new Bind.ItemSize(i.ItemId, i.Volume, i.Data));
			return Send(new Bind.Reducer.DefineItems(list));
		}

		public Task<EconomyResult> EnsureContainer(ContainerId id, ContainerSpec spec) =>
			Send(new Bind.Reducer.EnsureContainer(id.Value, (Bind.ContainerKind)spec.Kind, spec.Owner.Value ?? "",
				spec.VolumeCapacity, spec.DataCapacity));

		/// <summary>
		/// A missing target is sent as 0, the same value `DeleteEmptyContainer` sends. Only the
		/// last flag tells the two calls apart.
		/// </summary>
		public Task<EconomyResult> DeleteContainer(ContainerId id, ContainerId? moveContentsTo) =>
			Send(new Bind.Reducer.DeleteContainer(id.Value, moveContentsTo.HasValue ? moveContentsTo.Value.Value : 0, false));

		public Task<EconomyResult> DeleteEmptyContainer(ContainerId id) =>
			Send(new Bind.Reducer.DeleteContainer(id.Value, 0, true));

		public Task<EconomyResult> Grant(ContainerId container, ItemAmount items) =>
			Send(new Bind.Reducer.GrantItems(container.Value, Map(items)));

		public Task<EconomyResult> Remove(ContainerId container, ItemAmount items) =>
			Send(new Bind.Reducer.RemoveItems(container.Value, Map(items)));

		public Task<EconomyResult> Transfer(ContainerId from, ContainerId to, IReadOnlyList<ItemAmount> items)
		{
			var list = new List<Bind.ItemAmount>();
			if (items != null) foreach (var i in items) list.Add(Map(i));
			return Send(new Bind.Reducer.TransferItems(from.Value, to.Value, list));
		}

		public Task<EconomyResult> Sell(ContainerId from, PlayerKey seller, ItemAmount items, long unitPrice) =>
			Send(new Bind.Reducer.SellItems(from.Value, seller.Value ?? "", Map(items), unitPrice));

		public Task<EconomyResult> Buy(PlayerKey buyer, ContainerId into, ItemAmount items, long unitPrice) =>
			Send(new Bind.Reducer.BuyItems(buyer.Value ?? "", into.Value, Map(items), unitPrice));

		public Task<EconomyResult> SellMany(ContainerId from, PlayerKey seller, IReadOnlyList<SaleLine> lines, string reason)
		{
			var list = new List<Bind.SaleLine>();
			if (lines != null)
				foreach (var l in lines)
					list.Add(new Bind.SaleLine(l.Items.ItemId ?? "", l.Items.Metadata ?? "", l.Items.Quantity, l.UnitPrice));
			return Send(new Bind.Reducer.SellLines(from.Value, seller.Value ?? "", list, reason ?? ""));
		}

		public Task<EconomyResult> BuyBlueprint(PlayerKey buyer, ContainerId into, string blueprintId, long price) =>
			Send(new Bind.Reducer.BuyBlueprint(buyer.Value ?? "", into.Value, blueprintId ?? "", price));

		/// <summary>
		/// `Credit` and `Debit` share `AdjustCredits`, and `Debit` negates the amount (`Debit` 50
		/// sends -50). A negative input is refused locally without any round trip.
		/// </summary>
		public Task<EconomyResult> Credit(PlayerKey player, long amount, string reason) =>
			amount < 0 ? Task.FromResult(EconomyResult.Fail(EconomyError.InvalidArgument, "negative amount"))
				: Send(new Bind.Reducer.AdjustCredits(player.Value ?? "", amount, reason ?? ""));
		public Task<EconomyResult> Debit(PlayerKey player, long amount, string reason) =>
			amount < 0 ? Task.FromResult(EconomyResult.Fail(EconomyError.InvalidArgument, "negative amount"))
				: Send(new Bind.Reducer.AdjustCredits(player.Value ?? "", -amount, reason ?? ""));

		public Task<EconomyResult> LearnBlueprint(PlayerKey player, string blueprintId) =>
			Send(new Bind.Reducer.LearnBlueprint(player.Value ?? "", blueprintId ?? ""));

		static Bind.ContractKind Map(ContractKind k) => (Bind.ContractKind)(int)k;

		public Task<EconomyResult> PostContractOffers(string boardId, IReadOnlyList<ContractTerms> candidates,
			int boardSize, long lifetimeSeconds)
		{
			var list = new List<Bind.ContractTerms>();
			if (candidates != null)
				foreach (var c in candidates)
					list.Add(new Bind.ContractTerms(Map(c.Kind), c.ItemId ?? "", c.Quantity,
						c.RewardCredits, c.RewardBlueprint ?? "", c.Target ?? ""));
			// A negative board size is clamped before the `uint` cast: -3 becomes 0, not a huge
			// value.
			return Send(new Bind.Reducer.PostContractOffers(boardId ?? "", list, (uint)Math.Max(0, boardSize), lifetimeSeconds));
		}

		/// <summary>
		/// `maxActive` is clamped the same way: below zero becomes 0.
		/// </summary>
		public Task<EconomyResult> AcceptContract(ulong offerId, ContractOwner owner, PlayerKey acceptedBy, int maxActive) =>
			Send(new Bind.Reducer.AcceptContract(offerId, owner.Value ?? "", acceptedBy.Value ?? "", (uint)Math.Max(0, maxActive)));

		public Task<EconomyResult> AbandonContract(ulong contractId, ContractOwner owner) =>
			Send(new Bind.Reducer.AbandonContract(contractId, owner.Value ?? ""));

		public Task<EconomyResult> DeliverContract(ulong contractId, ContractOwner owner,
			IReadOnlyList<ContractDelivery> deliveries, IReadOnlyList<PlayerKey> payees, ContainerId blueprintInto)
		{
			var dl = new List<Bind.ContractDelivery>();
			// Null delivery or payee lists are sent empty, and null payee keys become empty
			// strings.
			if (deliveries != null) foreach (var d in deliveries) dl.Add(new Bind.ContractDelivery(d.From.Value, d.Quantity));
			var pl = new List<string>();
			if (payees != null) foreach (var p in payees) pl.Add(p.Value ?? "");
			return Send(new Bind.Reducer.DeliverContract(contractId, owner.Value ?? "", dl, pl, blueprintInto.Value));
		}

		public Task<EconomyResult> MoveContracts(ContractOwner from, ContractOwner to, int maxActive) =>
			Send(new Bind.Reducer.MoveContracts(from.Value ?? "", to.Value ?? "", (uint)Math.Max(0, maxActive)));

		public Task<EconomyResult> StockContainer(ContainerId id, ContainerSpec spec, IReadOnlyList<ItemAmount> items)
		{
			var list = new List<Bind.ItemAmount>();
			if (items != null) foreach (var i in items) list.Add(Map(i));
			return Send(new Bind.Reducer.StockContainer(id.Value, (Bind.ContainerKind)spec.Kind, spec.Owner.Value ?? "",
				spec.VolumeCapacity, spec.DataCapacity, list));
		}

		public Task<EconomyResult> ClearCamp(string campId, string clearId, IReadOnlyList<CampCredit> credits)
		{
			// Each camp credit carries its own payee list, built the same way with nulls turned
			// into empty strings.
			var list = new List<Bind.CampCredit>();
			if (credits != null)
				foreach (var c in credits)
				{
					var payees = new List<string>();
					if (c.Payees != null) foreach (var p in c.Payees) payees.Add(p.Value ?? "");
					list.Add(new Bind.CampCredit(c.Owner.Value ?? "", payees, c.BlueprintInto.Value));
				}
			return Send(new Bind.Reducer.ClearCamp(campId ?? "", clearId ?? "", list));
		}

		public Task<EconomyResult> PlaceClaim(ClaimSpec claim, ContainerId takeFrom, ItemAmount cost) =>
			Send(new Bind.Reducer.PlaceClaim(claim.Id, (Bind.ClaimKind)claim.Kind, claim.Owner.Value ?? "", claim.Name ?? "",
				claim.Scope ?? "", claim.X, claim.Y, claim.Z, claim.Radius, takeFrom.Value, Map(cost)));

		public Task<EconomyResult> RemoveClaim(ulong claimId, PlayerKey owner, ContainerId returnTo, ItemAmount refund) =>
			Send(new Bind.Reducer.RemoveClaim(claimId, owner.Value ?? "", returnTo.Value, Map(refund)));

		public Task<EconomyResult> CheckBuild(string scope, float x, float z, float radius,
			IReadOnlyList<PlayerKey> builders)
		{
			var list = new List<string>();
			// Builders for which `IsNone` is true are left out. An all-none or null list sends an
			// empty list.
			if (builders != null) foreach (var b in builders) if (!b.IsNone) list.Add(b.Value);
			return Send(new Bind.Reducer.CheckBuild(scope ?? "", x, z, radius, list));
		}

		public Task<EconomyResult> Craft(ContainerId data, string blueprintId,
			ContainerId input, ContainerId output, IReadOnlyList<ItemAmount> inputs, IReadOnlyList<ItemAmount> outputs, uint times)
		{
			// Null input or output lists are sent empty.
			var inp = new List<Bind.ItemAmount>(); if (inputs != null) foreach (var i in inputs) inp.Add(Map(i));
			var outp = new List<Bind.ItemAmount>(); if (outputs != null) foreach (var o in outputs) outp.Add(Map(o));
			return Send(new Bind.Reducer.Craft(data.Value, blueprintId ?? "", input.Value, output.Value, inp, outp, times));
		}

		public Task<EconomyResult> CollapseContainer(ContainerId id, ContainerId into, ItemAmount item) =>
			Send(new Bind.Reducer.CollapseContainer(id.Value, into.Value, Map(item)));

		public Task<EconomyResult> ExpandContainer(ContainerId from, ItemAmount item, ContainerId id, ContainerSpec spec) =>
			Send(new Bind.Reducer.ExpandContainer(from.Value, Map(item), id.Value, (Bind.ContainerKind)spec.Kind, spec.Owner.Value ?? "",
				spec.VolumeCapacity, spec.DataCapacity));

		public Task<EconomyResult> EquipGear(ContainerId from, ContainerId gear, string itemId,
			ContainerId enlarge, ulong volumeBonus, ulong dataBonus) =>
			Send(new Bind.Reducer.EquipGear(from.Value, gear.Value, itemId ?? "", enlarge.Value, volumeBonus, dataBonus));

		public Task<EconomyResult> UnequipGear(ContainerId gear, ContainerId to, string itemId, ContainerId enlarged) =>
			Send(new Bind.Reducer.UnequipGear(gear.Value, to.Value, itemId ?? "", enlarged.Value));

		public Task<EconomyResult> SetWorkerSecret(string secret) =>
			Send(new Bind.Reducer.SetWorkerSecret(secret ?? ""));

		/// <summary>
		/// Watch calls only ask the database. The read copy fills later as the resulting rows
		/// arrive and are flushed.
		/// </summary>
		public Task<EconomyResult> Watch(ContainerId id) => Send(new Bind.Reducer.WatchContainer(id.Value));
		public Task<EconomyResult> Unwatch(ContainerId id) => Send(new Bind.Reducer.UnwatchContainer(id.Value));
		public Task<EconomyResult> WatchPlayer(PlayerKey player) => Send(new Bind.Reducer.WatchPlayer(player.Value ?? ""));
		public Task<EconomyResult> UnwatchPlayer(PlayerKey player) => Send(new Bind.Reducer.UnwatchPlayer(player.Value ?? ""));
		public Task<EconomyResult> WatchBoard(string boardId) => Send(new Bind.Reducer.WatchBoard(boardId ?? ""));
		public Task<EconomyResult> UnwatchBoard(string boardId) => Send(new Bind.Reducer.UnwatchBoard(boardId ?? ""));
		public Task<EconomyResult> WatchContracts(ContractOwner owner) => Send(new Bind.Reducer.WatchContracts(owner.Value ?? ""));
		public Task<EconomyResult> UnwatchContracts(ContractOwner owner) => Send(new Bind.Reducer.UnwatchContracts(owner.Value ?? ""));

		/// <summary>
		/// Returns a copy, so callers cannot change the cache. A null board id is looked up as the
		/// empty string.
		/// </summary>
		public IReadOnlyList<ContractOfferSnapshot> OffersOn(string boardId) =>
			_offers.TryGetValue(boardId ?? "", out var v) ? v.ToArray() : Array.Empty<ContractOfferSnapshot>();
		public IReadOnlyList<ContractSnapshot> ContractsOf(ContractOwner owner) =>
			_contracts.TryGetValue(owner.Value ?? "", out var v) ? v.ToArray() : Array.Empty<ContractSnapshot>();

		// ---------- the read copy ----------

		public bool TryGetContainer(ContainerId id, out ContainerSnapshot snapshot) => _containers.TryGetValue(id, out snapshot);
		/// <summary>
		/// False means no wallet row is known for the player, not a zero balance.
		/// </summary>
		public bool TryGetCredits(PlayerKey player, out long credits) => _credits.TryGetValue(player, out credits);
		public IReadOnlyCollection<string> BlueprintsOf(PlayerKey player) =>
			_blueprints.TryGetValue(player, out var v) ? v.ToArray() : Array.Empty<string>();

		/// <summary>Marks everything known and everything in the cache for a re-read, once the subscription is applied.</summary>
		void MarkAllDirty()
		{
			if (_conn == null) return;
			// Cached keys are marked as well as the rows now present, so an entry that vanished
			// from the database is removed on the next `Flush`.
			foreach (var id in _containers.Keys) _dirtyContainers.Add(id.Value);
			foreach (var row in _conn.Db.WorkerContainers.Iter()) _dirtyContainers.Add(row.Id);
			foreach (var p in _credits.Keys) _dirtyWallets.Add(p.Value);
			foreach (var row in _conn.Db.WorkerWallets.Iter()) _dirtyWallets.Add(row.OwnerKey);
			foreach (var p in _blueprints.Keys) _dirtyBlueprints.Add(p.Value);
			foreach (var row in _conn.Db.WorkerBlueprints.Iter()) _dirtyBlueprints.Add(row.OwnerKey);
			foreach (var b in _offers.Keys) _dirtyBoards.Add(b);
			foreach (var row in _conn.Db.WorkerOffers.Iter()) _dirtyBoards.Add(row.BoardId);
			foreach (var o in _contracts.Keys) _dirtyOwners.Add(o);
			foreach (var row in _conn.Db.WorkerContracts.Iter()) _dirtyOwners.Add(row.OwnerKey);
		}

		/// <summary>Re-reads the tables touched since the last pump. Only the read copy moves.</summary>
		void Flush()
		{
			// Before the subscription is applied nothing is read, and dirty keys wait for a later
			// pump.
			if (_conn == null || !_subscribed) return;
			var db = _conn.Db;

			// Scans the whole container and item tables once, keeping only dirty ids, so the cost
			// grows with table size rather than with the number of dirty keys.
			if (_dirtyContainers.Count > 0)
			{
				var containers = new Dictionary<ulong, Bind.Container>();
				foreach (var row in db.WorkerContainers.Iter())
					if (_dirtyContainers.Contains(row.Id)) containers[row.Id] = row;
				var stacks = new Dictionary<ulong, List<Bind.ItemStack>>();
				foreach (var row in db.WorkerItems.Iter())
					if (_dirtyContainers.Contains(row.ContainerId))
					{
						if (!stacks.TryGetValue(row.ContainerId, out var list)) stacks[row.ContainerId] = list = new List<Bind.ItemStack>();
						list.Add(row);
					}
				// Copied before clearing, so keys marked by event handlers during this loop are
				// kept for the next flush.
				var dirty = new List<ulong>(_dirtyContainers);
				_dirtyContainers.Clear();
				foreach (var value in dirty)
				{
					var id = new ContainerId(value);
					// No row means the container is gone. `ContainerRemoved` is raised only if it
					// was cached.
					if (!containers.TryGetValue(value, out var row))
					{
						if (_containers.Remove(id)) ContainerRemoved?.Invoke(id);
						continue;
					}
					var items = new List<ItemAmount>();
					if (stacks.TryGetValue(value, out var list))
					{
						// Stacks are sorted by stack id, so item order stays stable between
						// snapshots.
						list.Sort((a, b) => a.Id.CompareTo(b.Id));
						foreach (var s in list) items.Add(new ItemAmount(s.ItemId, s.Metadata, s.Quantity));
					}
					var snap = new ContainerSnapshot
					{
						Id = id, Kind = (ContainerKind)(byte)row.Kind, Owner = new PlayerKey(row.OwnerKey),
						VolumeCapacity = row.VolumeCapacity, DataCapacity = row.DataCapacity,
						UsedVolume = row.UsedVolume, UsedData = row.UsedData, Items = items,
					};
					_containers[id] = snap;
					// Raised for every dirty container that still exists, even if its content did
					// not change.
					ContainerChanged?.Invoke(snap);
				}
			}

			// An event is raised only when presence or value changes. Cached 100 with row 100
			// raises nothing. If the row is gone, the entry is removed and the event carries 0,
			// the default of `v`.
			if (_dirtyWallets.Count > 0)
			{
				var balances = new Dictionary<string, long>();
				foreach (var row in db.WorkerWallets.Iter())
					if (_dirtyWallets.Contains(row.OwnerKey)) balances[row.OwnerKey] = row.Credits;
				var keys = new List<string>(_dirtyWallets);
				_dirtyWallets.Clear();
				foreach (var k in keys)
				{
					var player = new PlayerKey(k);
					var had = balances.TryGetValue(k, out var v);
					var previous = _credits.TryGetValue(player, out var old);
					if (had) _credits[player] = v; else _credits.Remove(player);
					// An owner with none is a gap, not a zero balance.
					if (had != previous || v != old) CreditsChanged?.Invoke(player, v);
				}
			}

			// Blueprint lists are sorted ordinally. `BlueprintsChanged` is raised for every dirty
			// owner, whether or not the list changed.
			if (_dirtyBlueprints.Count > 0)
			{
				var known = new Dictionary<string, List<string>>();
				foreach (var row in db.WorkerBlueprints.Iter())
					if (_dirtyBlueprints.Contains(row.OwnerKey))
					{
						if (!known.TryGetValue(row.OwnerKey, out var list)) known[row.OwnerKey] = list = new List<string>();
						list.Add(row.BlueprintId);
					}
				var keys = new List<string>(_dirtyBlueprints);
				_dirtyBlueprints.Clear();
				foreach (var k in keys)
				{
					var player = new PlayerKey(k);
					if (known.TryGetValue(k, out var list))
					{
						list.Sort(StringComparer.Ordinal);
						_blueprints[player] = list;
					}
					else _blueprints.Remove(player);
					BlueprintsChanged?.Invoke(player);
				}
			}

			// Expiry is converted from microseconds to milliseconds by integer division, so
			// 5,000,999 µs becomes 5,000 ms and the sub-millisecond part is dropped.
			if (_dirtyBoards.Count > 0)
			{
				var offers = new Dictionary<string, List<ContractOfferSnapshot>>();
				foreach (var row in db.WorkerOffers.Iter())
					if (_dirtyBoards.Contains(row.BoardId))
					{
						if (!offers.TryGetValue(row.BoardId, out var list)) offers[row.BoardId] = list = new List<ContractOfferSnapshot>();
						list.Add(new ContractOfferSnapshot
						{
							Id = row.Id, BoardId = row.BoardId,
							Terms = new ContractTerms((ContractKind)(int)row.Kind, row.ItemId, row.Quantity,
								row.RewardCredits, row.RewardBlueprint, row.Target),
							ExpiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(row.ExpiresAtMicros / 1000).UtcDateTime,
						});
					}
				var keys = new List<string>(_dirtyBoards);
				_dirtyBoards.Clear();
				foreach (var k in keys)
				{
					if (offers.TryGetValue(k, out var list))
					{
						list.Sort((a, b) => a.Id.CompareTo(b.Id));
						_offers[k] = list;
					}
					else _offers.Remove(k);
					OffersChanged?.Invoke(k);
				}
			}

			// Contracts are grouped per owner key and sorted by id. `ContractsChanged` fires for
			// each dirty owner, including one whose last contract was removed.
			if (_dirtyOwners.Count > 0)
			{
				var contracts = new Dictionary<string, List<ContractSnapshot>>();
				foreach (var row in db.WorkerContracts.Iter())
					if (_dirtyOwners.Contains(row.OwnerKey))
					{
						if (!contracts.TryGetValue(row.OwnerKey, out var list)) contracts[row.OwnerKey] = list = new List<ContractSnapshot>();
						list.Add(new ContractSnapshot
						{
							Id = row.Id, Owner = new ContractOwner(row.OwnerKey), BoardId = row.BoardId,
							Terms = new ContractTerms((ContractKind)(int)row.Kind, row.ItemId, row.Quantity,
								row.RewardCredits, row.RewardBlueprint, row.Target),
							Progress = row.Progress, AcceptedBy = new PlayerKey(row.AcceptedBy),
						});
					}
				var keys = new List<string>(_dirtyOwners);
				_dirtyOwners.Clear();
				foreach (var k in keys)
				{
					if (contracts.TryGetValue(k, out var list))
					{
						list.Sort((a, b) => a.Id.CompareTo(b.Id));
						_contracts[k] = list;
					}
					else _contracts.Remove(k);
					ContractsChanged?.Invoke(new ContractOwner(k));
				}
			}
		}

		/// <summary>
		/// Compares by identity and hashes with `RuntimeHelpers.GetHashCode`, ignoring any `Equals`
		/// override on reducer types, so each `Send` keeps its own pending entry.
		/// </summary>
		sealed class ReferenceComparer : IEqualityComparer<Bind.Reducer>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();
			public bool Equals(Bind.Reducer a, Bind.Reducer b) => ReferenceEquals(a, b);
			public int GetHashCode(Bind.Reducer r) => RuntimeHelpers.GetHashCode(r);
		}
	}
}
