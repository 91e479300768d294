using System.Collections.Generic;
using Nebula;
using Nebula.World;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// The in-game HUD: a crosshair in the centre, the compass with its ship, course and world
    /// markers, a health bar with its value in the bottom left, an interaction prompt and its hold ring,
    /// and the death notice with its respawn count.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class Hud : MonoBehaviour
    {
        private void Awake()
        {
            // The toolkit would paint a full-screen HUD tree nobody can see, so bail before building
            // anything. The bot is sometimes run with a display, so it asks with its own flag.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                // Both the document and this component are turned off, so neither the tree nor
                // Update runs.
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        private void OnEnable()
        {
            PlayerController.HitConfirmed += OnHitConfirmed;
            PlayerController.DamageTaken += OnDamageTaken;
            PlayerController.CrewNoticeReceived += OnCrewNotice;
            PlayerController.CampNoticeReceived += OnCampNotice;
            PlayerController.ShipNoticeReceived += OnShipNotice;
            PlayerController.ShipLocated += OnShipLocated;
            PlayerController.ItemReportReceived += OnItemReport;
            PlayerController.MiningResult += OnMiningResult;
            PlayerController.ChatReceived += OnChat;
            ClaimTracker.Entered += OnClaimEntered;
            PlayerController.ClaimNoticeReceived += OnClaimNotice;
            PlayerController.ItemUseReceived += OnItemUse;
            PlayerController.StructureEditAnswered += OnStructureResult;
        }

        private void OnDisable()
        {
            PlayerController.HitConfirmed -= OnHitConfirmed;
            PlayerController.DamageTaken -= OnDamageTaken;
            PlayerController.CrewNoticeReceived -= OnCrewNotice;
            PlayerController.CampNoticeReceived -= OnCampNotice;
            PlayerController.ItemReportReceived -= OnItemReport;
            PlayerController.ShipNoticeReceived -= OnShipNotice;
            PlayerController.ShipLocated -= OnShipLocated;
            PlayerController.MiningResult -= OnMiningResult;
            PlayerController.ChatReceived -= OnChat;
            ClaimTracker.Entered -= OnClaimEntered;
            PlayerController.ClaimNoticeReceived -= OnClaimNotice;
            PlayerController.ItemUseReceived -= OnItemUse;
            PlayerController.StructureEditAnswered -= OnStructureResult;
            // Chat is closed and contracts cleared on disable, so re-enabling does not show
            // leftovers from before.
            _chat.Close();
            _contracts.Clear();
        }

        /// <summary>Whether the HUD is on screen now.</summary>
        public bool Shown => _shown;

        #region Tunables

        /// <summary>Shown for the player's own ship, so the owner can locate it.</summary>
        public const string ShipMarker = "ship";
        /// <summary>Shown for the player's destination, whichever kind it is.</summary>
        public const string CourseMarker = "course";
        public const string ShipMarkerLabel = "Your ship";

        public const string WorldMarkerPrefix = "world:";
        public const string PickupCountText = "+{0}";
        public const string CourseDistanceText = "To {0}";
        public const string WarpSpoolingText = "Warp drive spooling";
        public const string WarpInProgressText = "Warp in progress";

        /// <summary>How long a ship notice holds the warning ribbon before the routine warnings
        /// return.</summary>
        public const float NoticeSeconds = 4f;

        /// <summary>The orbit of a named body, for the warp card's destination line.</summary>
        public const string WarpOrbitText = "{0}'s orbit";

        /// <summary>A system jump's destination line.</summary>
        public const string WarpSystemText = "{0} system";

        /// <summary>The course row's caption while warping.</summary>
        public const string WarpRowLabel = "Warp";

        /// <summary>One line of the warp row: the target system and the remaining time.</summary>
        public const string WarpRowText = "{0} in {1}";

        /// <summary>The course row's caption: where the ship is going.</summary>
        public const string CourseRowLabel = "Course";

        /// <summary>Health fraction below which the bar turns red and pulses, as a warning that reads
        /// at a glance rather than only when the number is looked at.</summary>
        public const float LowHealth = 0.3f;

        /// <summary>How often the player's own ship is sought. A full scan of the ships in the world
        /// every frame would be wasted on a marker that only has to read as sitting still.</summary>
        private const float ShipScanSeconds = 1f;

        /// <summary>Closer than this the ship marker is hidden.</summary>
        private const float ShipMarkerMinDistance = 15f;

        #endregion

        #region References and state

        private NebulaClient _client;
        private PlayerController _pawn;
        private FirstPersonCamera _camera;

        /// Re-sought on a clock rather than every frame: see <see cref="ShipScanSeconds"/>.
        private ShipController _ship;
        private readonly ShipMarkerTracker _shipTracker = new();
        private readonly List<ControlHints.Hint> _hintList = new();
        private readonly List<string> _hintActions = new();

        private readonly HealthBars _bars = new();

        private readonly List<NameTag> _tags = new();

        private readonly ChatPanel _chat = new ChatPanel();
        private readonly HudContractTracker _contracts = new HudContractTracker();

        private float _nextShipScan;

        /// <summary>Whose ship the tracker belongs to, so a different pawn arriving resets it — left
        /// standing, it would inherit the previous pawn's ship.</summary>
        private PlayerController _trackedPawn;

        #endregion

        #region Visuals

        private VisualElement _root;
        private VisualElement _damage;
        private VisualElement _vitals;
        private VisualElement _death;
        private VisualElement _deathFigure;
        private VisualElement _hints;
        private VisualElement _nametags;
        private VisualElement _invite;
        private Label _inviteText;
        private Label _inviteDetail;
        private InputHint _inviteAccept;
        private ToastStack _toasts;
        /// <summary>Who the onscreen invite names, so the label isn't rewritten every frame.</summary>
        private string _inviteFrom;
        private bool _inviteGamepad;
        private Compass _compass;
        private Reticle _reticle;
        private InputHint _prompt;
        private StatBar _health;
        private Label _healthValue;
        private Label _deathKiller;
        private Label _deathSeconds;
        private SectionHeader _deathHeader;
        private const string DeadHeader = "You died";
        private const string DownHeader = "You're down";
        private CapsLabel _deathCaption;
        /// <summary>The course row: where the ship is headed.</summary>
        private CapsLabel _crewCourse;
        /// <summary>The course row's caption, switched between warp and course by UpdateVitals.</summary>
        private CapsLabel _crewCourseLabel;
        private Tellatia.UI.CapsLabel _warpState;
        private CapsLabel _warpDestination;
        private Label _warpDetail;
        private VisualElement _warp;
        private ChargeRing _warpRing;
        private Label _warpSeconds;
        private int _countdownTicked;
        private InputHint _warpCancel;
        private VisualElement _crewCourseRow;
        private PilotHud _pilotHud;

        /// <summary>The travel step the seated hold would take now.</summary>
        private TravelAction _promptAction;
        private TravelStep _promptStep;

        /// <summary>Until when the last ship notice holds the warning ribbon.</summary>
        private float _noticeUntil;

        /// <summary>Whether the warp card is shown.</summary>
        private bool _travelShown;
        private IVisualElementScheduledItem _damageRelease;

        /// <summary>The held tool's name — hidden while seated.</summary>
        private VisualElement _toolRow;
        private CapsLabel _tool;
        private VisualElement _banner;
        private CapsLabel _bannerTitle;
        private Label _bannerCaption;
        private IVisualElementScheduledItem _bannerRelease;
        private string _notice = "";

        private bool _shown;
        private bool _flying;
        private bool _dead;

        /// <summary>Whether the shown prompt has any content; also the target of its show/hide
        /// animation, since an empty pill and a hidden one are the same thing seen two ways.</summary>
        private bool _promptShown;

        /// <summary>What the prompt line currently names, so it is rebuilt when the target changes
        /// rather than every frame from an allocating <see cref="InteractionPrompt.ToString"/>.</summary>
        private InteractionPrompt _shownPrompt;
        private bool _shownGamepad;
        private VisorFringe _visor;

        /// <summary>The helmet tilt, when the preference is on: the edge clusters tilt and lag as if
        /// the HUD were projected onto the player's visor.</summary>
        [Tooltip("Tilt the HUD's edge clusters as if projected on a helmet visor, with a slight lag on head turns. Off: flat and still.")]
        public bool HelmetEffects = true;
        private int _chimeCycle;
        private int _toolShown = -1;

        public const string WarningText = "Warning: {0}";
        public const string RampOpenWarning = "ramp open";
        public const string GearUpWarning = "gear up";
        public const string GearDownWarning = "gear down";
        /// <summary>The fractions of cruise speed above which the gear-down warning latches and
        /// below which it releases.</summary>
        public const float GearDownWarnAbove = 0.6f;
        public const float GearDownClearBelow = 0.5f;
        /// <summary>The flight HUD's readouts.</summary>
        public const string ThrottleText = "Thr {0}%";
        public const string GearDownText = "Gear down";
        public const string GearUpText = "Gear up";
        public const string HeadingText = "Hdg {0:000}";
        private const float LowAltitude = 40f;
        private const float LowSinkRate = 6f;
        private bool _gearDownWarn;

        #endregion

        #region Pickup feed

        private const string CurrentHintClass = "hv-control-hints__item--current";

        private VisualElement _pickups;
        private readonly PickupFeed _feed = new PickupFeed();
        private readonly InventoryWatch _watch = new InventoryWatch();
        private readonly List<KeyValuePair<string, int>> _gains = new();
        private readonly Dictionary<int, PickupView> _pickupViews = new();
        private readonly List<int> _pickupsGone = new();
        private PlayerController _watchedPawn;
        private ItemStorage _watchedStorage;
        private int _watchedRevision = int.MinValue;

        /// <summary>When the inventory-full toast was last shown — see <c>OnMiningResult</c>.</summary>
        private float _miningFullShownAt = -100f;
        private const float MiningFullToastSeconds = 4f;

        #endregion

        #region World markers

        private readonly HashSet<string> _worldMarkers = new();
        private readonly HashSet<string> _worldMarkersSeen = new();
        private readonly List<string> _worldMarkersGone = new();

        #endregion

        #region Invite

        public const string InviteText = "{0} invites you to their crew";
        public const string InviteExpiresText = "Expires in {0} s";
        public const string InviteInCrewText = "You're in a crew. Leave it on the Crew tab to accept.";
        public const string InviteSeatedText = "Stand up to accept.";
        public const string InviteDeadText = "Accept once you're back on your feet.";
        public const string InviteAcceptLabel = "Hold to accept";

        private int _inviteSeconds = int.MinValue;

        /// <summary>Why the accept button is disabled, so the line beside it can say so.</summary>
        private int _inviteState = -1;

        #endregion

        #region Warp HUD

        /// <summary>The warp HUD's inputs, so its strings are built when one changes rather than every
        /// frame.</summary>
        private string _warpKey = "";
        private readonly TravelHold _travelHold = new();
        private int _healthShown = int.MinValue;
        private int _secondsShown = int.MinValue;
        private readonly HelmetSway _sway = new();

        #endregion

        #region Unity

        /// <summary>
        /// Binding fetches every element by name from the "hud" root and resets all caches. It
        /// returns false until that root exists.
        /// </summary>
        private bool Bind()
        {
            var document = GetComponent<UIDocument>();
            _root = document.rootVisualElement?.Q("hud");
            if (_root == null) return false;

            _damage = _root.Q("hud-damage");
            _compass = _root.Q<Compass>("hud-compass");
            _reticle = _root.Q<Reticle>("hud-reticle");
            _prompt = _root.Q<InputHint>("hud-prompt");
            _vitals = _root.Q("hud-vitals");
            _health = _root.Q<StatBar>("hud-health");
            _healthValue = _root.Q<Label>("hud-health-value");
            _warp = _root.Q("hud-warp");
            _warpRing = _root.Q<ChargeRing>("hud-warp-ring");
            _warpSeconds = _root.Q<Label>("hud-warp-seconds");
            _warpState = _root.Q<CapsLabel>("hud-warp-state");
            _warpDestination = _root.Q<CapsLabel>("hud-warp-destination");
            _warpCancel = _root.Q<InputHint>("hud-warp-cancel");
            _warpDetail = _root.Q<Label>("hud-warp-detail");
            _warpKey = "";
            _travelHold.Reset();
            // The pilot HUD component is added only once. Binding again after a panel reload must
            // not stack a second one on the same object.
            if (_pilotHud == null) _pilotHud = gameObject.AddComponent<PilotHud>();
            _crewCourseRow = _root.Q("hud-crew-course-row");
            _crewCourse = _root.Q<CapsLabel>("hud-crew-course");
            _crewCourseLabel = _root.Q<CapsLabel>("hud-crew-course-label");
            _travelShown = false;
            _death = _root.Q("hud-death");
            _deathKiller = _root.Q<Label>("hud-death-killer");
            _deathHeader = _root.Q<SectionHeader>("hud-death-header");
            _deathCaption = _root.Q<CapsLabel>("hud-death-caption");
            _deathFigure = _root.Q("hud-death-figure");
            _deathSeconds = _root.Q<Label>("hud-death-seconds");
            _hints = _root.Q("hud-hints"); _hints.Clear(); _hintActions.Clear();
            _nametags = _root.Q("hud-nametags"); _nametags.Clear(); _tags.Clear();
            _invite = _root.Q("hud-invite");
            _inviteText = _root.Q<Label>("hud-invite-text");
            _inviteDetail = _root.Q<Label>("hud-invite-detail");
            _inviteAccept = _root.Q<InputHint>("hud-invite-accept");
            _toasts = _root.Q<ToastStack>("hud-toasts");
            _banner = _root.Q("hud-claim-banner");
            _bannerTitle = _root.Q<CapsLabel>("hud-claim-banner-title");
            _bannerCaption = _root.Q<Label>("hud-claim-banner-caption");
            // A banner hide still pending from the old tree is stopped, so it cannot fire against
            // the new banner.
            _bannerRelease?.Pause(); _bannerRelease = null;
            // The title, invite text, killer name and tag names show player- or server-provided
            // strings, so rich text is turned off and their markup is shown literally.
            _bannerTitle.enableRichText = false;
            _banner.AddToClassList("hv-motion-hidden");
            _toolRow = _root.Q("hud-tool-row");
            _tool = _root.Q<CapsLabel>("hud-tool");
            _toolShown = -1;
            _chat.Bind(_root);
            _contracts.Bind(_root);
            _sway.Bind(_root);
            _visor = _root.Q<VisorFringe>("hud-visor");
            _pickups = _root.Q("hud-pickups");
            _pickups.Clear();
            _pickupViews.Clear();
            _feed.Clear();
            _worldMarkers.Clear();
            _inviteText.enableRichText = false;
            _deathKiller.enableRichText = false;
            _inviteFrom = null; _inviteSeconds = int.MinValue; _inviteState = -1;
            _root.AddToClassList("hv-motion-hidden");
            // The HUD starts out hidden, with flags to match, so the first SetShown(true) animates
            // it in.
            _shown = _flying = _dead = _promptShown = false;
            // int.MinValue marks "never painted". No real health or seconds value can equal it, so
            // the first comparison always repaints.
            _healthShown = _secondsShown = int.MinValue;
            _shownPrompt = InteractionPrompt.None;
            return true;
        }

        private void Update()
        {
            // The document's root is replaced, or detached from its panel, when the UI asset
            // reloads. Binding again re-queries every element and resets all the "last shown"
            // caches so that each one repaints.
            if (_root == null || _root.panel == null)
            {
                // A false result means the tree has no "hud" element yet. Nothing below may run
                // until it does.
                if (!Bind()) return;
            }

            // Every frame, so a device change repaints the key glyphs.
            InputGlyphs.Poll();

            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;

            var local = _client != null ? _client.LocalPlayer : null;
            // Reacquire rather than caching once: the pawn is despawned and respawned by the server,
            // and a HUD holding a dead reference would just freeze on the last kill.
            if (local == null) _pawn = null;
            else if (_pawn == null || _pawn.Identity != local) _pawn = local.GetComponent<PlayerController>();

            if (_camera == null && Camera.main != null)
                _camera = Camera.main.GetComponent<FirstPersonCamera>();

            SetShown(ShouldShow());
            _chat.Update(_pawn, _shown);
            _contracts.Update(_pawn, _shown && _pawn != null && !_pawn.IsIncapacitated);
            UpdatePickups();

            // The piloting HUD gates on its own conditions rather than `_shown`, and must
            // (re)appear the instant the player takes a seat.
            if (!_shown) { UpdatePilotHud(); return; }

            bool down = _pawn.IsDown.Value;
            // Being down is treated as dead for layout: vitals hidden, death card shown, reticle
            // hidden. UpdateDeath still tells the two apart.
            bool dead = _pawn.IsDead.Value || down;
            bool flying = !dead && _pawn.IsPiloting && _pawn.SeatShip != null;

            SetFlying(flying, dead);
            SetDead(dead);

            ShipController aboard = dead ? null : _pawn.ShipAboard();
            if (dead) UpdateDeath(down);
            else { UpdateVitals(aboard); UpdateTool(); }

            bool warping = UpdateTravel(aboard, flying);
            UpdateTravelHold(flying ? _pawn.SeatShip : null);
            // The prompt is suppressed while dead but not down, and during any charge or travel. A
            // downed pawn keeps its prompt.
            UpdatePrompt(dead && !down || warping);
            UpdateControlHints();
            UpdateInvite();
            UpdateNameTags();
            UpdateCompass();
            // The sway is held still while flying or dead. The visor fringe is turned off while
            // flying or while the ship aboard is jumping or re-entering.
            UpdateHelmet(flying || dead, flying || Travelling(aboard));
            UpdatePilotHud();
        }

        #endregion

        #region State

        /// <summary>True while the game menu is open and chat does not own it.</summary>
        private static bool MenuOverHud => GameMenu.IsOpen && !ChatPanel.OwnsMenu;

        private bool ShouldShow()
        {
            // A pawn on autopilot is the bot, which has no camera to show a HUD to.
            if (_pawn == null || _pawn.Autopilot) return false; // the bot drives no camera to see a HUD with
            if (JoinScreen.IsVisible || DevConsole.IsOpen || MenuOverHud) return false;
            // A free cursor means some UI owns the mouse, so the HUD gives way to it.
            if (_camera != null && _camera.CursorFree) return false;
            return true;
        }

        /// <summary>
        /// The show and hide animations run only on a change, so calling this every frame costs
        /// nothing.
        /// </summary>
        private void SetShown(bool shown)
        {
            if (_shown == shown) return;
            _shown = shown;
            if (shown)
            {
                UIMotion.Show(_root, MotionEnter.Scale);
                return;
            }
            UIMotion.Hide(_root, exit: MotionExit.Fade);
        }

        private void SetFlying(bool flying, bool dead)
        {
            _flying = flying;
            // Vitals hide only for death, not for flying. The flying flag is stored for the rest
            // of the frame's updates.
            Toggle(_vitals, !dead);
        }

        private void SetDead(bool dead)
        {
            if (dead == _dead) return;
            _dead = dead;
            // The seconds cache is reset on every change between dead and alive, so the death
            // count repaints when the card reappears.
            _secondsShown = int.MinValue;
            Toggle(_death, dead);
            Toggle(_reticle, !dead, MotionEnter.Scale);
        }

        /// <summary>Shows or hides an element with its animation, only when that changes anything.</summary>
        private static void Toggle(VisualElement element, bool show, MotionEnter from = MotionEnter.Up)
        {
            // An element that is partway through hiding counts as hidden. Showing it again then
            // restarts the enter animation instead of being skipped.
            bool shown = !UIMotion.IsHidden(element) && !UIMotion.IsHiding(element);
            if (show == shown) return;
            if (show) UIMotion.Show(element, from);
            else UIMotion.Hide(element);
        }

        #endregion

        #region HUD

        private void UpdateHelmet(bool still, bool noVisor)
        {
            _root.EnableInClassList("hv-hud--flat", !HelmetEffects);
            _sway.Update(Camera.main != null ? Camera.main.transform : null, still || !HelmetEffects);
            if (_visor != null) { _visor.off = noVisor || !HelmetEffects; }
        }

        private static bool Travelling(ShipController aboard)
        {
            if (aboard == null) return false;
            TravelPhase phase = aboard.TravelPhase;
            return phase == TravelPhase.Jumping || phase == TravelPhase.ReEntering;
        }

        private void UpdateVitals(ShipController aboard)
        {
            // The course row: the warp's countdown while warping, otherwise the autopilot's course.
            bool warping = aboard != null && aboard.IsWarping;
            string course = aboard == null ? "" : warping ? WarpRowValue(aboard) : CourseText(aboard);
            Toggle(_crewCourseRow, course.Length > 0);
            // A CapsLabel uppercases what it is given, so its text is compared against the
            // uppercased string while the raw string is assigned. Comparing the raw string would
            // count every frame as a change and rewrite the label each time.
            if (course.Length > 0) { string s = course.ToUpperInvariant(); if (_crewCourse.text != s) _crewCourse.text = course; }
            // The caption follows the row; a CapsLabel uppercases by rule.
            string label = warping ? WarpRowLabel : CourseRowLabel;
            if (_crewCourseLabel != null) { string s = label.ToUpperInvariant(); if (_crewCourseLabel.text != s) _crewCourseLabel.text = label; }

            // Health is rounded up, so 0.2 reads as 1 and a living pawn never shows 0.
            int health = Mathf.CeilToInt(_pawn.Health.Value);
            if (health != _healthShown)
            {
                // First paint snaps rather than counting up from 0: the bar should show how hurt the
                // pilot actually is, not re-enact spawning in.
                bool first = _healthShown == int.MinValue;
                _healthShown = health;
                // The bar's max is fixed at 100, while the low check uses the pawn's own fraction.
                // A pawn whose maximum is not 100 would see the two disagree.
                _health.max = 100f;
                _health.SetValue(health, !first);
                // The bar pulses at low health.
                bool low = _pawn.HealthFraction < LowHealth;
                _vitals.EnableInClassList("hv-vital--low", low);
                _health.fill = low ? BarFill.Danger : BarFill.Accent;
            }
            // The number follows what the bar shows, animation included.
            string text = Mathf.CeilToInt(_health.displayedValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_healthValue.text != text) _healthValue.text = text;
        }

        private void UpdateTool()
        {
            bool held = !_pawn.IsSeated;
            Toggle(_toolRow, held);
            if (!held) return;

            int tool = (int)_pawn.CurrentTool;
            if (tool == _toolShown) return;
            // The tool cache starts at -1, below any tool value, so the first label is set without
            // a pop.
            bool first = _toolShown < 0;
            _toolShown = tool;
            _tool.text = Multitool.Label((MultitoolMode)tool);
            if (!first) UIMotion.Pop(_tool);
        }

        private void UpdatePilotHud()
        {
            if (_pilotHud == null) return;

            // The pilot HUD needs all of these: a real player, alive, piloting a seated ship, no
            // join screen, and a seat with a camera anchor. If any is missing, it is hidden.
            Transform eye = _pawn != null && !_pawn.Autopilot && !_pawn.IsDead.Value && _pawn.IsPiloting && _pawn.SeatShip != null && !JoinScreen.IsVisible && _pawn.Seat != null
                ? _pawn.Seat.CameraAnchor
                : null;
            if (eye == null)
            {
                _pilotHud.Hide();
                // The warning is cleared on hide so that the next seating does not start with a
                // stale ribbon. Clearing it also makes the first warning chime.
                _pilotHud.State.Warning = "";
                // Leaving the seat drops any partial hold and the prompt's step, so a half-held
                // travel never completes later.
                _travelHold.Reset();
                _promptAction = TravelAction.None;
                _promptStep = TravelStep.None;
                return;
            }

            var ship = _pawn.SeatShip;
            HoloHudState state = _pilotHud.State;
            state.Focal = PilotHud.Focal;
            FillFlight(state, ship, eye);
            FillWarp(state, ship);
            // The hold prompt is hidden during any warp readout, and while the main HUD is hidden
            // even when the pilot HUD is up.
            state.PromptShown = _shown && state.Warp == HoloWarp.None && _promptAction != TravelAction.None;
            if (state.PromptShown) { state.PromptLabel = TravelHold.Label(in _promptStep); state.PromptKey = TravelGlyph(); }
            state.PromptProgress = _travelHold.Progress;
            _pilotHud.Show(eye, GetComponent<UIDocument>().panelSettings);
        }

        /// <summary>Latches the gear-down warning above <see cref="GearDownWarnAbove"/> of cruise speed
        /// and releases it below <see cref="GearDownClearBelow"/>, so speed jitter at the threshold
        /// doesn't flicker it.</summary>
        private bool GearDownAtSpeed(ShipController ship)
        {
            // The divisor is clamped to 1 so that a zero cruise cap cannot divide by zero. With a
            // cruise cap of 200, the warning latches above 120 and releases below 100. Between
            // those speeds it keeps its last state.
            float fraction = ship.Speed / Mathf.Max(1f, ship.CruiseCap);
            // Gear up, or the ship on the ground, always clears the latch, so it never carries
            // over into the next flight.
            if (!ship.GearDown.Value || ship.Landed.Value) _gearDownWarn = false;
            else if (fraction > GearDownWarnAbove) _gearDownWarn = true;
            else if (fraction < GearDownClearBelow) _gearDownWarn = false;
            return _gearDownWarn;
        }

        private static string TravelGlyph()
        {
            string g = InputGlyphs.For(GameControls.Ready ? GameControls.Travel : null);
            // These are fallback glyphs for when controls are not ready or an action has no
            // binding: B here, E for prompts, G for invites.
            return g.Length > 0 ? g : "B";
        }

        /// <summary>The seated flight readouts, oriented from the pilot's eye. The flight-path marker is
        /// drawn from the ship's real velocity.</summary>
        private void FillFlight(HoloHudState state, ShipController ship, Transform eye)
        {
            FlightInstruments.Attitude(eye.rotation, out state.Pitch, out state.Roll);
            state.Heading = FlightInstruments.Heading(eye.rotation);

            Vector3 velocity = ship.Velocity;
            state.Speed = velocity.magnitude;
            // The top of this ship's cruise band.
            state.SpeedMax = Mathf.Max(1f, ship.CruiseCap);
            state.Throttle = ship.Throttle;

            // Eye-local velocity, +z forward, projected onto the HUD; only when it is in front of the
            // pilot at all.
            Vector3 local = Quaternion.Inverse(eye.rotation) * velocity;
            // The marker is hidden below 2 m/s, where the velocity direction is noise. It is also
            // hidden unless the forward component is at least a fifth of the speed, because the
            // projection divides by local.z and blows up near the edge. With a focal length f, a
            // velocity of (1, 0, 4) lands at x = f/4.
            state.FpmVisible = state.Speed > 2f && local.z > 0.2f * state.Speed;
            if (state.FpmVisible)
                state.Fpm = new Vector2(state.Focal * local.x / local.z, -state.Focal * local.y / local.z);

            // In space the altitude readout is a range, and there is no vertical-speed figure.
            bool space = TravelRules.IsSpace(ship.Identity.ScopeKey);
            FlightInstruments.Reading alt = FlightInstruments.Altitude(ship);
            state.AltCaption = space ? "Rng" : "AGL";
            state.AltValue = alt.Value;
            state.AltUnit = alt.Unit;
            state.AltFraction = FlightInstruments.BarFraction(ship);
            state.VerticalSpeed = space ? "" : FlightInstruments.VerticalSpeedText(velocity.y);
            float agl = space ? -1f : TravelRules.HeightAboveGround(ship);

            // The ribbon: a notice the ship just showed the pilot, else the first warning that applies.
            string warning = "";
            // A fresh card notice outranks every standing warning until NoticeSeconds have passed.
            // After that the ramp, gear-up and gear-down checks are tried in that order, and only
            // the first that applies is shown.
            if (Time.unscaledTime < _noticeUntil) warning = _notice;
            else if (ship.Ramp != null && ship.Ramp.Active.Value && !ship.Landed.Value)
                warning = string.Format(System.Globalization.CultureInfo.InvariantCulture, WarningText, RampOpenWarning);
            else if (!space && !ship.GearDown.Value && agl >= 0f && agl < LowAltitude && velocity.y < -LowSinkRate)
                warning = string.Format(System.Globalization.CultureInfo.InvariantCulture, WarningText, GearUpWarning);
            else if (GearDownAtSpeed(ship)) warning = string.Format(System.Globalization.CultureInfo.InvariantCulture, WarningText, GearDownWarning);

            // Chimes when a warning appears, and once a second while one holds.
            int cycle = Mathf.FloorToInt((float)Time.realtimeSinceStartupAsDouble - 0.5f);
            if (warning.Length > 0)
            {
                bool chime = state.Warning.Length == 0 || cycle != _chimeCycle;
                if (chime) UISound.Play("hud_warning", 1f);
            }
            // The cycle is recorded even while no warning shows. Otherwise a warning that appears
            // would compare against a stale cycle and chime twice in its first second.
            _chimeCycle = cycle;
            state.Warning = warning;

            // Repeat brings the heading into the range 0 to 360. Rounding can still produce 360,
            // for example from 359.6, so the modulo folds that back to 000.
            state.BottomPrimary = string.Format(System.Globalization.CultureInfo.InvariantCulture, HeadingText, Mathf.RoundToInt(Mathf.Repeat(state.Heading, 360f)) % 360);
            state.BottomSecondary = CourseText(ship);

            state.LeftFlank.Clear();
            state.LeftFlank.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, ThrottleText, Mathf.RoundToInt(ship.Throttle * 100f)));
            state.LeftFlank.Add(ship.GearDown.Value ? GearDownText : GearUpText);

            state.RightFlank.Clear();
            foreach (ShipUpgrades upgrade in System.Enum.GetValues(typeof(ShipUpgrades)))
                if (upgrade != ShipUpgrades.None && ship.Has(upgrade))
                {
                    ShipUpgradeDefinition d = Crafting.Default.ShipUpgradeFor(upgrade);
                    if (d != null) state.RightFlank.Add(d.DisplayName);
                }
        }

        /// <summary>The warp readout: spooling, in transit, or warping.</summary>
        private static void FillWarp(HoloHudState state, ShipController ship)
        {
            TravelPhase phase = ship.TravelPhase;
            bool spooling = phase == TravelPhase.Charging;
            bool transit = phase == TravelPhase.Jumping || phase == TravelPhase.ReEntering;
            if (phase == TravelPhase.Warping)
            {
                state.Warp = HoloWarp.Warp;
                state.WarpProgress = ship.WarpProgress;
                state.WarpTime = TravelRules.Clock(ship.WarpSecondsLeft);
                state.WarpState = WarpInProgressText;
                state.WarpDestination = WarpDestination(ship, false);
                state.WarpDetail = WarpDistance(ship);
                state.WarpCancel = false;
                return;
            }

            state.WarpTime = state.WarpDetail = "";
            state.Warp = spooling ? HoloWarp.Spooling : transit ? HoloWarp.Transit : HoloWarp.None;
            if (state.Warp == HoloWarp.None) return;

            bool landing = spooling ? ship.PendingTravelAction == TravelAction.ReEnter
                : phase == TravelPhase.ReEntering;
            float left = ship.ChargeSecondsLeft;
            bool jumping = spooling && left <= 0f;
            // With seconds left on the charge, the ring fills over the last three seconds: 1.5 s
            // left gives 0.5. Once the charge has run out, or while in transit, progress loops
            // every 1.2 s instead.
            state.WarpProgress = !spooling || jumping
                ? Mathf.Repeat(Time.unscaledTime / 1.2f, 1f)
                : 1f - Mathf.Clamp01(left / 3f);
            // The displayed seconds are never below 1, so the countdown reads 3, 2, 1 and never
            // shows 0 while still spooling.
            state.WarpSeconds = Mathf.Max(1, Mathf.CeilToInt(left));
            state.WarpState = spooling ? WarpSpoolingText : WarpInProgressText;
            state.WarpDestination = WarpDestination(ship, landing);
            state.WarpCancel = spooling;
            state.CancelKey = TravelGlyph();
            state.CancelLabel = "Cancel";
        }

        /// <summary>The autopilot's course as a line of text; empty with no course set.</summary>
        public static string CourseText(ShipController ship)
        {
            if (ship == null || !ship.HasCourse || ship.Identity == null) return "";
            return TravelRules.CourseText(ship.Course, SystemLayout.SystemOf(ship.Identity.ScopeKey));
        }

        /// <summary>The warp card for everyone aboard but the pilot, who reads the pilot HUD instead; the
        /// pilot's cancel key and the countdown tick run here too. Returns whether the ship is charging
        /// or travelling.</summary>
        private bool UpdateTravel(ShipController aboard, bool piloting)
        {
            TravelPhase phase = aboard != null ? aboard.TravelPhase : TravelPhase.Idle;
            bool charging = phase == TravelPhase.Charging;
            bool jumping = phase == TravelPhase.Jumping || phase == TravelPhase.ReEntering;
            // Warping counts only while seated, so someone standing aboard during a warp gets no
            // card.
            bool warping = phase == TravelPhase.Warping && _pawn.IsSeated;
            // This is the pilot's cancel for a charge in progress. It is ignored while the menu
            // blocks gameplay.
            if (piloting && charging && GameControls.Ready && !GameMenu.BlocksGameplay && GameControls.Travel.WasPressedThisFrame())
            {
                _pawn.RequestTravel(TravelCommand.Cancel);
            }

            // Ticks once per whole second of the charge, rising in pitch towards the jump.
            int spool = charging ? Mathf.Max(1, Mathf.CeilToInt(aboard.ChargeSecondsLeft)) : 0;
            if (spool != _countdownTicked)
            {
                if (spool > 0)
                    UISound.Play("countdown_tick", 1f + 0.08f
                        * Mathf.Max(0, Mathf.CeilToInt(3f) - spool));
                // This is recorded even when the value drops to 0, so the next charge's first
                // second is heard as a change.
                _countdownTicked = spool;
            }

            // The pilot reads warp state on the pilot HUD, so the card is only for others aboard.
            // The pilot's cancel press and the countdown ticks above still run here.
            bool shown = (charging || jumping || warping) && !piloting;

            if (shown)
            {
                bool landing = charging
                    ? aboard.PendingTravelAction == TravelAction.ReEnter
                    : phase == TravelPhase.ReEntering;
                float left = warping ? aboard.WarpSecondsLeft : aboard.ChargeSecondsLeft;
                int seconds = Mathf.Max(1, Mathf.CeilToInt(left));
                string time = warping ? TravelRules.Clock(left) : seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string head = jumping || warping ? WarpInProgressText : WarpSpoolingText;
                string dest = WarpDestination(aboard, landing);
                string detail = warping ? WarpDistance(aboard) : "";
                // The key gathers every input the card's strings depend on, including the gamepad
                // flag that changes the cancel glyph, so the labels are rewritten only when one of
                // them changes. While jumping the time is left out, because it is not shown.
                string key = string.Join("|", head, dest, detail, jumping ? "" : time, false, warping, InputGlyphs.UsingGamepad);

                if (key != _warpKey)
                {
                    // The seconds label pops only when the value has actually changed during a
                    // charge that was already on screen, not when the card first appears.
                    bool ticked = _travelShown && charging && _warpSeconds.text != time;
                    _warpKey = key;
                    _warpState.text = head;
                    _warpDestination.text = dest;
                    _warpSeconds.text = time;
                    if (_warpDetail != null) _warpDetail.text = detail;
                    _warp.EnableInClassList("hv-warp--transit", jumping);
                    _warp.EnableInClassList("hv-warp--warp", warping);
                    _warp.EnableInClassList("hv-warp--pilot", false);
                    string gb = InputGlyphs.For(GameControls.Ready ? GameControls.Travel : null);
                    _warpCancel.key = gb.Length > 0 ? gb : "B"; _warpCancel.label = "Cancel";
                    if (ticked) UIMotion.Pop(_warpSeconds);
                }

                bool countingDown = charging && left > 0f;
                // The ring spins in transit and once the charge has run out; otherwise it fills.
                _warpRing.spinning = jumping || charging && !countingDown;
                if (charging && countingDown) _warpRing.progress = 1f - Mathf.Clamp01(left / 3f);
                else if (warping) _warpRing.progress = aboard.WarpProgress;
            }

            if (shown != _travelShown)
            {
                _travelShown = shown;
                if (shown) UIMotion.Show(_warp);
                else
                {
                    UIMotion.Hide(_warp);
                    // The key is cleared on hide so that the next time the card is shown it
                    // repaints, even if its inputs match the last ones.
                    _warpKey = "";
                }
            }
            return charging || jumping || warping;
        }

        /// <summary>The warp row: the target system and the time left.</summary>
        private static string WarpRowValue(ShipController ship)
        {
            var step = ship.CourseStep; string sys = step.System != null ? step.System.Name : "";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, WarpRowText, sys, TravelRules.Clock(ship.WarpSecondsLeft));
        }

        private static string WarpDistance(ShipController ship)
        {
            GalaxySystem here = ship.Identity != null ? SystemLayout.SystemOf(ship.Identity.ScopeKey) : null;
            GalaxySystem to = ship.CourseStep.System;
            if (here == null || to == null || to == here) return "";
            return StarMapText.Ly(here.DistanceTo(to));
        }

        /// <summary>What the warp card names as the destination: the landing site when descending, the
        /// target system for a system jump, else the orbit of the course's planet; empty when none is
        /// known.</summary>
        private static string WarpDestination(ShipController ship, bool descend)
        {
            LandingZone next = ship.HasCourse ? ship.CourseLandingZone : null;

            if (descend)
            {
                if (next == null) return "";
                return next.DisplayName;
            }

            if (ship.PendingTravelAction == TravelAction.SystemJump)
            {
                // The system name is used only while charging, warping or jumping. Re-entering, or
                // a pending action of another kind, falls through to the orbit line.
                if (ship.TravelPhase == TravelPhase.Charging || ship.TravelPhase == TravelPhase.Warping || ship.TravelPhase == TravelPhase.Jumping)
                {
                    var step = ship.CourseStep;
                    // The current leg's system is preferred when that leg is the jump itself;
                    // otherwise the course's system is used.
                    GalaxySystem systemLeg = step.Action == TravelAction.SystemJump ? step.System : (ship.Course.System ?? null);
                    if (systemLeg == null) return "";
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, WarpSystemText, systemLeg.Name);
                }
            }

            PlanetRef planet = ship.CourseStep.Planet;
            // The orbit comes from the current step's planet, falling back to the course planet.
            // An empty string means the card shows no destination line.
            if (!planet.IsValid) planet = ship.HasCourse ? ship.CoursePlanet : PlanetRef.None;
            if (!planet.IsValid) return "";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, WarpOrbitText, planet.Name);
        }

        /// <summary>The seated travel hold: advances while the button is down and, when complete, asks
        /// the ship to take its next travel step.</summary>
        private void UpdateTravelHold(ShipController ship)
        {
            // The ready step is computed only while seated and not on autopilot. No step means the
            // hold can only drain.
            _promptStep = ship != null && !_pawn.Autopilot
                ? TravelHold.ReadyStep(ship)
                : TravelStep.None;
            _promptAction = _promptStep.Action;

            // While the menu blocks gameplay, the hold counts as released.
            bool holding = GameControls.Ready && GameControls.Travel.IsPressed() && !GameMenu.BlocksGameplay;
            float appear = MotionTokens.Seconds(_root, "--hv-dur-hold");
            float drain = MotionTokens.Seconds(_root, "--hv-dur-hold-drain");
            // Update reports true only on the frame the hold completes. The Warp request and its
            // sound are sent once per completed hold.
            if (_travelHold.Update(holding, _promptAction != TravelAction.None,
                    Time.unscaledDeltaTime, appear, drain))
            {
                _pawn.RequestTravel(TravelCommand.Go);
                UISound.Play("hold_complete", 1f);
            }
        }

        #endregion

        #region Notices

        /// <summary>
        /// Takes ship notices to the ribbon and the toast band. Card notices also hold the pilot's
        /// warning ribbon for <see cref="NoticeSeconds"/>; dev notices get no toast.
        /// </summary>
        private void OnShipNotice(PlayerController pawn, string text, ShipNoticeKind kind)
        {
            // Only card notices for the owner take over the ribbon. Info and dev notices do not.
            if (pawn != null && pawn.IsOwner && kind == ShipNoticeKind.Refused)
            {
                _notice = text;
                _noticeUntil = Time.unscaledTime + NoticeSeconds;
            }

            // Any notice about the tracked pawn brings forward the next location request, since a
            // notice often means the ship has moved.
            if (pawn != null && pawn == _trackedPawn) _shipTracker.AskSoon(Time.unscaledTime);

            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || MenuOverHud) return;
            // Dev notices may still take over the ribbon; they are never toasted.
            if (kind == ShipNoticeKind.Dev) return;
            _toasts.Push(NoticeTitle(text), text, kind == ShipNoticeKind.Refused ? ToastKind.Danger : ToastKind.Info);
        }

        /// <summary>The toast title for a ship notice.</summary>
        public static string NoticeTitle(string text)
        {
            // Titles are matched on the exact notice text. Any other text, including reworded
            // versions of these, gets "Travel".
            switch (text)
            {
                case "Can't open the ramp in space.": return "Ramp";
                case "Jump failed. Try again.": return "Jump failed";
                case "Only the pilot can set a course.": return "Nav map";
                default: return "Travel";
            }
        }

        #endregion

        #region Death card

        private void UpdateDeath(bool down)
        {
            string header = down ? DownHeader : DeadHeader;
            if (_deathHeader.text != header) _deathHeader.text = header;

            string killer = _pawn.LastKillerName;
            // A killer's name is shown only when one is known; otherwise the line is empty and
            // collapsed.
            string text = string.IsNullOrEmpty(killer) ? "" : string.Format(System.Globalization.CultureInfo.InvariantCulture, down ? "Downed by {0}" : "Killed by {0}", killer);
            if (_deathKiller.text != text) _deathKiller.text = text;
            // An empty label would still hold its box.
            _deathKiller.EnableInClassList("hv-motion-hidden", text.Length == 0);

            if (down)
            {
                string caption = _pawn.IsBeingRevived ? "Reviving" : "Wait for a revive";
                if (_deathCaption.text != caption) _deathCaption.text = caption;
                _deathFigure.EnableInClassList("hv-motion-hidden", true); // no countdown while down
                // The seconds cache is reset while down, so a bleed-out into death repaints the
                // respawn count at once, even if the seconds happen to match.
                _secondsShown = int.MinValue;                        // so the respawn state repaints cleanly
                return;
            }

            float remaining = _pawn.RespawnSecondsRemaining;
            int seconds = Mathf.CeilToInt(remaining);
            // Past this point only a change in whole seconds repaints. At 0 or below the caption
            // reads "Respawning" and the figure hides.
            if (seconds == _secondsShown) return;
            _secondsShown = seconds;

            _deathCaption.text = seconds > 0 ? "Respawn in" : "Respawning";
            _deathFigure.EnableInClassList("hv-motion-hidden", seconds <= 0);
            if (seconds > 0)
                _deathSeconds.text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion

        #region Interaction

        private void UpdatePrompt(bool dead)
        {
            var prompt = dead ? InteractionPrompt.None : _pawn.Prompt;
            bool show = !prompt.IsEmpty;

            // Text and glyph are rebuilt when the target or the device changes, never per frame.
            if (show && (!prompt.Equals(_shownPrompt) || _shownGamepad != InputGlyphs.UsingGamepad))
            {
                _shownPrompt = prompt; _shownGamepad = InputGlyphs.UsingGamepad;
                string g = InputGlyphs.For(GameControls.Ready ? GameControls.Asset.FindAction(prompt.Action, false) : null);
                _prompt.key = g.Length > 0 ? g : "E"; _prompt.label = prompt.ToString();
                _prompt.EnableInClassList("hv-hint--refused", prompt.IsRefused);
            }
            // The build take-down action reports its own hold progress; every other prompt uses
            // the shared one.
            float take = prompt.Action == "Player/BuildTakeDown" ? _pawn.TakeDownProgress : _pawn.PromptHoldProgress;
            if (!Mathf.Approximately(_prompt.holdProgress, take)) _prompt.holdProgress = take;

            if (show != _promptShown)
            {
                _promptShown = show;
                if (show) UIMotion.Show(_prompt);
                else { UIMotion.Hide(_prompt); _shownPrompt = InteractionPrompt.None; }
            }

            // The reticle marks an interactable target only for a usable, unrefused prompt and
            // never while seated.
            _reticle.interactable = show && !prompt.IsRefused && !_pawn.IsSeated;
        }

        private void UpdateControlHints()
        {
            int count = ControlHints.For(_pawn, _hintList);

            // The elements are rebuilt only when the list of actions changes, comparing count and
            // order. Otherwise the existing items are updated in place.
            bool rebuild = count != _hintActions.Count;
            for (int i = 0; !rebuild && i < count; i++) rebuild = _hintList[i].Action != _hintActions[i];
            if (rebuild)
            {
                _hints.Clear();
                _hintActions.Clear();
                foreach (ControlHints.Hint hint in _hintList)
                {
                    var item = new InputHint { pickingMode = PickingMode.Ignore };
                    item.AddToClassList("hv-control-hints__item");
                    _hints.Add(item);
                    _hintActions.Add(hint.Action);
                }
            }
            for (int i = 0; i < count; i++)
            {
                var item = (InputHint)_hints[i];
                string g = InputGlyphs.For(GameControls.Ready ? GameControls.Asset.FindAction(_hintList[i].Action, false) : null);
                string key = g.ToUpperInvariant();
                string label = _hintList[i].Label.ToUpperInvariant();
                // The key and label are compared uppercased for the same reason as the course row:
                // an InputHint shows them in capitals, so the raw strings never match what is
                // stored.
                if (item.key != key) item.key = g;
                if (item.label != label) item.label = _hintList[i].Label;
                item.EnableInClassList(CurrentHintClass, _hintList[i].Current);
            }
            Toggle(_hints, count > 0);
            // The stagger runs only after a rebuild, so steady hints do not animate again each
            // frame.
            if (rebuild && count > 0) UIMotion.Stagger(_hints, MotionEnter.Up, 6);
        }

        #endregion

        #region Combat feedback

        private void OnHitConfirmed(PlayerController shooter, bool kill)
        {
            // These handlers ignore events for pawns other than the local owner and for the bot,
            // because the static events fire for every pawn on this client.
            if (_reticle == null || shooter == null || !shooter.IsOwner || shooter.Autopilot) return;
            _reticle.Hit(kill);
        }

        /// <summary>Damage received: a brief red flare in the screen edges, then quiet. Only the owning
        /// client's own pawn shows it.</summary>
        private void OnDamageTaken(PlayerController victim, float amount)
        {
            if (_damage == null || victim == null || !victim.IsOwner || victim.Autopilot) return;

            _damageRelease?.Pause();
            _damage.AddToClassList("hv-damage--on");

            int frames = 0;
            _damageRelease = _damage.schedule.Execute(() =>
            {
                // The flare is cleared only on the second tick of an every-frame schedule. This
                // gives the "on" class at least one painted frame, so the CSS transition has a
                // state to fade out from. A hit that lands while a flare is still on pauses the
                // old schedule first, which keeps two callbacks from racing.
                if (++frames < 2) return;
                _damageRelease.Pause();
                _damage.RemoveFromClassList("hv-damage--on");
            }).Every(0);
        }

        #endregion

        #region Your items

        /// <summary>
        /// The feed of arrivals, derived from the inventory's stacks whenever its revision changes.
        /// Gains count only while the HUD is up and the pawn is alive.
        /// </summary>
        private void UpdatePickups()
        {
            var view = _pawn != null ? _pawn.Items : null;
            var storage = _pawn != null ? _pawn.Inventory : null;
            // A different pawn, or its storage showing up, is not a gain.
            if (_pawn != _watchedPawn || !ReferenceEquals(storage, _watchedStorage) || view == null || !view.ContentsKnown)
            {
                // The feed is cleared only for a different pawn. The same pawn getting new storage
                // keeps its visible lines.
                if (_pawn != _watchedPawn) _feed.Clear();
                _watchedPawn = _pawn;
                _watchedStorage = storage;
                _watchedRevision = int.MinValue;
                _watch.Reset();
            }
            if (storage != null && view != null && view.ContentsKnown && storage.Revision != _watchedRevision)
            {
                _watchedRevision = storage.Revision;
                // Observe is called even while hidden or dead, so the baseline stays current.
                // Items gained during that time are absorbed and do not appear later.
                _watch.Observe(storage.Stacks, _gains);
                if (_shown && !_dead)
                    foreach (KeyValuePair<string, int> gain in _gains)
                        _feed.Add(gain.Key, gain.Value, Time.unscaledTime);
            }
            _feed.Expire(Time.unscaledTime);
            DrawPickups();
        }

        private void DrawPickups()
        {
            IReadOnlyList<PickupFeed.Line> lines = _feed.Lines;

            // New arrivals first, so the pop is not queued behind the ones they push down.
            for (int i = 0; i < lines.Count; i++)
            {
                PickupFeed.Line line = lines[i];
                if (!_pickupViews.TryGetValue(line.Serial, out PickupView view))
                {
                    view = CreatePickup(line.ItemId);
                    _pickupViews[line.Serial] = view;
                    _pickups.Add(view.Root);
                    UIMotion.Show(view.Root);
                }
                if (view.Shown != line.Count)
                {
                    // A view's shown count starts at 0, so its first paint does not pop. Later
                    // count increases on the same line do.
                    bool animate = view.Shown > 0;
                    view.Shown = line.Count;
                    view.Count.text = string.Format(System.Globalization.CultureInfo.InvariantCulture, PickupCountText, line.Count);
                    if (animate) UIMotion.Pop(view.Count);
                }
            }

            // Then the ones the feed let go of, by serial rather than by index: entries can drop in
            // the middle of the list.
            _pickupsGone.Clear();
            foreach (KeyValuePair<int, PickupView> entry in _pickupViews)
            {
                bool held = false;
                // This is a linear scan per view. That is fine for a short feed; it avoids
                // allocating a set each frame.
                for (int i = 0; !held && i < lines.Count; i++) held = lines[i].Serial == entry.Key;
                if (!held) _pickupsGone.Add(entry.Key);
            }
            foreach (int gone in _pickupsGone)
            {
                VisualElement root = _pickupViews[gone].Root;
                _pickupViews.Remove(gone);
                // The entry is removed from the dictionary at once, but its element leaves the
                // tree only after the hide animation. A new line with another serial therefore
                // never collides with it.
                UIMotion.Hide(root, () => root.RemoveFromHierarchy());
            }
        }

        /// <summary>
        /// Pickup lines take a category class from the catalog when the item has one. Unknown items
        /// get the plain style.
        /// </summary>
        private static PickupView CreatePickup(string itemId)
        {
            var view = new PickupView { Root = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform } };
            view.Root.AddToClassList("hv-pickup");
            ItemDefinition definition = ItemCatalog.Default.Find(itemId);
            if (definition != null && definition.Category != ItemCategory.None)
                view.Root.AddToClassList("hv-pickup--cat-" + definition.Category.ToString().ToLowerInvariant());
            var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
            stripe.AddToClassList("hv-pickup__stripe");
            view.Count = new Label { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            view.Count.AddToClassList("hv-pickup__count");
            var name = new Label(ItemCatalog.Default.NameOf(itemId)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("hv-pickup__name");
            view.Root.Add(stripe);
            view.Root.Add(view.Count);
            view.Root.Add(name);
            return view;
        }

        #endregion

        #region Chat

        private void OnChat(PlayerController pawn, ChatLine line)
        {
            if (pawn == null || !pawn.IsOwner || pawn.Autopilot) return;
            _chat.Add(line, pawn);
        }

        #endregion

        #region Crew invite

        private void UpdateInvite()
        {
            bool pending = _pawn.HasPendingCrewInvite;
            Toggle(_invite, pending);

            if (!pending)
            {
                // A cleared sender means a later invite from the same host is still treated as a
                // new one and its text is rewritten.
                _inviteFrom = null; // a fresh invite from the same host still has to read as one
                _inviteState = -1;
                return;
            }

            string from = _pawn.PendingCrewInviteFrom;
            if (from != _inviteFrom)
            {
                _inviteFrom = from;
                _inviteText.text = string.Format(System.Globalization.CultureInfo.InvariantCulture, InviteText, from);
            }

            // Why the accept button is off, in priority order; 0 when it can be accepted.
            int state = _pawn.InCrew ? 1 : _pawn.IsSeated ? 2 : _pawn.IsDead.Value ? 3 : 0;
            int seconds = Mathf.CeilToInt(_pawn.PendingCrewInviteSecondsLeft);
            // The detail line is rebuilt only on a change of reason, whole second or device. The
            // hold progress is written every frame.
            if (state != _inviteState || seconds != _inviteSeconds || _inviteGamepad != InputGlyphs.UsingGamepad)
            {
                _inviteState = state; _inviteSeconds = seconds; _inviteGamepad = InputGlyphs.UsingGamepad;
                _invite.EnableInClassList("hv-invite--blocked", state != 0);
                _inviteDetail.text = state switch
                {
                    1 => InviteInCrewText,
                    2 => InviteSeatedText,
                    3 => InviteDeadText,
                    _ => string.Format(System.Globalization.CultureInfo.InvariantCulture, InviteExpiresText, seconds),
                };
                string g = InputGlyphs.For(GameControls.Ready ? GameControls.CrewInvite : null);
                _inviteAccept.key = g.Length > 0 ? g : "G";
                _inviteAccept.label = InviteAcceptLabel;
            }
            _inviteAccept.holdProgress = _pawn.CrewAcceptHoldProgress;
        }

        #endregion

        #region Item reports

        private void OnItemReport(PlayerController pawn, ItemReport report)
        {
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || MenuOverHud || report == null) return;

            // Only pick-up reports are toasted, and only their errors.
            if (report.Action != ItemAction.PickUp) return;
            if (ItemNotices.For(report, out string title, out string body, out ToastKind colour) && colour == ToastKind.Danger)
                _toasts.Push(title, body, colour);
        }

        private void OnMiningResult(PlayerController pawn, MiningNotice notice)
        {
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || MenuOverHud) return;
            // Only the shortage is shown.
            if (notice.Outcome != MineOutcome.InventoryFull) return;

            // At most once per MiningFullToastSeconds.
            if (Time.unscaledTime - _miningFullShownAt < MiningFullToastSeconds) return;
            _miningFullShownAt = Time.unscaledTime;
            _toasts.Push("Inventory full", "Not enough space. Move items to a crate or drop something.", ToastKind.Danger);
        }

        /// <summary>
        /// Crew acceptances and refusals as toasts; refusals in the error colour.
        /// </summary>
        private void OnCrewNotice(PlayerController pawn, CrewNotice notice, string name)
        {
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || MenuOverHud) return;
            _toasts.Push(CrewNotices.Title(notice), CrewNotices.Text(notice, name), CrewNotices.IsRefusal(notice) ? ToastKind.Danger : ToastKind.Info);
        }

        /// <summary>
        /// A cleared camp, told rather than discovered, with a second toast when it finished a
        /// contract.
        /// </summary>
        private void OnCampNotice(PlayerController pawn, CampNotice notice)
        {
            // Camp notices are toasted even while the menu is open, unlike most other toasts.
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || notice == null) return;
            _toasts.Push(ScavCampText.ClearedTitleOf(notice), ScavCampText.Cleared(notice), ToastKind.Success);
            if (notice.ContractsFinished > 0)
                _toasts.Push("Contract complete", ScavCampText.ContractPaid(notice), ToastKind.Success);
        }
        #endregion

        #region Name tags

        /// <summary>
        /// New tags start hidden and are revealed by UpdateNameTags once they are given a bar.
        /// </summary>
        private NameTag CreateTag()
        {
            var tag = new NameTag { Root = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform } };
            tag.Root.AddToClassList("hv-nametag");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("hv-nametag__head");
            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("hv-nametag__mark");
            tag.Name = new Label { pickingMode = PickingMode.Ignore, enableRichText = false };
            tag.Name.AddToClassList("hv-nametag__name");
            head.Add(mark);
            head.Add(tag.Name);

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("hv-nametag__track");
            tag.Trail = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            tag.Trail.AddToClassList("hv-nametag__trail");
            tag.Fill = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            tag.Fill.AddToClassList("hv-nametag__fill");
            track.Add(tag.Trail);
            track.Add(tag.Fill);

            tag.Root.Add(head);
            tag.Root.Add(track);
            tag.Root.AddToClassList("hv-motion-hidden");
            _nametags.Add(tag.Root);
            return tag;
        }

        private void UpdateNameTags()
        {
            // Bars are updated even without a panel, so their own state keeps moving. Tags are
            // positioned only once the panel exists.
            IPanel panel = _root.panel;
            _bars.Update(_pawn, Camera.main);
            IReadOnlyList<HealthBars.Bar> bars = _bars.Visible;
            if (panel == null) return;

            // The loop runs over whichever list is longer. Tags are created as more bars appear,
            // and surplus tags are hidden rather than destroyed, so a crowd that shrinks and grows
            // again reuses the same elements.
            for (int i = 0; i < bars.Count || i < _tags.Count; i++)
            {
                if (i >= _tags.Count) _tags.Add(CreateTag());
                NameTag tag = _tags[i];
                bool show = i < bars.Count;
                if (show != tag.Shown)
                {
                    tag.Shown = show;
                    tag.Root.EnableInClassList("hv-motion-hidden", !show);
                }
                if (!show) continue;

                HealthBars.Bar bar = bars[i];
                if (tag.Name.text != bar.Name) tag.Name.text = bar.Name;
                if (tag.Hostile != bar.Hostile)
                {
                    tag.Hostile = bar.Hostile;
                    tag.Root.EnableInClassList("hv-nametag--hostile", bar.Hostile);
                }
                if (tag.Crew != bar.Crewmate)
                {
                    tag.Crew = bar.Crewmate;
                    tag.Root.EnableInClassList("hv-nametag--crew", bar.Crewmate);
                }

                // Screen space is bottom-left while the panel's is top-left and scaled.
                Vector2 at = RuntimePanelUtils.ScreenToPanel(panel, bar.ScreenPosition);
                // Before the first layout pass the height is NaN. Treating it as 0 keeps the
                // translate finite; the tag then sits one frame low before lifting so that its
                // bottom edge meets the bar's point.
                float height = float.IsNaN(tag.Root.layout.height) ? 0f : tag.Root.layout.height;
                tag.Root.style.translate = new StyleTranslate(new Translate(at.x, at.y - height));
                tag.Root.style.scale = new StyleScale(new Scale(new Vector2(bar.Scale, bar.Scale)));
                tag.Root.style.opacity = new StyleFloat(bar.Alpha);
                tag.Fill.style.scale = new StyleScale(new Scale(new Vector2(bar.Fill, 1f)));
                // The trail is never narrower than the fill, so a heal never shows the trail
                // behind the bar.
                tag.Trail.style.scale = new StyleScale(new Scale(new Vector2(Mathf.Max(bar.Trail, bar.Fill), 1f)));
            }
        }

        #endregion

        #region Compass

        private void UpdateCompass()
        {
            var cam = Camera.main;
            if (cam == null) return;

            // Horizontal components only, so looking at the ground doesn't collapse the heading.
            Vector3 fwd = cam.transform.forward;
            // The heading is taken from the forward vector's horizontal part. Looking straight up
            // or down leaves almost none of it, so the previous heading is kept instead of a jump.
            if (new Vector2(fwd.x, fwd.z).sqrMagnitude > 1e-6f)
                _compass.heading = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

            // A new pawn resets the tracker and the found ship, so the marker never points at the
            // previous pawn's ship.
            if (_trackedPawn != _pawn)
            {
                _trackedPawn = _pawn;
                _shipTracker.Reset();
                _ship = null;
            }
            // A ship that has gone inactive triggers an immediate rescan instead of waiting for
            // the clock.
            if (Time.unscaledTime >= _nextShipScan || _ship != null && !_ship.isActiveAndEnabled)
            {
                _nextShipScan = Time.unscaledTime + ShipScanSeconds;
                _ship = FindOwnShip(_pawn);
            }

            UpdateCourseMarker(cam);
            UpdateWorldMarkers(cam);

            // A ship this client can see is pointed at directly, and reported to the tracker; otherwise
            // the tracker's last known position is used, asking the server when it is due.
            string scope = _pawn.Identity.ScopeKey;
            Vector3 ship;
            if (_ship != null && _ship.isActiveAndEnabled && _ship.Identity != null)
            {
                var grid = NebulaChunks.GridFor(_ship.Identity.ScopeKey);
                // A visible ship is reported to the tracker in absolute coordinates, so the
                // tracker keeps a position that stays valid across scopes.
                _shipTracker.See(_ship.Identity.ScopeKey,
                    SystemLayout.ToAbsolute(grid, _ship.Identity.ToScope(_ship.transform.position)));
                // The marker is cleared when the ship is in another scope, or when the player is
                // piloting it. The tracker has still been updated.
                if (_ship.Identity.ScopeKey != scope || _pawn.SeatShip == _ship)
                {
                    _compass.ClearMarker(ShipMarker);
                    return;
                }
                ship = _ship.transform.position;
            }
            else
            {
                // Out of sight, the tracker is told the ship is lost and may request a location
                // from the server. Without a known target in this scope, no marker is shown.
                _shipTracker.Lose(Time.unscaledTime);
                if (_shipTracker.ShouldAsk(Time.unscaledTime)) _pawn.RequestShipLocation();
                if (!_shipTracker.TryGetTarget(scope, out Vector3 shipTarget))
                {
                    _compass.ClearMarker(ShipMarker);
                    return;
                }
                ship = SystemLayout.ToFrame(NebulaChunks.GridFor(scope), shipTarget);
            }

            Vector3 offset = ship - cam.transform.position;
            float distance = new Vector2(offset.x, offset.z).magnitude;
            // Within ShipMarkerMinDistance horizontally the ship is in plain view, so the marker
            // is cleared.
            if (distance < ShipMarkerMinDistance)
            {
                _compass.ClearMarker(ShipMarker);
                return;
            }
            float bearing = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            _compass.SetMarker(ShipMarker, bearing, FormatDistance(distance), ShipMarker, ShipMarkerLabel);
        }

        /// <summary>
        /// The server's answer to where the player's ship is, for the tracked pawn only.
        /// </summary>
        private void OnShipLocated(PlayerController pawn, ShipLocation where)
        {
            // Answers for any pawn other than the one being tracked are stale after a pawn switch
            // and are dropped.
            if (pawn == null || pawn != _trackedPawn) return;
            _shipTracker.Hear(where);
        }

        /// <summary>The course marker: in space the course planet's marker when it is in this system,
        /// on a planet the course's landing zone when it lies on this one.</summary>
        private void UpdateCourseMarker(UnityEngine.Camera cam)
        {
            var aboard = _pawn.ShipAboard();
            LandingZone zone = aboard != null && aboard.HasCourse ? aboard.CourseLandingZone : null;
            PlanetRef body = aboard != null && aboard.HasCourse ? aboard.CoursePlanet : PlanetRef.None;

            string scope = _pawn.Identity.ScopeKey;
            var grid = NebulaChunks.GridFor(scope);
            Vector3? marker = null;
            if (body.IsValid && grid != null)
            {
                // In space the planet's marker is shown only in the same system. On a planet the
                // landing zone is shown only when the course planet is this one; otherwise there
                // is no course marker.
                if (TravelRules.IsSpace(scope))
                {
                    if (SystemLayout.IsInSameSystem(scope, body))
                        marker = SystemLayout.ToFrame(grid, SystemLayout.MarkerAbsolute(body));
                }
                else if (zone != null && SystemLayout.PlanetOf(scope) == body)
                {
                    marker = SystemLayout.ToFrame(grid, SystemLayout.ZoneGround(zone));
                }
            }

            if (marker == null)
            {
                _compass.ClearMarker(CourseMarker);
                return;
            }

            Vector3 offset = marker.Value - cam.transform.position;
            // In space there is no ground to flatten the distance against.
            float target = TravelRules.IsSpace(scope) ? offset.magnitude : new Vector2(offset.x, offset.z).magnitude;
            float direction = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;

            _compass.SetMarker(CourseMarker, direction, FormatDistance(target), null, CourseText(aboard));
        }

        /// <summary>The world's listed markers in this scope, placed on the compass. Markers no longer
        /// listed are cleared.</summary>
        private void UpdateWorldMarkers(UnityEngine.Camera cam)
        {
            string scope = _pawn.Identity.ScopeKey ?? "";
            var grid = scope.Length > 0 ? NebulaChunks.GridFor(scope) : null;
            // Horizontal distance on a planet; in space there is no ground to flatten against.
            bool space = !TravelRules.IsSpace(scope);
            Vector3 here = cam.transform.position;

            _worldMarkersSeen.Clear();
            IReadOnlyList<HudMarker> listed = HudMarkers.All;
            for (int i = 0; i < listed.Count; i++)
            {
                HudMarker marker = listed[i];
                // An empty scope key matches no markers, so every listed marker is cleared below.
                if (scope.Length == 0 || marker.Scope != scope) continue;

                // Marker ids are prefixed so that world markers cannot clash with the ship and
                // course keys on the compass.
                string id = WorldMarkerPrefix + marker.Id;
                Vector3 at = SystemLayout.ToFrame(grid, marker.Absolute);

                _compass.SetMarker(id, CompassProjection.Bearing(here, at),
                    FormatDistance(CompassProjection.Distance(here, at, space)),
                    HudMarkers.Modifier(marker.Kind), marker.Label);
                _worldMarkersSeen.Add(id);
            }

            // Ids listed last frame but absent this frame are cleared from the compass. The set is
            // then refreshed, so each marker is cleared once.
            _worldMarkersGone.Clear();
            foreach (string id in _worldMarkers) if (!_worldMarkersSeen.Contains(id)) _worldMarkersGone.Add(id);
            foreach (string id in _worldMarkersGone)
            {
                _compass.ClearMarker(id);
                _worldMarkers.Remove(id);
            }
            foreach (string id in _worldMarkersSeen) _worldMarkers.Add(id);
        }

        /// <summary>The player's own ship, if this client can see it.</summary>
        public static ShipController FindOwnShip(PlayerController pawn)
        {
            // With no owner key there is nothing to match, so the scan is skipped. The first owned
            // ship found is returned.
            string owner = ShipOwnership.OwnerOf(pawn);
            if (string.IsNullOrEmpty(owner)) return null;

            foreach (ShipController ship in Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (ShipOwnership.IsOwnedBy(ship, owner)) return ship;
            return null;
        }

        #endregion

        #region Claims

        private void OnClaimEntered(ClaimBannerText text)
        {
            // A claim entered while the HUD is hidden is dropped rather than queued.
            if (_banner == null || !_shown) return;
            _bannerTitle.text = text.Title;
            _bannerCaption.text = text.Caption;
            // Entering another claim while the banner is up restarts its hold instead of letting
            // the earlier hide cut it short.
            _bannerRelease?.Pause();
            UIMotion.Show(_banner);
            float hold = MotionTokens.Seconds(_banner, "--hv-dur-banner-hold");
            _bannerRelease = _banner.schedule.Execute(() => UIMotion.Hide(_banner))
                .StartingIn((long)(Mathf.Max(0.5f, hold) * 1000f));
        }
        #endregion

        #region Building

        /// <summary>
        /// A refused place or removal, said once with the reason the server gave.
        /// </summary>
        private void OnStructureResult(PlayerController pawn, StructureService.EditOp op, byte type, StructureResult result)
        {
            // Only refusals are toasted; a successful placement says nothing.
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || result == StructureResult.Done) return;
            _toasts.Push(op == StructureService.EditOp.Remove ? "Can't take it down" : "Can't build here",
                StructureText.Refusal(result, pawn.LastStructureClaim), ToastKind.Danger);
        }

        /// <summary>An item use's outcome, said once: a success when it has something to say, a refusal
        /// always.</summary>
        private void OnItemUse(PlayerController pawn, ItemUseKind use, ItemUseOutcome outcome, string itemId)
        {
            // This uses the raw menu state, so item-use toasts are suppressed even when chat owns
            // the menu.
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || GameMenu.IsOpen) return;
            if (outcome == ItemUseOutcome.Done)
            {
                var (title, body) = ItemUseText.Done(use, ItemCatalog.Default.NameOf(itemId));
                // An applied use with nothing to say returns an empty title and shows no toast.
                // Refusals always show.
                if (title.Length > 0) _toasts.Push(title, body, ToastKind.Success);
            }
            else _toasts.Push("Can't do that", ItemUseText.Outcome(outcome), ToastKind.Danger);
        }

        private void OnClaimNotice(PlayerController pawn, ClaimNotice notice, string name, int number)
        {
            // The two pick-up refusals share a title. Every other notice that is not handled
            // above is taken as a placement refusal.
            if (_toasts == null || pawn == null || !pawn.IsOwner || pawn.Autopilot || notice == ClaimNotice.None) return;
            switch (notice)
            {
                case ClaimNotice.Placed:
                    _toasts.Push("Claim placed", ClaimText.Placed(name, number), ToastKind.Success);
                    break;
                case ClaimNotice.PickedUp:
                    _toasts.Push("Claim removed", "The claim beacon is back in your inventory.", ToastKind.Info);
                    break;
                case ClaimNotice.NotOwner:
                case ClaimNotice.PiecesInside:
                    _toasts.Push("Can't pick up claim beacon", ClaimText.Notice(notice, name, number), ToastKind.Danger);
                    break;
                default:
                    _toasts.Push("Can't place claim beacon", ClaimText.Notice(notice, name, number), ToastKind.Danger);
                    break;
            }
        }
        #endregion

        #region Helpers

        public static string FormatDistance(float metres)
        {
            // Below 1000 the distance is whole metres; from there on, kilometres to one decimal.
            // For example, 999.6 reads "1000 m" and 1250 reads "1.3 km".
            if (metres < 1000f) return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} m", Mathf.RoundToInt(metres));
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} km", metres / 1000f);
        }

        private sealed class PickupView
        {
            public VisualElement Root;
            public Label Count;
            /// <summary>
            /// This is the count last written to the label. 0 means nothing has been written yet,
            /// which the pop check relies on.
            /// </summary>
            public int Shown;
        }

        private sealed class NameTag
        {
            public VisualElement Root;
            public VisualElement Trail;
            public VisualElement Fill;
            public Label Name;
            /// <summary>
            /// These fields cache the last value applied to each class, so classes are toggled only
            /// when a value changes.
            /// </summary>
            public bool Shown;
            public bool Crew;
            public bool Hostile;
        }

        #endregion
    }
}
