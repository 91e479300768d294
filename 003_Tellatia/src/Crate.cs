/*
 * Defines the networked cargo crate. It is moved by a player's tractor beam, simulated on the
 * authority, and can be snapped into a cargo grid slot or removed from the world. Non-authority
 * copies turn their requests into authority RPCs. Each hold, release or snap then changes
 * replicated variables such as HolderNetId and the three Snap* values, which every copy reads.
 * Holding runs as a per-tick spring that drives the rigidbody toward a point in front of the
 * holder. Releasing runs through TractorBeam.ReleaseOverride, which this class sets to its own
 * grid-snapping hook. Spawned crates register in the static All list and leave it on despawn or
 * destroy.
 */
using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A cargo crate that can be picked up with the tractor beam and set down into a <see cref="CargoGrid"/>.
    /// Its contents live in the <see cref="ItemContainer"/> on the same object; its size decides its
    /// footprint in grid cells, its mass (50 kg per SSU) and its display name.
    ///
    /// Authority: the server simulates it. The holder's input goes to the server, the server
    /// decides whether the grab is allowed and integrates; everyone else sees the body.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class Crate : NetworkBehaviour
    {
        /// <summary>The crate's data storage value.</summary>
        public const float DataStorage = 100f;

        /// <summary>The noun used for the crate's contents.</summary>
        public const string ContentsNoun = "crate";

        /// <summary>The crate's item container (cached), which holds its contents.</summary>
        private ItemContainer _items;
        /// <summary>
        /// Lazily caches the sibling ItemContainer. Unity's overloaded null check also makes a
        /// destroyed component count as missing, so it is fetched again.
        /// </summary>
        public ItemContainer Items => _items != null ? _items : (_items = GetComponent<ItemContainer>());

        /// <summary>The primary storage on this crate, or null without one.</summary>
        public ItemStorage Contents
        {
            get
            {
                // Null when there is no ItemContainer, so callers of Contents must handle a crate
                // without storage.
                ItemContainer items = Items;
                return items != null ? items.Primary : null;
            }
        }

        // ----- Collapse -----

        /// <summary>The refusal text for a crate that is not spawned.</summary>
        public const string UnavailableText = "Unavailable";

        /// <summary>The refusal text for a crate another player is holding.</summary>
        public const string HeldByOtherText = "Held by another player";

        /// <summary>Whether this crate is due to collapse now, with its reason.</summary>
        public ItemUseOutcome CollapseCheck()
        {
            // The checks run in a fixed order, and the first match wins. For example, an empty
            // crate that is being held reports Held, not Done.
            if (!IsSpawned) return ItemUseOutcome.Unavailable;
            if (IsHeld) return ItemUseOutcome.Held;
            if (IsSnapped) return ItemUseOutcome.Snapped;
            ItemStorage contents = Contents;
            // The Items check comes after Contents, so a crate whose container lacks Primary is
            // also reported as Unavailable.
            if (contents == null || Items == null) return ItemUseOutcome.Unavailable;
            // An unread inventory is not proof of emptiness.
            if (!Items.ContentsKnown) return ItemUseOutcome.Unavailable;
            // Done only when the known contents are empty. Any item left yields NotEmpty.
            return contents.IsEmpty ? ItemUseOutcome.Done : ItemUseOutcome.NotEmpty;
        }

        // ----- Lookup -----

        /// <summary>The crate linked to a collider, if that collider is a crate's (its own or one of its model children's) — null otherwise.</summary>
        public static Crate ForCollider(Collider collider)
        {
            if (collider == null) return null;
            // Maps the collider to its source object through PhysicsFrames.SourceOf, then searches
            // up the hierarchy, so a collider on a model child still finds the crate on its
            // parent.
            Crate crate = PhysicsFrames.SourceOf(collider).GetComponentInParent<Crate>();
            // A crate that is found but not spawned counts as no crate.
            return crate != null && crate.IsSpawned ? crate : null;
        }

        /// <summary>
        /// Removes this crate after it collapsed: detaches its contents from the store and despawns it.
        /// Called on a non-authority copy, it is forwarded to the authority.
        /// </summary>
        public void RemoveCollapsed(string why)
        {
            // On the authority the removal runs directly. Any other copy sends the reason on, with
            // null turned into an empty string for the RPC.
            if (HasAuthority)
            {
                RemoveCollapsedAuthority(why);
                return;
            }
            AuthorityRpc(RpcRemoveCollapsed, why ?? "");
        }

        [AuthorityRpc]
        private void RpcRemoveCollapsed(string why)
        {
            // Authority can move between sending and arrival, so the receiver checks again and
            // drops the call if it is no longer the authority.
            if (!HasAuthority) return;
            RemoveCollapsedAuthority(why);
        }

        private void RemoveCollapsedAuthority(string why)
        {
            // Gives up quietly when there is no worker or the crate was already despawned, so a
            // repeated or late removal does nothing.
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null || !IsSpawned) return;          // taken or no worker since
            // The contents are detached from the store before the despawn, while the ItemContainer
            // is still live.
            Items?.DetachFromStore();
            NebulaLog.Info("[cargo] " + name + " collapsed (" + why + ")");
            // Despawns with userDriven set to false, marking a system removal rather than a player
            // action.
            worker.Despawn(Identity, userDriven: false);
        }

        /// <summary>
        /// Scraps this crate: deletes its container from the store (moving the contents to
        /// <paramref name="moveContentsTo"/>, or destroying them when it is 0) and despawns the crate once
        /// that succeeded. Called on a non-authority copy, it is forwarded to the authority.
        /// </summary>
        public void Scrap(ulong moveContentsTo, string why)
        {
            // Same forwarding pattern as RemoveCollapsed: direct on the authority, otherwise an
            // authority RPC with a non-null reason.
            if (HasAuthority)
            {
                ScrapAuthority(moveContentsTo, why);
                return;
            }
            AuthorityRpc(RpcScrapCrate, moveContentsTo, why ?? "");
        }

        [AuthorityRpc]
        private void RpcScrapCrate(ulong moveContentsTo, string why)
        {
            // Dropped if authority moved away while the RPC was in flight.
            if (!HasAuthority) return;
            ScrapAuthority(moveContentsTo, why);
        }

        private void ScrapAuthority(ulong moveContentsTo, string why)
        {
            ItemContainer items = Items;
            if (items == null) return;
            // The description is taken before the deletion starts, so the success log can still
            // name what the crate held.
            string what = items.Describe();
            // The deletion reports through a callback. The despawn happens only inside it, so a
            // failed store delete leaves the crate in the world.
            items.DeleteFromStore(new ContainerId(moveContentsTo), result =>
            {
                // The callback may arrive after the crate was destroyed or despawned. In that case
                // there is nothing left to despawn.
                if (this == null || !IsSpawned) return;
                // On failure the crate stays spawned and only a log line is written.
                if (!result.Ok)
                {
                    NebulaLog.Info($"[cargo] {name} not scrapped ({why}): {result}");
                    return;
                }
                NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                if (worker == null) return;
                // A target of 0 means the contents were destroyed. Any other value is logged as
                // the ContainerId they were moved to.
                NebulaLog.Info("[cargo] scrapped " + what + " (" + why + "); contents " + (moveContentsTo != 0 ? $"moved to {new ContainerId(moveContentsTo)}" : "destroyed"));
                worker.Despawn(Identity, userDriven: false);
            });
        }

        // ----- Size / SSU -----

        /// <summary>The crate's size, set when the crate is created.</summary>
        [UnityEngine.TooltipAttribute("The crate's size. The collider, the mass and the label follow it (WorldSetup builds one prefab per size).")]
        public CrateSize Size = CrateSize.One;

        /// <summary>The crate's size in SSU.</summary>
        public int Ssu => (byte)Size;

        /// <summary>The cell footprint of a <paramref name="size"/> crate: 1, 2, 4 or 8 whole cells.</summary>
        public static Vector3Int CellsOf(CrateSize size)
        {
            // Footprints grow one axis at a time, so the cell count always equals the SSU. For
            // example, Four gives 2×1×2 = 4 cells, and Eight gives 2×2×2 = 8 cells.
            switch (size)
            {
                case CrateSize.Two: return new Vector3Int(2, 1, 1);
                case CrateSize.Four: return new Vector3Int(2, 1, 2);
                case CrateSize.Eight: return new Vector3Int(2, 2, 2);
                // Any value outside the four named sizes falls back to a single cell.
                default: return Vector3Int.one;     // One (and anything else, defensively)
            }
        }

        /// <summary>The mass of a <paramref name="size"/> crate: 50 kg per SSU, empty.</summary>
        public static float MassOf(CrateSize size) => MassPerSsu * (byte)size;

        /// <summary>The mass of one SSU of crate, in kg.</summary>
        public const float MassPerSsu = 50f;

        // ----- The physics box -----

        /// <summary>Rigidbody.solverIterations, applied on Awake (Unity does not save it with the body). 8-10 keeps stacks of three or more steady.</summary>
        [UnityEngine.TooltipAttribute("Rigidbody.solverIterations, applied on Awake (Unity does not save it with the body). 8-10 keeps stacks of three or more steady.")]
        public int SolverIterations = 10;

        /// <summary>Rigidbody.solverVelocityIterations, applied on Awake.</summary>
        [UnityEngine.TooltipAttribute("Rigidbody.solverVelocityIterations, applied on Awake.")]
        public int SolverVelocityIterations = 2;

        /// <summary>
        /// Backing field for Body, filled on first access.
        /// </summary>
        private Rigidbody _body;

        /// <summary>
        /// Same lazy-cache pattern as Items. Null when the object has no Rigidbody.
        /// </summary>
        public Rigidbody Body => _body != null ? _body : (_body = GetComponent<Rigidbody>());

        /// <summary>
        /// Unity does not serialize the solver iteration counts with the body, so they are copied
        /// from the inspector fields each time the object wakes.
        /// </summary>
        private void Awake()
        {
            Rigidbody body = Body;
            // Without a rigidbody nothing is applied, and the rest of the class skips its physics
            // work.
            if (body == null) return;
            body.solverIterations = SolverIterations;
            body.solverVelocityIterations = SolverVelocityIterations;
        }

        /// <summary>
        /// The Contains guard keeps a crate from being listed twice if spawn is signalled again.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (!All.Contains(this)) All.Add(this);
            // Subscribing here relies on the FrameAttachment existing by spawn time.
            // HookAttachment ignores repeat calls.
            HookAttachment();
        }

        /// <summary>
        /// Despawn and destroy both unregister. Removing a crate that is not listed, or unhooking
        /// twice, has no effect, so either order is fine.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            UnhookAttachment();
        }

        /// <summary>
        /// Covers crates destroyed without a network despawn, so All never keeps a dead entry.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            UnhookAttachment();
        }

        /// <summary>Spawns a <paramref name="size"/> crate with a new, empty container.</summary>
        public static NetworkIdentity Spawn(CrateSize size, Vector3 position, Quaternion rotation, Container container) =>
            Spawn(size, position, rotation, container, ContainerId.None);

        /// <summary>
        /// Spawns a <paramref name="size"/> crate on the worker from the game mode's crate prefab, server-driven in
        /// <paramref name="container"/>; its item container takes <paramref name="contents"/> unless that is none.
        /// Null when it cannot be spawned.
        /// </summary>
        public static NetworkIdentity Spawn(CrateSize size, Vector3 position, Quaternion rotation, Container container, ContainerId contents)
        {
            // A spawn needs a worker, a crate prefab for the size from the game mode, and that
            // prefab's registered network prefab id.
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            TellatiaGameMode gameMode = TellatiaGameMode.Instance;
            GameObject prefab = gameMode != null ? gameMode.CratePrefab(size) : null;
            // Each missing piece is named in the warning, checked in that order, and the method
            // then returns null without instantiating anything.
            if (worker == null || prefab == null || !NetworkPrefabs.TryGetId(prefab, out ushort prefabId))
            {
                NebulaLog.Warn("[crate] cannot spawn a " + DisplayNameOf(size) + ": " + (worker == null ? "not a worker" : prefab == null ? "no crate prefab on TellatiaGameMode" : prefab.name + " is not in NebulaConfig.NetworkPrefabs"));
                return null;
            }
            NetworkIdentity identity = NetworkPrefabs.Instantiate(prefabId, position, rotation, null);
            // A failed instantiate also yields null, before anything is spawned.
            if (identity == null) return null;
            // Names the object after the enum's byte value. For example, CrateSize.Four gives
            // "Crate 4 SSU".
            identity.name = $"Crate {(int)(byte)size} SSU";
            // The container id is assigned before SpawnServerDriven, so the crate is spawned
            // already linked to its contents. ContainerId.None skips this, leaving the container
            // empty.
            if (!contents.IsNone && identity.TryGetComponent(out ItemContainer items))
                items.AssignContainerId(contents, default(PlayerKey));
            // Spawning server-driven inside the given container makes this process the simulating
            // authority for the crate.
            worker.SpawnServerDriven(identity, container);
            NebulaLog.Info($"[crate] spawned {identity} in {(container != null ? container.ContainerId : "no container")} at {position}");
            return identity;
        }

        /// <summary>The display name format of a crate: "1 SSU crate" … "8 SSU crate".</summary>
        public const string DisplayNameFormat = "{0} SSU crate";

        /// <summary>This crate's footprint in cells — <see cref="CellsOf(CrateSize)"/> for the component's own size.</summary>
        public Vector3Int Cells => CellsOf(Size);

        /// <summary>This crate's vertex extents — <see cref="Cells"/>, as floats.</summary>
        public Vector3 Extents => Cells;

        /// <summary>The sizes a crate can be, smallest first.</summary>
        public static readonly CrateSize[] Sizes = { CrateSize.One, CrateSize.Two, CrateSize.Four, CrateSize.Eight };

        /// <summary>The spawned crates.</summary>
        public static readonly List<Crate> All = new List<Crate>();

        /// <summary>
        /// Runs before any scene loads in each play session, so a session started without a domain
        /// reload does not inherit crates from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
        }

        /// <summary>The display name of a <paramref name="size"/> crate.</summary>
        public static string DisplayNameOf(CrateSize size) => string.Format(DisplayNameFormat, (int)(byte)size);

        /// <summary>This crate's display name.</summary>
        public string DisplayName => DisplayNameOf(Size);

        /// <summary>The crate size for an SSU value, or false when it is no size there is.</summary>
        public static bool TryParseSize(int ssu, out CrateSize size)
        {
            // Matches against the enum's byte value. For example, ssu 4 yields Four, while 3 or 0
            // match nothing.
            foreach (CrateSize candidate in Sizes)
                if ((byte)candidate == ssu) { size = candidate; return true; }
            // On failure the out value still holds a valid size, One, but callers must use the
            // return value.
            size = CrateSize.One;
            return false;
        }

        // ----- Rotation: quarter turns, and cells of a rotated footprint -----

        /// <summary>A count of quarter turns wrapped into 0..3; negative counts wrap too.</summary>
        public static int NormalizeYawSteps(int steps) => ((steps % 4) + 4) % 4;

        /// <summary>The nearest quarter turn to a yaw, as steps.</summary>
        public static int YawStepsOf(float yawDegrees) => NormalizeYawSteps(Mathf.RoundToInt(yawDegrees / 90f));

        /// <summary>A yaw step as a rotation about the up axis.</summary>
        public static Quaternion YawRotation(int steps) => Quaternion.Euler(0f, NormalizeYawSteps(steps) * 90f, 0f);

        /// <summary>
        /// A footprint as seen from the side <paramref name="yawSteps"/> quarter turns away:
        /// even turns leave the x/z extents as they are, odd turns swap them (y never moves).
        /// </summary>
        public static Vector3Int RotatedCells(Vector3Int cells, int yawSteps) =>
            (NormalizeYawSteps(yawSteps) & 1) == 1 ? new Vector3Int(cells.z, cells.y, cells.x) : cells;

        /// <summary>This crate's footprint at a yaw step.</summary>
        public Vector3Int RotatedCells(int yawSteps) => RotatedCells(Cells, yawSteps);

        // ================== Snap ==================

        /// <summary>
        /// What this crate is snapped to, or empty when none: the id of the <see cref="CargoGrid"/>, the
        /// placement's origin cell packed (<see cref="GridPlacement.PackCell"/> / <see cref="GridPlacement.UnpackCell"/>) and
        /// its yaw in quarter turns. Set on the authority through <see cref="SnapTo"/> and persisted.
        /// </summary>
        [Persist] public NetworkVariable<string> SnapGridId = new NetworkVariable<string>("");
        /// <summary>
        /// The origin cell in the packed form from GridPlacement.PackCell. It is 0 while the crate
        /// is loose.
        /// </summary>
        [Persist] public NetworkVariable<int> SnapCell = new NetworkVariable<int>(0);
        /// <summary>
        /// Yaw in quarter turns, 0 to 3, as stored from GridPlacement.YawSteps.
        /// </summary>
        [Persist] public NetworkVariable<byte> SnapYaw = new NetworkVariable<byte>(0);

        /// <summary>True while the crate is snapped into a grid slot (and its <c>FrameAttachment</c> is attached).</summary>
        public bool IsSnapped => !string.IsNullOrEmpty(SnapGridId.Value) && Attachment != null && Attachment.Attached;

        /// <summary>The placement the crate is snapped at — origin cell, footprint from this crate's size, yaw — meaningful only while <see cref="IsSnapped"/>.</summary>
        public GridPlacement SnapPlacement => new GridPlacement(GridPlacement.UnpackCell(SnapCell.Value), Cells, SnapYaw.Value);

        /// <summary>Installs <see cref="SnapOnRelease"/> as the process-wide <see cref="TractorBeam.ReleaseOverride"/> before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void HookReleases()
        {
            // A static assignment, so one hook serves every crate in the process. Release calls it
            // only for the LetGo reason.
            TractorBeam.ReleaseOverride = SnapOnRelease;
        }

        /// <summary>
        /// Records whether OnAttachedChanged is subscribed, so spawning again does not subscribe
        /// twice and unhooking does not remove a handler that was never added.
        /// </summary>
        private bool _attachmentHooked;

        /// <summary>
        /// Called on spawn. Does nothing when the handler is already hooked or there is no
        /// attachment.
        /// </summary>
        private void HookAttachment()
        {
            FrameAttachment attachment = Attachment;
            if (_attachmentHooked || attachment == null) return;
            attachment.AttachedChanged += OnAttachedChanged;
            _attachmentHooked = true;
        }

        /// <summary>
        /// Called from both despawn and destroy. The flag makes the second call do nothing.
        /// </summary>
        private void UnhookAttachment()
        {
            if (!_attachmentHooked) return;
            if (Attachment != null) Attachment.AttachedChanged -= OnAttachedChanged;
            _attachmentHooked = false;
        }

        /// <summary>
        /// Detaching from a slot declares the crate loose, on the authority only.
        /// </summary>
        private void OnAttachedChanged(bool attached)
        {
            // Only the authority writes the snap variables, and only when a snap is declared. A
            // detach from any cause, such as a pickup or the grid moving, therefore leaves the
            // crate loose.
            if (!attached && HasAuthority && !string.IsNullOrEmpty(SnapGridId.Value)) ClearSnap();
        }

        /// <summary>
        /// The log line is written before the values are reset, so it shows the grid and placement
        /// the crate left.
        /// </summary>
        private void ClearSnap()
        {
            if (!HasAuthority) return;
            NebulaLog.Info($"[cargo] {name} is loose (was {SnapGridId.Value} {SnapPlacement})");
            SnapGridId.Value = "";
            SnapCell.Value = 0;
            SnapYaw.Value = 0;
        }

        /// <summary>
        /// The grid-magnetism hook (<see cref="TractorBeam.ReleaseOverride"/>): a released crate with a target
        /// is snapped into the spot <see cref="CargoGrid.TryFindSpot"/> finds near its release pose.
        /// False when no spot was found or the snap failed: the crate is then released normally.
        /// </summary>
        public static bool SnapOnRelease(TractorRelease release)
        {
            // Hands back to a normal release when there is no crate, no hold target, no authority
            // or no identity.
            Crate crate = release.Crate;
            if (crate == null || !release.HasTarget || !crate.HasAuthority || crate.Identity == null) return false;
            Container scope = crate.Identity.Space;
            // The release target is converted into the crate's own scope, where the grid search
            // works.
            Vector3 releasePosition = crate.Identity.ToScope(release.TargetPosition);
            // Rotation is converted through PhysicsFrames only when the scope is in its simulation
            // pose. Otherwise the target rotation is used as given.
            Quaternion releaseRotation = PhysicsFrames.InSimulationPose(scope)
                ? PhysicsFrames.Convert(release.TargetRotation, scope)
                : release.TargetRotation;
            // If no free spot is found near the release pose, the crate is released normally.
            if (!CargoGrid.TryFindSpot(crate, releasePosition, releaseRotation, out CargoGrid.Plan plan)) return false;
            return crate.SnapTo(plan.Grid, plan.Placement);
        }

        /// <summary>
        /// Snaps this crate into <paramref name="grid"/> at <paramref name="placement"/>: attaches it to the
        /// grid's container at the grid cell's local pose and yaw (<see cref="CargoGrid.ContainerPose"/>),
        /// then declares <see cref="SnapGridId"/> / <see cref="SnapCell"/> / <see cref="SnapYaw"/>. The placement is
        /// re-validated first and refused (false; the crate is left loose) when it is no longer free.
        /// Authority-side only.
        /// </summary>
        public bool SnapTo(CargoGrid grid, GridPlacement placement)
        {
            // Requires authority and a ready grid, because the snap variables and the attachment
            // are owned by the authority.
            if (!HasAuthority || grid == null || !grid.IsReady) return false;
            // The plan was found earlier, so the placement is checked again against the grid's
            // occupancy for this crate, in case another crate took the cells in the meantime.
            if (!grid.Layout.CanPlace(placement, grid.Occupancy(this)))
            {
                NebulaLog.Info($"[cargo] {name}: {placement} on {grid.GridId} is no longer free; it stays loose");
                return false;
            }
            Nebula.FrameAttachment attachment = Attachment;
            // A missing attachment, or a placement the grid cannot turn into a container pose,
            // also refuses the snap.
            if (attachment == null || !grid.ContainerPose(placement, out Vector3 localPosition, out Quaternion localRotation)) return false;
            Container container = grid.Container;
            // Attaching with preserveWorldPose set to false moves the crate exactly onto the
            // slot's local pose instead of keeping where it was dropped.
            if (!attachment.Attach(container, localPosition, localRotation, preserveWorldPose: false))
            {
                NebulaLog.Warn($"[cargo] {name}: could not attach to {container.ContainerId} for {grid.GridId}; it stays loose");
                return false;
            }
            // The snap is declared only after the attachment succeeded. A failed attach therefore
            // never leaves a grid id set on a loose crate.
            SnapGridId.Value = grid.GridId;
            SnapCell.Value = GridPlacement.PackCell(placement.Origin);
            SnapYaw.Value = (byte)placement.YawSteps;
            NebulaLog.Info($"[cargo] {name} snapped to {grid.GridId} at {placement} (local {localPosition}) in {container.ContainerId}");
            return true;
        }

        /// <summary>
        /// Called on the server when someone picks this crate up: every crate stacked on it in its grid
        /// comes free, then the crate itself. Authority-side only.
        /// </summary>
        internal void UnsnapWithStack()
        {
            // Other copies return here. They reach the authority through RpcHold instead.
            if (!HasAuthority) return;
            // Crates stacked on this one come free first.
            CargoGrid grid = IsSnapped ? CargoGrid.Find(SnapGridId.Value) : null;
            int freed = 0;
            if (grid != null)
            {
                List<CargoGrid.Snapped> resident = grid.Contents();
                // Builds a placement list in the same order as the residents, so the indices from
                // StackAbove refer straight back into the resident list.
                List<GridPlacement> placements = new List<GridPlacement>(resident.Count);
                // Stays -1 if this crate is not among the grid's residents. Then no stack is
                // freed.
                int self = -1;
                for (int i = 0; i < resident.Count; i++)
                {
                    placements.Add(resident[i].Placement);
                    if (resident[i].Crate == this) self = i;
                }
                if (self >= 0)
                    foreach (int above in CargoGridLayout.StackAbove(placements, self))
                    {
                        // Crates above are freed before this one, which is released at the end.
                        resident[above].Crate.ComeFree();
                        freed++;
                    }
            }
            // The picked-up crate is freed last, whether or not a grid was found.
            ComeFree();
            NebulaLog.Info($"[cargo] {name} picked up from {(grid != null ? grid.GridId : "its grid")}{(freed > 0 ? $", freeing {freed} crate(s) stacked on it" : "")}");
        }

        /// <summary>On the authority: detaches the crate (or, when merely declared snapped, declares it loose)
        /// and wakes its body. On any other copy: requests the detach.</summary>
        private void ComeFree()
        {
            // On the authority, detaching also clears the snap through OnAttachedChanged when the
            // event fires. The else branch covers a crate that is declared snapped without being
            // attached.
            Nebula.FrameAttachment attachment = Attachment;
            if (HasAuthority)
            {
                if (attachment != null && attachment.Attached) attachment.Detach();
                else if (!string.IsNullOrEmpty(SnapGridId.Value)) ClearSnap();
                // Waking the body lets a freed crate in a stack start falling at once instead of
                // staying asleep in the air.
                if (Body != null) Body.WakeUp();
            }
            else if (attachment != null) attachment.RequestDetach();
        }

        // ----- Holding (driven by PlayerController), networked -----

        /// <summary>
        /// The holder's pawn network id, or 0 when the crate is free. Server-owned, so every
        /// copy knows who is holding it and the server can release a crate whose holder is gone.
        /// </summary>
        public NetworkVariable<ulong> HolderNetId = new NetworkVariable<ulong>(0);

        /// <summary>True while some pawn is holding this crate.</summary>
        public bool IsHeld => HolderNetId.Value != 0;

        /// <summary>
        /// When the server-side hold was accepted — the basis of the grace window in NetworkTick.
        /// -1 outside a hold; server-side only, not replicated.
        /// </summary>
        private float _holdSince = -1f;

        /// <summary>
        /// When the holder first went missing from the server's view (-1 while they are present);
        /// NetworkTick releases the crate once the holder has been gone for over a second.
        /// </summary>
        private float _holderMissingSince = -1f;

        /// <summary>
        /// Backing field for the Attachment property below.
        /// </summary>
        private FrameAttachment _attachment;

        /// <summary>
        /// The previous tick's hold target, in the crate's scope, used to estimate how fast the
        /// target is moving.
        /// </summary>
        private Vector3 _lastTarget;
        /// <summary>
        /// The smoothed target velocity that the spring follows, so a moving holder does not make
        /// the crate lag.
        /// </summary>
        private Vector3 _targetVelocity;
        /// <summary>
        /// False after any hold change, so the first tick of a hold does not compare against a
        /// stale target.
        /// </summary>
        private bool _hasLastTarget;
        /// <summary>
        /// The scope the last target was recorded in. A change of scope resets the velocity
        /// estimate.
        /// </summary>
        private Container _lastTargetSpace;

        /// <summary>
        /// Lazily cached like Items and Body. Null when the object has no FrameAttachment.
        /// </summary>
        private FrameAttachment Attachment => _attachment != null ? _attachment : (_attachment = GetComponent<FrameAttachment>());

        /// <summary>
        /// Why the pawn can't take this crate, if it can't: it is gone, or another pawn holds it.
        /// Null when the grab is allowed.
        /// </summary>
        public string GrabRefusal(PlayerController holder)
        {
            // An unspawned crate is refused before its holder is looked at.
            if (!IsSpawned) return UnavailableText;
            // A free crate, or one already held by this same pawn, is allowed, so the holder may
            // grab again. A null holder is allowed only when the crate is free.
            return HolderNetId.Value == 0 || (holder != null && HolderNetId.Value == holder.NetId) ? null : HeldByOtherText;
        }

        /// <summary>Called by a pawn to pick this crate up. Any copy's calls become an authority RPC.</summary>
        internal void RequestHold(PlayerController holder)
        {
            // Nothing is sent for a null holder or an unspawned crate.
            if (holder == null || !IsSpawned) return;
            // Only the pawn's NetId crosses the network. The authority looks the pawn up again.
            AuthorityRpc(RpcHold, holder.NetId);
        }

        /// <summary>Called by the current holder to let go. Any copy's calls become an authority RPC.</summary>
        internal void RequestRelease(PlayerController holder, TractorReleaseReason reason)
        {
            if (holder == null || !IsSpawned) return;
            // The reason enum is sent as a byte and cast back in RpcRelease.
            AuthorityRpc(RpcRelease, holder.NetId, (byte)reason);
        }

        [AuthorityRpc]
        private void RpcHold(ulong holderNetId)
        {
            // Dropped if authority moved while the RPC was in flight.
            if (!HasAuthority) return;
            PlayerController requester = FindPawn(holderNetId);
            // When the pawn cannot be found, the refusal comes from the id alone. The grab is
            // refused only if a different id holds the crate.
            string refusal = requester != null ? GrabRefusal(requester) : (HolderNetId.Value != 0 && HolderNetId.Value != holderNetId ? HeldByOtherText : null);
            if (refusal != null)
            {
                NebulaLog.Info($"[tractor] {name}: hold by {holderNetId} refused ({refusal})");
                return;
            }
            // A snapped crate is pulled from its grid, together with everything stacked on it,
            // before the hold starts.
            if (Attachment != null && Attachment.Attached) UnsnapWithStack();
            if (HolderNetId.Value != holderNetId)
                NebulaLog.Info($"[tractor] {name} held by {(requester != null ? requester.PlayerName.Value : holderNetId.ToString())}");
            // From here on every copy sees the holder through the replicated id.
            HolderNetId.Value = holderNetId;
            // Starts the 1.5-second window in NetworkTick during which the pawn's own
            // HeldCrateNetId is not yet required to match.
            _holdSince = Time.unscaledTime;
            _holderMissingSince = -1f;
            // Clears the velocity history so the new hold starts from rest.
            _hasLastTarget = false;
            Body.WakeUp();
        }

        [AuthorityRpc]
        private void RpcRelease(ulong holderNetId, byte reason)
        {
            // Only the current holder's id can release the crate. A stale or foreign release
            // request is ignored.
            if (!HasAuthority || HolderNetId.Value != holderNetId) return;
            Release(FindPawn(holderNetId), (TractorReleaseReason)reason);
        }

        private void Release(PlayerController holder, TractorReleaseReason reason)
        {
            // A crate that is not held has nothing to release.
            if (!HasAuthority || HolderNetId.Value == 0) return;

            Vector3 releasePosition = transform.position;
            Quaternion releaseRotation = transform.rotation;
            // TryHoldTarget overwrites its outputs even when it fails, which is why the crate's
            // own pose is restored below.
            bool hadTarget = holder != null && TryHoldTarget(holder, out releasePosition, out releaseRotation, out _);
            if (!hadTarget)
            {
                releasePosition = transform.position;
                releaseRotation = transform.rotation;
            }
            TractorRelease release = new TractorRelease(this, holder, reason, hadTarget, releasePosition, releaseRotation);
            bool placed = false;
            // Only a voluntary LetGo can be placed by the override. HolderGone and TooFar always
            // drop the crate where it is.
            if (reason == TractorReleaseReason.LetGo && TractorBeam.ReleaseOverride != null)
            {
                // Subscriber failure must not strand or throw through the authoritative RPC.
                try { placed = TractorBeam.ReleaseOverride(release); }
                catch (Exception ex) { NebulaLog.Error($"[tractor] ReleaseOverride threw for {name}: {ex}"); }
            }

            // The hold state is cleared whether or not the override placed the crate.
            HolderNetId.Value = 0;
            _holdSince = -1f;
            _holderMissingSince = -1f;
            _hasLastTarget = false;
            Rigidbody body = Body;
            if (body != null)
            {
                // Gravity is turned back on here at once, and NetworkTick keeps it in line with
                // the holder state afterwards.
                body.useGravity = true;
                // A crate that was not placed keeps its motion but has it capped at 5 m/s and 2
                // rad/s.
                if (!placed && !body.isKinematic)
                {
                    body.linearVelocity = TractorBeam.ClampSpeed(body.linearVelocity, 5f);
                    body.angularVelocity = TractorBeam.ClampSpeed(body.angularVelocity, 2f);
                }
            }
            NebulaLog.Info($"[tractor] {name} released by {(holder != null ? holder.PlayerName.Value : "its holder")}: {reason}{(placed ? ", placed" : "")}");
        }

        public override void OnGainedAuthority()
        {
            // _holdSince is not replicated, so a new authority restarts the grace window from now
            // for a crate that is already held.
            if (HolderNetId.Value != 0) _holdSince = Time.unscaledTime;
            // The missing-holder timer and velocity history are local state as well, so they also
            // start fresh.
            _holderMissingSince = -1f;
            _hasLastTarget = false;
        }

        public override void NetworkTick(uint tick, float deltaTime)
        {
            Rigidbody body = Body;
            if (!HasAuthority || body == null) return;

            ulong holderNetId = HolderNetId.Value;
            // Gravity is off exactly while the crate is held, so the spring alone carries it.
            body.useGravity = holderNetId == 0;
            // A zero or negative timestep would divide by zero in the velocity estimate, so the
            // tick stops there.
            if (holderNetId == 0 || deltaTime <= 0f) return;

            PlayerController holder = FindPawn(holderNetId);
            float localTime = Time.unscaledTime;
            if (holder == null)
            {
                // A missing holder starts a timer. Only after more than 1 second without the pawn
                // is the crate released as HolderGone.
                if (_holderMissingSince < 0f) _holderMissingSince = localTime;
                if (localTime - _holderMissingSince > 1f) Release(null, TractorReleaseReason.HolderGone);
                return;
            }
            _holderMissingSince = -1f;

            // True once more than 1.5 seconds have passed since the hold was accepted, or when no
            // hold time is known. Only then is the pawn's own HeldCrateNetId required to match
            // this crate.
            bool inGrace = _holdSince < 0f || localTime - _holdSince > 1.5f;
            // An incapacitated or seated holder loses the crate at once. A holder whose replicated
            // held id still points elsewhere after that window also loses it.
            if (holder.IsIncapacitated || holder.IsSeated || (inGrace && holder.HeldCrateNetId.Value != NetId))
            {
                Release(holder, TractorReleaseReason.HolderGone);
                return;
            }
            Nebula.FrameAttachment attachment = Attachment;
            // Kinematic or attached bodies are held without forces. The hold continues, but the
            // spring does nothing.
            if (body.isKinematic || (attachment != null && attachment.Attached)) return;
            if (!TryHoldTarget(holder, out Vector3 target, out Quaternion targetRotation, out float holderDistance)) return;
            // More than 15 units between the holder's eyes and the crate ends the hold as TooFar.
            if (holderDistance > 15f)
            {
                Release(holder, TractorReleaseReason.TooFar);
                return;
            }

            Container crateSpace = Identity.Space;
            Vector3 carriedVelocity;
            // The target velocity is estimated only when the last target was recorded in the same
            // scope. Positions from different scopes cannot be compared.
            if (_hasLastTarget && _lastTargetSpace == crateSpace)
            {
                // A raw rate capped at 12, then eased in by 35% per tick. For example, a target
                // that moved 0.2 in 0.02 s gives a raw 10, and from rest the smoothed value
                // becomes 3.5.
                Vector3 rawTargetVelocity = TractorBeam.ClampSpeed((target - _lastTarget) / deltaTime, 12f);
                _targetVelocity = Vector3.Lerp(_targetVelocity, rawTargetVelocity, 0.35f);
            }
            else _targetVelocity = Vector3.zero;
            _lastTarget = target;
            _lastTargetSpace = crateSpace;
            _hasLastTarget = true;
            carriedVelocity = _targetVelocity;

            // The spring pulls the centre of mass toward the target. It damps velocity relative to
            // the moving target rather than to rest, with 7 and 45 passed as its parameters.
            Vector3 force = TractorBeam.SpringAcceleration(target - body.worldCenterOfMass, body.linearVelocity - carriedVelocity, 7f, 45f);
            body.AddForce(force, ForceMode.Acceleration);
            // The rotation spring turns the body toward the held yaw, with 8 and 60 as its
            // parameters.
            Vector3 torque = TractorBeam.AngularSpringAcceleration(body.rotation, targetRotation, body.angularVelocity, 8f, 60f);
            body.AddTorque(torque, ForceMode.Acceleration);
            // 144 is 12 squared, so speed is clamped to 12 only when it exceeds 12.
            if (body.linearVelocity.sqrMagnitude > 144f)
                body.linearVelocity = TractorBeam.ClampSpeed(body.linearVelocity, 12f);
        }

        /// <summary>The point and rotation the crate is held at: in front of the holder's eyes along their aim, rotated by their chosen yaw step.</summary>
        internal bool TryHoldTarget(PlayerController holder, out Vector3 position, out Quaternion rotation, out float holderDistance)
        {
            // The outputs are set to defaults first, so callers always receive defined values,
            // even on a false return.
            position = default;
            rotation = Quaternion.identity;
            holderDistance = 0f;
            // Fails without identities, because the math moves points between the holder's scope
            // and the crate's scope.
            if (holder == null || holder.Identity == null || Identity == null) return false;

            Container holderSpace = holder.Identity.Space;
            Container crateSpace = Identity.Space;
            // The aim is the holder's body rotation pitched by their replicated AimPitch, which
            // gives the look direction.
            Quaternion aimWorld = holder.transform.rotation * Quaternion.Euler(holder.AimPitch.Value, 0f, 0f);
            Vector3 holderEyesInCrateSpace = holder.Identity.ToScope(holder.EyePosition);
            Vector3 aimInCrateSpace = PhysicsFrames.DirectionToScope(aimWorld * Vector3.forward, holderSpace);
            Vector3 forwardInCrateSpace = PhysicsFrames.DirectionToScope(holder.transform.forward, holderSpace);
            // The hold point lies along the aim at the holder's chosen HeldDistance, computed in
            // the crate's scope.
            Vector3 targetInCrateSpace = TractorBeam.HoldPoint(holderEyesInCrateSpace, aimInCrateSpace, holder.HeldDistance.Value);
            position = Identity.FromScope(targetInCrateSpace);
            // The rotation follows the holder's flat forward, not the pitched aim, turned by their
            // chosen quarter-turn yaw step.
            rotation = TractorBeam.HoldRotation(PhysicsFrames.DirectionFromScope(forwardInCrateSpace, crateSpace), holder.HeldYawSteps.Value);
            // The distance is measured in crate scope between the eyes and the crate's origin.
            // NetworkTick compares it with its 15-unit limit.
            holderDistance = Vector3.Distance(holderEyesInCrateSpace, Identity.ToScope(transform.position));
            return true;
        }

        private static PlayerController FindPawn(ulong netId)
        {
            // Id 0 means no holder, so there is nothing to look up.
            if (netId == 0) return null;
            NebulaBootstrap bootstrap = NebulaBootstrap.Instance;
            NetworkIdentity identity = null;
            // The worker is searched when present. Only a process without a worker searches
            // through the client.
            if (bootstrap != null && bootstrap.Worker != null) identity = bootstrap.Worker.Find(netId);
            else if (bootstrap != null && bootstrap.Client != null) identity = bootstrap.Client.Find(netId);
            // Null when the id is unknown or its object has no PlayerController.
            return identity != null ? identity.GetComponent<PlayerController>() : null;
        }
    }
}
