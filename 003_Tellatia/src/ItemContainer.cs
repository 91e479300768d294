/*
 * Keeps the item compartments of a networked entity in step with containers in an economy store.
 * On the server that has authority, each compartment gets a store container id, and the store is
 * asked to create, watch and mirror that container. Store snapshots arrive through
 * ApplyStoreSnapshot and are written into local ItemStorage instances. Add, Remove and Transfer
 * first check locally how much fits, then ask the store to grant, remove or move that amount; none
 * of them edits the local storage directly. Stack changes are queued as per-stack deltas, which
 * WriteSyncState sends to nearby clients or to the owner; a full snapshot is sent whenever ids,
 * capacities or bindings change. Persistence keeps only the container id, while a handover carries
 * the id, owner, contents and bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class ItemContainer : NetworkBehaviour
    {
        public const string GearName = "Gear";

        public const string FabricatorDataName = "Fabricator data";

        public const string FabricatorInputName = "Fabricator input";

        public const string FabricatorOutputName = "Fabricator output";

        public const string InventoryName = "Inventory";

        public const string CrateContentsName = "Contents";

        /// <summary>
        /// Greatest distance in world units from a player's eye to this container's collider that
        /// InReachOf and InReach accept.
        /// </summary>
        public const float Reach = 4f;

        /// <summary>
        /// Extra distance a caller can pass as the slack argument of InReachOf.
        /// </summary>
        public const float ReachSlack = 1f;

        /// <summary>
        /// Hysteresis for the nearby sync audience: a client joins within 5 units and only leaves
        /// beyond 6. This keeps a player standing near the edge from flickering in and out.
        /// </summary>
        public const float AudienceJoin = 5f;

        public const float AudienceLeave = 6f;

        public const uint AudienceRefreshTicks = 15;

        /// <summary>
        /// Format written by WritePersistentState. A version 1 record held contents and is read
        /// only so they can be logged and dropped.
        /// </summary>
        public const byte PersistVersion = 2;
        /// <summary>
        /// Version 3 adds the bindings section at the end. ReadHandoverState also accepts version
        /// 2, which has no bindings section.
        /// </summary>
        private const byte HandoverVersion = 3;

        /// <summary>
        /// First byte of every sync payload, telling the reader whether per-stack counts or a full
        /// snapshot follow.
        /// </summary>
        private const byte SyncDelta = 0;
        private const byte SyncFull = 1;

        /// <summary>
        /// Registry of spawned containers, filled in OnNetworkSpawn and emptied on despawn or
        /// destroy. InReach scans it.
        /// </summary>
        public static readonly List<ItemContainer> All = new List<ItemContainer>();
        /// <summary>
        /// Store ids this component has watched and mirrored. DetachFromStore and Unbind use it to
        /// undo exactly that.
        /// </summary>
        private readonly List<ContainerId> _watched = new List<ContainerId>();

        /// <summary>
        /// A store container borrowed by a Bound compartment, with the spec that sets that
        /// compartment's capacity.
        /// </summary>
        private readonly struct Binding
        {
            public readonly ContainerId Id;
            public readonly ContainerSpec Spec;
            public Binding(ContainerId id, ContainerSpec spec) { Id = id; Spec = spec; }
        }
        /// <summary>
        /// Keyed by compartment index. Only indexes whose Compartment is marked Bound are ever
        /// stored here.
        /// </summary>
        private readonly Dictionary<int, Binding> _bindings = new Dictionary<int, Binding>();

        [Serializable]
        public sealed class Compartment
        {
            [Tooltip("Stable name: saves find the compartment by it.")]
            public string Name = InventoryName;

            [Tooltip("What players call it in messages (\"Too big for this {noun}\"), in natural case.")]
            public string Noun = "inventory";

            [Tooltip("Volume capacity in m³.")] [Min(0f)] public float Volume = 0.5f;

            [Tooltip("Data storage in MB.")] [Min(0f)] public float DataStorage = 50f;

            [Tooltip("Bound: empty and unused until a worker binds it to a store container for a while (a Fabricator's sub-container the player is using, HVR-17). Its capacity then comes from the binding.")]
            public bool Bound;
        }

        /// <summary>
        /// Build reads this array once, and the storages keep its length and order afterwards.
        /// IsBoundCompartment, SpecOf and NounOf still read the live array.
        /// </summary>
        [Tooltip("The compartments, in order. Index 0 is the main one (the inventory, a crate's contents).")]
        public Compartment[] Compartments = { new Compartment() };

        /// <summary>
        /// Built lazily by the Storages getter or in Awake, whichever runs first.
        /// </summary>
        private ItemStorage[] _storages;
        /// <summary>
        /// True while contents are written from a network sync or a handover. It stops the storage
        /// events from queuing deltas or marking sync dirty.
        /// </summary>
        private bool _applying;

        /// <summary>
        /// Store id of compartment 0. The other unbound compartments derive their ids from it.
        /// </summary>
        private ContainerId _containerId;
        private PlayerKey _owner;
        /// <summary>
        /// True between AttachToStore and the next DetachFromStore. It makes both calls idempotent.
        /// </summary>
        private bool _attached;

        /// <summary>
        /// Stacks touched since the last send, as (compartment index, item id, metadata). Because
        /// it is a set, many changes to one stack produce a single delta carrying the current
        /// count.
        /// </summary>
        private readonly HashSet<(byte, string, string)> _pending = new HashSet<(byte, string, string)>();
        /// <summary>
        /// Forces the next WriteSyncState to send a full snapshot, which is needed because deltas
        /// cannot carry ids or capacities.
        /// </summary>
        private bool _pendingFull;

        /// <summary>
        /// Client ids currently inside the nearby audience. Membership decides whether the join or
        /// the leave distance applies.
        /// </summary>
        private readonly HashSet<ulong> _audience = new HashSet<ulong>();

        /// <summary>
        /// Set on a client once a full snapshot has been read. It is cleared on despawn and when
        /// the sync state is cleared.
        /// </summary>
        private bool _received;

        public ContainerId ContainerId => _containerId;

        public PlayerKey Owner => _owner;

        /// <summary>
        /// Compartment 0 uses the container id itself. Other unbound compartments use
        /// EconomyIds.Compartment(id, storage name), and bound ones use their current binding. None
        /// is returned for an out-of-range index, for a container without an id, or for a bound
        /// compartment that has no binding.
        /// </summary>
        public ContainerId ContainerIdOf(int index)
        {
            if (_containerId.IsNone || index < 0 || index >= CompartmentCount)
                return ContainerId.None;
            if (IsBoundCompartment(index))
                return _bindings.TryGetValue(index, out var b) ? b.Id : ContainerId.None;
            return index == 0 ? _containerId : EconomyIds.Compartment(_containerId, Storage(index).Name);
        }

        /// <summary>
        /// Tells whether the compartment is declared Bound in the inspector; IsBound tells whether
        /// it currently has a binding.
        /// </summary>
        public bool IsBoundCompartment(int index)
            => Compartments != null && index >= 0 && index < Compartments.Length && Compartments[index].Bound;

        public bool IsBound(int index) => _bindings.ContainsKey(index);

        /// <summary>
        /// Server only, and ignored for compartments not declared Bound. Binding the same id again
        /// does nothing, while a different id is unbound first, which empties the compartment. The
        /// capacity is then taken from the spec. The store side (ensure, watch, mirror) is done now
        /// only if the container is attached; otherwise AttachToStore picks the binding up later
        /// through ContainerIdOf.
        /// </summary>
        public void Bind(int index, ContainerId id, ContainerSpec spec)
        {
            if (!IsBoundCompartment(index) || id.IsNone || !NebulaRuntime.IsServer) return;
            if (_bindings.TryGetValue(index, out var existing) && existing.Id == id) return;
            Unbind(index);
            _bindings[index] = new Binding(id, spec);
            Storage(index).SetCapacity(EconomyUnits.ToCubicCentimetres(spec.VolumeCapacity), (long)spec.DataCapacity);
            // A capacity change cannot be expressed as a per-stack delta, so clients need a full
            // snapshot.
            if (IsSpawned && HasAuthority) { _pendingFull = true; MarkSyncDirty(); }
            if (!_attached) return;
            var economy = EconomyService.Current;
            var what = name;
            economy.EnsureContainer(id, spec).Then(r =>
            {
                if (!r.Ok) NebulaLog.Warn($"[inventory] {what}: the store could not create {id}: {r}");
            });
            economy.Watch(id);
            _watched.Add(id);
            EconomyService.Mirror(id, this, index);
        }

        /// <summary>
        /// The store container itself is kept; only this component's watch and mirror are released.
        /// The local compartment is then emptied and its capacity set to zero, so an unbound
        /// compartment holds nothing.
        /// </summary>
        public void Unbind(int index)
        {
            if (!_bindings.TryGetValue(index, out var binding)) return;
            _bindings.Remove(index);
            if (_watched.Remove(binding.Id))
            {
                EconomyService.Unmirror(binding.Id, this);
                // The id stays watched while another container still mirrors it, for example a
                // second container bound to the same store container.
                if (!EconomyService.IsMirrored(binding.Id)) EconomyService.Current.Unwatch(binding.Id);
            }
            var storage = Storage(index);
            storage.Apply(System.Array.Empty<ItemStack>());
            storage.SetCapacity(0L, 0L);
            if (IsSpawned && HasAuthority) { _pendingFull = true; MarkSyncDirty(); }
        }

        /// <summary>
        /// The count and each index are written as single bytes. A null owner is written as an
        /// empty string.
        /// </summary>
        private void WriteBindings(NetworkWriter writer)
        {
            writer.WriteByte((byte)_bindings.Count);
            foreach (var kv in _bindings)
            {
                writer.WriteByte((byte)kv.Key);
                writer.WriteULong(kv.Value.Id.Value);
                writer.WriteByte((byte)kv.Value.Spec.Kind);
                writer.WriteString(kv.Value.Spec.Owner.Value ?? "");
                writer.WriteULong(kv.Value.Spec.VolumeCapacity);
                writer.WriteULong(kv.Value.Spec.DataCapacity);
            }
        }

        /// <summary>
        /// Replaces all bindings. Every entry is read in full so the stream stays aligned, but
        /// entries for an index that is not a bound compartment here, or that have a None id, are
        /// dropped.
        /// </summary>
        private void ReadBindings(NetworkReader reader)
        {
            _bindings.Clear();
            int count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadByte();
                var id = new ContainerId(reader.ReadULong());
                var kind = (ContainerKind)reader.ReadByte();
                var owner = new PlayerKey(reader.ReadString() ?? "");
                ulong volume = reader.ReadULong();
                ulong data = reader.ReadULong();
                if (IsBoundCompartment(index) && !id.IsNone)
                    _bindings[index] = new Binding(id, new ContainerSpec(kind, owner, volume, data));
            }
        }

        /// <summary>
        /// Checked in order: a PlayerController makes it a player inventory, an ItemPouch makes it
        /// a pouch, and anything else is a crate. SpecOf sends this kind to the store.
        /// </summary>
        public ContainerKind Kind =>
            IsPersonal ? ContainerKind.Player
            : GetComponent<ItemPouch>() != null ? ContainerKind.Pouch
            : ContainerKind.Crate;

        /// <summary>
        /// A non-None owner is stored even when the id is unchanged. A new id detaches from the old
        /// store containers first, so they stop being watched. The container then reattaches if it
        /// was attached before or if it is spawned with authority. Sync and persistence are both
        /// marked dirty because both carry the id.
        /// </summary>
        public void AssignContainerId(ContainerId id, PlayerKey owner = default)
        {
            if (!owner.IsNone) _owner = owner;
            if (id == _containerId) return;
            bool wasAttached = _attached;
            if (wasAttached) DetachFromStore();
            _containerId = id;
            if (IsSpawned && HasAuthority)
            {
                _pendingFull = true;
                MarkSyncDirty();
                MarkPersistDirty();
            }
            if (wasAttached || (IsSpawned && HasAuthority)) AttachToStore();
        }

        /// <summary>
        /// A bound compartment returns its binding's spec. Otherwise the capacity comes from the
        /// inspector values converted to item units, or from the storage's current capacity when
        /// there is no Compartment entry. Negative data is clamped to zero, and only a personal
        /// inventory names an owner.
        /// </summary>
        private ContainerSpec SpecOf(int index)
        {
            if (_bindings.TryGetValue(index, out var bound)) return bound.Spec;
            var c = Compartments != null && index >= 0 && index < Compartments.Length ? Compartments[index] : null;
            long volume = c != null ? ItemUnits.FromCubicMetres(c.Volume) : Storage(index).VolumeCapacity;
            long data = c != null ? ItemUnits.FromMegabytes(c.DataStorage) : Storage(index).DataCapacity;
            return new ContainerSpec(Kind, IsPersonal ? _owner : default,
                EconomyUnits.CapacityFromCubicCentimetres(volume), (ulong)Math.Max(0L, data));
        }

        /// <summary>
        /// On first authority without an id, a random one is made and marked for persistence, so
        /// later loads keep the same store containers. A personal inventory logs a warning because
        /// it then starts out empty.
        /// </summary>
        public override void OnGainedAuthority()
        {
            if (_containerId.IsNone)
            {
                if (IsPersonal)
                    NebulaLog.Warn($"[inventory] {name} has no inventory id (spawned without a player identity): it gets a new, empty one");
                _containerId = EconomyIds.NewRandom();
                _pendingFull = true;
                MarkPersistDirty();
            }
            AttachToStore();
        }

        /// <summary>
        /// The id and the local contents are kept; only the store watches and mirrors are released.
        /// </summary>
        public override void OnLostAuthority() => DetachFromStore();

        /// <summary>
        /// Server only. For each compartment with an id it asks the store to create the container
        /// if missing, watches it, and registers a mirror with its index. A failed create is only
        /// logged; the id is still watched. Bound compartments without a binding are skipped
        /// because their id is None.
        /// </summary>
        public void AttachToStore()
        {
            if (!NebulaRuntime.IsServer || _containerId.IsNone) return;
            if (_attached) return;
            _attached = true;
            var economy = EconomyService.Current;
            for (int index = 0; index < CompartmentCount; index++)
            {
                var id = ContainerIdOf(index);
                if (id.IsNone) continue;
                economy.EnsureContainer(id, SpecOf(index)).Then(r =>
                {
                    if (!r.Ok) NebulaLog.Warn($"[inventory] {name}: the store could not create {id}: {r}");
                });
                economy.Watch(id);
                _watched.Add(id);
                EconomyService.Mirror(id, this, index);
            }
        }

        /// <summary>
        /// For each watched id, the mirror is removed and the id is unwatched only if no other
        /// mirror remains. Bindings stay in place, so a later AttachToStore restores them.
        /// </summary>
        public void DetachFromStore()
        {
            if (!_attached) return;
            _attached = false;
            foreach (var id in _watched)
            {
                EconomyService.Unmirror(id, this);
                if (!EconomyService.IsMirrored(id)) EconomyService.Current.Unwatch(id);
            }
            _watched.Clear();
        }

        /// <summary>
        /// Fills the local compartments from snapshots the store view already holds, without
        /// waiting for a change notification. Compartments without an id or without a snapshot keep
        /// their current contents.
        /// </summary>
        public void PrimeFromStore()
        {
            for (int index = 0; index < CompartmentCount; index++)
            {
                if (ContainerIdOf(index).IsNone
                    || !EconomyService.View.TryGetContainer(ContainerIdOf(index), out var snapshot))
                    continue;
                ApplyStoreSnapshot(index, snapshot);
            }
        }

        /// <summary>
        /// Capacities are converted from store units, with data capped at long.MaxValue and
        /// quantities above int.MaxValue clamped. Apply runs without _applying set, so its stack
        /// events queue deltas; this is how store changes reach clients. A capacity change also
        /// forces a full snapshot.
        /// </summary>
        internal void ApplyStoreSnapshot(int index, ContainerSnapshot snapshot)
        {
            var storage = Storage(index);
            if (storage == null || snapshot == null) return;
            long volume = EconomyUnits.ToCubicCentimetres(snapshot.VolumeCapacity);
            long data = (long)Math.Min((ulong)long.MaxValue, snapshot.DataCapacity);
            if (volume != storage.VolumeCapacity || data != storage.DataCapacity)
            {
                storage.SetCapacity(volume, data);
                if (IsSpawned && HasAuthority) { _pendingFull = true; MarkSyncDirty(); }
            }
            var stacks = new List<ItemStack>(snapshot.Items.Count);
            foreach (var amount in snapshot.Items)
                stacks.Add(new ItemStack(amount.ItemId, amount.Metadata,
                    (int)Math.Min(int.MaxValue, amount.Quantity)));
            storage.Apply(stacks);
        }

        /// <summary>
        /// Deletes the store containers of every compartment this container owns, leaving out bound
        /// ones. Contents are optionally moved to another container. done is called once, after the
        /// last reply, with the first failure or with Success. The container detaches only when
        /// every delete succeeded.
        /// </summary>
        public void DeleteFromStore(ContainerId moveContentsTo, Action<EconomyResult> done)
        {
            if (_containerId.IsNone) { done?.Invoke(EconomyResult.Success); return; }
            var store = EconomyService.Store;
            var compartments = new List<ContainerId>();
            for (int index = 0; index < CompartmentCount; index++)
                if (!ContainerIdOf(index).IsNone && !IsBoundCompartment(index)) compartments.Add(ContainerIdOf(index));
            if (compartments.Count == 0) { done?.Invoke(EconomyResult.Success); return; }
            int left = compartments.Count;
            EconomyResult first = EconomyResult.Success;
            foreach (var id in compartments)
                store.DeleteContainer(id, moveContentsTo.IsNone ? null : moveContentsTo).Then(r =>
                {
                    if (!r.Ok && first.Ok) first = r;
                    if (--left == 0)
                    {
                        if (first.Ok) DetachFromStore();
                        done?.Invoke(first);
                    }
                });
        }

        /// <summary>
        /// Only the main compartment is deleted, and only if the store finds it empty. On success
        /// the container detaches.
        /// </summary>
        public void DeleteIfEmptyFromStore(Action<EconomyResult> done)
        {
            if (_containerId.IsNone) { done?.Invoke(EconomyResult.Success); return; }
            EconomyService.Store.DeleteEmptyContainer(ContainerIdOf(0)).Then(r =>
            {
                if (r.Ok) DetachFromStore();
                done?.Invoke(r);
            });
        }

        /// <summary>
        /// Grants only what fits locally. For example, count 10 with room for 6 grants 6 and
        /// reports the storage's shortfall reason; with room for none, the store is never called.
        /// If the store refuses, done gets 0 and the refusal mapped from the store result.
        /// </summary>
        public void AddAsync(int index, string itemId, int count, string metadata, Action<int, ItemRefusal> done)
        {
            var storage = Storage(index);
            var id = ContainerIdOf(index);
            if (storage == null || id.IsNone || !NebulaRuntime.IsServer)
            {
                done?.Invoke(0, ItemRefusal.Unavailable);
                return;
            }
            if (count <= 0) { done?.Invoke(0, ItemRefusal.InvalidCount); return; }
            // Null metadata is treated as the empty string throughout, so both spellings address
            // the same stack.
            int fits = storage.FitCount(itemId, metadata ?? "", out var shortfall);
            int amount = Math.Min(count, fits);
            var why = amount < count ? shortfall : ItemRefusal.None;
            if (amount <= 0) { done?.Invoke(0, why); return; }
            EconomyService.Store.Grant(id, new ItemAmount(itemId, metadata ?? "", (uint)amount)).Then(r =>
            {
                // The this != null test uses Unity's destroyed-object check, because the reply can
                // come after the component is gone.
                if (!r.Ok) NebulaLog.Warn($"[inventory] {(this != null ? name : "a container")}: the store refused {amount} x {itemId}: {r}");
                done?.Invoke(r.Ok ? amount : 0, r.Ok ? why : EconomyService.RefusalOf(r));
            });
        }

        /// <summary>
        /// The amount is capped at the local count; asking for 5 while holding 3 removes 3. Any
        /// missing precondition reports 0 without a reason.
        /// </summary>
        public void RemoveAsync(int index, string itemId, int count, string metadata, Action<int> done)
        {
            var storage = Storage(index);
            var id = ContainerIdOf(index);
            int amount = storage != null ? Math.Min(count, storage.Count(itemId, metadata ?? "")) : 0;
            if (id.IsNone || amount <= 0 || !NebulaRuntime.IsServer) { done?.Invoke(0); return; }
            EconomyService.Store.Remove(id, new ItemAmount(itemId, metadata ?? "", (uint)amount)).Then(r =>
            {
                if (!r.Ok) NebulaLog.Warn($"[inventory] {(this != null ? name : "a container")}: the store refused removing {amount} x {itemId}: {r}");
                done?.Invoke(r.Ok ? amount : 0);
            });
        }

        /// <summary>
        /// Returns the planned result at once. The store's answer is only logged, so a later
        /// refusal does not reach the caller.
        /// </summary>
        public static ItemTransfer Transfer(ItemContainer from, int fromIndex, ItemContainer to, int toIndex,
            string itemId, string metadata, int count)
            => TransferAsync(from, fromIndex, to, toIndex, itemId, metadata, count, null);

        /// <summary>
        /// After Check, ItemStorage.Plan works out how much can move, and only that amount is sent
        /// in one store transfer. The plan is returned before the store answers; done later gets
        /// the plan on success or a refusal for the full requested count.
        /// </summary>
        public static ItemTransfer TransferAsync(ItemContainer from, int fromIndex, ItemContainer to, int toIndex,
            string itemId, string metadata, int count, Action<ItemTransfer> done)
        {
            metadata = metadata ?? "";
            var refused = Check(from, fromIndex, to, toIndex, count);
            if (refused != ItemRefusal.None) return Finish(ItemTransfer.Refused(count, refused), done);
            var plan = ItemStorage.Plan(from.Storage(fromIndex), to.Storage(toIndex), itemId, metadata, count);
            // Nothing can move, so no store call is made and the plan is the final result.
            if (plan.Moved <= 0) return Finish(plan, done);
            var what = new[] { new ItemAmount(itemId, metadata, (uint)plan.Moved) };
            var names = $"{from.name} to {to.name}";
            EconomyService.Store.Transfer(from.ContainerIdOf(fromIndex), to.ContainerIdOf(toIndex),
                what).Then(r =>
                {
                    if (r.Ok) NebulaLog.Info($"[inventory] moved {plan.Moved} x {itemId} from {names}");
                    else NebulaLog.Info($"[inventory] move of {plan.Moved} x {itemId} from {names} refused by the store: {r}");
                    done?.Invoke(r.Ok ? plan : ItemTransfer.Refused(count, EconomyService.RefusalOf(r)));
                });
            return plan;
        }

        /// <summary>
        /// Requested is the sum of the stack counts, with negatives counted as zero. PlanAll fills
        /// moved with one entry per stack and names the item that fell short. Stacks with a
        /// positive planned amount go to the store in a single transfer. done gets shortItem on
        /// success or when nothing moved, and the first sent item when the store refuses.
        /// </summary>
        public static void TransferMany(ItemContainer from, int fromIndex, ItemContainer to, int toIndex,
            IReadOnlyList<ItemStack> stacks, Action<ItemTransfer, string> done)
        {
            int requested = 0;
            if (stacks != null) foreach (var stack in stacks) requested += Math.Max(0, stack.Count);
            var refused = Check(from, fromIndex, to, toIndex, requested);
            if (refused != ItemRefusal.None)
            {
                done?.Invoke(ItemTransfer.Refused(requested, refused), stacks != null && stacks.Count > 0 ? stacks[0].ItemId : "");
                return;
            }
            var moved = new List<int>();
            var plan = ItemStorage.PlanAll(from.Storage(fromIndex), to.Storage(toIndex), stacks, moved, out var shortItem);
            var what = new List<ItemAmount>();
            for (int i = 0; i < stacks.Count; i++)
                if (moved[i] > 0) what.Add(new ItemAmount(stacks[i].ItemId, stacks[i].Metadata, (uint)moved[i]));
            if (what.Count == 0) { done?.Invoke(plan, shortItem); return; }
            var names = $"{from.name} to {to.name}";
            EconomyService.Store.Transfer(from.ContainerIdOf(fromIndex), to.ContainerIdOf(toIndex), what).Then(r =>
            {
                if (r.Ok) NebulaLog.Info("[inventory] moved " + string.Join(", ", what) + " from " + names);
                else NebulaLog.Info($"[inventory] move of {string.Join(", ", what)} from {names} refused by the store: {r}");
                done?.Invoke(r.Ok ? plan : ItemTransfer.Refused(plan.Requested, EconomyService.RefusalOf(r)),
                    r.Ok ? shortItem : what[0].ItemId);
            });
        }

        /// <summary>
        /// The check order decides which reason is reported: count first, then missing storage,
        /// then moving within one compartment, then not being the server, then a missing store id.
        /// </summary>
        private static ItemRefusal Check(ItemContainer from, int fromIndex, ItemContainer to, int toIndex,
            int count)
        {
            if (count <= 0) return ItemRefusal.InvalidCount;
            var f = from != null ? from.Storage(fromIndex) : null;
            var t = to != null ? to.Storage(toIndex) : null;
            if (f == null || t == null) return ItemRefusal.NoContainer;
            if (from == to && fromIndex == toIndex) return ItemRefusal.SameContainer;
            if (!NebulaRuntime.IsServer) return ItemRefusal.Unavailable;
            if (from.ContainerIdOf(fromIndex).IsNone || to.ContainerIdOf(toIndex).IsNone) return ItemRefusal.Unavailable;
            return ItemRefusal.None;
        }

        private static ItemTransfer Finish(ItemTransfer result, Action<ItemTransfer> done)
        {
            done?.Invoke(result);
            return result;
        }

        /// <summary>
        /// Unlike Add, this needs only the server role and a store id, not authority over a spawned
        /// object. A non-positive count returns 0 with the None reason, not InvalidCount.
        /// </summary>
        public int RequestAdd(int index, string itemId, int count, out ItemRefusal shortfall,
            string metadata = "")
        {
            var storage = Storage(index);
            shortfall = ItemRefusal.NoContainer;
            if (storage == null || ContainerIdOf(index).IsNone || !NebulaRuntime.IsServer) return 0;
            int fits = storage.FitCount(itemId, metadata ?? "", out var why);
            int amount = Math.Min(fits, count);
            shortfall = amount < count ? why : ItemRefusal.None;
            if (amount > 0) AddAsync(index, itemId, amount, metadata, null);
            return Math.Max(0, amount);
        }

        /// <summary>
        /// Statics outlive play sessions when domain reload is off, so the registry and the static
        /// event are reset at subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            AnyChanged = null;
        }

        /// <summary>
        /// Raised after local storage changes outside network applies, and once after each sync
        /// read, handover read or sync clear.
        /// </summary>
        public event Action<ItemContainer> Changed;
        public static event Action<ItemContainer> AnyChanged;

        public int CompartmentCount => Storages.Length;

        /// <summary>
        /// Returns null for an out-of-range index; the callers above treat null as no container.
        /// </summary>
        public ItemStorage Storage(int index)
        {
            var all = Storages;
            return index >= 0 && index < all.Length ? all[index] : null;
        }

        public ItemStorage Storage(string name) => Storage(IndexOf(name));

        public ItemStorage Primary => Storage(0);

        /// <summary>
        /// Returns the first storage with that name, or -1, which Storage(string) turns into null.
        /// </summary>
        public int IndexOf(string name)
        {
            var all = Storages;
            for (int i = 0; i < all.Length; i++)
                if (all[i].Name == name) return i;
            return -1;
        }

        public string NounOf(int index)
        {
            return Compartments != null && index >= 0 && index < Compartments.Length
                       && !string.IsNullOrEmpty(Compartments[index].Noun)
                ? Compartments[index].Noun : "container";
        }

        /// <summary>
        /// May run before Awake, for example when the container id is assigned first, so it builds
        /// on demand.
        /// </summary>
        private ItemStorage[] Storages
        {
            get
            {
                if (_storages == null) Build();
                return _storages;
            }
        }

        /// <summary>
        /// Bound compartments start at zero capacity until Bind or a store snapshot sets one. The
        /// index is copied into a per-iteration byte, so each handler reports its own compartment.
        /// </summary>
        private void Build()
        {
            var comps = Compartments ?? Array.Empty<Compartment>();
            _storages = new ItemStorage[comps.Length];
            for (int i = 0; i < comps.Length; i++)
            {
                var s = comps[i].Bound
                    ? ItemStorage.Create(comps[i].Name, 0f, 0f, ItemCatalog.Default)
                    : ItemStorage.Create(comps[i].Name, comps[i].Volume, comps[i].DataStorage, ItemCatalog.Default);
                byte index = (byte)i;
                s.StackChanged += (_, stack) => OnStackChanged(index, stack);
                s.Changed += OnStorageChanged;
                _storages[i] = s;
            }
        }

        /// <summary>
        /// Server only and with a store id. A spawned container also needs authority, while an
        /// unspawned one is allowed.
        /// </summary>
        public bool CanModify => NebulaRuntime.IsServer && !_containerId.IsNone
            && (!IsSpawned || HasAuthority);

        /// <summary>
        /// Returns the amount requested from the store, not a confirmed one. A later store refusal
        /// is only logged by AddAsync.
        /// </summary>
        public int Add(int index, string itemId, int count, out ItemRefusal shortfall, string metadata = "")
        {
            shortfall = ItemRefusal.NoContainer;
            var storage = Storage(index);
            if (storage == null || !RequireAuthority(nameof(Add))) return 0;
            if (count <= 0) { shortfall = ItemRefusal.InvalidCount; return 0; }
            int fits = storage.FitCount(itemId, metadata ?? "", out var why);
            int amount = Math.Min(count, fits);
            shortfall = amount < count ? why : ItemRefusal.None;
            if (amount > 0) AddAsync(index, itemId, amount, metadata, null);
            return amount;
        }

        public int Add(int index, string itemId, int count, string metadata = "")
            => Add(index, itemId, count, out _, metadata);

        /// <summary>
        /// The amount is capped at the local count, like RemoveAsync, and only requested from the
        /// store; a refusal is only logged.
        /// </summary>
        public int Remove(int index, string itemId, int count, string metadata = "")
        {
            var storage = Storage(index);
            if (storage == null || !RequireAuthority(nameof(Remove))) return 0;
            int amount = Math.Min(count, storage.Count(itemId, metadata ?? ""));
            if (amount > 0) RemoveAsync(index, itemId, amount, metadata, null);
            return Math.Max(0, amount);
        }

        private bool RequireAuthority(string what)
        {
            if (CanModify) return true;
            NebulaLog.Warn($"[inventory] {what} on {name} ignored: this process does not have authority over it");
            return false;
        }

        /// <summary>
        /// Deltas are queued only on the authoritative spawned instance, and never while contents
        /// are being applied from the network.
        /// </summary>
        private void OnStackChanged(byte index, ItemStack stack)
        {
            if (_applying || !IsSpawned || !HasAuthority) return;
            _pending.Add((index, stack.ItemId, stack.Metadata));
        }

        /// <summary>
        /// Changed is raised for local edits on every instance. Network and handover applies are
        /// suppressed here and raise it once at the end instead.
        /// </summary>
        private void OnStorageChanged(ItemStorage storage)
        {
            if (_applying) return;
            if (IsSpawned && HasAuthority) MarkSyncDirty();
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            Changed?.Invoke(this);
            AnyChanged?.Invoke(this);
        }

        private void Awake()
        {
            if (_storages == null) Build();
        }

        public override void OnNetworkSpawn()
        {
            // Guards against adding twice if spawn runs again for the same component.
            if (!All.Contains(this)) All.Add(this);
        }

        /// <summary>
        /// Releases store watches and forgets audience membership and received state, so a later
        /// respawn starts fresh.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            DetachFromStore();
            _audience.Clear();
            _received = false;
        }

        private void OnDestroy() => All.Remove(this);

        public override bool HasSyncState => true;

        public bool IsPersonal => GetComponent<PlayerController>() != null;

        /// <summary>
        /// A personal inventory goes to its owner plus whatever OwnerPlus adds; other containers go
        /// to clients within the audience distance.
        /// </summary>
        public override SyncAudience SyncAudience => IsPersonal ? SyncAudience.OwnerPlus : SyncAudience.Nearby;

        public override uint SyncAudienceRefreshTicks => AudienceRefreshTicks;

        /// <summary>
        /// A client knows the contents only after a full snapshot has arrived. A server or an
        /// unspawned instance always knows them.
        /// </summary>
        public bool ContentsKnown => IsServer || !IsSpawned || _received;

        /// <summary>
        /// Example: at 5.5 units a current member stays in (5.5 &lt;= 6) and a newcomer is not
        /// admitted (5.5 &gt; 5).
        /// </summary>
        public static bool InAudience(bool member, float distance) => distance <= (member ? AudienceLeave : AudienceJoin);

        /// <summary>
        /// Measures from the player's eye when it has a PlayerController, otherwise from its
        /// transform. Membership is updated here, so the next call applies the right threshold.
        /// </summary>
        protected override bool IsInSyncAudience(ulong clientId, NetworkIdentity pawn)
        {
            if (pawn == null) return false;
            Vector3 eye = pawn.TryGetComponent(out PlayerController controller) ? controller.EyePosition
                : pawn.transform.position;
            bool isMember = _audience.Contains(clientId);
            bool inRange = InAudience(isMember, DistanceFrom(pawn, eye));
            if (inRange != isMember)
            {
                if (inRange) _audience.Add(clientId);
                else _audience.Remove(clientId);
            }
            return inRange;
        }

        /// <summary>
        /// Storages are emptied under _applying so the clears queue no deltas, and Changed is
        /// raised once afterwards.
        /// </summary>
        public override void OnSyncStateCleared()
        {
            _received = false;
            _applying = true;
            try { foreach (var storage in Storages) storage.Clear(); }
            finally { _applying = false; }
            RaiseChanged();
        }

        /// <summary>
        /// A full snapshot is sent when asked for, when one is pending, or when the pending count
        /// would overflow the ushort field. It carries the id, then each storage's capacities and
        /// contents. A delta carries each touched stack's current absolute count, which is 0 once
        /// the stack is gone, so applying it twice gives the same result.
        /// </summary>
        public override void WriteSyncState(NetworkWriter writer, bool full)
        {
            var storages = Storages;
            if (full || _pendingFull || _pending.Count > ushort.MaxValue)
            {
                writer.WriteByte(SyncFull);
                writer.WriteULong(_containerId.Value);
                writer.WriteByte((byte)storages.Length);
                foreach (var storage in storages)
                {
                    writer.WriteLong(storage.VolumeCapacity);
                    writer.WriteLong(storage.DataCapacity);
                    storage.Write(writer);
                }
                return;
            }
            writer.WriteByte(SyncDelta);
            writer.WriteUShort((ushort)_pending.Count);
            foreach (var change in _pending)
            {
                var (index, itemId, metadata) = change;
                writer.WriteByte(index);
                writer.WriteString(itemId);
                writer.WriteString(metadata);
                writer.WriteInt(index < storages.Length ? storages[index].Count(itemId, metadata) : 0);
            }
        }

        /// <summary>
        /// A full snapshot replaces the id and every storage's capacity and contents. Storages
        /// beyond the local count are read into a throwaway storage so the stream stays aligned.
        /// Deltas set absolute counts, and an unknown index is read and skipped.
        /// </summary>
        public override void ReadSyncState(NetworkReader reader, uint tick, bool full)
        {
            var storages = Storages;
            _applying = true;
            try
            {
                byte mode = reader.ReadByte();
                if (mode == SyncFull) _received = true;
                if (mode == SyncFull)
                {
                    _containerId = new ContainerId(reader.ReadULong());
                    int sent = reader.ReadByte();
                    for (int i = 0; i < sent; i++)
                    {
                        long volume = reader.ReadLong();
                        long data = reader.ReadLong();
                        var storage = i < storages.Length ? storages[i]
                            : ItemStorage.Create("", 0f, 0f, ItemCatalog.Default);
                        storage.SetCapacity(volume, data);
                        storage.Read(reader);
                    }
                }
                else
                {
                    int count = reader.ReadUShort();
                    for (int i = 0; i < count; i++)
                    {
                        byte index = reader.ReadByte();
                        string itemId = reader.ReadString() ?? "";
                        string metadata = reader.ReadString() ?? "";
                        int remaining = reader.ReadInt();
                        if (index < storages.Length) storages[index].SetCount(itemId, metadata, remaining);
                    }
                }
            }
            finally { _applying = false; }
            RaiseChanged();
        }

        /// <summary>
        /// Pending changes are dropped only once a payload has actually been sent.
        /// </summary>
        protected override void OnSyncStateSent()
        {
            _pending.Clear();
            _pendingFull = false;
        }

        /// <summary>
        /// Contents live in the economy store, so only the id is saved.
        /// </summary>
        public override void WritePersistentState(NetworkWriter writer)
        {
            writer.WriteByte(PersistVersion);
            writer.WriteULong(_containerId.Value);
        }

        /// <summary>
        /// A version 1 record is read into scratch storages so its contents can be logged, and it
        /// stops at the first storage that fails to read. It is then marked dirty so it is
        /// rewritten in the current format. A personal inventory keeps an id it already has, and a
        /// None id is ignored.
        /// </summary>
        public override void ReadPersistentState(NetworkReader reader)
        {
            byte version = reader.ReadByte();
            if (version == 1)
            {
                var dropped = new List<string>();
                int count = reader.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString() ?? "";
                    var storage = ItemStorage.Create(name, 0f, 0f, ItemCatalog.Default);
                    if (!storage.Read(reader)) break;
                    if (!storage.IsEmpty) dropped.Add($"{name}: {string.Join(", ", storage.Stacks)}");
                }
                NebulaLog.Info($"[inventory] {name}: saved before contents moved to the economy store; " +
                    (dropped.Count > 0 ? $"dropped {string.Join("; ", dropped)}" : "it was empty"));
                if (IsSpawned && HasAuthority) MarkPersistDirty();
                return;
            }
            if (version != PersistVersion)
            {
                NebulaLog.Warn($"[inventory] {name}: its record is in format {version}, not this build's {PersistVersion}; ignored");
                return;
            }
            var id = new ContainerId(reader.ReadULong());
            if (IsPersonal && !_containerId.IsNone) return;
            if (!id.IsNone) AssignContainerId(id);
        }

        /// <summary>
        /// Unlike persistence, a handover carries the owner, the full contents of each storage by
        /// name, and the bindings.
        /// </summary>
        public override void WriteHandoverState(NetworkWriter writer)
        {
            var storages = Storages;
            writer.WriteByte(HandoverVersion);
            writer.WriteULong(_containerId.Value);
            writer.WriteString(_owner.Value ?? "");
            writer.WriteByte((byte)storages.Length);
            foreach (var storage in storages)
            {
                writer.WriteString(storage.Name);
                storage.Write(writer);
            }
            WriteBindings(writer);
        }

        /// <summary>
        /// The id is set directly, not through AssignContainerId, so nothing is attached, detached
        /// or marked dirty here. Storages are matched by name, and unknown names are read into a
        /// throwaway storage. A version 2 handover leaves existing bindings as they are. Pending
        /// deltas are cleared afterwards.
        /// </summary>
        public override void ReadHandoverState(NetworkReader reader)
        {
            byte version = reader.ReadByte();
            if (version != HandoverVersion && version != 2)
            {
                NebulaLog.Warn($"[inventory] {name}: handover in format {version}, expected {HandoverVersion}; ignored");
                return;
            }
            _containerId = new ContainerId(reader.ReadULong());
            string owner = reader.ReadString() ?? "";
            if (owner.Length > 0) _owner = new PlayerKey(owner);
            _applying = true;
            try
            {
                int sent = reader.ReadByte();
                for (int i = 0; i < sent; i++)
                {
                    string name = reader.ReadString() ?? "";
                    var storage = Storage(name) ?? ItemStorage.Create(name, 0f, 0f, ItemCatalog.Default);
                    storage.Read(reader);
                }
                if (version >= 3) ReadBindings(reader);
            }
            finally { _applying = false; }
            _pending.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// Looks up the worker's registry first and the client's otherwise. Returns null for id 0,
        /// when there is no bootstrap, or when the identity has no ItemContainer.
        /// </summary>
        public static ItemContainer Find(ulong netId)
        {
            var bootstrap = NebulaBootstrap.Instance;
            if (bootstrap == null || netId == 0) return null;
            var identity = bootstrap.Worker != null ? bootstrap.Worker.Find(netId)
                : bootstrap.Client != null ? bootstrap.Client.Find(netId) : null;
            return identity != null ? identity.GetComponent<ItemContainer>() : null;
        }

        /// <summary>
        /// The eye position is moved into this object's scope before measuring. The distance is
        /// then taken to the closest point on an enabled collider, or to the transform position
        /// when there is none; a point inside the collider measures 0.
        /// </summary>
        public float DistanceFrom(NetworkIdentity from, Vector3 eye)
        {
            Vector3 point = from != null && Identity != null ? Identity.FromScope(from.ToScope(eye)) : eye;
            var box = GetComponent<Collider>();
            Vector3 to = box != null && box.enabled ? box.ClosestPoint(point) : transform.position;
            return Vector3.Distance(point, to);
        }

        /// <summary>
        /// For example, a slack of 1 accepts up to 5 units.
        /// </summary>
        public bool InReachOf(PlayerController pawn, float slack = 0f)
            => pawn != null && pawn.Identity != null && DistanceFrom(pawn.Identity, pawn.EyePosition) <= Reach + slack;

        /// <summary>
        /// Skips the pawn's own container and any container on a player, keeps those within Reach,
        /// and sorts them nearest first. The supplied list is cleared and reused.
        /// </summary>
        public static List<ItemContainer> InReach(PlayerController pawn, List<ItemContainer> into = null)
        {
            into = into ?? new List<ItemContainer>();
            into.Clear();
            if (pawn == null || pawn.Identity == null) return into;
            var distances = new Dictionary<ItemContainer, float>();
            foreach (var box in All)
            {
                if (box == null || box.Identity == pawn.Identity || box.GetComponent<PlayerController>() != null)
                    continue;
                float distance = box.DistanceFrom(pawn.Identity, pawn.EyePosition);
                if (distance > Reach) continue;
                distances[box] = distance;
                into.Add(box);
            }
            into.Sort((a, b) => distances[a].CompareTo(distances[b]));
            return into;
        }

        /// <summary>
        /// One entry per storage, showing used and total volume and data, then its stacks when it
        /// is not empty.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            foreach (var storage in Storages)
                parts.Add($"{storage.Name} {ItemUnits.FormatVolume(storage.UsedVolume)}/{ItemUnits.FormatVolume(storage.VolumeCapacity)}, " +
                    $"{ItemUnits.FormatData(storage.UsedData)}/{ItemUnits.FormatData(storage.DataCapacity)}" +
                    (storage.IsEmpty ? "" : ": " + string.Join(", ", storage.Stacks)));
            return $"{name} ({string.Join("; ", parts)})";
        }
    }
}
