using System; using System.Collections.Generic; using Nebula; using Tellatia.Economy; using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.Rendering.Universal; using UnityEngine.UI; using QFSW.QC;
namespace Tellatia {
public sealed partial class PlayerController : PredictedBehaviour<GameInput> {
    // --- vendor ---------------------------------------------------------------------

    [ServerRpc] private void RpcVendorBuy(string vendorId, string itemId) {
        // Purchases are decided only where this pawn has authority; elsewhere the RPC does nothing
        // and no result is sent.
        if (!HasAuthority) return;
        var result = new VendorResult { Action = VendorAction.Buy, ItemId = itemId ?? "" };
        var vendor = Vendor.Find(vendorId); var wallet = Wallet;
        var inventory = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;

        // Stays null unless CheckPurchase runs and accepts, so every path that uses it must first
        // pass the refusal check below.
        VendorCatalog.Offer offer = null;
        // Checks run cheapest and broadest first: an unusable buyer or missing wallet or inventory
        // is Unavailable before reach is measured, and reach is tested before the catalog and
        // credits are read.
        if (IsIncapacitated || IsSeated || vendor == null || wallet == null
            || wallet.Owner.IsNone || inventory.IsNone)
            result.Refusal = VendorRefusal.Unavailable;
        else if (!vendor.InTradeRange(this, 1.5f))
            result.Refusal = VendorRefusal.OutOfReach;
        else result.Refusal = VendorRules.CheckPurchase(VendorCatalog.Default, itemId,
            wallet.Credits, out offer);

        // Any refusal answers at once, so the store is only called for an accepted offer with a
        // non-null offer.
        if (result.Refusal != VendorRefusal.None) { SendVendorResult(result, $"buy {itemId}"); return; }

        var store = EconomyService.Store;
        // Blueprints go through their own store call; every other offer buys exactly one unit of
        // the item at the offer price.
        var task = offer.Kind == VendorOfferKind.Blueprint
            ? store.BuyBlueprint(wallet.Owner, inventory, offer.ItemId, offer.Price)
            : store.Buy(wallet.Owner, inventory, new ItemAmount(offer.ItemId, 1), offer.Price);
        // The store answers later, so result and offer are captured here and the reply is sent
        // from the continuation, possibly after this pawn has gone.
        task.Then(r => {
            result.Refusal = VendorRules.RefusalOf(r);
            // Count and Credits are filled only on success, so a refused result carries zero count
            // and credits.
            if (result.Ok) { result.Count = 1; result.Credits = offer.Price; }
            SendVendorResult(result, $"buy {itemId} for {offer.Price}: {r}");
        });
    }

    private void SendVendorResult(VendorResult result, string what) {
        // The continuation can run after the object is destroyed; Unity's overloaded equality
        // makes a destroyed component compare equal to null, so this stops the logging and the RPC
        // on a dead object.
        if (this == null) return;
        NebulaLog.Info($"[vendor] {PlayerName.Value} {what}: {result}");
        // Vendor orders were reporting through the server console only; player commands
        // talk back (feedback pass), so the buyer's console names the outcome either way.
        if (!IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
        OwnerRpc<VendorResult>(RpcVendorResult, result);
    }

    [ClientRpc] private void RpcVendorPadListing(VendorPadListing listing) {
        // Listings and results go to the owning client only; other copies and null payloads are
        // ignored.
        if (!IsOwner || listing == null) return;
        VendorPadReceived?.Invoke(this, listing);
    }

    [ClientRpc] private void RpcVendorResult(VendorResult result) {
        if (!IsOwner || result == null) return;
        NebulaLog.Info($"[vendor] result for {PlayerName.Value}: {result}");
        VendorResultReceived?.Invoke(this, result);
    }




    // --- falling out ----------------------------------------------------------------

    /// <summary>Height at which this pawn's container stops existing: the fixed bedrock
    /// floor on the world stage, the concrete floor on a run stage's. Which stage a stage
    /// is stays a read of where its blocks are — nothing on a container says it is a run.</summary>
    private float FallOutFloor() {
        // A pawn with no identity or container falls back to the fixed FallOutHeight.
        var container = Identity != null ? Identity.Container : null;
        // A run stage is recognised only from its scope key, and only for a static container; its
        // floor is 20 units below the lowest point of its bounds, so bounds with min.y of -5 give
        // a floor of -25.
        return container != null && !container.IsDynamic && Dungeons.IsRun(container.ScopeKey)
            ? container.WorldBounds.min.y - 20f
            : FallOutHeight;
    }

    public bool IsSeated => SeatShipNetId.Value != 0;

    /// <summary>True while this pawn is sitting in a pilot seat.</summary>
    public bool IsPiloting => IsSeated && Seat != null && Seat.IsPilotSeat;

    /// <summary>The ship this pawn is strapped into, or null when on foot.</summary>
    public ShipController SeatShip => Seat != null ? Seat.Ship : null;

    // --- prompt ---------------------------------------------------------------------

    public InteractionPrompt Prompt { get; private set; }

    public event Action<InteractionPrompt> PromptChanged;

    /// <summary>
    /// A down or dead pawn reads as empty health; otherwise the ratio is clamped to 0..1, so
    /// overheal or negative health never leaves that range.
    /// </summary>
    public float HealthFraction => IsIncapacitated ? 0f : Mathf.Clamp01(Health.Value / MaxHealth);

    /// <summary>True while this pawn's jetpack is rising — the suit flare's lift flow
    /// reads this, on every pager.</summary>
    public bool IsJetpacking { get; private set; }

    /// <summary>True while airborne on jetpack-earned height — the suit flare holds a
    /// lighter flicker through a glide (SuitFlow.Glide).</summary>
    public bool IsGliding => _jetpackUsed && !IsGrounded;

    public float RespawnSecondsRemaining {
        get {
            // _diedAt is below zero while no death has been seen on this client, and then no
            // countdown is shown.
            if (!IsDead.Value || _diedAt < 0f) return 0f;
            // Clamped at zero so a late respawn never shows negative time; with RespawnSeconds of
            // 10 and death 3 s ago this returns 7.
            return Mathf.Max(0f, RespawnSeconds - (Time.time - _diedAt));
        }
    }

    public float ViewPitch { get; private set; }
    public bool IsGrounded { get; private set; }
    public int ShotsFired { get; private set; }

    public static event Action<string, string> KillFeed;
    public static event Action<PlayerController, Vector3, Vector3, bool> ShotFired;
    public static event Action<PlayerController, bool> HitConfirmed;
    public static event Action<PlayerController, string> Died;
    public static event Action<PlayerController, float> DamageTaken;
    public static event Action<PlayerController, bool> DeadChanged;

    public static int PawnLayer {
        // The layer index is looked up once and cached; a missing "Pawn" layer gives -1, which is
        // raised to 0, the Default layer.
        get { if (_pawnLayer < 0) _pawnLayer = Mathf.Max(0, LayerMask.NameToLayer("Pawn")); return _pawnLayer; }
    }
    /// <summary>
    /// Excludes only the pawn layer from level raycasts; when the layer resolved to 0 nothing is
    /// excluded, so Default is never masked out.
    /// </summary>
    public static int LevelMask => PawnLayer > 0 ? ~(1 << PawnLayer) : ~0;

    // ---- origin guard ---------------------------------------------------------------

    public override void OnOriginShifted(Vector3 delta) {
        base.OnOriginShifted(delta);
        PresenceRelay.Instance?.OnOriginShifted(delta);
    }

    // ---- static state ---------------------------------------------------------------

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() {
        // Registered for SubsystemRegistration so static lists and event subscribers from a
        // previous play session are cleared even with domain reload off.
        All.Clear();
        KillFeed = null; ShotFired = null; HitConfirmed = null; Died = null;
        DamageTaken = null; DeadChanged = null;
        PadButtonResult = null; ShipNoticeReceived = null; ShipLocated = null;
        ShipAccessRefused = null; DispenseResultReceived = null; TractorRefused = null;
        CrewInvited = null; CrewNoticeReceived = null; ItemReportReceived = null;
        // Back to -1 so the next read of PawnLayer repeats the lookup.
        _pawnLayer = -1;
    }

    /// <summary>Yaw of a container that rotates as one — a boarded ship's shell. A step and
    /// an adopted dislodge read this, so riding a ship is never confused with being still.</summary>
    public static float ContainerHeading(Container container)
        => container != null && container.IsDynamic ? container.Rotation.eulerAngles.y : 0f;

    /// <summary>The ship's heading this pawn's input is turned by: `Container.Rotation`
    /// when its shell is moving, and the REST pose when the shell is fixed there with
    /// `Container.PhysicsRotation` rolling through it. The inner
    /// `ShipSpace` is that same body unrotated, so it wins whenever its frame is rolling —
    /// this is the pawn's counterpart to `ShipController.Heading`, and the two must read
    /// the same heading or the bow and its last rider turn apart.</summary>
    public static float SpaceHeading(Container container) {
        if (container == null) return 0f;
        var space = container.InnerSpace;
        // While the inner space is in its simulation pose its frame is the unrotated body, so its
        // heading counts as zero.
        if (space != null) return PhysicsFrames.InSimulationPose(space) ? 0f : space.Rotation.eulerAngles.y;
        return ContainerHeading(container); // the ship's own shell, or a yaw-fixed dock's
    }

    public override void OnContainerChanged(Container previous, Container current) {
        // Velocity is carried over only on the authoritative side, and only when the pawn enters
        // or leaves an inner space, so gravity resumes from the current speed.
        if (HasAuthority && !PhysicsFrames.RendersFrames && previous?.InnerSpace != current?.InnerSpace)
            _verticalVelocity = Identity.Motion.Velocity.y; // ride in and out of a dock
        // Carry the look bearing through a container change instead of letting it turn
        // with the old container — adopting it and releasing it are both hops, and turning
        // a pawn 180° with the ship it jogs aboard is what made adopting unmakeable.
        var delta = ContainerHeading(previous) - ContainerHeading(current);
        // Example: leaving a ship heading 90 for a fixed container heading 0 adds 90 to _inputYaw,
        // so the world-space look direction does not change.
        _inputYaw += delta;
        // Server-driven pawns take no input rows, so nothing is marked for the row that follows.
        if (Identity != null && Identity.IsServerDriven) return;
        // A change that lands inside a beat already authored prints on the row after its
        // own — every other player's hold corrects it, the owner's copy does not, and the
        // buttons swing until prediction wears off. Name the
        // frame it landed in and let this frame's row say it once; retired on use, and by
        // every frame after the beat's.
        if (_hasInputFrame && delta != 0f) { _stalePending = true; _staleFrame = _lastInputFrame; _staleDelta = delta; }
        // Only the owner numbers its input frames; the bump keeps rows from before and after the
        // change out of one hold.
        if (IsOwner) _frame++; // restart the hold in the new container instead of smearing it across the join
    }

    /// <summary>The yaw this row turns by — the container delta landed since the last
    /// row read, exactly once. Direction one line from the server's apply:
    /// the server heading rides the row, and each side
    /// carries the frame a change was seen in, so the holder's row re-adds the hop on
    /// the row after its own while the server's fires on that one. Applying it inside
    /// OnContainerChanged — the old direction — put both sides on their own row and the
    /// two corrections disagreed without ever converging. Rows without the change echo
    /// their frame, which cancels the pending one on the next read.</summary>
    private float InputYaw(in GameInput input) {
        // A pending delta is added only to rows whose frame matches the one the change landed in;
        // the first row with another frame drops it.
        float yaw = input.Yaw;
        if (_stalePending) {
            if (input.Frame == _staleFrame) yaw += _staleDelta;  // the beat still in flight
            else _stalePending = false;                          // the beat it rides has passed
        }
        // Each row read records its frame so a later container change knows which frame it landed
        // in.
        _lastInputFrame = input.Frame;
        _hasInputFrame = true;
        return yaw;
    }

    public override void OnNetworkSpawn() {
        // The stored yaw is relative to the ship, so the ship's heading is taken away from the
        // world yaw.
        _inputYaw = transform.eulerAngles.y - SpaceHeading(Container);
        if (IsOwner) {
            if (CommandLine.Has("nebula-bot")) Autopilot = true;
            if (!Autopilot) GameControls.Use(Controls);
        }
        if (gameObject.layer != PawnLayer) gameObject.layer = PawnLayer;
        // Guarded because a pawn can spawn again without its earlier entry having been removed.
        if (!All.Contains(this)) All.Add(this);
        EnsureKinematicBody();
        _collider = GetComponent<CapsuleCollider>();
        // Handlers are removed again in OnNetworkDespawn; every subscription added here needs a
        // matching removal there.
        IsDead.OnValueChanged += OnDeadChanged;
        IsDown.OnValueChanged += OnDownChanged;
        Health.OnValueChanged += OnHealthChanged;
        // A handed-off pawn spawns dead without the client the sync var was set on ever having
        // seen a change — it reads the value here, or its capsule collider stays on.
        ApplyDeadState(IsDead.Value);
        // Spawn protection is counted in network ticks and set only where the pawn is simulated
        // with authority.
        if (HasAuthority) _protectedUntilTick = NetworkTime.Tick + ProtectionTicks;
    }

    public override void OnNetworkDespawn() {
        IsDead.OnValueChanged -= OnDeadChanged;
        IsDown.OnValueChanged -= OnDownChanged;
        Health.OnValueChanged -= OnHealthChanged;
        All.Remove(this);
    }

    private void OnDestroy() => All.Remove(this);

    public override void OnGainedAuthority() {
        OnScavGainedAuthority();
        EnsureKinematicBody();
    }

    public override void WriteHandoverState(NetworkWriter writer) {
        // ReadHandoverState must read these fields in exactly this order and with these types, or
        // every later field is misread.
        writer.WriteUInt(_nextFireTick);
        writer.WriteUInt(_respawnAtTick);
        writer.WriteUInt(_protectedUntilTick);
        writer.WriteULong(_lastAttacker);
        writer.WriteByte(_lastFireSeq);
        writer.WriteBool(_tapPending);
        writer.WriteByte(_lastInputFrame);
        writer.WriteBool(_hasInputFrame);
        writer.WriteBool(_stalePending);
        writer.WriteByte(_staleFrame);
        writer.WriteFloat(_staleDelta);
        WriteCrewHandover(writer);
        WriteMultitoolHandover(writer);
        WriteDownHandover(writer);
    }

    public override void ReadHandoverState(NetworkReader reader) {
        _nextFireTick = reader.ReadUInt();
        _respawnAtTick = reader.ReadUInt();
        _protectedUntilTick = reader.ReadUInt();
        _lastAttacker = reader.ReadULong();
        _lastFireSeq = reader.ReadByte();
        _tapPending = reader.ReadBool();
        _lastInputFrame = reader.ReadByte();
        _hasInputFrame = reader.ReadBool();
        _stalePending = reader.ReadBool();
        _staleFrame = reader.ReadByte();
        _staleDelta = reader.ReadFloat();
        ReadCrewHandover(reader);
        ReadMultitoolHandover(reader);
        ReadDownHandover(reader);
    }

    /// <summary>
    /// The pawn is moved by code and is never pushed by physics, so the body is always kinematic;
    /// gravity and interpolation are only set on a body created here.
    /// </summary>
    private void EnsureKinematicBody() {
        var body = GetComponent<Rigidbody>();
        if (body == null) {
            body = gameObject.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.None;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }
        if (!body.isKinematic) body.isKinematic = true;
    }
    private void OnDeadChanged(bool was, bool dead) {
        ApplyDeadState(dead);
        // Collider state is updated on every peer; death time, the killer's name and the event are
        // client-only.
        if (!IsClient) return;
        if (dead) _diedAt = Time.time; else { _diedAt = -1f; LastKillerName = ""; }
        DeadChanged?.Invoke(this, dead);
    }
    private void OnHealthChanged(float from, float to) {
        if (IsClient && to < from) DamageTaken?.Invoke(this, from - to);
    }

    private void ApplyDeadState(bool dead) { if (_collider != null) _collider.enabled = !dead; }

    /// <summary>Spawn protection expressed in ticks, 60 a second.</summary>
    private uint ProtectionTicks => (uint)Mathf.RoundToInt(SpawnProtectionSeconds * 60f);

    private void Update() {
        // Fabricator and outpost upkeep run only on the server copy that holds authority.
        if (IsSpawned && HasAuthority && NebulaRuntime.IsServer) UpdateFabricatorAuthority();
        if (IsSpawned && HasAuthority && NebulaRuntime.IsServer) UpdateOutpostsAuthority();
        // Every simulating client's own sphere — a hold the screen never sees would force
        // and sink at speed 0 and hover; the follower body lands the same hold the server
        // handed it.
        if (IsOwner && IsSpawned) UpdateTractorLocal();

        // Everything below is local control input, skipped for remote copies, bots, an open dev
        // console and controls that are not ready.
        if (!IsOwner || Autopilot || DevConsole.IsOpen || !GameControls.Ready) return;

        bool locked = Cursor.lockState == CursorLockMode.Locked && !GameMenu.BlocksGameplay;
        // Cleared each frame so a held trigger never sticks after the cursor unlocks or the pawn
        // sits down.
        _fireHeld = false;
        if (IsDown.Value) { UpdateDownInput(locked); return; }
        if (IsSeated) {
            if (locked && IsPiloting) { // the pilot flies with the view
                var look = GameControls.FlightLook.ReadValue<Vector2>();
                _flightYaw += look.x * FlightLookSensitivity;
                _flightPitch += look.y * FlightLookSensitivity;
            }
            if (locked && GameControls.StandUp.WasPressedThisFrame()) RequestStand();
            if (locked && IsPiloting && GameControls.ToggleGear.WasPressedThisFrame()) RequestToggleGear();
            if (locked && IsPiloting && GameControls.ToggleRamp.WasPressedThisFrame()) RequestToggleRamp();
            // A seated pawn drops placement, prompts, targets, revive requests and any held crate,
            // so nothing carried over from standing is still active.
            CancelPlacing();
            SetPrompt(InteractionPrompt.None);
            _lookingAtPawn = null; _lookingAtCrate = null; _lookingAtNode = null; ResetCrewHold();
            StopReviveRequest();
            if (IsHoldingCrate) RequestTractorRelease();
            return;
        }

        if (locked) {
            var look = GameControls.Look.ReadValue<Vector2>() * LookSensitivity;
            _inputYaw += look.x;
            // Pitch is limited to ±85° so the view never passes straight up or down.
            _inputPitch = Mathf.Clamp(_inputPitch - look.y, -85f, 85f);
            // A tap is a single read, so it rides to whichever row next carries input —
            // the next Container.Mapping.Simulation step's commit is the jump the line
            // budget keeps alive (Q-networking-scope E16), and the gate drops it with the
            // step's other axes whenever the menu is open. A ButtonControl's per-step sample
            // drops a quick tap whose press and release both fall between two simulation
            // steps — exactly what a 20 Hz wide step does to one between two 60 Hz Updates.
            if (!IsPlacing && GameControls.Attack.WasPressedThisFrame()) _firePressedSinceTick = true;
            // Fire re-arms in LogicUpdate after the held branch (the binary-input
            // convention; the section E schedule makes this read the 60 Hz Update)
            _fireHeld = !IsPlacing && GameControls.Attack.IsPressed();
            if (GameControls.Jump.WasPressedThisFrame()) _jumpPressedSinceTick = true;
        }

        if (IsPlacing) UpdatePlacing(locked);
        else {
            UpdateMultitool(locked);
            UpdateInteraction(locked && GameControls.Interact.WasPressedThisFrame());
            UpdateReviveInput(locked); UpdateBuildMode(locked);
        }
        UpdateCrewInput(locked);
    }
    private void SetPrompt(in InteractionPrompt prompt) {
        if (Prompt.Equals(prompt)) return;
        Prompt = prompt;
        PromptChanged?.Invoke(prompt);
    }
    private void UpdateInteraction(bool pressed) {
        _lookingAtSeat = null; _lookingAtInteractable = null; _lookingAtPadButton = null;
        _lookingAtCrateButton = null;
        _lookingAtPawn = null; _lookingAtCrate = null; _lookingAtNode = null;
        // Targets are cleared before this check, so a dead pawn has no target and no prompt.
        if (IsDead.Value) { SetPrompt(InteractionPrompt.None); return; }

        Collider hit = null;
        // The ray skips pawns and triggers; pawns are found afterwards by PawnUnderCrosshair.
        if (Identity.PhysicsScene.Raycast(EyePosition, AimDirection, out var hitInfo, InteractRange, LevelMask, QueryTriggerInteraction.Ignore)) {
            hit = PhysicsFrames.SourceOf(hitInfo.collider);
            var source = PhysicsFrames.SourceOf(hitInfo.collider);
            _lookingAtSeat = source.GetComponentInParent<ShipSeat>();
            // An occupied or not yet spawned seat is no target, so the ray falls through to other
            // kinds.
            if (_lookingAtSeat != null && (_lookingAtSeat.IsOccupied || !_lookingAtSeat.IsSpawned)) _lookingAtSeat = null;
            if (_lookingAtSeat == null) {
                _lookingAtInteractable = ShipInteractable.ForCollider(source);
                if (_lookingAtInteractable != null && !_lookingAtInteractable.IsSpawned) _lookingAtInteractable = null;
            }
            if (_lookingAtSeat == null && _lookingAtInteractable == null) {
                _lookingAtPadButton = hitInfo.collider.GetComponentInParent<ShipPadButton>();
                if (_lookingAtPadButton != null && _lookingAtPadButton.Pad == null) _lookingAtPadButton = null;
            }
            if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null) {
                _lookingAtCrateButton = hitInfo.collider.GetComponent<CrateDispenserButton>();
                if (_lookingAtCrateButton != null && _lookingAtCrateButton.Dispenser == null) _lookingAtCrateButton = null;
            }
            // Each later kind is tried only when every earlier kind missed; this order is also the
            // priority of the prompt and the action below.
            _lookingAtVendor = _lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
                && _lookingAtCrateButton == null ? VendorKiosk.ForCollider(hitInfo.collider) : null;
            _lookingAtJobBoard = _lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
                && _lookingAtCrateButton == null && _lookingAtVendor == null
                ? JobBoardKiosk.ForCollider(hitInfo.collider) : null;
            _lookingAtFabricator = _lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
                && _lookingAtCrateButton == null && _lookingAtVendor == null && _lookingAtJobBoard == null
                ? FabricatorKiosk.ForCollider(hitInfo.collider) : null;
        } else {
            // Vendor, job board and fabricator are set only inside the hit branch, so they are
            // cleared by hand when the ray misses.
            _lookingAtVendor = null; _lookingAtJobBoard = null; _lookingAtFabricator = null;
        }

        _lookingAtPouch = null;
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && hit != null) {
            _lookingAtPouch = ItemPouch.ForCollider(hit);
            if (_lookingAtPouch != null && !_lookingAtPouch.IsSpawned) _lookingAtPouch = null;
        }
        _lookingAtCache = null;
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null && hit != null) {
            _lookingAtCache = ScavCache.ForCollider(hit);
            if (_lookingAtCache != null && !_lookingAtCache.IsSpawned) _lookingAtCache = null;
        }
        _lookingAtBeacon = null;
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null && _lookingAtCache == null && hit != null)
            _lookingAtBeacon = BeaconUnder(hit);
        _lookingAtPiece = false;
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null && _lookingAtCache == null
            && _lookingAtBeacon == null && hit != null && _lookingAtFabricator == null
            && StructureSection.ForCollider(hit) != null)
            _lookingAtPiece = SwitchablePieceUnderCrosshair(out _pieceSection, out _pieceIndex, out _piece);
        _lookingAtCrateToCollapse = null;
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null && _lookingAtCache == null
            && _lookingAtBeacon == null && hit != null)
            _lookingAtCrateToCollapse = Crate.ForCollider(hit);
        // Pawn checks do not need a ray hit, because pawns are not on the level mask the ray uses.
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null)
            _lookingAtPawn = PawnUnderCrosshair();
        // Crates are looked for only with the tractor beam and an empty grip, and nodes only with
        // the mining laser.
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPawn == null && _toolMode == MultitoolMode.TractorBeam && !IsHoldingCrate)
            _lookingAtCrate = CrateUnderCrosshair();
        if (_lookingAtSeat == null && _lookingAtInteractable == null && _lookingAtPadButton == null
            && _lookingAtCrateButton == null && _lookingAtPouch == null && _lookingAtPawn == null && _toolMode == MultitoolMode.MiningLaser)
            _lookingAtNode = NodeUnderCrosshair();

        // Prompt priority follows the order targets were resolved, so exactly one prompt is shown.
        if (_lookingAtSeat != null) SetPrompt(_lookingAtSeat.PromptFor(this));
        else if (_lookingAtInteractable != null) SetPrompt(_lookingAtInteractable.PromptFor(this));
        else if (_lookingAtPadButton != null) SetPrompt(PadButtonPrompt(_lookingAtPadButton));
        else if (_lookingAtCrateButton != null) SetPrompt(CrateButtonPrompt(_lookingAtCrateButton));
        else if (_lookingAtVendor != null) SetPrompt(VendorPrompt(_lookingAtVendor));
        else if (_lookingAtJobBoard != null) SetPrompt(_lookingAtJobBoard.Prompt);
        else if (_lookingAtFabricator != null) SetPrompt(_lookingAtFabricator.PromptFor(this));
        else if (_lookingAtPouch != null) SetPrompt(PouchPrompt(_lookingAtPouch));
        else if (_lookingAtCache != null) SetPrompt(CachePrompt(_lookingAtCache));
        else if (_lookingAtBeacon != null) SetPrompt(_lookingAtBeacon.PromptFor(this));
        else if (_lookingAtPiece) SetPrompt(PiecePrompt(_piece));
        else if (_lookingAtCrateToCollapse != null && _lookingAtCrate == null) SetPrompt(CollapsePrompt(_lookingAtCrateToCollapse));
        else if (_lookingAtPawn != null) SetPrompt(_lookingAtPawn.IsDown.Value
            ? RevivePromptFor(_lookingAtPawn) : CrewPromptFor(_lookingAtPawn));
        else if (_lookingAtCrate != null) SetPrompt(TractorPromptFor(_lookingAtCrate));
        else if (_lookingAtNode != null) SetPrompt(MiningPromptFor(_lookingAtNode));
        else SetPrompt(InteractionPrompt.None);

        // A press does nothing while the shown prompt is a refusal.
        if (!pressed || Prompt.IsRefused) return;
        if (_lookingAtSeat != null) RequestInteract(_lookingAtSeat);
        else if (_lookingAtInteractable != null) RequestInteract(_lookingAtInteractable);
        else if (_lookingAtPadButton != null) OpenShipPicker(_lookingAtPadButton);
        else if (_lookingAtCrateButton != null) RequestPressCrateButton(_lookingAtCrateButton.Dispenser.DispenserId, _lookingAtCrateButton.Size);
        else if (_lookingAtVendor != null) OpenVendor(_lookingAtVendor);
        else if (_lookingAtJobBoard != null) OpenJobBoard(_lookingAtJobBoard);
        else if (_lookingAtFabricator != null) OpenFabricator(_lookingAtFabricator);
        else if (_lookingAtPouch != null) OpenContainer(_lookingAtPouch.Items);
        else if (_lookingAtCache != null) OpenContainer(_lookingAtCache.Items);
        else if (_lookingAtBeacon != null) RequestPickUpBeacon(_lookingAtBeacon);
        else if (_lookingAtPiece) RequestTogglePiece(_pieceSection, _pieceIndex, _piece);
        // The prompt already named the refusal for a loaded grip; anything else takes the press.
        else if (_lookingAtCrateToCollapse != null && _lookingAtCrate == null)
            RequestCollapseCrate(_lookingAtCrateToCollapse);
    }

    private InteractionPrompt PadButtonPrompt(ShipPadButton button) {
        // A recent server refusal for this pad stays on screen until its time runs out, ahead of
        // the button's own check.
        if (_padRefusalPad == button.Pad.PadId && Time.unscaledTime < _padRefusalUntil)
            return ShipPadButton.Refused(_padRefusalText);
        var held = button.Refusal != null ? button.Refusal(this) : "";
        return !string.IsNullOrEmpty(held) ? ShipPadButton.Refused(held)
                                           : button.PromptFor(ShipOwnership.OwnerOf(this));
    }
}
}
