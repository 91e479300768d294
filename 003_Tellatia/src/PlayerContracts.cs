using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A player's job-board state: the one list the panel's jobs section reads.
    ///
    /// <para><b>The list is the host's.</b> The host watches the player's contracts in the store
    /// (<c>EconomyRouter.WatchContracts</c>), recomputes the list when they change, and sends it to
    /// the owning player as owner-scoped sync state. While <see cref="Known"/> is false nothing has
    /// been published yet.</para>
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class PlayerContracts : NetworkBehaviour
    {
        // --- The one state -------------------------------------------------------------------------

        const byte HandoverVersion = 1;

        /// <summary>The most contracts the list carries.</summary>
        public const int MaxSynced = 8;

        /// <summary>
        /// On the host this is the list computed from the store. On the owner it is the list last
        /// received.
        /// </summary>
        readonly List<ContractInfo> _active = new List<ContractInfo>();
        PlayerController _pawn;

        /// <summary>True once a list has been received at least once.</summary>
        public bool Known { get; private set; }

        /// <summary>Bumps on every change — the panel reads the position and recomputes when it moves.</summary>
        public int Revision { get; private set; }

        /// <summary>The player's active jobs.</summary>
        public IReadOnlyList<ContractInfo> Active => _active;

        /// <summary>The contract owner currently watched.</summary>
        public ContractOwner Owner => _owner;

        public event Action<PlayerContracts> Changed;

        /// <summary>Any bridge's state changed, on any peer.</summary>
        public static event Action<PlayerContracts> AnyChanged;

        // The static event can hold objects from before a domain reload; its keeper is gone now.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => AnyChanged = null;

        /// <summary>The job with this id the player owns, or null.</summary>
        public ContractInfo Find(ulong id)
        {
            foreach (var contract in _active)
                if (contract.Id == id) return contract;
            return null;
        }

        /// <summary>The player this bridge sits on.</summary>
        PlayerController Pawn => _pawn != null ? _pawn : _pawn = GetComponent<PlayerController>();

        /// <summary>The contract owner this pawn acts as: its wallet's owner and its crew. Default, not
        /// null, without a wallet.</summary>
        public ContractOwner CurrentOwner()
        {
            var pawn = Pawn;
            var wallet = pawn != null ? pawn.Wallet : null;
            // Without a wallet or wallet owner the result is default. StartWatching then waits and
            // Update tries again.
            if (wallet == null || wallet.Owner.IsNone) return default;
            return ContractOwner.For(wallet.Owner, pawn.CrewId.Value);
        }

        // --- Lifecycle: the host starts publishing ---------------------------------------------

        public override void OnGainedAuthority() => StartWatching();
        public override void OnLostAuthority() => StopWatching();
        /// <summary>
        /// A despawn also forgets that a list was ever received.
        /// </summary>
        public override void OnNetworkDespawn() { StopWatching(); Known = false; }
        void OnDestroy() => StopWatching();

        /// <summary>Starts watching once possible, and follows the owner changing.</summary>
        void Update()
        {
            // Only the server-side copy with authority watches the store. Other peers only read
            // the sync state.
            if (!IsSpawned || !HasAuthority || !NebulaRuntime.IsServer) return;
            if (!_watching) { StartWatching(); return; }
            var owner = CurrentOwner();
            // A change of wallet owner or crew moves the watch to the new owner.
            if (!owner.Equals(_owner)) Rewatch(owner);
        }

        void StartWatching()
        {
            if (_watching || !NebulaRuntime.IsServer) return;
            var owner = CurrentOwner();
            if (owner.IsNone) return; // Update re-tries
            _watching = true;
            var router = EconomyService.Router;
            // Attached also triggers Refresh, so after the store attaches or reconnects the list
            // is recomputed from the new store.
            router.ContractsChanged += OnContracts;
            router.Attached += Refresh;
            _owner = owner;
            router.WatchContracts(_owner);
            Refresh();
        }

        void StopWatching()
        {
            if (!_watching) return;
            _watching = false;
            var router = EconomyService.Router;
            router.ContractsChanged -= OnContracts;
            router.Attached -= Refresh;
            // _owner is left as it was, so a later StartWatching recomputes it.
            router.UnwatchContracts(_owner);
        }

        void Rewatch(ContractOwner owner)
        {
            var router = EconomyService.Router;
            NebulaLog.Info($"[contracts] {Pawn.PlayerName.Value}'s contracts are now {owner}'s (were {_owner}'s)");
            router.UnwatchContracts(_owner);
            _owner = owner;
            // Owning nothing publishes the empty list, not a stale owner's list.
            if (!owner.IsNone) router.WatchContracts(owner);
            Refresh();
        }

        ContractOwner _owner;
        bool _watching;

        void OnContracts(ContractOwner owner)
        {
            // The router raises for every watched owner, so changes for other players are ignored.
            if (owner.Equals(_owner)) Refresh();
        }

        /// <summary>
        /// Recompute from the store's answer and notify if the list changed.
        /// </summary>
        void Refresh()
        {
            var active = _owner.IsNone ? Array.Empty<ContractSnapshot>() : EconomyService.View.ContractsOf(_owner);

            var list = new List<ContractInfo>();
            foreach (var contract in active)
                if (list.Count < MaxSynced) list.Add(ContractInfo.From(contract));

            bool same = list.Count == _active.Count;
            // The lists are compared in order, so a reordered list counts as a change.
            for (int i = 0; same && i < list.Count; i++) same = list[i].SameAs(_active[i]);
            if (same) return;

            _active.Clear();
            _active.AddRange(list);
            // Only the authoritative spawned copy marks sync dirty. Local listeners are still
            // told.
            if (IsSpawned && HasAuthority) MarkSyncDirty();
            Raise();
        }

        void Raise()
        {
            Revision++;
            Changed?.Invoke(this);
            AnyChanged?.Invoke(this);
        }

        // --- The wire: owner-scoped state sync ---------------------------------------------------
        //
        // The list goes out whole as one sync state to its owner whenever it changed.

        public override bool HasSyncState => true;
        public override SyncAudience SyncAudience => SyncAudience.Owner;
        /// <summary>Full = baseline (a late joiner); delta = a changed list.</summary>
        public override void WriteSyncState(NetworkWriter writer, bool full)
        {
            // The count is capped at MaxSynced (8), so it always fits in the one count byte.
            int count = Math.Min(_active.Count, MaxSynced);
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++) _active[i].Write(writer);
        }

        public override void ReadSyncState(NetworkReader reader, uint tick, bool full)
        {
            ReadList(reader);
            // Any received list, even an empty one, marks the state as known.
            Known = true;
            Raise();
        }

        /// <summary>Reads one list into the display state (full replace).</summary>
        void ReadList(NetworkReader reader)
        {
            // The count is capped at MaxSynced, as on the writing side.
            int count = Math.Min((int)reader.ReadByte(), MaxSynced);
            _active.Clear();
            for (int i = 0; i < count; i++) _active.Add(ContractInfo.Read(reader));
        }

        /// <summary>The sync state was cleared: the list is dropped and is unknown again.</summary>
        public override void OnSyncStateCleared()
        {
            _active.Clear();
            Known = false;
            Raise();
        }

        /// <summary>
        /// The handover state: a version byte followed by the same list the sync state carries.
        /// </summary>
        public override void WriteHandoverState(NetworkWriter writer)
        {
            writer.WriteByte(HandoverVersion);
            // The same full list follows the version byte.
            WriteSyncState(writer, true);
        }

        public override void ReadHandoverState(NetworkReader reader)
        {
            // A handover with another version byte leaves the current list as it is.
            if (reader.ReadByte() != HandoverVersion) return;
            // Unlike ReadSyncState, this neither sets Known nor raises Changed.
            ReadList(reader);
        }
    }
}
