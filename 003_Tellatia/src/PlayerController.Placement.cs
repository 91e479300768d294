/*
 * Handles the player's building, crate, chat and claim-beacon interactions. Owner-side methods
 * (UpdateGhost, UpdatePlacing and the Request* methods) work out what the player is aiming at and
 * send ServerRpcs. Server handlers check each request again, act through the economy store or by
 * spawning objects, and answer the owner with ClientRpcs that update local state and raise static
 * events. Shared state includes _buildGhost and _placedScratch: UpdateGhost fills _placedScratch
 * and GhostRefusal then reads it, so that order must hold. Other shared state is _buildStock, the
 * two placement records, the _placePendingUntil throttle and the crate refusal fields.
 */
using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    public sealed partial class PlayerController : PredictedBehaviour<GameInput>
    {
        /// <summary>
        /// Rebuilds _buildGhost on each call from the current selection and aim. Any early return
        /// leaves an active ghost with HasSpot and Valid at their defaults and an empty refusal.
        /// The path is: a raycast of up to 8 units, conversion of the hit to absolute grid
        /// coordinates, collection of nearby placed pieces, an attempt to snap to the piece that
        /// was hit, and otherwise a fallback to the grid cell just outside the hit surface.
        /// </summary>
        private void UpdateGhost()
        {
            this._buildGhost = new PlayerController.BuildPlacement()
            {
                Active = true,
                Def = this._buildSelection,
                Rotation = this._buildTurns,
                Refusal = ""
            };
            BuildPieceDefinition buildSelection = this._buildSelection;
            // A null scope becomes the empty string, so the grid lookup, the planet test and later
            // calls all use the same key.
            string scopeKey = this.Identity.ScopeKey ?? "";
            RuntimeGrid runtimeGrid = NebulaChunks.GridFor(scopeKey);
            // With no selection, no grid, or a scope that is not a planet, the ghost keeps no spot
            // and no refusal text.
            if (buildSelection == null || runtimeGrid == null || !SystemLayout.IsAnyPlanet(scopeKey))
                return;
            // Aboard a ship the ghost gets refusal text but no spot.
            if (this.ShipAboard() != null)
            {
                this._buildGhost.Refusal = "You can't build aboard a ship.";
            }
            else
            {
                // If nothing on the level mask lies within 8 units of the eye, the ghost has no
                // spot and no refusal.
                if (!this.Identity.PhysicsScene.Raycast(this.EyePosition, this.AimDirection, out RaycastHit hitInfo, 8f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                    return;
                Vector3 absolute = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point));
                // Gathers pieces within 200 units of the hit into the shared _placedScratch list;
                // both TrySnap and GhostRefusal read this list.
                StructureSection.Collect(scopeKey, this._placedScratch, absolute, 200f);
                StructureSection structureSection = StructureSection.ForCollider(PhysicsFrames.SourceOf(hitInfo.collider));
                bool snapped = false;
                Vector3Int origin = new Vector3Int();
                if (structureSection != null && structureSection.PiecesRoot != null)
                {
                    // The hit point is moved 0.05 units back along the normal so it lies inside
                    // the struck piece rather than on its face. It is then put into the section's
                    // local space to find that piece's index.
                    int hitIndex = StructurePieces.PieceAt(structureSection.List, structureSection.PiecesRoot.InverseTransformPoint(hitInfo.point - hitInfo.normal * 0.05f), BuildPieceCatalog.Default, 0.05f);
                    // Matches the hit section and index against the collected list to get the
                    // PlacedPiece that TrySnap needs. If the hit piece is not in the list, no snap
                    // is tried.
                    foreach (PlacedPiece placedScratch in this._placedScratch)
                    {
                        if (placedScratch.Section == structureSection && placedScratch.Index == hitIndex)
                        {
                            snapped = BuildRules.TrySnap(placedScratch, absolute, buildSelection, this._buildTurns, this._placedScratch, out origin);
                            break;
                        }
                    }
                }
                // The fallback samples 0.05 units outside the surface, so the chosen cell is the
                // empty one in front of the face. On a structure, y is floored with a 0.001 bias
                // against float error (2.9996 gives 3). On bare ground, y rounds the hit's own
                // height (3.4 gives 3, 3.6 gives 4).
                if (!snapped)
                {
                    Vector3 outside = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point + hitInfo.normal * 0.05f));
                    int y = structureSection != null ? Mathf.FloorToInt(outside.y + 0.001f) : Mathf.RoundToInt(absolute.y);
                    origin = BuildRules.GridOrigin(new Vector3Int(Mathf.FloorToInt(outside.x), y, Mathf.FloorToInt(outside.z)), buildSelection, this._buildTurns);
                }
                this._buildGhost.HasSpot = true;
                this._buildGhost.Origin = origin;
                // Rotates about the center of the origin cell. It translates to (x+0.5, y, z+0.5),
                // turns by quarter turns, then shifts back half a cell, so the pose's translation
                // is the rotated corner. Example: origin (4,0,7) with one turn rotates
                // (-0.5,0,-0.5) to (-0.5,0,0.5), which gives the position (4,0,8).
                Matrix4x4 pose = Matrix4x4.TRS(new Vector3(origin.x + 0.5f, origin.y, origin.z + 0.5f), Quaternion.Euler(0.0f, this._buildTurns * 90, 0.0f), Vector3.one) * Matrix4x4.Translate(new Vector3(-0.5f, 0.0f, -0.5f));
                // Column 3 of the matrix is its translation. It is taken from absolute grid space
                // back to the frame, then through FromScope.
                this._buildGhost.Position = this.Identity.FromScope(SystemLayout.ToFrame(runtimeGrid, pose.GetColumn(3)));
                this._buildGhost.Pose = pose.rotation;
                // The refusal is computed only once the spot is known. An empty string is what
                // makes the ghost valid.
                this._buildGhost.Refusal = this.GhostRefusal(scopeKey, buildSelection, origin);
                this._buildGhost.Valid = this._buildGhost.Refusal.Length == 0;
            }
        }

        /// <summary>
        /// Returns the first reason the piece cannot go at origin, or "" if it can. The checks run
        /// in order: support against terrain height and _placedScratch, then the claim at the
        /// footprint center, then stock. Stock comes last, so a player with no pieces still sees
        /// support and claim reasons first.
        /// </summary>
        private string GhostRefusal(string scope, BuildPieceDefinition def, Vector3Int origin)
        {
            Bounds cells = BuildRules.CellsAt(origin, this._buildTurns, def);
            // Terrain height is supplied as a callback on the captured scope, so CheckSupport can
            // sample any column of the footprint.
            BuildCheck buildCheck = BuildRules.CheckSupport(def, cells, this._placedScratch, (x, z) => SystemLayout.Height(scope, x, z));
            if (buildCheck != BuildCheck.Ok)
                return BuildText.Check(buildCheck);
            ClaimTracker tracker = ClaimTracker.Instance;
            // With no tracker instance, the claim check is skipped entirely.
            if (tracker != null)
            {
                // Looks up the known claim that contains the center of the rotated footprint. A
                // negative index means no known claim covers it.
                int index = ClaimRules.IndexAt(tracker.Claims, scope, cells.center.x, cells.center.z, 0f);
                if (index < 0)
                    return "You can only build inside your claim or your crew's. Place a claim beacon first.";
                KnownClaim knownClaim = tracker.Claims[index];
                // Crew identities are gathered from the roster. Empty identities are skipped, so a
                // blank entry cannot match a claim owner.
                HashSet<string> crewmates = new HashSet<string>();
                foreach (CrewRoster.SummaryMember crewMember in this.CrewMembers)
                {
                    if (!string.IsNullOrEmpty(crewMember.Identity))
                        crewmates.Add(crewMember.Identity);
                }
                ClaimRelation claimRelation = ClaimRules.RelationOf(knownClaim, this.CrewIdentity, crewmates);
                // Only the World and Stranger relations are refused; any other relation passes
                // this check.
                if (claimRelation == ClaimRelation.World || claimRelation == ClaimRelation.Stranger)
                    return ClaimText.BuildRefusal(BuildRefusal.NotPermitted, knownClaim.Name);
            }
            if (this.StockOf(def) <= 0)
                return "You have none to place. Craft one at a Fabricator, or bring it in a crate.";
            return "";
        }

        /// <summary>
        /// Runs on the owning client only. It decodes the server's counts into _buildStock, then
        /// raises BuildStockChanged so listeners can refresh.
        /// </summary>
        [ClientRpc]
        private void RpcBuildStockAnswer(string encoded)
        {
            if (!this.IsOwner)
                return;
            BuildStockCodec.Decode(encoded, this._buildStock);
            PlayerController.BuildStockChanged?.Invoke(this);
        }

        /// <summary>
        /// Server side: recounts inventory and outpost crates and sends the encoded totals back to
        /// the owner. A null crate list is passed because only the counts are wanted.
        /// </summary>
        [ServerRpc]
        private void RpcBuildStock()
        {
            // Returns without answering when the player lacks authority or the identity is
            // server-driven.
            if (!this.HasAuthority || this.Identity.IsServerDriven)
                return;
            Dictionary<string, int> counts = new Dictionary<string, int>();
            this.CountBuildStock(counts, null);
            this.OwnerRpc(this.RpcBuildStockAnswer, BuildStockCodec.Encode(counts));
        }

        /// <summary>
        /// Totals the catalog's items by item id, first from the player's inventory, then from
        /// crates in the same scope. Crates count only while the player stands inside an own or
        /// crew outpost, and only if they lie within that same claim's radius. When a crate list is
        /// given, it receives the crates holding at least one piece, nearest to the player first.
        /// </summary>
        private void CountBuildStock(Dictionary<string, int> counts, List<Crate> crates)
        {
            BuildPieceCatalog catalog = BuildPieceCatalog.Default;
            ItemStorage inventory = this.Inventory;
            if (inventory != null)
            {
                foreach (BuildPieceDefinition def in catalog.All)
                {
                    // Definitions without an item are skipped. Add ignores zero counts, so only
                    // ids actually held get keys.
                    if (def.Item != null)
                        PlayerController.Add(counts, def.Item.Id, inventory.CountAll(def.Item.Id));
                }
            }
            string scopeKey = this.Identity.ScopeKey ?? "";
            RuntimeGrid grid = NebulaChunks.GridFor(scopeKey);
            if (grid == null)
                return;
            Vector3 center = SystemLayout.ToAbsolute(grid, this.Identity.ToScope(this.transform.position));
            // If the player is not inside an own or crew outpost, only inventory is counted and
            // the crate list stays empty.
            if (!this.OutpostClaimAt(scopeKey, center.x, center.z, out KnownClaim outpost))
                return;
            List<(float, Crate)> nearest = new List<(float, Crate)>();
            foreach (Crate crate in Crate.All)
            {
                // Skips crates that are destroyed, not spawned, without identity, in another
                // scope, or without item storage.
                if (crate != null && crate.IsSpawned && crate.Identity != null && crate.Identity.ScopeKey == scopeKey && crate.Items != null)
                {
                    Vector3 at = SystemLayout.ToAbsolute(grid, crate.Identity.ToScope(crate.transform.position));
                    if (outpost.DistanceFrom(at.x, at.z) <= outpost.Radius)
                    {
                        // Only storage slot 0 of a crate is counted.
                        ItemStorage itemStorage = crate.Items.Storage(0);
                        if (itemStorage != null)
                        {
                            bool holdsPieces = false;
                            foreach (BuildPieceDefinition def in catalog.All)
                            {
                                if (def.Item != null)
                                {
                                    int n = itemStorage.CountAll(def.Item.Id);
                                    if (n > 0)
                                    {
                                        PlayerController.Add(counts, def.Item.Id, n);
                                        holdsPieces = true;
                                    }
                                }
                            }
                            // A crate's squared distance from the player is recorded only if it
                            // holds a piece, so the caller never receives empty crates.
                            if (holdsPieces)
                                nearest.Add(((at - center).sqrMagnitude, crate));
                        }
                    }
                }
            }
            if (crates == null)
                return;
            // Sorting by squared distance gives the same order as true distance without a square
            // root.
            nearest.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            foreach ((float, Crate) entry in nearest)
                crates.Add(entry.Item2);
        }

        /// <summary>
        /// Adds n to counts[id]; a missing key starts at 0. Example: a held 3 plus 2 stores 5. A
        /// zero or negative n leaves the dictionary untouched, so no zero entries appear.
        /// </summary>
        private static void Add(Dictionary<string, int> counts, string id, int n)
        {
            if (n <= 0)
                return;
            counts.TryGetValue(id, out int had);
            counts[id] = had + n;
        }

        /// <summary>
        /// Returns the first spawned beacon in scope whose radius covers (x, z) and whose claim
        /// belongs to the player or their crew. On false, claim is a default KnownClaim. When
        /// several claims cover the point, the enumeration order of ClaimBeacon.All decides which
        /// one is returned.
        /// </summary>
        private bool OutpostClaimAt(string scope, float x, float z, out KnownClaim claim)
        {
            claim = new KnownClaim();
            string crewIdentity = this.CrewIdentity;
            HashSet<string> crewmates = new HashSet<string>();
            foreach (CrewRoster.SummaryMember crewMember in this.CrewMembers)
            {
                if (!string.IsNullOrEmpty(crewMember.Identity))
                    crewmates.Add(crewMember.Identity);
            }
            foreach (ClaimBeacon beacon in ClaimBeacon.All)
            {
                if (beacon != null && beacon.IsSpawned && beacon.Scope == scope)
                {
                    KnownClaim known = beacon.Known;
                    if (known.DistanceFrom(x, z) <= known.Radius)
                    {
                        ClaimRelation claimRelation = ClaimRules.RelationOf(known, crewIdentity, crewmates);
                        if (claimRelation == ClaimRelation.Own || claimRelation == ClaimRelation.Crew)
                        {
                            claim = known;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes one unit of itemId and reports, through done, the container it came from, or
        /// ContainerId.None on failure. The inventory is used if it holds any. Otherwise the
        /// nearest outpost crate holding the item is used, found through CountBuildStock with a
        /// throwaway dictionary. done runs after the store answers, or at once with None when there
        /// is no source.
        /// </summary>
        private void TakeBuildItem(string itemId, Action<ContainerId> done)
        {
            ItemAmount amount = new ItemAmount(itemId, 1U);
            ContainerId containerId = this.Items != null ? this.Items.ContainerIdOf(this.InventoryIndex) : ContainerId.None;
            if (!containerId.IsNone && this.Inventory != null && this.Inventory.CountAll(itemId) > 0)
            {
                // The local count is only a pre-check; the store's result decides. A failed
                // removal from the inventory reports None and does not fall back to crates.
                EconomyService.Store.Remove(containerId, amount).Then(r => done(r.Ok ? containerId : ContainerId.None));
            }
            else
            {
                List<Crate> crates = new List<Crate>();
                this.CountBuildStock(new Dictionary<string, int>(), crates);
                foreach (Crate crate in crates)
                {
                    // A crate with null storage yields a null comparison, which is false, so that
                    // crate is skipped.
                    if (crate.Items.Storage(0)?.CountAll(itemId) > 0)
                    {
                        ContainerId from = crate.Items.ContainerIdOf(0);
                        // Only the first crate with the item and a real container is tried; a
                        // store failure there is not retried with the next crate.
                        if (!from.IsNone)
                        {
                            EconomyService.Store.Remove(from, amount).Then(r => done(r.Ok ? from : ContainerId.None));
                            return;
                        }
                    }
                }
                done(ContainerId.None);
            }
        }

        /// <summary>
        /// Owner only. The size travels as a byte and is parsed again on the server.
        /// </summary>
        public void RequestCrate(CrateSize size)
        {
            if (!this.IsOwner)
                return;
            this.ServerRpc(this.RpcSpawnCrate, (byte)size);
        }

        [ServerRpc]
        private void RpcSpawnCrate(byte sizeCode)
        {
            if (!this.HasAuthority || this.IsIncapacitated)
                return;
            // Size codes that do not parse are dropped silently.
            if (!Crate.TryParseSize(sizeCode, out CrateSize s))
                return;
            Vector3 cells = Crate.CellsOf(s);
            Vector3 forward = this.transform.forward;
            forward.y = 0.0f;
            // Forward is flattened to the ground plane. If the player looks straight up or down,
            // it falls back to world forward so LookRotation gets a non-zero direction.
            forward = forward.sqrMagnitude > 1E-06f ? forward.normalized : Vector3.forward;
            // The crate spawns 1.5 units plus half its depth ahead, raised by half its height plus
            // 0.2. Example: cells (2,2,4) give 3.5 ahead and 1.2 up.
            Vector3 position = this.transform.position + forward * (1.5f + cells.z * 0.5f) + Vector3.up * (cells.y * 0.5f + 0.2f);
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            NetworkIdentity spawned = Crate.Spawn(s, position, rotation, this.Container);
            // Success or failure is only logged; the client gets no answer from this handler.
            NebulaLog.Info("[crate] " + this.PlayerName.Value + " asked for a " + Crate.DisplayNameOf(s) + ": " + (spawned != null ? spawned.ToString() : "failed"));
        }

        public static event Action<PlayerController, string, CrateSize, DispenseResult> DispenseResultReceived;

        public void RequestPressCrateButton(string dispenserId, CrateSize size)
        {
            // Empty dispenser ids are ignored before anything is sent.
            if (!this.IsOwner || string.IsNullOrEmpty(dispenserId))
                return;
            this.ServerRpc(this.RpcPressCrateButton, dispenserId, (byte)size);
        }

        [ServerRpc]
        private void RpcPressCrateButton(string dispenserId, byte sizeCode)
        {
            // Incapacitated or seated players cannot press dispenser buttons.
            if (!this.HasAuthority || this.IsIncapacitated || this.IsSeated)
                return;
            if (!Crate.TryParseSize(sizeCode, out CrateSize s))
                return;
            CrateDispenser crateDispenser = CrateDispenser.Find(dispenserId);
            CrateDispenserButton crateDispenserButton = crateDispenser != null ? crateDispenser.Button(s) : null;
            // Drops the press if the dispenser or button is missing, or if the eye is farther than
            // twice the button's reach. Comparing squared distance with reach² × 4 is the same as
            // distance > 2 × reach. Example: reach 1.5 gives a limit of 3 units, which is 9
            // squared.
            if (crateDispenserButton == null || (this.EyePosition - this.Identity.FromScope(crateDispenserButton.transform.position)).sqrMagnitude > crateDispenserButton.Reach * crateDispenserButton.Reach * 4f)
                return;
            crateDispenser.Dispense(this, s);
        }

        /// <summary>
        /// Called on the server after a dispense to tell the owning client the outcome. A null id
        /// is sent as empty.
        /// </summary>
        internal void NotifyDispenseResult(string dispenserId, CrateSize size, DispenseResult result)
        {
            if (!this.IsSpawned || !this.HasAuthority || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc(this.RpcDispenseResult, dispenserId ?? "", (byte)size, (byte)result);
        }

        /// <summary>
        /// Owner only. A Blocked result remembers this dispenser and size for 3 seconds of unscaled
        /// time, which CrateButtonPrompt reads.
        /// </summary>
        [ClientRpc]
        private void RpcDispenseResult(string dispenserId, byte sizeCode, byte result)
        {
            if (!this.IsOwner)
                return;
            CrateSize size = (CrateSize)sizeCode;
            DispenseResult dispenseResult = (DispenseResult)result;
            NebulaLog.Info(string.Format("[crate] result for {0} at '{1}' ({2}): {3}", this.PlayerName.Value, dispenserId, Crate.DisplayNameOf(size), dispenseResult));
            if (dispenseResult == DispenseResult.Blocked)
            {
                this._crateRefusalDispenser = dispenserId;
                this._crateRefusalSize = size;
                this._crateRefusalUntil = Time.unscaledTime + 3f;
            }
            PlayerController.DispenseResultReceived?.Invoke(this, dispenserId, size, dispenseResult);
        }

        /// <summary>
        /// Shows "Drop spot blocked" only while that window is open, and only for the same
        /// dispenser id and size. Other buttons keep their normal prompt.
        /// </summary>
        private InteractionPrompt CrateButtonPrompt(CrateDispenserButton button)
        {
            if (button.Dispenser != null && this._crateRefusalDispenser == button.Dispenser.DispenserId && this._crateRefusalSize == button.Size && Time.unscaledTime < this._crateRefusalUntil)
                return button.Refused("Drop spot blocked");
            return button.Prompt;
        }

        public static event Action<PlayerController, ChatLine> ChatReceived;

        /// <summary>
        /// The System channel is reserved for server notices, so players cannot send on it. Text
        /// that is empty after sanitizing is not sent.
        /// </summary>
        public void RequestChat(ChatChannel channel, string text)
        {
            if (!this.IsOwner || channel == ChatChannel.System)
                return;
            text = ChatRules.Sanitize(text);
            if (text.Length == 0)
                return;
            this.ServerRpc(this.RpcChat, (byte)channel, text);
        }

        [ServerRpc]
        private void RpcChat(byte channel, string text)
        {
            // The server repeats the channel and sanitize checks, so a request that skipped
            // RequestChat's filtering is still filtered here.
            if (!this.HasAuthority)
                return;
            ChatChannel chatChannel = (ChatChannel)channel;
            if (chatChannel != ChatChannel.Global && chatChannel != ChatChannel.Crew)
                return;
            text = ChatRules.Sanitize(text);
            if (text.Length == 0)
                return;
            // The limiter is consulted before the crew check, so it applies to every well-formed
            // request, including those then refused for lacking a crew.
            if (!this._chatLimiter.TryTake(Time.unscaledTime))
            {
                this.SendChatNotice("You're sending messages too fast. Wait a moment, then try again.");
            }
            else
            {
                if (chatChannel == ChatChannel.Crew && !this.InCrew)
                {
                    this.SendChatNotice("You're not in a crew. Join one to use crew chat.");
                }
                else
                {
                    ChatLine chatLine = new ChatLine()
                    {
                        Channel = chatChannel,
                        SenderIdentity = this.CrewIdentity ?? "",
                        SenderName = ChatRules.SanitizeName(this.PlayerName.Value),
                        Text = text
                    };
                    NebulaLog.Info(string.Format("[chat] {0}{1}", chatLine, chatChannel == ChatChannel.Crew ? " (crew " + this.CrewId.Value + ")" : ""));
                    // Crew lines are routed by crew id; global lines pass an empty id.
                    ChatService.Relay(chatLine, chatChannel == ChatChannel.Crew ? this.CrewId.Value : "");
                }
            }
        }

        /// <summary>
        /// Server side: pushes a line to this player's owning client. It does nothing for null
        /// lines, unspawned players, or server-driven identities.
        /// </summary>
        internal void DeliverChat(ChatLine line)
        {
            if (line == null || !this.IsSpawned || !this.HasAuthority || this.Identity == null || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc(this.RpcChatLine, line);
        }

        /// <summary>
        /// Notices are System-channel lines delivered only to this player, with the refusal also
        /// written to the log.
        /// </summary>
        private void SendChatNotice(string text)
        {
            NebulaLog.Info("[chat] " + this.PlayerName.Value + ": refused (" + text + ")");
            this.DeliverChat(new ChatLine()
            {
                Channel = ChatChannel.System,
                Text = text
            });
        }

        [ClientRpc]
        private void RpcChatLine(ChatLine line)
        {
            // Owner only; null lines are ignored before ChatReceived is raised.
            if (!this.IsOwner || line == null)
                return;
            PlayerController.ChatReceived?.Invoke(this, line);
        }

        public static event Action<PlayerController, ClaimNotice, string, int> ClaimNoticeReceived;

        /// <summary>
        /// Clears the static event at subsystem registration, so handlers from an earlier play
        /// session do not stay attached when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetClaimStatics() => PlayerController.ClaimNoticeReceived = null;

        public PlayerController.BeaconPlacement Placement => this._placement;

        public bool IsPlacing => this._placement.Active || this._cratePlacement.Active;

        /// <summary>
        /// Starts beacon placement on the owning client. It returns false with refusal text when
        /// the player is not owner, is incapacitated or seated, or has no beacon item. Any held
        /// crate is released first. _placePendingUntil is reset, so an earlier request's throttle
        /// does not block the first click.
        /// </summary>
        public bool BeginPlacingBeacon(out string refusal)
        {
            refusal = "";
            if (!this.IsOwner || this.IsIncapacitated || this.IsSeated)
            {
                refusal = "Claims aren't available right now. Try again in a moment.";
                return false;
            }
            ClaimCatalog claimCatalog = ClaimCatalog.Default;
            if (this.Inventory == null || this.Inventory.CountAll(claimCatalog.BeaconItemId) <= 0)
            {
                refusal = "You don't have a claim beacon. Buy one from the vendor in Frontier Town.";
                return false;
            }
            if (this.IsHoldingCrate)
                this.RequestTractorRelease();
            this._placement = new PlayerController.BeaconPlacement()
            {
                Active = true,
                Radius = claimCatalog.BeaconRadius,
                Refusal = ""
            };
            this._placePendingUntil = 0.0f;
            NebulaLog.Info("[claims] placing a claim beacon");
            return true;
        }

        /// <summary>
        /// Ends both placement modes and clears the prompt. It does nothing when neither mode is
        /// active, so other prompts are not wiped.
        /// </summary>
        public void CancelPlacing()
        {
            if (!this._placement.Active && !this._cratePlacement.Active)
                return;
            this._placement = new PlayerController.BeaconPlacement();
            this._cratePlacement = new PlayerController.CratePlacement();
            this.SetPrompt(InteractionPrompt.None);
        }

        /// <summary>
        /// Does nothing unless locked is true. Incapacitation, seating, any tool key or the cancel
        /// control ends placement. Crate placement takes precedence over beacon placement.
        /// </summary>
        private void UpdatePlacing(bool locked)
        {
            if (!locked)
                return;
            if (this.IsIncapacitated || this.IsSeated || GameControls.ToolWeapon.WasPressedThisFrame() || GameControls.ToolTractorBeam.WasPressedThisFrame() || GameControls.ToolMiningLaser.WasPressedThisFrame() || GameControls.ToolBuild != null && GameControls.ToolBuild.WasPressedThisFrame() || GameControls.ToolCycle.WasPressedThisFrame() || GameControls.PlaceCancel != null && GameControls.PlaceCancel.WasPressedThisFrame())
            {
                this.CancelPlacing();
            }
            else
            {
                if (this._cratePlacement.Active)
                {
                    this.UpdateCratePlacing();
                }
                else
                {
                    // Spot, validity and refusal are reset every frame, so a stale spot never
                    // survives a frame where the aim is lost.
                    ClaimCatalog claimCatalog = ClaimCatalog.Default;
                    this._placement.Radius = claimCatalog.BeaconRadius;
                    this._placement.HasSpot = false;
                    this._placement.Valid = false;
                    this._placement.Refusal = "";
                    string scopeKey = this.Identity.ScopeKey ?? "";
                    RuntimeGrid runtimeGrid = NebulaChunks.GridFor(scopeKey);
                    if (SystemLayout.PlanetOf(scopeKey) != claimCatalog.BeaconPlanet || runtimeGrid == null || this.ShipAboard() != null)
                    {
                        this._placement.Refusal = "Claim beacons only work on Tessera.";
                    }
                    else
                    {
                        // Needs a hit within beacon reach on a surface whose normal is within
                        // about 53° of up, since dot ≥ 0.6. Example: a 45° slope (dot 0.707)
                        // passes; a 60° slope (dot 0.5) is refused.
                        if (!this.Identity.PhysicsScene.Raycast(this.EyePosition, this.AimDirection, out RaycastHit hitInfo, claimCatalog.BeaconReach, PlayerController.LevelMask, QueryTriggerInteraction.Ignore) || Vector3.Dot(hitInfo.normal, Vector3.up) < 0.6f)
                        {
                            this._placement.Refusal = "Aim at open ground to place it.";
                        }
                        else
                        {
                            this._placement.HasSpot = true;
                            this._placement.Position = hitInfo.point;
                            this._placement.Absolute = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point));
                            Vector3 forward = this.transform.forward;
                            // Faces the beacon opposite the player's forward; 57.29578 converts
                            // radians to degrees. Example: forward (1,0,0) gives Atan2(-1, -0) =
                            // -90°.
                            this._placement.Yaw = Mathf.Atan2(-forward.x, -forward.z) * 57.29578f;
                            IReadOnlyList<KnownClaim> claims = ClaimTracker.Instance != null ? ClaimTracker.Instance.Claims : null;
                            if (claims != null)
                            {
                                foreach (KnownClaim knownClaim in claims)
                                {
                                    // Client pre-check against known claims in this scope; the
                                    // first overlapping claim names the refusal. The server's
                                    // store makes the final decision.
                                    if (knownClaim.Scope == scopeKey && ClaimGeometry.Overlaps(knownClaim.X, knownClaim.Z, knownClaim.Radius, this._placement.Absolute.x, this._placement.Absolute.z, this._placement.Radius))
                                    {
                                        this._placement.Refusal = ClaimText.Notice(ClaimNotice.Overlap, knownClaim.Name, 0);
                                        break;
                                    }
                                }
                            }
                            this._placement.Valid = this._placement.Refusal.Length == 0;
                        }
                    }
                    InteractionPrompt prompt = this._placement.Valid ? new InteractionPrompt("Player/Attack", "Place", "claim beacon", "") : new InteractionPrompt("Player/Attack", "", "", this._placement.Refusal);
                    this.SetPrompt(in prompt);
                    // A click is sent only when the spot is valid and no earlier request is still
                    // pending.
                    if (!GameControls.Attack.WasPressedThisFrame() || !this._placement.Valid || Time.unscaledTime < this._placePendingUntil)
                        return;
                    // Opens a 5-second window before sending, so repeated clicks while the server
                    // answers are dropped. RpcClaimNotice closes it early on any notice other than
                    // Placed.
                    this._placePendingUntil = Time.unscaledTime + 5f;
                    this.RequestPlaceBeacon(this._placement.Absolute, this._placement.Yaw);
                }
            }
        }

        public void RequestPlaceBeacon(Vector3 absolute, float yaw)
        {
            if (!this.IsOwner)
                return;
            this.ServerRpc(this.RpcPlaceBeacon, absolute, yaw);
        }

        public void RequestPickUpBeacon(ClaimBeacon beacon)
        {
            // Sends the beacon's network id, after checking that the beacon exists and is spawned.
            if (!this.IsOwner || beacon == null || !beacon.IsSpawned)
                return;
            this.ServerRpc(this.RpcPickUpBeacon, beacon.NetId);
        }

        /// <summary>
        /// Returns a beacon only if the collider belongs to one that is spawned.
        /// </summary>
        private ClaimBeacon BeaconUnder(Collider hit)
        {
            ClaimBeacon claimBeacon = ClaimBeacon.ForCollider(hit);
            return claimBeacon == null || !claimBeacon.IsSpawned ? null : claimBeacon;
        }

        [ClientRpc]
        private void RpcClaimNotice(byte notice, string name, int number)
        {
            if (!this.IsOwner)
                return;
            ClaimNotice claimNotice = (ClaimNotice)notice;
            NebulaLog.Info(string.Format("[claims] {0}: {1} {2} {3}", this.PlayerName.Value, claimNotice, name, number));
            // Placed ends placement. Any other notice clears the pending window, so the player can
            // retry at once.
            if (claimNotice == ClaimNotice.Placed)
                this.CancelPlacing();
            else
                this._placePendingUntil = 0.0f;
            PlayerController.ClaimNoticeReceived?.Invoke(this, claimNotice, name ?? "", number);
        }

        private void SendClaimNotice(ClaimNotice notice, string name = "", int number = 0)
        {
            // Uses Unity's overloaded null test for destroyed objects, because RpcPlaceBeacon
            // calls this from a store continuation that can run after the player is gone. The log
            // line is written even when no client can be told.
            if (this == null)
                return;
            NebulaLog.Info(string.Format("[claims] {0}: {1}{2}", this.PlayerName.Value, notice, string.IsNullOrEmpty(name) ? "" : " " + name));
            if (!this.IsSpawned || !this.HasAuthority || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc(this.RpcClaimNotice, (byte)notice, name ?? "", number);
        }

        [ServerRpc]
        private void RpcPlaceBeacon(Vector3 absolute, float yaw)
        {
            if (!this.HasAuthority)
                return;
            ClaimCatalog catalog = ClaimCatalog.Default;
            string scope = this.Identity.ScopeKey ?? "";
            RuntimeGrid grid = NebulaChunks.GridFor(scope);
            ContainerId inv = this.Items != null ? this.Items.ContainerIdOf(this.InventoryIndex) : ContainerId.None;
            string itemId = catalog.BeaconItemId;
            if (this.IsIncapacitated || this.IsSeated || grid == null || inv.IsNone || string.IsNullOrEmpty(itemId))
            {
                this.SendClaimNotice(ClaimNotice.Unavailable);
            }
            else
            {
                if (SystemLayout.PlanetOf(scope) != catalog.BeaconPlanet || this.ShipAboard() != null)
                {
                    this.SendClaimNotice(ClaimNotice.WrongPlanet);
                }
                else
                {
                    // Allows 2 units beyond the client's reach, compared squared. Example: a reach
                    // of 6 gives a limit of 8 units, which is 64 squared.
                    if ((SystemLayout.ToAbsolute(grid, this.Identity.ToScope(this.EyePosition)) - absolute).sqrMagnitude > (catalog.BeaconReach + 2f) * (catalog.BeaconReach + 2f))
                    {
                        this.SendClaimNotice(ClaimNotice.TooFar);
                    }
                    else
                    {
                        Vector3 position = this.Identity.FromScope(SystemLayout.ToFrame(grid, absolute));
                        // Re-grounds the requested point with a 4-unit ray cast down from 2 units
                        // above, so ground must lie within 2 units of the requested height. The
                        // hit replaces the client's coordinates.
                        if (!this.Identity.PhysicsScene.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit hitInfo, 4f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                        {
                            this.SendClaimNotice(ClaimNotice.NoGround);
                        }
                        else
                        {
                            absolute = SystemLayout.ToAbsolute(grid, this.Identity.ToScope(hitInfo.point));
                            // Without a chunk at the re-grounded point, no claim is recorded.
                            if (ClaimBeacon.ChunkAt(scope, absolute) == null)
                            {
                                this.SendClaimNotice(ClaimNotice.Unavailable);
                            }
                            else
                            {
                                PlayerKey owner = new PlayerKey(this.CrewIdentity);
                                string playerName = this.PlayerName.Value;
                                // The claim gets a fresh random id and is owned by the player's
                                // crew identity.
                                ClaimSpec spec = new ClaimSpec(EconomyIds.NewRandom().Value, ClaimKind.Outpost, owner, ClaimRules.OutpostName(playerName), scope, absolute.x, absolute.y, absolute.z, catalog.BeaconRadius);
                                ItemAmount amount = new ItemAmount(itemId, 1U);
                                // The continuation may run after the player despawns, hence the
                                // check inside it. playerName was captured beforehand, so logging
                                // does not depend on the player object.
                                EconomyService.Store.PlaceClaim(spec, inv, amount).Then(r =>
                                {
                                    if (this == null || !this.IsSpawned)
                                        return;
                                    if (!r.Ok)
                                    {
                                        NebulaLog.Info(string.Format("[claims] {0}'s claim at {1} refused: {2}", playerName, absolute, r));
                                        // Only overlap and a missing beacon item get their own notice;
                                        // every other store error is reported as unavailable.
                                        if (r.Error == EconomyError.ClaimOverlap)
                                            this.SendClaimNotice(ClaimNotice.Overlap, r.Message);
                                        else if (r.Error == EconomyError.NotEnoughItems)
                                            this.SendClaimNotice(ClaimNotice.NoBeacon);
                                        else
                                            this.SendClaimNotice(ClaimNotice.Unavailable);
                                    }
                                    else
                                    {
                                        // The beacon stands at the re-grounded point, rotated by
                                        // the client's yaw.
                                        ClaimBeacon beacon = ClaimBeacon.Create(in spec, this.CrewIdentity, playerName, SystemLayout.ToFrame(grid, absolute), Quaternion.Euler(0.0f, yaw, 0.0f));
                                        if (beacon == null || !beacon.Spawn(ClaimBeacon.ChunkAt(scope, absolute)))
                                        {
                                            if (beacon != null)
                                                Destroy(beacon.gameObject);
                                            // Undoes the recorded claim and returns the item; the
                                            // result of the undo is only logged, and the player is
                                            // told Unavailable.
                                            EconomyService.Store.RemoveClaim(spec.Id, owner, inv, amount).Then(undo => NebulaLog.Warn(string.Format("[claims] could not spawn the beacon for {0}; claim removed and beacon returned: {1}", spec, undo)));
                                            this.SendClaimNotice(ClaimNotice.Unavailable);
                                        }
                                        else
                                        {
                                            NebulaLog.Info(string.Format("[claims] {0} placed {1}", playerName, spec));
                                            // On success the outpost is noted, then the Placed
                                            // notice carries the claim name and its radius rounded
                                            // to a whole number.
                                            this.NoteOutpost(new OutpostEntry()
                                            {
                                                ClaimId = spec.Id,
                                                Scope = scope,
                                                Name = spec.Name,
                                                Center = absolute
                                            }, true);
                                            this.SendClaimNotice(ClaimNotice.Placed, spec.Name, Mathf.RoundToInt(spec.Radius));
                                        }
                                    }
                                });
                            }
                        }
                    }
                }
            }
        }
    }
}
