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
        private void UpdateGhost()
        {
            // The ghost is reset each frame, so any early return leaves it active with no spot and
            // not valid.
            this._buildGhost = new PlayerController.BuildPlacement()
            {
                Active = true,
                Def = this._buildSelection,
                Rotation = this._buildTurns,
                Refusal = ""
            };
            BuildPieceDefinition buildSelection = this._buildSelection;
            string str1 = this.Identity.ScopeKey ?? "";
            RuntimeGrid runtimeGrid = NebulaChunks.GridFor(str1);
            if ((UnityEngine.Object)buildSelection == (UnityEngine.Object)null || runtimeGrid == null || !SystemLayout.IsAnyPlanet(str1))
                return;
            if ((UnityEngine.Object)this.ShipAboard() != (UnityEngine.Object)null)
            {
                this._buildGhost.Refusal = "You can't build aboard a ship.";
            }
            else
            {
                RaycastHit hitInfo;
                if (!this.Identity.PhysicsScene.Raycast(this.EyePosition, this.AimDirection, out hitInfo, 8f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                    return;
                Vector3 vector3 = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point));
                // Nearby placed pieces within 200 units are gathered first; the snap, support and
                // overlap checks below all read this list.
                StructureSection.Collect(str1, this._placedScratch, new Vector3?(vector3), 200f);
                StructureSection structureSection = StructureSection.ForCollider(PhysicsFrames.SourceOf(hitInfo.collider));
                bool flag1 = false;
                Vector3Int origin;
                origin = new Vector3Int();
                if ((UnityEngine.Object)structureSection != (UnityEngine.Object)null && (UnityEngine.Object)structureSection.PiecesRoot != (UnityEngine.Object)null)
                {
                    // The hit point is pushed 0.05 inward along the normal so the lookup lands
                    // inside the piece that was hit, not on its surface.
                    int num = StructurePieces.PieceAt(structureSection.List, structureSection.PiecesRoot.InverseTransformPoint(hitInfo.point - hitInfo.normal * 0.05f), BuildPieceCatalog.Default, 0.05f);
                    foreach (PlacedPiece placedScratch in this._placedScratch)
                    {
                        if ((UnityEngine.Object)placedScratch.Section == (UnityEngine.Object)structureSection && placedScratch.Index == num)
                        {
                            flag1 = BuildRules.TrySnap(placedScratch, vector3, buildSelection, this._buildTurns, this._placedScratch, out origin);
                            break;
                        }
                    }
                }
                if (!flag1)
                {
                    // With no snap, the point is pushed 0.05 outward so the new piece goes in the
                    // empty cell next to the hit face.
                    Vector3 vector3_1 = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point + hitInfo.normal * 0.05f));
                    // On a structure the floor of the offset height gives the layer above the hit
                    // face, and the 0.001 absorbs float error just under a whole number; on bare
                    // ground the height is rounded to the nearest cell.
                    int y = (UnityEngine.Object)structureSection != (UnityEngine.Object)null ? Mathf.FloorToInt(vector3_1.y + 0.001f) : Mathf.RoundToInt(vector3.y);
                    origin = BuildRules.GridOrigin(new Vector3Int(Mathf.FloorToInt(vector3_1.x), y, Mathf.FloorToInt(vector3_1.z)), buildSelection, this._buildTurns);
                }
                this._buildGhost.HasSpot = true;
                this._buildGhost.Origin = origin;
                // The piece turns in 90-degree steps about the centre of its origin cell: move to
                // the cell centre (+0.5, +0.5), rotate, then undo the half-cell offset.
                Matrix4x4 matrix4x4 = Matrix4x4.TRS(new Vector3((float)origin.x + 0.5f, (float)origin.y, (float)origin.z + 0.5f), Quaternion.Euler(0.0f, (float)((int)this._buildTurns * 90), 0.0f), Vector3.one) * Matrix4x4.Translate(new Vector3(-0.5f, 0.0f, -0.5f));
                this._buildGhost.Position = this.Identity.FromScope(SystemLayout.ToFrame(runtimeGrid, (Vector3)matrix4x4.GetColumn(3)));
                this._buildGhost.Pose = matrix4x4.rotation;
                this._buildGhost.Refusal = this.GhostRefusal(str1, buildSelection, origin);
                this._buildGhost.Valid = this._buildGhost.Refusal.Length == 0;
            }
        }

        private string GhostRefusal(string scope, BuildPieceDefinition def, Vector3Int origin)
        {
            Bounds cells = BuildRules.CellsAt(origin, this._buildTurns, def);
            // Support is checked against nearby pieces and the terrain height under each cell.
            BuildCheck buildCheck = BuildRules.CheckSupport(def, cells, this._placedScratch, (Func<float, float, float>)((x, z) => SystemLayout.Height(scope, x, z)));
            if (buildCheck != BuildCheck.Ok)
                return BuildText.Check(buildCheck);
            ClaimTracker instance = ClaimTracker.Instance;
            if ((UnityEngine.Object)instance != (UnityEngine.Object)null)
            {
                int num = ClaimRules.IndexAt(instance.Claims, scope, cells.center.x, cells.center.z, 0f);
                // A negative index means no known claim covers the centre of the piece.
                if (num < 0)
                    return "You can only build inside your claim or your crew's. Place a claim beacon first.";
                KnownClaim knownClaim = instance.Claims[num];
                HashSet<string> stringSet = new HashSet<string>();
                foreach (CrewRoster.SummaryMember crewMember in (IEnumerable<CrewRoster.SummaryMember>)this.CrewMembers)
                {
                    if (!string.IsNullOrEmpty(crewMember.Identity))
                        stringSet.Add(crewMember.Identity);
                }
                ClaimRelation claimRelation = ClaimRules.RelationOf(knownClaim, this.CrewIdentity, stringSet);
                // Only own or crew claims allow building; unknown and stranger relations are
                // refused.
                if (claimRelation == ClaimRelation.World || claimRelation == ClaimRelation.Stranger)
                    return ClaimText.BuildRefusal(BuildRefusal.NotPermitted, knownClaim.Name);
            }
            // Stock counts the inventory plus crates inside an own or crew outpost, filled in by
            // the server's build stock answer.
            if (this.StockOf(def) <= 0)
                return "You have none to place. Craft one at a Fabricator, or bring it in a crate.";
            return "";
        }

        [ClientRpc]
        private void RpcBuildStockAnswer(string encoded)
        {
            if (!this.IsOwner)
                return;
            BuildStockCodec.Decode(encoded, this._buildStock);
            PlayerController.BuildStockChanged?.Invoke(this);
        }

        [ServerRpc]
        private void RpcBuildStock()
        {
            // Server-driven players have no owning client to answer, so nothing is counted.
            if (!this.HasAuthority || this.Identity.IsServerDriven)
                return;
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            this.CountBuildStock(dictionary, (List<Crate>)null);
            this.OwnerRpc<string>(new Action<string>(this.RpcBuildStockAnswer), BuildStockCodec.Encode(dictionary));
        }

        private void CountBuildStock(Dictionary<string, int> counts, List<Crate> crates)
        {
            BuildPieceCatalog buildPieceCatalog = BuildPieceCatalog.Default;
            ItemStorage inventory = this.Inventory;
            if (inventory != null)
            {
                foreach (BuildPieceDefinition all in buildPieceCatalog.All)
                {
                    if ((UnityEngine.Object)all.Item != (UnityEngine.Object)null)
                        PlayerController.Add(counts, all.Item.Id, inventory.CountAll(all.Item.Id));
                }
            }
            string scopeKey = this.Identity.ScopeKey ?? "";
            RuntimeGrid grid = NebulaChunks.GridFor(scopeKey);
            if (grid == null)
                return;
            Vector3 center = SystemLayout.ToAbsolute(grid, this.Identity.ToScope(this.transform.position));
            KnownClaim outpost;
            // Crates count only when the player stands inside an own or crew outpost claim, and
            // then only crates inside that same claim.
            if (!this.OutpostClaimAt(scopeKey, center.x, center.z, out outpost))
                return;
            List<(float, Crate)> valueTupleList = new List<(float, Crate)>();
            foreach (Crate crate in Crate.All)
            {
                if (!((UnityEngine.Object)crate == (UnityEngine.Object)null) && crate.IsSpawned && !((UnityEngine.Object)crate.Identity == (UnityEngine.Object)null) && !(crate.Identity.ScopeKey != scopeKey) && !((UnityEngine.Object)crate.Items == (UnityEngine.Object)null))
                {
                    Vector3 vector3 = SystemLayout.ToAbsolute(grid, crate.Identity.ToScope(crate.transform.position));
                    if ((double)outpost.DistanceFrom(vector3.x, vector3.z) <= (double)outpost.Radius)
                    {
                        ItemStorage itemStorage = crate.Items.Storage(0);
                        if (itemStorage != null)
                        {
                            bool flag = false;
                            foreach (BuildPieceDefinition all in buildPieceCatalog.All)
                            {
                                if (!((UnityEngine.Object)all.Item == (UnityEngine.Object)null))
                                {
                                    int n = itemStorage.CountAll(all.Item.Id);
                                    if (n > 0)
                                    {
                                        PlayerController.Add(counts, all.Item.Id, n);
                                        flag = true;
                                    }
                                }
                            }
                            // Only crates holding at least one build piece are kept for taking
                            // items.
                            if (flag)
                                valueTupleList.Add(((vector3 - center).sqrMagnitude, crate));
                        }
                    }
                }
            }
            if (crates == null)
                return;
            // Closest crates come first, so a build item is taken from the nearest crate that has
            // one.
            valueTupleList.Sort((Comparison<(float, Crate)>)((a, b) => a.Item1.CompareTo(b.Item1)));
            foreach ((float, Crate) valueTuple in valueTupleList)
                crates.Add(valueTuple.Item2);
        }

        private static void Add(Dictionary<string, int> counts, string id, int n)
        {
            // Zero and negative counts are skipped, so an id appears in the result only with a
            // positive total.
            if (n <= 0)
                return;
            int num;
            counts.TryGetValue(id, out num);
            counts[id] = num + n;
        }

        private bool OutpostClaimAt(string scope, float x, float z, out KnownClaim claim)
        {
            claim = new KnownClaim();
            string crewIdentity = this.CrewIdentity;
            HashSet<string> stringSet = new HashSet<string>();
            foreach (CrewRoster.SummaryMember crewMember in (IEnumerable<CrewRoster.SummaryMember>)this.CrewMembers)
            {
                if (!string.IsNullOrEmpty(crewMember.Identity))
                    stringSet.Add(crewMember.Identity);
            }
            foreach (ClaimBeacon all in ClaimBeacon.All)
            {
                if (!((UnityEngine.Object)all == (UnityEngine.Object)null) && all.IsSpawned && !(all.Scope != scope))
                {
                    KnownClaim known = all.Known;
                    if ((double)known.DistanceFrom(x, z) <= (double)known.Radius)
                    {
                        ClaimRelation claimRelation = ClaimRules.RelationOf(known, crewIdentity, stringSet);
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

        private void TakeBuildItem(string itemId, Action<ContainerId> done)
        {
            ItemAmount amount = new ItemAmount(itemId, 1U);
            ContainerId containerId = (UnityEngine.Object)this.Items != (UnityEngine.Object)null ? this.Items.ContainerIdOf(this.InventoryIndex) : ContainerId.None;
            // The player's own inventory is used before any crate.
            if (!containerId.IsNone && this.Inventory != null && this.Inventory.CountAll(itemId) > 0)
            {
                EconomyTaskExtensions.Then(EconomyService.Store.Remove(containerId, amount), (Action<EconomyResult>)(r => done(r.Ok ? containerId : ContainerId.None)));
            }
            else
            {
                List<Crate> crates = new List<Crate>();
                this.CountBuildStock(new Dictionary<string, int>(), crates);
                foreach (Crate crate in crates)
                {
                    if (crate.Items.Storage(0)?.CountAll(itemId) > 0)
                    {
                        ContainerId from = crate.Items.ContainerIdOf(0);
                        if (!from.IsNone)
                        {
                            EconomyTaskExtensions.Then(EconomyService.Store.Remove(from, amount), (Action<EconomyResult>)(r => done(r.Ok ? from : ContainerId.None)));
                            return;
                        }
                    }
                }
                // No source with the item reports ContainerId.None to the caller.
                done(ContainerId.None);
            }
        }

        public void RequestCrate(CrateSize size)
        {
            if (!this.IsOwner)
                return;
            this.ServerRpc<byte>(new Action<byte>(this.RpcSpawnCrate), (byte)size);
        }

        [ServerRpc]
        private void RpcSpawnCrate(byte ssu)
        {
            if (!this.HasAuthority || this.IsIncapacitated)
                return;
            CrateSize s;
            if (!Crate.TryParseSize(ssu, out s))
                return;
            Vector3 vector3 = (Vector3)Crate.CellsOf(s);
            Vector3 forward = this.transform.forward;
            forward.y = 0.0f;
            // A forward vector that is almost vertical has no usable flat direction, so world
            // forward is used instead.
            forward = (double)forward.sqrMagnitude > 1.0000000116860974E-06 ? forward.normalized : Vector3.forward;
            // The crate is placed 1.5 units plus half its depth ahead and half its height plus 0.2
            // up, so it starts clear of the player and above the ground.
            Vector3 position = this.transform.position + forward * (1.5f + vector3.z * 0.5f) + Vector3.up * (vector3.y * 0.5f + 0.2f);
            Quaternion quaternion = Quaternion.LookRotation(forward, Vector3.up);
            NetworkIdentity spawned = Crate.Spawn(s, position, quaternion, this.Container);
            NebulaLog.Info("[crate] " + this.PlayerName.Value + " asked for a " + Crate.DisplayNameOf(s) + ": " + ((UnityEngine.Object)spawned != (UnityEngine.Object)null ? spawned.ToString() : "failed"));
        }

        public static event Action<PlayerController, string, CrateSize, DispenseResult> DispenseResultReceived;

        public void RequestPressCrateButton(string dispenserId, CrateSize size)
        {
            if (!this.IsOwner || string.IsNullOrEmpty(dispenserId))
                return;
            this.ServerRpc<string, byte>(new Action<string, byte>(this.RpcPressCrateButton), dispenserId, (byte)size);
        }

        [ServerRpc]
        private void RpcPressCrateButton(string dispenserId, byte ssu)
        {
            if (!this.HasAuthority || this.IsIncapacitated || this.IsSeated)
                return;
            CrateSize s;
            if (!Crate.TryParseSize(ssu, out s))
                return;
            CrateDispenser crateDispenser = CrateDispenser.Find(dispenserId);
            CrateDispenserButton crateDispenserButton = (UnityEngine.Object)crateDispenser != (UnityEngine.Object)null ? crateDispenser.Button(s) : (CrateDispenserButton)null;
            // The server allows twice the button's reach (four times the squared reach) to allow
            // for movement between client and server.
            if ((UnityEngine.Object)crateDispenserButton == (UnityEngine.Object)null || (this.EyePosition - this.Identity.FromScope(crateDispenserButton.transform.position)).sqrMagnitude > crateDispenserButton.Reach * crateDispenserButton.Reach * 4f)
                return;
            crateDispenser.Dispense(this, s);
        }

        internal void NotifyDispenseResult(string dispenserId, CrateSize size, DispenseResult result)
        {
            if (!this.IsSpawned || !this.HasAuthority || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc<string, byte, byte>(new Action<string, byte, byte>(this.RpcDispenseResult), dispenserId ?? "", (byte)size, (byte)result);
        }

        [ClientRpc]
        private void RpcDispenseResult(string dispenserId, byte ssu, byte result)
        {
            if (!this.IsOwner)
                return;
            CrateSize size = (CrateSize)ssu;
            DispenseResult dispenseResult = (DispenseResult)result;
            NebulaLog.Info(string.Format("[crate] result for {0} at '{1}' ({2}): {3}", (object)this.PlayerName.Value, (object)dispenserId, (object)Crate.DisplayNameOf(size), (object)dispenseResult));
            if (dispenseResult == DispenseResult.Blocked)
            {
                this._crateRefusalDispenser = dispenserId;
                this._crateRefusalSize = size;
                // The blocked notice stays on this one button and size for 3 seconds of unscaled
                // time.
                this._crateRefusalUntil = Time.unscaledTime + 3f;
            }
            PlayerController.DispenseResultReceived?.Invoke(this, dispenserId, size, dispenseResult);
        }

        private InteractionPrompt CrateButtonPrompt(CrateDispenserButton button)
        {
            if ((UnityEngine.Object)button.Dispenser != (UnityEngine.Object)null && this._crateRefusalDispenser == button.Dispenser.DispenserId && this._crateRefusalSize == button.Size && (double)Time.unscaledTime < (double)this._crateRefusalUntil)
                return button.Refused("Drop spot blocked");
            return button.Prompt;
        }

        public static event Action<PlayerController, ChatLine> ChatReceived;

        public void RequestChat(ChatChannel channel, string text)
        {
            if (!this.IsOwner || channel == ChatChannel.System)
                return;
            text = ChatRules.Sanitize(text);
            if (text.Length == 0)
                return;
            this.ServerRpc<byte, string>(new Action<byte, string>(this.RpcChat), (byte)channel, text);
        }

        [ServerRpc]
        private void RpcChat(byte channel, string text)
        {
            if (!this.HasAuthority)
                return;
            ChatChannel chatChannel = (ChatChannel)channel;
            // Only global and crew channels can be sent by players; the system channel and unknown
            // values are dropped.
            if (chatChannel != ChatChannel.Global && chatChannel != ChatChannel.Crew)
                return;
            // The text is sanitized again on the server because the client's sanitizing cannot be
            // relied on.
            text = ChatRules.Sanitize(text);
            if (text.Length == 0)
                return;
            // The rate limit is spent before the crew check, so a refused crew message also counts
            // against the limit.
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
                    NebulaLog.Info(string.Format("[chat] {0}{1}", (object)chatLine, chatChannel == ChatChannel.Crew ? (object)(" (crew " + this.CrewId.Value + ")") : (object)""));
                    // Crew lines are relayed with the crew id; an empty id relays to everyone.
                    ChatService.Relay(chatLine, chatChannel == ChatChannel.Crew ? this.CrewId.Value : "");
                }
            }
        }

        internal void DeliverChat(ChatLine line)
        {
            if (line == null || !this.IsSpawned || !this.HasAuthority || (UnityEngine.Object)this.Identity == (UnityEngine.Object)null || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc<ChatLine>(new Action<ChatLine>(this.RpcChatLine), line);
        }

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
            if (!this.IsOwner || line == null)
                return;
            PlayerController.ChatReceived?.Invoke(this, line);
        }

        public static event Action<PlayerController, ClaimNotice, string, int> ClaimNoticeReceived;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetClaimStatics() => PlayerController.ClaimNoticeReceived = (Action<PlayerController, ClaimNotice, string, int>)null;

        public PlayerController.BeaconPlacement Placement => this._placement;

        public bool IsPlacing => this._placement.Active || this._cratePlacement.Active;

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

        public void CancelPlacing()
        {
            if (!this._placement.Active && !this._cratePlacement.Active)
                return;
            this._placement = new PlayerController.BeaconPlacement();
            this._cratePlacement = new PlayerController.CratePlacement();
            this.SetPrompt(InteractionPrompt.None);
        }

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
                    ClaimCatalog claimCatalog = ClaimCatalog.Default;
                    this._placement.Radius = claimCatalog.BeaconRadius;
                    this._placement.HasSpot = false;
                    this._placement.Valid = false;
                    this._placement.Refusal = "";
                    string scopeKey = this.Identity.ScopeKey ?? "";
                    RuntimeGrid runtimeGrid = NebulaChunks.GridFor(scopeKey);
                    if (SystemLayout.PlanetOf(scopeKey) != claimCatalog.BeaconPlanet || runtimeGrid == null || (UnityEngine.Object)this.ShipAboard() != (UnityEngine.Object)null)
                    {
                        this._placement.Refusal = "Claim beacons only work on Tessera.";
                    }
                    else
                    {
                        RaycastHit hitInfo;
                        // The hit normal must be within about 53 degrees of straight up (dot
                        // product of at least 0.6), so walls and steep slopes are refused.
                        if (!this.Identity.PhysicsScene.Raycast(this.EyePosition, this.AimDirection, out hitInfo, claimCatalog.BeaconReach, PlayerController.LevelMask, QueryTriggerInteraction.Ignore) || (double)Vector3.Dot(hitInfo.normal, Vector3.up) < 0.60000002384185791)
                        {
                            this._placement.Refusal = "Aim at open ground to place it.";
                        }
                        else
                        {
                            this._placement.HasSpot = true;
                            this._placement.Position = hitInfo.point;
                            this._placement.Absolute = SystemLayout.ToAbsolute(runtimeGrid, this.Identity.ToScope(hitInfo.point));
                            Vector3 forward = this.transform.forward;
                            // The yaw points the beacon back toward the player: facing along +z
                            // gives atan2(-0, -1) = 180 degrees.
                            this._placement.Yaw = Mathf.Atan2(-forward.x, -forward.z) * 57.29578f;
                            IReadOnlyList<KnownClaim> claims = (UnityEngine.Object)ClaimTracker.Instance != (UnityEngine.Object)null ? ClaimTracker.Instance.Claims : (IReadOnlyList<KnownClaim>)null;
                            if (claims != null)
                            {
                                foreach (KnownClaim knownClaim in (IEnumerable<KnownClaim>)claims)
                                {
                                    // Overlap is checked only against claims this client knows of
                                    // in the same scope; the economy service checks it again when
                                    // the claim is placed.
                                    if (!(knownClaim.Scope != scopeKey) && ClaimGeometry.Overlaps(knownClaim.X, knownClaim.Z, knownClaim.Radius, this._placement.Absolute.x, this._placement.Absolute.z, this._placement.Radius))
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
                    // A placement request is sent at most once every 5 seconds; a claim notice
                    // other than Placed clears the wait, so the player can retry right away after
                    // a refusal.
                    if (!GameControls.Attack.WasPressedThisFrame() || !this._placement.Valid || (double)Time.unscaledTime < (double)this._placePendingUntil)
                        return;
                    this._placePendingUntil = Time.unscaledTime + 5f;
                    this.RequestPlaceBeacon(this._placement.Absolute, this._placement.Yaw);
                }
            }
        }

        public void RequestPlaceBeacon(Vector3 absolute, float yaw)
        {
            if (!this.IsOwner)
                return;
            this.ServerRpc<Vector3, float>(new Action<Vector3, float>(this.RpcPlaceBeacon), absolute, yaw);
        }

        public void RequestPickUpBeacon(ClaimBeacon beacon)
        {
            if (!this.IsOwner || (UnityEngine.Object)beacon == (UnityEngine.Object)null || !beacon.IsSpawned)
                return;
            this.ServerRpc<ulong>(new Action<ulong>(this.RpcPickUpBeacon), beacon.NetId);
        }

        private ClaimBeacon BeaconUnder(Collider hit)
        {
            ClaimBeacon claimBeacon = ClaimBeacon.ForCollider(hit);
            return !((UnityEngine.Object)claimBeacon != (UnityEngine.Object)null) || !claimBeacon.IsSpawned ? (ClaimBeacon)null : claimBeacon;
        }

        [ClientRpc]
        private void RpcClaimNotice(byte notice, string name, int number)
        {
            if (!this.IsOwner)
                return;
            ClaimNotice claimNotice = (ClaimNotice)notice;
            NebulaLog.Info(string.Format("[claims] {0}: {1} {2} {3}", (object)this.PlayerName.Value, (object)claimNotice, (object)name, (object)number));
            // Placed ends placement mode; any other notice keeps the preview open and only clears
            // the pending wait.
            if (claimNotice == ClaimNotice.Placed)
                this.CancelPlacing();
            else
                this._placePendingUntil = 0.0f;
            PlayerController.ClaimNoticeReceived?.Invoke(this, claimNotice, name ?? "", number);
        }

        private void SendClaimNotice(ClaimNotice notice, string name = "", int number = 0)
        {
            // A destroyed controller compares equal to null in Unity, so notices from late
            // callbacks are ignored.
            if ((UnityEngine.Object)this == (UnityEngine.Object)null)
                return;
            NebulaLog.Info(string.Format("[claims] {0}: {1}{2}", (object)this.PlayerName.Value, (object)notice, string.IsNullOrEmpty(name) ? (object)"" : (object)(" " + name)));
            if (!this.IsSpawned || !this.HasAuthority || this.Identity.IsServerDriven)
                return;
            this.OwnerRpc<byte, string, int>(new Action<byte, string, int>(this.RpcClaimNotice), (byte)notice, name ?? "", number);
        }

        [ServerRpc]
        private void RpcPlaceBeacon(Vector3 absolute, float yaw)
        {
            if (!this.HasAuthority)
                return;
            ClaimCatalog claim = ClaimCatalog.Default;
            string scope = this.Identity.ScopeKey ?? "";
            RuntimeGrid grid = NebulaChunks.GridFor(scope);
            ContainerId inv = (UnityEngine.Object)this.Items != (UnityEngine.Object)null ? this.Items.ContainerIdOf(this.InventoryIndex) : ContainerId.None;
            string itemId = claim.BeaconItemId;
            if (this.IsIncapacitated || this.IsSeated || grid == null || inv.IsNone || string.IsNullOrEmpty(itemId))
            {
                this.SendClaimNotice(ClaimNotice.Unavailable);
            }
            else
            {
                if (SystemLayout.PlanetOf(scope) != claim.BeaconPlanet || (UnityEngine.Object)this.ShipAboard() != (UnityEngine.Object)null)
                {
                    this.SendClaimNotice(ClaimNotice.WrongPlanet);
                }
                else
                {
                    // The server allows two units beyond the client's reach, so small drift
                    // between the client's aim and the server's eye position does not refuse a
                    // placement the client showed as valid.
                    if ((SystemLayout.ToAbsolute(grid, this.Identity.ToScope(this.EyePosition)) - absolute).sqrMagnitude > (claim.BeaconReach + 2f) * (claim.BeaconReach + 2f))
                    {
                        this.SendClaimNotice(ClaimNotice.TooFar);
                    }
                    else
                    {
                        Vector3 position = this.Identity.FromScope(SystemLayout.ToFrame(grid, absolute));
                        RaycastHit hitInfo;
                        if (!this.Identity.PhysicsScene.Raycast(position + Vector3.up * 2f, Vector3.down, out hitInfo, 4f, PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
                        {
                            this.SendClaimNotice(ClaimNotice.NoGround);
                        }
                        else
                        {
                            // From here the ground hit replaces the client's point, so the chunk
                            // lookup, the charged claim and the spawned beacon all use the same
                            // corrected position.
                            absolute = SystemLayout.ToAbsolute(grid, this.Identity.ToScope(hitInfo.point));
                            if ((UnityEngine.Object)ClaimBeacon.ChunkAt(scope, absolute) == (UnityEngine.Object)null)
                            {
                                this.SendClaimNotice(ClaimNotice.Unavailable);
                            }
                            else
                            {
                                PlayerKey owner = new PlayerKey(this.CrewIdentity);
                                string playerName = this.PlayerName.Value;
                                ClaimSpec spec = new ClaimSpec(EconomyIds.NewRandom().Value, ClaimKind.Outpost, owner, ClaimRules.OutpostName(playerName), scope, absolute.x, absolute.y, absolute.z, claim.BeaconRadius);
                                ItemAmount amount = new ItemAmount(itemId, 1U);
                                EconomyTaskExtensions.Then(EconomyService.Store.PlaceClaim(spec, inv, amount), (Action<EconomyResult>)(r =>
                                {
                                    // The store call finishes later; by then the player may have
                                    // left or been destroyed, so nothing is spawned or sent for a
                                    // controller that is gone.
                                    if ((UnityEngine.Object)this == (UnityEngine.Object)null || !this.IsSpawned)
                                        return;
                                    if (!r.Ok)
                                    {
                                        NebulaLog.Info(string.Format("[claims] {0}'s claim at {1} refused: {2}", (object)playerName, (object)absolute, (object)r));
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
                                        ClaimBeacon beacon = ClaimBeacon.Create(in spec, this.CrewIdentity, playerName, SystemLayout.ToFrame(grid, absolute), Quaternion.Euler(0.0f, yaw, 0.0f));
                                        if ((UnityEngine.Object)beacon == (UnityEngine.Object)null || !beacon.Spawn(ClaimBeacon.ChunkAt(scope, absolute)))
                                        {
                                            if ((UnityEngine.Object)beacon != (UnityEngine.Object)null)
                                                UnityEngine.Object.Destroy((UnityEngine.Object)beacon.gameObject);
                                            // A spawn failure after the charge succeeded is undone
                                            // by removing the claim and returning the beacon item
                                            // to the same inventory container, so the player is
                                            // not charged for a beacon that never appeared.
                                            EconomyTaskExtensions.Then(EconomyService.Store.RemoveClaim(spec.Id, owner, inv, amount), (Action<EconomyResult>)(undo => NebulaLog.Warn(string.Format("[claims] could not spawn the beacon for {0}; claim removed and beacon returned: {1}", (object)spec, (object)undo))));
                                            this.SendClaimNotice(ClaimNotice.Unavailable);
                                        }
                                        else
                                        {
                                            NebulaLog.Info(string.Format("[claims] {0} placed {1}", (object)playerName, (object)spec));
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
                                }));
                            }
                        }
                    }
                }
            }
        }
    }
}
