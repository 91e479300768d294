using System;
using System.Collections.Generic;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// One bounded parcel of stored goods: what's in it and how much room it has.
    /// </summary>
    /// <remarks>
    /// Two ceilings, taken as a pair - <b>volume</b> (cubic metres, for what takes up space)
    /// and <b>data</b> (megabytes, for software and manuals). Every stack has a
    /// <em>per-unit size</em> on each axis, and a storage holds a stack only while
    /// <c>sum(count * size)</c> stays within both capacities. Either budget running out
    /// is a refusal, and the shortfall names which one.
    ///
    /// <para><b>Pure C#.</b> No UnityEngine import, no MonoBehaviour. The storage says what
    /// it can hold, what it holds, and what a change costs.</para>
    /// </remarks>
    public sealed class ItemStorage
    {
        /// <summary>Version byte leading every serialised block.</summary>
        public const byte FormatVersion = 1;

        /// <summary>What a unit weighs - looked up every insert. <c>null</c> makes every
        /// id unknown, so nothing can be added.</summary>
        readonly IItemSizes _sizes;

        /// <summary>In insertion order, one stack per kind (id and metadata).
        /// Zero-count records do not exist.</summary>
        readonly List<ItemStack> _stacks = new List<ItemStack>();

        public ItemStorage(string name, long volumeCapacity, long dataCapacity, IItemSizes sizes)
        {
            // A null name becomes empty, and negative capacities clamp to 0.
            Name = name ?? "";
            VolumeCapacity = Math.Max(0, volumeCapacity);
            DataCapacity = Math.Max(0, dataCapacity);
            _sizes = sizes;
        }

        /// <summary>Capacity given in cubic metres and megabytes, converted through
        /// <see cref="ItemUnits"/>.</summary>
        public static ItemStorage Create(string name, float cubicMetres, float megabytes, IItemSizes sizes)
            => new ItemStorage(name, ItemUnits.FromCubicMetres(cubicMetres), ItemUnits.FromMegabytes(megabytes), sizes);

        public string Name { get; }

        // --- capacities ----------------------------------------------------------------------

        /// <summary>Volume units the storage can take up; 0 holds none.</summary>
        public long VolumeCapacity { get; private set; }
        /// <summary>Data units the storage can hold; 0 holds no data at all.</summary>
        public long DataCapacity { get; private set; }

        public long UsedVolume { get; private set; }
        public long UsedData { get; private set; }

        /// <summary>Remaining volume units.</summary>
        public long FreeVolume => Math.Max(0, VolumeCapacity - UsedVolume);
        /// <summary>Remaining data units.</summary>
        public long FreeData => Math.Max(0, DataCapacity - UsedData);

        /// <summary>Bumped on every change, so a view caching a summary of this storage
        /// can tell when to derive it fresh.</summary>
        public int Revision { get; private set; }

        /// <summary>
        /// With zero-count stacks never kept, no stacks means nothing held.
        /// </summary>
        public bool IsEmpty => _stacks.Count == 0;
        public IReadOnlyList<ItemStack> Stacks => _stacks;

        /// <summary>One stack changed: <c>(storage, stack)</c>, the stack's count now its
        /// new total - zero when it emptied out.</summary>
        public event Action<ItemStorage, ItemStack> StackChanged;

        /// <summary>Any change at all, after <see cref="StackChanged"/> - what the
        /// rebuild-everything consumers subscribe to.</summary>
        public event Action<ItemStorage> Changed;

        /// <summary>Re-set both ceilings. Contents are kept even when they no longer fit.</summary>
        public void SetCapacity(long volume, long data)
        {
            volume = Math.Max(0, volume);
            data = Math.Max(0, data);
            // No change means no Revision bump and no event. Only Changed fires here, never
            // StackChanged.
            if (volume == VolumeCapacity && data == DataCapacity)
                return;
            VolumeCapacity = volume;
            DataCapacity = data;
            ++Revision;
            Changed?.Invoke(this);
        }

        // --- queries -------------------------------------------------------------------------

        public int Count(string itemId, string metadata = "")
        {
            int i = IndexOf(itemId, metadata);
            return i < 0 ? 0 : _stacks[i].Count;
        }

        /// <summary>Units of this id across all metadata - what a requirement sums.</summary>
        public int CountAll(string itemId)
        {
            int n = 0;
            foreach (var s in _stacks)
                if (s.ItemId == itemId) n += s.Count;
            return n;
        }

        public bool TryGetSize(string itemId, out long volume, out long data)
        {
            volume = data = 0;
            // A null size source or an empty id makes the item unknown.
            return _sizes != null && !string.IsNullOrEmpty(itemId) && _sizes.TryGetSize(itemId, out volume, out data);
        }

        // --- planning. Every move goes plan -> commit. ---------------------------------------

        /// <summary>The most <c>(itemId,metadata)</c> additional units this storage admits -
        /// and <em>which ceiling</em> limits them. The single place the "how many more" and
        /// "why not" facts are derived together, so a UI asking "Full?" and a transfer asking
        /// "how much" cannot disagree.</summary>
        public int FitCount(string itemId, string metadata, out ItemRefusal refusal)
        {
            refusal = ItemRefusal.None;
            if (!TryGetSize(itemId, out long v, out long d)) { refusal = ItemRefusal.UnknownItem; return 0; }
            // Checked before TooBig so a data item offered to a data-less storage reads
            // NoDataStorage rather than TooBig.
            if (d > 0 && DataCapacity == 0) { refusal = ItemRefusal.NoDataStorage; return 0; }
            // A single unit larger than a whole ceiling can never fit, which is reported apart
            // from "currently full".
            if (v > VolumeCapacity || d > DataCapacity) { refusal = ItemRefusal.TooBig; return 0; }

            // Start from the headroom left under int.MaxValue for this kind, so the stack's
            // existing count plus the returned fit never overflows an int. An item sized zero on
            // both axes is bounded only by this.
            long room = int.MaxValue - Count(itemId, metadata);
            var blocker = ItemRefusal.NoSpace;
            if (v > 0) room = Math.Min(room, FreeVolume / v);
            if (d > 0)
            {
                long byData = FreeData / d;
                // Data takes over as the blocker only when strictly tighter; on a tie the refusal
                // stays NoSpace.
                if (byData < room) { room = byData; blocker = ItemRefusal.NoDataSpace; }
            }
            if (room <= 0) { refusal = blocker; return 0; }
            // The refusal names the tighter ceiling even when some units fit, so callers read it
            // only when they come up short, as Add does. Example: FreeVolume 10 with v 3 allows 3;
            // FreeData 5 with d 2 allows 2, so 2 are returned with NoDataSpace.
            refusal = blocker;
            return (int)room;
        }

        public int FitCount(string itemId, string metadata = "") => FitCount(itemId, metadata, out _);

        // --- mutation ------------------------------------------------------------------------

        /// <summary>Add what fits, return the count actually added; <paramref name="shortfall"/>
        /// names the ceiling that turned the rest away (<c>None</c> when the whole thing fit).</summary>
        public int Add(string itemId, string metadata, int count, out ItemRefusal shortfall)
        {
            shortfall = ItemRefusal.None;
            if (count <= 0) { shortfall = ItemRefusal.InvalidCount; return 0; }
            int fit = FitCount(itemId, metadata, out ItemRefusal blocked);
            int take = Math.Min(count, fit);
            // The shortfall is set only when the full count did not fit.
            if (take < count) shortfall = blocked;    // short => it was the bound that stopped us
            if (take > 0) AddUnchecked(itemId, metadata, take);
            return take;
        }

        public int Add(string itemId, string metadata, int count) => Add(itemId, metadata, count, out _);
        public int Add(string itemId, int count) => Add(itemId, "", count, out _);

        /// <summary>Raw insert, no fit check - for a caller that already ran <see cref="FitCount"/>
        /// (inside one transfer). Negative counts are not removals.</summary>
        public int AddUnchecked(string itemId, string metadata, int count)
        {
            // Even unchecked, an id without a known size never enters the storage.
            if (count <= 0 || !TryGetSize(itemId, out _, out _))
                return 0;
            int current = IndexOf(itemId, metadata);
            long have = current >= 0 ? _stacks[current].Count : 0;
            // have is a long, so int.MaxValue - have cannot overflow; the stack saturates at
            // int.MaxValue.
            count = (int)Math.Min(count, int.MaxValue - have);      // count is an int; saturate
            if (count <= 0) return 0;
            SetCountInternal(itemId, metadata, (int)(have + count));
            Changed?.Invoke(this);
            return count;
        }

        /// <summary>Take up to <paramref name="count"/> of a kind out; returns the count
        /// actually taken. Removing the last unit removes the <em>stack</em>.</summary>
        public int Remove(string itemId, string metadata, int count)
        {
            if (count <= 0) return 0;
            int have = Count(itemId, metadata);
            int take = Math.Min(have, count);
            if (take <= 0) return 0;
            SetCountInternal(itemId, metadata, have - take);
            Changed?.Invoke(this);
            return take;
        }

        public int Remove(string itemId, int count) => Remove(itemId, "", count);

        /// <summary>Empty the storage.</summary>
        public void Clear()
        {
            if (_stacks.Count == 0)
                return;
            // Copied before clearing, so each removed kind can be reported with count 0.
            var removed = _stacks.ToArray();
            _stacks.Clear();
            Recount();          // zeroed before anyone hears about the stacks letting go
            ++Revision;
            foreach (var r in removed)
                StackChanged?.Invoke(this, new ItemStack(r.ItemId, r.Metadata, 0));
            Changed?.Invoke(this);
        }

        // --- transfers, the container-to-container move ---------------------------------------

        /// <summary>Move up to <paramref name="count"/> of a kind from one storage into another:
        /// as many as the source holds and the destination admits. Returns the plan that was
        /// carried out, naming the ceiling that stopped a partial move.</summary>
        public static ItemTransfer Transfer(ItemStorage from, ItemStorage to, string itemId, string metadata, int count)
        {
            ItemTransfer plan = Plan(from, to, itemId, metadata, count);
            if (plan.Moved <= 0)
                return plan;
            // Remove before add. Moved was capped by both the source count and the destination
            // fit, so with no change in between neither call comes up short.
            from.Remove(itemId, metadata, plan.Moved);
            to.AddUnchecked(itemId, metadata, plan.Moved);
            return plan;
        }

        public static ItemTransfer Plan(ItemStorage from, ItemStorage to, string itemId, string metadata, int count)
        {
            if (count <= 0) return ItemTransfer.Refused(count, ItemRefusal.InvalidCount);
            if (from == null || to == null) return ItemTransfer.Refused(count, ItemRefusal.NoContainer);
            if (ReferenceEquals(from, to)) return ItemTransfer.Refused(count, ItemRefusal.SameContainer);
            int available = from.Count(itemId, metadata);
            if (available <= 0) return ItemTransfer.Refused(count, ItemRefusal.NotInSource);
            int take = Math.Min(count, available);
            int fit = to.FitCount(itemId, metadata, out ItemRefusal blocked);
            int moved = Math.Min(take, fit);
            // A refusal is named only when the destination stopped the move. Example: asking 10
            // from a source holding 4 into room for 6 moves 4 with None; with room for only 3 it
            // moves 3 and names the blocker.
            return new ItemTransfer(moved, count, moved < take ? blocked : ItemRefusal.None);
        }

        /// <summary>Plan a whole <i>order</i> - several <c>(id, metadata, count)</c> demands -
        /// against a clone of the destination, so earlier lines use up room for later ones.
        /// <paramref name="moved"/> lines up with <paramref name="requests"/> (0 where an id is
        /// not in the source or nothing of it fits), and the returned <see cref="ItemTransfer"/>
        /// sums the order. A null <paramref name="from"/> counts every request as available.
        /// <paramref name="shortItem"/> is the id of the first line left short, with the
        /// reason in the result; empty when none was.</summary>
        public static ItemTransfer PlanAll(ItemStorage from, ItemStorage to, IReadOnlyList<ItemStack> requests, List<int> moved, out string shortItem)
        {
            shortItem = "";
            // Cleared before the early returns, so on those paths moved stays empty rather than
            // lining up with requests.
            moved?.Clear();
            int wanted = 0;
            int done = 0;
            var refusal = ItemRefusal.None;
            if (requests == null || requests.Count == 0)
                return new ItemTransfer(0, 0, ItemRefusal.InvalidCount);
            if (to == null)
                return ItemTransfer.Refused(Sum(requests), ItemRefusal.NoContainer);
            if (ReferenceEquals(from, to))
                return ItemTransfer.Refused(Sum(requests), ItemRefusal.SameContainer);
            // Lines are added to a throwaway copy, so each one uses up room for the next and the
            // real destination is never touched.
            var hypo = to.Clone();
            foreach (var r in requests)
            {
                wanted += Math.Max(0, r.Count);
                // With no source, each request counts as fully available.
                int available = from != null ? Math.Min(r.Count, from.Count(r.ItemId, r.Metadata)) : r.Count;
                int take = 0;
                var blocked = ItemRefusal.None;
                // A nonpositive request is InvalidCount; a positive one the source lacks is
                // NotInSource.
                if (available <= 0) blocked = r.Count <= 0 ? ItemRefusal.InvalidCount : ItemRefusal.NotInSource;
                else take = hypo.Add(r.ItemId, r.Metadata, available, out blocked);
                moved?.Add(take);
                done += take;
                // Only the first short line is recorded. A line short only because the source held
                // fewer gets None back from Add and is not named.
                if (take < r.Count && blocked != ItemRefusal.None && refusal == ItemRefusal.None)
                { shortItem = r.ItemId; refusal = blocked; }
            }
            return new ItemTransfer(done, wanted, refusal);
        }

        static int Sum(IReadOnlyList<ItemStack> stacks)
        {
            int n = 0;
            foreach (var s in stacks)
                n += Math.Max(0, s.Count);
            return n;
        }

        /// <summary>An independent copy - same name, capacities, contents, and size function.
        /// What planning-against-a-hypothetical stands on.</summary>
        public ItemStorage Clone()
        {
            var copy = new ItemStorage(Name, VolumeCapacity, DataCapacity, _sizes);
            // Usage is re-derived from the copied stacks rather than copied. The copy starts with
            // no subscribers, so changes to it notify no one.
            copy._stacks.AddRange(_stacks);
            copy.Recount();
            return copy;
        }

        /// <summary>The size a lacking-room shortfall names by: the data unit for a data-
        /// blocked add, the volume unit otherwise. 0 when the storage does not know the id.</summary>
        public long UnitRoomFor(string itemId, ItemRefusal why) =>
            !TryGetSize(itemId, out long v, out long d) ? 0 : why == ItemRefusal.NoDataSpace ? d : v;

        // --- snapshot ----------------------------------------------------------------------------

        /// <summary>Version byte, count, then <c>(id, metadata, count)</c> per stack.</summary>
        public void Write(NetworkWriter writer)
        {
            writer.WriteByte(FormatVersion);
            // The ushort header caps at 65535, and the loop stops at the same cap so header and
            // records always agree.
            writer.WriteUShort((ushort)Math.Min(_stacks.Count, 0xFFFF));
            for (int i = 0; i < _stacks.Count && i < 0xFFFF; i++)
            {
                writer.WriteString(_stacks[i].ItemId);
                writer.WriteString(_stacks[i].Metadata);
                writer.WriteInt(_stacks[i].Count);
            }
        }

        /// <summary>Replace the contents with the written ones, merged by kind, zero-count
        /// records dropped. False on a format version this build does not know (nothing is
        /// touched), true otherwise.</summary>
        /// <remarks>Bypasses the capacity refusal: a snapshot is a <i>record</i>, not new
        /// cargo. <see cref="Recount"/> re-derives usage, so a storage that now reads over its
        /// ceilings is simply overloaded until the next insert refuses for it.</remarks>
        public bool Read(NetworkReader reader)
        {
            byte version = reader.ReadByte();
            // Refused before reading further, so only the version byte is consumed and the
            // contents stay as they were.
            if (version == 0 || version > FormatVersion)
                return false;
            int count = reader.ReadUShort();
            var next = new List<ItemStack>(count);
            for (int i = 0; i < count; ++i)
            {
                string id = reader.ReadString() ?? "";
                string metadata = reader.ReadString() ?? "";
                int amount = reader.ReadInt();
                // Records with a nonpositive amount or an empty id are skipped, but still read, so
                // the reader stays in step.
                if (amount > 0 && id.Length > 0)
                    next.Add(new ItemStack(id, metadata, amount));
            }
            ReplaceAll(next);
            return true;
        }

        /// <summary>Wholesale replacement - used by <see cref="Read"/>. Duplicates merge,
        /// zero-counts drop; every resulting stack is reported.</summary>
        public void ReplaceAll(IReadOnlyList<ItemStack> stacks)
        {
            // Kept so kinds that disappear can still be named in the notifications after the
            // clear.
            var removed = _stacks.ToArray();
            _stacks.Clear();
            foreach (var s in stacks)
            {
                // No capacity check here, so the result may read over its ceilings.
                if (s.Count <= 0) continue;
                int existing = IndexOf(s.ItemId, s.Metadata);
                if (existing >= 0)
                    _stacks[existing] = new ItemStack(s.ItemId, s.Metadata, (int)Math.Min(int.MaxValue, (long)_stacks[existing].Count + s.Count));
                else
                    _stacks.Add(s);
            }
            Recount();
            ++Revision;
            // Kinds gone entirely are reported with count 0, then every surviving stack is
            // reported, changed or not.
            foreach (var old in removed)
                if (IndexOf(old.ItemId, old.Metadata) < 0)
                    StackChanged?.Invoke(this, new ItemStack(old.ItemId, old.Metadata, 0));
            foreach (var s in _stacks)
                StackChanged?.Invoke(this, s);
            Changed?.Invoke(this);
        }

        /// <summary>Replace the contents with a snapshot's stacks, reporting per-stack
        /// changes when - and only when - the result differs.</summary>
        public void Apply(IReadOnlyList<ItemStack> stacks)
        {
            var normalized = new List<ItemStack>(stacks.Count);
            foreach (var s in stacks)
            {
                if (s.Count <= 0 || string.IsNullOrEmpty(s.ItemId))
                    continue;
                // Duplicate kinds merge, saturating at int.MaxValue instead of wrapping.
                int existing = normalized.FindIndex(x => x.IsKind(s.ItemId, s.Metadata));
                if (existing >= 0)
                    normalized[existing] = new ItemStack(s.ItemId, s.Metadata, (int)Math.Min(int.MaxValue, (long)normalized[existing].Count + s.Count));
                else
                    normalized.Add(s);
            }

            var changed = new List<ItemStack>();
            foreach (var old in _stacks)
                if (!normalized.Exists(x => x.IsKind(old.ItemId, old.Metadata)))
                    changed.Add(new ItemStack(old.ItemId, old.Metadata, 0));
            // Differing lengths already mean a change, and this guard keeps _stacks[i] from being
            // indexed past its end.
            bool sameOrder = normalized.Count == _stacks.Count;
            for (int i = 0; i < normalized.Count; ++i)
            {
                if (Count(normalized[i].ItemId, normalized[i].Metadata) != normalized[i].Count)
                    changed.Add(normalized[i]);
                if (sameOrder && !_stacks[i].IsKind(normalized[i].ItemId, normalized[i].Metadata))
                    sameOrder = false;       // same contents in a new order still counts as a change
            }
            // Only equal counts in an equal order count as no change. A pure reorder still
            // rewrites, bumps Revision and fires Changed, with no StackChanged.
            if (changed.Count == 0 && sameOrder)
                return;

            _stacks.Clear();
            _stacks.AddRange(normalized);
            Recount();
            ++Revision;
            foreach (var s in changed)
                StackChanged?.Invoke(this, s);
            Changed?.Invoke(this);
        }

        /// <summary>Force a stack to an exact count (0 removes it). Overloads any limit,
        /// unlike <see cref="Add(string, string, int, out ItemRefusal)"/>.</summary>
        public void SetCount(string itemId, string metadata, int count)
        {
            // Negative counts clamp to 0, and an unchanged count is a no-op that leaves Revision
            // alone.
            if (Count(itemId, metadata) == Math.Max(0, count))
                return;
            // No fit or size check here. An id with no known size is still stored, and Recount
            // gives it no room.
            SetCountInternal(itemId, metadata, Math.Max(0, count));
            Changed?.Invoke(this);
        }

        // --- internals ----------------------------------------------------------------------

        int IndexOf(string itemId, string metadata)
        {
            for (int i = 0; i < _stacks.Count; ++i)
                if (_stacks[i].IsKind(itemId, metadata))
                    return i;
            return -1;
        }

        void SetCountInternal(string itemId, string metadata, int count)
        {
            int i = IndexOf(itemId, metadata);
            // Built with the requested count, so a removal reports the kind with count 0.
            var s = new ItemStack(itemId, metadata, count);
            if (count <= 0)
            {
                if (i >= 0) _stacks.RemoveAt(i);
            }
            else if (i >= 0) _stacks[i] = s;
            else _stacks.Add(s);
            // Totals are re-summed in full on each change. Revision moves before StackChanged, so
            // handlers see the new revision; Changed is left to the caller, which fires it after.
            Recount();
            ++Revision;
            StackChanged?.Invoke(this, s);
        }

        void Recount()
        {
            long v = 0, d = 0;
            foreach (var s in _stacks)
                if (TryGetSize(s.ItemId, out long sv, out long sd))
                {
                    // Sizes are looked up fresh on each recount, so usage follows what IItemSizes
                    // answers now. Unknown ids add nothing.
                    v += sv * s.Count;
                    d += sd * s.Count;
                }
            UsedVolume = v;
            UsedData = d;
        }
    }

    /// <summary>What a pawn's controls say <i>right now</i> - the single derivation the
    /// prompt strip reads.</summary>
    /// <remarks>
    /// Action names only, never scheme-specific binding paths, so a rebound key is shown
    /// by its new binding. Only things the player can press are named.
    /// </remarks>
    public static class ControlHints
    {
        /// <summary>Plain action names, each with the label the strip shows beside it.</summary>
        public const string ToggleGearAction = "Flight/ToggleGear";
        public const string ToggleRampAction = "Flight/ToggleRamp";
        public const string NavMapAction = "Flight/NavMap";
        public const string NavMapLabel = "Nav map";

        /// <summary>The multitool verbs - their one home, so every place that names them
        /// spells them alike.</summary>
        public const string ToolWeaponAction = "Player/ToolWeapon";
        public const string ToolTractorBeamAction = "Player/ToolTractorBeam";
        public const string ToolMiningLaserAction = "Player/ToolMiningLaser";
        public const string ToolBuildAction = "Player/ToolBuild";
        public const string BuildMenuAction = "Player/BuildMenu";
        /// <summary>Held to take a built piece down.</summary>
        public const string BuildTakeDownAction = "Player/BuildTakeDown";

        public const string TractorRotateAction = "Player/TractorRotate";
        public const string TractorDistanceAction = "Player/TractorDistance";

        public const string TurnCrateLabel = "Turn crate";
        public const string PushPullLabel = "Push or pull";
        public const string PutDownLabel = "Put down";
        public const string SnapCrateLabel = "Snap crate";

        /// <summary>Fills <paramref name="hints"/>; returns how many there are.</summary>
        public static int For(PlayerController pawn, List<Hint> hints)
        {
            hints.Clear();
            // Cleared first, so callers always get an empty list here, never stale hints.
            if (pawn == null || pawn.IsIncapacitated)
                return 0;                                   // a wreck has no controls worth naming

            // Placement outranks the held tool, so its check comes before the build and on-foot
            // branches.
            if (!pawn.IsSeated && pawn.IsPlacing)
            {
                // Claim-beacon placement live - the beacon owns both inputs, so the strip says
                // what they do right now and nothing about the tool underneath.
                hints.Add(new Hint("Player/Attack", pawn.CratePlacing.Active ? "Expand crate" : "Place claim beacon"));
                hints.Add(new Hint("Player/PlaceCancel", "Cancel"));
                return hints.Count;
            }

            if (!pawn.IsSeated && pawn.CurrentTool == MultitoolMode.Build)
                return InBuildMode(pawn.IsOwner ? pawn.BuildSelection : null, hints);

            if (!pawn.IsSeated)
                return OnFoot(pawn.CurrentTool, pawn.IsHoldingCrate, hints, pawn.IsOwner && CargoGridView.GhostShown);

            var ship = pawn.SeatShip;
            // Seated without piloting, or with no ship, shows only the stand-up line.
            if (pawn.IsPiloting && ship != null)
            {
                // The chart is named ahead of the landing gear so flying and studying it
                // sit side by side.
                hints.Add(new Hint(NavMapAction, NavMapLabel));
                // The label names the opposite of the gear's current state, which is what the
                // press does.
                hints.Add(new Hint(ToggleGearAction, ship.GearDown.Value ? "Raise gear" : "Lower gear"));
                // A ramp that cannot open in space is not offered.
                if (ship.Ramp != null && !ship.Ramp.OpeningRefusedInSpace)
                    hints.Add(new Hint(ToggleRampAction, ship.Ramp.Active.Value ? "Close ramp" : "Open ramp"));
            }
            // Every seated case ends with standing up.
            hints.Add(new Hint("Flight/StandUp", "Stand up"));
            return hints.Count;
        }

        /// <summary>The on-foot multitool hints: <paramref name="tool"/> says what is held
        /// now, <paramref name="holdingCrate"/> whether the tractor beam carries a crate.</summary>
        /// <remarks>
        /// While a crate is held by the tractor beam the first line is what the attack button
        /// does with it - snap it into the shown slot when <paramref name="snapShown"/>, put it
        /// down otherwise - followed by turning and pushing or pulling it; the weapon, mining
        /// laser and build lines are left out.
        /// </remarks>
        public static int OnFoot(MultitoolMode tool, bool holdingCrate, List<Hint> hints, bool snapShown = false)
        {
            // Cleared here too, since this can be called directly.
            hints.Clear();
            // A crate counts as held only while the tractor beam is the live tool.
            bool holding = tool == MultitoolMode.TractorBeam && holdingCrate;

            if (holding)
            {
                hints.Add(new Hint("Player/Attack", snapShown ? SnapCrateLabel : PutDownLabel));
                hints.Add(new Hint(TractorRotateAction, TurnCrateLabel));
                hints.Add(new Hint(TractorDistanceAction, PushPullLabel));
            }
            else
            {
                hints.Add(new Hint(ToolWeaponAction, "Weapon", tool == MultitoolMode.Weapon));
            }
            // The tractor beam line stays while holding, marked current, after the crate lines.
            hints.Add(new Hint(ToolTractorBeamAction, "Tractor beam", tool == MultitoolMode.TractorBeam));
            if (!holding)
                hints.Add(new Hint(ToolMiningLaserAction, "Mining laser", tool == MultitoolMode.MiningLaser));
            if (!holding)
                hints.Add(new Hint(ToolBuildAction, "Build", tool == MultitoolMode.Build));

            return hints.Count;
        }

        /// <summary>The hints for build mode, by the piece highlighted now - filled into
        /// <paramref name="hints"/>; returns how many there are. <paramref name="selected"/>
        /// null omits the placement and turn lines.</summary>
        public static int InBuildMode(BuildPieceDefinition selected, List<Hint> hints)
        {
            hints.Clear();
            if (selected != null)
            {
                hints.Add(new Hint("Player/Attack", BuildText.PlaceLabel(selected.DisplayName)));
                hints.Add(new Hint(TractorRotateAction, "Turn piece"));
            }
            // The build menu line is always marked current while in build mode.
            hints.Add(new Hint(BuildMenuAction, "Build menu", current: true));
            hints.Add(new Hint(BuildTakeDownAction, "Hold to take down"));
            return hints.Count;
        }

        /// <summary>
        /// One named control. <see cref="Action"/> is a bare action NAME, never a
        /// device spelling - <c>"Player/Attack"</c>, not <c>"&lt;Mouse&gt;/leftButton"</c>.
        /// </summary>
        /// <remarks>
        /// <see cref="Current"/> marks the tool that is live. <see cref="Label"/> names what
        /// the press does.
        /// </remarks>
        public readonly struct Hint
        {
            public readonly string Action, Label;
            public readonly bool Current;
            public Hint(string action, string label, bool current = false)
            { Action = action; Label = label; Current = current; }
            /// <summary>
            /// Only the label, so a list of hints prints as its labels.
            /// </summary>
            public override string ToString() => Label;
        }
    }
}
