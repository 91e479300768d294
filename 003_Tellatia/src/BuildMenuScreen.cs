/*
 * Shows the local player's in-stock build pieces in a UI Toolkit menu, grouped by category, with a
 * details card for the piece under the pointer or focus. The menu binds to its named elements
 * lazily from Update, and binds again whenever the tree is detached from its panel.
 * PlayerController.BuildMenuRequested opens or closes it. While open, each frame checks whether it
 * should close and re-renders only when the encoded stock differs from what was last shown.
 * Choosing a piece hands it to the pawn's build selection and closes the menu. The menu is
 * registered with GameMenu for as long as it is open, and it frees the cursor during that time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{

    [RequireComponent(typeof(UIDocument))]
    public sealed class BuildMenuScreen : MonoBehaviour
    {
        private NebulaClient _client;
        private VisualElement _root;
        private VisualElement _panel;
        private VisualElement _list;
        private VisualElement _empty;
        private VisualElement _card;
        private Label _count;
        private Label _subtitle;
        private Label _text;
        private Label _size;
        private Label _have;
        private Label _power;
        private CapsLabel _title;
        private CapsButton _choose;
        private CapsButton _close;
        /// <summary>
        /// The piece currently described in the details card; Refresh redraws the card for it
        /// whenever the stock changes.
        /// </summary>
        private BuildPieceDefinition _shown;
        /// <summary>
        /// Encoded stock last rendered by Refresh; setting it to null forces the next Refresh to
        /// rebuild or update the rows.
        /// </summary>
        private string _stockShown;
        private bool _open;
        /// <summary>
        /// One entry per list row in sorted order, matching _scratch after Rebuild, so Refresh can
        /// detect a changed piece set by index.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Reused buffer that PiecesInStock fills, sorted before it is compared with _rows.
        /// </summary>
        private readonly List<BuildPieceDefinition> _scratch = new List<BuildPieceDefinition>();

        public bool IsOpen => _open;

        private void Awake()
        {
            // Non-client processes and processes started with the bot flag turn off both the
            // document and this component, so no UI is built or updated.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        private void OnEnable()
        {
            PlayerController.BuildMenuRequested += OnRequested;
            InputGlyphs.Changed += UpdateHints;
        }

        private void OnDisable()
        {
            PlayerController.BuildMenuRequested -= OnRequested;
            InputGlyphs.Changed -= UpdateHints;
            // Releases the GameMenu slot so a disabled screen does not keep gameplay blocked.
            if (_open) GameMenu.Close(this);
            _open = false;
        }

        private bool Bind()
        {
            var document = GetComponent<UIDocument>();
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == document.rootVisualElement?.Q("buildmenu")) return true;
            _root = document.rootVisualElement?.Q("buildmenu");
            if (_root == null) return false;
            _panel = _root.Q("buildmenu-panel");
            _list = _root.Q("buildmenu-list");
            _empty = _root.Q("buildmenu-empty");
            _card = _root.Q("buildmenu-card");
            _count = _root.Q<Label>("buildmenu-count");
            _title = _root.Q<CapsLabel>("buildmenu-title");
            _subtitle = _root.Q<Label>("buildmenu-subtitle");
            _text = _root.Q<Label>("buildmenu-text");
            _size = _root.Q<Label>("buildmenu-size");
            _have = _root.Q<Label>("buildmenu-have");
            _power = _root.Q<Label>("buildmenu-power");
            _choose = _root.Q<CapsButton>("buildmenu-choose");
            _close = _root.Q<CapsButton>("buildmenu-close");
            // Static copy is written into the tree on every bind, because a rebound tree may have
            // fresh elements.
            _root.Q<Label>("buildmenu-lede").text = "Pieces you carry, and pieces in crates inside this claim.";
            _root.Q<CapsLabel>("buildmenu-empty-title").text = "No build pieces";
            _root.Q<Label>("buildmenu-empty-text").text =
                "Craft collapsed pieces at a Fabricator from their blueprints. Carry them, or keep them in a crate inside your claim.";
            _choose.text = "Choose";
            _close.text = "Close";
            _choose.clicked += () => Choose(_shown);
            _close.clicked += Close;
            _list.Clear();
            _rows.Clear();
            // Cleared rows and a null stock key make the next Refresh rebuild the list from
            // scratch.
            _stockShown = null;
            UpdateHints();
            _root.AddToClassList("hv-motion-hidden");
            // A rebind resets the screen to its closed, hidden state and gives up any GameMenu
            // slot it held.
            if (_open) GameMenu.Close(this);
            _open = false;
            return true;
        }

        private void Update()
        {
            // Binding is retried every frame, even while closed, until the tree is found and
            // attached to a panel.
            if (_root == null || _root.panel == null)
                if (!Bind()) return;
            if (!_open) return;
            var pawn = LocalPawn();
            // The menu closes on its own once the pawn is gone, downed, seated, out of build mode,
            // or another overlay takes over.
            if (pawn == null || pawn.IsIncapacitated || pawn.IsSeated || !pawn.InBuildMode ||
                JoinScreen.IsVisible || DevConsole.IsOpen)
            {
                Close();
                return;
            }
            // The cursor is freed again each frame so other code that locks it cannot leave it
            // locked while the menu is open.
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            Refresh(pawn);
            if (!GameControls.Ready) return;
            // The build menu key, map and back all close the menu. The generic menu toggle closes
            // it only from keyboard or mouse, not from a gamepad.
            if ((GameControls.BuildMenu != null && GameControls.BuildMenu.WasPressedThisFrame()) ||
                GameControls.MenuMap.WasPressedThisFrame() || GameControls.MenuBack.WasPressedThisFrame() ||
                (GameControls.MenuToggle.WasPressedThisFrame() && !FromGamepad(GameControls.MenuToggle)))
                Close();
        }

        private static bool FromGamepad(UnityEngine.InputSystem.InputAction action) =>
            action.activeControl != null && action.activeControl.device is UnityEngine.InputSystem.Gamepad;

        private PlayerController LocalPawn()
        {
            // The client is cached on first success. Each later lookup still returns null if there
            // is no local player or it has no PlayerController.
            if (_client == null) _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            var identity = _client != null ? _client.LocalPlayer : null;
            return identity != null ? identity.GetComponent<PlayerController>() : null;
        }

        private void OnRequested(PlayerController pawn)
        {
            // Only requests from the locally owned, player-driven pawn toggle the menu.
            if (pawn == null || !pawn.IsOwner || pawn.Autopilot) return;
            if (_open) Close(); else Open(pawn);
        }

        public void Open(PlayerController pawn)
        {
            // Opening needs a bound tree, no blocking menu, and a granted GameMenu slot. On any
            // failure the call does nothing.
            if (_open || _root == null || GameMenu.BlocksGameplay || !GameMenu.TryOpen(this)) return;
            _open = true;
            // The stock key is reset so the Refresh below renders even if the stock has not
            // changed since the menu was last open.
            _stockShown = null;
            pawn.RequestBuildStock();
            Refresh(pawn);
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            UIMotion.Show(_root);
            UIMotion.Show(_panel, MotionEnter.Next);
            UIMotion.Stagger(_list);
            Row current = null;
            // Focus starts on the row of the pawn's current selection, or on the first row if that
            // piece is not listed.
            foreach (var row in _rows) if (row.Def == pawn.BuildSelection) current = row;
            if (current == null && _rows.Count > 0) current = _rows[0];
            if (current != null)
            {
                current.Element.Focus();
                ShowDetails(current.Def, pawn);
            }
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            GameMenu.Close(this);
            // Focus is dropped so a hidden row does not keep receiving navigation input.
            _root.panel?.focusController?.focusedElement?.Blur();
            UIMotion.Hide(_panel);
            UIMotion.Hide(_root, exit: MotionExit.Previous);
            var pawn = LocalPawn();
            // The cursor is relocked only when gameplay resumes directly, not when the console or
            // join screen still needs it.
            if (pawn != null && !pawn.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        }

        private void Choose(BuildPieceDefinition def)
        {
            var pawn = LocalPawn();
            // A null def arrives from the Choose button when nothing has been shown yet, and it is
            // ignored.
            if (!_open || pawn == null || def == null) return;
            pawn.SelectBuildPiece(def);
            Close();
        }

        private void Refresh(PlayerController pawn)
        {
            var stockKey = BuildStockCodec.Encode(pawn.BuildStock);
            // Frames where the encoded stock is unchanged skip all list and card work.
            if (stockKey == _stockShown) return;
            _stockShown = stockKey;
            pawn.PiecesInStock(_scratch);
            // Sorting is by GroupOrder first, then by Type within a group. For example, a Wall (1)
            // sorts after any Floor (0), and two Walls are ordered by Type.
            _scratch.Sort((a, b) => GroupOrder(a.Category) == GroupOrder(b.Category)
                ? a.Type.CompareTo(b.Type) : GroupOrder(a.Category).CompareTo(GroupOrder(b.Category)));
            var structureChanged = _scratch.Count != _rows.Count;
            // The rows are rebuilt only when the count differs or some position holds a different
            // def. Otherwise only the quantities below change.
            for (var i = 0; !structureChanged && i < _rows.Count; i++) structureChanged = _rows[i].Def != _scratch[i];
            if (structureChanged) Rebuild(pawn);
            foreach (var row in _rows) row.Element.quantity = pawn.StockOf(row.Def);
            _count.text = _rows.Count.ToString(CultureInfo.InvariantCulture);
            _empty.EnableInClassList("hv-motion-hidden", _rows.Count > 0);
            _card.EnableInClassList("hv-motion-hidden", _rows.Count == 0);
            _choose.SetEnabled(_rows.Count > 0);
            // The card follows the piece already shown, and falls back to the first row when
            // nothing has been shown yet.
            if (_shown != null) ShowDetails(_shown, pawn);
            else if (_rows.Count > 0) ShowDetails(_rows[0].Def, pawn);
        }

        private void Rebuild(PlayerController pawn)
        {
            _list.Clear();
            _rows.Clear();
            string group = null;
            foreach (var def in _scratch)
            {
                var name = CategoryName(def.Category);
                // Because the input is sorted, a header is added only when the category name
                // differs from the previous row's, so adjacent pieces with the same name share a
                // header.
                if (name != group)
                {
                    group = name;
                    _list.Add(new SectionHeader { text = name, align = SectionAlign.Left });
                }
                var cells = def.Cells;
                var row = new ItemRow
                {
                    title = def.DisplayName,
                    caption = string.Format(CultureInfo.InvariantCulture, "{0} \u00d7 {1} \u00d7 {2} m", cells.x, cells.y, cells.z),
                    category = ItemCategory.Component,
                    quantity = pawn.StockOf(def),
                    amount = def.Item != null ? ItemUnits.FormatVolume(def.Item.VolumeUnits) : "",
                    focusable = true
                };
                row.Add(Glyphs.Create("pack"));
                var capture = def;
                row.RegisterCallback<ClickEvent>(_ => Choose(capture));
                row.RegisterCallback<NavigationSubmitEvent>(_ => Choose(capture));
                // Hover and focus look up the pawn at event time rather than using the pawn passed
                // to Rebuild.
                row.RegisterCallback<PointerEnterEvent>(_ => ShowDetails(capture, LocalPawn()));
                row.RegisterCallback<FocusInEvent>(_ => ShowDetails(capture, LocalPawn()));
                _list.Add(row);
                _rows.Add(new Row { Def = def, Element = row });
            }
        }

        private void ShowDetails(BuildPieceDefinition def, PlayerController pawn)
        {
            if (def == null || pawn == null) return;
            _shown = def;
            // Only the described piece's row is marked selected. Every other row is cleared.
            foreach (var row in _rows) row.Element.selected = row.Def == def;
            var cells = def.Cells;
            _title.text = def.DisplayName;
            _subtitle.text = CategoryName(def.Category);
            _text.text = def.Item != null ? def.Item.Description : "";
            _size.text = string.Format(CultureInfo.InvariantCulture, "{0} \u00d7 {1} \u00d7 {2} m", cells.x, cells.y, cells.z);
            _have.text = pawn.StockOf(def).ToString(CultureInfo.InvariantCulture);
            // The Generator check comes first, so a piece flagged both ways reads as a power
            // source.
            _power.text = def.Has(BuildPieceFunction.Generator) ? "Powers pieces within 20 m"
                : def.Has(BuildPieceFunction.NeedsPower) ? "Needs a generator within 20 m" : "Not needed";
        }

        private sealed class Row
        {
            public BuildPieceDefinition Def;
            public ItemRow Element;
        }

        /// <summary>
        /// Sort key for list sections. Foundation and Floor share 0, and any category not listed
        /// sorts last with 6.
        /// </summary>
        public static int GroupOrder(BuildPieceCategory category) => category switch
        {
            BuildPieceCategory.Foundation or BuildPieceCategory.Floor => 0,
            BuildPieceCategory.Wall => 1,
            BuildPieceCategory.Roof => 2,
            BuildPieceCategory.Room => 3,
            BuildPieceCategory.Utility => 4,
            BuildPieceCategory.Storage => 5,
            _ => 6,
        };

        /// <summary>
        /// Section and subtitle text. Foundation and Floor share one name, and any category not
        /// listed is shown as "Utility".
        /// </summary>
        public static string CategoryName(BuildPieceCategory category) => category switch
        {
            BuildPieceCategory.Foundation or BuildPieceCategory.Floor => "Foundations and floors",
            BuildPieceCategory.Wall => "Walls and doors",
            BuildPieceCategory.Roof => "Roofs",
            BuildPieceCategory.Room => "Rooms",
            BuildPieceCategory.Storage => "Storage",
            BuildPieceCategory.Light => "Lights",
            _ => "Utility",
        };

        private void UpdateHints()
        {
            // Runs from OnEnable subscriptions before Bind may have found the button, and also
            // when glyphs change, so it waits for both the button and the controls.
            if (_close == null || !GameControls.Ready) return;
            _close.hint = InputGlyphs.For(GameControls.BuildMenu);
        }
    }

}
