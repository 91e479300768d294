/*
 * Builds and drives a two-column storage screen on a UI Toolkit tree. Each column (Panel) shows
 * one storage target, with one list section per compartment and kind, plus tabs for every target
 * the backend reports in reach. Update runs each active frame: at intervals it looks up nearby
 * targets again through RefreshTargets, then lets each panel redo only the sections whose storage
 * changed or finished loading, and it handles the drop and take-all hotkeys. A drag between
 * sections is judged by Evaluate and carried out by Drop; both ask Plan how much of each dragged
 * stack fits, and Drop hands the counts that fit to the backend's Move. The details pane follows
 * the dragged row, else the hovered row, else the focused row, else the last selected one, while
 * Open and Invalidate clear both columns and can ask for a given container on the right.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// Storage screen with two sides: usually your own items on the left and a container within
    /// reach on the right. Dragging between them is how items move.
    ///
    /// Each side has tabs along its top edge, one for every storage in reach. A drop onto
    /// storage without room for all of it moves as much as fits, and is refused when nothing
    /// fits.
    /// </summary>
    public sealed class InventoryPage
    {
        /// <summary>
        /// Fallback captions for a section whose compartment title is empty. Data sections get the
        /// second one and volume sections the first.
        /// </summary>
        public const string VolumeSectionTitle = "Items";
        public const string DataSectionTitle = "Data storage";
        public const string NoContainerTitle = "No container nearby";
        public const string NearbyTitle = "Nearby";
        /// <summary>
        /// Body text of the column-level empty state built in the Panel constructor, which is shown
        /// while a column has no target.
        /// </summary>
        public const string NoContainerText = "Stand within 4 m of a crate or an item pouch to move items to and from it.";
        public const string NothingCarriedTitle = "Nothing carried";
        public const string EmptyTitle = "Empty";
        public const string EmptyText = "Drag items here.";
        public const string NoDataTitle = "No data";
        public const string NoDataText = "Data items, such as blueprints, go here.";
        public const string NoMatchesTitle = "No matches";
        public const string NoMatchesText = "Try another search or filter.";
        public const string LoadingTitle = "Loading";
        public const string LoadingText = "The contents appear in a moment.";
        /// <summary>
        /// Refusal that Evaluate returns while the target side has not finished loading its
        /// contents.
        /// </summary>
        public const string LoadingDropText = "Still loading. Try again in a moment.";
        // Shown while the container is not loaded. Never a number; "0" would read as empty.
        public const string LoadingReadout = "—";
        public const string SearchPlaceholder = "Search";
        public const string ShowCaption = "Show";
        public const string SortCaption = "Sort";
        public const string DropOnGroundText = "Drop on the ground";
        /// <summary>
        /// Filter captions. Index i here pairs with FilterCategories[i], so the two arrays must
        /// keep the same order and length.
        /// </summary>
        public static readonly string[] FilterOptions =
            { "All", "Resources", "Components", "Consumables", "Equipment", "Tools" };
        /// <summary>
        /// The cycle button's index is clamped into this array and written to the query's Category.
        /// Index 0, shown as "All", maps to ItemCategory.None.
        /// </summary>
        public static readonly ItemCategory[] FilterCategories =
        {
            ItemCategory.None, ItemCategory.Resource, ItemCategory.Component,
            ItemCategory.Consumable, ItemCategory.Equipment, ItemCategory.Tool,
        };

        /// <summary>
        /// Sort captions. The chosen index is cast straight to ItemSortKey, so this order must
        /// match that enum's values. Data lists use the same keys but call the third one Size.
        /// </summary>
        public static readonly string[] VolumeSortOptions = { "Name", "Count", "Volume" };
        public static readonly string[] DataSortOptions = { "Name", "Count", "Size" };
        public const string CountLabel = "Count";
        public const string VolumeEachLabel = "Volume each";
        public const string VolumeTotalLabel = "Total volume";
        public const string SizeEachLabel = "Size each";
        public const string SizeTotalLabel = "Total size";
        // The category a data item is filed under, since it has no gear slot.
        public const string DataCategory = "Data";
        /// <summary>
        /// Hint labels. UpdateHints pairs each one with a key name that differs between keyboard
        /// and gamepad.
        /// </summary>
        public const string TransferHint = "Transfer";
        public const string DropHint = "Drop";
        public const string MoveHint = "Move";
        public const string HalfHint = "Half";
        public const string OneHint = "One";
        // The two actions. Place uses the shown item and is hidden when the item has no use;
        // Take all moves the open container's contents to the player.
        public const string PlaceButton = "Place";
        public const string TakeAllButton = "Take all";
        /// <summary>
        /// USS class added to each panel's Take all button.
        /// </summary>
        public const string PanelActionUssClassName = "hv-panel__action";
        // How long a container asked for with Open is waited for before the sides settle.
        public const float OpenWaitSeconds = 2f;
        /// <summary>
        /// Refusal given for any drag from or into a read-only compartment, and for dropping such
        /// items on the ground.
        /// </summary>
        public const string WornDropText = "Use Equip on an item to wear it, and Unequip to take it off.";
        /// <summary>
        /// Class that RebuildTabs and SyncTabsEnabledOnly toggle on a tab strip when none of its
        /// tabs is enabled, or when the strip is pinned.
        /// </summary>
        public const string IdleTabsUssClassName = "hv-inventory__tabs--idle";
        // How often the containers in reach are looked up again.
        public const float NearbyRefreshSeconds = 0.25f;

        readonly VisualElement _root;
        readonly ToastStack _toasts;

        /// <summary>
        /// The two columns. The constructor links them through Other, so each one can check what
        /// the opposite one shows.
        /// </summary>
        readonly Panel _left;
        readonly Panel _right;

        readonly VisualElement _details;
        readonly VisualElement _detailsEmpty;
        readonly VisualElement _detailsIcon;
        readonly CapsButton _place;
        readonly CapsLabel _detailsTitle;
        readonly CapsLabel _detailsEachLabel;
        readonly CapsLabel _detailsTotalLabel;
        readonly Label _detailsSubtitle;
        readonly Label _detailsText;
        readonly Label _detailsCount;
        readonly Label _detailsEach;
        readonly Label _detailsTotal;
        readonly Label _detailsWhere;
        readonly InputHint _hintTransfer;
        readonly InputHint _hintDrop;
        readonly InputHint _hintPickUp;
        readonly InputHint _hintHalf;
        readonly InputHint _hintOne;

        /// <summary>
        /// Set only through Backend, which also moves the Notice subscription.
        /// </summary>
        IInventoryBackend _backend;
        /// <summary>
        /// Unscaled time after which Update calls RefreshTargets again. StartOver sets it to zero
        /// so the next active Update looks targets up at once.
        /// </summary>
        float _nextRefresh;
        /// <summary>
        /// Value passed to the last Update. It lets Deactivate run once, when the screen turns
        /// inactive, rather than on every inactive frame.
        /// </summary>
        bool _active;
        /// <summary>
        /// Row under the pointer, kept by OnRowHover. DropHovered and RefreshDetails prefer it over
        /// the focused row.
        /// </summary>
        Row _hovered;
        /// <summary>
        /// Row currently shown in the details pane, along with the use its Place button would
        /// request. The Place click handler reads both at click time.
        /// </summary>
        Row _detailsRow;
        ItemUseKind _detailsUse;
        /// <summary>
        /// Item id, metadata, count and location joined together. ShowDetails skips redrawing when
        /// the same row yields the same key.
        /// </summary>
        string _detailsKey;

        /// <summary>
        /// Input mode the hints were last drawn for. UpdateHints rewrites them only on the first
        /// call and when the mode flips.
        /// </summary>
        bool _hintsOnPad;
        bool _hintsInitialized;

        // The container (or its key) the right side should open onto, and until when it is
        // waited for. See Wanted and OpenWaitSeconds.
        object _openOn;
        float _openOnUntil;

        // When set, the right side always shows this container and offers no tabs.
        System.Func<InventoryTarget> _pinnedRight;

        /// <summary>
        /// Raised by the Place button with the item id, metadata and use kind. It is static, so
        /// every page shares the same subscribers.
        /// </summary>
        public static event System.Action<string, string, ItemUseKind> UseRequested;
        /// <summary>
        /// Clears the subscribers at subsystem registration, so play sessions started without a
        /// domain reload begin with no leftover handlers.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { UseRequested = null; }

        /// <summary>
        /// The player first, then the nearby targets, in tab order. Both panels' tabs and
        /// OnTabHovered index into this list.
        /// </summary>
        readonly System.Collections.Generic.List<InventoryTarget> _targets = new System.Collections.Generic.List<InventoryTarget>();
        /// <summary>
        /// Filled by the backend's GetNearby on each refresh, then stripped of the pinned
        /// container.
        /// </summary>
        readonly System.Collections.Generic.List<InventoryTarget> _nearby = new System.Collections.Generic.List<InventoryTarget>();
        /// <summary>
        /// Scratch lists shared by Plan and Drop: one request per dragged row entry and, parallel
        /// to it, how many of each request fit.
        /// </summary>
        readonly System.Collections.Generic.List<ItemStack> _requests = new System.Collections.Generic.List<ItemStack>();
        readonly System.Collections.Generic.List<int> _fits = new System.Collections.Generic.List<int>();
        // The frame a drag last ended on, so the press that ended it is not handled twice.
        int _busyEndedFrame = -10;
        /// <summary>
        /// Written by Plan through PlanAll's out parameter. RefusalText reads it afterwards, so a
        /// refusal must be worded from the Plan call just made.
        /// </summary>
        string _planShortItem = "";
        /// <summary>
        /// Frame of the last StartOver. Update ignores the hotkeys on that frame, so a key press
        /// read in the same frame as a reset does not also drop or take items.
        /// </summary>
        int _openedFrame = -10;
        /// <summary>
        /// Key label for the Take all buttons. UpdateHints replaces it with the bound control's
        /// glyph, or with "R"/"LT" as fallbacks.
        /// </summary>
        string _takeAllKey = "R";

        /// <summary>
        /// Order matters here. The drag controller and the ground drop target attach to the root
        /// first, then both panels are built and linked, then the details pane starts empty through
        /// ShowDetails(null). The backend is set last, because setting it calls Invalidate, which
        /// needs both panels.
        /// </summary>
        public InventoryPage(VisualElement root, ToastStack toasts, IInventoryBackend backend = null)
        {
            _root = root;
            _toasts = toasts;

            // A quick transfer sends a row to the other side's matching section. A rejected one
            // becomes a danger toast built from the result's message.
            Controller = DragDropController.Attach(root);
            Controller.quickTransferTarget = QuickTransferTarget;
            Controller.quickTransferRejected += (payload, target, result) =>
                Toast("Can't move item", ItemNotices.Sentence(result.message), ToastKind.Danger);
            // Record the frame a drag ended, so ConsumesBack still claims Back on that frame and
            // the next.
            Controller.cancelled += _ => _busyEndedFrame = Time.frameCount;
            Controller.dropped += (_, __, ___) => _busyEndedFrame = Time.frameCount;
            // The details pane is redrawn whenever the selection changes and when a drag starts.
            Controller.selectionChanged += () => RefreshDetails(selectionChanged: true);

            Controller.started += _ => RefreshDetails(selectionChanged: false);
            // The whole root is a world drop target, so a drag released outside every section is
            // judged by EvaluateGround and carried out by DropOnGround.
            root.AddManipulator(new DropTarget(EvaluateGround, DropOnGround) { isWorld = true });

            _left = new Panel(this, root.Q("inv-left"), root.Q<SideTabs>("inv-left-tabs"));
            _right = new Panel(this, root.Q("inv-right"), root.Q<SideTabs>("inv-right-tabs"));
            _left.Other = _right;
            _right.Other = _left;
            root.Q(null, "hv-inventory__details")?.AddToClassList("hv-drop-block");

            _details = root.Q("inv-details");
            _detailsEmpty = root.Q("inv-details-empty");
            _detailsIcon = root.Q("inv-details-icon");
            _detailsTitle = root.Q<CapsLabel>("inv-details-title");
            _detailsSubtitle = root.Q<Label>("inv-details-subtitle");
            _detailsText = root.Q<Label>("inv-details-text");
            _detailsCount = root.Q<Label>("inv-details-count");
            _detailsEach = root.Q<Label>("inv-details-each");
            _detailsTotal = root.Q<Label>("inv-details-total");
            _detailsWhere = root.Q<Label>("inv-details-where");
            _detailsEachLabel = root.Q<CapsLabel>("inv-details-each-label");
            _detailsTotalLabel = root.Q<CapsLabel>("inv-details-total-label");

            // The Place button is optional in the layout, so every use of it is null-checked.
            _place = root.Q<CapsButton>("inv-details-place");
            if (_place != null)
            {
                _place.text = PlaceButton;
                // Reads _detailsRow and _detailsUse when clicked, so it acts on whatever
                // ShowDetails last displayed.
                _place.clicked += () =>
                {
                    if (_detailsRow != null && _detailsUse != ItemUseKind.None)
                        UseRequested?.Invoke(_detailsRow.ItemId, _detailsRow.Metadata, _detailsUse);
                };
            }

            _hintTransfer = root.Q<InputHint>("inv-hint-transfer");
            _hintDrop = root.Q<InputHint>("inv-hint-drop");
            _hintPickUp = root.Q<InputHint>("inv-hint-pickup");
            _hintHalf = root.Q<InputHint>("inv-hint-half");
            _hintOne = root.Q<InputHint>("inv-hint-one");
            ShowDetails(null);

            // Assigning Backend runs Invalidate, which fills both columns.
            if (backend != null)
                Backend = backend;
        }

        // A drag or text entry currently owns Back/cancel.
        public bool ConsumesBack => Controller.state == DragState.Pending || Controller.state == DragState.Carrying
            || Time.frameCount - _busyEndedFrame <= 1 || DragDropController.IsTyping(_root);
        /// <summary>
        /// The page owns the face buttons while carrying an item, or while keyboard focus sits on
        /// an element inside this root.
        /// </summary>
        public bool OwnsFaceButtons => Controller.state == DragState.Carrying
            || _root.panel?.focusController?.focusedElement is VisualElement focused && _root.Contains(focused);

        public DragDropController Controller { get; }

        /// <summary>
        /// Swapping backends moves the Notice handler from the old backend to the new one and
        /// starts over. Assigning the instance already held does nothing.
        /// </summary>
        public IInventoryBackend Backend
        {
            get => _backend;
            set
            {
                if (ReferenceEquals(_backend, value)) return;
                if (_backend != null) _backend.Notice -= Toast;
                _backend = value;
                if (_backend != null) _backend.Notice += Toast;
                Invalidate();
            }
        }

        /// <summary>
        /// A function rather than a value, so each RefreshTargets asks again and notices when the
        /// pinned container changes. Setting it starts over.
        /// </summary>
        public System.Func<InventoryTarget> PinnedRight
        {
            get => _pinnedRight;
            set { _pinnedRight = value; Invalidate(); }
        }

        public InventoryTarget LeftTarget => _left.Target;
        public InventoryTarget RightTarget => _right.Target;
        public System.Collections.Generic.IReadOnlyList<InventoryTarget> Targets => _targets;

        /// <summary>
        /// Resets both columns and drops any pending Open request.
        /// </summary>
        public void Invalidate() => StartOver(null);

        // Open the right side onto this container, or the container with this key, once it is
        // in reach; it is waited for up to OpenWaitSeconds.
        public void Open(object key) => StartOver(key);

        /// <summary>
        /// Both columns are cleared before RefreshTargets(reset: true). Neither keeps its old
        /// target, because reset makes the rebuild choose targets from scratch instead of keeping
        /// what was shown.
        /// </summary>
        void StartOver(object openOn)
        {
            _openOn = openOn;
            // The Open wait starts now. With openOn null, the deadline is never consulted.
            _openOnUntil = Time.unscaledTime + OpenWaitSeconds;
            _openedFrame = Time.frameCount;
            // So the next Update looks the containers up again right away.
            _nextRefresh = 0f;
            _left.Show(null);
            _right.Show(null);
            RefreshTargets(reset: true);
        }

        // Whatever was asked for, once there is anything to ask about. It stays wanted until
        // the wait runs out, because a storage's list arrives a second or two after its
        // address does.
        InventoryTarget Wanted()
        {
            if (_openOn == null) return null;
            // Past the deadline the request is dropped for good, so a container that comes into
            // reach later does not open by itself.
            if (Time.unscaledTime > _openOnUntil) { _openOn = null; return null; }
            foreach (InventoryTarget target in _nearby)
                if (ReferenceEquals(target, _openOn) || Equals(target.Key, _openOn)) return target;
            return null;
        }

        // Called once a frame while the screen is shown.
        public void Update(bool active)
        {
            // Deactivate runs only on the change to inactive.
            if (active != _active)
            {
                _active = active;
                if (!active) Deactivate();
            }
            if (!active || _backend == null) return;

            // Targets are looked up at most every NearbyRefreshSeconds. Between lookups, only
            // sections flagged by their storage or by a finished load are redone.
            if (Time.unscaledTime >= _nextRefresh) RefreshTargets(reset: false);
            _left.ApplyChanges();
            _right.ApplyChanges();
            UpdateHints();

            // Hotkeys are skipped on the frame of a reset and while typing, so letters typed into
            // a search field do not drop or take items. Drop wins when both keys are pressed in
            // one frame.
            if (GameControls.Ready && Time.frameCount != _openedFrame && !DragDropController.IsTyping(_root))
            {
                if (GameControls.MenuDrop.WasPressedThisFrame()) DropHovered();
                else if (GameControls.MenuTakeAll.WasPressedThisFrame()) TakeAll();
            }
        }

        /// <summary>
        /// Cancels any drag in progress, clears the world highlight and forgets the hovered row, so
        /// nothing from this visit carries over to the next.
        /// </summary>
        public void Deactivate()
        {
            _active = false;
            if (Controller.state != DragState.Idle) Controller.Cancel();
            _backend?.Highlight(null);
            _hovered = null;
        }

        // Works out which containers are to hand and, whenever that set changes, rebuilds the
        // tabs. The player comes first; everything else is whatever was found within reach.
        void RefreshTargets(bool reset)
        {
            // The next lookup is scheduled first, so it waits its interval even when there is no
            // backend.
            _nextRefresh = Time.unscaledTime + NearbyRefreshSeconds;
            if (_backend == null) return;

            _backend.GetNearby(_nearby);
            InventoryTarget player = _backend.Player;
            InventoryTarget pinnedRight = _pinnedRight?.Invoke();
            if (pinnedRight != null)
                _nearby.Remove(pinnedRight); // The pinned container gets no tab of its own.
            // A pinned container that is not already on the right forces a full rebuild.
            if (!ReferenceEquals(pinnedRight, _right.Target) && pinnedRight != null)
                reset = true;
            // While a container is pinned, Open requests are not consulted.
            InventoryTarget wanted = pinnedRight != null ? null : Wanted();

            // The tabs are rebuilt only when forced, when the target count differs, when a wanted
            // container is not on the right yet, or when any slot differs by reference from the
            // player-then-nearby order. For example, with _targets [player, crateA], crate B comes
            // into reach: 2 differs from 1 + 2, so the tabs are rebuilt.
            bool changed = reset || _targets.Count != _nearby.Count + (player != null ? 1 : 0)
                || (wanted != null && !ReferenceEquals(wanted, _right.Target));
            // i walks _targets in step with the player and then _nearby. The count check above
            // keeps it in range.
            int i = 0;
            if (!changed && player != null) changed = !ReferenceEquals(_targets[i++], player);
            for (int n = 0; !changed && n < _nearby.Count; n++) changed = !ReferenceEquals(_targets[i++], _nearby[n]);
            if (!changed) return;

            _targets.Clear();
            if (player != null) _targets.Add(player);
            _targets.AddRange(_nearby);

            // With a pin, the left keeps its target if that target is still listed and this is not
            // a reset; otherwise it takes the player, else the first nearby target. The right
            // always shows the pin.
            if (pinnedRight != null)
            {
                InventoryTarget left = _targets.Contains(_left.Target) && !reset
                    ? _left.Target
                    : (player ?? (_nearby.Count > 0 ? _nearby[0] : null));
                _left.Show(left);
                _right.Show(pinnedRight);
                _left.RebuildTabs();
                _right.RebuildTabs();
                return;
            }

            // What is already on screen wins, so walking away from one storage lands on the
            // next one in reach rather than jumping back to the player.
            InventoryTarget lastLeft = _targets.Contains(_left.Target) && !reset ? _left.Target : player;
            // The right keeps its target only when that target is still listed, this is not a
            // reset, and it differs from the left.
            InventoryTarget lastRight = _targets.Contains(_right.Target) && !reset && !ReferenceEquals(_right.Target, lastLeft) ? _right.Target : null;

            if (wanted != null)
            {
                // Asked for once and met; from here on the right side follows what is in reach.
                _openOn = null;
                lastRight = wanted;
                // If the wanted container was about to sit on the left, or the left had nothing,
                // the left falls back to the player so the wanted one can show on the right.
                if (ReferenceEquals(lastLeft, wanted) || lastLeft == null) lastLeft = player;
            }

            // Otherwise the right takes the first nearby container that is not on the left, or
            // stays empty when there is none. For example, with the player on the left and _nearby
            // [crateA, crateB], the right shows crateA.
            if (lastRight == null)
                foreach (InventoryTarget t in _nearby)
                    if (!ReferenceEquals(t, lastLeft)) { lastRight = t; break; }
            // With no player, the left takes the first nearby target that is not on the right.
            if (lastLeft == null)
                lastLeft = _nearby.Find(t => !ReferenceEquals(t, lastRight));

            // Show returns early for an unchanged target, so only columns whose target actually
            // changed lose their sections. The tabs are always rebuilt.
            _left.Show(lastLeft);
            _right.Show(lastRight);
            _left.RebuildTabs();
            _right.RebuildTabs();
        }

        /// <summary>
        /// Backend notices and drop refusals land here. With no toast stack they are not shown.
        /// </summary>
        void Toast(string title, string text, ToastKind kind) => _toasts?.Push(title, text, kind);

        // A quick transfer sends a row to the matching section on the other side.
        DropTarget QuickTransferTarget(DragSource source)
        {
            Row row = source?.item as Row;
            if (row == null) return null;
            return row.Section.Panel.Other.SectionFor(row.Section.Kind)?.Target;
        }

        /// <summary>
        /// The checks run in order: the drag came from a row, the source and target storages
        /// differ, neither compartment is read-only, the target is loaded, and then Plan. For
        /// example, dragging 10 ore where 4 fit gives AcceptPartial(4), and where none fit gives a
        /// refusal worded by RefusalText.
        /// </summary>
        DropResult Evaluate(Section to, DragPayload payload)
        {
            Section from = SourceOf(payload);
            if (from == null) return DropResult.None;
            // Dropping onto the storage the drag came from is neither accepted nor refused.
            if (ReferenceEquals(from.Storage, to.Storage)) return DropResult.None;
            if (from.Panel.Target.IsReadOnly(from.Compartment) || to.Panel.Target.IsReadOnly(to.Compartment))
                return DropResult.Reject(WornDropText);
            if (!to.Panel.Target.Loaded) return DropResult.Reject(LoadingDropText);
            ItemTransfer plan = Plan(from, to, payload);
            if (plan.Moved <= 0) return DropResult.Reject(RefusalText(to, plan));
            if (plan.Moved < plan.Requested) return DropResult.AcceptPartial(plan.Moved, null);
            return DropResult.Accept(null);
        }

        // One compartment's list of one kind: its scrollable body (which doubles as the drop
        // zone) and its search, filter, and sort bar.
        sealed class Section : System.IDisposable
        {
            public readonly Panel Panel;
            public readonly int Compartment;
            public readonly ItemListKind Kind;
            public readonly ItemStorage Storage;
            public readonly VisualElement Root;
            public readonly DropTarget Target;

            readonly Label _readout;
            readonly StatBar _bar;
            readonly SearchField _search;
            readonly CycleButton _filter;
            readonly CycleButton _sort;
            readonly CapsButton _direction;
            readonly VisualElement _directionGlyph;
            readonly VisualElement _list;
            readonly VisualElement _empty;
            readonly CapsLabel _emptyTitle;
            readonly Label _emptyText;

            /// <summary>
            /// Loaded state as of the last Refresh. LoadedChanged lets ApplyChanges redo the list
            /// once loading finishes, even if Changed never fires.
            /// </summary>
            bool _shownLoaded = true;
            public bool LoadedChanged => Panel.Target.Loaded != _shownLoaded;
            ItemListQuery _query = ItemListQuery.Default;

            readonly System.Collections.Generic.Dictionary<(string, string), Row> _rows = new System.Collections.Generic.Dictionary<(string, string), Row>();
            readonly System.Collections.Generic.List<ItemStack> _shown = new System.Collections.Generic.List<ItemStack>();
            readonly System.Collections.Generic.List<(string, string)> _gone = new System.Collections.Generic.List<(string, string)>();

            public Section(Panel panel, int compartment, ItemListKind kind)
            {
                Panel = panel;
                Compartment = compartment;
                Kind = kind;
                // Storage may be null. Refresh then returns right after clearing Dirty, no Changed
                // handler is attached, and the rows' counts read as zero.
                Storage = panel.Target.Compartment(compartment);
                Root = new VisualElement();
                Root.AddToClassList("hv-inventory-section");
                Root.EnableInClassList("hv-inventory-section--data", kind == ItemListKind.Data);

                var header = new VisualElement();
                header.AddToClassList("hv-inventory-section__header");
                string title = panel.Target.TitleOf(compartment);
                // The compartment's own title wins, and the section kind's fallback is used only
                // when that title is empty.
                var caption = new CapsLabel(title.Length > 0 ? title : (kind == ItemListKind.Data ? DataSectionTitle : VolumeSectionTitle));
                caption.AddToClassList("hv-label");
                caption.AddToClassList("hv-text--secondary");
                header.Add(caption);
                _readout = new Label();
                _readout.AddToClassList("hv-inventory-section__readout");
                header.Add(_readout);
                Root.Add(header);

                _bar = new StatBar { readout = BarReadout.Fraction };
                _bar.AddToClassList("hv-bar--bare");
                Root.Add(_bar);

                var toolbar = new VisualElement();
                toolbar.AddToClassList("hv-toolbar");
                toolbar.AddToClassList("hv-inventory-section__toolbar");
                _search = new SearchField();
                _search.textEdition.placeholder = SearchPlaceholder;
                // Each toolbar control edits _query and redraws at once, without animation.
                _search.RegisterValueChangedCallback(evt => { _query.Search = evt.newValue ?? ""; Refresh(false); });
                toolbar.Add(_search);
                if (kind == ItemListKind.Volume)
                {
                    _filter = new CycleButton { caption = ShowCaption };
                    _filter.SetOptions(FilterOptions);
                    // The index is clamped, so any option past the array's end maps to its last
                    // category.
                    _filter.changed += i => { _query.Category = FilterCategories[Mathf.Clamp(i, 0, FilterCategories.Length - 1)]; Refresh(false); };
                    toolbar.Add(_filter);
                }
                _sort = new CycleButton { caption = SortCaption };
                _sort.SetOptions(kind == ItemListKind.Data ? DataSortOptions : VolumeSortOptions);
                // Changing the sort key resets the direction to that key's default. The direction
                // button then flips it.
                _sort.changed += i => { _query.Sort = (ItemSortKey)i; _query.Descending = ItemListQuery.DefaultDescending(_query.Sort); Refresh(false); };
                toolbar.Add(_sort);
                _direction = new CapsButton();
                _direction.AddToClassList("hv-button");
                _direction.AddToClassList("hv-button--small");
                _direction.AddToClassList("hv-button--icon");
                _directionGlyph = Glyphs.Create("chevron");
                _direction.Add(_directionGlyph);
                _direction.clicked += () => { _query.Descending = !_query.Descending; Refresh(false); };
                toolbar.Add(_direction);
                Root.Add(toolbar);

                var scroll = new SmoothScrollView(ScrollViewMode.Vertical);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
                scroll.AddToClassList("hv-scroll");
                scroll.AddToClassList("hv-inventory-section__scroll");
                _list = new VisualElement();
                _list.AddToClassList("hv-item-list");
                scroll.Add(_list);

                _empty = new VisualElement { focusable = true };
                _empty.AddToClassList("hv-empty");
                _empty.AddToClassList("hv-empty--inline");
                _emptyTitle = new CapsLabel();
                _emptyTitle.AddToClassList("hv-empty__title");
                _empty.Add(_emptyTitle);
                _emptyText = new Label();
                _emptyText.AddToClassList("hv-empty__text");
                _empty.Add(_emptyText);
                scroll.Add(_empty);
                Root.Add(scroll);

                // The section root is the drop zone. Both callbacks route back to the page, which
                // does the planning and moving.
                Target = new DropTarget(p => Panel.Page.Evaluate(this, p), (p, r) => Panel.Page.Drop(this, p, r));
                Root.AddManipulator(Target);

                // Subscribed here and removed in Dispose. Panel.Show disposes each old section
                // before discarding it, so its storage stops calling into it.
                if (Storage != null) Storage.Changed += OnChanged;
            }

            public void Dispose()
            {
                if (Storage != null) Storage.Changed -= OnChanged;
            }

            /// <summary>
            /// Only sets a flag. The list is redone in ApplyChanges, so several changes within one
            /// frame cost one refresh.
            /// </summary>
            void OnChanged(ItemStorage _) => Dirty = true;

            // Set when the storage changes; the list is redone on the next ApplyChanges.
            public bool Dirty;

            /// <summary>
            /// Null ids and metadata are looked up as empty strings.
            /// </summary>
            public Row RowFor(string itemId, string metadata) =>
                _rows.TryGetValue((itemId ?? "", metadata ?? ""), out Row row) ? row : null;

            /// <summary>
            /// Rebuilds the visible stacks through ItemListing.Build and reuses the row element of
            /// any stack still shown. It then updates the readout, the bar, the direction glyph and
            /// the empty state, and finally the page's details pane.
            /// </summary>
            public void Refresh(bool animate)
            {
                Dirty = false;
                if (Storage == null) return;
                bool loaded = _shownLoaded = Panel.Target.Loaded;
                ItemCatalog catalog = ItemCatalog.Default;
                ItemListing.Build(Storage, Kind, _query, catalog, _shown);

                // Drop rows whose stack is gone, update the rest, add anything new, and put
                // each row at its place in the order.
                _gone.Clear();
                // Each existing row is checked against the new stacks by a linear scan. Rows
                // missing from the new result are collected first and removed afterwards, because
                // the dictionary cannot change while it is being enumerated.
                foreach (var pair in _rows)
                {
                    bool present = false;
                    foreach (ItemStack stack in _shown)
                        if (stack.ItemId == pair.Key.Item1 && stack.Metadata == pair.Key.Item2) { present = true; break; }
                    if (!present) _gone.Add(pair.Key);
                }
                foreach (var key in _gone)
                {
                    _rows[key].Element.RemoveFromHierarchy();
                    _rows.Remove(key);
                }

                for (int i = 0; i < _shown.Count; i++)
                {
                    ItemStack stack = _shown[i];
                    var key = (stack.ItemId, stack.Metadata);
                    bool isNew = false;
                    if (!_rows.TryGetValue(key, out Row row))
                    {
                        // The quantity is read after the row exists, so a new row's previous count
                        // is whatever a fresh ItemRow starts with.
                        row = new Row(this, stack.ItemId, stack.Metadata);
                        _rows[key] = row;
                        isNew = true;
                    }
                    int previous = row.Element.quantity;
                    row.Update(stack.Count, ItemListing.SizeOf(stack, Kind, catalog));
                    // Inserting at i places the element at its slot in the sorted order, so after
                    // the loop the list order matches _shown.
                    if (_list.IndexOf(row.Element) != i) _list.Insert(i, row.Element);
                    // Only with animate: new rows play the added motion, and existing rows whose
                    // count changed from a positive value tween the number, for example from 3 to
                    // 7.
                    if (animate && isNew) UIMotion.ItemAdded(row.Element);
                    else if (animate && stack.Count != previous && previous > 0)
                        UIMotion.TweenNumber(row.Element.quantityLabel, previous, stack.Count, null);
                }

                bool data = Kind == ItemListKind.Data;
                long used = data ? Storage.UsedData : Storage.UsedVolume;
                long capacity = data ? Storage.DataCapacity : Storage.VolumeCapacity;
                // While the storage is not loaded, the readout shows the dash rather than a
                // fraction.
                _readout.text = !loaded
                    ? LoadingReadout
                    : (data ? ItemUnits.FormatDataFraction(used, capacity) : ItemUnits.FormatVolumeFraction(used, capacity));

                // The maximum is at least 1, so zero capacity still makes a usable bar. Overfull
                // storage fills to capacity and switches to the danger fill; for example, used 120
                // and capacity 100 show 100 in Danger.
                _bar.max = Mathf.Max(1, capacity);
                _bar.fill = used > capacity ? BarFill.Danger : BarFill.Accent;
                _bar.SetValue(loaded ? Mathf.Min(used, capacity) : 0, animate && loaded);

                _directionGlyph.EnableInClassList("hv-glyph--down", _query.Descending);

                // Tells an empty storage apart from a filter that hides everything. The empty
                // block hides whenever any row is shown, and its text is chosen in this order:
                // loading, no matches, data, read-only, then player or container.
                bool totallyEmpty = ItemListing.CountOf(Storage, Kind, catalog) == 0;
                bool noMatches = !totallyEmpty && _shown.Count == 0;
                _empty.EnableInClassList("hv-motion-hidden", _shown.Count > 0);
                if (!loaded)
                {
                    _emptyTitle.text = LoadingTitle;
                    _emptyText.text = LoadingText;
                }
                else if (noMatches)
                {
                    _emptyTitle.text = NoMatchesTitle;
                    _emptyText.text = NoMatchesText;
                }
                else if (data)
                {
                    _emptyTitle.text = NoDataTitle;
                    _emptyText.text = NoDataText;
                }
                else if (Panel.Target.IsReadOnly(Compartment))
                {
                    _emptyTitle.text = "Nothing equipped";
                    _emptyText.text = "Select gear in your inventory and choose Equip.";
                }
                else
                {
                    _emptyTitle.text = Panel.Target.Kind == InventoryTargetKind.Player ? NothingCarriedTitle : EmptyTitle;
                    _emptyText.text = EmptyText;
                }

                // Counts may have changed under the details pane, so it is redrawn too.
                Panel.Page.RefreshDetails(false);
            }
        }

        // One storage on screen: a header naming it, its sections, and the tabs above it that
        // cycle through everything in reach.
        sealed class Panel
        {
            public readonly InventoryPage Page;
            public readonly VisualElement Root;
            public readonly SideTabs Tabs;
            public Panel Other;

            readonly System.Collections.Generic.List<Section> _sections = new System.Collections.Generic.List<Section>();
            readonly System.Collections.Generic.List<InventoryTarget> _tabTargets = new System.Collections.Generic.List<InventoryTarget>();

            readonly VisualElement _body;
            readonly VisualElement _iconCell;
            readonly VisualElement _empty;
            readonly CapsLabel _title;
            readonly CapsButton _takeAll;
            bool _built;

            public InventoryTarget Target { get; private set; }

            public Panel(InventoryPage page, VisualElement root, SideTabs tabs)
            {
                Page = page;
                Root = root;
                Tabs = tabs;

                // Whatever the layout placed in the column is replaced by the header, the body and
                // the empty state built below.
                root.Clear();

                var header = new VisualElement();
                header.AddToClassList("hv-panel__header");
                _iconCell = new VisualElement();
                _iconCell.AddToClassList("hv-panel__icon");
                header.Add(_iconCell);
                _title = new CapsLabel();
                _title.AddToClassList("hv-panel__title");
                header.Add(_title);

                // The button calls the panel-specific TakeAll, so a click acts on this column even
                // when the hotkey would pick the other one.
                _takeAll = new CapsButton(TakeAllButton, () => Page.TakeAll(this)) { name = "inv-take-all" };
                _takeAll.AddToClassList("hv-button");
                _takeAll.AddToClassList("hv-button--small");
                _takeAll.AddToClassList(PanelActionUssClassName);
                _takeAll.AddToClassList("hv-motion-hidden");
                header.Add(_takeAll);
                root.Add(header);

                _body = new VisualElement();
                _body.AddToClassList("hv-inventory__body");
                root.Add(_body);

                _empty = new VisualElement();
                _empty.AddToClassList("hv-empty");
                _empty.AddToClassList("hv-empty--compact");
                var mark = new VisualElement();
                mark.AddToClassList("hv-empty__mark");
                mark.Add(Glyphs.Create("stack"));
                _empty.Add(mark);
                var heading = new CapsLabel(NoContainerTitle);
                heading.AddToClassList("hv-empty__title");
                _empty.Add(heading);
                var text = new Label(NoContainerText);
                text.AddToClassList("hv-empty__text");
                _empty.Add(text);
                root.Add(_empty);

                // The tab strip may be absent from the layout, and every tab method checks for
                // that.
                if (tabs != null)
                {
                    tabs.selectionChanged += OnTabSelected;
                    tabs.hoverChanged += i => Page.OnTabHovered(this, i);
                }

                // Starts nowhere, so the panel reads as "nothing nearby" rather than as a
                // blank box.
                Show(null);
            }

            // Take all applies only when this panel holds a container and the other side is
            // the player, not other storage.
            public bool CanTakeAll =>
                Target != null && Target.Kind != InventoryTargetKind.Player && Target.Kind != InventoryTargetKind.Fabricator
                && !Target.IsReadOnly(0) && Target.Compartment(0) != null && Other != null &&
                Other.Target is { Kind: InventoryTargetKind.Player };
            // Take all is greyed out once there is nothing left to take.
            public bool HasAnythingToTake => Target != null && Target.Loaded && Target.Compartment(0) != null && !Target.Compartment(0).IsEmpty;

            /// <summary>
            /// The button is hidden when take all does not apply. It is shown but disabled while
            /// the container is still loading or its first compartment is empty.
            /// </summary>
            public void SyncTakeAll()
            {
                if (_takeAll == null) return;
                bool applicable = CanTakeAll;
                bool visible = applicable;
                _takeAll.EnableInClassList("hv-motion-hidden", !visible);
                _takeAll.SetEnabled(applicable && HasAnythingToTake);
                // Keys can change between keyboard and gamepad while the inventory is open.
                if (_takeAll.hint != Page._takeAllKey) _takeAll.hint = Page._takeAllKey;
            }

            // The first compartment's section of this kind, else any section of this kind.
            public Section SectionFor(ItemListKind kind)
            {
                // Compartment 0 wins over any later compartment of the same kind.
                foreach (Section s in _sections)
                    if (s.Kind == kind && s.Compartment == 0) return s;
                foreach (Section s in _sections)
                    if (s.Kind == kind) return s;
                return null;
            }

            public void Show(InventoryTarget target)
            {
                // _built lets the first Show(null) run, even though Target already starts out
                // null.
                if (_built && ReferenceEquals(target, Target)) return;
                _built = true;

                // Old sections are disposed first, so their Changed handlers come off their
                // storages.
                foreach (Section section in _sections) section.Dispose();
                _sections.Clear();
                _body.Clear();

                Target = target;

                bool any = target != null;
                _body.EnableInClassList("hv-motion-hidden", !any);
                _empty.EnableInClassList("hv-motion-hidden", any);

                _iconCell.Clear();
                _iconCell.Add(Glyphs.Create(any ? target.Glyph : "stack", true, true));
                _title.text = any ? target.Label : NearbyTitle;
                SyncTakeAll();
                // The other column's Take all depends on this target, since it needs the player
                // opposite, so it is resynced too.
                Other?.SyncTakeAll();

                if (!any)
                {
                    SyncTabSelection();
                    return;
                }

                for (int i = 0; i < target.Compartments.Count; i++)
                {
                    ItemStorage storage = target.Compartments[i];
                    if (storage == null) continue;
                    bool onlyData = target.IsDataOnly(i);
                    // A compartment without data room always gets a volume section, so it is
                    // never left without a list.
                    if (!onlyData && (storage.VolumeCapacity > 0 || storage.DataCapacity == 0))
                        _sections.Add(new Section(this, i, ItemListKind.Volume));
                    // For example, volume 0 with data 0 gives a volume section only, volume 50
                    // with data 10 gives both, and a data-only compartment gives just a data
                    // section.
                    if (onlyData || storage.DataCapacity > 0)
                        _sections.Add(new Section(this, i, ItemListKind.Data));
                }
                // The last section gets a modifier class. Each section is filled straight away, so
                // it enters with its contents.
                for (int i = 0; i < _sections.Count; i++)
                {
                    _sections[i].Root.EnableInClassList("hv-inventory-section--last", i == _sections.Count - 1);
                    _body.Add(_sections[i].Root);
                    _sections[i].Refresh(false);
                }
                // Runs after the sections are in, so they arrive with the body.
                UIMotion.Show(_body, MotionEnter.FromRight, null);

                SyncTabSelection();
            }

            /// <summary>
            /// Called on every active frame by Update.
            /// </summary>
            public void ApplyChanges()
            {
                // A section is redone when its storage changed or has finished loading.
                foreach (Section section in _sections)
                    if (section.Dirty || section.LoadedChanged) section.Refresh(animate: true);
                SyncTakeAll();
            }

            // The container set changed; offer one tab per storage found in reach.
            public void RebuildTabs()
            {
                if (Tabs == null) return;
                _tabTargets.Clear();
                // A pinned right column offers no tabs at all, and its strip reads as idle.
                if (this == Page._right && Page._pinnedRight != null)
                {
                    Tabs.ClearTabs();
                    Tabs.EnableInClassList(IdleTabsUssClassName, enable: true);
                    return;
                }
                // Both columns list the same targets, so tab i on either strip is _targets[i],
                // which OnTabHovered relies on.
                _tabTargets.AddRange(Page._targets);

                Tabs.ClearTabs();
                foreach (InventoryTarget target in _tabTargets)
                    Tabs.AddTab(target.Label, Glyphs.Create(target.Glyph, true));
                SyncTabSelection();
            }

            public void SyncTabSelection()
            {
                if (Tabs == null) return;
                // Selects no tab (-1) when the column is empty. IndexOf also gives -1 when the
                // target is not among the tabs.
                Tabs.SetSelectedWithoutNotify(Target != null ? _tabTargets.IndexOf(Target) : -1);
                SyncTabsEnabledOnly();
                // Which tabs are enabled on each side depends on the other side's target, so both
                // strips are resynced.
                Other?.SyncTabsEnabledOnly();
            }

            // Only which tabs are enabled is updated here, not the tabs themselves.
            void SyncTabsEnabledOnly()
            {
                if (Tabs == null)
                    return;
                if (this == Page._right && Page._pinnedRight != null)
                    return;
                bool anyGreyed = false;
                for (int i = 0; i < _tabTargets.Count; i++)
                {
                    // Whatever the other side shows is not offered here too.
                    bool shown = Other == null || !ReferenceEquals(Other.Target, _tabTargets[i]);
                    Tabs.SetTabEnabled(i, shown);
                    anyGreyed |= shown;
                }
                // The strip gets the idle class when no tab is enabled, for example when its only
                // tab is the target the other side shows.
                Tabs.EnableInClassList(IdleTabsUssClassName, !anyGreyed);
            }

            void OnTabSelected(int index)
            {
                // An out-of-range index, such as one reported for a cleared strip, is ignored.
                if (index < 0 || index >= _tabTargets.Count) return;
                InventoryTarget target = _tabTargets[index];

                // The same storage in both columns serves no one; put the selection back.
                if (Other != null && ReferenceEquals(Other.Target, target))
                {
                    SyncTabSelection();
                    return;
                }

                Show(target);
            }
        }

        /// <summary>
        /// The index is read against the page's _targets, in the same order as both strips. Leaving
        /// one strip clears the highlight only when the other strip is not hovered either.
        /// </summary>
        void OnTabHovered(Panel panel, int index)
        {
            // A hovered tab highlights its container; leaving all tabs clears the highlight.
            if (index >= 0 && index < _targets.Count) _backend?.Highlight(_targets[index]);
            else if (_left.Tabs.hoveredIndex < 0 && _right.Tabs.hoveredIndex < 0) _backend?.Highlight(null);
        }

        /// <summary>
        /// Leaving a row clears the hover only if that row is the hovered one, so entering a new
        /// row before the old row's leave event keeps the new hover.
        /// </summary>
        void OnRowHover(Row row, bool on)
        {
            if (on) _hovered = row;
            else if (ReferenceEquals(_hovered, row)) _hovered = null;
            RefreshDetails(false);
        }

        /// <summary>
        /// Picks the row for the details pane by priority: the row under an active or pending drag,
        /// then the hovered row, then the focused row, then the newest entry in the selection.
        /// </summary>
        void RefreshDetails(bool selectionChanged)
        {
            Row row = (Controller.state == DragState.Pending || Controller.state == DragState.Carrying)
                ? Controller.payload?.primary?.item as Row
                : null;
            row = row ?? _hovered ?? FocusedRow();
            if (row == null)
            {
                var selection = Controller.selection;
                // The most recent selection entry is the last one in the list.
                row = selection.Count > 0 ? selection[selection.Count - 1].item as Row : null;
            }
            ShowDetails(row);
        }

        // The panel shows the item being looked at rather than the whole stack: one item's
        // volume, its display name rather than its id, the stack size as a figure of its own,
        // and where it is. With no item, its empty state is shown instead.
        void ShowDetails(Row row)
        {
            // A row whose element has left the tree, or whose stack has run out, counts as none.
            if (row != null && (row.Element.panel == null || row.Count <= 0)) row = null;
            bool any = row != null;
            _details?.EnableInClassList("hv-motion-hidden", !any);
            _detailsEmpty?.EnableInClassList("hv-motion-hidden", any);
            // Place is offered only for items on the player. The use kind also depends on whether
            // the item's compartment is read-only.
            bool playerItem = any && row.Section.Panel.Target is { Kind: InventoryTargetKind.Player };
            _detailsUse = playerItem ? ItemUseText.UseOf(row.ItemId, row.Section.Panel.Target.IsReadOnly(row.Section.Compartment)) : ItemUseKind.None;
            if (_place != null && _detailsUse != ItemUseKind.None) _place.text = ItemUseText.Button(_detailsUse);
            _place?.EnableInClassList("hv-motion-hidden", _detailsUse == ItemUseKind.None);
            if (!any || _details == null)
            {
                _detailsRow = null;
                _detailsKey = null;
                return;
            }
            ItemDefinition definition = ItemCatalog.Default.Find(row.ItemId);
            bool data = row.Section.Kind == ItemListKind.Data;
            // With these four fields in the key, a change in count or location redraws the pane,
            // while repeated refreshes of the same unchanged row leave the labels alone.
            string displayKey = row.ItemId + "\n" + row.Metadata + "\n" + row.Count + "\n" + row.Section.Panel.Target?.Label;
            if (ReferenceEquals(row, _detailsRow) && displayKey == _detailsKey)
                return;
            // The icon is rebuilt only when the item id changes.
            bool sameItem = _detailsRow != null && _detailsRow.ItemId == row.ItemId;
            _detailsRow = row;
            _detailsKey = displayKey;

            _detailsTitle.text = definition != null && !string.IsNullOrEmpty(definition.DisplayName) ? definition.DisplayName : row.ItemId;
            // The data category is the section's own rather than the item's, so an item in data
            // storage always reads as data.
            _detailsSubtitle.text = data ? DataCategory : CategoryName(definition != null ? definition.Category : ItemCategory.None);
            _detailsText.text = definition != null ? definition.Description : "";
            _detailsCount.text = row.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Size of one item from the catalog, or zero for unknown items. The total is that size
            // times the count; for example, 5 each with a count of 12 gives 60.
            long each = definition != null ? (data ? definition.DataUnits : definition.VolumeUnits) : 0;
            _detailsEachLabel.text = data ? SizeEachLabel : VolumeEachLabel;
            _detailsTotalLabel.text = data ? SizeTotalLabel : VolumeTotalLabel;
            _detailsEach.text = data ? ItemUnits.FormatData(each) : ItemUnits.FormatVolume(each);
            _detailsTotal.text = data ? ItemUnits.FormatData(each * row.Count) : ItemUnits.FormatVolume(each * row.Count);
            _detailsWhere.text = row.Section.Panel.Target?.Label ?? "";

            if (!sameItem)
            {
                _detailsIcon.Clear();
                _detailsIcon.Add(Glyphs.Create(data ? "data" : Glyphs.ForCategory(definition != null ? definition.Category : ItemCategory.None)));
            }
        }

        /// <summary>
        /// Shows the enum name as it is, and None as "Item".
        /// </summary>
        public static string CategoryName(ItemCategory category) =>
            category == ItemCategory.None ? "Item" : category.ToString();

        /// <summary>
        /// Rewrites the hints only on the first call or when the input mode flips. Keys come from
        /// the bound control through InputGlyphs when GameControls is ready, with fixed fallbacks
        /// otherwise. The Take all key is refreshed on both columns too.
        /// </summary>
        void UpdateHints()
        {
            bool pad = InputGlyphs.UsingGamepad;
            if (_hintsInitialized && pad == _hintsOnPad) return;
            _hintsInitialized = true;
            _hintsOnPad = pad;

            if (_hintTransfer == null) return;
            // Transfer is hinted only for keyboard, and Move only for gamepad.
            _hintTransfer.EnableInClassList("hv-motion-hidden", pad);
            _hintPickUp.EnableInClassList("hv-motion-hidden", !pad);
            _hintTransfer.key = "T";
            _hintTransfer.label = TransferHint;
            string drop = GameControls.Ready ? InputGlyphs.For(GameControls.MenuDrop, pad) : "";
            _hintDrop.key = drop.Length > 0 ? drop : (pad ? "RT" : "G");
            _hintDrop.label = DropHint;
            _hintPickUp.key = "A";
            _hintPickUp.label = MoveHint;
            _hintHalf.key = pad ? "X" : "Shift";
            _hintHalf.label = HalfHint;
            _hintOne.key = pad ? "Y" : "Ctrl";
            _hintOne.label = OneHint;
            string take = GameControls.Ready ? InputGlyphs.For(GameControls.MenuTakeAll, pad) : "";
            _takeAllKey = take.Length > 0 ? take : (pad ? "LT" : "R");
            _left.SyncTakeAll();
            _right.SyncTakeAll();
        }

        // Moves as much of the drag as the plan says fits, and returns the row it landed on.
        UnityEngine.UIElements.VisualElement Drop(Section to, DragPayload payload, DropResult result)
        {
            Section from = SourceOf(payload);
            if (from == null || _backend == null) return null;
            Plan(from, to, payload);
            var requests = new System.Collections.Generic.List<ItemStack>();
            for (int i = 0; i < _requests.Count && i < _fits.Count; i++)
                if (_fits[i] > 0) requests.Add(new ItemStack(_requests[i].ItemId, _requests[i].Metadata, _fits[i]));
            if (requests.Count == 0)
                // Defensive. Evaluate refuses zero-fit drops, but a payload could in principle
                // change between that and drop, at which point nothing is moved.
                return null;
            _backend.Move(from.Panel.Target, from.Compartment, to.Panel.Target, to.Compartment, requests);
            // Returns null when the target section has no row yet for the first moved item.
            return to.RowFor(requests[0].ItemId, requests[0].Metadata)?.Element;
        }

        // Works out how much of each dragged stack fits into the target: _fits gets a count
        // per request, and _planShortItem the item that fell short.
        ItemTransfer Plan(Section from, Section to, DragPayload payload)
        {
            _requests.Clear();
            foreach (DragEntry entry in payload.entries)
                if (entry.item is Row row && entry.count > 0)
                    _requests.Add(new ItemStack(row.ItemId, row.Metadata, entry.count));

            var plan = ItemStorage.PlanAll(from.Storage, to.Storage, _requests, _fits, out _planShortItem);
            return plan;
        }

        /// <summary>
        /// The first entry decides the source section, and every entry is planned against that
        /// section's storage.
        /// </summary>
        static Section SourceOf(DragPayload payload) =>
            payload != null && payload.entries.Count > 0 && payload.entries[0].item is Row row ? row.Section : null;

        // Why a drop was refused, worded for the target and the item that did not fit.
        string RefusalText(Section to, ItemTransfer plan) =>
            ItemRefusals.Text(plan.Refusal, to.Panel.Target != null ? to.Panel.Target.NounOf(to.Compartment) : "container",
                to.Storage.UnitRoomFor(_planShortItem, plan.Refusal));

        /// <summary>
        /// Any row from a writable compartment may go on the ground. Rows from read-only ones are
        /// refused with the worn-item text.
        /// </summary>
        DropResult EvaluateGround(DragPayload payload)
        {
            Section from = SourceOf(payload);
            if (from == null) return DropResult.None;
            return from.Panel.Target.IsReadOnly(from.Compartment) ? DropResult.Reject(WornDropText) : DropResult.Accept(DropOnGroundText);
        }

        /// <summary>
        /// Drops every dragged row entry with a positive count. It returns null because no element
        /// on screen receives the items.
        /// </summary>
        VisualElement DropOnGround(DragPayload payload, DropResult result)
        {
            Section from = SourceOf(payload);
            if (from == null || _backend == null) return null;
            var stacks = new System.Collections.Generic.List<ItemStack>();
            foreach (DragEntry entry in payload.entries)
                if (entry.item is Row row && entry.count > 0)
                    stacks.Add(new ItemStack(row.ItemId, row.Metadata, entry.count));
            if (stacks.Count > 0) _backend.Drop(from.Panel.Target, from.Compartment, stacks);
            return null;
        }

        /// <summary>
        /// Acts on the hovered row, or else the focused one. When the row is part of a
        /// multi-selection, every selected row of the same section is dropped, each at the same
        /// amount of its own count; otherwise only that row is dropped.
        /// </summary>
        public void DropHovered(DragAmount amount = DragAmount.All, bool readModifiers = true)
        {
            // Does nothing while a drag is pending or being carried.
            if (_backend == null || Controller.state != DragState.Idle) return;
            Row row = _hovered ?? FocusedRow();
            if (row == null || row.Section.Panel.Target.IsReadOnly(row.Section.Compartment)) return;
            if (readModifiers && Keyboard.current is { } keyboard)
            {
                // The modifiers are rebuilt from the keys held now, so with neither key held the
                // amount comes from an empty modifier set rather than the default.
                EventModifiers modifiers = 0;
                if (keyboard.shiftKey.isPressed) modifiers |= EventModifiers.Shift;
                if (keyboard.ctrlKey.isPressed) modifiers |= EventModifiers.Control;
                amount = DragAmounts.FromModifiers(modifiers);
            }
            var stacks = new System.Collections.Generic.List<ItemStack>();
            var selection = Controller.selection;
            System.Collections.Generic.IReadOnlyList<DragSource> sources =
                row.Source.selected && selection.Count > 1
                    ? selection
                    : new[] { row.Source };
            foreach (DragSource source in sources)
            {
                if (!(source.item is Row selected) || !ReferenceEquals(selected.Section, row.Section))
                    continue;
                int count = DragAmounts.Of(selected.Count, amount);
                if (count > 0) stacks.Add(new ItemStack(selected.ItemId, selected.Metadata, count));
            }
            if (stacks.Count == 0) return;
            _backend.Drop(row.Section.Panel.Target, row.Section.Compartment, stacks);
            UISound.Play("drag_drop");
        }

        /// <summary>
        /// A row counts as focused only when focus is inside this root and FindFrom finds a row's
        /// drag source from the focused element.
        /// </summary>
        Row FocusedRow()
        {
            if (!(_root.panel?.focusController?.focusedElement is VisualElement focused) || !_root.Contains(focused))
                return null;
            return (DragSource.FindFrom(focused)?.item as Row);
        }

        // Moves everything from the open container to the player; the Take all hotkey lands here.
        public bool TakeAll()
        {
            if (_backend == null || Controller.state != DragState.Idle) return false;
            Panel panel = _right.CanTakeAll && _right.HasAnythingToTake ? _right
                : (_left.CanTakeAll && _left.HasAnythingToTake ? _left : null);
            return panel != null && TakeAll(panel);
        }

        /// <summary>
        /// Checks again because the Take all buttons call this overload directly, bypassing the
        /// drag check in the public one.
        /// </summary>
        bool TakeAll(Panel panel)
        {
            if (_backend == null || panel == null || !panel.CanTakeAll || !panel.HasAnythingToTake) return false;
            _backend.TakeAll(panel.Target);
            UISound.Play("drag_drop");
            return true;
        }

        /// <summary>
        /// One list row plus its drag source. The drag reads Count live from storage rather than
        /// the number last drawn, so a drag starts from the current stack size.
        /// </summary>
        sealed class Row
        {
            public readonly Section Section;
            public readonly string ItemId;
            public readonly string Metadata;
            public readonly ItemRow Element;
            public readonly DragSource Source;

            public Row(Section section, string itemId, string metadata)
            {
                Section = section;
                ItemId = itemId;
                Metadata = metadata ?? "";

                ItemDefinition definition = ItemCatalog.Default.Find(itemId);
                // A data item shows the data glyph and caption, whatever its category.
                bool data = section.Kind == ItemListKind.Data;
                ItemCategory category = definition != null ? definition.Category : ItemCategory.None;
                string glyph = data ? "data" : Glyphs.ForCategory(category);
                Element = new ItemRow
                {
                    title = definition != null && !string.IsNullOrEmpty(definition.DisplayName) ? definition.DisplayName : itemId,
                    caption = data ? DataCategory : CategoryName(category),
                    category = category
                };
                Element.Add(Glyphs.Create(glyph));

                // Ghost size is read from a USS variable on the section, falling back to 64 when
                // the value is missing, NaN or not positive.
                float slot = MotionTokens.Number(section.Root, "--hv-size-slot-s");
                if (slot <= 0 || float.IsNaN(slot)) slot = 64;
                Source = new DragSource(this, () => Count)
                {
                    createGhost = () =>
                    {
                        var g = new ItemSlot { category = category };
                        g.AddToClassList("hv-slot--small");
                        g.Add(Glyphs.Create(glyph, true));
                        return g;
                    },
                    ghostSize = new Vector2(slot, slot),
                };
                Element.AddManipulator(Source);

                Element.RegisterCallback<PointerEnterEvent>(_ => section.Panel.Page.OnRowHover(this, true));
                Element.RegisterCallback<PointerLeaveEvent>(_ => section.Panel.Page.OnRowHover(this, false));
                Element.RegisterCallback<FocusInEvent>(_ => section.Panel.Page.RefreshDetails(false));
            }

            /// <summary>
            /// Zero when the section has no storage.
            /// </summary>
            public int Count => Section.Storage == null ? 0 : Section.Storage.Count(ItemId, Metadata);

            /// <summary>
            /// The size is formatted in data or volume units according to the section's kind.
            /// </summary>
            public void Update(int count, long size)
            {
                Element.quantity = count;
                Element.amount = Section.Kind == ItemListKind.Data ? ItemUnits.FormatData(size) : ItemUnits.FormatVolume(size);
            }
        }
    }
}
