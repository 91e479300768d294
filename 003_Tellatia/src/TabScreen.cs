using System;
using System.Collections.Generic;
using System.Globalization;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// The in-game tabbed screen over the world: star map, inventory, crew and crafting
    /// blueprints, with a quit dialog. The screen remembers which tab you last used.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class TabScreen : MonoBehaviour
    {
        public const string PrefLastTab = "tellatia.tab";
        public const int MapTab = 0;
        public const int InventoryTab = 1;
        public const int CrewTab = 4;
        public const int TabCount = 5;

        /// <summary>One app boots one local player, so the screen resolves it lazily rather than
        /// being wired in the scene — swapping scenes doesn't lose the reference.</summary>
        private NebulaClient _client;

        private VisualElement _root;
        private VisualElement _panel;
        private VisualElement _scrim;
        private VisualElement _modal;
        private TabBar _tabs;
        private InputHint _previous;
        private InputHint _next;
        private CapsButton _close;
        private CapsButton _quit;
        private CapsButton _quitCancel;
        private CapsButton _quitConfirm;
        private bool _open;
        private bool _modalOpen;
        private bool _hintsOnInventory;
        private int _lastTab;
        private CrewPage _crew;

        private InventoryPage _inventory;
        private StarMapView _map;
        private NetworkInventoryBackend _inventoryBackend;
        private ToastStack _toasts;

        private CapsLabel _credits;
        private Label _blueprintCount;
        private VisualElement _blueprints;
        private VisualElement _blueprintsEmpty;
        private VisualElement _recipeCard;
        private VisualElement _recipeEmpty;
        private RecipeCard _recipe;
        /// <summary>Null until first shown: 0 would tween from the wrong number.</summary>
        private long? _shownCredits;
        private string _shownBlueprints;
        private int _openedFrame = -1;
        /// <summary>Right-stick pan speed at full deflection, and the zoom factor per second
        /// with a trigger held fully down.</summary>
        public const float MapPanSpeed = 900f;
        public const float MapZoomSpeed = 3f;
        private readonly StarMapContext _mapContext = new StarMapContext();

        public bool IsOpen => _open;
        public bool IsQuitDialogOpen => _modalOpen;
        public int SelectedTab => _tabs == null ? _lastTab : _tabs.selectedIndex;

        void Awake()
        {
            // Headless dedicated servers run the client scene to host; there's no screen there.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
                return;
            }
            // A stored tab outside MapTab..CrewTab, from an older layout or a hand-edited pref, is
            // clamped back into range before it is used.
            _lastTab = Mathf.Clamp(PlayerPrefs.GetInt(PrefLastTab, MapTab), MapTab, CrewTab);
        }

        void OnEnable()
        {
            GameMenu.Available = true;
            // Input device changes swap hints; keep ours honest.
            InputGlyphs.Changed += UpdateHints;
            PlayerController.CrewNoticeReceived += OnCrewNotice;
            InventoryPage.UseRequested += OnUseRequested;
            PlayerController.ItemUseReceived += OnItemUse;
            PlayerController.ContainerOpened += OnContainerOpened;
        }

        void OnDisable()
        {
            InputGlyphs.Changed -= UpdateHints;
            PlayerController.CrewNoticeReceived -= OnCrewNotice;
            InventoryPage.UseRequested -= OnUseRequested;
            PlayerController.ItemUseReceived -= OnItemUse;
            PlayerController.ContainerOpened -= OnContainerOpened;
            GameMenu.Available = false;
            // A screen left open must hand the menu back.
            if (_open) GameMenu.Close(this);
            _open = false;
            _inventory?.Deactivate();
        }

        /// <summary>Queries the panel fresh on every open: the asset is hot-reloadable, so
        /// references cached at bind time would go stale under the reload watcher.</summary>
        private bool Bind()
        {
            // Returns false while the document has no "tabscreen" element yet; Update keeps
            // calling until it does, and nothing else here runs before that.
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == GetComponent<UIDocument>().rootVisualElement?.Q("tabscreen")) return true;
            _root = GetComponent<UIDocument>().rootVisualElement?.Q("tabscreen");
            if (_root == null) return false;
            _panel = _root.Q("tabscreen-panel");
            _tabs = _root.Q<TabBar>("tabscreen-tabs");
            _previous = _root.Q<InputHint>("tabscreen-previous");
            _next = _root.Q<InputHint>("tabscreen-next");
            _close = _root.Q<CapsButton>("tabscreen-close");
            _quit = _root.Q<CapsButton>("tabscreen-quit");
            _scrim = _root.Q("tabscreen-scrim");
            _modal = _root.Q("tabscreen-modal");
            _quitCancel = _root.Q<CapsButton>("tabscreen-quit-cancel");
            _quitConfirm = _root.Q<CapsButton>("tabscreen-quit-confirm");
            _toasts = _root.Q<ToastStack>("tabscreen-toasts");
            _credits = _root.Q<CapsLabel>("inv-credits");
            _blueprintCount = _root.Q<Label>("craft-blueprints-count");
            _blueprints = _root.Q("craft-blueprints");
            _blueprintsEmpty = _root.Q("craft-blueprints-empty");
            _recipeCard = _root.Q("craft-recipe");
            _recipeEmpty = _root.Q("craft-recipe-empty");
            _recipe = new RecipeCard(_root, "craft-recipe");
            var lede = _root.Q<Label>("craft-lede");
            if (lede != null) lede.text = "Blueprints you've bought or earned, and what each one makes. Craft at a Fabricator: one stands in Frontier Town.";
            _shownCredits = null;
            _shownBlueprints = null;
            _crew = new CrewPage(_root.Q("page-crew"));
            // Each rebind replaces the backend, so the previous one is disposed first rather than
            // left alive alongside the new one.
            _inventoryBackend?.Dispose();
            _inventoryBackend = new NetworkInventoryBackend();
            _inventory = new InventoryPage(_root.Q("page-inventory"), _toasts, _inventoryBackend);
            _map = new StarMapView(_root.Q("page-map"));

            _close.clicked += Close;
            _quit.clicked += OpenQuitDialog;
            _quitCancel.clicked += CloseQuitDialog;
            _quitConfirm.clicked += GameQuit.Quit;
            _tabs.selectionChanged += OnTabChanged;
            _scrim.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only clicks on the scrim itself, outside the small dialog, dismiss it.
                if (evt.target == _scrim) CloseQuitDialog();
            });
            UpdateHints();
            // Both tweening elements start hidden so the first open is a fade, not a snap.
            _root.AddToClassList("hv-motion-hidden");
            _scrim.AddToClassList("hv-motion-hidden");
            _scrim.pickingMode = PickingMode.Ignore;
            // A reload while open would otherwise leave GameMenu holding a screen that is now
            // hidden.
            if (_open) GameMenu.Close(this);
            _open = _modalOpen = false;
            return true;
        }

        void Update()
        {
            // A null panel means the element was detached, as a hot reload does, so the screen
            // binds again against the new tree.
            if (_root == null || _root.panel == null)
            {
                if (!Bind()) return;
            }

            InputGlyphs.Poll();

            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;

            if (!CanOpen())
            {
                if (_open) Close();
                return;
            }

            // Hold off until the controls are ready.
            if (!GameControls.Ready) return;

            if (!_open)
            {
                // Another menu that blocks gameplay owns the input; opening over it is refused
                // here as well as by GameMenu.TryOpen.
                if (GameMenu.BlocksGameplay) return;
                // MenuToggle opens the remembered tab, unless it came from a gamepad while
                // piloting; MenuMap opens the map.
                if (GameControls.MenuToggle.WasPressedThisFrame() && !PilotOnGamepad(GameControls.MenuToggle)) Open(_lastTab);
                else if (GameControls.MenuMap.WasPressedThisFrame()) Open(MapTab);
                return;
            }

            // The hardware cursor belongs home while the screen is up: gameplay locks it
            // away, and the software cursor draws from it — both every frame, so nothing
            // else re-hiding it mid-frame can strand the player without one.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            _crew.Update(LocalPawn());
            _inventoryBackend.Pawn = LocalPawn();
            // The inventory page only gets its drawer input while its tab shows and the quit
            // dialog is closed.
            var drawers = _tabs.selectedIndex == InventoryTab && !_modalOpen;
            _inventory.Update(drawers);
            var mapTab = _tabs.selectedIndex == MapTab && !_modalOpen;
            if (mapTab) UpdateMap();
            UpdateWallet(LocalPawn());
            // Hints are rebuilt only when the inventory flag flips, because the quit glyph is
            // hidden on that tab.
            if (drawers != _hintsOnInventory) UpdateHints();

            // While the dialog is up it owns every menu input; nothing below runs, so tab
            // switching and map back are blocked.
            if (_modalOpen)
            {
                // MenuToggle closes the dialog and the screen at once; back only closes the dialog.
                if (GameControls.MenuToggle.WasPressedThisFrame())
                {
                    CloseQuitDialog();
                    Close();
                    return;
                }
                if (GameControls.MenuMap.WasPressedThisFrame() || GameControls.MenuBack.WasPressedThisFrame())
                    CloseQuitDialog();
                else if (GameControls.MenuConfirm.WasPressedThisFrame())
                    GameQuit.Quit();
                return;
            }

            // The hotkey that opened us must not close us again within the same frame.
            if (Time.frameCount == _openedFrame) return;

            // Inventory backs out a level of view before the screen does.
            var editDrawers = drawers && _inventory.ConsumesBack;
            // Text edits own the keyboard: letters become typing, not hotkeys — and ESC
            // leaves the box instead of the whole screen.
            bool typing = DragDropController.IsTyping(_root);
            // Order matters: MenuToggle closes outright, back first leaves a text box, then the
            // map, then the inventory view, and only then closes the screen.
            if (GameControls.MenuToggle.WasPressedThisFrame())
                Close();
            else if (GameControls.MenuMap.WasPressedThisFrame() || GameControls.MenuBack.WasPressedThisFrame())
            {
                if (typing) _root.panel?.focusController?.focusedElement?.Blur();
                else if ((!mapTab || !_map.Back()) && !editDrawers) Close();
            }
            else if (typing) { /* keyboard is owned by the box */ }
            else if (GameControls.MenuPreviousTab.WasPressedThisFrame()) _tabs.SelectPrevious();
            else if (GameControls.MenuNextTab.WasPressedThisFrame()) _tabs.SelectNext();
            else if (GameControls.MenuQuit.WasPressedThisFrame() && (!drawers || !_inventory.OwnsFaceButtons))
                OpenQuitDialog();
        }

        /// <summary>True when the action was pressed on a gamepad while the local pawn is
        /// piloting.</summary>
        private bool PilotOnGamepad(InputAction action) =>
            LocalPawn() is { IsPiloting: true } &&
            action.activeControl?.device is Gamepad;

        /// <summary>Not without a pawn, on autopilot, on the join screen or in the dev
        /// console.</summary>
        private bool CanOpen()
        {
            var pawn = LocalPawn();
            if (pawn == null || pawn.Autopilot) return false;
            if (JoinScreen.IsVisible || DevConsole.IsOpen) return false;
            return true;
        }

        private PlayerController LocalPawn()
        {
            var local = _client != null ? _client.LocalPlayer : null;
            return local != null ? local.GetComponent<PlayerController>() : null;
        }

        private void OnCrewNotice(PlayerController pawn, CrewNotice notice, string name)
        {
            // Only the owning local pawn's notices show, and only while open; otherwise the HUD is
            // left to show them.
            if (!_open || _toasts == null || pawn == null || !pawn.IsOwner) return;
            // The screen is for this — the HUD toasts sat hidden underneath it.
            _toasts.Push(CrewNotices.Title(notice), CrewNotices.Text(notice, name),
                CrewNotices.IsRefusal(notice) ? ToastKind.Danger : ToastKind.Info);
        }

        public void Open(int tab)
        {
            // A second Open while open is ignored, so the remembered tab and the open frame are
            // not reset.
            if (_open || _root == null) return;
            // GameMenu can refuse when another menu holds it; the screen then stays closed with no
            // state changed.
            if (!GameMenu.TryOpen(this)) return;
            _open = true;
            _openedFrame = Time.frameCount;
            UpdateHints();
            // Without notify, OnTabChanged does not fire, so the map is activated explicitly below
            // and the pref is not rewritten on every open.
            _tabs.SetSelectedWithoutNotify(tab);
            // The tab bar may adjust an out-of-range index, so the remembered tab is read back
            // from it.
            _lastTab = _tabs.selectedIndex;
            _crew.Invalidate();
            _crew.Update(LocalPawn());
            _inventoryBackend.Pawn = LocalPawn();
            _inventory.Invalidate();
            if (_tabs.selectedIndex == MapTab) ActivateMap();
            // Wallet and craft tabs: force the shared model to re-read on this open, and skip
            // the tween from a number shown hours ago when we return.
            _shownCredits = null;
            _shownBlueprints = null;
            UpdateWallet(LocalPawn());
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UIMotion.Show(_root, MotionEnter.Up);
            UIMotion.Show(_panel, MotionEnter.Scale);
            // Clear any stale text focus while open; keyboard-only players can walk tabs
            // without clicking first, and the edit guard must not steal MenuNextTab.
            _root.panel?.focusController?.focusedElement?.Blur();
        }

        private void OnContainerOpened(PlayerController pawn, ItemContainer container)
        {
            if (pawn == null || !pawn.IsOwner || container == null || pawn != LocalPawn()) return;
            // A container can open before the first Update has bound the panel.
            if (_root == null && !Bind()) return;
            if (!_open)
            {
                if (!CanOpen()) return;
                Open(InventoryTab);
                // The menu can refuse; never half-open.
                if (!_open) return;
            }
            else if (_tabs.selectedIndex != InventoryTab)
            {
                // Setting selectedIndex through the property, unlike SetSelectedWithoutNotify,
                // saves the tab and activates the map when needed.
                _tabs.selectedIndex = InventoryTab; // fires OnTabChanged
            }
            _inventory.Open(container);
        }

        private void OnUseRequested(string itemId, string metadata, ItemUseKind use)
        {
            // The pawn is resolved inline, as LocalPawn does, because this event can arrive from
            // the inventory page outside Update.
            var local = _client != null ? _client.LocalPlayer : null;
            var pawn = local != null ? local.GetComponent<PlayerController>() : null;
            if (pawn == null) return;
            switch (use)
            {
                case ItemUseKind.Place:
                {
                    // Placing a build piece from your pack selects the Build tool already
                    // holding it — the same piece the Build hotbar would give you.
                    var piece = BuildPieceCatalog.Default.ForItem(itemId);
                    if (piece != null)
                    {
                        pawn.SelectTool(MultitoolMode.Build);
                        pawn.SelectBuildPiece(piece);
                        Close();
                        break;
                    }
                    // Items that are neither a build piece nor a beacon do nothing on Place.
                    if (!ClaimCatalog.Default.IsBeacon(itemId)) break;
                    // On refusal the screen stays open so the reason toast can be read.
                    if (!pawn.BeginPlacingBeacon(out var refuse))
                    {
                        _toasts?.Push("Can't place claim beacon", refuse, ToastKind.Danger);
                        break;
                    }
                    Close();
                    break;
                }
                case ItemUseKind.Expand:
                {
                    // Expanding happens in the world, so the screen closes once it begins.
                    if (!pawn.BeginExpandingCrate(itemId, metadata, out var refuse))
                    {
                        _toasts?.Push("Can't do that", refuse, ToastKind.Danger);
                        break;
                    }
                    Close();
                    break;
                }
                case ItemUseKind.Equip:
                    pawn.RequestEquip(itemId);
                    break;
                case ItemUseKind.Unequip:
                    pawn.RequestUnequip(itemId);
                    break;
                case ItemUseKind.Install:
                    pawn.RequestInstall(itemId);
                    break;
                default:
                    // Collapse and anything else need nothing here.
                    break;
            }
        }

        /// <summary>
        /// The server's answer to a use this player asked for: a success shows its toast,
        /// a refusal shows why.
        /// </summary>
        private void OnItemUse(PlayerController pawn, ItemUseKind use, ItemUseOutcome outcome, string itemId)
        {
            // Results arriving while closed are dropped, not queued for the next open.
            if (!_open || pawn == null || !pawn.IsOwner) return;
            if (outcome == ItemUseOutcome.Done)
            {
                var (done, ok) = ItemUseText.Done(use, ItemCatalog.Default.NameOf(itemId));
                // An empty success text means this use has no toast of its own.
                if (done.Length > 0) _toasts?.Push(done, ok, ToastKind.Success);
            }
            else _toasts?.Push("Can't do that", ItemUseText.Outcome(outcome), ToastKind.Danger);
        }

        public void Close()
        {
            if (!_open) return;
            // The dialog is closed first so its scrim is not left up under a hidden screen.
            if (_modalOpen) CloseQuitDialog();
            _open = false;
            GameMenu.Close(this);
            _inventory?.Deactivate();
            _root.panel?.focusController?.focusedElement?.Blur();
            UIMotion.Hide(_panel);
            UIMotion.Hide(_root, null, MotionExit.Fade);
            // Give back the cursor and lock only if gameplay still owns it (not autopilot, not the join screen).
            var local = _client != null ? _client.LocalPlayer : null;
            var pawn = local != null ? local.GetComponent<PlayerController>() : null;
            // The same conditions as CanOpen, so the cursor is never locked where the player needs
            // it free.
            if (pawn != null && !pawn.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
                Cursor.lockState = CursorLockMode.Locked;
        }

        private void UpdateWallet(PlayerController pawn)
        {
            var w = pawn != null ? pawn.Wallet : null;
            // Null means the wallet is unknown yet, which differs from a known zero balance.
            long? cr = w != null && w.Known ? w.Credits : (long?)null;
            if (_credits != null && cr != _shownCredits)
            {
                // Tweening happens only between two known values while open; the first value, an
                // unknown balance or a closed screen snaps instead.
                if (_shownCredits != null && cr != null && _open)
                    UIMotion.TweenNumber(_credits, (long)_shownCredits, (long)cr, v =>
                        VendorText.Credits((long)Math.Round(v)).ToUpperInvariant());
                else _credits.text = VendorText.Credits(cr ?? 0);
                _shownCredits = cr;
            }

            // The joined ids are a cheap signature: the list is rebuilt only when the set or order
            // of blueprints changes, for example "a,b" to "a,b,c".
            var bpSig = pawn != null ? string.Join(",", pawn.Blueprints) : "";
            if (_blueprints == null || bpSig == _shownBlueprints) return;
            _shownBlueprints = bpSig;

            _blueprints.Clear();
            _blueprintRows.Clear();
            var n = 0;
            if (pawn != null)
            {
                foreach (var id in pawn.Blueprints)
                {
                    var def = ItemCatalog.Default.Find(id);
                    var row = new ItemRow
                    {
                        title = ItemCatalog.Default.NameOf(id),
                        caption = "Blueprint",
                        amount = def != null ? ItemUnits.FormatData(def.DataUnits) : ""
                    };
                    row.Add(Glyphs.Create("data"));
                    // Copy the loop variable so each row's callbacks select their own id.
                    var key = id;
                    row.RegisterCallback<ClickEvent>(_ => SelectBlueprint(key));
                    row.RegisterCallback<NavigationSubmitEvent>(_ => SelectBlueprint(key));
                    // Focus selects too, so gamepad navigation previews a recipe without a submit.
                    row.RegisterCallback<FocusInEvent>(_ => SelectBlueprint(key));
                    _blueprints.Add(row);
                    // An id listed twice keeps only its last row in the lookup, though both rows
                    // are shown.
                    _blueprintRows[id] = row;
                    n++;
                }
            }

            _blueprintCount.text = n.ToString(CultureInfo.InvariantCulture);
            _blueprintsEmpty.EnableInClassList("hv-motion-hidden", n > 0);
            // A selection that is no longer owned falls back to none, which shows the empty-recipe
            // card.
            if (!_blueprintRows.ContainsKey(_selectedBlueprint)) _selectedBlueprint = "";
            SelectBlueprint(_selectedBlueprint);
        }

        private void SelectBlueprint(string blueprintId)
        {
            _selectedBlueprint = blueprintId ?? "";
            foreach (var pair in _blueprintRows) pair.Value.selected = pair.Key == _selectedBlueprint;
            // An empty id or one Crafting doesn't know shows the empty state instead of a card.
            var def = _selectedBlueprint.Length > 0 ? Crafting.Default.Blueprint(_selectedBlueprint) : null;
            _recipeCard?.EnableInClassList("hv-motion-hidden", def == null);
            _recipeEmpty?.EnableInClassList("hv-motion-hidden", def != null);
            if (def != null)
                _recipe?.Show(def, null, 1);
        }
        private string _selectedBlueprint = "";
        private readonly Dictionary<string, ItemRow> _blueprintRows = new Dictionary<string, ItemRow>();

        private void OnTabChanged(int index)
        {
            // Selecting the starmap tab while open activates it.
            if (index == MapTab && _open) ActivateMap();
            _lastTab = index;
            // Every tab change is persisted at once, so the tab is remembered even if the app
            // quits while the screen is open.
            PlayerPrefs.SetInt(PrefLastTab, index);
        }

        /// <summary>
        /// Quit asks first: a small dialog over a scrim in the middle of the panel.
        /// </summary>
        private void OpenQuitDialog()
        {
            if (!_open || _modalOpen) return;
            _modalOpen = true;
            UIMotion.ShowModal(_scrim, _modal);
        }

        private void CloseQuitDialog()
        {
            if (!_modalOpen) return;
            _modalOpen = false;
            UIMotion.HideModal(_scrim, _modal);
        }

        private void ActivateMap()
        {
            // The context object is reused and refilled from the pawn each time rather than
            // allocated.
            StarMapContext.FromPawn(LocalPawn(), _mapContext);
            _map.SetContext(_mapContext);
            _map.Activate();
            UpdateHints();
        }

        private void UpdateMap()
        {
            StarMapContext.FromPawn(LocalPawn(), _mapContext);
            _map.SetContext(_mapContext);
            _map.Update();
            // Typing into the search/label boxes owns the keyboard and bumpers: neither can
            // pan the star map or change tabs from inside a box.
            if (_map.IsTyping) return;
            // Keyboard and mouse map input is handled by the map itself; only gamepad panning and
            // zooming is driven from here.
            var pad = Gamepad.current;
            if (pad == null) return;
            // On gamepad the focus goes to the map when nothing else holds it;
            // on keyboard/mouse it stays as the owner left it.
            if (InputGlyphs.UsingGamepad && _root.panel?.focusController?.focusedElement == null)
                _map.FocusMap();
            if (GameControls.MenuConfirm.WasPressedThisFrame()) _map.ToggleFocus();
            // Unscaled time: the menu pauses the game, and the map must not.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var stick = pad.rightStick.ReadValue();
            // 0.04 is a 0.2 deadzone on stick length. Y is flipped because the stick's up is
            // screen up; at full deflection and 60 fps a frame pans about 15 units.
            if (stick.sqrMagnitude > 0.04f)
                _map.Pan(new Vector2(stick.x, -stick.y) * (MapPanSpeed * dt));
            var zoom = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
            // The trigger difference runs from -1 to 1; holding the right trigger fully for one
            // second multiplies zoom by 3, and the left trigger divides by 3.
            if (Mathf.Abs(zoom) > 0.1f) _map.Zoom(Mathf.Pow(MapZoomSpeed, zoom * dt));
        }

        /// <summary>What each shortcut is, on the hardware you're holding.</summary>
        private void UpdateHints()
        {
            if (_tabs == null) return;
            var pad = InputGlyphs.UsingGamepad;
            _previous.key = Glyph(GameControls.MenuPreviousTab, pad, pad ? "LB" : "Q");
            _next.key = Glyph(GameControls.MenuNextTab, pad, pad ? "RB" : "E");
            _close.hint = pad ? Glyph(GameControls.MenuBack, true, "B")
                : Glyph(GameControls.MenuToggle, false, "Tab");
            // This flag is remembered so Update can tell when the inventory hint state flips.
            _hintsOnInventory = _open && _tabs.selectedIndex == InventoryTab;
            _quit.hint = pad && !_hintsOnInventory ? Glyph(GameControls.MenuQuit, true, "Y") : "";
            _quitCancel.hint = pad ? Glyph(GameControls.MenuBack, true, "B") : Glyph(GameControls.MenuMap, false, "Esc");
            _quitConfirm.hint = pad ? Glyph(GameControls.MenuConfirm, true, "X") : "";
            _map?.UpdateHints(pad, pad ? "A" : "Enter", pad ? Glyph(GameControls.MenuBack, true, "B") : Glyph(GameControls.MenuMap, false, "Esc"));
        }

        private static string Glyph(InputAction action, bool pad, string fallback)
        {
            var glyph = InputGlyphs.For(action, pad);
            // An action without a bound glyph falls back to the default key text.
            return glyph.Length > 0 ? glyph : fallback;
        }
    }
}
