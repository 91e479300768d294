using System.Collections.Generic;
using UnityEngine;
using Nebula;
using Nebula.World;
using UnityEngine.UI;
using QFSW.QC;
using Tellatia.Economy;

namespace Tellatia
{
    // Player pawn: inventory transfers, storage access and mining.
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        public PlayerWallet Wallet => _wallet != null ? _wallet : _wallet = GetComponent<PlayerWallet>();
        // The blueprint ids the wallet mirrors (the tab screen lists them); none without a wallet.
        public IReadOnlyList<string> Blueprints => Wallet != null ? Wallet.Blueprints : System.Array.Empty<string>();

        // Dev verb: ?givecredits 100 / ?givecredits -50. The amount travels to
        // the server, which settles PlayerWallet.Owner and logs the result.
        public void RequestGiveCredits(long amount)
        {
            if (!IsOwner || amount == 0) return;
            ServerRpc(RpcGiveCredits, amount);
        }

        // Authority side of ?givecredits: credits or debits the wallet owner.
        [ServerRpc]
        private void RpcGiveCredits(long amount)
        {
            if (!HasAuthority) return;
            var wallet = Wallet;
            if (wallet == null || wallet.Owner.IsNone)
            {
                NebulaLog.Warn($"[economy] {PlayerName.Value}: givecredits refused, this pawn has no wallet owner");
                return;
            }
            var store = EconomyService.Store;
            var task = amount > 0
                ? store.Credit(wallet.Owner, amount, "dev: givecredits")
                : store.Debit(wallet.Owner, -amount, "dev: givecredits");
            string who = PlayerName.Value;
            task.Then(r => NebulaLog.Info($"[economy] {who} givecredits {amount}: {r}"));
        }

        // Dev verb: ?scrapcrate / ?scrapcrate contents. Authority decides which
        // container is in reach, so a forged request can only scrap a crate
        // this player could already use.
        public void RequestScrapCrate(bool destroyContents)
        {
            if (!IsOwner) return;
            ServerRpc(RpcScrapCrate, destroyContents);
        }

        // Authority side of ?scrapcrate: takes the first crate the player has
        // reach of.
        [ServerRpc]
        private void RpcScrapCrate(bool destroyContents)
        {
            if (!HasAuthority || Items == null) return;
            Crate crate = null;
            foreach (var candidate in ItemContainer.InReach(this))
                if (candidate.TryGetComponent(out crate)) break;
            if (crate == null)
            {
                NebulaLog.Info($"[cargo] {PlayerName.Value} scrapcrate: no crate within reach");
                return;
            }
            crate.Scrap(destroyContents ? 0ul : Items.ContainerIdOf(InventoryIndex).Value,
                        $"{PlayerName.Value} used scrapcrate");
        }

        // Authority side of a single item transfer. Count, storage, reach and a cache's lock
        // are checked here, and every outcome is reported to the initiating pawn.
        [ServerRpc]
        private void RpcTransferItems(ItemMove request, bool toContainer)
        {
            if (!HasAuthority || request == null) return;
            var report = new ItemReport
            {
                Action = ItemAction.Transfer,
                ContainerNetId = request.OtherNetId,
                ToContainer = toContainer,
                ItemId = request.ItemId,
                Metadata = request.Metadata,
                Requested = request.Count
            };
            var local = Items;
            var other = ItemContainer.Find(request.OtherNetId);
            int otherIndex = request.ToIndex;
            report.Noun = toContainer ? (other != null ? other.NounOf(otherIndex) : "container") : InventoryNoun;
            string otherName = other != null ? other.name : request.OtherNetId.ToString();

            ItemRefusal why = ItemRefusal.None;
            if (IsIncapacitated || IsSeated) why = ItemRefusal.Unavailable;
            else if (request.Count <= 0) why = ItemRefusal.InvalidCount;
            else if (local == null || other == null || other.Storage(otherIndex) == null || other.GetComponent<PlayerController>() != null)
                why = ItemRefusal.NoContainer;
            else if (!CanUseContainer(other, out var refusal)) why = refusal;

            if (why != ItemRefusal.None)
            {
                report.Refusal = why;
                SendItemReport(report, (toContainer ? "into " : "out of ") + otherName);
                return;
            }

            System.Action<ItemTransfer> answer = result =>
            {
                report.Moved = result.Moved;
                report.Refusal = result.Refusal;
                SendItemReport(report, (toContainer ? "into " : "out of ") + otherName);
            };
            if (toContainer)
                ItemContainer.TransferAsync(local, InventoryIndex, other, otherIndex,
                                           request.ItemId, request.Metadata, request.Count, answer);
            else
                ItemContainer.TransferAsync(other, otherIndex, local, InventoryIndex,
                                           request.ItemId, request.Metadata, request.Count, answer);
        }

        // Authority side of a plain item grant into the player's own inventory.
        [ServerRpc]
        private void RpcGiveItem(string itemId, int count)
        {
            if (!HasAuthority || Items == null) return;
            var report = new ItemReport
            {
                Action = ItemAction.Give,
                ItemId = itemId ?? "",
                Requested = count,
                Noun = InventoryNoun
            };
            Items.AddAsync(InventoryIndex, itemId, count, "", (added, shortfall) =>
            {
                report.Moved = added;
                report.Refusal = shortfall;
                SendItemReport(report, "give");
            });
        }

        // Dev verb: ?crategive. The server picks the container.
        public void RequestGiveNearestContainer(string itemId, int count)
        {
            if (!IsOwner || string.IsNullOrEmpty(itemId) || count <= 0) return;
            ServerRpc(RpcGiveContainer, itemId, count);
        }

        // In-reach container for ?crategive. Every pawn carries an inventory,
        // so those are skipped: "container" means a crate, a locker, anything
        // that is not a person. Authority decides which one; the client is
        // not trusted to aim.
        [ServerRpc]
        private void RpcGiveContainer(string itemId, int count)
        {
            if (!HasAuthority) return;
            var report = new ItemReport
            {
                Action = ItemAction.GiveContainer,
                ToContainer = true,
                ItemId = itemId ?? "",
                Requested = count
            };
            ItemContainer target = null;
            foreach (var container in ItemContainer.InReach(this))
            {
                if (container.GetComponent<PlayerController>() == null) { target = container; break; }
            }
            if (target == null)
            {
                report.Refusal = ItemRefusal.NoContainer;
                SendItemReport(report, "crategive to nothing in reach");
                return;
            }
            report.ContainerNetId = target.NetId;
            report.Noun = target.NounOf(0);
            string targetName = target.name;
            target.AddAsync(0, itemId, count, "", (added, shortfall) =>
            {
                report.Moved = added;
                report.Refusal = shortfall;
                SendItemReport(report, "crategive to " + targetName);
            });
        }

        // Logs the outcome of an inventory request and sends it to the owner.
        private void SendItemReport(ItemReport report, string what)
        {
            if (this == null) return;
            NebulaLog.Info($"[inventory] {PlayerName.Value} {what}: {report}");
            NotifyItemReport(report);
        }

        // Raised when the owning player opens a storage; the UI subscribes.
        public static event System.Action<PlayerController, ItemContainer> ContainerOpened;

        // Static request bus can retain prior subscribers across Domain Reload
        // disabled Play Mode sessions. Reset it at subsystem registration so a
        // previous manager/controller cannot receive requests in a new session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetContainerStatics() => ContainerOpened = null;

        // The batch is one request however many slots the drag touched: one
        // validation, one transfer, one report.
        public void RequestMoveItems(ItemContainer from, int fromIndex,
            ItemContainer to, int toIndex, IReadOnlyList<ItemStack> stacks)
        {
            if (!IsOwner || from == null || to == null || !from.IsSpawned || !to.IsSpawned
                || stacks == null || stacks.Count == 0) return;
            var batch = new ItemMoveBatch
            {
                FromNetId = from.NetId, FromIndex = (byte)fromIndex,
                ToNetId = to.NetId, ToIndex = (byte)toIndex
            };
            foreach (var stack in stacks)
            {
                if (stack.Count <= 0) continue;
                if (batch.Stacks.Count >= 64) break;
                batch.Stacks.Add(stack);
            }
            if (batch.Stacks.Count > 0) ServerRpc(RpcMoveItems, batch);
        }

        // Drag a slot out into the world: the stacks go into a pouch next to
        // the player.
        public void RequestDropItems(ItemContainer from, int fromIndex,
            IReadOnlyList<ItemStack> stacks)
        {
            if (!IsOwner || from == null || !from.IsSpawned
                || stacks == null || stacks.Count == 0) return;
            var batch = new ItemMoveBatch { FromNetId = from.NetId, FromIndex = (byte)fromIndex };
            foreach (var stack in stacks)
            {
                if (stack.Count <= 0 || batch.Stacks.Count >= 64) continue;
                batch.Stacks.Add(stack);
            }
            if (batch.Stacks.Count > 0) ServerRpc(RpcDropItems, batch);
        }

        // Called when the owning player interacts with a storage.
        public void OpenContainer(ItemContainer container)
        {
            if (!IsOwner || container == null || !container.IsSpawned) return;
            ContainerOpened?.Invoke(this, container);
        }

        // Take all: safe boxes, crates, lockers, and pouches. Authority validates
        // reach every time: an open panel is a UI state, not proof that the
        // player is still at that storage.
        public void RequestTakeAll(ItemContainer container)
        {
            if (!IsOwner || container == null || !container.IsSpawned || container == Items) return;
            ServerRpc(RpcTakeAll, container.NetId);
        }

        private bool CanUseContainer(ItemContainer container, out ItemRefusal why)
        {
            why = ItemRefusal.None;
            if (container == null) { why = ItemRefusal.NoContainer; return false; }
            if (container == Items) return true;
            if (container.GetComponent<PlayerController>() != null) { why = ItemRefusal.NoContainer; return false; }
            if (!container.InReachOf(this)) { why = ItemRefusal.OutOfReach; return false; }
            var cache = container.GetComponent<ScavCache>();
            if (cache != null && !cache.IsOpen) { why = ItemRefusal.Locked; return false; }
            return true;
        }

        [ServerRpc]
        private void RpcMoveItems(ItemMoveBatch batch)
        {
            if (!HasAuthority || batch == null) return;
            var report = new ItemReport
            {
                Action = ItemAction.Move, ContainerNetId = batch.ToNetId, ToContainer = true
            };
            var from = ItemContainer.Find(batch.FromNetId);
            var to = ItemContainer.Find(batch.ToNetId);
            ItemRefusal refusal;
            foreach (var stack in batch.Stacks) report.Requested += stack.Count;
            if (batch.Stacks.Count > 0) report.ItemId = batch.Stacks[0].ItemId;
            report.Noun = to != null ? to.NounOf(batch.ToIndex) : "container";
            if (IsIncapacitated || IsSeated) report.Refusal = ItemRefusal.Unavailable;
            else if (!CanUseContainer(from, out refusal) || !CanUseContainer(to, out refusal))
                report.Refusal = refusal;
            else if (from.Storage(batch.FromIndex) == null || to.Storage(batch.ToIndex) == null)
                report.Refusal = ItemRefusal.NoContainer;
            // Gear compartments are not general storage: nothing is moved into
            // or out of them by a drag.
            else if (IsGearCompartment(from, batch.FromIndex)
                  || IsGearCompartment(to, batch.ToIndex))
                report.Refusal = ItemRefusal.Locked;
            else
            {
                ItemContainer.TransferMany(from, batch.FromIndex, to, batch.ToIndex, batch.Stacks,
                    (result, shortItem) =>
                    {
                        report.Moved = result.Moved;
                        report.Refusal = result.Refusal;
                        if (result.Refusal != ItemRefusal.None && !string.IsNullOrEmpty(shortItem))
                            report.ItemId = shortItem;
                        SendItemReport(report, $"move {batch}");
                    });
                return;
            }
            SendItemReport(report, $"move {batch}");
        }

        [ServerRpc]
        private void RpcDropItems(ItemMoveBatch batch)
        {
            if (!HasAuthority || batch == null) return;
            var report = new ItemReport
            {
                Action = ItemAction.Drop, ContainerNetId = batch.FromNetId, Noun = PouchTarget
            };
            foreach (var stack in batch.Stacks) report.Requested += stack.Count;
            if (batch.Stacks.Count > 0) report.ItemId = batch.Stacks[0].ItemId;
            var from = ItemContainer.Find(batch.FromNetId);
            var storage = from != null ? from.Storage(batch.FromIndex) : null;
            ItemRefusal refusal;
            if (IsIncapacitated || IsSeated) report.Refusal = ItemRefusal.Unavailable;
            else if (!CanUseContainer(from, out refusal)) report.Refusal = refusal;
            else if (storage == null || from.ContainerIdOf(batch.FromIndex).IsNone)
                report.Refusal = ItemRefusal.NoContainer;
            else if (IsGearCompartment(from, batch.FromIndex))
                report.Refusal = ItemRefusal.Locked;
            else
            {
                DropInto(from, batch, report,
                    () => SendItemReport(report, $"drop {batch}"));
                return;
            }
            SendItemReport(report, $"drop {batch}");
        }

        // Where a dragged slot falls: a pouch that still has room near the
        // player, else a freshly dropped one. Authority-only.
        private void DropInto(ItemContainer from, ItemMoveBatch batch, ItemReport report,
            System.Action done)
        {
            DropPose(out var position, out var rotation);
            var pouch = ItemPouch.NearestWithRoom(position);
            System.Action<ItemTransfer, string> answer = (result, shortItem) =>
            {
                report.Moved = result.Moved;
                report.Refusal = result.Refusal;
                if (result.Refusal != ItemRefusal.None && !string.IsNullOrEmpty(shortItem))
                    report.ItemId = shortItem;
            };
            if (pouch != null)
            {
                ItemContainer.TransferMany(from, batch.FromIndex, pouch.Items, 0, batch.Stacks,
                    (result, item) => { answer(result, item); done(); });
                return;
            }
            var created = ItemPouch.Create(position, rotation);
            if (created == null || created.Contents == null)
            {
                report.Refusal = ItemRefusal.Unavailable;
                done();
                return;
            }
            var pouchContainer = created.Items;
            pouchContainer.AssignContainerId(EconomyIds.NewRandom(), default);
            pouchContainer.AttachToStore();
            var container = Container;
            ItemContainer.TransferMany(from, batch.FromIndex, pouchContainer, 0, batch.Stacks,
                (result, shortItem) =>
                {
                    answer(result, shortItem);
                    if (result.Moved > 0 && created != null)
                    {
                        pouchContainer.PrimeFromStore();
                        if (created.Spawn(container))
                        {
                            done();
                            return;
                        }
                        // Spawn was refused: the stacks already left the
                        // source, so unwind — put them back, drop the orphan
                        // blob, report the loss.
                        EconomyService.Store.DeleteContainer(
                            pouchContainer.ContainerIdOf(0), from.ContainerIdOf(batch.FromIndex));
                        report.Moved = 0;
                        report.Refusal = ItemRefusal.Unavailable;
                    }
                    else if (created != null) pouchContainer.DeleteIfEmptyFromStore(null);
                    if (created != null)
                    {
                        pouchContainer.DetachFromStore();
                        Destroy(created.gameObject);
                    }
                    done();
                });
        }

        // A spot one step ahead of the player, on the ground, facing back
        // toward the player with a slight turn.
        private void DropPose(out Vector3 position, out Quaternion rotation)
        {
            var flat = transform.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            var target = transform.position + flat * 1f;
            position = Identity.PhysicsScene.Raycast(target + Vector3.up * 1.5f, Vector3.down,
                                                     out var down, 4f, LevelMask, QueryTriggerInteraction.Ignore)
                ? down.point : target;
            rotation = Quaternion.LookRotation(-flat, Vector3.up) * Quaternion.Euler(0f, 25f, 0f);
        }

        [ServerRpc]
        private void RpcTakeAll(ulong netId)
        {
            if (!HasAuthority) return;
            var report = new ItemReport { Action = ItemAction.PickUp, ContainerNetId = netId, Noun = InventoryNoun };
            var pouch = ItemContainer.Find(netId);
            var from = pouch != null && pouch != Items ? pouch.Storage(0) : null;
            string pouchName = pouch != null ? pouch.name : netId.ToString();
            ItemRefusal refusal;
            if (IsIncapacitated || IsSeated) report.Refusal = ItemRefusal.Unavailable;
            else if (from == null) report.Refusal = ItemRefusal.NoContainer;
            else if (!CanUseContainer(pouch, out refusal)) report.Refusal = refusal;
            // Gear and bound compartments are not emptied by take-all.
            else if (IsGearCompartment(pouch, 0) || pouch.IsBoundCompartment(0))
                report.Refusal = ItemRefusal.Locked;
            else
            {
                var stacks = new List<ItemStack>(from.Stacks);
                if (stacks.Count > 0) report.ItemId = stacks[0].ItemId;
                ItemContainer.TransferMany(pouch, 0, Items, InventoryIndex, stacks,
                    (result, shortItem) =>
                    {
                        report.Requested = result.Requested;
                        report.Moved = result.Moved;
                        report.Refusal = result.Refusal;
                        if (result.Refusal != ItemRefusal.None && !string.IsNullOrEmpty(shortItem))
                            report.ItemId = shortItem;
                        SendItemReport(report, "picked up from " + pouchName);
                    });
                return;
            }
            SendItemReport(report, "picked up from " + pouchName);
        }

        // ---- interaction prompts ----------------------------------------

        private static InteractionPrompt PouchPrompt(ItemPouch pouch)
            => OpenPrompt(PouchTarget);

        private static InteractionPrompt CachePrompt(ScavCache cache)
            => OpenPrompt(cache.Noun, LockedText(cache));

        // The shared "is this storage available, and why not" prompt: the one
        // place that turns a refusal into player-facing copy.
        public static InteractionPrompt OpenPrompt(string noun, string refusal = "")
            => new InteractionPrompt("Player/Interact", OpenVerb, noun, refusal ?? "");

        // Why a cache cannot be opened right now. Empty when it can: an open
        // cache shows the plain Open prompt, a closed one the line that says
        // what has to happen for it to open.
        public static string LockedText(ScavCache cache)
        {
            if (cache == null || cache.IsOpen) return "";
            if (!Dungeons.TryParse(cache.CampId.Value, out var run))
                return "Clear the camp first";
            return DungeonText.StrongboxLocked(Dungeons.StyleOf(run));
        }

        // ---- inventory report channel -----------------------------------

        // Authority -> owner: the outcome of an inventory request.
        private void NotifyItemReport(ItemReport report)
        {
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            OwnerRpc(RpcItemReport, report);
        }

        [ClientRpc]
        private void RpcItemReport(ItemReport report)
        {
            if (!IsOwner || report == null) return;
            NebulaLog.Info($"[inventory] result for {PlayerName.Value}: {report}");
            ItemReportReceived?.Invoke(this, report);
        }

        // ---- mining -------------------------------------------------------

        public static event System.Action<PlayerController, MiningNotice> MiningResult;

        public static event System.Action<PlayerController, int, int> RegrowAnswered;

        // The owner is firing the mining laser from its own input.
        public bool IsMiningLocally =>
            IsOwner && _toolMode == MultitoolMode.MiningLaser && _fireHeld && !IsSeated && !IsIncapacitated;

        // Remote pawns and autopilot owners follow the replicated flag.
        public bool IsMiningLaserFiring
        {
            get
            {
                if (!IsOwner || Autopilot)
                    return MiningLaserOn.Value && !IsIncapacitated && !IsSeated;
                return IsMiningLocally;
            }
        }

        public ResourceNode LookingAtNode => _lookingAtNode;

        public ResourceNode NodeUnderCrosshair() => NodeAlong(EyePosition, AimDirection);

        private ResourceNode NodeAlong(Vector3 origin, Vector3 direction)
        {
            if (!Identity.PhysicsScene.Raycast(origin, direction, out var hit, 20f, LevelMask,
                                               QueryTriggerInteraction.Ignore))
                return null;
            return ResourceNodes.ForCollider(hit.collider);
        }

        // Prompt for the node under the crosshair: the mining verb, plus why
        // nothing would come off it (depleted, or no room in the inventory).
        // The depleted line is rebuilt only when its minute count changes.
        private InteractionPrompt MiningPromptFor(ResourceNode node)
        {
            string verb = Mining.VerbFor(node.Layer.Kind);
            long now = ChunkState.NowUnixMs;
            ObjectState? state = node.State;
            string refusal = "";
            if (Mining.Remaining(state, node.Yield, now) <= 0)
            {
                int minutes = state.HasValue ? Mining.MinutesUntil(state.Value, now) : 0;
                if (minutes != _depletedMinutesShown)
                {
                    _depletedMinutesShown = minutes;
                    _depletedRefusal = state.HasValue ? Mining.DepletedRefusal(state.Value, now) : "Depleted";
                }
                refusal = _depletedRefusal;
            }
            else if (Inventory != null && Inventory.FitCount(node.ItemId, "") <= 0)
                refusal = InventoryFullText;
            return new InteractionPrompt(TractorGrabAction, verb, node.DisplayName, refusal);
        }

        // Dev verb: regrow the nodes within a radius, clamped on the way out.
        public void RequestRegrowNodes(float radius)
        {
            if (!IsOwner) return;
            ServerRpc(RpcRegrowNodes, Mathf.Clamp(radius, 1f, 500f));
        }

        // Authority -> owner result for one pulse, granted or refused.
        [ClientRpc]
        private void RpcMiningResult(string itemId, int count, byte outcomeAndKind)
        {
            if (!IsOwner) return;
            var notice = new MiningNotice(
                itemId, count,
                (MineOutcome)(outcomeAndKind & 15),
                (ResourceNodeKind)(outcomeAndKind >> 4));
            if (notice.Outcome == MineOutcome.InventoryFull)
                NebulaLog.Info($"[mining] {PlayerName.Value}: inventory full ({itemId})");
            MiningResult?.Invoke(this, notice);
        }

        [ClientRpc]
        private void RpcRegrowAnswered(int asked, int cleared)
        {
            if (!IsOwner) return;
            RegrowAnswered?.Invoke(this, asked, cleared);
        }

        // Authority: is a pulse owed this tick? Fires only with the mining laser
        // selected and the trigger held, aimed along the eye ray.
        private void SimulateMiningAuthority(uint tick, in GameInput input)
        {
            if (Multitool.FromByte(input.Tool) != MultitoolMode.MiningLaser || !input.Fire)
                return;
            // A pulse whose answer never arrived must not stall mining.
            const float pendingTimeoutSeconds = 3f;
            if (_mineInFlight && Time.unscaledTime - _mineInFlightSince > pendingTimeoutSeconds)
                _mineInFlight = false;
            if (_mineInFlight || tick < _nextMineTick) return;
            _nextMineTick = tick + (uint)Mathf.Max(1, Mathf.RoundToInt(0.25f / Mathf.Max(0.1f, MiningRate) * 60f));

            var node = NodeAlong(EyePosition, AimDirection);
            if (node == null) return;
            MinePulse(node, node.State, 2);
        }

        // One compare-and-set on the node's state per pulse. The amount is
        // derived from the state the pulse names (Mining.Plan); on a conflict
        // the pulse is derived again from the state that won, while tries
        // remain. Ticks never wait on the answer. Authority.
        private void MinePulse(ResourceNode node, ObjectState? seen, int triesLeft)
        {
            var inventory = Inventory;
            var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (inventory == null || worker == null || node.Layer == null) return;
            var layer = node.Layer;
            int room = inventory.FitCount(layer.ItemId);
            var plan = Mining.Plan(seen, layer.Yield, Mining.UnitsPerPulse, room,
                                   ChunkState.NowUnixMs, layer.RegrowMilliseconds);
            if (plan.Outcome == MineOutcome.Depleted) return;
            if (plan.Outcome == MineOutcome.InventoryFull)
            {
                const float noticeSeconds = 3f;
                if (Time.unscaledTime - _fullNoticeAt < noticeSeconds) return;
                _fullNoticeAt = Time.unscaledTime;
                NebulaLog.Info($"[mining] {PlayerName.Value}: inventory full, {node} untouched");
                NotifyMining(layer.ItemId, 0, MineOutcome.InventoryFull, layer.Kind);
                return;
            }

            // One pulse in flight at a time; the answer times out rather than
            // stalling mining on a lost reply.
            const float answerTimeoutSeconds = 2f;
            string containerId = node.ContainerId;
            ulong objectId = node.ObjectId;
            _mineInFlight = true;
            _mineInFlightSince = Time.unscaledTime;
            worker.ChunkStates.CompareAndSet(containerId, objectId, seen, plan.Next,
                result =>
                {
                    _mineInFlight = false;
                    if (this == null || !IsSpawned) return;
                    switch (result.Outcome)
                    {
                        case ChunkStateOutcome.Granted:
                            GrantMined(layer.ItemId, plan.Take, (byte)layer.Kind);
                            break;
                        case ChunkStateOutcome.Conflict:
                        {
                            ObjectState? actual = result.HasState ? result.State : (ObjectState?)null;
                            var again = ResourceNodes.Find(containerId, objectId);
                            if (triesLeft > 1 && again != null)
                                MinePulse(again, actual, triesLeft - 1);
                            break;
                        }
                        default:
                            // Refused or timed out.
                            NebulaLog.Info($"[mining] {PlayerName.Value}: pulse at {node} not applied ({result})");
                            break;
                    }
                }, answerTimeoutSeconds);
        }

        // Authority side of the grant; a caller without authority forwards it.
        // The node's depletion is already recorded by the compare-and-set
        // above; this only delivers the items.
        [AuthorityRpc]
        private void GrantMined(string itemId, int count, byte kind)
        {
            if (!HasAuthority)
            {
                AuthorityRpc(GrantMined, itemId, count, kind);
                return;
            }
            if (Items == null || count <= 0) return;
            Items.AddAsync(InventoryIndex, itemId, count, "", (added, shortfall) =>
            {
                if (this == null) return;
                if (added < count)
                    NebulaLog.Warn($"[mining] {PlayerName.Value}: {count - added} {itemId} mined but not added ({shortfall})");
                // Only what actually landed in the inventory is reported.
                if (added > 0) NotifyMining(itemId, added, MineOutcome.Yield, (ResourceNodeKind)kind);
            });
        }

        // Authority -> owner: outcome and node kind packed into one byte.
        private void NotifyMining(string itemId, int count, MineOutcome outcome,
                                  ResourceNodeKind kind)
        {
            if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
            OwnerRpc(RpcMiningResult, itemId ?? "", count,
                     (byte)(((byte)outcome) | ((byte)kind << 4)));
        }
    }
}
