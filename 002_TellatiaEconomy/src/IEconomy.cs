/*
 * Declares the contract for an economy service, split into three interfaces. One holds
 * asynchronous operations that each return an EconomyResult. One pairs synchronous lookups and
 * change events with asynchronous watch and unwatch calls. The third has a single Tick method.
 * IEconomy joins the three and adds persistence and description properties. IEconomyBackend
 * extends it with a connection state, a problem text, a reconnect event and disposal. Four of the
 * enums set byte as their underlying type, so each of their values fits in one byte.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tellatia.Economy
{
    public enum ClaimKind : byte
    {
        Outpost,
        Settlement
    }

    public enum ContainerKind : byte
    {
        Player,
        Crate,
        Pouch,
        Ship
    }

    public enum ContractKind : byte
    {
        Delivery,
        ClearCamp
    }

    /// <summary>
    /// None is the first member, so it takes the value zero and is what a default EconomyError
    /// holds.
    /// </summary>
    public enum EconomyError : byte
    {
        None,
        Unavailable,
        NotAuthorized,
        InvalidArgument,
        NoContainer,
        UnknownItem,
        NotEnoughItems,
        TooBig,
        NoDataStorage,
        NoSpace,
        NoDataSpace,
        InsufficientFunds,
        NotEmpty,
        Internal,
        NoContract,
        ContractLimit,
        ClaimOverlap,
        NotPermitted,
        NoClaim,
        NoBlueprint
    }

    /// <summary>
    /// Every member returns a Task of EconomyResult, so a caller awaits the call and reads the
    /// outcome from the result.
    /// </summary>
    public interface IEconomyStore
    {
        Task<EconomyResult> DefineItems( IReadOnlyList<ItemSize> items );

        Task<EconomyResult> EnsureContainer( ContainerId id, ContainerSpec spec );

        /// <summary>
        /// moveContentsTo is nullable, so a caller may pass null to name no destination for the
        /// contents.
        /// </summary>
        Task<EconomyResult> DeleteContainer( ContainerId id, ContainerId? moveContentsTo );

        Task<EconomyResult> DeleteEmptyContainer( ContainerId id );

        Task<EconomyResult> Grant( ContainerId container, ItemAmount items );

        Task<EconomyResult> Remove( ContainerId container, ItemAmount items );

        /// <summary>
        /// Unlike Grant and Remove, which take one ItemAmount, Transfer takes a list, so one call
        /// covers several item lines.
        /// </summary>
        Task<EconomyResult> Transfer( ContainerId from, ContainerId to, IReadOnlyList<ItemAmount> items );

        Task<EconomyResult> Sell( ContainerId from, PlayerKey seller, ItemAmount items, long unitPrice );

        Task<EconomyResult> Buy( PlayerKey buyer, ContainerId into, ItemAmount items, long unitPrice );

        Task<EconomyResult> SellMany( ContainerId from, PlayerKey seller, IReadOnlyList<SaleLine> lines, string reason );

        Task<EconomyResult> BuyBlueprint( PlayerKey buyer, ContainerId into, string blueprintId, long price );

        Task<EconomyResult> Credit( PlayerKey player, long amount, string reason );

        Task<EconomyResult> Debit( PlayerKey player, long amount, string reason );

        Task<EconomyResult> LearnBlueprint( PlayerKey player, string blueprintId );

        Task<EconomyResult> PostContractOffers( string boardId, IReadOnlyList<ContractTerms> candidates,
                                                int boardSize, long lifetimeSeconds );

        /// <summary>
        /// maxActive is passed by the caller on each call, so the limit on active contracts is not
        /// fixed by this interface.
        /// </summary>
        Task<EconomyResult> AcceptContract( ulong offerId, ContractOwner owner, PlayerKey acceptedBy, int maxActive );

        Task<EconomyResult> AbandonContract( ulong contractId, ContractOwner owner );

        Task<EconomyResult> DeliverContract( ulong contractId, ContractOwner owner, IReadOnlyList<ContractDelivery> deliveries,
                                             IReadOnlyList<PlayerKey> payees, ContainerId blueprintInto );

        Task<EconomyResult> MoveContracts( ContractOwner from, ContractOwner to, int maxActive );

        Task<EconomyResult> StockContainer( ContainerId id, ContainerSpec spec, IReadOnlyList<ItemAmount> items );

        Task<EconomyResult> ClearCamp( string campId, string clearId, IReadOnlyList<CampCredit> credits );

        Task<EconomyResult> PlaceClaim( ClaimSpec claim, ContainerId takeFrom, ItemAmount cost );

        Task<EconomyResult> RemoveClaim( ulong claimId, PlayerKey owner, ContainerId returnTo, ItemAmount refund );

        Task<EconomyResult> CheckBuild( string scope, float x, float z, float radius,
                                        IReadOnlyList<PlayerKey> builders );

        /// <summary>
        /// times is unsigned, so a negative count cannot be passed, though zero is not excluded by
        /// the type.
        /// </summary>
        Task<EconomyResult> Craft( ContainerId data, string blueprintId, ContainerId input, ContainerId output,
                                   IReadOnlyList<ItemAmount> inputs, IReadOnlyList<ItemAmount> outputs, uint times );

        Task<EconomyResult> CollapseContainer( ContainerId id, ContainerId into, ItemAmount item );

        Task<EconomyResult> ExpandContainer( ContainerId from, ItemAmount item, ContainerId id, ContainerSpec spec );

        Task<EconomyResult> EquipGear( ContainerId from, ContainerId gear, string itemId,
                                       ContainerId enlarge, ulong volumeBonus, ulong dataBonus );

        Task<EconomyResult> UnequipGear( ContainerId gear, ContainerId to, string itemId, ContainerId enlarged );
    }

    /// <summary>
    /// Lookups and BlueprintsOf return at once without a Task, while every watch and unwatch call
    /// is asynchronous.
    /// </summary>
    public interface IEconomyView
    {
        Task<EconomyResult> Watch( ContainerId id );

        Task<EconomyResult> Unwatch( ContainerId id );

        Task<EconomyResult> WatchPlayer( PlayerKey player );

        Task<EconomyResult> UnwatchPlayer( PlayerKey player );

        /// <summary>
        /// Follows the Try pattern: the bool reports whether a snapshot was found, and the out
        /// value is meaningful only when it is true.
        /// </summary>
        bool TryGetContainer( ContainerId id, out ContainerSnapshot snapshot );

        bool TryGetCredits( PlayerKey player, out long credits );

        IReadOnlyCollection<string> BlueprintsOf( PlayerKey player );

        event Action<ContainerSnapshot> ContainerChanged;

        event Action<ContainerId> ContainerRemoved;

        /// <summary>
        /// Carries both the player and the credit value, so a handler does not need to call
        /// TryGetCredits to read it.
        /// </summary>
        event Action<PlayerKey, long> CreditsChanged;

        event Action<PlayerKey> BlueprintsChanged;

        Task<EconomyResult> WatchBoard( string boardId );

        Task<EconomyResult> UnwatchBoard( string boardId );

        Task<EconomyResult> WatchContracts( ContractOwner owner );

        Task<EconomyResult> UnwatchContracts( ContractOwner owner );

        IReadOnlyList<ContractOfferSnapshot> OffersOn( string boardId );

        IReadOnlyList<ContractSnapshot> ContractsOf( ContractOwner owner );

        event Action<string> OffersChanged;

        event Action<ContractOwner> ContractsChanged;
    }

    /// <summary>
    /// Any IEconomy exposes all members of IEconomyStore, IEconomyView and IEconomyPump through one
    /// reference.
    /// </summary>
    public interface IEconomy : IEconomyStore, IEconomyView, IEconomyPump
    {
        bool IsPersistent { get; }

        string Description { get; }
    }

    /// <summary>
    /// No underlying type is given here, unlike the other enums, so it uses int; Connecting is
    /// first, so it is the default value.
    /// </summary>
    public enum EconomyBackendState
    {
        Connecting,
        Ready,
        Failed,
    }

    /// <summary>
    /// Inheriting IDisposable makes the holder of a backend responsible for disposing it.
    /// </summary>
    public interface IEconomyBackend : IEconomy, IDisposable
    {
        EconomyBackendState State { get; }

        string Problem { get; }

        event Action Reconnected;
    }

    public interface IEconomyPump
    {
        /// <summary>
        /// Takes no arguments and returns nothing, so any work it does shows up only through state
        /// or events.
        /// </summary>
        void Tick();
    }
}
