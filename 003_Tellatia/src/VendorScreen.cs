/*
 * Runs a client-side vendor modal: it subscribes to PlayerController vendor events, opens when the
 * owning pawn is given a vendor, and serves that pawn's wallet, inventory and pad crates to a
 * VendorView through IVendorModel. Open and Close take and release a GameMenu claim and switch the
 * cursor between free and locked. While open, Update rebinds the UI tree if it is lost, closes the
 * modal when the pawn changes, is incapacitated, leaves trade range or another overlay appears,
 * and requests the pad listing once per second. Sales and purchases go to the server as requests
 * and block further trades until a result arrives or the busy timeout passes.
 */
using System.Collections.Generic;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia;

/// <summary>Vendor modal bound to the local owner's wallet and inventory; trades are sent to the server as requests.</summary>
[RequireComponent(typeof(UIDocument))]
public sealed class VendorScreen : MonoBehaviour, IVendorModel
{
    /// <summary>
    /// Interval between pad listing requests while open, in unscaled seconds.
    /// </summary>
    public const float PadRefreshSeconds = 1f;
    /// <summary>
    /// How long Busy stays true after a trade request when no result arrives; OnResult clears it
    /// sooner.
    /// </summary>
    public const float BusyTimeoutSeconds = 6f;

    private readonly List<VendorSource> _sources = new();
    /// <summary>
    /// NetId 0 marks the pawn's own inventory; RefreshSources always puts this object first and
    /// reuses it on each rebuild.
    /// </summary>
    private readonly VendorSource _inventorySource = new() { NetId = 0, Title = "Inventory" };

    private NebulaClient _client;
    private VisualElement _root;
    private VisualElement _panel;
    private TabBar _tabs;
    private InputHint _previous;
    private InputHint _next;
    private CapsButton _close;
    private ToastStack _toasts;
    private VendorView _view;

    private bool _open;
    private Vendor _vendor;
    private PlayerController _pawn;
    private int _inventoryRevision = -1;
    /// <summary>
    /// Frame in which Open ran; Update skips menu input on that frame, so a press in the opening
    /// frame cannot close the modal or switch tabs.
    /// </summary>
    private int _openedFrame = -1;
    private float _nextPadRequest;
    private float _busyUntil;
    /// <summary>
    /// _pad is the latest accepted listing and _padShown the one the sources were last built from;
    /// RefreshSources compares them by reference.
    /// </summary>
    private VendorPadListing _pad, _padShown;

    public bool IsOpen => _open;
    public Vendor Vendor => _vendor;

    /// <summary>Client presentation only; server builds, including the bot, never show it.</summary>
    private void Awake()
    {
        // Disabling the component inside Awake keeps OnEnable from running, so these builds never
        // subscribe to the vendor events.
        if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
        {
            GetComponent<UIDocument>().enabled = false;
            enabled = false;
        }
    }

    private void OnEnable()
    {
        InputGlyphs.Changed += UpdateHints;
        PlayerController.VendorOpened += OnVendorOpened;
        PlayerController.VendorPadReceived += OnPad;
        PlayerController.VendorResultReceived += OnResult;
    }

    private void OnDisable()
    {
        InputGlyphs.Changed -= UpdateHints;
        PlayerController.VendorOpened -= OnVendorOpened;
        PlayerController.VendorPadReceived -= OnPad;
        PlayerController.VendorResultReceived -= OnResult;
        // Releases the GameMenu claim when the component is disabled while the modal is open.
        if (_open)
            GameMenu.Close(this);
        _open = false;
    }

    private bool Bind()
    {
        var doc = GetComponent<UIDocument>();
        // The same tree is already bound, and its handlers are still registered.
        if (_root != null && _root == doc.rootVisualElement?.Q("vendor")) return true;
        _root = doc.rootVisualElement?.Q("vendor");
        if (_root == null)
            return false;

        _panel = _root.Q("vendor-panel");
        _tabs = _root.Q<TabBar>("vendor-tabs");
        _previous = _root.Q<InputHint>("vendor-previous");
        _next = _root.Q<InputHint>("vendor-next");
        _close = _root.Q<CapsButton>("vendor-close");
        _toasts = _root.Q<ToastStack>("vendor-toasts");
        // The view is given this screen as its model, so its reads and trade calls come back to
        // the members below.
        _view = new VendorView(_root, _toasts, this);
        _close.clicked += Close;
        UpdateHints();

        // A rebind starts hidden and releases any open menu claim.
        _root.AddToClassList("hv-motion-hidden");
        if (_open)
            GameMenu.Close(this);
        _open = false;
        return true;
    }

    private PlayerController LocalPawn()
    {
        // _client is filled lazily in Update, so this yields null until the bootstrap exposes a
        // client.
        var local = _client != null ? _client.LocalPlayer : null;
        return local != null ? local.GetComponent<PlayerController>() : null;
    }

    private void OnVendorOpened(PlayerController pawn, Vendor vendor)
    {
        // Only the owning pawn's events open the screen; vendor events for remote players are
        // ignored.
        if (pawn == null || !pawn.IsOwner || vendor == null)
            return;
        Open(pawn, vendor);
    }

    public void Open(PlayerController pawn, Vendor vendor)
    {
        if (_root == null || _root.panel == null)
            if (!Bind())
                return;
        // An open modal is not switched to a different vendor; a second open request is dropped,
        // as is one GameMenu refuses.
        if (_open || !GameMenu.TryOpen(this))
            return;
        _open = true;
        _openedFrame = Time.frameCount;
        _pawn = pawn;
        _vendor = vendor;
        // Clears the previous vendor's listing and busy state; a zero _nextPadRequest makes the
        // first open Update request a pad listing at once.
        _pad = _padShown = null;
        _busyUntil = 0;
        _nextPadRequest = 0;
        _inventoryRevision = -1;
        RefreshSources();
        _tabs.SetSelectedWithoutNotify(0);
        _view.ResetSelection();
        _view.Invalidate();
        _view.Update();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        UIMotion.Show(_root, MotionEnter.Fade);
        UIMotion.Show(_panel, MotionEnter.Scale);
        _root.panel?.focusController?.focusedElement?.Blur();
        NebulaLog.Info($"[vendor] opened '{vendor.VendorId}'");
    }

    public void Close()
    {
        if (!_open)
            return;
        _open = false;
        GameMenu.Close(this);
        _root.panel?.focusController?.focusedElement?.Blur();
        UIMotion.Hide(_panel);
        UIMotion.Hide(_root, null, MotionExit.Fade);
        var pawn = LocalPawn();
        // The cursor is locked again only when gameplay has a manually controlled pawn and neither
        // the console nor the join screen is up.
        if (pawn != null && !pawn.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
            Cursor.lockState = CursorLockMode.Locked;
        _vendor = null;
        _pawn = null;
    }

    private void Update()
    {
        if (_root == null || _root.panel == null)
            if (!Bind())
                return;
        if (_client == null)
            _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
        if (!_open)
            return;
        InputGlyphs.Poll();

        var pawn = LocalPawn();
        // Any of these ends the trade, including a pawn swap, since _pawn is compared by
        // reference.
        if (pawn == null || pawn != _pawn || pawn.IsIncapacitated || _vendor == null ||
            JoinScreen.IsVisible || DevConsole.IsOpen || !_vendor.InTradeRange(pawn, 0))
        {
            Close();
            return;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // With a one-second interval, opening at t=10 requests at 10, then 11, and so on; OnResult
        // zeroes the timer so a trade result triggers a request on the next frame.
        if (Time.unscaledTime >= _nextPadRequest)
        {
            _nextPadRequest = Time.unscaledTime + PadRefreshSeconds;
            pawn.RequestVendorPad(_vendor.VendorId);
        }
        RefreshSources();
        _view.Update();
        if (!GameControls.Ready || Time.frameCount == _openedFrame)
            return;
        if (GameControls.MenuToggle.WasPressedThisFrame() || GameControls.MenuMap.WasPressedThisFrame()
            || GameControls.MenuBack.WasPressedThisFrame())
        {
            Close();
            return;
        }
        if (GameControls.MenuPreviousTab.WasPressedThisFrame())
            _tabs.SelectPrevious();
        else if (GameControls.MenuNextTab.WasPressedThisFrame())
            _tabs.SelectNext();
    }

    /// <summary>Rebuilds the source list only when the inventory revision or the pad listing changed.</summary>
    private void RefreshSources()
    {
        var inventory = _pawn != null ? _pawn.Inventory : null;
        int revision = inventory != null ? inventory.Revision : -1;
        // Nothing changed: same revision, same listing object, and a list already built.
        if (revision == _inventoryRevision && ReferenceEquals(_pad, _padShown) && _sources.Count > 0)
            return;

        _inventoryRevision = revision;
        _padShown = _pad;
        _sources.Clear();
        // The inventory source is refilled in place, while crate sources are created anew on each
        // rebuild.
        _inventorySource.Stacks.Clear();
        if (inventory != null)
            _inventorySource.Stacks.AddRange(inventory.Stacks);
        _sources.Add(_inventorySource);

        if (_pad != null)
        {
            foreach (var crate in _pad.Crates)
            {
                // Each crate becomes a source titled from its size's display name and keyed by its
                // NetId, which Sell passes back as sourceNetId.
                var source = new VendorSource { NetId = crate.NetId, Title = VendorText.PadSource(Crate.DisplayNameOf(crate.Size)) };
                source.Stacks.AddRange(crate.Stacks);
                _sources.Add(source);
            }
        }
    }

    private void OnPad(PlayerController pawn, VendorPadListing listing)
    {
        // Listings for another pawn, another vendor, or arriving while closed are dropped; an
        // accepted one is only stored, and the next RefreshSources picks it up.
        if (_open && pawn == _pawn && listing != null && _vendor != null
            && listing.VendorId == _vendor.VendorId)
        {
            _pad = listing;
        }
    }

    private void OnResult(PlayerController pawn, VendorResult result)
    {
        if (pawn == null || !pawn.IsOwner)
            return;
        // Any owned pawn's result clears the busy lock and forces a pad refresh, even while
        // closed; the view is told only when open.
        _busyUntil = 0;
        _nextPadRequest = 0;
        if (_open)
            _view.ShowResult(result);
    }

    private void UpdateHints()
    {
        if (_tabs == null)
            return;
        // Gamepad falls back to LB, RB and B, keyboard to Q, E and Esc; close reads MenuBack on
        // gamepad but MenuMap on keyboard.
        bool pad = InputGlyphs.UsingGamepad;
        _previous.key = Glyph(GameControls.MenuPreviousTab, pad, pad ? "LB" : "Q");
        _next.key = Glyph(GameControls.MenuNextTab, pad, pad ? "RB" : "E");
        _close.hint = pad ? Glyph(GameControls.MenuBack, true, "B") : Glyph(GameControls.MenuMap, false, "Esc");
    }

    private static string Glyph(InputAction action, bool pad, string fallback)
    {
        string glyph = action != null ? InputGlyphs.For(action, pad) : "";
        // An empty glyph, including one for a null action, yields the fallback.
        return glyph.Length > 0 ? glyph : fallback;
    }

    public VendorCatalog Catalog => VendorCatalog.Default;

    public long? Credits
    {
        get
        {
            var wallet = _pawn != null ? _pawn.Wallet : null;
            // Null means the wallet is missing or not yet known, kept distinct from a balance of
            // zero.
            return wallet != null && wallet.Known ? wallet.Credits : (long?)null;
        }
    }

    public IReadOnlyList<VendorSource> Sources => _sources;

    public bool Knows(string blueprintId)
    {
        var wallet = _pawn != null ? _pawn.Wallet : null;
        return wallet != null && wallet.Knows(blueprintId);
    }

    public int InventoryCount(string itemId)
    {
        var inventory = _pawn != null ? _pawn.Inventory : null;
        return inventory == null ? 0 : inventory.CountAll(itemId);
    }

    /// <summary>
    /// True for up to six seconds after a trade request, unless OnResult cleared it.
    /// </summary>
    public bool Busy => Time.unscaledTime < _busyUntil;

    public void Sell(ulong sourceNetId, IReadOnlyList<ItemStack> stacks)
    {
        // Requests are silently dropped while closed or busy; the busy timer starts before the
        // request is sent.
        if (_pawn == null || _vendor == null || Busy)
            return;
        _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
        _pawn.RequestVendorSale(_vendor.VendorId, sourceNetId, stacks);
    }

    public void Buy(string itemId)
    {
        if (_pawn == null || _vendor == null || Busy)
            return;
        _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
        _pawn.RequestVendorPurchase(_vendor.VendorId, itemId);
    }
}

/// <summary>
/// One list the vendor view can sell from: the pawn's inventory with NetId 0, or a pad crate under
/// its network id.
/// </summary>
public sealed class VendorSource
{
    public ulong NetId;
    public string Title = "";
    public readonly List<ItemStack> Stacks = new();
}
