using System;
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
  // ------------------------------------------------------------------ PlayerController.cs
  /// <summary>
  /// The player avatar: movement, inventory, tools and interactions.
  ///
  /// This part handles building: placing, taking down and toggling structure pieces on the server, and the
  /// owner's build mode with its palette, selection, placement ghost and prompts.
  /// </summary>
  public sealed partial class PlayerController : PredictedBehaviour<GameInput>
  {
    // ------------------------------------------------------------------ state
    #region state
    BuildPlacement _buildGhost;
    BuildPieceDefinition _buildSelection;
    byte _buildTurns;
    float _nextBuildStock;
    float _takeDownHeld;
    bool _takeDownSent;

    const float DevCrateDistance = 1.5f;
    CrateDispenserButton _lookingAtCrateButton;
    string _crateRefusalDispenser;
    CrateSize _crateRefusalSize;
    float _crateRefusalUntil;

    public const string PlaceCancelAction = "Player/PlaceCancel";
    public const float BeaconReachSlack = 2f;
    const float PlacePendingSeconds = 5f;
    BeaconPlacement _placement;
    float _placePendingUntil;
    ClaimBeacon _lookingAtBeacon;

    const float BoardStockSeconds = 5f;
    JobBoardKiosk _lookingAtJobBoard;
    PlayerContracts _contracts;
    static System.Random s_ContractRandom;

    public const float CrateReach = 6f;
    const float CrateGroundUp = 0.8f;
    const float CrateLift = 0.06f;
    const float CrateClearance = 0.05f;
    CratePlacement _cratePlacement;
    Crate _lookingAtCrateToCollapse;

    public const float CrewInviteRange = 4f;
    public const float CrewInviteSeconds = 60f;
    const float CrewInviteSlack = 1.5f;
    const float CrewBusySeconds = 10f;
    uint _inviteExpiresTick;
    uint _soloCheckTick;
    float _crewBusyUntil;
    string _parsedCrewSummary;
    float _inviteShownUntil;
    public const float CrewAcceptHoldSeconds = 0.7f;
    PlayerController _lookingAtPawn;
    bool _crewHoldDone;

    uint _lastDamageTick;
    uint _reviveStartTick;
    float _giveUpHeld;
    bool _giveUpSent;
    ulong _reviveRequested;

    const float FabricatorCheckSeconds = 0.5f;
    float _nextFabricatorCheck;
    FabricatorKiosk _lookingAtFabricator;
    public const float InstallRange = 20f;

    public const float InventoryVolume = 0.5f;
    public const float InventoryDataStorage = 50f;
    public const string InventoryNoun = "inventory";
    ItemContainer _items;
    PlayerWallet _wallet;
    public const string InventoryFullText = "Inventory full";
    public const string OpenVerb = "Open";
    public const string PouchTarget = "item pouch";
    ItemPouch _lookingAtPouch;
    ScavCache _lookingAtCache;
    ResourceNode _lookingAtNode;
    uint _nextMineTick;
    bool _mineInFlight;
    const float FullNoticeSeconds = 3f;

    MultitoolMode _toolMode;
    byte _tractorTurns;
    ulong _tractorPending;
    ulong _tractorReleased;
    float _tractorPendingSince;
    Crate _localHeld;
    Crate _lookingAtCrate;
    string _tractorRefusal;
    float _tractorRefusalUntil;
    const float TractorPendingSeconds = 2f;
    const float TractorRefusalSeconds = 2f;
    byte _heldBaseSteps;
    byte _turnsAtGrab;
    byte _turnsAtGrabLocal;
    byte _localBaseSteps;
    public const string TractorGrabAction = "Player/Attack";

    public const float OutpostRefreshSeconds = 20f;
    public const string OutpostMarkerPrefix = "outpost:";
    bool _lookingAtPiece;
    StructureSection _pieceSection;
    int _pieceIndex;
    StructurePiece _piece;
    string _outpostsSent;
    int _outpostLoads;
    bool _outpostRespawning;
    bool _townRespawnOnce;
    Scavenger _scav;
    bool _scavLooked;
    const float TownRetrySeconds = 2f;
    bool _toTownPending;
    bool _toTownMoving;
    bool _toTownRespawn;
    uint _toTownRetryTick;
    ResumePlan? _resumePlan;
    int _resumeTries;
    const int ResumeMoveTries = 2;
    uint _resumeCheckTick;
    const float ResumeCheckSeconds = 2f;
    VendorKiosk _lookingAtVendor;

    public const float MaxHealth = 100f;
    public const float ShotEffectRadius = 150f;
    public const float CapsuleHeight = 2f;

    [Header("Input")]
    [Tooltip("The game's input actions (Assets/Tellatia/Input/InputSystem_Actions.inputactions). The owning client enables them through GameControls.")]
    public InputActionAsset Controls;

    [Header("Autopilot (bot clients)")]
    [Tooltip("The owning client ignores the keyboard, mouse and gamepad and moves only through the dev overrides and Request* calls. Set automatically for -nebula-bot clients.")]
    public bool Autopilot;

    public const float InteractRange = 3.5f;
    public const string DamageSetting = "damage";
    float _verticalVelocity;
    bool _jetpackUsed;
    byte _frame;
    byte _lastInputFrame;
    byte _staleFrame;
    bool _hasInputFrame;
    bool _stalePending;
    float _staleDelta;
    uint _nextFireTick;
    uint _respawnAtTick;
    ulong _lastAttacker;
    byte _lastFireSeq;
    bool _tapPending;
    uint _protectedUntilTick;
    CapsuleCollider _collider;
    float _inputYaw;
    float _inputPitch;
    bool _firePressedSinceTick;
    bool _fireHeld;
    byte _fireSeq;
    bool _jumpPressedSinceTick;
    float _flightPitch;
    float _flightYaw;
    float _heldThrottle;

    ShipSeat _lookingAtSeat;
    ShipInteractable _lookingAtInteractable;
    ShipPadButton _lookingAtPadButton;
    string _padRefusalPad;
    string _padRefusalText;
    float _padRefusalUntil;
    const float PadRefusalSeconds = 3f;
    ShipSeat _seat;
    ShipController _seatShip;
    ulong _seatShipCached;

    public const float SkinWidth = 0.05f;
    const float StepHeight = 0.45f;
    const float GroundSnap = 0.5f;
    const float MaxDepenetrationPerTick = 0.25f;
    public const float MaxRewindSeconds = 0.5f;

    public ShipController.PilotInput FlightOverride;
    public Vector2 WalkOverride;
    public float? WalkOverrideYaw;
    public bool WalkOverrideJump;
    public float WalkOverrideUntil;
    #endregion

    // ------------------------------------------------------------------ structures
    #region structures
    /// <summary>Reach for placing, taking down or toggling a piece.</summary>
    public const float BuildReach = 8f;

    /// <summary>Hold the take-down key this long to take a piece down.</summary>
    public const float TakeDownHoldSeconds = 0.7f;

    /// <summary>How often the item stock is requested while building.</summary>
    public const float BuildStockSeconds = 1.5f;

    /// <summary>The radius around an edit within which nearby pieces are collected for the support and
    /// take-down checks.</summary>
    public const float BuildNearRadius = 200f;

    /// <summary>Raised on the owner client when the server settles a structure edit, with the verdict and the
    /// claim charged (empty when none).</summary>
    public static event Action<PlayerController, StructureResult, string> StructureResultReceived;

    /// <summary>Raised on the owner client alongside <see cref="StructureResultReceived"/>, with the edit's
    /// operation and the piece type the server handled.</summary>
    public static event Action<PlayerController, StructureService.EditOp, byte, StructureResult> StructureEditAnswered;

    /// <summary>Clears the static events when play mode starts.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetBuildStatics()
    {
      // Static events outlive a play session when the domain is not reloaded. Clearing them stops
      // handlers from a previous session from firing.
      StructureResultReceived = null;
      StructureEditAnswered = null;
    }

    /// <summary>Place a piece of <paramref name="type"/> at an absolute world position, rotated by
    /// <c>rotation</c> quarter-turns. The server resolves the piece from <see cref="BuildPieceCatalog.Default"/>,
    /// checks reach, support and permission, and takes the item.</summary>
    public void RequestPlacePiece(Vector3 absolute, byte type, byte rotation)
    {
      if (IsOwner)
        ServerRpc(RpcPlacePiece, absolute, type, rotation);
    }

    /// <summary>Take a structure piece down into the player's inventory.</summary>
    public void RequestRemovePiece(StructureSection section, int index, StructurePiece piece)
    {
      // The packed piece is sent along with the index, so the host can check that the piece at
      // that index is still the one the player aimed at.
      if (IsOwner && section != null)
        ServerRpc(RpcRemovePiece, section.Key, index, piece.Packed);
    }

    /// <summary>Toggle a switchable structure piece.</summary>
    public void RequestTogglePiece(StructureSection section, int index, StructurePiece piece)
    {
      if (IsOwner && section != null)
        ServerRpc(RpcTogglePiece, section.Key, index, piece.Packed);
    }

    /// <summary>The structure piece under the crosshair within <see cref="BuildReach"/>.
    /// <paramref name="section"/> is null when there is none.</summary>
    public bool PieceUnderCrosshair(out StructureSection section, out int index, out StructurePiece piece)
    {
      section = null;
      index = -1;
      piece = default;
      // The raycast ignores triggers, so only solid level geometry can stop the ray.
      if (!Identity.PhysicsScene.Raycast(EyePosition, AimDirection, out RaycastHit hit, BuildReach, LevelMask,
        QueryTriggerInteraction.Ignore))
        return false;
      section = StructureSection.ForCollider(PhysicsFrames.SourceOf(hit.collider));
      if (section == null || section.PiecesRoot == null) return false;
      // Nudges the hit point 0.05 m back along the surface normal, into the piece that was struck.
      // A point exactly on a face could otherwise resolve to the neighbouring cell or to no piece
      // at all.
      Vector3 local = section.PiecesRoot.InverseTransformPoint(hit.point - hit.normal * 0.05f);
      var pieces = section.List;
      // A negative index means the hit point falls inside no piece of the section.
      index = StructurePieces.PieceAt(pieces, local, BuildPieceCatalog.Default);
      if (index < 0) return false;
      piece = pieces[index];
      return true;
    }

    [ClientRpc]
    void RpcStructureResult(byte result, string claimName, int opAndType)
    {
      if (!IsOwner) return;
      // Unpacks what SendStructureResult packed: the high byte is the op and the low byte is the
      // piece type.
      byte op = (byte)(opAndType >> 8);
      byte type = (byte)opAndType;
      var verdict = (StructureResult)result;
      NebulaLog.Info($"[structures] {PlayerName.Value}: {(StructureService.EditOp)op} type {type}: {verdict}" +
        (string.IsNullOrEmpty(claimName) ? "" : $" ({claimName})"));
      // A built place or toggle refreshes the stock at once. A removal does not trigger this
      // refresh.
      if (verdict == StructureResult.Done && op != (byte)StructureService.EditOp.Remove)
        RequestBuildStock();
      // A null claim name is stored as empty, so listeners never receive null.
      LastStructureClaim = claimName ?? "";
      StructureResultReceived?.Invoke(this, verdict, claimName ?? "");
      StructureEditAnswered?.Invoke(this, (StructureService.EditOp)op, type, verdict);
    }

    void SendStructureResult(StructureResult result, string claimName = "",
      StructureService.EditOp op = default, byte type = 0)
    {
      // Only a live, authoritative, player-driven avatar reports results to its owner.
      if (this == null || !IsSpawned || !HasAuthority || Identity.IsServerDriven) return;
      // The op goes in the high byte and the piece type in the low byte. For example, op 1 with
      // type 7 packs to 0x0107 (263). The type must fit in a byte for this to round-trip.
      OwnerRpc(RpcStructureResult, (byte)result, claimName ?? "", ((byte)op << 8) | type);
    }

    bool InBuildReach(Bounds absoluteBox)
    {
      var grid = NebulaChunks.GridFor(Identity.ScopeKey);
      if (grid == null) return false;
      // Reach is measured to the BOX, not its center: a three-metre floor's near edge sits half its length away.
      Vector3 eye = SystemLayout.ToAbsolute(grid, Identity.ToScope(EyePosition));
      // The slack gives the server some leeway over the client's crosshair reach, so an edit that
      // looked in reach on the client is not refused at the edge.
      float maxMetres = BuildReach + BeaconReachSlack;
      // Compares squared distances to avoid a square root. With BuildReach 8 and slack 2 the limit
      // is 10 m, so the squared distance must be at most 100.
      return (absoluteBox.ClosestPoint(eye) - eye).sqrMagnitude <= maxMetres * maxMetres;
    }

    /// <summary>Host-side: resolve the piece and its chunk from the absolute position, refuse a piece on a ship
    /// or off a planet, check reach and support, then check permission, take the item and place the
    /// piece.</summary>
    [ServerRpc]
    void RpcPlacePiece(Vector3 absolute, byte type, byte rotation)
    {
      if (!HasAuthority) return;
      string scope = Identity.ScopeKey ?? "";
      BuildPieceDefinition def = BuildPieceCatalog.Default.Find(type);
      // These refusals carry no op or type, because the request was refused before any piece was
      // resolved.
      if (IsIncapacitated || IsSeated || StructureService.Instance == null || !SystemLayout.IsAnyPlanet(scope))
      {
        SendStructureResult(StructureResult.Unavailable);
        return;
      }
      if (def == null || def.Item == null)
      {
        SendStructureResult(StructureResult.UnknownPiece);
        return;
      }
      if (ShipAboard() != null)
      {
        SendStructureResult(StructureResult.OnShip);
        return;
      }
      if (!StructurePieces.FromAbsolute(absolute, type, rotation, out Vector3Int chunk, out StructurePiece proposed))
      {
        SendStructureResult(StructureResult.Unavailable);
        return;
      }
      Bounds attemptBox = BuildRules.CellsAt(
        new Vector3Int(Mathf.FloorToInt(absolute.x), proposed.Y, Mathf.FloorToInt(absolute.z)),
        proposed.Rotation, def);
      if (!InBuildReach(attemptBox))
      {
        SendStructureResult(StructureResult.TooFar, op: StructureService.EditOp.Place, type: type);
        return;
      }
      if ((def.Features & BuildPieceFeatures.Switchable) != 0)
        proposed = proposed.WithState(1);
      var nearby = StructureSection.Collect(scope, new List<PlacedPiece>(), absolute, BuildNearRadius);
      Bounds cells = BuildRules.CellsAt(
        new Vector3Int(Mathf.FloorToInt(absolute.x), proposed.Y, Mathf.FloorToInt(absolute.z)),
        proposed.Rotation, def);
      BuildCheck check = BuildRules.CheckSupport(def, cells, nearby,
        (x, z) => SystemLayout.Height(scope, x, z));
      if (check != BuildCheck.Ok)
      {
        // Each support verdict other than Ok maps to a result: Buried and Occupied keep their
        // own results, and anything else becomes NoSupport.
        StructureResult denial = check == BuildCheck.Buried ? StructureResult.Buried
          : check == BuildCheck.Occupied ? StructureResult.Occupied : StructureResult.NoSupport;
        SendStructureResult(denial, op: StructureService.EditOp.Place, type: type);
        return;
      }
      CheckAndEdit(scope, chunk, StructureService.EditOp.Place, -1, proposed, def, $"place {def.Id}");
    }

    /// <summary>Host-side remove: resolve the section from its key, check reach and what rests on the piece,
    /// then grant its item before removing it.</summary>
    [ServerRpc]
    void RpcRemovePiece(string key, int index, ulong packed)
    {
      EditByKey(key, index, packed, StructureService.EditOp.Remove);
    }

    /// <summary>Host-side toggle of a switchable piece.</summary>
    [ServerRpc]
    void RpcTogglePiece(string key, int index, ulong packed)
    {
      EditByKey(key, index, packed, StructureService.EditOp.Toggle);
    }

    void EditByKey(string key, int index, ulong packed, StructureService.EditOp op)
    {
      if (!HasAuthority) return;
      string scope = Identity.ScopeKey ?? "";
      // The piece is rebuilt from the packed value the client sent. Its type selects the
      // definition, and the packed value identifies exactly which piece the client meant.
      var piece = StructurePiece.Unpack(packed);
      BuildPieceDefinition def = BuildPieceCatalog.Default.Find(piece.Type);
      if (IsIncapacitated || IsSeated || StructureService.Instance == null ||
        !TryParseSectionKey(key, scope, out Vector3Int chunk))
      {
        SendStructureResult(StructureResult.Unavailable);
        return;
      }
      if (def == null)
      {
        SendStructureResult(StructureResult.UnknownPiece);
        return;
      }
      Bounds attemptCells = StructurePieces.Cells(in piece, def);
      var attemptBox = new Bounds(StructurePieces.ToAbsolute(chunk, attemptCells.center), attemptCells.size);
      if (!InBuildReach(attemptBox))
      {
        SendStructureResult(StructureResult.TooFar, op: op, type: piece.Type);
        return;
      }
      // A piece with others resting on it cannot be taken down.
      if (op == StructureService.EditOp.Remove)
      {
        StructureResult blocker = TakeDownRefusal(scope, chunk, piece, def);
        if (blocker != StructureResult.Done)
        {
          SendStructureResult(blocker, op: op, type: piece.Type);
          return;
        }
      }
      CheckAndEdit(scope, chunk, op, index, piece, def, $"{op} {def.Id}");
    }

    StructureResult TakeDownRefusal(string scope, Vector3Int chunk, in StructurePiece piece,
      BuildPieceDefinition def)
    {
      Bounds cells = StructurePieces.Cells(in piece, def);
      Vector3 attemptAbsolute = StructurePieces.ToAbsolute(chunk, cells.center);
      var nearby = StructureSection.Collect(scope, new List<PlacedPiece>(), attemptAbsolute, BuildNearRadius);
      for (int i = 0; i < nearby.Count; i++)
      {
        // Only a piece in the same chunk that is exactly equal to the target counts as the target.
        // The PiecesOnTop check is then run for that entry only.
        if (nearby[i].Chunk != chunk) continue;
        var candidate = nearby[i];
        if (!candidate.Piece.Equals(piece)) continue;
        if (BuildRules.PiecesOnTop(nearby, i))
          return StructureResult.PiecesOnTop;
      }
      // When nothing rests on the piece, StructureFunctions can still refuse the take-down for its
      // own reasons. Built here means no refusal.
      return StructureFunctions.TakeDownRefusal(scope, chunk, piece, def);
    }

    void CheckAndEdit(string scope, Vector3Int chunk, StructureService.EditOp op, int index,
      StructurePiece piece, BuildPieceDefinition def, string what)
    {
      Bounds cells = StructurePieces.Cells(in piece, def);
      var bounds = new Bounds(StructurePieces.ToAbsolute(chunk, cells.center), cells.size);
      string builder = PlayerName.Value;
      BuildPermission.CanBuild(this, scope, bounds, verdict =>
      {
        // The permission verdict arrives later through a callback. By then the avatar may have
        // been destroyed or despawned, and Unity's overloaded null check catches a destroyed
        // object.
        if (this == null || !IsSpawned) return;
        if (!verdict.Allowed)
        {
          NebulaLog.Info($"[structures] {builder} may not {what} at {bounds.center}: {verdict}");
          SendStructureResult(verdict.Refusal == BuildRefusal.NotPermitted ? StructureResult.NotPermitted
            : verdict.Refusal == BuildRefusal.NoClaim ? StructureResult.NoClaim : StructureResult.Unavailable,
            verdict.ClaimName, op, piece.Type);
          return;
        }
        string itemId = def.Item != null ? def.Item.Id : "";
        var inventory = Items != null ? Items.ContainerIdOf(InventoryIndex) : ContainerId.None;
        switch (op)
        {
          case StructureService.EditOp.Place:
            // Take the item before placing the piece.
            TakeBuildItem(itemId, from =>
            {
              // The item callback can also arrive after the avatar has been destroyed.
              if (this == null) return;
              if (from.IsNone)
              {
                SendStructureResult(StructureResult.NoItem, op: op, type: piece.Type);
                return;
              }
              StructureService.Instance.Edit(scope, chunk, op, index, piece, result =>
              {
                // Only a refused edit refunds the item, and only to the container it came from. A
                // built piece keeps the item consumed.
                if (result != StructureResult.Done)
                  // A refused edit gives the item back to the container it was taken from.
                  EconomyService.Store.Grant(from, new ItemAmount(itemId, 1));
                else
                  StructureFunctions.OnPlaced(this, scope, chunk, piece, def);
                NebulaLog.Info($"[structures] {builder} {what} at {bounds.center} (from {from}): {result}");
                SendStructureResult(result, op: op, type: piece.Type);
              });
            });
            break;
          case StructureService.EditOp.Remove:
            // A removal needs both a player inventory and an item id, because the piece's item is
            // granted into that inventory.
            if (inventory.IsNone || string.IsNullOrEmpty(itemId))
            {
              SendStructureResult(StructureResult.Unavailable, op: op, type: piece.Type);
              break;
            }
            // The item is granted before the piece is removed. A full inventory then refuses the
            // take-down while the piece is still standing, so the item is never lost.
            EconomyService.Store.Grant(inventory, new ItemAmount(itemId, 1)).Then(granted =>
            {
              if (this == null) return;
              if (!granted.Ok)
              {
                // Both a capacity error and a slot error are reported to the player as a full
                // inventory. Any other error is reported as Unavailable.
                bool inventoryFull = granted.Error == EconomyError.NoDataSpace || granted.Error == EconomyError.NoSpace;
                SendStructureResult(inventoryFull ? StructureResult.InventoryFull : StructureResult.Unavailable,
                  op: op, type: piece.Type);
                return;
              }
              StructureService.Instance.Edit(scope, chunk, op, index, piece, result =>
              {
                // This undoes the earlier grant, so a refused removal leaves the inventory exactly
                // as it was.
                if (result != StructureResult.Done)
                  // The edit was refused: take the granted item back.
                  EconomyService.Store.Remove(inventory, new ItemAmount(itemId, 1));
                else
                  StructureFunctions.OnRemoved(this, scope, chunk, piece, def);
                NebulaLog.Info($"[structures] {builder} {what} at {bounds.center}: {result}");
                SendStructureResult(result, op: op, type: piece.Type);
              });
            });
            break;
          default:
            // Toggle: no count moves anywhere, so nothing needs taking or giving back.
            StructureService.Instance.Edit(scope, chunk, op, index, piece, result =>
            {
              NebulaLog.Info($"[structures] {builder} {what} at {bounds.center}: {result}");
              SendStructureResult(result, op: op, type: piece.Type);
            });
            break;
        }
      });
    }

    /// <summary>Parse <c>"section:&lt;scope&gt;:&lt;x&gt;:&lt;z&gt;"</c>; <paramref name="scope"/> is the
    /// session's own key (a section in another world is not this one).</summary>
    public static bool TryParseSectionKey(string key, string scope, out Vector3Int chunk)
    {
      chunk = default;
      string prefix = "section:" + scope + ":";
      // The key must start with this exact session scope under an ordinal match, so a section from
      // another world never parses.
      if (string.IsNullOrEmpty(key) || !key.StartsWith(prefix, StringComparison.Ordinal)) return false;
      var parts = key.Substring(prefix.Length).Split(':');
      // Exactly two integers must follow the prefix. For example, "section:<scope>:3:-2" gives
      // chunk (3, 0, -2), while an extra colon or a non-number fails.
      if (parts.Length != 2 || !int.TryParse(parts[0], out int cx) || !int.TryParse(parts[1], out int cz))
        return false;
      // Chunks are addressed by x and z only, so y is always 0.
      chunk = new Vector3Int(cx, 0, cz);
      return true;
    }

    #endregion

    // ------------------------------------------------------------------ build mode
    #region build mode
    /// <summary>Raised when the owner presses the build menu key in build mode.</summary>
    public static event Action<PlayerController> BuildMenuRequested;

    /// <summary>Raised when the owner's item stock snapshot changes, so the palette can redraw.</summary>
    public static event Action<PlayerController> BuildStockChanged;

    /// <summary>Clears the static events when play mode starts.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetBuildModeStatics()
    {
      // These events are cleared for the same reason, so subscribers from an earlier play session
      // are dropped.
      BuildMenuRequested = null;
      BuildStockChanged = null;
    }

    /// <summary>The current placement ghost, for anything that wants to render it.</summary>
    public BuildPlacement BuildGhost => _buildGhost;

    /// <summary>The selected piece, or null when none is selected.</summary>
    public BuildPieceDefinition BuildSelection => _buildSelection;

    /// <summary>The item stock the Host last reported, item id to count.</summary>
    public IReadOnlyDictionary<string, int> BuildStock => _buildStock;

    /// <summary>How far the take-down hold has come, from zero to one.</summary>
    public float TakeDownProgress => Mathf.Clamp01(_takeDownHeld / TakeDownHoldSeconds);

    /// <summary>True while the Multitool is in Build mode: the owner's own tool mode, or the replicated
    /// <c>CurrentTool</c> on other peers.</summary>
    public bool InBuildMode => IsOwner ? _toolMode == MultitoolMode.Build : CurrentTool == MultitoolMode.Build;

    /// <summary>How many of this piece's item the Host last reported in stock - zero when unknown or out.</summary>
    public int StockOf(BuildPieceDefinition def)
    {
      // An unknown piece, a piece with no item, or an item that is missing from the snapshot all
      // count as zero.
      return def != null && def.Item != null && _buildStock.TryGetValue(def.Item.Id, out int held) ? held : 0;
    }

    /// <summary>Choose the piece to place.</summary>
    public void SelectBuildPiece(BuildPieceDefinition def)
    {
      if (!IsOwner) return;
      _buildSelection = def;
      if (def != null)
        NebulaLog.Info($"[build] {PlayerName.Value} chose {def.Id}");
    }

    /// <summary>Ask the Host for a fresh item-stock snapshot and schedule the next request.</summary>
    public void RequestBuildStock()
    {
      if (!IsOwner) return;
      // The next request is scheduled before the RPC is sent, so a request made after an edit also
      // pushes back the periodic refresh.
      _nextBuildStock = Time.unscaledTime + BuildStockSeconds;
      ServerRpc(RpcBuildStock);
    }

    /// <summary>Every catalog piece the local player has at least one of, in catalog order - the palette's
    /// rows.</summary>
    public List<BuildPieceDefinition> PiecesInStock(List<BuildPieceDefinition> into)
    {
      // The caller's list is cleared and refilled, so it can be reused across frames.
      into.Clear();
      foreach (var def in BuildPieceCatalog.Default.All)
        if (StockOf(def) > 0) into.Add(def);
      return into;
    }

    void UpdateBuildMode(bool locked)
    {
      // Leaving build mode, being incapacitated or being seated clears the ghost and any partial
      // take-down hold. Returning to build mode then starts fresh.
      if (_toolMode != MultitoolMode.Build || IsIncapacitated || IsSeated)
      {
        _buildGhost = default;
        _takeDownHeld = 0f;
        return;
      }
      // While in build mode the stock is refreshed every BuildStockSeconds, and RequestBuildStock
      // schedules the next refresh.
      if (Time.unscaledTime >= _nextBuildStock)
        RequestBuildStock();

      // A selection that ran out of stock steps on to the next piece in stock.
      if (_buildSelection != null && StockOf(_buildSelection) <= 0 && _buildStock.Count > 0)
      {
        var first = StepSelection(+1);
        // When nothing is in stock the selection stays as it is, so it can come back when the
        // stock is refilled.
        if (first != null) _buildSelection = first;
      }
      // The build menu key opens the palette, the tractor distance scroll steps the selection and the
      // tractor rotate key turns the ghost a quarter.
      if (locked && (GameControls.BuildMenu?.WasPressedThisFrame() ?? false))
        BuildMenuRequested?.Invoke(this);
      var scroll = GameControls.TractorDistance;
      float scrolled = scroll?.ReadValue<float>() ?? 0f;
      // Gamepad or keyboard input on this action steps the selection once per press. A mouse wheel
      // produces a nonzero value only on the frames it scrolls, so each of those frames steps.
      if (locked && scrolled != 0f &&
          (scroll.WasPressedThisFrame() ||
           (scroll.activeControl?.device is Mouse)))
      {
        var next = StepSelection(scrolled > 0f ? 1 : -1);
        if (next != null) _buildSelection = next;
      }
      if (locked && GameControls.TractorRotate.WasPressedThisFrame())
        _buildTurns = (byte)((_buildTurns + 1) & 3);

      UpdateGhost();

      // A piece under the crosshair can be taken down by holding the take-down key.
      bool pointed = PieceUnderCrosshair(out StructureSection crosshairSection, out int crosshairIndex,
        out StructurePiece crosshairPiece);
      var aimedDef = pointed ? BuildPieceCatalog.Default.Find(crosshairPiece.Type) : null;

      // The hold only builds up while the cursor is locked, a piece is under the crosshair and the
      // key is down. Letting go or looking away resets it.
      bool takingDown = locked && pointed && (GameControls.BuildTakeDown?.IsPressed() ?? false);
      if (!takingDown)
      {
        _takeDownHeld = 0f;
        _takeDownSent = false;
      }
      else if (!_takeDownSent)
      {
        // Unscaled time keeps the 0.7 s hold independent of the time scale.
        _takeDownHeld += Time.unscaledDeltaTime;
        if (_takeDownHeld >= TakeDownHoldSeconds)
        {
          // Exactly one removal is sent per hold. The flag stays set until the key is released or
          // the crosshair leaves the piece.
          _takeDownSent = true;
          RequestRemovePiece(crosshairSection, crosshairIndex, crosshairPiece);
        }
      }
      // The take-down prompt wins while holding the key. It also shows whenever a piece is aimed
      // at and nothing can be placed, either because no piece is selected or because the ghost has
      // no spot.
      if (takingDown || (pointed && (_buildSelection == null || !_buildGhost.HasSpot)))
      {
        var remove = new InteractionPrompt("Player/BuildTakeDown", "Take down",
          aimedDef != null ? ItemUseText.Lower(aimedDef.DisplayName) : "");
        SetPrompt(in remove);
      }
      else if (_buildGhost.HasSpot)
      {
        SetPrompt(_buildGhost.Valid
          ? new InteractionPrompt(TractorGrabAction, "Place", ItemUseText.Lower(_buildGhost.Def.DisplayName))
          : new InteractionPrompt(TractorGrabAction, "", "", _buildGhost.Refusal));
      }
      else if (_buildSelection == null && Prompt.IsEmpty)
      {
        SetPrompt(new InteractionPrompt("Player/BuildMenu", "",
          "", "Choose a piece in the build menu."));
      }
      // Left click places only when the ghost says so - the green/red box is the preview and the message.
      if (locked && GameControls.Attack.WasPressedThisFrame() && _buildGhost.Valid)
        RequestPlacePiece(new Vector3(_buildGhost.Origin.x + 0.5f, _buildGhost.Origin.y,
          _buildGhost.Origin.z + 0.5f), _buildGhost.Def.Type, _buildGhost.Rotation);
    }

    // Steps through the pieces in stock, wrapping at both ends; without a current selection it starts at the
    // first or last piece.
    BuildPieceDefinition StepSelection(int direction)
    {
      var pool = PiecesInStock(new List<BuildPieceDefinition>());
      if (pool.Count == 0) return null;
      int index = _buildSelection != null ? pool.IndexOf(_buildSelection) : -1;
      // A selection that is no longer in stock, or no selection at all, starts at the first piece
      // when stepping forward and at the last when stepping back.
      if (index < 0) return pool[direction > 0 ? 0 : pool.Count - 1];
      // Adding the pool count before the modulo keeps a backward step from going negative. With 4
      // pieces, stepping back from index 0 gives (0 - 1 + 4) % 4 = 3.
      return pool[(index + direction + pool.Count) % pool.Count];
    }
    #endregion
  }
}
