/*
 * Declares the contracts between game panels and the systems behind them: credential storage,
 * contract objectives, inventory moves, item sizes, the job board, sign-in and the vendor.
 * Commands such as Accept, Move, Sell and Begin return nothing. Their outcome comes back through
 * later reads of the model's properties, the Notice event, or events polled with TryDequeue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    public interface IAccountCredentialStore
    {
        string Load();
        void Save(string credential);
        void Clear();
    }

    public interface IContractObjective
    {
        Tellatia.Economy.ContractKind Kind { get; }
        string Title(ContractInfo contract);
        string Objective(ContractInfo contract);
        string ProgressText(ContractInfo contract);
        float Fraction(ContractInfo contract);
        bool TurnsInAtBoard { get; }
        /// <summary>
        /// Follows the Try pattern: scope and absolute are meaningful only when the call returns
        /// true.
        /// </summary>
        bool TryGetTarget(ContractInfo contract, PlayerController viewer, out string scope, out Vector3 absolute);
    }

    public interface IInventoryBackend
    {
        InventoryTarget Player { get; }
        void GetNearby(List<InventoryTarget> into);
        /// <summary>
        /// Moves stacks from a slot index of one target to a slot index of another; the stacks to
        /// move are passed explicitly.
        /// </summary>
        void Move(InventoryTarget from, int fromIndex, InventoryTarget to, int toIndex, IReadOnlyList<ItemStack> stacks);
        void Drop(InventoryTarget from, int fromIndex, IReadOnlyList<ItemStack> stacks);
        void TakeAll(InventoryTarget from);
        void Highlight(InventoryTarget target);
        /// <summary>
        /// Carries two strings and a toast kind for the panel to show.
        /// </summary>
        event Action<string, string, Tellatia.UI.ToastKind> Notice;
    }

    public interface IItemSizes
    {
        /// <summary>
        /// Gives both sizes at once, matching the Volume and Data item lists; by the Try pattern,
        /// false leaves no usable size.
        /// </summary>
        bool TryGetSize(string itemId, out long volume, out long data);
    }

    public interface IJobBoardModel
    {
        /// <summary>
        /// Nullable, so callers must handle the case where no credit value is present.
        /// </summary>
        long? Credits { get; }
        IReadOnlyList<ContractInfo> Offers { get; }
        bool OffersKnown { get; }
        IReadOnlyList<ContractInfo> Active { get; }
        bool InCrew { get; }
        int CrewSize { get; }
        int MaxActive { get; }
        int OnPad(string itemId);
        bool Busy { get; }
        void Accept(ulong offerId);
        void Deliver(ulong contractId);
        void Abandon(ulong contractId);
    }

    /// <summary>
    /// Disposable, so its owner must dispose of it. Tick advances the flow, and TryDequeue drains
    /// the events it produced.
    /// </summary>
    public interface ISignInFlow : IDisposable
    {
        string UserCode { get; }
        string LinkUrl { get; }
        string VerificationUrl { get; }
        bool CanResume { get; }
        void Begin();
        void Resume();
        void Cancel();
        bool OpenLink();
        void SignOut();
        void Tick();
        bool TryDequeue(out SignInEvent signInEvent);
    }

    public interface IVendorModel
    {
        VendorCatalog Catalog { get; }
        long? Credits { get; }
        IReadOnlyList<VendorSource> Sources { get; }
        bool Knows(string blueprintId);
        int InventoryCount(string itemId);
        bool Busy { get; }
        /// <summary>
        /// Names the source by its network id, not by an InventoryTarget.
        /// </summary>
        void Sell(ulong sourceNetId, IReadOnlyList<ItemStack> stacks);
        void Buy(string itemId);
    }
}
