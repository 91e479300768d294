using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>The navigation screen opened from the pilot's seat: the star map beside a courses panel
    /// whose description and button say how the configured course meets the ship now: spool-and-jump,
    /// descend, or why the course is not ready. It reads the ship's network state. Opening grabs the
    /// cursor, closing restores it; at most one system screen is open (GameMenu). Opening is local
    /// only, never networked.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class NavMapScreen : MonoBehaviour
    {
        // Wording of the screen.
        public const string SetCourseLabel = "Set course";
        public const string CourseSetLabel = "Course set";
        public const string NoteInRangeText = "In jump range, {0} in warp. Jump to it from space.";
        public const string NoteSystemViaText = "{0}, through {1}. Jump from space, one system at a time.";
        public const string NoteOtherSystemText = "In the {0} system, {1}.";
        public const string NoteOtherSystemViaText = "In the {0} system, {1}, through {2}.";
        public const string NoteNearestZoneText = "The course goes to {0}, {1} away. Fly the rest by hand.";
        public const string NoteJoinText = "{0} {1}";
        public const string LocationPlanetText = "On {0}, near {1}";
        public const string LocationOrbitText = "In orbit of {0}, {1} from it";
        public const string LocationSpaceText = "In space, {0} from {1}";
        public const string SystemLineText = "In the {0} system";
        public const string NoCourseValue = "No course";
        public const string NoCourseHint = "Choose a place on the map and set a course to it.";
        public const string RouteJumpText = "On {0}. Jump to its orbit, then descend to arrive above it.";
        public const string RouteJumpHereText = "On {0}. Jump to orbit, then descend to arrive above it.";
        public const string RouteReEnterText = "On {0}. Descend to arrive 350 m above it, then land by hand.";
        public const string RoutePlanetText = "Jump to {0}'s orbit, then choose a landing zone.";
        public const string RouteSystemText = "{0}. Jump to it from space.";
        public const string RouteSystemViaText = "{0}, through {1}. Jump to each from space.";
        public const string RouteOtherSystemText = "In the {0} system, {1}. Jump there from space, then on to {2}.";
        public const string RouteOtherSystemViaText = "In the {0} system, {1}, through {3}. Jump there from space, then on to {2}.";
        public const string OneJumpText = "1 jump away";
        public const string JumpsText = "{0} jumps away";
        public const string JumpsTimedText = "{0} ({1})";
        public const string ReadyJumpText = "Ready to jump to {0}'s orbit.";
        public const string ReadySystemJumpText = "Ready to jump to {0}.";
        public const string ReadyReEnterText = "Ready to descend to {0}.";
        public const string SystemJumpLabel = "Jump to {0}";
        public const string JumpLabel = "Jump to {0}'s orbit";
        public const string ReEnterLabel = "Descend to {0}";
        public const string CancelLabel = "Cancel";
        public const string ClearCourseLabel = "Clear course";
        public const string ListPairText = "{0} and {1}";
        public const string ListSeparator = ", ";
        /// <summary>Right-stick pan speed across the map, in screen units per second.</summary>
        public const float MapPanSpeed = 900f;
        /// <summary>Zoom factor per second at full trigger travel.</summary>
        public const float MapZoomSpeed = 3f;

        NebulaClient _client;
        VisualElement _root;
        VisualElement _panel;
        Label _status;
        CapsButton _go;
        CapsButton _clear;
        CapsButton _close;
        ToastStack _toasts;
        StarMapView _map;
        bool _open;
        Destination _picked;
        float _pickedAt;
        // What the map's own action would do, mirrored from the shown course so the map gets the same
        // labels and gates the Set course button does. Null scope until there is a shown course.
        Destination _actionCourse;
        bool _actionTravelling;
        string _actionScope;
        Vector3 _actionAbsolute;
        readonly StarMapContext _context = new StarMapContext();
        string _shown = "";

        // Test surface: the map and its open state are inspection state, not gameplay.
        public bool IsOpen => _open;
        public StarMapView Map => _map;

        void Awake()
        {
            // Client-only presentation; stays off on a server and on a bot.
            if (NebulaRuntime.IsClient && !CommandLine.Has("nebula-bot")) return;

            GetComponent<UIDocument>().enabled = false;
            enabled = false;
        }

        void OnEnable()
        {
            InputGlyphs.Changed += UpdateHints;
            // Ship notices are shown as toasts on the map while it covers the screen.
            PlayerController.ShipNoticeReceived += OnShipNotice;
        }

        void OnDisable()
        {
            InputGlyphs.Changed -= UpdateHints;
            PlayerController.ShipNoticeReceived -= OnShipNotice;
            // Disabling while open hands the GameMenu slot back, otherwise no other system screen
            // could open.
            if (_open) GameMenu.Close(this);
            _open = false;
        }

        bool Bind()
        {
            var ui = GetComponent<UIDocument>();
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == ui.rootVisualElement?.Q("navmap")) return true;
            _root = ui.rootVisualElement?.Q("navmap");
            if (_root == null) return false;

            _panel = _root.Q("navmap-panel");
            _status = _root.Q<Label>("navmap-status");
            _go = _root.Q<CapsButton>("navmap-go");
            _clear = _root.Q<CapsButton>("navmap-clear");
            _close = _root.Q<CapsButton>("navmap-close");
            _toasts = _root.Q<ToastStack>("navmap-toasts");
            _map = new StarMapView(_root.Q("navmap-starmap"));
            _map.SetAction(DescribeAction, sel => Pick(sel.Destination));
            _go.clicked += Go;
            _clear.clicked += ClearCourse;
            _close.clicked += Close;
            UpdateHints();
            _root.AddToClassList("hv-motion-hidden");
            // A rebind resets to closed; if the screen was open, its GameMenu slot is released
            // first so it is not left holding the one open screen.
            if (_open) GameMenu.Close(this);
            _open = false;
            _shown = "";
            return true;
        }

        void Update()
        {
            // The document's root can be rebuilt or detached at any time; a null panel means the
            // tree must be queried again before use.
            if (_root == null || _root.panel == null)
            {
                if (!Bind()) return;
            }

            // The hints follow the current device: polled once, before the map reads the labels back.
            InputGlyphs.Poll();

            if (_client == null) _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            PlayerController pawn = LocalPawn();
            ShipController seat = CanOpen(pawn) ? pawn.SeatShip : null;

            if (!_open)
            {
                // Only the seated pilot opens the screen, and only from the locked flight cursor.
                if (seat == null || !GameControls.Ready || GameMenu.BlocksGameplay) return;
                // Requiring the locked cursor keeps the open key from firing while another
                // cursor-owning screen is in front.
                if (Cursor.lockState == CursorLockMode.Locked && GameControls.NavMap.WasPressedThisFrame()) Open();
                return;
            }

            // Back to the locked flight cursor if the ship is gone, jumping, or descending while the
            // screen is open.
            if (seat == null || seat.TravelPhase == TravelPhase.Jumping || seat.TravelPhase == TravelPhase.ReEntering)
            {
                Close();
                return;
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Refresh(pawn, seat);
            _map.Update();

            if (!GameControls.Ready) return;
            bool typing = _map.IsTyping;

            // Back steps out of the map's drill-down first and closes the screen once there is nothing
            // left to step out of. The open key closes it again; while typing only a gamepad press does.
            if (GameControls.MenuMap.WasPressedThisFrame() || GameControls.MenuBack.WasPressedThisFrame())
            {
                // Back returns false once the map has no drill-down left, and only then does the
                // screen close.
                if (!_map.Back()) Close();
                return;
            }
            // A gamepad NavMap press always closes, even while typing; the keyboard key and the
            // keyboard menu toggle close only when not typing, so those keys can be typed into the
            // map.
            if ((FromGamepad(GameControls.NavMap) && GameControls.NavMap.WasPressedThisFrame())
                || (!typing && (GameControls.NavMap.WasPressedThisFrame()
                    || (GameControls.MenuToggle.WasPressedThisFrame() && !FromGamepad(GameControls.MenuToggle)))))
            {
                Close();
                return;
            }

            // While typing into the map, the pad's map controls stand clear.
            if (typing) return;

            UpdateGamepad();
        }

        /// <summary>The pad's controls on the map: confirm toggles the map's focus, the quit button runs
        /// the map's action, the tab buttons are Go and Clear course, the right stick pans and the
        /// triggers zoom.</summary>
        void UpdateGamepad()
        {
            Gamepad pad = Gamepad.current;
            if (pad == null) return;

            // With the pad in use and nothing focused, focus goes back to the map so pad input
            // keeps a target.
            if (InputGlyphs.UsingGamepad && _root.panel?.focusController?.focusedElement == null)
                _map.FocusMap();
            if (GameControls.MenuConfirm.WasPressedThisFrame()) _map.ToggleFocus();
            else if (GameControls.MenuQuit.WasPressedThisFrame())
            {
                if (_map.RunAction()) UISound.Play("press_primary");
            }
            else if (GameControls.MenuNextTab.WasPressedThisFrame() && FromGamepad(GameControls.MenuNextTab))
            {
                // The sound plays only when Go would act; a hidden or disabled button plays
                // nothing and Go shows the error.
                if (_go.enabledSelf && !_go.ClassListContains("hv-motion-hidden"))
                    UISound.Play(_go.ClassListContains("hv-button--danger") ? "back" : "press_primary");
                Go();
            }
            else if (GameControls.MenuPreviousTab.WasPressedThisFrame() && FromGamepad(GameControls.MenuPreviousTab))
            {
                if (!_clear.ClassListContains("hv-motion-hidden")) UISound.Play("back");
                ClearCourse();
            }

            // Delta is capped at 0.1 s so a long frame cannot throw the pan or zoom far in one
            // step.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Vector2 pan = pad.rightStick.ReadValue();
            // Dead zone of 0.2 on stick magnitude (0.04 squared). Y is negated because screen
            // space grows downward.
            if (pan.sqrMagnitude > 0.04f) _map.Pan(new Vector2(pan.x, -pan.y) * (MapPanSpeed * delta));
            float zoom = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
            // The zoom factor is 3 to the power of trigger travel times delta: full right trigger
            // for 0.1 s gives 3^0.1, about 1.116; the left trigger gives the inverse.
            if (Mathf.Abs(zoom) > 0.1f) _map.Zoom(Mathf.Pow(MapZoomSpeed, zoom * delta));
        }

        /// <summary>True when the last press of an action came off a gamepad.</summary>
        static bool FromGamepad(InputAction action)
            => action.activeControl != null && action.activeControl.device is Gamepad;

        static bool CanOpen(PlayerController pawn)
        {
            // Autopilot, incapacity or leaving the pilot's seat all keep the screen closed; in
            // Update they also close an open one.
            if (pawn == null || pawn.Autopilot || pawn.IsIncapacitated || !pawn.IsPiloting || pawn.SeatShip == null) return false;
            // The join screen and the developer console keep the keys while they are open.
            return !JoinScreen.IsVisible && !DevConsole.IsOpen;
        }

        PlayerController LocalPawn()
        {
            NetworkIdentity player = _client != null ? _client.LocalPlayer : null;
            return player != null ? player.GetComponent<PlayerController>() : null;
        }

        /// <summary>Open on demand. Waits out another system screen that is open.</summary>
        public void Open()
        {
            // GameMenu refuses while another system screen is open, and then nothing changes here.
            if (_open || _root == null || !GameMenu.TryOpen(this)) return;
            _open = true;
            // A pick from an earlier opening is dropped and _shown cleared so the first Refresh
            // rebuilds the panel.
            _picked = Destination.None;
            _shown = "";
            UpdateHints();

            // The map reopens where the ship is, so nothing on screen lies about which scope it sits in.
            PlayerController pawn = LocalPawn();
            ShipController seat = pawn != null ? pawn.SeatShip : null;
            if (seat != null)
            {
                Refresh(pawn, seat);
                // Refresh runs first so the map has the ship's context before it is moved to the
                // ship's place.
                ShowWhereTheShipIs(_map, seat.Identity.ScopeKey, TravelRules.AbsoluteOf(seat), seat.Course, false);
            }
            _map.Activate();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UIMotion.Show(_root, MotionEnter.Fade);
            UIMotion.Show(_panel, MotionEnter.Scale);
            // No leftover focus from the screen beneath.
            _root.panel?.focusController?.focusedElement?.Blur();
            // A pad user starts with the map focused.
            if (InputGlyphs.UsingGamepad) _map.FocusMap();
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            GameMenu.Close(this);
            _root.panel?.focusController?.focusedElement?.Blur();
            UIMotion.Hide(_panel, null, MotionExit.Fade);
            UIMotion.Hide(_root, null, MotionExit.Fade);

            PlayerController pawn = LocalPawn();
            // The cursor is relocked only when nothing else wants it; under autopilot, the console
            // or the join screen it stays free.
            if (pawn != null && !pawn.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
                Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>Where the map goes when the screen opens: on or near a planet, that planet with the
        /// course's landing zone selected when it lies there; with a course into another system, the
        /// galaxy with that system selected; otherwise the ship's own system with the course's planet
        /// selected when it lies there.</summary>
        public static void ShowWhereTheShipIs(StarMapView map, string scope, Vector3 absolute, Destination course, bool animate)
        {
            GalaxySystem here = SystemLayout.SystemOf(scope);
            PlanetRef planet = SystemLayout.PlanetOf(scope);
            // Elsewhere only when the course names a system other than the ship's; a course in the
            // ship's own system or with no system does not count.
            bool elsewhere = course.IsValid && course.System != null && course.System != here;
            // In space inside the system without a course elsewhere: the planet the ship orbits, if any.
            if (!planet.IsValid && TravelRules.IsSpace(scope) && !elsewhere) planet = SystemLayout.OrbitingPlanet(scope, absolute);
            if (planet.IsValid)
            {
                LandingZone zone = course.Zone;
                // The course's zone is preselected only when it lies on the shown planet.
                map.ShowPlanet(planet, zone != null && zone.Planet == planet ? zone.Id : null, animate);
                return;
            }
            if (elsewhere)
            {
                map.ShowGalaxy(course.System, animate);
                return;
            }
            if (here != null)
            {
                map.ShowSystem(here, course.Planet.IsValid && course.System == here ? course.Planet : PlanetRef.None, animate);
            }
        }

        // A pick asks the server for the course and holds the highlight until the ship's course takes
        // it over.
        void Pick(Destination course)
        {
            PlayerController pawn = LocalPawn();
            ShipController ship = pawn != null ? pawn.SeatShip : null;
            if (!_open || ship == null || !course.IsValid) return;
            _picked = course;
            _pickedAt = Time.unscaledTime;
            // No request when the ship already has this course; the pick is still held so the
            // highlight updates at once.
            if (ship.Course != course) pawn.RequestTravel(TravelCommand.SetCourse, course);
            _shown = "";
        }

        void ClearCourse()
        {
            PlayerController pawn = LocalPawn();
            ShipController ship = pawn != null ? pawn.SeatShip : null;
            if (!_open || ship == null) return;
            Destination course = ShownCourse(ship);
            // Nothing to clear, or the ship is travelling: the button shakes and no request goes
            // out, matching ClearVisible.
            if (!course.IsValid || ship.IsTravelling)
            {
                UIMotion.Error(_clear);
                return;
            }
            _picked = Destination.None;
            pawn.RequestTravel(TravelCommand.ClearCourse);
            _shown = "";
        }

        void Go()
        {
            PlayerController pawn = LocalPawn();
            ShipController ship = pawn != null ? pawn.SeatShip : null;
            if (!_open || ship == null) return;

            // Cancel is checked before the button gate, so a charge can always be cancelled even
            // if the button state is stale.
            if (ship.TravelPhase == TravelPhase.Charging) { pawn.RequestTravel(TravelCommand.Cancel); return; }
            // The button's own enabled and hidden state is the gate, so the pad's tab button
            // refuses exactly when a click would be impossible.
            if (!_go.enabledSelf || _go.ClassListContains("hv-motion-hidden"))
            {
                UIMotion.Error(_status);
                return;
            }

            Destination course = ShownCourse(ship);
            // The shown course may still be an unconfirmed pick; it is sent again before Go so the
            // server jumps toward what the screen shows.
            if (course.IsValid && ship.Course != course) pawn.RequestTravel(TravelCommand.SetCourse, course);
            pawn.RequestTravel(TravelCommand.Go);
        }

        void OnShipNotice(PlayerController pawn, string text, ShipNoticeKind kind)
        {
            if (!_open || _toasts == null || pawn == null || !pawn.IsOwner || kind == ShipNoticeKind.Dev) return;
            // The same words the HUD would have shown.
            _toasts.Push(Hud.NoticeTitle(text), text, kind == ShipNoticeKind.Refused ? ToastKind.Danger : ToastKind.Info);
        }

        StarMapAction DescribeAction(StarMapSelection selection)
        {
            // A null scope means Refresh has not run yet, so the map offers no action.
            if (_actionScope == null) return StarMapAction.None;
            return SetCourseAction(selection, _actionCourse, _actionTravelling, _actionScope, _actionAbsolute);
        }

        /// <summary>What the map's action would do for the selected node, judged by the same TravelRules
        /// the button uses: Set course when the node changes the course and the gates are open, Course
        /// set when it is already the course, and the reason for the cases the button refuses
        /// (travelling, nothing to do).</summary>
        public static StarMapAction SetCourseAction(StarMapSelection selection, Destination course, bool travelling,
            string scope, Vector3 absolute)
        {
            if (selection.IsEmpty) return StarMapAction.None;
            Destination destination = selection.Destination;
            if (!destination.IsValid) return StarMapAction.None;
            string note = SelectionNote(selection, destination, scope, absolute);
            // The current course is checked before travelling, so it still reads Course set during
            // a jump.
            if (destination == course) return new StarMapAction(CourseSetLabel, false, note);
            if (travelling) return new StarMapAction(SetCourseLabel, false, "The ship is already travelling.", true);
            // A step of None means the rules see nothing to do; the refusal text is used, with a
            // fixed fallback when the rules give none.
            if (TravelRules.Step(scope, absolute, destination).Action == TravelAction.None)
                return new StarMapAction(SetCourseLabel, false,
                    TravelRules.Refusal(scope, absolute, false, 0f, TravelAction.None, destination) ?? "Choose a destination first.", true);
            return new StarMapAction(SetCourseLabel, true, note);
        }

        /// <summary>The selected node's note: how far and through which systems a node in another system
        /// lies, how a planet or landing zone in this system is reached, and the nearest landing zone
        /// with its distance when the selected place has none; null when there is nothing to add.</summary>
        public static string SelectionNote(StarMapSelection selection, Destination destination, string scope, Vector3 absolute)
        {
            GalaxySystem here = SystemLayout.SystemOf(scope);
            GalaxySystem target = destination.System;
            // Without a known system on either end there is nothing to say, so null.
            if (here == null || target == null) return null;

            string travel = null;
            if (target != here)
            {
                List<GalaxySystem> route = JumpRules.Route(here, target);
                // No route between the systems: null, no note at all.
                if (route == null) return null;
                string away = JumpsAwayTimed(here, destination, route.Count);
                string via = Via(route);
                if (destination.Kind == DestinationKind.System)
                    travel = via.Length == 0
                        ? string.Format(CultureInfo.InvariantCulture, NoteInRangeText, StarMapText.Duration(JumpRules.WarpSeconds(here, target)))
                        : string.Format(CultureInfo.InvariantCulture, NoteSystemViaText, away, via);
                else
                    travel = via.Length == 0
                        ? string.Format(CultureInfo.InvariantCulture, NoteOtherSystemText, target.Name, away)
                        : string.Format(CultureInfo.InvariantCulture, NoteOtherSystemViaText, target.Name, away, via);
            }
            else if (destination.Kind == DestinationKind.Planet)
            {
                travel = string.Format(CultureInfo.InvariantCulture, RoutePlanetText, destination.Planet.Name);
            }
            else if (destination.Kind == DestinationKind.Zone)
            {
                // A zone is reached by descending when the step allows it, otherwise by jumping to the
                // planet's orbit first.
                TravelStep step = TravelRules.Step(scope, absolute, destination);
                PlanetRef landedOn = destination.Planet;
                travel = step.Action == TravelAction.ReEnter
                    ? string.Format(CultureInfo.InvariantCulture, RouteReEnterText, landedOn.Name)
                    : string.Format(CultureInfo.InvariantCulture,
                        SystemLayout.PlanetOf(scope) == landedOn ? RouteJumpHereText : RouteJumpText,
                        landedOn.Name);
            }

            PlanetMapItem item = selection.Item;
            LandingZone chosen = destination.Zone;
            // A selected map item without a zone but a destination with one means the course was
            // snapped to a nearby zone; the note says which and how far.
            if (item != null && item.Zone == null && chosen != null)
            {
                string nearby = string.Format(CultureInfo.InvariantCulture, NoteNearestZoneText,
                    chosen.DisplayName, StarMapText.Metres(Vector2.Distance(item.Position, chosen.Position)));
                return travel != null ? string.Format(CultureInfo.InvariantCulture, NoteJoinText, nearby, travel) : nearby;
            }
            return travel;
        }

        /// <summary>The connecting systems in the middle of a route, one name on its own, more joined with
        /// commas and "and".</summary>
        public static string Via(List<GalaxySystem> route)
        {
            // A route needs at least two entries for a middle. The last entry is taken as the
            // target and left out: a route of [A, B] gives "A"; [A, B, C, D] gives "A, B and C".
            if (route == null || route.Count < 2) return "";
            int connecting = route.Count - 1;
            if (connecting == 1) return route[0].Name;
            var sb = new StringBuilder();
            for (int i = 0; i < connecting - 1; i++) { if (i > 0) sb.Append(ListSeparator); sb.Append(route[i].Name); }
            return string.Format(CultureInfo.InvariantCulture, ListPairText, sb.ToString(), route[connecting - 1].Name);
        }

        /// <summary>The course the screen shows: a freshly picked node until the ship's course confirms
        /// it or two seconds pass; otherwise the ship's own course.</summary>
        Destination ShownCourse(ShipController ship)
        {
            // A pick stays shown until the ship's course equals it or 2 s pass, whichever comes
            // first; after a refused or lost request the screen falls back to the ship's real
            // course instead of showing the pick forever.
            if (_picked.IsValid && (ship.Course == _picked || Time.unscaledTime - _pickedAt > 2f)) _picked = Destination.None;
            return _picked.IsValid ? _picked : ship.Course;
        }

        void Refresh(PlayerController pawn, ShipController ship)
        {
            string scope = ship.Identity.ScopeKey;
            Vector3 absolute = TravelRules.AbsoluteOf(ship);
            Destination course = ShownCourse(ship);

            // The map's context follows the seat's ship every frame, before the change check.
            StarMapContext.FromPawn(pawn, _context);
            _context.Course = course;
            _context.UpdateKey();
            _map.SetContext(_context);

            // Charging and warping report the travel action already under way instead of judging it anew.
            bool charging = ship.TravelPhase == TravelPhase.Charging;
            bool warping = ship.IsWarping;
            // While charging or warping the pending action is reported and no refusal is computed,
            // so the status cannot flip to a refusal that the rules would raise mid-travel.
            TravelAction step = charging || warping ? ship.PendingTravelAction : TravelRules.Step(ship, course).Action;
            string refusal = charging || warping ? null : TravelRules.Refusal(ship, step, course, true);
            CourseStrip strip = Describe(scope, absolute, course, charging, step, refusal,
                Mathf.CeilToInt(ship.ChargeSecondsLeft), ship.IsTravelling, warping ? ship.WarpSecondsLeft : -1f);

            // Mirrored for the map's own action.
            _actionCourse = course;
            _actionTravelling = ship.IsTravelling;
            _actionScope = scope;
            _actionAbsolute = absolute;

            // The panel is rebuilt only when its wording or the input device changes.
            string key = strip.Key + "|" + InputGlyphs.UsingGamepad;
            // The key joins every strip field with the device, so a switch between keyboard and
            // pad rebuilds the hints even when the wording is unchanged; clearing _shown elsewhere
            // forces the next frame to rebuild.
            if (key == _shown) return;
            _shown = key;
            // The map's action is refreshed only on a change, after the mirrored fields above are
            // set, so its labels read this frame's course and not the last.
            _map.RefreshAction();

            Apply(_root, strip);
            UpdateHints();
        }

        /// <summary>Wording of the courses panel from the shared travel rules: where the ship is, the
        /// chosen destination with the route behind it, and what pressing Go does from here. Pure for the
        /// test surface.</summary>
        public static CourseStrip Describe(string scope, Vector3 absolute, Destination course, bool charging,
            TravelAction action, string refusal, int seconds, bool travelling, float warpSecondsLeft = -1f)
        {
            PlanetRef orbiting = SystemLayout.PlanetOf(scope);
            GalaxySystem here = SystemLayout.SystemOf(scope);
            TravelStep step = TravelRules.Step(scope, absolute, course);
            // A negative warp time means not warping; Refresh passes -1 then.
            bool warping = warpSecondsLeft >= 0f;
            // Once arrived there is no route left to describe and no refusal to show.
            bool arrived = !charging && !warping && IsArrived(scope, absolute, course);
            return new CourseStrip
            {
                Location = Location(scope, absolute),
                System = here != null ? string.Format(CultureInfo.InvariantCulture, SystemLineText, here.Name) : "",
                HasCourse = course.IsValid,
                Destination = course.IsValid ? TravelRules.CourseText(course, here) : NoCourseValue,
                Route = !course.IsValid ? NoCourseHint : arrived ? "" : RouteText(course, step, here, orbiting),
                // Charging and warping always announce their countdown.
                StatusVisible = charging | warping | course.IsValid,
                Status = warping ? WarpStatusText(step, course, warpSecondsLeft)
                    : course.IsValid | charging ? StatusText(charging, action, step, course, refusal, seconds) : "",
                Charging = charging,
                StatusActive = charging | warping,
                StatusRefused = !charging && !warping && refusal != null && course.IsValid && !arrived,
                // While warping there is nothing for Go to do, so the button hides.
                GoVisible = charging | (course.IsValid && !arrived && !warping),
                GoEnabled = charging || refusal == null,
                GoLabel = charging ? CancelLabel : GoLabel(action, step, course),
                ClearVisible = course.IsValid && !travelling,
            };
        }

        /// <summary>True once the ship has done what the course asked: inside the target system, or in
        /// orbit range of the target planet. A landing zone course is never reported as arrived here. No
        /// course, no arrival.</summary>
        public static bool IsArrived(string scope, Vector3 absolute, Destination course)
        {
            if (!course.IsValid) return false;
            // A system course counts as arrived anywhere inside that system.
            if (course.Kind == DestinationKind.System) return course.System == SystemLayout.SystemOf(scope);
            return course.Kind == DestinationKind.Planet && TravelRules.IsSpace(scope)
                                                         && SystemLayout.IsInSameSystem(scope, course.Planet)
                                                         && SystemLayout.IsInOrbitRange(absolute, course.Planet);
        }

        public static void Apply(VisualElement root, in CourseStrip s)
        {
            root.Q<Label>("navmap-location").text = s.Location;
            root.Q<Label>("navmap-system").text = s.System;
            Label dest = root.Q<Label>("navmap-destination");
            dest.text = s.Destination;
            dest.EnableInClassList("hv-navmap__value--none", !s.HasCourse);
            Label route = root.Q<Label>("navmap-route");
            route.text = s.Route ?? "";
            // An empty or null route hides the line instead of leaving a blank row.
            route.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(s.Route));
            // The status cell and its divider show and hide together.
            root.Q("navmap-status-cell").EnableInClassList("hv-motion-hidden", !s.StatusVisible);
            root.Q("navmap-status-divider").EnableInClassList("hv-motion-hidden", !s.StatusVisible);

            Label status = root.Q<Label>("navmap-status");
            status.text = s.Status;
            status.EnableInClassList("hv-nav-course__status--refused", s.StatusRefused);
            status.EnableInClassList("hv-nav-course__status--active", s.StatusActive);

            CapsButton go = root.Q<CapsButton>("navmap-go");
            go.EnableInClassList("hv-motion-hidden", !s.GoVisible);
            go.text = s.GoLabel;
            go.EnableInClassList("hv-button--primary", !s.Charging);
            go.EnableInClassList("hv-button--danger", s.Charging);
            // Cancelling a charge sounds like going back.
            go.sound = s.Charging ? "back" : null;
            go.SetEnabled(s.GoEnabled);

            CapsButton clear = root.Q<CapsButton>("navmap-clear");
            clear.EnableInClassList("hv-motion-hidden", !s.ClearVisible);
        }

        /// <summary>Warp progress: the system being approached and the time left.</summary>
        public static string WarpStatusText(in TravelStep step, Destination course, float secondsLeft)
        {
            // During warp the named system is the step's jump target, else the course's system,
            // else empty.
            string system = step.Action == TravelAction.SystemJump && step.System != null
                ? step.System.Name
                : course.System?.Name ?? "";
            return string.Format(CultureInfo.InvariantCulture, "Warp in progress: {0} in {1}", system, TravelRules.Clock(secondsLeft));
        }

        public static string StatusText(bool charging, TravelAction action, in TravelStep step, Destination course,
            string refusal, int seconds)
        {
            if (charging)
                return string.Format(CultureInfo.InvariantCulture,
                    action == TravelAction.ReEnter ? "Warp drive spooling: {0} s" : "Warp drive spooling: {0} s",
                    Mathf.Max(1, seconds));
            if (refusal != null) return refusal;
            switch (action)
            {
                case TravelAction.ReEnter: return string.Format(CultureInfo.InvariantCulture, ReadyReEnterText, step.Zone != null ? step.Zone.DisplayName : course.Name);
                case TravelAction.SystemJump: return string.Format(CultureInfo.InvariantCulture, ReadySystemJumpText, step.TargetName);
                default: return string.Format(CultureInfo.InvariantCulture, ReadyJumpText, step.TargetName);
            }
        }

        public static string GoLabel(TravelAction action, in TravelStep step, Destination course)
        {
            switch (action)
            {
                case TravelAction.SystemJump: return string.Format(CultureInfo.InvariantCulture, SystemJumpLabel, step.System != null ? step.System.Name : course.System?.Name ?? "");
                case TravelAction.ReEnter: return string.Format(CultureInfo.InvariantCulture, ReEnterLabel, step.Zone != null ? step.Zone.DisplayName : course.Name);
                case TravelAction.Jump: return string.Format(CultureInfo.InvariantCulture, JumpLabel, step.Planet.Name);
                // With no step, the label comes from the course kind; a planet course is the
                // fallback.
                default:
                    // No step possible from here: the button names what the course is for.
                    if (course.Kind == DestinationKind.System) return string.Format(CultureInfo.InvariantCulture, SystemJumpLabel, course.Name);
                    if (course.Kind == DestinationKind.Zone) return string.Format(CultureInfo.InvariantCulture, ReEnterLabel, course.Name);
                    return string.Format(CultureInfo.InvariantCulture, JumpLabel, course.Planet.Name);
            }
        }

        public static string JumpsAway(int hops)
            => hops == 1 ? OneJumpText : string.Format(CultureInfo.InvariantCulture, JumpsText, hops);

        /// <summary>The jump count with the travel time behind it: the warp time for a single jump to a
        /// system, otherwise the estimated travel time, left off when it cannot be estimated.</summary>
        public static string JumpsAwayTimed(GalaxySystem from, Destination course, int hops)
        {
            string away = JumpsAway(hops);
            GalaxySystem to = course.System;
            // No time when either system is unknown or the course is in the current system.
            if (from == null || to == null || to == from) return away;
            string timed;
            // A single jump to a system uses the exact warp time; any other route uses the
            // estimate, which adds the in-system steps.
            if (hops == 1 && course.Kind == DestinationKind.System)
                timed = StarMapText.Duration(JumpRules.WarpSeconds(from, to));
            else
            {
                float seconds = TravelRules.TravelSeconds(from, to, TravelRules.InSystemSteps(course));
                // A negative estimate means no estimate, so only the jump count is shown.
                if (seconds < 0f) return away;
                timed = StarMapText.About(seconds, false);
            }
            return string.Format(CultureInfo.InvariantCulture, JumpsTimedText, away, timed);
        }

        public static string RouteText(Destination course, in TravelStep step, GalaxySystem system, PlanetRef here)
        {
            if (!course.IsValid) return "";
            GalaxySystem target = course.System;
            if (target != system)
            {
                // Which systems are passed through in the middle, and how many jumps that is.
                List<GalaxySystem> route = JumpRules.Route(system, target);
                // When no route is found, the step's own hop count is used and Via gives an empty
                // middle.
                int hops = route != null ? route.Count : step.Hops;
                string via = Via(route), away = JumpsAwayTimed(system, course, hops);
                if (course.Kind == DestinationKind.System)
                    return via.Length != 0
                        ? string.Format(CultureInfo.InvariantCulture, RouteSystemViaText, away, via)
                        : string.Format(CultureInfo.InvariantCulture, RouteSystemText, away);
                return via.Length != 0
                    ? string.Format(CultureInfo.InvariantCulture, RouteOtherSystemViaText, target.Name, away, course.Planet.Name, via)
                    : string.Format(CultureInfo.InvariantCulture, RouteOtherSystemText, target.Name, away, course.Planet.Name);
            }

            PlanetRef planet = course.Planet;
            if (!planet.IsValid) return "";
            if (course.Kind == DestinationKind.Planet)
                return string.Format(CultureInfo.InvariantCulture, RoutePlanetText, planet.Name);
            if (step.Action == TravelAction.ReEnter)
                return string.Format(CultureInfo.InvariantCulture, RouteReEnterText, planet.Name);
            // RouteJumpHereText is used when the ship is already on the course's planet.
            return string.Format(CultureInfo.InvariantCulture, here == planet ? RouteJumpHereText : RouteJumpText, planet.Name);
        }

        /// <summary>The position line: the planet the ship is on and the zone nearest it, the planet it
        /// orbits with the distance to it, or the distance to the nearest planet out in space; empty when
        /// the scope isn't space or the system has no planets.</summary>
        public static string Location(string scope, Vector3 abs)
        {
            PlanetRef orbiting = SystemLayout.PlanetOf(scope);
            if (orbiting.IsValid)
                return string.Format(CultureInfo.InvariantCulture, LocationPlanetText, orbiting.Name, (SystemLayout.NearestZone(orbiting, new Vector2(abs.x, abs.z)) is { } zone ? zone.DisplayName : ""));
            if (!TravelRules.IsSpace(scope)) return "";

            PlanetRef band = SystemLayout.OrbitingPlanet(scope, abs);
            if (band.IsValid)
                return string.Format(CultureInfo.InvariantCulture, LocationOrbitText, band.Name, Hud.FormatDistance(RoundDistance(Vector3.Distance(abs, SystemLayout.MarkerAbsolute(band)))));

            GalaxySystem system = SystemLayout.SystemOf(scope);
            if (system == null || system.Planets.Count == 0) return "";
            // Starts from the first planet so a planet is always named even if every distance were
            // equal.
            PlanetRef nearest = system.Planets[0].Ref;
            float best = float.MaxValue;
            foreach (GalaxyPlanet planet in system.Planets)
            {
                float d = Vector3.Distance(abs, SystemLayout.MarkerAbsolute(planet.Ref));
                if (d < best) { best = d; nearest = planet.Ref; }
            }
            return string.Format(CultureInfo.InvariantCulture, LocationSpaceText, Hud.FormatDistance(RoundDistance(best)), nearest.Name);
        }

        /// <summary>
        /// Below 1 km rounds to 10 m, above to 100 m: 1234 m gives 1200, 347 m gives 350.
        /// </summary>
        public static float RoundDistance(float metres) => metres < 1000f ? Mathf.Round(metres / 10f) * 10f : Mathf.Round(metres / 100f) * 100f;

        void UpdateHints()
        {
            if (_go == null) return;
            bool pad = InputGlyphs.UsingGamepad;
            // The hints name the keys or pad buttons of the current device.
            _close.hint = pad ? Glyph(GameControls.MenuBack, true, "B") : Glyph(GameControls.NavMap, false, "M");
            _go.hint = pad ? Glyph(GameControls.MenuNextTab, true, "RB") : "";
            _clear.hint = pad ? Glyph(GameControls.MenuPreviousTab, true, "LB") : "";
            // The map's action runs from the pad's quit button only.
            _map.ActionHint = pad ? Glyph(GameControls.MenuQuit, true, "Y") : "";
            _map.UpdateHints(pad, pad ? "A" : "Enter", pad ? Glyph(GameControls.MenuBack, true, "B") : Glyph(GameControls.MenuMap, false, "Esc"));
        }

        static string Glyph(InputAction action, bool pad, string fallback)
        {
            if (action == null) return fallback;
            string glyph = InputGlyphs.For(action, pad);
            // An empty glyph falls back to the fixed key name, so a hint is never blank.
            return glyph.Length > 0 ? glyph : fallback;
        }

        /// <summary>The courses panel's wording and visibility, as one value.</summary>
        public struct CourseStrip
        {
            public string Location;
            public string System;
            public string Destination;
            public string Route;
            public string Status;
            public string GoLabel;
            public bool HasCourse;
            public bool StatusVisible;
            public bool StatusRefused;
            public bool StatusActive;
            public bool GoVisible;
            public bool GoEnabled;
            public bool Charging;
            public bool ClearVisible;

            /// <summary>Every field in one string, for change detection.</summary>
            public string Key => string.Join("|", new object[]
            {
                Location, System, Destination, Route, Status, GoLabel, HasCourse, StatusVisible,
                StatusRefused, StatusActive, GoVisible, GoEnabled, Charging, ClearVisible,
            });
        }
    }
}
