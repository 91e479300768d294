/*
 * Turns a collapsed crate item in the player's inventory into a placed crate and back, and runs
 * the crew system: invites, acceptance, leaving, kicking, and keeping the crew id and roster
 * summary current. On the owning client, the crew key and the Request methods send server RPCs.
 * The server checks each request, takes a crew turn, and calls CrewService asynchronously. Each
 * callback ends the turn, sends a notice and adopts the resulting crew id where the authority
 * runs. Shared state is the synced CrewId and CrewSummary, the parsed member cache, the
 * pending-invite fields and the busy-until timestamp that allows one crew action at a time.
 */
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    public partial class PlayerController
    {
        /// <summary>
        /// The checks run in a fixed order: availability, then the local item count, then the
        /// placement spot. Only after these does the store consume the item and create the
        /// container, and the crate is spawned after that. If the spawn fails, an item carrying the
        /// new container id is granted back, so expanding that item again reaches the same
        /// container.
        /// </summary>
        [ServerRpc]
        void RpcExpandCrate(string itemId, string metadata)
        {
            if (!HasAuthority) return;
            // A null metadata becomes "" so that Count, ItemAmount and TryParseCrateMetadata all
            // receive a string.
            metadata = metadata ?? "";
            CollapsedCrateDefinition def = Crafting.Default.CollapsedCrate(itemId);
            // With no Items component or no container at InventoryIndex this is None, and the
            // check below refuses the request as Unavailable.
            ContainerId inventory = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;
            if (IsIncapacitated || IsSeated || def == null || inventory.IsNone)
            {
                SendItemUse(ItemUseKind.Expand, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // This count is only the local view; the store can still fail with NotEnoughItems,
            // which the callback maps to NoItem as well.
            if (Inventory.Count(itemId, metadata) <= 0)
            {
                SendItemUse(ItemUseKind.Expand, ItemUseOutcome.NoItem, itemId);
                return;
            }
            Vector3 center;
            Quaternion rotation;
            // CrateSpot fills center and rotation for the crate's size, and any outcome other than
            // Done is sent back to the client unchanged.
            ItemUseOutcome spot = CrateSpot(def.Size, out center, out rotation);
            if (spot != ItemUseOutcome.Done) { SendItemUse(ItemUseKind.Expand, spot, itemId); return; }
            ContainerId parsed;
            // Metadata that parses as a crate container id reuses that id, so a crate collapsed
            // earlier (its item tagged with CrateMetadata of its container) reopens onto the same
            // container; anything else gets a new random id.
            ContainerId id = Crafting.TryParseCrateMetadata(metadata, out parsed) ? parsed : EconomyIds.NewRandom();
            // The container is a Crate with a default PlayerKey, a volume capacity converted from
            // def.Size cubic metres and a data capacity of 100 megabytes.
            var spec = new ContainerSpec(ContainerKind.Crate, default(PlayerKey),
                EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres((byte)def.Size)),
                (ulong)ItemUnits.FromMegabytes(100f));
            var packed = new ItemAmount(itemId, metadata, 1u);
            // Read now, before the asynchronous store call, so that the spawn uses the container
            // that was current when the request arrived.
            var container = Container;
            EconomyService.Store.ExpandContainer(inventory, packed, id, spec).Then(r =>
            {
                // A destroyed Unity object compares equal to null, so the callback stops here if
                // the player left while the store call was pending.
                if (this == null) return;
                if (!r.Ok)
                {
                    SendItemUse(ItemUseKind.Expand, r.Error == EconomyError.NotEnoughItems ? ItemUseOutcome.NoItem : ItemUseOutcome.Unavailable, itemId);
                    return;
                }
                if (Crate.Spawn(def.Size, center, rotation, container, id) == null)
                {
                    EconomyService.Store.Grant(inventory, new ItemAmount(itemId, Crafting.CrateMetadata(id), 1u)).Then(undo =>
                        NebulaLog.Warn(string.Format("[items] could not spawn a {0} crate; collapsed crate returned: {1}", def.Size, undo)));
                    SendItemUse(ItemUseKind.Expand, ItemUseOutcome.Unavailable, itemId);
                    return;
                }
                NebulaLog.Info(string.Format("[items] {0} expanded a {1} ({2}) at {3}", PlayerName.Value, Crate.DisplayNameOf(def.Size), id, center));
                SendItemUse(ItemUseKind.Expand, ItemUseOutcome.Done, itemId);
            });
        }

        /// <summary>
        /// Handles the reverse of expanding. The crate's size picks its collapsed definition, and
        /// itemId stays "" when there is none, so early outcomes carry an empty id.
        /// </summary>
        [ServerRpc]
        void RpcCollapseCrate(ulong netId)
        {
            if (!HasAuthority) return;
            Crate crate = FindEntity(netId)?.GetComponent<Crate>();
            ContainerId inventory = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;
            CollapsedCrateDefinition def = crate != null ? Crafting.Default.CollapsedCrateFor(crate.Size) : null;
            string itemId = def != null ? def.Id : "";
            if (IsIncapacitated || IsSeated || crate == null || crate.Items == null || def == null || inventory.IsNone)
            {
                SendItemUse(ItemUseKind.Collapse, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // Reach is tested before the crate's own CollapseCheck, so a distant player is told
            // TooFar even when the collapse would also be refused.
            if (!crate.Items.InReachOf(this, 1f))
            {
                SendItemUse(ItemUseKind.Collapse, ItemUseOutcome.TooFar, itemId);
                return;
            }
            ItemUseOutcome check = crate.CollapseCheck();
            if (check != ItemUseOutcome.Done) { SendItemUse(ItemUseKind.Collapse, check, itemId); return; }
            // The crate's first container is the one collapsed; its id goes into the returned
            // item's metadata through CrateMetadata, which is what lets expanding restore it.
            ContainerId crateContainer = crate.Items.ContainerIdOf(0);
            if (crateContainer.IsNone)
            {
                SendItemUse(ItemUseKind.Collapse, ItemUseOutcome.Unavailable, itemId);
                return;
            }
            // The name is read before the asynchronous call so the removal reason uses the
            // player's name as it was at the request.
            string who = PlayerName.Value;
            EconomyService.Store.CollapseContainer(crateContainer, inventory, new ItemAmount(def.Id, Crafting.CrateMetadata(crateContainer), 1u)).Then(r =>
            {
                if (this == null) return;
                if (!r.Ok)
                {
                    // Store errors map onto the few outcomes the client can show: NotEmpty,
                    // InventoryFull for NoSpace or NoDataSpace, and Unavailable for everything
                    // else.
                    ItemUseOutcome outcome = r.Error == EconomyError.NotEmpty ? ItemUseOutcome.NotEmpty
                        : r.Error == EconomyError.NoSpace || r.Error == EconomyError.NoDataSpace ? ItemUseOutcome.InventoryFull
                        : ItemUseOutcome.Unavailable;
                    SendItemUse(ItemUseKind.Collapse, outcome, itemId);
                    return;
                }
                // The store has already moved the crate into the inventory, so Done is reported
                // even if the crate object was destroyed in the meantime and nothing is left to
                // remove.
                if (crate != null) crate.RemoveCollapsed(who + " collapsed it");
                SendItemUse(ItemUseKind.Collapse, ItemUseOutcome.Done, itemId);
            });
        }

        /// <summary>
        /// This counts down against unscaled time, the same clock RpcCrewInvited used to set
        /// _inviteShownUntil, and it never goes below zero.
        /// </summary>
        public float PendingCrewInviteSecondsLeft
        {
            get { return Mathf.Max(0f, _inviteShownUntil - Time.unscaledTime); }
        }
        public bool HasPendingCrewInvite
        {
            // Both values are set only by RpcCrewInvited on the owning client, so elsewhere this
            // stays false.
            get { return PendingCrewInviteFrom.Length > 0 && PendingCrewInviteSecondsLeft > 0f; }
        }
        public static event System.Action<PlayerController, string> CrewInvited;
        // What the server said back. `subject` is a name, sometimes; `notice` is the code.
        public static event System.Action<PlayerController, CrewNotice, string> CrewNoticeReceived;
        public bool InCrew { get { return !string.IsNullOrEmpty(CrewId.Value); } }
        public string CrewIdentity { get { return ShipOwnership.OwnerOf(this); } }
        /// <summary>
        /// The list is parsed again only when the synced summary string changes, into the same
        /// reused _crewMembers list. Callers therefore see that list's contents change under them
        /// after the next summary update.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<CrewRoster.SummaryMember> CrewMembers
        {
            get
            {
                var wire = CrewSummary.Value;
                if (!ReferenceEquals(wire, _parsedCrewSummary) && wire != _parsedCrewSummary)
                {
                    _parsedCrewSummary = wire;
                    CrewRoster.ParseSummary(wire, _crewMembers);
                }
                return _crewMembers;
            }
        }
        public bool IsCrewLeader
        {
            get
            {
                var m = CrewMembers;
                // The leader is taken to be the first entry of the summary list, matched by
                // ship-ownership identity.
                return InCrew && m.Count > 0 && m[0].Identity == CrewIdentity;
            }
        }
        /// <summary>
        /// The refusals are checked in order: the target is already in my crew, the target is in
        /// another crew, then my crew is full at four or more members. Example: myCrew "c1",
        /// myCount 4, targetCrew "" gives CrewFull. With myCrew "" and targetCrew "" the result is
        /// None, because a solo inviter founds a crew later.
        /// </summary>
        public static CrewNotice InviteRefusal(string myCrew, int myCount, string targetCrew)
        {
            if (!string.IsNullOrEmpty(targetCrew) && targetCrew == myCrew) return CrewNotice.AlreadyInYourCrew;
            if (!string.IsNullOrEmpty(targetCrew)) return CrewNotice.InOtherCrew;
            if (!string.IsNullOrEmpty(myCrew) && myCount >= 4) return CrewNotice.CrewFull;
            return CrewNotice.None;
        }
        /// <summary>
        /// Both the client prompt and the server's InviteFromHere use this, so they refuse the same
        /// cases; a null target gives NoPlayer.
        /// </summary>
        public CrewNotice InviteRefusal(PlayerController target)
        {
            if (target == null) return CrewNotice.NoPlayer;
            return InviteRefusal(CrewId.Value, CrewMembers.Count, target.CrewId.Value);
        }
        // ---- what THIS player's eyes rest and their finger presses ----
        /// 0..1: how far the accept key has been held.
        public float CrewAcceptHoldProgress { get; private set; }
        public PlayerController LookingAtPlayer { get { return _lookingAtPawn; } }
        /// <summary>
        /// The level geometry first caps the range at 4, and only pawns within that capped range
        /// are considered. The caller itself is excluded through the `this` argument.
        /// </summary>
        PlayerController PawnUnderCrosshair()
        {
            Vector3 eye = EyePosition;
            Vector3 direction = AimDirection;
            float range = Hitscan.LevelDistance(eye, direction, 4f, Identity.PhysicsScene);
            return Hitscan.NearestPawn(All, eye, direction, ref range, this, 0, false, PawnFilter.Any, null, Identity);
        }
        /// <summary>
        /// Each refusal keeps the same action id and adds a reason text. NoPlayer and any other
        /// notice give no prompt at all.
        /// </summary>
        InteractionPrompt CrewPromptFor(PlayerController target)
        {
            switch (InviteRefusal(target))
            {
                case CrewNotice.None: return new InteractionPrompt("Player/CrewInvite", "Invite", "to crew", "");
                case CrewNotice.CrewFull: return new InteractionPrompt("Player/CrewInvite", "Invite", "to crew", "Crew full");
                case CrewNotice.AlreadyInYourCrew: return new InteractionPrompt("Player/CrewInvite", "Invite", "to crew", "Already in your crew");
                case CrewNotice.InOtherCrew: return new InteractionPrompt("Player/CrewInvite", "Invite", "to crew", "In another crew");
                default: return InteractionPrompt.None;
            }
        }
        /// Accept applies when WE are the one an invite is waiting on.
        public bool CanAcceptCrewInviteHere { get { return HasPendingCrewInvite && !InCrew && !IsSeated && !IsIncapacitated; } }
        /// <summary>
        /// One key does two jobs. When an invite is waiting and can be accepted, holding it for 0.7
        /// seconds accepts. Otherwise a press invites the player under the crosshair. For example,
        /// 0.35 seconds into a hold the progress is 0.5. When locked is false or the action is
        /// missing, any hold in progress is cleared.
        /// </summary>
        void UpdateCrewInput(bool locked)
        {
            var action = GameControls.CrewInvite;
            if (!locked || action == null) { ResetCrewHold(); return; }
            bool accepting = CanAcceptCrewInviteHere;
            float now = Time.unscaledTime;
            if (action.WasPressedThisFrame())
            {
                _crewKeyDownAt = now;
                _crewHoldDone = false;
                if (!accepting) InviteLookedAt();   // a single press while resting on someone
            }
            // A _crewKeyDownAt of -1 means no press has been seen. _crewHoldDone stops a single
            // long hold from sending several accepts.
            if (_crewKeyDownAt >= 0f && action.IsPressed() && accepting && !_crewHoldDone)
            {
                CrewAcceptHoldProgress = Mathf.Clamp01((now - _crewKeyDownAt) / 0.7f);
                // Progress drops back to 0 as soon as the accept is sent, so a bar drawn from it
                // empties instead of staying full.
                if (CrewAcceptHoldProgress >= 1f) { _crewHoldDone = true; CrewAcceptHoldProgress = 0f; RequestCrewAccept(); }
            }
            // Releasing the key before the hold completes counts as a short tap. So with an invite
            // waiting, a tap invites the looked-at player and a full hold accepts.
            if (action.WasReleasedThisFrame() || !action.IsPressed())
            {
                // A short press while waiting for their answer also invites — a mis-held „f"
                // shouldn't cost them the player.
                if (_crewKeyDownAt >= 0f && accepting && !_crewHoldDone) InviteLookedAt();
                ResetCrewHold();
            }
        }
        /// <summary>
        /// -1 marks "no press in progress" for the checks in UpdateCrewInput.
        /// </summary>
        void ResetCrewHold() { _crewKeyDownAt = -1f; _crewHoldDone = false; CrewAcceptHoldProgress = 0f; }
        // Rests hard on the action's own target: "Invite to crew needs aiming. No guessing."
        void InviteLookedAt()
        {
            // Invites only when the current prompt is the crew-invite action and is not refused,
            // so the key never targets a pawn the prompt did not offer.
            if (_lookingAtPawn == null || Prompt.IsRefused || Prompt.Action != "Player/CrewInvite") return;
            RequestCrewInvite(_lookingAtPawn);
        }
        public void RequestCrewInvite(PlayerController target)
        {
            // These owner-side checks only avoid pointless RPCs; InviteFromHere checks the target
            // again on the server.
            if (!IsOwner || target == null || !target.IsSpawned || target == this) return;
            ServerRpc(RpcCrewInvite, target.NetId);
        }
        public void RequestCrewInviteByName(string name)
        {
            if (!IsOwner || string.IsNullOrEmpty(name)) return;
            ServerRpc(RpcCrewInviteByName, name);
        }
        public void RequestCrewAccept()
        {
            if (!IsOwner) return;
            ServerRpc(RpcCrewAccept);
        }
        public void RequestCrewLeave()
        {
            if (!IsOwner) return;
            ServerRpc(RpcCrewLeave);
        }
        /// <summary>
        /// A member matches by exact identity or by name ignoring case, and the first match wins.
        /// The kick RPC carries the identity, and false means no local roster entry matched.
        /// </summary>
        public bool RequestCrewKick(string member)
        {
            if (!IsOwner || string.IsNullOrEmpty(member)) return false;
            string target = null;
            foreach (var m in CrewMembers) if (m.Identity == member || string.Equals(m.Name, member, System.StringComparison.OrdinalIgnoreCase)) { target = m.Identity; break; }
            if (target == null) return false;
            ServerRpc(RpcCrewKick, target);
            return true;
        }

        [ServerRpc]
        void RpcCrewInvite(ulong targetNetId)
        {
            // An incapacitated caller is ignored silently here, with no notice sent back.
            if (!HasAuthority || IsIncapacitated) return;
            var entity = FindEntity(targetNetId);
            InviteFromHere(entity != null ? entity.GetComponent<PlayerController>() : null, true, "");
        }

        [ServerRpc]
        void RpcCrewInviteByName(string name)
        {
            if (!HasAuthority) return;
            PlayerController target = null;
            // The first spawned other player whose name matches ignoring case is chosen; with no
            // match, target stays null and InviteFromHere reports NoPlayer with the asked name.
            foreach (var p in All) if (p != null && p != this && p.IsSpawned && string.Equals(p.PlayerName.Value, name, System.StringComparison.OrdinalIgnoreCase)) { target = p; break; }
            InviteFromHere(target, false, name);
        }

        // `requireReach` is the crosshair ask's own proof ("no guessing"); the name ask has none
        // and needs none — the server still sends an Invite the target must accept by choice.
        void InviteFromHere(PlayerController target, bool requireReach, string asked)
        {
            // A missing, self, despawned or identity-less target gets NoPlayer, echoing the
            // requested name (empty for crosshair requests).
            if (target == null || target == this || !target.IsSpawned || target.Identity == null)
            {
                SendCrewNotice(CrewNotice.NoPlayer, asked);
                return;
            }
            string targetName = target.PlayerName.Value;
            if (requireReach)
            {
                // A little past the crosshair's own reach, since lag is real.
                float reach = 5.5f;
                // Both eye positions are converted with ToScope before comparing squared
                // distances, so 5.5 becomes 30.25 and no square root is needed.
                Vector3 mine = Identity.ToScope(EyePosition);
                Vector3 theirs = target.Identity.ToScope(target.EyePosition);
                if ((mine - theirs).sqrMagnitude > reach * reach)
                {
                    SendCrewNotice(CrewNotice.TooFar, targetName);
                    return;
                }
            }
            var refusal = InviteRefusal(target);
            if (refusal != CrewNotice.None) { SendCrewNotice(refusal, targetName); return; }
            // One in progress at a time.
            if (!TakeCrewTurn()) return;
            // Both sides need a crew id to accept into.
            string me = CrewIdentity;
            string myName = PlayerName.Value;
            string targetIdentity = ShipOwnership.OwnerOf(target);
            // A player already in a crew invites into it. A solo player first founds a crew with
            // themselves as the only member, adopts it, and then invites, keeping the turn across
            // both asynchronous steps.
            if (InCrew) { SendInviteTo(targetIdentity, targetName, CrewId.Value, me, myName); return; }
            var roster = CrewRoster.Found(CrewRoster.NewId(null), me, myName);
            CrewService.Create(roster, ok =>
            {
                if (!ok) { EndCrewTurn(); SendCrewNotice(CrewNotice.Unavailable, targetName); return; }
                NebulaLog.Info("[crew] " + myName + " founded crew " + roster.Id);
                AdoptCrewHere(roster.Id);
                SendInviteTo(targetIdentity, targetName, roster.Id, me, myName);
            });
        }

        /// <summary>
        /// Arms the solo check 65 seconds ahead (3900 ticks) while the roster has at most one
        /// member, so CheckSoloCrew can end a crew nobody joined. The callback releases the turn
        /// and relays the service's notice to the inviter.
        /// </summary>
        void SendInviteTo(string targetIdentity, string targetName, string crewId, string me, string myName)
        {
            // Only a still-solo crew can end on its own.
            if (CrewMembers.Count <= 1) _soloCheckTick = NetworkTime.Tick + SecondsToTicks(65f);
            NebulaLog.Info("[crew] " + myName + " invites " + targetName + " to crew " + crewId);
            CrewService.SendInvite(targetIdentity, crewId, me, myName, notice => { EndCrewTurn(); SendCrewNotice(notice, targetName); });
        }

        // Called on the target's own authority. The target chooses: it can only ever join by
        // accepting, which is exactly the „no forced crew join" rule.
        internal CrewNotice ReceiveCrewInvite(string crewId, string fromIdentity, string fromName)
        {
            // The invite is stored on the target with an expiry tick, and a newer invite replaces
            // an older one. The returned notice travels back to the inviter.
            if (!IsSpawned || !HasAuthority || string.IsNullOrEmpty(crewId)) return CrewNotice.InviteNotDelivered;
            if (CrewId.Value == crewId) return CrewNotice.AlreadyInYourCrew;
            // „No hidden crew state“: this CURRENT relation is checked again when accepting.
            if (InCrew) return CrewNotice.InOtherCrew;
            _inviteCrewId = crewId;
            _inviteFromIdentity = fromIdentity ?? "";
            _inviteFromName = fromName ?? "";
            _inviteExpiresTick = NetworkTime.Tick + SecondsToTicks(CrewInviteSeconds);
            NebulaLog.Info("[crew] " + PlayerName.Value + " was invited to crew " + crewId + " by " + fromName);
            // Only player-driven pawns have a screen to show it on.
            if (!Identity.IsServerDriven) OwnerRpc(RpcCrewInvited, _inviteFromName, CrewInviteSeconds);
            return CrewNotice.InviteSent;
        }

        /// <summary>
        /// Sets up the client-side display only. The countdown here uses unscaled time, while the
        /// server's acceptance deadline is _inviteExpiresTick.
        /// </summary>
        [ClientRpc]
        void RpcCrewInvited(string fromName, float seconds)
        {
            if (!IsOwner) return;
            PendingCrewInviteFrom = fromName ?? "";
            _inviteShownUntil = Time.unscaledTime + seconds;
            NebulaLog.Info(string.Format("[crew] {0}: {1} invites you to their crew ({2:0} s)", PlayerName.Value, fromName, seconds));
            CrewInvited?.Invoke(this, PendingCrewInviteFrom);
        }

        [ServerRpc]
        void RpcCrewAccept()
        {
            if (!HasAuthority) return;
            // An empty crew id means there is no invite; a tick past the expiry means it lapsed.
            // Both clear the invite fields and answer InviteExpired.
            if (_inviteCrewId.Length == 0 || NetworkTime.Tick > _inviteExpiresTick)
            {
                ClearCrewInvite();
                SendCrewNotice(CrewNotice.InviteExpired, "");
                return;
            }
            // The invite is kept here, so the player can leave their crew and still accept it
            // before it expires.
            if (InCrew) { SendCrewNotice(CrewNotice.LeaveCrewFirst, ""); return; }
            if (!TakeCrewTurn()) return;
            string crewId = _inviteCrewId;
            string me = CrewIdentity;
            string myName = PlayerName.Value;
            CrewService.Change(crewId,
                reread => reread.Add(me, myName),
                // Settled when the crew's record is semantically there — adding us was enough
                // even if this attempt lost its save race to someone else's write.
                reread => reread != null && reread.Contains(me),
                (st, update, roster) =>
                {
                    EndCrewTurn();
                    switch (st)
                    {
                        case CrewService.ChangeStatus.Done:
                            ClearCrewInvite();
                            AdoptCrewHere(crewId);
                            SendCrewNotice(CrewNotice.Joined, roster != null ? roster.LeaderName : _inviteFromName);
                            break;
                        case CrewService.ChangeStatus.Refused:
                            // AlreadyMember is treated as a join: the invite is cleared and the
                            // crew adopted, but no Joined notice is sent.
                            if (update.Result == CrewChange.AlreadyMember)
                            {
                                // Between reading the invite here and deciding, an earlier save
                                // of this same accept — or an acceptance this crew's server
                                // already owes — counted us in; it's the same state we wanted.
                                ClearCrewInvite();
                                AdoptCrewHere(crewId);
                            }
                            else if (update.Result == CrewChange.Full) SendCrewNotice(CrewNotice.CrewFull, "");
                            else SendCrewNotice(CrewNotice.Unavailable, "");
                            break;
                        // Once the crew is gone the invite cannot succeed, so it is cleared. A
                        // Full or other refusal keeps it for another try.
                        case CrewService.ChangeStatus.NoCrew:
                            ClearCrewInvite();
                            SendCrewNotice(CrewNotice.CrewGone, "");
                            break;
                        default:
                            SendCrewNotice(CrewNotice.Unavailable, "");
                            break;
                    }
                });
        }

        /// <summary>
        /// Any of three results counts as having left: Done, NoCrew, or Refused with NotMember.
        /// Anything else answers Unavailable and keeps the current crew id.
        /// </summary>
        [ServerRpc]
        void RpcCrewLeave()
        {
            if (!HasAuthority) return;
            if (!InCrew) { SendCrewNotice(CrewNotice.NotInCrew, ""); return; }
            if (!TakeCrewTurn()) return;
            string crewId = CrewId.Value;
            string me = CrewIdentity;
            CrewService.Change(crewId,
                reread => reread.Leave(me),
                // Left when either the record holds no trace of us OR the crew is gone entirely.
                reread => reread == null || !reread.Contains(me),
                (st, update, roster) =>
                {
                    EndCrewTurn();
                    if (st != CrewService.ChangeStatus.Done && st != CrewService.ChangeStatus.NoCrew &&
                        (st != CrewService.ChangeStatus.Refused || update.Result != CrewChange.NotMember))
                    { SendCrewNotice(CrewNotice.Unavailable, ""); return; }
                    AdoptCrewHere("");
                    SendCrewNotice(CrewNotice.Left, "");
                });
        }

        [ServerRpc]
        void RpcCrewKick(string target)
        {
            if (!HasAuthority) return;
            if (!InCrew) { SendCrewNotice(CrewNotice.NotInCrew, ""); return; }
            if (!TakeCrewTurn()) return;
            string crewId = CrewId.Value;
            string me = CrewIdentity;
            string targetName = "";
            // The name comes from the local roster, where the last matching entry wins; it stays
            // "" if the identity is unknown here.
            foreach (var m in CrewMembers) if (m.Identity == target) targetName = m.Name;
            CrewService.Change(crewId,
                reread => reread.Kick(me, target),
                reread => reread == null || !reread.Contains(target),
                (st, update, roster) =>
                {
                    EndCrewTurn();
                    switch (st)
                    {
                        case CrewService.ChangeStatus.Done:
                            SendCrewNotice(CrewNotice.Kicked, targetName);
                            if (IsSpawned && HasAuthority)
                                RefreshCrew(update.Result == CrewChange.Ended ? CrewRefresh.Changed : CrewRefresh.Quiet);
                            break;
                        case CrewService.ChangeStatus.Refused:
                            if (update.Result == CrewChange.NotLeader) { SendCrewNotice(CrewNotice.NotLeader, ""); break; }
                            // For refusals other than NotLeader, a Changed refresh re-reads the
                            // crew and tells the player what the roster now shows.
                            if (IsSpawned && HasAuthority) RefreshCrew(CrewRefresh.Changed);
                            break;
                        case CrewService.ChangeStatus.NoCrew:
                            if (IsSpawned && HasAuthority) RefreshCrew(CrewRefresh.Changed);
                            break;
                        default:
                            SendCrewNotice(CrewNotice.Unavailable, "");
                            break;
                    }
                });
        }

        // Re-reads our own crew record into the summary every member's scoreboard shows, and
        // notices a crew ending around us.
        internal void RefreshCrew(CrewRefresh reason)
        {
            if (!IsSpawned || !HasAuthority) return;
            string crewId = CrewId.Value;
            string me = CrewIdentity;
            if (crewId.Length == 0)
            {
                // Not ours any more (kicked elsewhere, disbanded, our ship changed crews):
                if (CrewSummary.Value.Length > 0) CrewSummary.Value = "";
                // Retire our old claim on the ship we're sitting in.
                if (reason == CrewRefresh.Seconds) CrewService.SyncShip(me, "");
                return;
            }
            CrewService.Load(crewId, (roster, failed) =>
            {
                // Crossed scene switches: our id can have moved, or us.
                if (!IsSpawned) return;
                if (!HasAuthority)
                {
                    // Authority can move while the load is pending; the reason is forwarded as a
                    // byte and the authority repeats the whole refresh, including the load.
                    AuthorityRpc(RefreshCrewOnAuthority, (byte)reason);
                    return;
                }
                // Load failed transiently: the only thing read here is the roster, and a
                // failed read says nothing about whether the crew still holds us. Keep what
                // we have — the next save (the seconds timer, or a crew action) re-reads.
                if (failed) { NebulaLog.Warn("[crew] " + PlayerName.Value + ": could not read crew " + crewId + "; keeping what we had"); return; }
                // Async: the crew id may have moved on while the read was in flight.
                if (CrewId.Value != crewId) return;
                string before = CrewSummary.Value;
                // A null roster means the crew ended; a roster without us means we were removed.
                // SetCrewId("") also clears the summary.
                if (roster == null || !roster.Contains(me))
                {
                    NebulaLog.Info("[crew] " + PlayerName.Value + " is no longer in crew " + crewId + " (" + (roster == null ? "it ended" : "not on its roster") + ")");
                    SetCrewId("");
                    if (reason != CrewRefresh.Quiet)
                        SendCrewNotice(roster == null ? CrewNotice.CrewEnded : CrewNotice.RemovedFromCrew, "");
                    return;
                }
                // A crew is ended for being solo only on the periodic pass; Changed and Quiet
                // refreshes leave a one-member crew standing.
                if (reason == CrewRefresh.Seconds && roster.Count == 1)
                {
                    // Ended BECAUSE we're alone, not alone because it ended.
                    EndSoloCrew(crewId);
                    return;
                }
                // Rename returns true when the stored name differed from our current one, and only
                // then is the roster saved.
                if (reason == CrewRefresh.Seconds && roster.Rename(me, PlayerName.Value)) CrewService.SaveQuietly(roster);
                CrewSummary.Value = roster.Summary();
                if (reason == CrewRefresh.Seconds) CrewService.SyncShip(me, crewId);
                if (reason == CrewRefresh.Changed) AnnounceCrewChanges(before);
            });
        }

        [AuthorityRpc]
        void RefreshCrewOnAuthority(byte reason)
        {
            RefreshCrew((CrewRefresh)reason);
        }

        // Compares two summaries and says whatever joined, left, or took over — to THIS screen.
        void AnnounceCrewChanges(string before)
        {
            var was = new System.Collections.Generic.List<CrewRoster.SummaryMember>();
            CrewRoster.ParseSummary(before, was);
            var now = CrewMembers;
            string me = CrewIdentity;
            foreach (var m in now)
            {
                bool existed = false;
                foreach (var w in was) if (w.Identity == m.Identity) existed = true;
                if (!existed && m.Identity != me) SendCrewNotice(CrewNotice.MemberJoined, m.Name);
            }
            foreach (var w in was)
            {
                bool stays = false;
                foreach (var m in now) if (m.Identity == w.Identity) stays = true;
                if (!stays && w.Identity != me) SendCrewNotice(CrewNotice.MemberLeft, w.Name);
            }
            if (was.Count > 0 && was[0].Identity == me) return;
            if (now.Count > 0 && now[0].Identity == me) SendCrewNotice(CrewNotice.NowLeader, "");
        }

        internal void CheckSoloCrew()
        {
            // A _soloCheckTick of 0 means no check is armed. The check fires at most once per
            // arming and uses only this scene's member count.
            if (_soloCheckTick == 0 || NetworkTime.Tick < _soloCheckTick) return;
            _soloCheckTick = 0;
            if (!InCrew || CrewMembers.Count != 1) return;
            EndSoloCrew(CrewId.Value);
        }

        // Re-reads before ending: the count above was this scene's view, and the whole point
        // of checking is that OTHER scene's people may have joined since.
        void EndSoloCrew(string crewId)
        {
            if (!TakeCrewTurn()) return;
            string me = CrewIdentity;
            // EndIfAlone does the change; the change counts as settled once the record is gone.
            CrewService.Change(crewId, roster => roster.EndIfAlone(me),
                reread => reread == null, (st, update, roster) =>
                {
                    EndCrewTurn();
                    if (st == CrewService.ChangeStatus.Done || st == CrewService.ChangeStatus.NoCrew)
                    {
                        AdoptCrewHere("");
                        SendCrewNotice(CrewNotice.CrewEnded, "");
                    }
                    else if (st == CrewService.ChangeStatus.Refused && IsSpawned && HasAuthority)
                        RefreshCrew(CrewRefresh.Changed);
                });
        }

        // The crew-id adoption, reachable from the crew rpcs without waiting for the next
        // refresh; it runs wherever the authority is.
        void AdoptCrewHere(string crewId)
        {
            if (!IsSpawned) return;
            if (HasAuthority) { AdoptCrew(crewId ?? ""); return; }
            AuthorityRpc(AdoptCrew, crewId ?? "");
        }

        [AuthorityRpc]
        void AdoptCrew(string crewId)
        {
            if (!HasAuthority) return;
            SetCrewId(crewId);
            // A read (kept: nobody changed anything that wants a message, see the kick path).
            RefreshCrew(CrewRefresh.Quiet);
        }

        /// <summary>
        /// An empty id clears the summary even when the id itself is unchanged. A real change moves
        /// contracts from the old id to the new one before CrewId is written, then syncs the ship.
        /// </summary>
        void SetCrewId(string crewId)
        {
            if (crewId == null) crewId = "";
            if (crewId.Length == 0 && CrewSummary.Value.Length > 0) CrewSummary.Value = "";   // no stale roster to show
            if (CrewId.Value == crewId) return;
            NebulaLog.Info("[crew] " + PlayerName.Value + " crew: '" + CrewId.Value + "' -> '" + crewId + "'");
            // Contracts already hauling move with the crew change.
            MoveContractsOnJoin(CrewId.Value, crewId);
            CrewId.Value = crewId;
            CrewService.SyncShip(CrewIdentity, crewId);
        }

        void ClearCrewInvite()
        {
            // The empty invite id is what RpcCrewAccept reads as "no invite"; the expiry tick is
            // reset to 0.
            _inviteCrewId = _inviteFromIdentity = _inviteFromName = "";
            _inviteExpiresTick = 0;
        }

        // Server-only, so plain Time is fine.
        bool TakeCrewTurn()
        {
            if (Time.unscaledTime < _crewBusyUntil)
            {
                NebulaLog.Info("[crew] " + PlayerName.Value + ": a crew action is still in progress");
                return false;
            }
            _crewBusyUntil = Time.unscaledTime + CrewBusySeconds;
            return true;
        }

        void EndCrewTurn() { _crewBusyUntil = 0f; }
        /// <summary>
        /// Converts at 60 ticks per second, rounding up. For example, 0.51 seconds is 30.6, which
        /// becomes 31 ticks.
        /// </summary>
        static uint SecondsToTicks(float seconds) { return (uint)Mathf.CeilToInt(seconds * 60f); }
    }
}
