using System.Globalization;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// The join screen Nebula expects instead of connecting on its own.
    ///
    /// The player picks a region, decides whether to join as themselves or
    /// as a guest and, while it happens, watches the join happen. A bot,
    /// which has no screen, skips it.
    ///
    /// Nebula already owns the whole connection: "Are we connected at all"
    /// is <see cref="NebulaClient.WantsConnection"/>, "how did the last one
    /// end" is <see cref="NebulaClient.LastError"/>. The screen asks for a
    /// connection rather than opening a socket itself.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class JoinScreen : MonoBehaviour
    {
        // Singleton so the overworld can tell whether the screen is still
        // the modal question.
        private static JoinScreen _instance;

        private NebulaClient _client;
        private RegionList _regions;
        private VisualElement _root;
        private VisualElement _form;
        private VisualElement _status;
        private VisualElement _account;
        private VisualElement _link;
        private CycleButton _region;
        private Label _accountName;
        private Label _message;
        private Label _statusDetail;
        private Label _statusError;
        private Label _linkUrl;
        private CapsLabel _statusTitle;
        private CapsLabel _code;
        private CapsButton _primary;
        private CapsButton _guest;
        private CapsButton _signOut;
        private CapsButton _openBrowser;
        private CapsButton _cancel;
        private CapsButton _quit;
        private CapsButton _copyLink;
        private bool _values;
        private bool _shown;
        private bool _showError;
        private bool _guestAllowed;
        private bool _copied;
        private View _view = View.Form;
        private string _defaultName = "";
        private string _connectedRegion = "";

        /// <summary>
        /// The preference keys that older clients wrote. The server and the
        /// display name used to be remembered and prefilled, which taught
        /// people to treat the address as theirs to fiddle with; the game
        /// now chooses the address itself and the display name follows the
        /// Tellatia account. The old keys are removed once, on startup.
        /// </summary>
        private static readonly string[] RetiredPrefs = { "tellatia.server", "tellatia.name" };

        public static bool IsVisible => _instance != null && _instance._shown;

        /// <summary>
        /// Whether this build offers playing without an account. The
        /// server's guest switch decides which regions actually allow it;
        /// this is the compile-time half.
        /// </summary>
        public static bool GuestPlayAllowedInThisBuild =>
            Application.isEditor || Debug.isDebugBuild;

        /// <summary>
        /// Why a connection attempt did not reach Playing. Recoverable
        /// failures are the ones the game keeps trying through rather than
        /// the ones it makes the player act on.
        /// </summary>
        public enum Problem
        {
            None,
            Unreachable,
            ConnectionLost,
            ServerBusy,
            Refused,
            Insecure,
            SignInRequired,
            SignInExpired,
            SignInRejected,
            SignInUnavailable,
            Other,
        }

        private enum View { Form, Status }

        private void Awake()
        {
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
                return;
            }

            _instance = this;
            _regions = RegionList.Load();
            if (_regions == null)
            {
                Debug.LogError("[tellatia] join: Assets/Resources/Regions.asset is missing, so there's nowhere to join");
            }

            foreach (var key in RetiredPrefs)
            {
                PlayerPrefs.DeleteKey(key);
            }

            TellatiaAccount.Initialize();
            TellatiaAccount.Changed += OnAccountChanged;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            TellatiaAccount.Changed -= OnAccountChanged;
        }

        private void Start()
        {
            Bind();
        }

        private bool Bind()
        {
            var root = GetComponent<UIDocument>().rootVisualElement?.Q("join");
            // The same tree is already bound, and its handlers are still registered.
            if (root != null && root == _root)
            {
                return true;
            }

            _root = root;
            if (_root == null)
            {
                return false;
            }

            _form = _root.Q("join-form");
            _status = _root.Q("join-status");
            _account = _root.Q("join-account");
            _accountName = _root.Q<Label>("join-account-name");
            _region = _root.Q<CycleButton>("join-region");
            _message = _root.Q<Label>("join-message");
            _statusTitle = _root.Q<CapsLabel>("join-status-title");
            _statusDetail = _root.Q<Label>("join-status-detail");
            _statusError = _root.Q<Label>("join-status-error");
            _primary = _root.Q<CapsButton>("join-primary");
            _guest = _root.Q<CapsButton>("join-guest");
            _signOut = _root.Q<CapsButton>("join-sign-out");
            _openBrowser = _root.Q<CapsButton>("join-open-browser");
            _cancel = _root.Q<CapsButton>("join-cancel");
            _quit = _root.Q<CapsButton>("join-quit");
            _link = _root.Q("join-link");
            _code = _root.Q<CapsLabel>("join-code");
            _linkUrl = _root.Q<Label>("join-link-url");
            _copyLink = _root.Q<CapsButton>("join-copy-link");
            // Selectable, so the URL can also be copied by selecting it and
            // pressing Ctrl+C.
            _linkUrl.selection.isSelectable = true;

            _primary.clicked += OnPrimary;
            _guest.clicked += PlayAsGuest;
            _signOut.clicked += SignOut;
            _openBrowser.clicked += TellatiaAccount.OpenBrowser;
            _copyLink.clicked += CopyLink;
            // On the web a browser will not open a page the player did not
            // ask for, so the same button opens it on a press the browser
            // honours.
            BrowserLink.OpenOnPress(_openBrowser, () => TellatiaAccount.LinkUrl);
            BrowserLink.CopyOnPress(_copyLink, () => TellatiaAccount.LinkUrl);
            _cancel.clicked += Cancel;
            _quit.clicked += GameQuit.Quit;
            _region.changed += OnRegionChanged;

            // NavigationSubmit is not handled here: the focused button
            // already turns it into its clicked event, so catching it again
            // would connect twice.
            _root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _root.RegisterCallback<NavigationCancelEvent>(_ =>
            {
                if (_view == View.Status)
                {
                    Cancel();
                }
            });

            // Unsubscribing first keeps a repeated Bind from adding UpdateHints twice.
            InputGlyphs.Changed -= UpdateHints;
            InputGlyphs.Changed += UpdateHints;
            UpdateHints();

            // The screen starts hidden with _shown false, so the first Update's SetShown(true)
            // really runs the show animation and focuses a button.
            _root.AddToClassList("hv-motion-hidden");
            _shown = false;
            _view = View.Form;
            // Clearing _values makes TryBind refill the freshly queried region picker and account
            // heading.
            _values = false;
            _guestAllowed = false;
            return true;
        }

        private void OnDisable()
        {
            InputGlyphs.Changed -= UpdateHints;
        }

        /// <summary>
        /// The client and its config exist a moment after the scene loads -
        /// Nebula's bootstrap builds them. The screen is part of the same
        /// scene, so retry until they are there rather than gambling on
        /// script execution order.
        /// </summary>
        private bool TryBind()
        {
            // The cached client is rechecked every call until both it and its Config exist;
            // PlayerName is read only once that holds, so the guest name is whatever Nebula had at
            // that moment.
            if (_client == null || _client.Config == null)
            {
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
                if (_client == null || _client.Config == null)
                {
                    return false;
                }

                _defaultName = _client.PlayerName;
            }

            // Region options and the account heading are filled once per bind; Bind clears
            // _values, so a rebuilt panel gets them filled again.
            if (!_values)
            {
                if (_regions != null)
                {
                    var names = new string[_regions.regions.Count];
                    for (var i = 0; i < names.Length; i++)
                    {
                        names[i] = _regions.regions[i]?.displayName ?? "";
                    }
                    _region.SetOptions(names);
                    // InitialIndex may return a negative index when nothing fits; Mathf.Max clamps
                    // it to the first region so the button never points outside its options.
                    var index = _regions.InitialIndex(PlayerPrefs.GetString("tellatia.region", ""), Application.isEditor);
                    _region.SetIndexWithoutNotify(Mathf.Max(0, index));
                }

                // With one region or none there is nothing to cycle, so the picker is disabled
                // rather than hidden.
                _region.SetEnabled(_regions != null && _regions.regions.Count > 1);
                RefreshAccount();
                _values = true;
            }

            return true;
        }

        private void Update()
        {
            // A panel can be rebuilt or detached, leaving the queried elements orphaned; rebinding
            // whenever the root has no panel picks up the new tree.
            if (_root == null || _root.panel == null)
            {
                if (!Bind())
                {
                    return;
                }
            }

            if (!TryBind())
            {
                return;
            }

            InputGlyphs.Poll();

            // A bot declares ConnectsAutomatically; it has no screen to show
            // and never wants a visible one.
            if (_client.ConnectsAutomatically)
            {
                SetShown(false);
                return;
            }

            // Playing alone is not enough: the screen stays up until the local player object
            // exists, so the world is never revealed without a player in it.
            var inWorld = _client.ConnectionState == NebulaClient.State.Playing
                && _client.LocalPlayer != null;
            SetShown(!inWorld);
            if (!_shown)
            {
                return;
            }

            // The join is the first thing the player meets, so free the
            // cursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Only a session the server alone has decided on: a bad address,
            // a name it refuses or a dead connection are none of this
            // account flow's business.
            if (_showError && !_client.WantsConnection && TellatiaAccount.IsSignedIn
                && Classify(_client.LastError) == Problem.SignInExpired)
            {
                TellatiaAccount.Expire();
            }

            // Nebula keeps wanting the connection while a failure waits at
            // its backoff between attempts, and that is the same question as
            // a game that is still connecting.
            var connecting = _client.WantsConnection || TellatiaAccount.State == TellatiaAccount.Status.SigningIn;
            SetView(connecting ? View.Status : View.Form);

            if (_view == View.Status)
            {
                RefreshStatus();
            }
            else
            {
                RefreshForm();
            }
        }

        /// <summary>
        /// Null when there is no region list or the picker index is out of range; Join flashes the
        /// picker instead of connecting in that case.
        /// </summary>
        private RegionList.Region SelectedRegion =>
            _regions != null && _region.index >= 0 && _region.index < _regions.regions.Count
                ? _regions.regions[_region.index]
                : null;

        /// <summary>
        /// Guarded so the show and hide animations and the saved-session resume run only on a real
        /// change, not on every frame.
        /// </summary>
        private void SetShown(bool shown)
        {
            if (_shown == shown)
            {
                return;
            }

            _shown = shown;
            if (shown)
            {
                // A saved sign-in is resumed each time the screen comes back, so a player
                // returning from the world is offered the same account.
                TellatiaAccount.ResumeSaved();
                UIMotion.Show(_root, MotionEnter.Fade);
                // Focus is deferred to the panel scheduler so it lands after the show has taken
                // effect.
                _root.schedule.Execute(FocusDefault);
            }
            else
            {
                // Focus is dropped before hiding so keyboard or gamepad input does not keep
                // reaching a button on an invisible screen.
                _root.panel?.focusController?.focusedElement?.Blur();
                UIMotion.Hide(_root, exit: MotionExit.Fade);
            }
        }

        private void SetView(View view)
        {
            if (_view == view)
            {
                return;
            }

            // shift is 1 moving to Status and -1 back to the form, giving the crossfade its
            // direction.
            var to = view == View.Status ? _status : _form;
            var from = view == View.Status ? _form : _status;
            var shift = view == View.Status ? 1 : -1;
            _view = view;
            UIMotion.Crossfade(from, to, shift, "hv-join__view--leaving");

            if (view == View.Status)
            {
                UIMotion.Hide(_primary, exit: MotionExit.Fade);
                // The guest button is only touched while it is offered; _guestAllowed tracks
                // whether it is currently shown on the form.
                if (_guestAllowed)
                {
                    UIMotion.Hide(_guest, exit: MotionExit.Fade);
                }
                UIMotion.Show(_cancel);
            }
            else
            {
                UIMotion.Hide(_cancel, exit: MotionExit.Fade);
                // The open-browser button belongs to the status page; it is hidden on the way out
                // only if RefreshStatus had shown it.
                if (!_openBrowser.ClassListContains("hv-motion-hidden"))
                {
                    UIMotion.Hide(_openBrowser, exit: MotionExit.Fade);
                }
                UIMotion.Show(_primary);
                if (_guestAllowed)
                {
                    UIMotion.Show(_guest);
                }
            }

            _root.schedule.Execute(FocusDefault);
        }

        private void FocusDefault()
        {
            if (!_shown)
            {
                return;
            }

            // The status page has only Cancel to act on, so that is where
            // focus belongs while someone waits in it.
            if (_view == View.Status)
            {
                _cancel.Focus();
            }
            else
            {
                _primary.Focus();
            }
        }

        private void UpdateHints()
        {
            if (_primary == null)
            {
                return;
            }

            // The hints name the key that triggers each button on the current input device:
            // Enter/Esc on keyboard, A/B on gamepad.
            _primary.hint = InputGlyphs.UsingGamepad ? "A" : "Enter";
            _cancel.hint = InputGlyphs.UsingGamepad ? "B" : "Esc";
        }

        private void OnAccountChanged()
        {
            // Account events can fire before the first bind has filled the form; RefreshAccount
            // would touch unqueried elements then.
            if (_root == null || !_values)
            {
                return;
            }

            RefreshAccount();
        }

        private void RefreshAccount()
        {
            var signedIn = TellatiaAccount.IsSignedIn;
            var heading = signedIn ? TellatiaAccount.DisplayName : "Not signed in";
            if (_accountName.text != heading)
            {
                _accountName.text = heading;
            }

            _account.EnableInClassList("hv-readonly--empty", !signedIn);
            // An operator-issued token is for tests, so there is no account
            // to sign out of.
            var showSignOut = signedIn && !TellatiaAccount.FromCommandLine;
            // The hidden class is the current state: when it equals the wanted visibility, the
            // button is in the wrong state and needs animating.
            if (showSignOut == _signOut.ClassListContains("hv-motion-hidden"))
            {
                if (showSignOut)
                {
                    UIMotion.Show(_signOut);
                }
                else
                {
                    UIMotion.Hide(_signOut, exit: MotionExit.Fade);
                }
            }

            // One button does both jobs, so its label follows the account; OnPrimary makes the
            // same check to pick the action.
            _primary.text = signedIn ? "Join" : "Sign in";
            RefreshGuest();
        }

        /// <summary>
        /// The guest action exists only when this build allows guest play,
        /// the region actually allows it, and there is no account to play
        /// as.
        /// </summary>
        private void RefreshGuest()
        {
            var region = SelectedRegion;
            var allowed = GuestPlayAllowedInThisBuild && !TellatiaAccount.IsSignedIn
                && region != null && region.allowsGuests;
            // Only a change is acted on, so the show and hide animations do not replay every
            // refresh.
            if (allowed == _guestAllowed)
            {
                return;
            }

            _guestAllowed = allowed;
            // Off the form the guest button is already hidden; the new value is stored and SetView
            // shows it on return.
            if (_view != View.Form)
            {
                return;
            }
            if (allowed)
            {
                UIMotion.Show(_guest);
            }
            else
            {
                UIMotion.Hide(_guest, exit: MotionExit.Fade);
            }
        }

        private void OnRegionChanged(int index)
        {
            var region = SelectedRegion;
            if (region != null)
            {
                // The region is remembered by id, not display name, and read back by InitialIndex
                // on the next start.
                PlayerPrefs.SetString("tellatia.region", region.id);
                PlayerPrefs.Save();
            }
            // A stale error about another region should not sit over this
            // one.
            _showError = false;
            RefreshGuest();
        }

        private void RefreshForm()
        {
            var text = "";
            // Connection errors are shown only after a join from this screen; _showError is
            // cleared by cancel, sign-out, sign-in and a region change.
            if (_showError)
            {
                text = Describe(Classify(_client.LastError)).message;
            }

            // Without a connection error, an account problem is shown.
            if (text.Length == 0)
            {
                text = DescribeAccount(TellatiaAccount.LastProblem);
            }

            if (_message.text != text)
            {
                _message.text = text;
            }
            // An empty message is hidden rather than left as a blank gap.
            _message.EnableInClassList("hv-motion-hidden", text.Length == 0);
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            // Esc is NavigationCancelEvent only in runtime panels; in a game
            // panel it arrives as a key. Both routes cancel.
            if (evt.keyCode == KeyCode.Escape && _view == View.Status)
            {
                Cancel();
                evt.StopPropagation();
            }
        }

        // ----- actions -----------------------------------------------------

        private void OnPrimary()
        {
            // Both the button and the key route can fire; outside the form a press must not start
            // a second join or sign-in.
            if (_client == null || _view != View.Form)
            {
                return;
            }

            // Signing in is this button's other job: without an account it
            // starts the sign-in instead of joining.
            if (!TellatiaAccount.IsSignedIn)
            {
                _showError = false;
                TellatiaAccount.SignIn();
                return;
            }

            Join(TellatiaAccount.Token, TellatiaAccount.DisplayName);
        }

        private void PlayAsGuest()
        {
            // Rechecks _guestAllowed because the button may still be animating out when pressed.
            if (_client == null || _view != View.Form || !_guestAllowed)
            {
                return;
            }

            // An empty token is what marks a guest join; the name is the one Nebula had when it
            // was first bound.
            Join("", _defaultName);
        }

        private void SignOut()
        {
            if (_view != View.Form)
            {
                // A sign-in in progress is the status page's business.
                return;
            }

            _showError = false;
            TellatiaAccount.SignOut();
            // The cached session was issued for the account just left;
            // presenting it would keep the player signed in in all but name.
            if (_client != null)
            {
                _client.SessionToken = "";
            }
            _primary.Focus();
        }

        private void Join(string token, string name)
        {
            var region = SelectedRegion;
            if (region == null)
            {
                UIMotion.Error(_region);
                return;
            }

            // A new identity means a new gateway decision; a cached session
            // code that was issued for someone else must not be presented.
            if (_client.AuthToken != token)
            {
                _client.SessionToken = "";
            }
            _client.AuthToken = token;
            _connectedRegion = region.displayName;
            // Set before connecting so the status and form describe the failures of this attempt.
            _showError = true;

            // The web build gets its own endpoint for the region, since the browser cannot use the
            // desktop address.
            var (address, port) = RegionList.EndpointFor(region, RegionList.IsWebBuild);
            Debug.Log($"[tellatia] join: region {region.id} ({address}:{port}) as '{name}'"
                + (token.Length > 0 ? " with the Tellatia account" : " as a guest"));
            _client.ConnectTo(address, port, name);
        }

        private void Cancel()
        {
            // Cancelling a sign-in returns to the form, where the error
            // explains what went wrong; cancelling a connection stops
            // Nebula's dialling (Disconnect ends the backoff).
            if (TellatiaAccount.State == TellatiaAccount.Status.SigningIn)
            {
                TellatiaAccount.CancelSignIn();
                return;
            }

            // Nothing to stop when Nebula has no wish to connect; Disconnect is then skipped.
            if (_client == null || !_client.WantsConnection)
            {
                return;
            }

            _showError = false;
            _client.Disconnect();
        }

        // ----- status page -------------------------------------------------

        private void RefreshStatus()
        {
            string title, detail;
            var error = "";

            var signingIn = TellatiaAccount.State == TellatiaAccount.Status.SigningIn;

            // Offered while signing in, once there is a page to open.
            var canOpen = signingIn && TellatiaAccount.LinkUrl.Length > 0;
            if (canOpen == _openBrowser.ClassListContains("hv-motion-hidden"))
            {
                if (canOpen)
                {
                    UIMotion.Show(_openBrowser);
                }
                else
                {
                    UIMotion.Hide(_openBrowser, exit: MotionExit.Fade);
                }
            }

            // The code and link block show only during a sign-in; an empty code hides them.
            var code = signingIn ? TellatiaAccount.UserCode : "";
            RefreshLink(code);

            // An account sign-in always outranks the connection it gates, so
            // adding the account flow cannot change how connection failures
            // are presented.
            if (signingIn)
            {
                (title, detail, error) = DescribeSignIn(
                    TellatiaAccount.Resuming,
                    TellatiaAccount.UsesBridge,
                    code.Length > 0,
                    BrowserLink.NeedsClickToOpen,
                    TellatiaAccount.LastProblem == TellatiaAccount.Problem.BrowserFailed);
                SetStatusText(title, detail, error);
                return;
            }

            var problem = Classify(_client.LastError);
            // The region the join was made to wins over the picker, which the player could have
            // turned since.
            var where = _connectedRegion.Length > 0 ? _connectedRegion : SelectedRegion?.displayName ?? "";
            // A failure is reported only before Joining or Playing; once the server has taken the
            // player, the progress states are shown instead.
            var notYetPlaying = _client.ConnectionState == NebulaClient.State.Disconnected
                || _client.ConnectionState == NebulaClient.State.Connecting;

            if (problem != Problem.None && notYetPlaying)
            {
                (title, error) = Describe(problem);
                // Nebula keeps retrying, so say where it is trying.
                detail = $"Trying {where} as {_client.PlayerName}.";
                SetStatusText(title, detail, error);
                return;
            }

            switch (_client.ConnectionState)
            {
                case NebulaClient.State.Joining:
                    title = "Joining";
                    detail = "Waiting for the server to let you in.";
                    break;
                case NebulaClient.State.Playing:
                    // Playing without a local player means the world snapshot or the spawn is
                    // still pending, which is why the screen is still up.
                    if (_client.Join == JoinState.AwaitingSnapshot)
                    {
                        title = "Starting the world";
                        // The server says how long the wait is, so it is not
                        // an unexplained spinner.
                        detail = _client.JoinEstimatedSeconds > 0
                            ? string.Format(CultureInfo.InvariantCulture, "About {0} s to go.", _client.JoinEstimatedSeconds)
                            : "This can take a moment.";
                    }
                    else
                    {
                        title = "Entering the world";
                        detail = "Spawning you in town.";
                    }
                    break;
                default:
                    title = $"Connecting to {where}";
                    detail = $"Joining as {_client.PlayerName}.";
                    break;
            }

            SetStatusText(title, detail, error);
        }

        private void RefreshLink(string code)
        {
            var shown = code.Length > 0;
            if (shown)
            {
                if (_code.text != code)
                {
                    _code.text = code;
                    // Copied belongs to one code; a fresh code resets the label to Copy.
                    _copied = false; // a new code is something new to copy
                }

                var url = TellatiaAccount.VerificationUrl;
                if (_linkUrl.text != url)
                {
                    _linkUrl.text = url;
                }

                var copyLabel = _copied ? "Copied" : "Copy";
                // CapsButton shows uppercase, so the label is compared in that form to avoid
                // rewriting it every frame.
                if (_copyLink.text != copyLabel.ToUpperInvariant())
                {
                    _copyLink.text = copyLabel;
                }
            }

            if (shown == _link.ClassListContains("hv-motion-hidden"))
            {
                if (shown)
                {
                    UIMotion.Show(_link);
                }
                else
                {
                    UIMotion.Hide(_link, exit: MotionExit.Fade);
                }
            }
        }

        private void CopyLink()
        {
            var url = TellatiaAccount.LinkUrl;
            if (url.Length == 0)
            {
                return;
            }

            // The label switches to Copied only if the copy worked; a failure flashes the button
            // and leaves Copy.
            _copied = BrowserLink.Copy(url);
            if (!_copied)
            {
                UIMotion.Error(_copyLink);
            }
        }

        /// <summary>
        /// The sign-in status page's words. The browser version of a desktop
        /// sentence is the same meaning for the machine that holds the
        /// browser: the player opens the address themselves.
        /// </summary>
        public static (string title, string detail, string error) DescribeSignIn(
            bool resuming, bool bridge, bool hasCode, bool webBuild, bool browserFailed)
        {
            // Checked in order: a resumed session needs no code or page, a non-bridge flow has
            // only the browser, and a bridge flow waits for its code before giving instructions.
            if (resuming)
            {
                return ("Signing in", "Checking your Tellatia account.", "");
            }

            if (!bridge)
            {
                return ("Signing in", "Finish signing in to your Tellatia account in the browser.",
                    browserFailed ? "Couldn't open the browser. Select Open sign-in page to try again." : "");
            }

            if (!hasCode)
            {
                return ("Signing in", "Getting your sign-in code.", "");
            }

            // The code can also be entered on another device.
            var where = webBuild
                ? "Select Open sign-in page, sign in, and confirm this code. On another device, go to the page below and enter it."
                : "Sign in on the page that opened in your browser, and confirm this code. On another device, go to the page below and enter it.";
            var openFailed = webBuild
                ? "Your browser blocked the sign-in page. Select Copy, then open the link in a new tab."
                : "Couldn't open your browser. Select Copy, then open the link in your browser.";
            return ("Sign in", where, browserFailed ? openFailed : "");
        }

        private void SetStatusText(string title, string detail, string error)
        {
            // CapsLabel uppercases on display, so the comparison uses the uppercase title to keep
            // repeated refreshes from resetting the same text.
            if (_statusTitle.text != title.ToUpperInvariant())
            {
                _statusTitle.text = title; // CapsLabel uppercases on display
            }
            if (_statusDetail.text != detail)
            {
                _statusDetail.text = detail;
            }
            if (_statusError.text != error)
            {
                _statusError.text = error;
            }
        }

        /// <summary>
        /// Classifies the last connection failure into a Problem, for the
        /// wording on the join screen.
        /// </summary>
        public static Problem Classify(string lastError)
        {
            if (string.IsNullOrEmpty(lastError))
            {
                return Problem.None;
            }

            // Matching is case-insensitive on the start of Nebula's error text; the order matters
            // because the join-rejected checks must come before the generic refusal.
            var text = lastError.ToLowerInvariant();
            if (text.StartsWith("could not reach"))
            {
                return Problem.Unreachable;
            }
            if (text.StartsWith("disconnected from gateway"))
            {
                return Problem.ConnectionLost;
            }
            if (text.StartsWith("gateway unavailable"))
            {
                return Problem.ServerBusy;
            }
            if (text.StartsWith("encrypted connection refused"))
            {
                return Problem.Insecure;
            }
            if (text.StartsWith("join rejected"))
            {
                // The sign-in reasons, ahead of the generic refusal: the
                // difference between "no account" and "expired" is the
                // difference between giving up and signing in.
                if (text.Contains("requires signing in"))
                {
                    return Problem.SignInRequired;
                }
                if (text.Contains("token has expired"))
                {
                    return Problem.SignInExpired;
                }
                if (text.Contains("identity provider"))
                {
                    return Problem.SignInUnavailable;
                }
                // Any other mention of token, issuer or audience is a sign-in problem not named
                // above; the expired case has already been taken.
                if (text.Contains("token") || text.Contains("issuer") || text.Contains("audience"))
                {
                    return Problem.SignInRejected;
                }
                return Problem.Refused;
            }
            if (text.StartsWith("cannot join") || text.StartsWith("join refused"))
            {
                return Problem.Refused;
            }
            // Anything unrecognised, including a new error wording, falls to Other and the generic
            // message.
            return Problem.Other;
        }

        /// <summary>
        /// What to say about each failure. Unreachable and lost connections
        /// say a retry is happening, because for those it is; a join refusal
        /// does not.
        /// </summary>
        public static (string title, string message) Describe(Problem problem)
        {
            switch (problem)
            {
                case Problem.None:
                    return ("", "");
                case Problem.Unreachable:
                    return ("Can't reach the region", "Check your internet connection, or try another region. Still trying.");
                case Problem.ConnectionLost:
                    return ("Reconnecting", "Lost the connection to the server. Trying to get it back.");
                case Problem.ServerBusy:
                    return ("Server busy", "The server can't take you yet. Trying again.");
                case Problem.Refused:
                    return ("Can't join", "The server turned the connection down. Try again later.");
                case Problem.Insecure:
                    return ("Can't connect securely", "The server failed its security check. Try another region.");
                case Problem.SignInRequired:
                    return ("Sign in to play", "This region needs a Tellatia account. Sign in, then join again.");
                case Problem.SignInExpired:
                    return ("Sign-in expired", "Your sign-in has expired. Sign in again to keep playing.");
                case Problem.SignInRejected:
                    return ("Can't verify your account", "This region didn't accept your sign-in. Sign out, sign in again, and try once more.");
                case Problem.SignInUnavailable:
                    return ("Can't verify your account", "The server couldn't check your sign-in. Try again in a moment.");
                default:
                    return ("Can't connect", "Something went wrong while connecting. Try again.");
            }
        }

        /// <summary>
        /// What to say about an account problem on the form.
        /// </summary>
        public static string DescribeAccount(TellatiaAccount.Problem problem)
        {
            switch (problem)
            {
                case TellatiaAccount.Problem.NotSetUp:
                    return "Sign-in isn't available right now. Try again later.";
                case TellatiaAccount.Problem.BrowserFailed:
                    return "Couldn't open the browser to sign in. Try again.";
                case TellatiaAccount.Problem.TimedOut:
                    return "Sign-in timed out. Select Sign in to get a new code.";
                case TellatiaAccount.Problem.PageError:
                    return "Couldn't finish signing in. Try again.";
                case TellatiaAccount.Problem.Expired:
                    return "Your sign-in has expired. Sign in again to keep playing.";
                case TellatiaAccount.Problem.Unreachable:
                    return "Can't reach the sign-in service. Check your internet connection and try again.";
                case TellatiaAccount.Problem.ServiceError:
                    return "Sign-in isn't working right now. Try again in a few minutes.";
                case TellatiaAccount.Problem.SignedOutElsewhere:
                    return "You were signed out of your Tellatia account. Sign in again to keep playing.";
                // Unlisted problems, including none, give an empty string, which RefreshForm
                // treats as nothing to show.
                default:
                    return "";
            }
        }
    }
}
