// The connection layer of the client bindings (DbConnection, its tables, reducers and contexts), which the
// bindings' generator writes beside the other files here; it was missing, so it is written by hand in their style.

#nullable enable

using System;
using System.Collections.Generic;
using SpacetimeDB;

namespace Tellatia.Economy.Spacetime.Bindings
{
    /// <summary>
    /// Connects the generic client connection to this module: the base class asks it for event
    /// contexts and hands it every reducer result through Dispatch, and it exposes the table
    /// handles as Db and the reducer events as Reducers.
    /// </summary>
    public sealed class DbConnection : DbConnectionBase
    {
        /// <summary>
        /// Set in the constructor and not in an initializer, because RemoteTables needs this
        /// connection and a field initializer cannot refer to this.
        /// </summary>
        public readonly RemoteTables Db;
        /// <summary>
        /// One instance for the connection's lifetime, so handlers attached to its events stay in
        /// place across all dispatched reducer results.
        /// </summary>
        public readonly RemoteReducers Reducers = new();

        public DbConnection()
        {
            Db = new RemoteTables(this);
        }

        /// <summary>
        /// Returns a builder typed to DbConnection, so the connection it builds is this class and
        /// not the base.
        /// </summary>
        public static DbConnectionBuilder<DbConnection> Builder() => new();

        /// <summary>
        /// Each call returns a new builder bound to this connection; subscriptions made through it
        /// use this connection's tables.
        /// </summary>
        public SubscriptionBuilder SubscriptionBuilder() => new(this);

        /// <summary>
        /// EventContext has no members, so every table event gets a fresh, empty context.
        /// </summary>
        protected override object MakeEventContext() => new EventContext();

        /// <summary>
        /// The cast throws InvalidCastException for any IReducerArgs that is not a Reducer;
        /// otherwise the status and reducer are wrapped in a ReducerEvent and a
        /// ReducerEventContext, and Invoke raises the matching event synchronously.
        /// </summary>
        protected override void Dispatch(Status status, IReducerArgs reducer) =>
            Reducers.Invoke(new ReducerEventContext(new ReducerEvent<Reducer>(status, (Reducer)reducer)));
    }

    /// <summary>
    /// Holds one handle per server table, each created with this connection and the table's name.
    /// </summary>
    public sealed class RemoteTables
    {
        public readonly RemoteTableHandle<EventContext, Container> WorkerContainers;
        public readonly RemoteTableHandle<EventContext, ItemStack> WorkerItems;
        public readonly RemoteTableHandle<EventContext, Wallet> WorkerWallets;
        public readonly RemoteTableHandle<EventContext, KnownBlueprint> WorkerBlueprints;
        public readonly RemoteTableHandle<EventContext, ContractOffer> WorkerOffers;
        public readonly RemoteTableHandle<EventContext, Contract> WorkerContracts;

        internal RemoteTables(DbConnection conn)
        {
            // Each handle is bound to the table by this string, so the name has to match the
            // server table exactly or the handle never matches any rows.
            WorkerContainers = new(conn, "worker_containers");
            WorkerItems = new(conn, "worker_items");
            WorkerWallets = new(conn, "worker_wallets");
            WorkerBlueprints = new(conn, "worker_blueprints");
            WorkerOffers = new(conn, "worker_offers");
            WorkerContracts = new(conn, "worker_contracts");
        }
    }

    /// <summary>
    /// Exposes one event per reducer; each event's parameters follow the order in which Invoke
    /// unpacks that reducer's fields.
    /// </summary>
    public sealed class RemoteReducers
    {
        /// <summary>
        /// All events are nullable: with no handler attached, Invoke skips them and nothing
        /// happens.
        /// </summary>
        public event Action<ReducerEventContext, ulong, string>? OnAbandonContract;
        public event Action<ReducerEventContext, ulong, string, string, uint>? OnAcceptContract;
        public event Action<ReducerEventContext, string, long, string>? OnAdjustCredits;
        public event Action<ReducerEventContext, string, ulong, string, long>? OnBuyBlueprint;
        public event Action<ReducerEventContext, string, ulong, ItemAmount, long>? OnBuyItems;
        public event Action<ReducerEventContext, string, float, float, float, List<string>>? OnCheckBuild;
        public event Action<ReducerEventContext, string, string, List<CampCredit>>? OnClearCamp;
        public event Action<ReducerEventContext, ulong, ulong, ItemAmount>? OnCollapseContainer;
        public event Action<ReducerEventContext, ulong, string, ulong, ulong, List<ItemAmount>, List<ItemAmount>, uint>? OnCraft;
        public event Action<ReducerEventContext, List<ItemSize>>? OnDefineItems;
        public event Action<ReducerEventContext, ulong, ulong, bool>? OnDeleteContainer;
        public event Action<ReducerEventContext, ulong, string, List<ContractDelivery>, List<string>, ulong>? OnDeliverContract;
        public event Action<ReducerEventContext, ulong, ContainerKind, string, ulong, ulong>? OnEnsureContainer;
        public event Action<ReducerEventContext, ulong, ulong, string, ulong, ulong, ulong>? OnEquipGear;
        public event Action<ReducerEventContext, ulong, ItemAmount, ulong, ContainerKind, string, ulong, ulong>? OnExpandContainer;
        public event Action<ReducerEventContext, ulong, ItemAmount>? OnGrantItems;
        public event Action<ReducerEventContext, string, string>? OnLearnBlueprint;
        public event Action<ReducerEventContext, string, string, uint>? OnMoveContracts;
        public event Action<ReducerEventContext, ulong, ClaimKind, string, string, string, float, float, float, float, ulong, ItemAmount>? OnPlaceClaim;
        public event Action<ReducerEventContext, string, List<ContractTerms>, uint, long>? OnPostContractOffers;
        public event Action<ReducerEventContext, string, string>? OnRegisterWorker;
        public event Action<ReducerEventContext, ulong, string, ulong, ItemAmount>? OnRemoveClaim;
        public event Action<ReducerEventContext, ulong, ItemAmount>? OnRemoveItems;
        public event Action<ReducerEventContext, ulong, string, ItemAmount, long>? OnSellItems;
        public event Action<ReducerEventContext, ulong, string, List<SaleLine>, string>? OnSellLines;
        public event Action<ReducerEventContext, string>? OnSetWorkerSecret;
        public event Action<ReducerEventContext, ulong, ContainerKind, string, ulong, ulong, List<ItemAmount>>? OnStockContainer;
        public event Action<ReducerEventContext, ulong, ulong, List<ItemAmount>>? OnTransferItems;
        public event Action<ReducerEventContext, ulong, ulong, string, ulong>? OnUnequipGear;
        public event Action<ReducerEventContext, string>? OnUnwatchBoard;
        public event Action<ReducerEventContext, ulong>? OnUnwatchContainer;
        public event Action<ReducerEventContext, string>? OnUnwatchContracts;
        public event Action<ReducerEventContext, string>? OnUnwatchPlayer;
        public event Action<ReducerEventContext, string>? OnWatchBoard;
        public event Action<ReducerEventContext, ulong>? OnWatchContainer;
        public event Action<ReducerEventContext, string>? OnWatchContracts;
        public event Action<ReducerEventContext, string>? OnWatchPlayer;

        /// <summary>
        /// Matches the runtime variant of the reducer and raises only that event, with the
        /// reducer's fields unpacked as arguments. There is no default case, so a variant not
        /// listed raises nothing. Handlers run in subscription order on the caller's thread, and an
        /// exception from a handler leaves Invoke and therefore Dispatch.
        /// </summary>
        internal void Invoke(ReducerEventContext ctx)
        {
            // Each case matches one nested variant type of Reducer; variants are distinct types,
            // so at most one case runs.
            switch (ctx.Event.Reducer)
            {
                case Reducer.AbandonContract r: OnAbandonContract?.Invoke(ctx, r.ContractId, r.OwnerKey); break;
                case Reducer.AcceptContract r: OnAcceptContract?.Invoke(ctx, r.OfferId, r.OwnerKey, r.AcceptedBy, r.MaxActive); break;
                case Reducer.AdjustCredits r: OnAdjustCredits?.Invoke(ctx, r.OwnerKey, r.Delta, r.Reason); break;
                case Reducer.BuyBlueprint r: OnBuyBlueprint?.Invoke(ctx, r.BuyerKey, r.IntoContainer, r.BlueprintId, r.Price); break;
                case Reducer.BuyItems r: OnBuyItems?.Invoke(ctx, r.BuyerKey, r.IntoContainer, r.Items, r.UnitPrice); break;
                case Reducer.CheckBuild r: OnCheckBuild?.Invoke(ctx, r.Scope, r.X, r.Z, r.Radius, r.Builders); break;
                case Reducer.ClearCamp r: OnClearCamp?.Invoke(ctx, r.CampId, r.ClearId, r.Credits); break;
                case Reducer.CollapseContainer r: OnCollapseContainer?.Invoke(ctx, r.Id, r.IntoContainer, r.Item); break;
                // Craft's arguments follow its fields: data container, blueprint, input and output
                // containers, inputs, outputs, then Times.
                case Reducer.Craft r: OnCraft?.Invoke(ctx, r.DataContainer, r.BlueprintId, r.InputContainer, r.OutputContainer, r.Inputs, r.Outputs, r.Times); break;
                case Reducer.DefineItems r: OnDefineItems?.Invoke(ctx, r.Items); break;
                case Reducer.DeleteContainer r: OnDeleteContainer?.Invoke(ctx, r.Id, r.MoveTo, r.OnlyIfEmpty); break;
                case Reducer.DeliverContract r: OnDeliverContract?.Invoke(ctx, r.ContractId, r.OwnerKey, r.Deliveries, r.Payees, r.BlueprintInto); break;
                case Reducer.EnsureContainer r: OnEnsureContainer?.Invoke(ctx, r.Id, r.Kind, r.OwnerKey, r.VolumeCapacity, r.DataCapacity); break;
                case Reducer.EquipGear r: OnEquipGear?.Invoke(ctx, r.FromContainer, r.GearContainer, r.ItemId, r.EnlargeContainer, r.VolumeBonus, r.DataBonus); break;
                case Reducer.ExpandContainer r: OnExpandContainer?.Invoke(ctx, r.FromContainer, r.Item, r.Id, r.Kind, r.OwnerKey, r.VolumeCapacity, r.DataCapacity); break;
                case Reducer.GrantItems r: OnGrantItems?.Invoke(ctx, r.ContainerId, r.Items); break;
                case Reducer.LearnBlueprint r: OnLearnBlueprint?.Invoke(ctx, r.OwnerKey, r.BlueprintId); break;
                case Reducer.MoveContracts r: OnMoveContracts?.Invoke(ctx, r.FromOwner, r.ToOwner, r.MaxActive); break;
                // PlaceClaim passes the most arguments of any event: position as X, Y, Z, then
                // Radius, TakeFrom and Cost, in that order.
                case Reducer.PlaceClaim r: OnPlaceClaim?.Invoke(ctx, r.Id, r.Kind, r.OwnerKey, r.Name, r.Scope, r.X, r.Y, r.Z, r.Radius, r.TakeFrom, r.Cost); break;
                case Reducer.PostContractOffers r: OnPostContractOffers?.Invoke(ctx, r.BoardId, r.Candidates, r.BoardSize, r.LifetimeSeconds); break;
                case Reducer.RegisterWorker r: OnRegisterWorker?.Invoke(ctx, r.Secret, r.Label); break;
                case Reducer.RemoveClaim r: OnRemoveClaim?.Invoke(ctx, r.Id, r.OwnerKey, r.ReturnTo, r.Refund); break;
                case Reducer.RemoveItems r: OnRemoveItems?.Invoke(ctx, r.ContainerId, r.Items); break;
                case Reducer.SellItems r: OnSellItems?.Invoke(ctx, r.FromContainer, r.SellerKey, r.Items, r.UnitPrice); break;
                case Reducer.SellLines r: OnSellLines?.Invoke(ctx, r.FromContainer, r.SellerKey, r.Lines, r.Reason); break;
                case Reducer.SetWorkerSecret r: OnSetWorkerSecret?.Invoke(ctx, r.Secret); break;
                case Reducer.StockContainer r: OnStockContainer?.Invoke(ctx, r.Id, r.Kind, r.OwnerKey, r.VolumeCapacity, r.DataCapacity, r.Items); break;
                case Reducer.TransferItems r: OnTransferItems?.Invoke(ctx, r.FromContainer, r.ToContainer, r.Items); break;
                case Reducer.UnequipGear r: OnUnequipGear?.Invoke(ctx, r.GearContainer, r.ToContainer, r.ItemId, r.EnlargedContainer); break;
                case Reducer.UnwatchBoard r: OnUnwatchBoard?.Invoke(ctx, r.BoardId); break;
                case Reducer.UnwatchContainer r: OnUnwatchContainer?.Invoke(ctx, r.ContainerId); break;
                case Reducer.UnwatchContracts r: OnUnwatchContracts?.Invoke(ctx, r.OwnerKey); break;
                case Reducer.UnwatchPlayer r: OnUnwatchPlayer?.Invoke(ctx, r.OwnerKey); break;
                case Reducer.WatchBoard r: OnWatchBoard?.Invoke(ctx, r.BoardId); break;
                case Reducer.WatchContainer r: OnWatchContainer?.Invoke(ctx, r.ContainerId); break;
                case Reducer.WatchContracts r: OnWatchContracts?.Invoke(ctx, r.OwnerKey); break;
                case Reducer.WatchPlayer r: OnWatchPlayer?.Invoke(ctx, r.OwnerKey); break;
            }
        }
    }

    /// <summary>
    /// Has no members.
    /// </summary>
    public sealed class RemoteProcedures
    {
    }

    /// <summary>
    /// Has no members; every table callback receives one of these from MakeEventContext.
    /// </summary>
    public sealed class EventContext
    {
    }

    /// <summary>
    /// Carries the ReducerEvent to the handlers of RemoteReducers; its constructor is internal, so
    /// only this assembly creates these contexts.
    /// </summary>
    public sealed class ReducerEventContext
    {
        /// <summary>
        /// Holds the status given to Dispatch together with the reducer variant, the same object
        /// whose fields Invoke unpacks.
        /// </summary>
        public readonly ReducerEvent<Reducer> Event;

        internal ReducerEventContext(ReducerEvent<Reducer> reducerEvent)
        {
            Event = reducerEvent;
        }
    }

    /// <summary>
    /// Has no members; the subscription builder creates one for each error callback.
    /// </summary>
    public sealed class ErrorContext
    {
    }

    /// <summary>
    /// Has no members; the subscription builder creates one for each subscription callback.
    /// </summary>
    public sealed class SubscriptionEventContext
    {
    }

    /// <summary>
    /// Hands the base two factories, so a new context is created for each subscription or error
    /// callback and none is shared between them.
    /// </summary>
    public sealed class SubscriptionBuilder : SubscriptionBuilderBase<SubscriptionEventContext, ErrorContext>
    {
        internal SubscriptionBuilder(DbConnection conn) : base(conn, () => new SubscriptionEventContext(), () => new ErrorContext())
        {
        }
    }
}
