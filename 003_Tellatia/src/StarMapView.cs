/*
 * Runs the star map: a UI Toolkit tree that drills from the galaxy to one star system to one
 * planet, with a searchable place directory and a details pane beside the map. The `level` field
 * picks which canvas is current and how `Selection` is read. Picks on any canvas go through
 * `SelectionMoved`, which redraws the details, updates the directory highlight and raises
 * `SelectionChanged`. Level changes from map activation, directory rows, crumbs, `Open` and `Back`
 * all go through `ShowGalaxy`, `ShowSystem` or `ShowPlanet`, which end in `SwitchTo` to rebuild
 * the crumbs, legend, hints and details. `SetContext` supplies the position everything is measured
 * from, and `SetAction` supplies the host's action. `Activate` then a per-frame `Update` drive
 * indexing of the shared directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia {
  /// <summary>
  /// The star map.
  ///
  /// The galaxy is the stars. A star is its planets. A planet is its landing zones and the
  /// things scattered across it.
  ///
  /// Going to a place is: find it in the search, choose it, choose the action.
  ///
  /// Emits <see cref="Tellatia.StarMapView.SelectionChanged"/> whenever the selection moves.
  /// </summary>
  public sealed class StarMapView {
    /// <summary>
    /// Cap handed to the shared directory search on how many entries it writes into `matches`. The
    /// count label shows whatever `Search` returns, not the number of rows drawn.
    /// </summary>
    public const int MaxResults = 60;

    /// <summary>
    /// Raised at the end of `SelectionMoved`. That runs after every canvas pick, every `SelectItem`
    /// and every `SwitchTo`, so it also fires on a level change. The argument can be the empty
    /// default selection.
    /// </summary>
    public event Action<StarMapSelection> SelectionChanged;

    // The three levels.
    public StarMapLevel Level => level;
    /// <summary>
    /// Set by `ShowSystem` and `ShowPlanet`. `ShowGalaxy` leaves it as it was, so it still names
    /// the last star viewed.
    /// </summary>
    public GalaxySystem ViewedSystem => viewSystem;
    /// <summary>
    /// `PlanetRef.None` except at the planet level. `ShowGalaxy` and `ShowSystem` both reset it.
    /// </summary>
    public PlanetRef ViewedPlanet => viewPlanet;

    // The maps, for anything that reads what is on them.
    public GalaxyMapCanvas GalaxyCanvas => galaxy;
    public SystemMapCanvas SystemCanvas => system;
    public PlanetMapCanvas PlanetCanvas => planet;
    /// <summary>
    /// The same list instance every time; each `Refilter` clears and refills it in place.
    /// </summary>
    public IReadOnlyList<DirectoryEntry> Results => matches;

    /// <summary>
    /// True when Back has somewhere to go. Not at the galaxy, and not while the search box
    /// holds a character Back should delete.
    /// </summary>
    public bool ConsumesBack => level != StarMapLevel.Galaxy || IsTyping;

    /// <summary>True while the search box holds a character the cancel key should delete.</summary>
    public bool IsTyping => search != null && search.panel != null &&
      DragDropController.IsTyping(search);

    // The root, the filter chips, and the context distances are measured from.
    // Home until SetContext is called.
    readonly VisualElement root;
    /// <summary>
    /// Each chip keeps its `DirectoryFilter` in `userData`. The constructor and `SetFilter` compare
    /// that value with `filter` to set the active class.
    /// </summary>
    readonly List<CapsButton> chips = new();
    /// <summary>
    /// Distances, legend marks and the "You're here" tags are all measured against this.
    /// `SetContext` replaces it.
    /// </summary>
    StarMapContext context = StarMapContext.Home();

    // The three levels and the places they offer.
    readonly VisualElement crumbs, viewport, legend;
    readonly VisualElement results, noResults;
    /// <summary>
    /// Each canvas is looked up by name, so the UXML must hold all three. `SwitchTo` hides and
    /// shows them by class.
    /// </summary>
    readonly GalaxyMapCanvas galaxy;
    readonly SystemMapCanvas system;
    readonly PlanetMapCanvas planet;

    // The search field and the result count.
    readonly SearchField search;
    /// <summary>
    /// `count` shows the directory total; `mouseHint` is the pointer instructions line that
    /// `UpdateHints` hides when a pad is in use.
    /// </summary>
    readonly Label count, mouseHint;
    readonly SmoothScrollView scroll;

    // The panel on the right.
    readonly VisualElement details, detailsIcon, detailsTags, detailsStats, detailsList, detailsEmpty;
    readonly CapsLabel detailsTitle, detailsListHeading, detailsEmptyTitle;
    readonly Label detailsSubtitle, detailsEmptyText;
    readonly CapsButton open, action;
    readonly Label actionNote, detailsAbout;
    readonly VisualElement detailsAboutSection;
    /// <summary>
    /// The last open-button label given to `UpdateFooter`. `RefreshAction` reuses it so that
    /// refreshing the action leaves the open button unchanged.
    /// </summary>
    string openLabel;

    // What each input does here.
    readonly InputHint hintPan, hintZoom, hintDirectory, hintOpen, hintBack;

    // The context last applied, so an unchanged one is skipped.
    string contextKey, placeKey;
    /// <summary>
    /// Starts at the galaxy. Read by `Current`, `Selection`, the crumbs, the legend, the hints and
    /// the details text.
    /// </summary>
    StarMapLevel level = StarMapLevel.Galaxy;
    GalaxySystem viewSystem;
    PlanetRef viewPlanet = PlanetRef.None;
    /// <summary>
    /// Starts at the enum's default value. The constructor highlights whichever chip carries that
    /// value.
    /// </summary>
    DirectoryFilter filter;

    /// <summary>
    /// Filled by `StarMapDirectory.Shared.Search` in `Refilter`, in the order the rows show them.
    /// </summary>
    readonly List<DirectoryEntry> matches = new();
    /// <summary>
    /// A pool of result rows that only grows. Rows past the current match count are detached from
    /// `results` rather than destroyed.
    /// </summary>
    readonly List<ItemRow> rows = new();
    /// <summary>
    /// Kept the same length as `rows`: the entry each row is drawing, or null for a detached row.
    /// `Choose` and `SyncDirectorySelection` read it by index.
    /// </summary>
    readonly List<DirectoryEntry> rowEntries = new();
    /// <summary>
    /// Both stay null until `SetAction`. While `actionLabel` is null, the action button is hidden
    /// and `RunAction` returns false.
    /// </summary>
    Func<StarMapSelection, StarMapAction> actionLabel;
    Action<StarMapSelection> actionRun;
    /// <summary>
    /// The pad flag from the last `UpdateHints`. `SwitchTo` passes it back in so that only the
    /// level-dependent visibility changes.
    /// </summary>
    bool pad;
    /// <summary>
    /// Key of the details last drawn, or null before the first draw. That null stops the first draw
    /// from animating.
    /// </summary>
    string shownDetails;
    /// <summary>
    /// Makes `Update` refilter only once, on the first tick the locations report ready.
    /// </summary>
    bool listedLocations;

    /// <summary>
    /// Whether the details change with an animation.
    /// </summary>
    public bool AnimateDetails { get; set; } = true;

    /// <summary>
    /// Every element is found by name under "starmap". The map callbacks are wired before
    /// `ShowGalaxy` runs, so the first `SwitchTo` can already raise events and fill the details.
    /// </summary>
    public StarMapView(VisualElement container) {
      root = container.Q("starmap");
      crumbs = root.Q("starmap-crumbs");
      viewport = root.Q("starmap-viewport");
      legend = root.Q("starmap-legend");
      galaxy = root.Q<GalaxyMapCanvas>("starmap-galaxy");
      system = root.Q<SystemMapCanvas>("starmap-system");
      planet = root.Q<PlanetMapCanvas>("starmap-planet");
      search = root.Q<SearchField>("starmap-search");
      count = root.Q<Label>("starmap-count");
      mouseHint = root.Q<Label>("starmap-mouse-hint");
      scroll = root.Q<SmoothScrollView>("starmap-scroll");
      results = root.Q("starmap-results");
      noResults = root.Q("starmap-no-results");
      details = root.Q("starmap-details");
      detailsIcon = root.Q("starmap-details-icon");
      detailsTitle = root.Q<CapsLabel>("starmap-details-title");
      detailsSubtitle = root.Q<Label>("starmap-details-subtitle");
      detailsTags = root.Q("starmap-details-tags");
      detailsStats = root.Q("starmap-details-stats");
      detailsListHeading = root.Q<CapsLabel>("starmap-details-list-heading");
      detailsList = root.Q("starmap-details-list");
      detailsEmpty = root.Q("starmap-details-empty");
      detailsEmptyTitle = root.Q<CapsLabel>("starmap-details-empty-title");
      detailsEmptyText = root.Q<Label>("starmap-details-empty-text");
      open = root.Q<CapsButton>("starmap-open");
      action = root.Q<CapsButton>("starmap-action");
      actionNote = root.Q<Label>("starmap-action-note");
      detailsAboutSection = root.Q("starmap-details-about");
      detailsAbout = root.Q<Label>("starmap-details-about-text");

      hintPan = root.Q<InputHint>("starmap-hint-pan");
      hintZoom = root.Q<InputHint>("starmap-hint-zoom");
      hintDirectory = root.Q<InputHint>("starmap-hint-directory");
      hintOpen = root.Q<InputHint>("starmap-hint-open");
      hintBack = root.Q<InputHint>("starmap-hint-back");

      search.textEdition.placeholder = "Search by name";
      // Any change to the field's value refilters, including a value set through `Search`.
      search.RegisterValueChangedCallback(_ => Refilter());

      var chipRow = root.Q("starmap-chips");
      // Clears whatever the chip row held, so only the four chips built here remain.
      chipRow.Clear();
      AddChip(chipRow, "All", DirectoryFilter.All);
      AddChip(chipRow, "Systems", DirectoryFilter.Systems);
      AddChip(chipRow, "Planets", DirectoryFilter.Planets);
      AddChip(chipRow, "Landing zones", DirectoryFilter.LandingZones);
      // Highlights the chip whose filter equals `filter`'s starting value.
      foreach (var chip in chips) {
        chip.EnableInClassList("hv-chip--active", (DirectoryFilter)chip.userData == filter);
      }
      // Starts the result list empty; `Refilter` adds pooled rows as matches need them.
      results.Clear();

      // Anything that moves the selection goes to the details pane. Anything that changes
      // which level is showing goes through ShowGalaxy / ShowSystem / ShowPlanet.
      galaxy.picked += _ => SelectionMoved();
      // Activating a star opens its system with no planet requested, so `ShowSystem` falls back to
      // the player's planet or the first one. If `SystemAt` gives null, nothing happens.
      galaxy.activated += i => {
        var s = galaxy.SystemAt(i);
        if (s != null) ShowSystem(s, PlanetRef.None);
      };
      system.picked += _ => SelectionMoved();
      // Activating a planet opens its map with the planet itself selected. The planet canvas gets
      // no activation handler, because there is no deeper level.
      system.activated += i => {
        var p = system.PlanetAt(i);
        if (p.IsValid) ShowPlanet(p, null);
      };
      planet.picked += _ => SelectionMoved();

      // The viewport shows a focus ring while any of the maps has focus.
      foreach (MapCanvas map in new MapCanvas[] { galaxy, system, planet }) {
        ((CallbackEventHandler)map).RegisterCallback<FocusInEvent>(_ =>
          viewport.AddToClassList("hv-starmap__viewport--focus"));
        ((CallbackEventHandler)map).RegisterCallback<FocusOutEvent>(_ =>
          viewport.RemoveFromClassList("hv-starmap__viewport--focus"));
      }

      open.clicked += Open;
      action.clicked += () => RunAction();

      // The galaxy data must be in place before `ShowGalaxy`, which looks the star up with
      // `galaxy.IndexOf`.
      galaxy.SetData(Galaxy.Systems, context.System, context.Course);
      // `level` already starts at the galaxy, so `from` and `to` are the same canvas and no
      // crossfade runs. The call still builds the crumbs, legend, hints and details for the home
      // system.
      ShowGalaxy(context.System, animate: false);
      // Fills the directory for the empty search under the starting filter.
      Refilter();
    }

    /// <summary>
    /// The `filter` parameter shadows the field. The click closure captures the parameter, so each
    /// chip always sets its own filter.
    /// </summary>
    void AddChip(VisualElement parent, string text, DirectoryFilter filter) {
      var chip = new CapsButton(text, null) { userData = filter };
      chip.AddToClassList("hv-chip");
      chip.clicked += () => SetFilter(filter);
      parent.Add(chip);
      chips.Add(chip);
    }

    // MARK: Inputs

    /// <summary>
    /// A new context: where you are, your course, your outposts and contracts. An unchanged
    /// key is ignored; a move within the same place only moves your marker.
    /// </summary>
    public void SetContext(StarMapContext context) {
      // A null context is ignored, and the previous one stays in use.
      if (context == null) return;
      // Stored before the key check, so even an unchanged key leaves later reads with the newest
      // object.
      this.context = context;
      // An identical `Key` means nothing on screen needs to change.
      if (context.Key == contextKey) return;
      contextKey = context.Key;

      // Same place, different key, as when you walk across the planet being viewed. The marker
      // moves only if the planet map is showing that planet. In every other case nothing is
      // redrawn, and the selection is kept.
      if (context.PlaceKey == placeKey) {
        // You moved within the place you were reading. Move the marker in place; do not
        // rebuild and do not lose your selection.
        if (level == StarMapLevel.Planet && context.Planet == viewPlanet) {
          planet.MoveYou(context.Position);
          // Forced so the distance stats recompute from the new position. No animation, so the
          // pane does not flash on every step.
          RefreshDetails(force: true, animate: false);
        }
        return;
      }
      // A new place: the galaxy is always redrawn. The system and planet maps are redrawn only if
      // they are showing, because the `Show` methods call `SetData` again when they are opened.
      placeKey = context.PlaceKey;

      // A new place: redraw the maps that show it, the legend and the details.
      galaxy.SetData(Galaxy.Systems, context.System, context.Course);
      if (level == StarMapLevel.System) system.SetData(viewSystem, context.Planet, context.Course.Planet);
      if (level == StarMapLevel.Planet) planet.SetData(PlanetMapData.Of(viewPlanet), context);
      BuildLegend();
      RefreshDetails(force: true);
      // Refilters only while the search box is empty. With text entered, the current results stay
      // until the text or filter changes.
      if (search.value.Length == 0) Refilter();
    }

    /// <summary>
    /// Called when the star map becomes current. Starts indexing the shared place directory.
    /// </summary>
    public void Activate() {
      // Only starts the work. `Update` must be called each frame afterwards to poll it.
      StarMapDirectory.Shared.StartIndexing();
    }

    /// <summary>The indexing tick. Refilters once when the locations are ready.</summary>
    public void Update() {
      var dir = StarMapDirectory.Shared;
      // Polled every tick, but the list is rebuilt only once: the first tick `LocationsReady` is
      // true while `listedLocations` is still false.
      dir.Poll();
      if (dir.LocationsReady && !listedLocations) {
        listedLocations = true;
        Refilter();
      }
    }

    /// <summary>
    /// Pan and zoom hints need a pad and are hidden on the system level. The directory hint needs a
    /// pad. Open is hidden at the planet level and Back at the galaxy. The mouse line shows only
    /// without a pad and off the system level. Pan, zoom and directory keys are fixed; open and
    /// back keys come from the caller.
    /// </summary>
    public void UpdateHints(bool pad, string openKey, string backKey) {
      this.pad = pad;
      hintPan.EnableInClassList("hv-motion-hidden", !pad || level == StarMapLevel.System);
      hintZoom.EnableInClassList("hv-motion-hidden", !pad || level == StarMapLevel.System);
      hintPan.key = "RS"; hintPan.label = "Pan";
      hintZoom.key = "LT/RT"; hintZoom.label = "Zoom";
      hintDirectory.key = "X"; hintDirectory.label = "Directory";
      hintDirectory.EnableInClassList("hv-motion-hidden", !pad);
      hintOpen.key = openKey; hintOpen.label = "Open";
      hintOpen.EnableInClassList("hv-motion-hidden", level == StarMapLevel.Planet);
      hintBack.key = backKey; hintBack.label = "Back";
      hintBack.EnableInClassList("hv-motion-hidden", level == StarMapLevel.Galaxy);

      mouseHint.text = "Drag to pan. Scroll to zoom. Double-click to open.";
      mouseHint.EnableInClassList("hv-motion-hidden", pad || level == StarMapLevel.System);
    }

    /// <summary>Pans the current map. Takes pixels.</summary>
    public void Pan(Vector2 pixels) {
      // Pan and zoom always act on the canvas for the current level.
      Current.PanBy(pixels);
    }

    /// <summary>Zooms the current map by a factor.</summary>
    public void Zoom(float factor) {
      Current.ZoomBy(factor);
    }

    /// <summary>The map for the current level.</summary>
    MapCanvas Current => level == StarMapLevel.Galaxy ? (MapCanvas)galaxy :
      level == StarMapLevel.System ? system : planet;

    public void FocusMap() {
      Current.Focus();
    }

    /// <summary>True while this view has keyboard focus anywhere inside it.</summary>
    public bool HasFocus {
      get {
        // Null when the view is not attached to a panel or nothing has focus.
        var f = root.panel?.focusController?.focusedElement as VisualElement;
        return f != null && root.Contains(f);
      }
    }

    /// <summary>
    /// Focus moves between the directory and the map, so a pad can reach every place.
    ///
    /// From the map, it goes to the selected directory row, or the first one if none is
    /// selected. From the directory, it goes to whichever map is showing.
    /// </summary>
    public void ToggleFocus() {
      var f = root.panel?.focusController?.focusedElement as VisualElement;
      // `&&` binds before `||`. Focus goes to the map when focus is already in the results, when
      // there are no rows, or when the first row is detached. Rows detach from the end, so a
      // detached first row means no matches.
      if (f != null && results.Contains(f) || rows.Count == 0 || rows[0].parent == null) {
        FocusMap();
        return;
      }
      // Prefers the attached row marked selected by `SyncDirectorySelection`; otherwise the first
      // row.
      foreach (var row in rows) {
        if (row.selected && row.parent != null) {
          row.Focus();
          return;
        }
      }
      rows[0].Focus();
    }

    // MARK: Levels

    /// <summary>The galaxy, with one star selected.</summary>
    public void ShowGalaxy(GalaxySystem select, bool animate = true) {
      // Taken before `level` changes, so `SwitchTo` knows which canvas to hide.
      var from = Current;
      level = StarMapLevel.Galaxy;
      viewPlanet = PlanetRef.None;
      // A null `select` highlights the home system but leaves the view where it is.
      galaxy.SetSelected(galaxy.IndexOf(select ?? context.System), reveal: false);
      if (select != null) {
        // Animated calls only make sure the star is on screen; instant calls centre on it without
        // animation.
        if (animate) galaxy.EnsureVisible(select.Position);
        else galaxy.FocusOn(select, false);
      }
      // Direction -1 marks a move outwards for the crossfade.
      SwitchTo(from, galaxy, direction: -1, animate);
    }

    /// <summary>One star, with its planets, one selected.</summary>
    public void ShowSystem(GalaxySystem system, PlanetRef select,
                           bool animate = true) {
      if (system == null) return;
      var from = Current;
      // -1 when backing out of a planet; otherwise 1. When already at the system level the canvas
      // does not change, so the direction is unused.
      int direction = level == StarMapLevel.Planet ? -1 : 1;
      level = StarMapLevel.System;
      viewSystem = system;
      viewPlanet = PlanetRef.None;
      // The galaxy selection follows the system, so `Back` returns to this star.
      galaxy.SetSelected(galaxy.IndexOf(system), reveal: false);
      this.system.SetData(system, context.Planet, context.Course.Planet);
      // Fallback chain: the requested planet, then the player's planet, then the first planet. For
      // example, `ShowSystem(s, PlanetRef.None)` for a star you are not in finds neither and
      // selects index 0.
      int index = this.system.IndexOf(select);
      if (index < 0) index = this.system.IndexOf(context.Planet);
      if (index < 0) index = 0;
      this.system.SetSelected(index, reveal: false);
      SwitchTo(from, this.system, direction, animate);
    }

    /// <summary>One planet, with what is on it, one item selected. No itemId means the planet itself.</summary>
    public void ShowPlanet(PlanetRef planet, string itemId, bool animate = true) {
      // An invalid planet changes nothing, not even the level.
      if (!planet.IsValid) return;
      var from = Current;
      level = StarMapLevel.Planet;
      viewSystem = planet.System;
      viewPlanet = planet;
      // The galaxy and system canvases are set to match as well, so Back and the crumbs return to
      // this star and this planet.
      galaxy.SetSelected(galaxy.IndexOf(viewSystem), reveal: false);
      system.SetData(viewSystem, context.Planet, context.Course.Planet);
      system.SetSelected(system.IndexOf(planet), reveal: false);
      var data = PlanetMapData.Of(planet);
      this.planet.SetData(data, context);

      // The id is tried first as an item id, then as a zone id. A null or unknown id leaves index
      // -1: the planet itself is selected and the map is not moved.
      int index = this.planet.IndexOf(itemId);
      if (index < 0) index = this.planet.IndexOfZone(itemId);
      this.planet.SetSelected(index, reveal: false);
      if (index >= 0) this.planet.FocusOn(this.planet.ItemAt(index).Position, animate);
      SwitchTo(from, this.planet, direction: 1, animate);
    }

    /// <summary>
    /// Selects one thing on the planet map by its item id. A landing zone is addressed by
    /// its own id. No id means the planet itself.
    /// </summary>
    public void SelectItem(string id) {
      // Ignored off the planet level. Unlike `ShowPlanet`, it selects with `reveal: true`.
      if (level != StarMapLevel.Planet) return;
      int index = planet.IndexOf(id);
      if (index < 0) index = planet.IndexOfZone(id);
      planet.SetSelected(index, reveal: true);
      // Sends the new selection to the details, the directory highlight and listeners.
      SelectionMoved();
    }

    /// <summary>
    /// The crossfade needs the target attached to a panel; otherwise the maps swap instantly by
    /// class. Focus moves only if the old map held it. The rebuild steps after the check run even
    /// when the canvas is unchanged, because a `Show` call on the current level still changes what
    /// is selected.
    /// </summary>
    void SwitchTo(MapCanvas from, MapCanvas to, int direction, bool animate) {
      if (!ReferenceEquals(from, to)) {
        // Focus moves to the new map if the old one had it.
        bool hadFocus = from != null && from.panel?.focusController?.focusedElement == from;
        if (animate && to.panel != null) {
          UIMotion.Crossfade(from, to, direction);
        } else {
          from?.AddToClassList("hv-motion-hidden");
          to.RemoveFromClassList("hv-motion-hidden");
        }
        if (hadFocus) to.Focus();
      }
      BuildCrumbs();
      BuildLegend();
      // Passes the current keys back in, because only the level-dependent visibility has changed.
      UpdateHints(pad, hintOpen.key, hintBack.key);
      // Forced, because the level is part of the details key and the content must match the new
      // level.
      RefreshDetails(force: true);
      SelectionMoved();
    }

    /// <summary>Up a level. Returns false at the galaxy, so Back may be handled elsewhere.</summary>
    public bool Back() {
      // While typing, Back leaves the search field first.
      if (IsTyping) { search.Blur(); return true; }
      // Back lands on the level above with the thing just left selected. At the galaxy it returns
      // false so the host can handle Back.
      switch (level) {
        case StarMapLevel.System: ShowGalaxy(viewSystem); return true;
        case StarMapLevel.Planet: ShowSystem(viewSystem, viewPlanet); return true;
        default: return false;
      }
    }

    /// <summary>Open the current selection one level in: a star's planets, a planet's map.</summary>
    public void Open() {
      // Acts only on a non-empty selection one level up. At the planet level, `Open` does nothing.
      var sel = Selection;
      if (level == StarMapLevel.Galaxy && sel.System != null) ShowSystem(sel.System, PlanetRef.None);
      else if (level == StarMapLevel.System && sel.Planet.IsValid) ShowPlanet(sel.Planet, null);
    }

    // MARK: Selection

    public StarMapSelection Selection {
      // Reads the current canvas's selected index. A galaxy selection carries only the star, a
      // system selection adds the planet, and a planet selection adds the item. When the canvas
      // gives nothing at that index, the result is the default, empty selection.
      get {
        switch (level) {
          case StarMapLevel.Galaxy: {
            var s = galaxy.SystemAt(galaxy.selectedIndex);
            return s == null ? default : new StarMapSelection(level, s, PlanetRef.None, null);
          }
          case StarMapLevel.System: {
            var p = system.PlanetAt(system.selectedIndex);
            return p.IsValid ? new StarMapSelection(level, viewSystem, p, null) : default;
          }
          default: {
            var item = planet.ItemAt(planet.selectedIndex);
            return item == null ? default : new StarMapSelection(level, viewSystem, viewPlanet, item);
          }
        }
      }
    }

    /// <summary>
    /// The action for the current selection, given by its host: how to describe it (its
    /// label, whether it is allowed, a note) and how to run it.
    /// </summary>
    public void SetAction(Func<StarMapSelection, StarMapAction> describe, Action<StarMapSelection> run) {
      // Redrawn at once so the action button and note show for the current selection.
      actionLabel = describe;
      actionRun = run;
      RefreshDetails(force: true);
    }

    /// <summary>
    /// Re-derives the action button for the current selection. For when the action depends
    /// on something other than the selection.
    /// </summary>
    public void RefreshAction() {
      UpdateFooter(Selection, openLabel);
    }

    /// <summary>The key hint shown on the action button.</summary>
    public string ActionHint { set { if (action != null) action.hint = value ?? ""; } }

    /// <summary>What the action button does to the current selection. None where there is nothing to do.</summary>
    public StarMapAction CurrentAction =>
      actionLabel == null || Selection.IsEmpty ? StarMapAction.None : actionLabel(Selection);

    /// <summary>
    /// Runs the action. Returns false where there is none, none is wired, or it is refused:
    /// a refusal also flags the note, or the button, with an error.
    /// </summary>
    public bool RunAction() {
      // Checks in order: a selection and both host callbacks present, then an action that is not
      // None, then an enabled one. Only after all three does it run the action.
      var sel = Selection;
      if (sel.IsEmpty || actionRun == null || actionLabel == null) return false;
      var a = actionLabel(sel);
      if (a.IsNone) return false;
      if (!a.Enabled) {
        // The refusal note names what went wrong. Without it there is nothing to name.
        UIMotion.Error(actionNote != null && !actionNote.ClassListContains("hv-motion-hidden") ? actionNote : action);
        return false;
      }
      actionRun(sel);
      return true;
    }

    void SelectionMoved() {
      // Not forced, so a pick that lands on the same key as the drawn details skips the redraw.
      RefreshDetails(force: false);
      SyncDirectorySelection();
      SelectionChanged?.Invoke(Selection);
    }

    // MARK: Drawing

    void BuildCrumbs() {
      // Rebuilt from scratch on every level switch. At the planet level it reads Galaxy › system
      // name › planet name.
      crumbs.Clear();
      // At the galaxy level this crumb is current, so `AddCrumb` attaches no click.
      AddCrumb("Galaxy", level == StarMapLevel.Galaxy, () => ShowGalaxy(viewSystem));
      if (level >= StarMapLevel.System && viewSystem != null) {
        AddChevron();
        AddCrumb(viewSystem.Name, level == StarMapLevel.System, () => ShowSystem(viewSystem, viewPlanet));
      }
      if (level == StarMapLevel.Planet) {
        AddChevron();
        AddCrumb(viewPlanet.Name, true, null);
      }
    }

    void AddCrumb(string text, bool current, Action go) {
      var crumb = new CapsButton(text, null);
      crumb.AddToClassList("hv-crumb");
      crumb.EnableInClassList("hv-crumb--current", current);
      // The current crumb cannot take focus, so pad navigation skips it.
      crumb.focusable = !current;
      if (!current && go != null) crumb.clicked += go;
      crumbs.Add(crumb);
    }

    void AddChevron() {
      var chevron = new VisualElement { pickingMode = PickingMode.Ignore };
      chevron.AddToClassList("hv-crumbs__chevron");
      crumbs.Add(chevron);
    }

    /// <summary>
    /// Each level has its own marks, so the legend is cleared and rebuilt rather than patched.
    /// </summary>
    void BuildLegend() {
      legend.Clear();
      switch (level) {
        case StarMapLevel.Galaxy:
          LegendRow(Glyph(MapItemKind.LandingZone, "hv-map-glyph--gold"), "You're here");
          LegendRow(Line("hv-map-legend__line--range"), "Jump range");
          LegendRow(Line(null), "In jump range");
          // The course line appears only when a course leads to a system other than the current
          // one.
          if (context.Course.IsValid && context.Course.System != context.System)
            LegendRow(Line("hv-map-legend__line--route"), "Course");
          break;

        case StarMapLevel.System: {
          // One row per distinct archetype, in the order of the planets; the set drops repeats.
          var seen = new HashSet<string>();
          if (viewSystem != null)
            foreach (var p in viewSystem.Planets)
              if (seen.Add(p.Archetype))
                LegendRow(Swatch(p.Archetype), StarMapText.ArchetypeName(p.Archetype));
          break;
        }

        default: {
          var data = PlanetMapData.Of(viewPlanet);
          bool town = false;
          // The settlement row appears only if some location on the planet is a town.
          if (data != null) foreach (var it in data.Locations) town |= it.Kind == MapItemKind.Town;
          if (town) LegendRow(Glyph(MapItemKind.Town, "hv-map-glyph--gold"), "Settlement");
          LegendRow(Glyph(MapItemKind.LandingZone, "hv-map-glyph--gold"), "Landing zone");
          if (data != null && data.ScavCamps > 0) LegendRow(Glyph(MapItemKind.ScavCamp, null), "Scav camp");
          if (data != null && data.Derelicts > 0) LegendRow(Glyph(MapItemKind.Derelict, null), "Derelict");
          if (data != null && data.CrashSites > 0) LegendRow(Glyph(MapItemKind.CrashSite, null), "Crash site");
          bool outpost = false, contract = false;
          // Outpost and contract rows appear only when one of the context's entries is on this
          // planet.
          foreach (var t in context.Outposts) outpost |= t.Planet == viewPlanet;
          foreach (var t in context.Contracts) contract |= t.Planet == viewPlanet;
          if (outpost) LegendRow(Glyph(MapItemKind.Outpost, "hv-map-glyph--outpost"), "Outpost");
          if (contract) LegendRow(Glyph(MapItemKind.Contract, "hv-map-glyph--bright"), "Contract");
          // The "You" row needs both a known position and the viewed planet being yours.
          if (context.HasPosition && context.Planet == viewPlanet)
            LegendRow(Glyph(MapItemKind.You, "hv-map-glyph--bright"), "You");
          // The legend always ends with this row; it uses a gold derelict glyph to explain the
          // gold marks.
          LegendRow(Glyph(MapItemKind.Derelict, "hv-map-glyph--gold"), "Gold marks: you can land there");
          break;
        }
      }
    }

    void LegendRow(VisualElement mark, string text) {
      // Every legend part ignores picking, so the legend never takes pointer events from the map.
      var row = new VisualElement { pickingMode = PickingMode.Ignore };
      row.AddToClassList("hv-map-legend__row");
      var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
      swatch.AddToClassList("hv-map-legend__swatch");
      swatch.Add(mark);
      row.Add(swatch);
      var label = new Label(text) { pickingMode = PickingMode.Ignore };
      label.AddToClassList("hv-map-legend__label");
      row.Add(label);
      legend.Add(row);
    }

    static MapGlyph Glyph(MapItemKind kind, string modifier) {
      var g = new MapGlyph { kind = kind };
      if (modifier != null) g.AddToClassList(modifier);
      return g;
    }

    static VisualElement Line(string modifier) {
      var line = new VisualElement { pickingMode = PickingMode.Ignore };
      line.AddToClassList("hv-map-legend__line");
      if (modifier != null) line.AddToClassList(modifier);
      return line;
    }

    static VisualElement Swatch(string archetype) {
      var s = new VisualElement { pickingMode = PickingMode.Ignore };
      s.AddToClassList("hv-map-swatch");
      // "temperate" keeps the base swatch class; any other archetype adds a modifier class named
      // after it.
      if (archetype != "temperate") s.AddToClassList("hv-map-swatch--" + archetype);
      return s;
    }

    void RefreshDetails(bool force, bool animate = true) {
      if (details == null) return;
      // With an empty selection, the pane falls back to the level's own subject: the viewed
      // planet, the viewed system, or the home system at the galaxy level.
      var sel = Selection;
      var system = sel.System;
      var planet = sel.Planet;
      var item = sel.Item;
      if (sel.IsEmpty) {
        if (level == StarMapLevel.Planet) { system = viewSystem; planet = viewPlanet; }
        else if (level == StarMapLevel.System) system = viewSystem;
        else system = context.System;
      }
      // The key covers system, planet, item, level and context. Picking the same star twice gives
      // the same key, and an unforced call then returns early.
      var key = (system?.SpaceKey ?? "") + "|" + planet.Key + "|" + (item?.Id ?? "") +
        "|" + level + "|" + contextKey;
      if (!force && key == shownDetails) return;
      // True only when a previous draw exists and differs, so the first draw never animates.
      bool changed = key != shownDetails && shownDetails != null;
      shownDetails = key;

      // Empty only when no system can be found, for example at the galaxy level with nothing
      // selected and no home system.
      bool has = system != null;
      details.EnableInClassList("hv-motion-hidden", !has);
      detailsEmpty.EnableInClassList("hv-motion-hidden", has);

      // Every section is emptied and the list heading hidden, so each builder starts from blank
      // and only shows what it fills.
      detailsIcon.Clear();
      detailsTags.Clear();
      detailsStats.Clear();
      detailsList.Clear();
      detailsListHeading.EnableInClassList("hv-motion-hidden", true);
      SetAbout(null);

      if (!has) {
        detailsEmptyTitle.text = "Nothing selected";
        detailsEmptyText.text = level == StarMapLevel.Galaxy
          ? "Choose a star to see its planets and how far it is."
          : level == StarMapLevel.System
            ? "Choose a planet to see what's on it."
            : "Choose a landing zone or a settlement to see where it is.";
        UpdateFooter(sel, null);
        return;
      }

      // The most specific subject wins: item, then planet, then system.
      if (item != null) ItemDetails(system, planet, item);
      else if (planet.IsValid) PlanetDetails(system, planet);
      else SystemDetails(system);

      string openLabel = null;
      // "View planet" for a planet selected above the planet level, "View system" for a star at
      // the galaxy level. Otherwise null, which hides the open button.
      if (item == null && planet.IsValid && level != StarMapLevel.Planet) openLabel = "View planet";
      else if (item == null && !planet.IsValid && level == StarMapLevel.Galaxy) openLabel = "View system";
      UpdateFooter(sel, openLabel);

      // Adding the hidden class and then calling `UIMotion.Show` replays the fade on the pane.
      if (animate && changed && AnimateDetails && details.panel != null) {
        details.AddToClassList("hv-motion--quick");
        details.AddToClassList("hv-motion-hidden");
        UIMotion.Show(details);
      }
    }

    /// <summary>Shows or hides the open label and the action button for the current selection.</summary>
    void UpdateFooter(StarMapSelection sel, string open) {
      // Stores the label for `RefreshAction`. A null label hides the open button.
      openLabel = open;
      this.open.text = open ?? "";
      this.open.EnableInClassList("hv-motion-hidden", open == null);

      var a = (actionLabel != null && !sel.IsEmpty) ? actionLabel(sel) : StarMapAction.None;
      action.EnableInClassList("hv-motion-hidden", a.IsNone);
      if (!a.IsNone) {
        // Text and note are assigned only when they differ from what is shown.
        if (action.text != a.Label) action.text = a.Label;
        action.SetEnabled(a.Enabled);
      }
      if (actionNote == null) return;
      bool hasNote = !a.IsNone && !string.IsNullOrEmpty(a.Note);
      actionNote.EnableInClassList("hv-motion-hidden", !hasNote);
      // The refused style applies only when a note is showing and the action marks itself refused.
      actionNote.EnableInClassList("hv-starmap__note--refused", hasNote && a.Refused);
      if (hasNote && actionNote.text != a.Note) actionNote.text = a.Note;
    }

    /// <summary>
    /// The header is the star glyph, name and class. Then come tags, then stats measured from the
    /// home system, then the planet list.
    /// </summary>
    void SystemDetails(GalaxySystem s) {
      var glyph = new StarGlyph();
      glyph.AddToClassList("hv-starmap__glyph");
      glyph.Set(s.Star);
      detailsIcon.Add(glyph);
      detailsTitle.text = s.Name;
      detailsSubtitle.text = string.Format(CultureInfo.InvariantCulture, "Class {0} star", s.Star.Class);

      var here = context.System;
      if (s == here) Tag("You're here", false);
      if (context.Course.IsValid && context.Course.System == s && s != here)
        Tag("Course", true);
      // For another star: distance, jumps and jump range. If in range, warp time; otherwise, with
      // at least one hop, an approximate travel time with no in-system steps. For the current
      // star, this shows "You're here".
      if (s != here && here != null) {
        Stat("Distance", StarMapText.Ly(here.DistanceTo(s)), false, null);
        int hops = StarMapGalaxy.Hops(here, s);
        Stat("Jumps", StarMapText.Jumps(hops), true, null);
        bool canJump = JumpRules.CanJump(here, s);
        Stat("Jump range", canJump ? "In range" : "Out of range",
          true, canJump ? "hv-starmap__stat-text--accent" : "hv-starmap__stat-text--muted");
        if (canJump) {
          Stat("Jump time", StarMapText.Duration(JumpRules.WarpSeconds(here, s)), false, null);
        } else if (hops > 0) {
          Stat("Travel time", StarMapText.About(TravelRules.TravelSeconds(here, s, 0), value: true), true, null);
        }
      } else {
        Stat("Distance", "You're here", true, "hv-starmap__stat-text--accent");
      }
      Stat("Planets", s.Planets.Count.ToString(CultureInfo.InvariantCulture), false, null);

      detailsListHeading.text = "Planets";
      detailsListHeading.EnableInClassList("hv-motion-hidden", false);
      foreach (var p in s.Planets) {
        var data = PlanetMapData.Of(p.Ref);
        // Copied to a local that the row callbacks capture. Each row opens its own planet, and the
        // row for the player's planet is marked selected.
        var target = p.Ref;
        var row = ListRowFor(p.Name,
          StarMapText.ArchetypeName(p.Archetype),
          StarMapText.Count(data.LandingZones, "1 landing zone", "{0} landing zones"),
          Swatch(p.Archetype));
        row.RegisterCallback<ClickEvent>(_ => ShowPlanet(target, null));
        row.RegisterCallback<NavigationSubmitEvent>(_ => ShowPlanet(target, null));
        row.selected = target == context.Planet;
        detailsList.Add(row);
      }
    }

    void PlanetDetails(GalaxySystem s, PlanetRef planet) {
      var info = planet.Info;
      var data = PlanetMapData.Of(planet);
      detailsIcon.Add(Swatch(info.Archetype));
      detailsTitle.text = planet.Name;
      detailsSubtitle.text = string.Format(CultureInfo.InvariantCulture,
        "{0} in the {1} system", StarMapText.ArchetypeName(info.Archetype), s.Name);

      // The about line combines the archetype with the first town on the planet, or null if there
      // is none.
      SetAbout(StarMapText.PlanetLine(info.Archetype, TownOf(data)));

      if (planet == context.Planet) Tag("You're here", false);
      if (context.Course.IsValid && context.Course.Planet == planet) Tag("Course", true);

      var here = context.System;
      if (here != null && s != here) {
        Stat("Distance", StarMapText.Ly(here.DistanceTo(s)), false, null);
        Stat("Jumps", StarMapText.Jumps(StarMapGalaxy.Hops(here, s)), true, null);
        // Counts one in-system step. The stat is shown only when the returned time is
        // non-negative.
        float travel = TravelRules.TravelSeconds(here, s, inSystemSteps: 1);
        if (travel >= 0) Stat("Travel time", StarMapText.About(travel, value: true), true, null);
      }
      Stat("Landing zones", data.LandingZones.ToString(CultureInfo.InvariantCulture), false, null);
      Stat("Scav camps", data.ScavCamps.ToString(CultureInfo.InvariantCulture), false, null);
      Stat("Derelicts", data.Derelicts.ToString(CultureInfo.InvariantCulture), false, null);
      Stat("Crash sites", data.CrashSites.ToString(CultureInfo.InvariantCulture), false, null);

      // Each zone row opens this planet with the zone's id, which `ShowPlanet` resolves through
      // `IndexOfZone`.
      var zones = SystemLayout.AuthoredZonesOf(planet);
      if (zones.Count > 0) {
        detailsListHeading.text = "Landing zones";
        detailsListHeading.EnableInClassList("hv-motion-hidden", false);
        foreach (var z in zones) {
          var id = z.Id;
          var row = ListRowFor(z.DisplayName, StarMapDirectory.ZoneCaption(z), "",
            Glyph(z.Location.Kind == LocationKind.Settlement ? MapItemKind.Town : MapItemKind.LandingZone,
              "hv-map-glyph--gold"));
          row.RegisterCallback<ClickEvent>(_ => ShowPlanet(planet, id));
          row.RegisterCallback<NavigationSubmitEvent>(_ => ShowPlanet(planet, id));
          detailsList.Add(row);
        }
      }
    }

    void ItemDetails(GalaxySystem s, PlanetRef planet, PlanetMapItem it) {
      // Contracts and the player's marker use the bright glyph, outposts the outpost glyph, and
      // landable places or landing zones gold. Anything else is plain.
      var glyph = Glyph(it.Kind, it.Kind == MapItemKind.Contract || it.Kind == MapItemKind.You ? "hv-map-glyph--bright"
        : it.Kind == MapItemKind.Outpost ? "hv-map-glyph--outpost"
        : it.Landable || it.Kind == MapItemKind.LandingZone ? "hv-map-glyph--gold" : null);
      glyph.AddToClassList("hv-starmap__glyph");
      detailsIcon.Add(glyph);
      detailsTitle.text = it.Name;
      // A contract's subtitle uses the scav camp kind name.
      var kindName = it.Kind == MapItemKind.Contract ? MapItemKind.ScavCamp : it.Kind;
      detailsSubtitle.text = string.Format(CultureInfo.InvariantCulture,
        "{0} on {1}", PlanetMapData.KindName(kindName), planet.Name);

      if (it.Kind == MapItemKind.Contract) Tag("Contract", false);
      // The "Landing zone" tag marks landable items that are not already a landing zone or town.
      if (it.Landable && it.Kind != MapItemKind.LandingZone && it.Kind != MapItemKind.Town) Tag("Landing zone", true);
      if (context.Course.IsValid && it.Zone != null && context.Course.Zone == it.Zone) Tag("Course", true);

      // Distance appears only on your own planet with a known position, and never for your own
      // marker.
      if (context.HasPosition && context.Planet == planet && it.Kind != MapItemKind.You)
        Stat("Distance",
          string.Format(CultureInfo.InvariantCulture, "{0} away",
            StarMapText.Metres(Vector2.Distance(context.Position, it.Position))),
          true, null);

      if (it.Kind != MapItemKind.Town) {
        var z = PlanetMapData.NearestNamedZone(planet, it.Position, it.Zone, out float d, out string bearing);
        if (z != null) {
          // Under 150 the stat reads "Beside" plus the zone name. Otherwise the format arguments
          // give metres, bearing, then the name: with d = 420, that is the metres text for 420,
          // the bearing, "of", and the zone.
          Stat("Near", d < 150f
            ? string.Format(CultureInfo.InvariantCulture, "Beside {0}", z.DisplayName)
            : string.Format(CultureInfo.InvariantCulture, "{1} {2} of {0}", z.DisplayName,
                StarMapText.Metres(d), bearing), true, null);
        }
      }
      Stat("Planet", planet.Name, true, null);
      Stat("System", s.Name, true, null);
    }

    /// <summary>Shows the about text, or hides its section when there is none.</summary>
    void SetAbout(string text) {
      // Tolerates a layout without the about section. Null or empty text hides it.
      if (detailsAboutSection == null) return;
      detailsAboutSection.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(text));
      if (!string.IsNullOrEmpty(text)) detailsAbout.text = text;
    }

    static string TownOf(PlanetMapData data) {
      // Returns the name of the first town in location order, or null.
      if (data != null) foreach (var item in data.Locations) if (item.Kind == MapItemKind.Town) return item.Name;
      return null;
    }

    void Tag(string text, bool outline) {
      var tag = new CapsLabel(text) { pickingMode = PickingMode.Ignore };
      tag.AddToClassList("hv-tag");
      if (outline) tag.AddToClassList("hv-tag--outline");
      detailsTags.Add(tag);
    }

    /// <summary>
    /// `words` adds the text style for non-numeric values; `modifier` adds one more class when
    /// given.
    /// </summary>
    void Stat(string label, string value, bool words, string modifier) {
      var cell = new VisualElement();
      cell.AddToClassList("hv-tooltip__stat");
      var l = new CapsLabel(label);
      l.AddToClassList("hv-tooltip__stat-label");
      var v = new Label(value);
      v.AddToClassList("hv-tooltip__stat-value");
      if (words) v.AddToClassList("hv-starmap__stat-text");
      if (modifier != null) v.AddToClassList(modifier);
      cell.Add(l); cell.Add(v);
      detailsStats.Add(cell);
    }

    static ItemRow ListRowFor(string title, string caption, string amount, VisualElement icon) {
      var row = new ItemRow { title = title, caption = caption, amount = amount };
      row.AddToClassList("hv-item-row--place");
      row.Add(icon);
      return row;
    }

    // MARK: Searching

    /// <summary>Sets the search text, which refilters the results.</summary>
    public void Search(string text) {
      // Null becomes empty. The value-changed callback registered in the constructor performs the
      // refilter.
      search.value = text ?? "";
    }

    /// <summary>Narrows the directory to one kind of place.</summary>
    public void SetFilter(DirectoryFilter filter) {
      // Chips are re-highlighted before the results are rebuilt under the new filter.
      this.filter = filter;
      foreach (var chip in chips)
        chip.EnableInClassList("hv-chip--active", (DirectoryFilter)chip.userData == filter);
      Refilter();
    }

    void Refilter() {
      // Fills `matches` with at most `MaxResults` entries. The returned total is formatted with
      // grouping, so 1234 shows as "1,234".
      int total = StarMapDirectory.Shared.Search(search.value, filter, context, matches, MaxResults);
      count.text = total.ToString("N0", CultureInfo.InvariantCulture);

      // Grows the pool to the match count. Each new row captures its own index, so a click or
      // submit goes to whatever entry that slot holds at the time.
      while (rows.Count < matches.Count) {
        var row = new ItemRow();
        row.AddToClassList("hv-item-row--place");
        int index = rows.Count;
        row.RegisterCallback<ClickEvent>(_ => Choose(index));
        row.RegisterCallback<NavigationSubmitEvent>(_ => Choose(index));
        rows.Add(row);
        rowEntries.Add(null);
      }

      // Rows past the matches are detached and their entries cleared. Rows within are re-bound
      // only when their entry reference changed, so unchanged rows keep their elements. Because
      // detachment always takes a tail of the pool, re-adding in index order keeps rows in match
      // order. Example: 40 pooled rows and 12 matches leave rows 12 to 39 detached.
      for (int i = 0; i < rows.Count; i++) {
        var row = rows[i];
        if (i >= matches.Count) {
          if (row.parent != null) row.RemoveFromHierarchy();
          rowEntries[i] = null;
          continue;
        }
        var d = matches[i];
        if (row.parent == null) results.Add(row);
        if (!ReferenceEquals(rowEntries[i], d)) {
          rowEntries[i] = d;
          row.title = d.Name;
          // The caption adds " · " and the location only when the location text is non-empty.
          row.caption = d.Where.Length > 0 ? d.Caption + " · " + d.Where : d.Caption;
          row.amount = Amount(d);
          row.Clear();
          row.Add(EntryIcon(d));
        }
      }

      noResults.EnableInClassList("hv-motion-hidden", matches.Count > 0);
      SyncDirectorySelection();
    }

    string Amount(DirectoryEntry e) {
      // Landing zones show metres from you, and only on your own planet. Other entries show
      // nothing with no home system or in your own system. A star in jump range shows distance and
      // warp time; anything else shows distance alone.
      var here = context.System;
      if (e.Kind == DirectoryKind.LandingZone) {
        return context.HasPosition && e.Planet == context.Planet
          ? StarMapText.Metres(Vector2.Distance(context.Position, e.Position)) : "";
      }
      if (here == null || e.System == here) return "";
      if (e.Kind == DirectoryKind.System && JumpRules.CanJump(here, e.System))
        return string.Format(CultureInfo.InvariantCulture, "{0} · {1}",
          StarMapText.Ly(here.DistanceTo(e.System)),
          StarMapText.Duration(JumpRules.WarpSeconds(here, e.System)));
      return StarMapText.Ly(here.DistanceTo(e.System));
    }

    /// <summary>
    /// Stars use a star glyph and planets an archetype swatch. A zone uses its settlement's kind
    /// when it has one, otherwise its location's kind, and the plain landing-zone glyph when the id
    /// is not found.
    /// </summary>
    static VisualElement EntryIcon(DirectoryEntry e) {
      switch (e.Kind) {
        case DirectoryKind.System: {
          var glyph = new StarGlyph();
          glyph.AddToClassList("hv-starmap__glyph");
          glyph.Set(e.System.Star);
          return glyph;
        }
        case DirectoryKind.Planet:
          return Swatch(e.Planet.Info.Archetype);
        default: {
          var zone = SystemLayout.FindZoneById(e.ZoneId);
          var kind = zone != null
            ? PlanetMapData.KindOf(zone.Settlement != null ? zone.Settlement.LocationKind : zone.Location.Kind)
            : MapItemKind.LandingZone;
          var glyph = Glyph(kind, "hv-map-glyph--gold");
          glyph.AddToClassList("hv-starmap__glyph");
          return glyph;
        }
      }
    }

    void Choose(int index) {
      // Ignores indices out of range and slots whose row is detached, since those hold null.
      if (index < 0 || index >= rowEntries.Count || rowEntries[index] == null) return;
      JumpTo(rowEntries[index]);
    }

    /// <summary>Shows the matching level with the thing itself selected.</summary>
    public void JumpTo(DirectoryEntry e) {
      if (e == null) return;
      // Stars open the galaxy and are then brought into view with an extra argument of 120f.
      // Planets open their system with the planet selected, and landing zones open their planet
      // with the zone id.
      switch (e.Kind) {
        case DirectoryKind.System:
          ShowGalaxy(e.System);
          galaxy.EnsureVisible(e.System.Position, 120f);
          break;

        case DirectoryKind.Planet:
          ShowSystem(e.System, e.Planet);
          break;

        default:
          ShowPlanet(e.Planet, e.ZoneId);
          break;
      }
    }

    /// <summary>Keeps the result list in step with the map, without moving the map.</summary>
    void SyncDirectorySelection() {
      // Highlights only the entry matching the deepest part of the selection. A zone entry needs
      // the same zone id, a planet entry an equal planet, and a star entry the same system
      // instance. It never scrolls or refocuses.
      var sel = Selection;
      for (int i = 0; i < rows.Count; i++) {
        var e = rowEntries[i];
        bool selected = false;
        if (e != null && !sel.IsEmpty) {
          if (sel.Item != null)
            selected = e.Kind == DirectoryKind.LandingZone && sel.Item.Zone != null &&
              e.ZoneId == sel.Item.Zone.Id;
          else if (sel.Planet.IsValid)
            selected = e.Kind == DirectoryKind.Planet && e.Planet == sel.Planet;
          else
            selected = e.Kind == DirectoryKind.System && ReferenceEquals(e.System, sel.System);
        }
        rows[i].selected = selected;
      }
    }
  }
}
