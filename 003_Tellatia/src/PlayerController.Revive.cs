using QFSW.QC;
using Nebula;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// The player's avatar. Every player drives one of these.
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        // --- Crew notices ---

        /// Logs a crew notice and sends it to the owning client.
        private void SendCrewNotice(CrewNotice notice, string name)
        {
            string suffix = string.IsNullOrEmpty(name) ? "" : " (" + name + ")";
            NebulaLog.Info($"[crew] {PlayerName.Value}: {notice}{suffix}");
            // Only the authority reaches the owner. Server-driven pawns have no owning client, so
            // they only log.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            // A null name goes out as an empty string so the RPC always carries a string.
            OwnerRpc(RpcCrewNotice, (byte)notice, name ?? "");
        }

        /// Owner side: clears a pending invite when it no longer applies and
        /// raises CrewNoticeReceived.
        [ClientRpc]
        private void RpcCrewNotice(byte notice, string name)
        {
            if (!IsOwner) return;
            CrewNotice kind = (CrewNotice)notice;
            // Joined, InviteExpired and CrewGone each mean any pending invite is moot, so the
            // invite and its on-screen timer are dropped before listeners hear the notice.
            if (kind == CrewNotice.Joined || kind == CrewNotice.InviteExpired
                || kind == CrewNotice.CrewGone)
            {
                PendingCrewInviteFrom = "";
                _inviteShownUntil = 0f;
            }
            string suffix = string.IsNullOrEmpty(name) ? "" : " (" + name + ")";
            NebulaLog.Info($"[crew] notice for {PlayerName.Value}: {kind}{suffix}: "
                + CrewNotices.Text(kind, name));
            CrewNoticeReceived?.Invoke(this, kind, name);
        }

        /// <summary>
        /// The field order here must match ReadCrewHandover exactly. Adding, removing or reordering
        /// a field on one side only misreads every later field.
        /// </summary>
        private void WriteCrewHandover(NetworkWriter writer)
        {
            writer.WriteString(_inviteCrewId);
            writer.WriteString(_inviteFromIdentity);
            writer.WriteString(_inviteFromName);
            writer.WriteUInt(_inviteExpiresTick);
            writer.WriteUInt(_soloCheckTick);
        }

        /// <summary>
        /// Reads in the same order WriteCrewHandover writes.
        /// </summary>
        private void ReadCrewHandover(NetworkReader reader)
        {
            _inviteCrewId = reader.ReadString();
            _inviteFromIdentity = reader.ReadString();
            _inviteFromName = reader.ReadString();
            _inviteExpiresTick = reader.ReadUInt();
            _soloCheckTick = reader.ReadUInt();
        }

        // --- Down and revive ---

        /// Dead or down.
        public bool IsIncapacitated => IsDead.Value || IsDown.Value;

        /// Owner side: how far the "give up" hold has come, 0 to 1.
        public float GiveUpHoldProgress { get; private set; }

        /// The hold progress the prompt shows: giving up while down, or the
        /// revive this pawn is performing.
        public float PromptHoldProgress
        {
            get
            {
                if (IsDown.Value) return GiveUpHoldProgress;
                // This needs both the replicated target and the owner's own request. Without the
                // local request, a revive this client has already let go of would still show
                // progress.
                if (ReviveTargetNetId.Value != 0ul && _reviveRequested != 0ul)
                    return ReviveProgress.Value;
                return 0f;
            }
        }

        /// True when this pawn is down and another pawn is reviving it.
        public bool IsBeingRevived
        {
            get
            {
                // A pawn that is not down cannot be under revive, so the scan over every pawn is
                // skipped.
                if (!IsDown.Value) return false;
                foreach (PlayerController other in All)
                {
                    if (other != this && other.IsSpawned
                        && other.ReviveTargetNetId.Value == NetId)
                        return true;
                }
                return false;
            }
        }

        private void OnDownChanged(bool was, bool down)
        {
            if (!IsClient) return;
            // The killer name is kept while dead so the death screen can still show it. It is only
            // cleared on a real recovery.
            if (!down && !IsDead.Value) LastKillerName = "";
            if (!down)
            {
                // Leaving the down state resets the give-up hold, so a later down starts again
                // from zero.
                _giveUpHeld = 0f;
                _giveUpSent = false;
                GiveUpHoldProgress = 0f;
            }
        }

        /// Server authority: knocks the pawn down instead of killing it.
        private void GoDown(string attackerName)
        {
            IsDown.Value = true;
            Health.Value = 0f;
            // An empty attacker name becomes "someone", so the log and the downed RPC always name
            // something.
            _downedBy = string.IsNullOrEmpty(attackerName) ? "someone" : attackerName;
            _verticalVelocity = 0f;
            Identity.Motion.Velocity = Vector3.zero;
            // A downed pawn cannot stay seated, and any revive it was performing stops.
            if (IsSeated) LeaveSeat();
            CancelRevive();
            NebulaLog.Info("down: " + _downedBy + " downed " + PlayerName.Value);
            // Server-driven pawns have no owner to tell.
            if (!Identity.IsServerDriven)
                OwnerRpc(RpcDowned, _downedBy);
        }

        /// Server authority: regenerates health and advances a revive in
        /// progress, reviving the target once it completes.
        private void SimulateRecoveryAuthority(uint tick, float dt)
        {
            if (!IsScav && !IsDown.Value)
            {
                // Ticks run at 60 per second, so 300 ticks since the last hit is 5 seconds. The
                // subtraction is unsigned.
                float secondsSinceDamage = (tick - _lastDamageTick) / 60f;
                float health = DownedRules.Regenerate(Health.Value, MaxHealth,
                    secondsSinceDamage, dt, IsIncapacitated);
                if (health != Health.Value) Health.Value = health;
            }

            // Everything below only applies while this pawn is reviving someone.
            if (ReviveTargetNetId.Value == 0ul) return;

            PlayerController target = FindEntity(ReviveTargetNetId.Value)?.GetComponent<PlayerController>();
            // Conditions are rechecked every tick. The target may have despawned, moved away or
            // recovered since the hold began.
            if (target == null || !CanReviveNow(target))
            {
                CancelRevive();
                return;
            }

            // Progress comes from the time held since _reviveStartTick, not from summed frame
            // times.
            float progress = DownedRules.ReviveProgress((tick - _reviveStartTick) / 60f);
            if (progress < 1f)
            {
                // Small changes are not written, to limit replication. For example, 0.50 to 0.51
                // is skipped, and 0.50 to 0.52 is written.
                if (Mathf.Abs(progress - ReviveProgress.Value) >= 0.02f)
                    ReviveProgress.Value = progress;
                return;
            }

            NebulaLog.Info("revive: " + PlayerName.Value + " revived " + target.PlayerName.Value);
            // The target may be simulated elsewhere, so a target without local authority is asked
            // through its own authority RPC.
            if (target.HasAuthority)
                target.Revive();
            else
                target.AuthorityRpc(target.RpcRevive);
            // Clearing the target afterwards stops the same target from being revived again on the
            // next tick.
            CancelRevive();
        }

        private bool CanReviveNow(PlayerController target)
        {
            if (target.IsScav || !target.IsSpawned) return false;
            // Both pawns are compared in the shared scope. Raw transform positions in different
            // container frames are not comparable.
            float distance = Vector3.Distance(ScopePosition(this), ScopePosition(target));
            return DownedRules.CanRevive(IsIncapacitated, IsSeated, target.IsDown.Value,
                target == this, distance);
        }

        /// A pawn's position in the shared scope, out of any container frame.
        private static Vector3 ScopePosition(PlayerController pc)
        {
            Container space = pc.Identity.Space;
            // A pawn outside any container is already in scope coordinates.
            if (space == null) return pc.transform.position;
            return PhysicsFrames.Convert(pc.transform.position, space, null);
        }

        private void CancelRevive()
        {
            // Values are written only when they differ, so nothing is replicated when nothing
            // changed.
            if (ReviveTargetNetId.Value != 0ul) ReviveTargetNetId.Value = 0ul;
            if (ReviveProgress.Value != 0f) ReviveProgress.Value = 0f;
        }

        [AuthorityRpc]
        private void RpcRevive()
        {
            Revive();
        }

        /// Authority: brings a downed pawn back with some health and a short
        /// spell of protection.
        private void Revive()
        {
            // Only the authority may apply this. A pawn that is no longer down is left alone, so a
            // late or duplicate revive does nothing.
            if (!HasAuthority || !IsDown.Value) return;
            IsDown.Value = false;
            Health.Value = DownedRules.RevivedHealth(MaxHealth);
            // Regeneration counts from the revive as if from a hit, so the pawn does not
            // regenerate at once.
            _lastDamageTick = NetworkTime.Tick;
            _protectedUntilTick = NetworkTime.Tick + ProtectionTicks;
            _downedBy = "";
        }

        /// Server authority: starts or stops reviving a target.
        [ServerRpc]
        private void RpcReviveHold(ulong targetNetId, bool hold)
        {
            // Letting go is always accepted. Starting a hold is checked below.
            if (!HasAuthority) return;
            if (!hold)
            {
                CancelRevive();
                return;
            }
            PlayerController target = FindEntity(targetNetId)?.GetComponent<PlayerController>();
            if (target == null || !CanReviveNow(target))
            {
                CancelRevive();
                return;
            }
            // Starting a hold, even on the same target, restarts the progress from zero.
            ReviveTargetNetId.Value = targetNetId;
            ReviveProgress.Value = 0f;
            _reviveStartTick = NetworkTime.Tick;
        }

        [ServerRpc]
        private void RpcGiveUp()
        {
            // The pawn must leave the down state before Die, so the death is not treated as a
            // second down.
            if (!HasAuthority || !IsDown.Value) return;
            IsDown.Value = false;
            NebulaLog.Info(PlayerName.Value + " gave up");
            Die(_lastAttacker, _downedBy);
        }

        /// Development aid: downs the owner's own pawn.
        public void RequestDevDown()
        {
            if (IsOwner) ServerRpc(RpcDevDown);
        }

        [ServerRpc]
        private void RpcDevDown()
        {
            if (!HasAuthority || IsIncapacitated) return;
            // Protection is cleared so the test damage is not absorbed right after a revive.
            _protectedUntilTick = 0u;
            // 1000 damage is meant to exceed any health and send the pawn down through the normal
            // damage path.
            ApplyDamage(1000f, NetId, PlayerName.Value, transform.position, false);
        }

        [ClientRpc]
        private void RpcDowned(string attacker)
        {
            // Only the owner keeps the killer name, for its own screen.
            if (IsOwner) LastKillerName = attacker;
        }

        /// <summary>
        /// Field order must match ReadDownHandover.
        /// </summary>
        private void WriteDownHandover(NetworkWriter writer)
        {
            writer.WriteUInt(_lastDamageTick);
            writer.WriteUInt(_reviveStartTick);
            // A null attacker name is written as an empty string.
            writer.WriteString(_downedBy ?? "");
        }

        private void ReadDownHandover(NetworkReader reader)
        {
            _lastDamageTick = reader.ReadUInt();
            _reviveStartTick = reader.ReadUInt();
            _downedBy = reader.ReadString();
        }

        /// A downed pawn only falls under gravity.
        private void SimulateDown(float dt)
        {
            IsJetpacking = false;
            Vector3 position = Depenetrate(transform.position);
            // On the ground vertical speed is held at zero. In the air it grows by Gravity each
            // second.
            _verticalVelocity = IsGrounded ? 0f : _verticalVelocity - Gravity * dt;
            position = MoveVertical(position, _verticalVelocity * dt);
            transform.position = position;
            Identity.Motion.Velocity = new Vector3(0f, _verticalVelocity, 0f);
        }

        /// Owner input while down: drops whatever the pawn was doing and
        /// lets the player hold Interact to give up.
        private void UpdateDownInput(bool locked)
        {
            // Going down drops every action in progress: revive request, placing, carried crate
            // and crew hold.
            StopReviveRequest();
            CancelPlacing();
            if (IsHoldingCrate) RequestTractorRelease();
            _lookingAtPawn = null;
            ResetCrewHold();

            InteractionPrompt prompt = new InteractionPrompt("Player/Interact", "Hold to give up", "", "");
            SetPrompt(in prompt);

            // The hold only counts while input is locked to the game and Interact is held.
            bool holding = locked && GameControls.Interact.IsPressed();
            // Unscaled time keeps the 2.5 s hold the same whatever the time scale. For example,
            // 1.25 s held gives 0.5 progress.
            _giveUpHeld = holding ? _giveUpHeld + Time.unscaledDeltaTime : 0f;
            GiveUpHoldProgress = Mathf.Clamp01(_giveUpHeld / 2.5f);
            // The request is re-armed only after release, so one full hold sends exactly one
            // give-up.
            if (!holding) _giveUpSent = false;
            // _giveUpSent keeps later frames at full progress from sending the request again.
            if (GiveUpHoldProgress >= 1f && !_giveUpSent)
            {
                _giveUpSent = true;
                RequestGiveUp();
            }
        }

        public void RequestGiveUp()
        {
            // The owner only asks while down. The server checks again.
            if (IsOwner && IsDown.Value) ServerRpc(RpcGiveUp);
        }

        public void RequestRevive(PlayerController target)
        {
            if (!IsOwner || target == null) return;
            // The request is remembered locally so the prompt and the stop logic know a hold is
            // active.
            _reviveRequested = target.NetId;
            ServerRpc(RpcReviveHold, target.NetId, true);
        }

        /// Owner input: holding Interact on a downed pawn revives it; letting
        /// go or looking away stops.
        private void UpdateReviveInput(bool locked)
        {
            // A target counts only while it is down and this pawn is not incapacitated itself.
            PlayerController target = locked && _lookingAtPawn != null
                && _lookingAtPawn.IsDown.Value && !IsIncapacitated ? _lookingAtPawn : null;
            bool holding = target != null && GameControls.Interact.IsPressed();
            // Only a fresh press starts a revive. A button already held when the crosshair reaches
            // a downed pawn does not.
            if (holding && _reviveRequested == 0ul && GameControls.Interact.WasPressedThisFrame())
                RequestRevive(target);
            // The request stops on release or when looking at a different pawn. target is only
            // read when holding is true, so it is never null there.
            if (_reviveRequested != 0ul && (!holding || target.NetId != _reviveRequested))
                StopReviveRequest();
        }

        private void StopReviveRequest()
        {
            // Without a request nothing is sent, so calling this every frame costs no RPCs.
            if (_reviveRequested == 0ul) return;
            _reviveRequested = 0ul;
            ServerRpc(RpcReviveHold, 0ul, false);
        }

        private static InteractionPrompt RevivePromptFor(PlayerController target)
        {
            return new InteractionPrompt("Player/Interact", "Hold to revive", target.PlayerName.Value, "");
        }

        // --- Gear ---

        /// The Gear compartment, looked up by name; -1 without an item
        /// container.
        public int GearIndex
        {
            get
            {
                ItemContainer items = Items;
                // -1 means there is no Gear compartment.
                return items == null ? -1 : items.IndexOf("Gear");
            }
        }

        /// The storage of the Gear compartment, or null without an item
        /// container.
        public ItemStorage Gear
        {
            get
            {
                ItemContainer items = Items;
                return items == null ? null : items.Storage(GearIndex);
            }
        }

        /// True when this container compartment is some pawn's Gear grid.
        public static bool IsGearCompartment(ItemContainer container, int index)
        {
            // This only matches containers on a pawn. The same name on another container does not
            // count.
            return container != null
                && container.GetComponent<PlayerController>() != null
                && index >= 0
                && index == container.IndexOf("Gear");
        }

        // Both read Gear (null until replicated, so both read 1.0).

        /// Product of every worn gear's factor, read from Crafting.Gear.
        /// Each factor is floored at 0.01 so a bad definition can't zero or
        /// invert anything.
        private float GearFactor(System.Func<GearDefinition, float> factor)
        {
            ItemStorage gear = Gear;
            // Nothing worn, or Gear not replicated yet, gives 1.0.
            float factor_ = 1f;
            if (gear == null) return factor_;
            Crafting database = Crafting.Default;
            foreach (ItemStack worn in gear.Stacks)
            {
                GearDefinition def = database.Gear(worn.ItemId);
                // Empty stacks and items that are not gear are skipped.
                if (def != null && worn.Count > 0)
                    factor_ *= Mathf.Max(0.01f, factor(def));
            }
            return factor_;
        }

        /// Multiplier on this pawn's mining rate from worn gear; 1.0 with
        /// nothing worn.
        public float MiningRate => GearFactor(g => g.MiningRate);

        /// Multiplier on this pawn's weapon damage from worn gear; 1.0 with
        /// nothing worn.
        public float WeaponDamageFactor => GearFactor(g => g.WeaponDamage);

        /// What is worn in Gear's equip slot, or null if that slot is empty.
        public GearDefinition WornIn(GearSlot slot)
        {
            ItemStorage gear = Gear;
            if (gear == null) return null;
            foreach (ItemStack worn in gear.Stacks)
            {
                GearDefinition def = Crafting.Default.Gear(worn.ItemId);
                // The first matching stack wins. Only one piece per slot is expected.
                if (def != null && def.Slot == slot && worn.Count > 0) return def;
            }
            return null;
        }

        /// Asks the server to wear a piece from the inventory. One per slot;
        /// the server enforces it. Owner only.
        public void RequestEquip(string itemId)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId)) return;
            ServerRpc(RpcEquip, itemId);
        }

        /// Asks the server to take a worn piece off. Owner only.
        public void RequestUnequip(string itemId)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId)) return;
            ServerRpc(RpcUnequip, itemId);
        }

        /// Asks the server to install a ship-upgrade chip from the inventory
        /// into the pawn's ship. Owner only.
        public void RequestInstall(string itemId)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId)) return;
            ServerRpc(RpcInstall, itemId);
        }

        /// Moves one of the item from the inventory into the Gear compartment
        /// and applies its inventory bonus. Server authority.
        [ServerRpc]
        private void RpcEquip(string itemId)
        {
            if (!HasAuthority) return;

            GearDefinition def = Crafting.Default.Gear(itemId);
            // ContainerId.None marks a missing compartment. It is tested below instead of indexing
            // a missing container.
            Economy.ContainerId inventory = Items != null
                ? Items.ContainerIdOf(InventoryIndex) : Economy.ContainerId.None;
            // GearIndex is -1 without a Gear compartment, so it is tested before ContainerIdOf.
            Economy.ContainerId gearToken = Items != null && GearIndex >= 0
                ? Items.ContainerIdOf(GearIndex) : Economy.ContainerId.None;
            if (IsIncapacitated || def == null || inventory.IsNone || gearToken.IsNone)
            {
                SendItemUse(ItemUseKind.Equip, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // Mirrors for the refusal messages; the store decides for real.
            if (Inventory.Count(itemId) <= 0)
            {
                SendItemUse(ItemUseKind.Equip, ItemUseOutcome.NoItem, itemId);
                return;
            }
            // One piece per slot. An occupied slot is refused before reaching the store.
            if (WornIn(def.Slot) != null)
            {
                SendItemUse(ItemUseKind.Equip, ItemUseOutcome.SlotTaken, itemId);
                return;
            }

            // The inventory is both the source and the container that receives the piece's bonus
            // capacity.
            EconomyService.Store
                .EquipGear(inventory, gearToken, itemId,
                    inventory, def.InventoryBonusUnits, 0UL)
                .Then(r => SendItemUse(ItemUseKind.Equip,
                    r.Ok ? ItemUseOutcome.Done
                        : r.Error == EconomyError.NotEnoughItems ? ItemUseOutcome.NoItem
                        : ItemUseOutcome.Unavailable, itemId));
        }

        /// Moves one of the item from the Gear compartment back into the
        /// inventory and removes its bonus. Server authority.
        [ServerRpc]
        private void RpcUnequip(string itemId)
        {
            if (!HasAuthority) return;

            Economy.ContainerId inventory = Items != null
                ? Items.ContainerIdOf(InventoryIndex) : Economy.ContainerId.None;
            Economy.ContainerId gearToken = Items != null && GearIndex >= 0
                ? Items.ContainerIdOf(GearIndex) : Economy.ContainerId.None;
            if (IsIncapacitated || inventory.IsNone || gearToken.IsNone)
            {
                SendItemUse(ItemUseKind.Unequip, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // Counted in Gear only to pick the refusal message. The store makes the real check.
            if (Gear.Count(itemId) <= 0)
            {
                SendItemUse(ItemUseKind.Unequip, ItemUseOutcome.NoItem, itemId);
                return;
            }

            // The bonus is removed from the inventory that is also receiving the piece.
            EconomyService.Store
                .UnequipGear(gearToken, inventory, itemId, inventory)
                .Then(r => SendItemUse(ItemUseKind.Unequip,
                    r.Ok ? ItemUseOutcome.Done
                        // No room in the inventory for the item once its
                        // bonus is gone - nothing moved.
                        : r.Error == EconomyError.NoSpace
                            || r.Error == EconomyError.NoDataSpace
                        ? ItemUseOutcome.InventoryFull : ItemUseOutcome.Unavailable, itemId));
        }

        /// Consumes one owned ship-upgrade chip and installs it on the pawn's
        /// ship. If the ship is gone once the chip is taken, the chip is
        /// handed back. Server authority.
        [ServerRpc]
        private void RpcInstall(string itemId)
        {
            if (!HasAuthority) return;

            ShipUpgradeDefinition def = Crafting.Default.ShipUpgrade(itemId);
            Economy.ContainerId inventory = Items != null
                ? Items.ContainerIdOf(InventoryIndex) : Economy.ContainerId.None;
            if (IsIncapacitated || def == null || inventory.IsNone)
            {
                SendItemUse(ItemUseKind.Install, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // This count only chooses the message. The store's Remove makes the real check.
            if (Inventory.Count(itemId) <= 0)
            {
                SendItemUse(ItemUseKind.Install, ItemUseOutcome.NoItem, itemId);
                return;
            }
            ShipController ship = ShipForUpgrade();
            if (ship == null) { SendItemUse(ItemUseKind.Install, ItemUseOutcome.NoShip, itemId); return; }
            // An upgrade the ship already has is refused before any chip is taken.
            if (ship.Has(def.Upgrade))
            {
                SendItemUse(ItemUseKind.Install, ItemUseOutcome.AlreadyInstalled, itemId);
                return;
            }

            // The chip is taken first. The upgrade is installed only once the store confirms the
            // removal.
            EconomyService.Store
                .Remove(inventory, new Economy.ItemAmount(itemId, 1))
                .Then(r =>
                {
                    // The Unity null check covers a pawn destroyed while the store was answering.
                    if (this == null) return;
                    if (!r.Ok)
                    {
                        SendItemUse(ItemUseKind.Install,
                            r.Error == EconomyError.NotEnoughItems ? ItemUseOutcome.NoItem : ItemUseOutcome.Unavailable, itemId);
                        return;
                    }
                    // The ship may have despawned while the chip was being taken, so the chip is
                    // granted back and nothing is lost.
                    if (ship == null || !ship.IsSpawned)
                    {
                        EconomyService.Store.Grant(inventory, new Economy.ItemAmount(itemId, 1));
                        SendItemUse(ItemUseKind.Install, ItemUseOutcome.NoShip, itemId);
                        return;
                    }
                    ship.RequestInstall(def.Upgrade);
                    NebulaLog.Info($"[ship] {PlayerName.Value} installed {def.Upgrade} on {ship.name} ({ship.HullId.Value})");
                    SendItemUse(ItemUseKind.Install, ItemUseOutcome.Done, itemId);
                });
        }

        /// The ship a chip installs into: the one carrying the pawn's
        /// container, else the nearest usable one within 20 m. Null when the
        /// pawn may not use it.
        private ShipController ShipForUpgrade()
        {
            ShipController onShip = null;
            // The container chain is walked outward. The first dynamic container with a carrier
            // that has a ShipController is the ship the pawn is on.
            for (Container c = Container; c != null && onShip == null; c = c.Parent)
            {
                if (c.IsDynamic && c.Carrier != null)
                    onShip = c.Carrier.GetComponent<ShipController>();
            }

            if (onShip == null)
            {
                // The pawn and candidate ships are compared in shared scope coordinates.
                Vector3 position = Identity.ToScope(transform.position);
                // Squared distances avoid a square root. A ship 15 m away gives 225, which is
                // under 400.
                float maxDist = 400f;// 20 m, squared
                foreach (var candidate in FindObjectsByType<ShipController>())
                {
                    if (candidate.Identity == null || !candidate.IsSpawned) continue;
                    if (!ShipAccess.CanUse(candidate, this)) continue;
                    Vector3 distance = candidate.Identity.ToScope(candidate.transform.position);
                    float dist = (distance - position).sqrMagnitude;
                    // The limit shrinks to each closer hit, so the nearest usable ship within 20 m
                    // wins.
                    if (dist < maxDist) { maxDist = dist; onShip = candidate; }
                }
            }

            // Access is checked again because the ship found by the container walk has not been
            // checked yet.
            if (onShip == null || !ShipAccess.CanUse(onShip, this)) return null;
            return onShip;
        }

        public static event System.Action<PlayerController, ItemReport> ItemReportReceived;

        // --- Storage ---

        /// The pawn's own carried inventory, found by component.
        public ItemContainer Items
        {
            get
            {
                if (_items != null) return _items;
                // The component lookup runs once and is cached.
                return _items = GetComponent<ItemContainer>();
            }
        }

        /// The Inventory compartment's index, looked up by name; 0 when not
        /// found.
        public int InventoryIndex
        {
            get
            {
                ItemContainer items = Items;
                // A missing Inventory compartment (-1) falls back to compartment 0.
                return items == null ? 0 : Mathf.Max(0, items.IndexOf("Inventory"));
            }
        }

        /// The carried inventory's storage, or null without an item
        /// container.
        public ItemStorage Inventory
        {
            get
            {
                ItemContainer items = Items;
                return items == null ? null : items.Storage(InventoryIndex);
            }
        }

        /// Raised on the owner when it opens a fabricator kiosk.
        public static event System.Action<PlayerController, Fabricator> FabricatorOpened;

        /// Raised on the owner when the server reports a craft result.
        public static event System.Action<PlayerController, CraftResult> CraftResultReceived;
        /// <summary>
        /// Static events are cleared on load so handlers from a previous play session, when domain
        /// reload is off, do not fire again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetFabricatorStatics()
        {
            FabricatorOpened = null;
            CraftResultReceived = null;
        }

        /// The compartment index for a fabricator part, or -1 without an item
        /// container.
        public int FabricatorIndex(FabricatorPart part)
        {
            ItemContainer items = Items;
            if (items == null) return -1;
            // Returns -1 when the container has no compartment of that name.
            return items.IndexOf(Fabricator.CompartmentName(part));
        }

        /// The storage for a fabricator part, or null without an item
        /// container.
        public ItemStorage FabricatorStorage(FabricatorPart part)
        {
            ItemContainer items = Items;
            return items == null ? null : items.Storage(FabricatorIndex(part));
        }

        /// Raises FabricatorOpened for the kiosk and asks the server to start
        /// using its fabricator.
        ///
        /// OWNER ONLY.
        private void OpenFabricator(FabricatorKiosk kiosk)
        {
            if (!IsOwner || kiosk == null || kiosk.Fabricator == null) return;
            // The event fires on the owner at once. The server may still refuse the bind.
            FabricatorOpened?.Invoke(this, kiosk.Fabricator);
            RequestUseFabricator(kiosk.Fabricator.FabricatorId);
        }

        /// Asks the server to start (or switch) using this Fabricator.
        /// Idempotent, OWNER ONLY.
        public void RequestUseFabricator(string fabricatorId)
        {
            if (!IsOwner || string.IsNullOrEmpty(fabricatorId)) return;
            ServerRpc(RpcUseFabricator, fabricatorId);
        }

        /// Asks the server to stop using whatever this pawn is using.
        public void RequestStopUsingFabricator()
        {
            if (!IsOwner) return;
            ServerRpc(RpcStopUsingFabricator);
        }

        /// Asks the server to run the blueprint `blueprintId` `times` times
        /// (at most 100).
        ///
        /// OWNER ONLY, like every other request on this class.
        public void RequestCraft(string blueprintId, int times = 1)
        {
            if (!IsOwner || string.IsNullOrEmpty(blueprintId) || times <= 0) return;
            // Counts are clamped to 100 on the client. For example, 250 is sent as 100.
            ServerRpc(RpcCraft, blueprintId, Mathf.Clamp(times, 1, 100));
        }

        /// The server's report on a craft, delivered to the owner.
        [ClientRpc]
        private void RpcCraftResult(CraftResult result)
        {
            if (!IsOwner || result == null) return;
            NebulaLog.Info($"[craft] {PlayerName.Value}: {result}");
            CraftResultReceived?.Invoke(this, result);
        }

        /// Server authority. Validates the Fabricator is real, in range, and
        /// usable, then binds the pawn's three derived-state containers to it
        /// and records it.
        [ServerRpc]
        private void RpcUseFabricator(string fabricatorId)
        {
            if (!HasAuthority) return;

            Fabricator fabricator = Fabricator.Find(fabricatorId);
            // Range, permission, seat and health are all checked on the server, whatever the
            // client sent.
            if (fabricator == null || Items == null || IsIncapacitated
                || IsSeated || !fabricator.InUseRange(this, 1.5f)
                || !fabricator.MayUse(this))
            {
                NebulaLog.Info($"[craft] {PlayerName.Value} can't use Fabricator "
                    + $"'{fabricatorId}' ("
                    + (fabricator == null ? "no such Fabricator"
                        : "not at it, or not allowed") + ")");
                return;
            }

            // The pawn's PLAYER, not the pawn's own id: a pawn's identity is
            // a fresh guid every time it respawns, and a store keyed by it was a
            // different store each time.
            Economy.PlayerKey identity = Items.Owner;
            if (identity.IsNone)
            {
                NebulaLog.Warn($"[craft] {PlayerName.Value}: this pawn has no player "
                    + "identity to keep Fabricator containers under");
                return;
            }
            // Each of the three parts binds a compartment to the fabricator's container for this
            // player. Using another fabricator rebinds them.
            foreach (FabricatorPart part in Fabricator.Parts)
            {
                Items.Bind(FabricatorIndex(part),
                    fabricator.ContainerFor(part, identity),
                    fabricator.SpecFor(part, identity));
            }
            FabricatorInUse.Value = fabricator.FabricatorId;
            // The first range check runs half a second later.
            _nextFabricatorCheck = Time.unscaledTime + 0.5f;
            NebulaLog.Info($"[craft] {PlayerName.Value} is using Fabricator "
                + $"'{fabricator.FabricatorId}'");
        }

        /// Server authority.
        [ServerRpc]
        private void RpcStopUsingFabricator()
        {
            if (!HasAuthority) return;
            StopUsingFabricator("closed the screen");
        }

        /// Unbinds the three Fabricator compartments and clears
        /// FabricatorInUse. Server authority; no-op when not using a
        /// Fabricator.
        private void StopUsingFabricator(string why)
        {
            // Without a fabricator in use this does nothing, so calling it twice is harmless.
            if (string.IsNullOrEmpty(FabricatorInUse.Value)
                || Items == null) return;
            foreach (FabricatorPart part in Fabricator.Parts)
                Items.Unbind(FabricatorIndex(part));
            NebulaLog.Info($"[craft] {PlayerName.Value} stopped using Fabricator "
                + $"'{FabricatorInUse.Value}' ({why})");
            FabricatorInUse.Value = "";
        }

        /// Stops using the Fabricator when it is gone, the pawn is dead or
        /// seated, or the pawn walked out of range.
        ///
        /// Server authority, checked every 0.5s.
        private void UpdateFabricatorAuthority()
        {
            if (string.IsNullOrEmpty(FabricatorInUse.Value)
                || Time.unscaledTime < _nextFabricatorCheck) return;
            // Checks run at most every 0.5 s of unscaled time.
            _nextFabricatorCheck = Time.unscaledTime + 0.5f;

            var fabricator = Fabricator.Find(FabricatorInUse.Value);
            if (fabricator == null)
            {
                StopUsingFabricator("it's gone");
            }
            else if (IsIncapacitated || IsSeated)
            {
                StopUsingFabricator("dead or seated");
            }
            else if (!fabricator.InUseRange(this, 1.5f))
            {
                StopUsingFabricator("walked away");
            }
        }

        /// Server authority. Validates the craft, then runs it across the
        /// pawn's three containers as one store transaction.
        [ServerRpc]
        private void RpcCraft(string blueprintId, int times)
        {
            if (!HasAuthority) return;

            var result = new CraftResult
            {
                FabricatorId = FabricatorInUse.Value,
                BlueprintId = blueprintId ?? ""
            };
            Fabricator kiosk = Fabricator.Find(FabricatorInUse.Value);
            BlueprintDefinition blueprint = Crafting.Default.Blueprint(blueprintId);
            // Clamped again on the server, because the RPC value is whatever the client sent.
            times = Mathf.Clamp(times, 1, 100);
            if (IsIncapacitated || IsSeated || Items == null)
            {
                result.Refusal = CraftRefusal.Unavailable;
            }
            else if (kiosk == null || !kiosk.InUseRange(this, 1.5f))
            {
                result.Refusal = CraftRefusal.NotAtFabricator;
            }
            else
            {
                result.Refusal = CraftRules.Check(blueprint,
                    FabricatorStorage(FabricatorPart.Data),
                    FabricatorStorage(FabricatorPart.Input),
                    FabricatorStorage(FabricatorPart.Output), times);
            }
            // Any refusal is reported without touching the store.
            if (result.Refusal != CraftRefusal.None)
            {
                SendCraftResult(result);
                return;
            }

            // The first output line is the reported product. For example, a quantity of 2 with
            // times 5 reports 10.
            RecipeLine main = blueprint.Outputs[0];
            result.ProductId = main.ItemId;
            result.Count = main.Quantity * times;

            Economy.ContainerId data = Items.ContainerIdOf(FabricatorIndex(FabricatorPart.Data));
            Economy.ContainerId input = Items.ContainerIdOf(FabricatorIndex(FabricatorPart.Input));
            Economy.ContainerId output = Items.ContainerIdOf(FabricatorIndex(FabricatorPart.Output));
            EconomyService.Store.Craft(data, blueprint.Id, input, output,
                CraftRules.Amounts(blueprint.Inputs),
                CraftRules.Amounts(blueprint.Outputs), (uint)times)
                .Then(r =>
                {
                    // The Unity null check; after that, the pawn's fields are safe to read.
                    if (this == null) return;// The player left while the store decided.
                    if (!r.Ok)
                    {
                        NebulaLog.Info($"[craft] {PlayerName.Value}: the store refused "
                            + $"{times} x {blueprint.Id}: {r}");
                        // Store errors are folded into the fewer craft refusals. Any error not
                        // listed becomes Unavailable.
                        result.Refusal = r.Error == EconomyError.NoBlueprint
                            ? CraftRefusal.NoBlueprint
                            : r.Error == EconomyError.NotEnoughItems
                            ? CraftRefusal.MissingInputs
                            : r.Error == EconomyError.NoSpace
                                || r.Error == EconomyError.NoDataSpace
                                || r.Error == EconomyError.TooBig
                            ? CraftRefusal.NoSpace : CraftRefusal.Unavailable;
                        // A refused craft reports no products.
                        result.Count = 0;
                    }
                    SendCraftResult(result);
                });
        }

        /// Logs the result, then sends it to the owning client when this
        /// pawn is spawned and owned by a player.
        private void SendCraftResult(CraftResult result)
        {
            // The pawn may be destroyed before a deferred result arrives.
            if (this == null) return;
            NebulaLog.Info($"[craft] {PlayerName.Value} at '{result.FabricatorId}': {result}");
            // Like crew notices, only the authority sends, and server-driven pawns only log.
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            OwnerRpc(RpcCraftResult, result);
        }

        /// Asks the server to move items between this pawn's inventory and
        /// another container's compartment.
        ///
        /// OWNER ONLY, like every other request here.
        public void RequestTransfer(ItemContainer container, bool toContainer,
            string itemId, int count, string metadata = "", int compartment = 0)
        {
            if (!IsOwner || container == null || !container.IsSpawned
                || string.IsNullOrEmpty(itemId) || count <= 0) return;
            ServerRpc(RpcTransferItems, new ItemMove
            {
                OtherNetId = container.NetId,
                // The compartment the window is showing, so the server can
                // police the grant against THAT compartment.
                ToIndex = (byte)compartment,
                ItemId = itemId,
                Metadata = metadata ?? "",
                Count = count
            }, toContainer);
        }

        /// Asks the server to give this pawn items. Owner only.
        public void RequestGiveItem(string itemId, int count)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId) || count <= 0) return;
            ServerRpc(RpcGiveItem, itemId, count);
        }
    }
}
