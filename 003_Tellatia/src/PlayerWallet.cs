using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The mirror of one player's economy: their credits and the blueprints they have bought, on their
    /// own handoff-stable entity, synced with proximity interest. The server pushes its truth (from the
    /// economy router's changes for this player) into this entity, and every client reads it: a panel
    /// on another machine shows the true wallet.
    ///
    /// Follows its player across cell handoff: the owner and the data travel in the handover state, so
    /// the same wallet keeps showing wherever the player walks.
    ///
    /// Only the side with authority watches the economy and writes, and only on the server. A
    /// reconnecting player gets a fresh, empty wallet until the server pushes again.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed partial class PlayerWallet : NetworkBehaviour
    {
        /// <summary>
        /// The first byte of the handover blob. ReadHandoverState ignores a blob with any other
        /// value and keeps the owner and data it had, so change this whenever the handover layout
        /// changes.
        /// </summary>
        const byte HandoverVersion = 1;

        // Class-scoped, so it survives scene reloads; reset on subsystem registration for when domain reload is off.
        public static event Action<PlayerWallet> AnyChanged;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => AnyChanged = null;

        readonly List<string> _blueprints = new List<string>();

        PlayerKey _owner;
        bool _watching;
        long _credits;

        /// <summary>Raised when this wallet's data changes on this client.</summary>
        public event Action<PlayerWallet> Changed;

        /// <summary>The player whose economy this mirrors; the server watches the economy router for
        /// it. Changing it moves the watch to the new player.</summary>
        public PlayerKey Owner
        {
            get => _owner;
            set
            {
                // Assigning the same owner again returns here, so the watch is not torn down and
                // set up again.
                if (_owner.Equals(value))
                    return;

                // Read this before StopWatching, because StopWatching clears _watching. Without it
                // the watch would not resume for the new owner.
                bool wasWatching = _watching;
                // This runs while _owner still holds the old player, so UnwatchPlayer releases the
                // old player and not the new one.
                if (wasWatching)
                    StopWatching();

                _owner = value;

                // StartWatching still returns early for a none owner or off the server, so setting
                // the owner to none only stops the watch.
                if (wasWatching || (IsSpawned && HasAuthority))
                    StartWatching();
            }
        }

        // The mirrored data, on every client.
        public long Credits => _credits;
        public IReadOnlyList<string> Blueprints => _blueprints;
        public bool Known { get; private set; }
        public bool Knows(string blueprintId) => _blueprints.Contains(blueprintId);

        // --- server: pull truth off the economy router and push on change ---

        public override void OnGainedAuthority() => StartWatching();

        public override void OnLostAuthority() => StopWatching();

        public override void OnNetworkDespawn()
        {
            StopWatching();
            Known = false; // a client that re-acquires starts fresh until the server pushes again
        }

        // Scene objects can be destroyed outside a normal despawn.
        void OnDestroy() => StopWatching();

        void StartWatching()
        {
            // The _watching flag keeps the router handlers from being added twice. On a client,
            // nothing is watched.
            if (_watching || _owner.IsNone || !NebulaRuntime.IsServer)
                return;

            _watching = true;
            var router = EconomyService.Router;
            router.CreditsChanged += OnCredits;
            router.BlueprintsChanged += OnBlueprints;
            router.Attached += Refresh; // a late-started router still delivers
            router.WatchPlayer(_owner);
            // Pull the current values right away rather than waiting for the router's next change.
            Refresh();
        }

        void StopWatching()
        {
            // Despawn and OnDestroy can both reach here, so a second call does nothing.
            if (!_watching)
                return;

            _watching = false;
            var router = EconomyService.Router;
            router.CreditsChanged -= OnCredits;
            router.BlueprintsChanged -= OnBlueprints;
            router.Attached -= Refresh;
            router.UnwatchPlayer(_owner);
        }

        void Refresh()
        {
            // When the view has no credits for the owner, the mirrored credits stay as they were.
            if (EconomyService.View.TryGetCredits(_owner, out long credits))
                OnCredits(_owner, credits);

            OnBlueprints(_owner);
        }

        void OnCredits(PlayerKey player, long credits)
        {
            // Router events carry any player's key, so only this owner's changes count. An
            // unchanged value marks nothing dirty and raises nothing.
            if (!player.Equals(_owner) || credits == _credits)
                return;

            _credits = credits;
            Dirty();
        }

        void Dirty()
        {
            // Off the network or without authority, only the local events fire.
            if (IsSpawned && HasAuthority)
                MarkSyncDirty();

            Raise();
        }

        void Raise()
        {
            Changed?.Invoke(this);
            AnyChanged?.Invoke(this);
        }

        // --- sync state (credits + the blueprint list, proximity-interested) ---

        public override bool HasSyncState => true;
        public override SyncAudience SyncAudience => SyncAudience.Interested;

        public override void WriteSyncState(NetworkWriter writer, bool full)
        {
            writer.WriteLong(_credits);
            // The count is capped at 65,535 and the loop writes the same number of strings, so the
            // reader stays aligned. With 70,000 blueprints, the first 65,535 are sent.
            ushort count = (ushort)Math.Min(_blueprints.Count, ushort.MaxValue);
            writer.WriteUShort(count);

            for (int i = 0; i < _blueprints.Count && i < ushort.MaxValue; i++)
                writer.WriteString(_blueprints[i]);
        }

        public override void ReadSyncState(NetworkReader reader, uint tick, bool full)
        {
            _credits = reader.ReadLong();
            int n = reader.ReadUShort();
            _blueprints.Clear();

            for (int i = 0; i < n; i++)
                _blueprints.Add(reader.ReadString() ?? "");

            // Known becomes true only after a full read. Clearing and despawn set it back, which
            // lets a panel tell "not yet received" apart from zero credits.
            Known = true;
            Raise();
        }

        public override void OnSyncStateCleared()
        {
            _credits = 0;
            _blueprints.Clear();
            Known = false;
            Raise();
        }

        // --- handoff ---

        public override void WriteHandoverState(NetworkWriter writer)
        {
            writer.WriteByte(HandoverVersion);
            writer.WriteString(_owner.Value ?? "");
            // Layout: version byte, owner string, then the sync state. ReadHandoverState parses
            // the sync part inline, so the two must stay in step.
            WriteSyncState(writer, full: true);
        }

        public override void ReadHandoverState(NetworkReader reader)
        {
            if (reader.ReadByte() != HandoverVersion)
                return;

            // This neither raises Changed nor marks Known, and it starts no watch.
            _owner = new PlayerKey(reader.ReadString() ?? "");
            _credits = reader.ReadLong();
            int n = reader.ReadUShort();
            _blueprints.Clear();

            for (int i = 0; i < n; i++)
                _blueprints.Add(reader.ReadString() ?? "");
        }
    }
}
