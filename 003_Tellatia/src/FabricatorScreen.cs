/*
 * Runs the client-side crafting screen for one Fabricator at a time. It opens when the owning pawn
 * raises FabricatorOpened, binds lazily to the "fabricator" element of its UIDocument, and holds
 * GameMenu ownership while open. On each frame while open, Update closes the screen if the local
 * pawn has changed, cannot act, or has left use range; otherwise it refreshes the inventory page
 * and calls Refresh. Refresh lists the blueprints found in the machine's data storage, rebuilds
 * rows only when their signature changes, and sets the recipe card, refusal text and craft
 * buttons. Craft sends a request through the pawn and blocks further crafting until OnResult
 * clears the block or the timeout passes.
 */
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// The Fabricator's crafting screen: the blueprints the machine holds, the
    /// selected recipe's card, and the machine's storage next to your inventory.
    /// Crafting is requested from the pawn; the result comes back as a toast.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class FabricatorScreen : MonoBehaviour
    {
        /// <summary>
        /// Craft sets _busyUntil this many unscaled seconds ahead, so if no result ever arrives,
        /// the craft buttons come back after six seconds.
        /// </summary>
        public const float BusyTimeoutSeconds = 6f;
        /// <summary>
        /// Shown as a row's amount when its blueprint passes CraftRules.Check with the current
        /// storages; rows that fail get an empty string.
        /// </summary>
        public const string ReadyTag = "Ready";

        NebulaClient _client;
        VisualElement _root, _panel;
        VisualElement _recipes, _recipesEmpty, _card, _cardEmpty;
        CapsLabel _recipesEmptyTitle, _cardEmptyTitle;
        Label _recipesEmptyText, _cardEmptyText, _recipesCount, _status;
        CapsButton _close, _craft, _craftAll;
        ToastStack _toasts;
        InventoryPage _page;
        NetworkInventoryBackend _backend;
        RecipeCard _recipe;
        bool _open;
        /// <summary>
        /// Holds Time.frameCount from Open, so Update can skip input on exactly that frame.
        /// </summary>
        int _openedFrame = -1;   // the same-frame guard, see Update
        /// <summary>
        /// An empty string means nothing is selected; Select turns null into "", so Craft and
        /// Refresh can test Length without a null check.
        /// </summary>
        string _selected = "";

        // One row per blueprint in the list, keyed by its id.
        readonly Dictionary<string, ItemRow> _rows = new Dictionary<string, ItemRow>();

        Fabricator _fabricator;
        PlayerController _pawn;
        /// <summary>
        /// Compared against Time.unscaledTime; zero means not busy, and both Open and OnResult
        /// reset it to zero.
        /// </summary>
        float _busyUntil;

        // What the list was last built from, see RebuildList.
        string _shownList;

        /// <summary>
        /// Set by Refresh: zero when no blueprint is shown or CraftRules.Check refuses, otherwise
        /// CraftRules.MaxTimes. Craft All sends this value.
        /// </summary>
        int _maxTimes;

        public bool IsOpen => _open;

        /// <summary>
        /// Which Fabricator this table belongs to right now: <c>null</c> from the
        /// frame the player closes it until the next one opens.
        /// </summary>
        public Fabricator Fabricator => _fabricator;

        /// <summary>
        /// On a non-client runtime, or when the "nebula-bot" switch is on the command line, both
        /// the document and this component are disabled, so Update does not run.
        /// </summary>
        void Awake()
        {
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        /// <summary>
        /// The events are static on PlayerController, so every screen instance hears every pawn;
        /// OnOpened and OnResult filter down to the owning pawn.
        /// </summary>
        void OnEnable()
        {
            PlayerController.FabricatorOpened += OnOpened;
            PlayerController.CraftResultReceived += OnResult;
        }

        void OnDisable()
        {
            PlayerController.FabricatorOpened -= OnOpened;
            PlayerController.CraftResultReceived -= OnResult;
            // Only releases the menu lock; unlike Close, it sends no stop request and leaves _pawn
            // and _fabricator set.
            if (_open) GameMenu.Close(this);
            _open = false;
        }

        void OnDestroy()
        {
            // The backend is disposed here and also whenever Bind replaces it.
            _backend?.Dispose();
            _backend = null;
        }

        /// <summary>
        /// Returns false while the document has no "fabricator" element; Update and Open call it
        /// again until it succeeds.
        /// </summary>
        bool Bind()
        {
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == GetComponent<UIDocument>().rootVisualElement?.Q("fabricator")) return true;
            _root = GetComponent<UIDocument>().rootVisualElement?.Q("fabricator");
            if (_root == null) return false;

            _panel = _root.Q("fabricator-panel");
            _toasts = _root.Q<ToastStack>("fabricator-toasts");
            _close = _root.Q<CapsButton>("fabricator-close");
            _recipes = _root.Q("fabricator-recipes");
            _recipesEmpty = _root.Q("fabricator-recipes-empty");
            _recipesEmptyTitle = _root.Q<CapsLabel>("fabricator-recipes-empty-title");
            _recipesEmptyText = _root.Q<Label>("fabricator-recipes-empty-text");
            _recipesCount = _root.Q<Label>("fabricator-recipes-count");
            _card = _root.Q("fabricator-recipe");
            _cardEmpty = _root.Q("fabricator-recipe-empty");
            _cardEmptyTitle = _root.Q<CapsLabel>("fabricator-recipe-empty-title");
            _cardEmptyText = _root.Q<Label>("fabricator-recipe-empty-text");
            _status = _root.Q<Label>("fabricator-status");
            _craft = _root.Q<CapsButton>("fabricator-craft");
            _craftAll = _root.Q<CapsButton>("fabricator-craft-all");

            _root.Q<Label>("fabricator-lede").text =
                "Put a blueprint in Blueprints and what it needs in Input, then craft. " +
                "What you make comes out in Output.";
            _craft.text = "Craft";
            // Both handlers run on the button's held callback rather than on a click.
            _craft.held += () => Craft(1);
            // The lambda reads _maxTimes when the button fires, so it uses the value from the
            // latest Refresh, not the value at bind time.
            _craftAll.held += () => Craft(_maxTimes);
            _close.clicked += Close;

            _recipe = new RecipeCard(_root, "fabricator-recipe");

            // A rebind builds a new page around a new backend, so the old backend is disposed
            // first.
            _backend?.Dispose();
            _backend = new NetworkInventoryBackend();
            // The Fabricator's storage is pinned on the right.
            _page = new InventoryPage(_root.Q("fabricator-page"), _toasts, _backend)
            {
                PinnedRight = () => _backend.Fabricator,
            };

            // Cleared so a rebound document starts from an empty list.
            _recipes.Clear();
            _rows.Clear();
            // A null signature never matches, so the next Refresh always calls RebuildList.
            _shownList = null;

            // The screen starts hidden; Open shows it through UIMotion.
            _root.AddToClassList("hv-motion-hidden");
            // If the tree is rebound while the screen is open, the menu lock and the machine are
            // released, so the state starts closed.
            if (_open)
            {
                GameMenu.Close(this);
                if (_pawn != null) _pawn.RequestStopUsingFabricator();
                _pawn = null;
                _fabricator = null;
            }
            _open = false;
            return true;
        }

        PlayerController LocalPawn()
        {
            // Returns null until Update has picked up the client or when there is no local player.
            var local = _client != null ? _client.LocalPlayer : null;
            return local != null ? local.GetComponent<PlayerController>() : null;
        }

        void OnOpened(PlayerController pawn, Fabricator fabricator)
        {
            // Events from other players' pawns are ignored.
            if (pawn == null || !pawn.IsOwner || fabricator == null) return;
            Open(pawn, fabricator);
        }

        public void Open(PlayerController pawn, Fabricator fabricator)
        {
            // The screen binds on first use, or again when the bound root has been detached from
            // its panel.
            if ((_root == null || _root.panel == null) && !Bind()) return;
            // Opening again while open is a no-op, and so is opening while another screen owns
            // GameMenu.
            if (_open || !GameMenu.TryOpen(this)) return;

            _open = true;
            // Update compares against this frame to avoid closing on the same press that opened
            // the screen.
            _openedFrame = Time.frameCount;
            _pawn = pawn;
            _fabricator = fabricator;
            _busyUntil = 0f;
            _backend.Pawn = pawn;
            // Both the page and the list are invalidated, so the first Refresh shows this
            // machine's contents rather than the previous machine's.
            _page.Invalidate();
            _shownList = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UIMotion.Show(_root, MotionEnter.Fade);
            UIMotion.Show(_panel, MotionEnter.Scale);
            _root.panel?.focusController?.focusedElement?.Blur();
            Refresh();

            NebulaLog.Info($"[craft] opened Fabricator '{fabricator.FabricatorId}'");
        }

        public void Close()
        {
            // Safe to call twice: the second call returns here, so no second stop request is sent.
            if (!_open) return;
            _open = false;
            GameMenu.Close(this);
            _page.Deactivate();
            _root.panel?.focusController?.focusedElement?.Blur();
            UIMotion.Hide(_panel);
            UIMotion.Hide(_root, null, MotionExit.Fade);
            if (_pawn != null) _pawn.RequestStopUsingFabricator();

            var local = LocalPawn();
            // The cursor is relocked only for a local pawn that is not on autopilot, with no
            // console or join screen up.
            if (local != null && !local.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
                Cursor.lockState = CursorLockMode.Locked;
            _fabricator = null;
            _pawn = null;
        }

        void Update()
        {
            // While no tree is bound, Update retries Bind every frame and does nothing else until
            // it succeeds.
            if (_root == null || _root.panel == null)
            {
                if (!Bind()) return;
            }
            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            if (!_open) return;

            InputGlyphs.Poll();
            var local = LocalPawn();
            // Any one of these conditions closes the screen: the pawn is gone or has changed, it
            // is incapacitated or seated, the machine is cleared, an overlay is up, or the pawn is
            // out of use range.
            if (local == null || local != _pawn || local.IsIncapacitated || local.IsSeated
                || _fabricator == null || JoinScreen.IsVisible || DevConsole.IsOpen
                || !_fabricator.InUseRange(local))
            {
                Close();
                return;
            }
            // The cursor state is re-applied every frame so that other code cannot keep it locked
            // while the screen is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            _backend.Pawn = local;
            _page.Update(true);
            Refresh();

            // The press that opened the screen is still down this frame: don't let
            // it close the screen again right away.
            if (!GameControls.Ready || Time.frameCount == _openedFrame) return;

            bool typing = DragDropController.IsTyping(_root);
            if (GameControls.MenuToggle.WasPressedThisFrame()) { Close(); return; }
            // Map or back first blurs a focused text field; only after that, and only if the page
            // does not claim the press, does it close the screen.
            if (GameControls.MenuMap.WasPressedThisFrame() || GameControls.MenuBack.WasPressedThisFrame())
            {
                if (typing)
                {
                    _root.panel?.focusController?.focusedElement?.Blur();
                }
                else if (!_page.ConsumesBack)
                {
                    Close();
                }
            }
        }

        // ---------------------------------------------------------- table ---

        bool Bound => _pawn != null && !string.IsNullOrEmpty(_pawn.FabricatorInUse.Value)
                      && _fabricator != null && _pawn.FabricatorInUse.Value == _fabricator.FabricatorId;

        void Refresh()
        {
            if (_pawn == null) return;

            var data = _pawn.FabricatorStorage(FabricatorPart.Data);
            var input = _pawn.FabricatorStorage(FabricatorPart.Input);
            var output = _pawn.FabricatorStorage(FabricatorPart.Output);
            bool bound = Bound;

            var crafting = Crafting.Default;
            var here = new List<BlueprintDefinition>();
            // Only blueprints with at least one copy in the data storage are listed, in the order
            // of Crafting.Blueprints; an unbound pawn gets an empty list.
            if (bound && data != null)
                foreach (var recipe in crafting.Blueprints)
                    if (data.CountAll(recipe.Id) > 0) here.Add(recipe);

            // Example: bound, blueprints "a" and "c", input revision 4 and output revision 7 give
            // "b|a|c|4|7". A change in either revision rebuilds the list, so the Ready tags stay
            // current.
            var signature = new System.Text.StringBuilder(bound ? "b" : "u");
            foreach (var recipe in here) signature.Append('|').Append(recipe.Id);
            if (input != null) signature.Append('|').Append(input.Revision);
            if (output != null) signature.Append('|').Append(output.Revision);
            var shown = signature.ToString();
            if (shown != _shownList)
            {
                _shownList = shown;
                RebuildList(here, data, input, output, bound);
            }

            // Keep a selection while there is anything to make.
            if (here.Count > 0 && !here.Exists(b => b.Id == _selected)) _selected = here[0].Id;
            // With nothing to make, the selection is cleared; otherwise a missing selection falls
            // back to the first listed blueprint.
            if (here.Count == 0) _selected = "";
            foreach (var pair in _rows) pair.Value.selected = pair.Key == _selected;

            var blueprint = _selected.Length > 0 ? crafting.Blueprint(_selected) : null;
            bool ready = blueprint != null;
            _card.EnableInClassList("hv-motion-hidden", !ready);
            _cardEmpty.EnableInClassList("hv-motion-hidden", ready);
            if (!ready)
            {
                _cardEmptyTitle.text = bound ? "No blueprint selected" : "Connecting";
                // Two different answers: a machine that is bound but has nothing
                // selected, and no machine yet.
                _cardEmptyText.text = bound
                    ? "Choose a blueprint to see what it needs."
                    : "The Fabricator's storage appears in a moment.";
            }
            else _recipe.Show(blueprint, input, 1);

            var refusal = ready ? CraftRules.Check(blueprint, data, input, output) : CraftRefusal.None;
            // A refused blueprint gets zero, so Craft All sends nothing.
            _maxTimes = ready && refusal == CraftRefusal.None
                ? CraftRules.MaxTimes(blueprint, data, input, output) : 0;
            bool busy = Time.unscaledTime < _busyUntil;
            _status.text = CraftText.Refusal(refusal);
            _status.EnableInClassList("hv-motion-hidden", refusal == CraftRefusal.None);
            _craft.SetEnabled(ready && refusal == CraftRefusal.None && !busy);
            // The label never shows fewer than 2. For example, _maxTimes 5 gives a visible,
            // enabled button for 5, while 1 hides the button.
            _craftAll.text = CraftText.CraftAll(Mathf.Max(2, _maxTimes));
            _craftAll.EnableInClassList("hv-motion-hidden", _maxTimes < 2);
            _craftAll.SetEnabled(_maxTimes >= 2 && !busy);
        }

        /// <summary>
        /// Rows are kept in _rows by blueprint id and reused across rebuilds; only their Ready tag
        /// and position are updated.
        /// </summary>
        void RebuildList(List<BlueprintDefinition> here, ItemStorage data, ItemStorage input, ItemStorage output, bool bound)
        {
            var live = new HashSet<string>();
            for (int i = 0; i < here.Count; i++)
            {
                var recipe = here[i];
                live.Add(recipe.Id);

                if (!_rows.TryGetValue(recipe.Id, out var row))
                {
                    var product = recipe.Product;
                    row = new ItemRow
                    {
                        title = Crafting.NameOf(recipe),
                        caption = product != null ? InventoryPage.CategoryName(product.Category) : "Blueprint",
                        category = product != null ? product.Category : ItemCategory.Resource,
                    };
                    row.Add(Glyphs.Create(Glyphs.ForCategory(product != null ? product.Category : ItemCategory.Resource)));
                    // A local copy gives each row's handlers its own id to select.
                    var id = recipe.Id;
                    row.RegisterCallback<ClickEvent>(_ => Select(id));
                    row.RegisterCallback<NavigationSubmitEvent>(_ => Select(id));
                    // Focus also selects, so moving through the list with the keyboard or gamepad
                    // changes the card.
                    row.RegisterCallback<FocusInEvent>(_ => Select(id));
                    _rows[recipe.Id] = row;
                }

                row.amount = CraftRules.Check(recipe, data, input, output) == CraftRefusal.None ? ReadyTag : "";
                // The row is placed at index i only when it is somewhere else, so the visual order
                // follows here.
                if (_recipes.IndexOf(row) != i) _recipes.Insert(i, row);
            }
            // The keys are iterated over a copy because rows are removed from _rows inside the
            // loop.
            foreach (var id in new List<string>(_rows.Keys))
                if (!live.Contains(id))
                {
                    _rows[id].RemoveFromHierarchy();
                    _rows.Remove(id);
                }

            _recipesCount.text = here.Count.ToString(CultureInfo.InvariantCulture);
            _recipesEmpty.EnableInClassList("hv-motion-hidden", here.Count > 0);
            _recipesEmptyTitle.text = bound ? "No blueprints here" : "Connecting";
            _recipesEmptyText.text = bound
                ? "Drag a blueprint from your inventory's data storage into Blueprints."
                : "The Fabricator's storage appears in a moment.";
        }

        void Select(string blueprintId)
        {
            // Refresh runs right away, so the card and the selected row update on the same event.
            _selected = blueprintId ?? "";
            Refresh();
        }

        void Craft(int times)
        {
            // The request is dropped when there is no pawn, no selection, a non-positive count, or
            // a craft still pending.
            if (_pawn == null || _selected.Length == 0 || times <= 0 || Time.unscaledTime < _busyUntil) return;
            _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
            _pawn.RequestCraft(_selected, times);
            // Refresh runs at once, so both buttons turn disabled before any result arrives.
            Refresh();
        }

        void OnResult(PlayerController pawn, CraftResult result)
        {
            if (pawn == null || !pawn.IsOwner || result == null) return;
            // The busy block is cleared even when the screen is closed, so the next Open starts
            // free; toasts are shown only while the screen is open.
            _busyUntil = 0f;
            if (!_open) return;
            if (result.Ok)
                _toasts?.Push("Crafted", CraftText.Crafted(ItemCatalog.Default.NameOf(result.ProductId), result.Count), ToastKind.Success);
            else
                _toasts?.Push("Can't craft", CraftText.Refusal(result.Refusal), ToastKind.Danger);
            Refresh();
        }
    }
}
