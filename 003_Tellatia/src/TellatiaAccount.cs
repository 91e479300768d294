using System;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Who the player is. The launcher can sign her in and run the game with a session JWT in
    /// -nebula-auth-token; otherwise she signs in through the configured sign-in flow. This turns
    /// the token into the mesh's auth: the name the world shows, the token on NebulaClient.
    ///
    /// State lives here, statically, and survives scene reloads.
    /// </summary>
    public static class TellatiaAccount
    {
        public enum Status
        {
            SignedOut,
            SigningIn,
            SignedIn
        }

        public enum Problem
        {
            None,
            NotSetUp,
            BrowserFailed,
            TimedOut,
            PageError,
            /// <summary>Reconnecting needed a token she no longer has, and only a fresh sign-in brings one.</summary>
            Expired,
            /// <summary>The sign-in service (the bridge) couldn't be reached. Says nothing about her credential.</summary>
            Unreachable,
            /// <summary>The sign-in service answered, but with something unusable.</summary>
            ServiceError,
            /// <summary>Signed out in another window or tab.</summary>
            SignedOutElsewhere
        }

        public const string PageResource = "SignInPage";

        /// <summary>Warn once when the token is this close to running out and nothing refreshes it.</summary>
        private const float WarnBeforeExpirySeconds = 15 * 60;

        /// <summary>The bearer token. A Clerk session JWT whose audience is the mesh's HOLONODE_AUTH_AUDIENCE.</summary>
        public static string Token { get; private set; } = "";
        /// <summary>What the world shows as her name (the token's name claim, else given/family names, else her id).</summary>
        public static string DisplayName { get; private set; } = "";
        /// <summary>The token's subject: her Clerk id, Tellatia's internal player id.</summary>
        public static string Subject { get; private set; } = "";
        /// <summary>When the token expires (UTC); only meaningful while signed in.</summary>
        public static DateTime ExpiresUtc { get; private set; }
        /// <summary>True when she came in through -nebula-auth-token (the launcher's job). A saved
        /// sign-in isn't resumed then.</summary>
        public static bool FromCommandLine { get; private set; }

        public static Status State { get; private set; } = Status.SignedOut;
        public static Problem LastProblem { get; private set; } = Problem.None;
        /// <summary>
        /// Both must hold: a SignedIn state with an empty token doesn't count as signed in.
        /// </summary>
        public static bool IsSignedIn => State == Status.SignedIn && Token.Length > 0;
        /// <summary>True while signed out with a saved sign-in being checked (SIGNING IN page not up yet).</summary>
        public static bool Resuming { get; private set; }

        /// <summary>What the bridge showed for this sign-in (empty on other flows or while un-named).</summary>
        public static string UserCode => State == Status.SigningIn && !Resuming && _flow != null ? _flow.UserCode : "";
        /// <summary>Where to send her to sign in (empty on other flows or while un-named).</summary>
        public static string LinkUrl => State == Status.SigningIn && !Resuming && _flow != null ? _flow.LinkUrl : "";
        /// <summary>True when the player rides the sign-in bridge, whatever its page looks like.</summary>
        public static bool UsesBridge => _flow is BridgeSignIn;
        public static string VerificationUrl => State == Status.SigningIn && !Resuming && _flow != null ? _flow.VerificationUrl : "";

        public static event Action Changed;
        public static event Action<string> TokenChanged;

        /// <summary>Builds the sign-in flow for the configured page. Swapped in tests.</summary>
        public static Func<AccountSettings, ISignInFlow> FlowFactory = CreateFlow;

        private static ISignInFlow _flow;
        private static bool _flowMade;
        private static bool _warnedExpiry;
        private static bool _resumeTried;
        private static AccountPump _pump;

        /// <summary>
        /// A configured bridge means signing in through the sign-in bridge; otherwise the
        /// browser sign-in page is served over loopback.
        /// </summary>
        public static ISignInFlow CreateFlow(AccountSettings settings)
        {
            if (settings == null) return null;
            string bridge = settings.BridgeUrl;
            if (bridge.Length > 0)
            {
                // The bridge's credential is kept in PlayerPrefs under this key. When the platform
                // needs a click to open a browser, the flow doesn't open it itself and waits for
                // OpenBrowser.
                return new BridgeSignIn(bridge, new UnityBridgeHttp(), new PlayerPrefsCredentialStore("tellatia.account.credential"),
                    () => Time.realtimeSinceStartupAsDouble,
                    () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    BrowserLink.Open,
                    settings.refreshBeforeExpirySeconds)
                {
                    OpenAutomatically = !BrowserLink.NeedsClickToOpen
                };
            }
            return new LoopbackSignIn(settings);
        }

        private static ISignInFlow Flow
        {
            get
            {
                // Built once, even when the factory returns null, so a missing setup is not
                // retried until Reset or the pump's OnDestroy clears _flowMade.
                if (!_flowMade)
                {
                    _flowMade = true;
                    _flow = FlowFactory != null ? FlowFactory(AccountSettings.Load()) : null;
                    if (_flow is BridgeSignIn bridgeFlow)
                        Debug.Log($"[tellatia] account: signing in through the sign-in bridge at {bridgeFlow.BaseUrl}");
                }
                return _flow;
            }
        }

        /// <summary>
        /// Reads -nebula-auth-token: how the launcher hands the game its signed-in player.
        /// An unreadable token is ignored with a warning; the game still runs.
        /// </summary>
        public static void Initialize()
        {
            EnsurePump();
            // This runs at most once per session: after a command-line sign-in, or once any
            // sign-in has started, the argument is left alone.
            if (State != Status.SignedOut || FromCommandLine)
                return;

            string token = CommandLine.Get("nebula-auth-token", "");
            if (token.Length == 0)
                return;

            if (!AccountToken.TryParse(token, out var claims))
            {
                Debug.LogWarning("[tellatia] account: -nebula-auth-token isn't a readable JWT; ignoring it");
                return;
            }

            FromCommandLine = true;
            Adopt(token, claims);
            Debug.Log($"[tellatia] account: signed in from the command line as '{DisplayName}' (expires {ExpiresUtc:u})");
        }

        /// <summary>
        /// Use the sign-in the player saved last time, if the flow has one. Tried only once;
        /// no saved sign-in leaves everything alone.
        /// </summary>
        public static void ResumeSaved()
        {
            EnsurePump();
            // A player who came from the launcher never resumes a saved sign-in, even after that
            // token is gone, until Reset.
            if (_resumeTried || State != Status.SignedOut || FromCommandLine)
                return;
            _resumeTried = true;
            var flow = Flow;
            if (flow == null || !flow.CanResume)
                return;
            State = Status.SigningIn;
            Resuming = true;
            LastProblem = Problem.None;
            Debug.Log("[tellatia] account: checking the saved sign-in");
            flow.Resume();
            Changed?.Invoke();
        }

        public static void SignIn()
        {
            EnsurePump();
            // Only a sign-in already in progress is ignored; a signed-in player can start another,
            // and its token replaces hers in OnToken.
            if (State == Status.SigningIn) return;
            var flow = Flow;
            if (flow == null)
            {
                Debug.LogError("[tellatia] account: sign-in isn't configured for this build. " +
                               "Set bridgeUrl in Assets/Resources/TellatiaAccountSettings.asset to the deployed sign-in bridge.");
                Fail(Problem.NotSetUp);
                return;
            }

            LastProblem = Problem.None;
            State = Status.SigningIn;
            // A flow that can resume tries the saved sign-in first; its Waiting event clears
            // Resuming once a real sign-in is needed.
            Resuming = flow.CanResume;
            flow.Begin();
            Changed?.Invoke();
        }

        /// <summary>
        /// Opens (or re-opens) the browser tab of the in-progress sign-in, from the player's own
        /// click: the bridge's link can kick off a sign-in by itself, and that's only allowed in
        /// response to input, which also raises the window.
        /// </summary>
        public static void OpenBrowser()
        {
            // Uses _flow rather than Flow, so this never builds a flow; it does nothing until
            // SignIn or ResumeSaved has made one.
            if (_flow == null || State != Status.SigningIn) return;
            if (_flow.OpenLink()) return;
            LastProblem = Problem.BrowserFailed;
            Changed?.Invoke();
        }

        /// <summary>The player backed out while the browser tab was open.</summary>
        public static void CancelSignIn()
        {
            if (State != Status.SigningIn) return;

            _flow?.Cancel();
            State = Token.Length > 0 ? Status.SignedIn : Status.SignedOut;
            Resuming = false;
            LastProblem = Problem.None;
            Debug.Log("[tellatia] account: sign-in cancelled");
            Changed?.Invoke();
        }

        public static void SignOut()
        {
            // The flow signs out first, so a loopback flow's next tab starts signed out.
            _flow?.SignOut();
            SignOut(Problem.None);
        }

        /// <summary>
        /// The mesh refused her token as expired and reconnecting needed a fresh one. The bridge
        /// is asked to refresh right away; her session here ends.
        /// </summary>
        public static void Expire()
        {
            // Only the bridge can refresh in the background; other flows just end the session.
            if (_flow is BridgeSignIn bridgeFlow)
                bridgeFlow.RefreshNow();

            SignOut(Problem.Expired);
        }

        private static void SignOut(Problem reason)
        {
            // Taken before the fields are cleared. When nothing was signed in, LastProblem is
            // still set but no log or event is raised.
            bool wasIn = Token.Length > 0 || State != Status.SignedOut;
            string previousToken = Token;

            State = Status.SignedOut;
            Resuming = false;
            LastProblem = reason;
            Subject = DisplayName = Token = "";
            FromCommandLine = false;

            // An expired token stays on the client; any other sign-out takes it away.
            if (reason != Problem.Expired)
                ApplyToClient(previousToken, "");
            if (!wasIn) return;

            string why = reason switch
            {
                Problem.SignedOutElsewhere => "the account session ended (signed out elsewhere, or it ran out)",
                Problem.Expired => "the sign-in expired",
                _ => "signed out"
            };
            Debug.Log($"[tellatia] account: {why}");
            TokenChanged?.Invoke("");
            Changed?.Invoke();
        }

        /// <summary>
        /// Called every frame by the pump (and directly from fixed EditMode tests). Applies each
        /// event the flow raises, then checks how long the signed-in token has left.
        /// </summary>
        public static void Tick()
        {
            // Kept locally so the loop can tell when handling an event replaced or dropped _flow.
            var flow = _flow;
            if (flow != null)
            {
                // The flow gets its turn first so anything it queues this frame is handled below.
                flow.Tick();
                while (flow.TryDequeue(out var signInEvent))
                {
                    switch (signInEvent.Kind)
                    {
                        case SignInEventKind.Waiting:
                            Resuming = false;   // the saved sign-in didn't come through: the page is
                                                // asking her to sign in for real after all
                            if (State == Status.SigningIn) Changed?.Invoke();
                            break;

                        case SignInEventKind.Token:
                            OnToken(signInEvent.Token);
                            break;

                        case SignInEventKind.Failed:
                            OnFailed(signInEvent);
                            break;

                        case SignInEventKind.SignedOut:
                            // A sign-out from the flow only matters while she holds a token;
                            // otherwise it is dropped.
                            if (State == Status.SignedIn || Token.Length > 0)
                                SignOut(Problem.SignedOutElsewhere);
                            break;
                    }
                    if (_flow != flow) break;   // a processed event ended the flow (refusing the token in hand): no more from it
                }
            }

            // Checked after the events, so a fresh token that arrived this frame moves the expiry
            // first.
            if (State == Status.SignedIn)
            {
                // Example: expiring at 12:30:00 UTC, checked at 12:20:01, left is 599 s; that is
                // under 900, so one warning reads "10 min" (599 / 60 rounded).
                double left = (ExpiresUtc - DateTime.UtcNow).TotalSeconds;
                if (left <= 0)
                {
                    // Expire clears State, so nothing below applies.
                    Expire();
                    return;
                }
                if (left < WarnBeforeExpirySeconds
                    && !_warnedExpiry
                    && !(flow is BridgeSignIn))   // the bridge refreshes in the background: an "expires" warning is meaningless there
                {
                    _warnedExpiry = true;
                    Debug.LogWarning($"[tellatia] account: the token runs out in {left / 60:0} min and no " +
                                     $"fresh one has come from the sign-in tab. " +
                                     $"Reconnecting after that needs a new sign-in.");
                }
            }
        }

        private static void OnFailed(SignInEvent signInEvent)
        {
            // A failure without a problem is a quiet end. It only leaves the signing-in state and
            // keeps any existing sign-in.
            if (signInEvent.Problem == Problem.None)
            {
                if (signInEvent.Detail.Length > 0)
                    Debug.Log($"[tellatia] account: {signInEvent.Detail}");
                if (State == Status.SigningIn)
                    Fail(Problem.None);
                return;
            }

            if (signInEvent.Problem == Problem.NotSetUp)
                Debug.LogError($"[tellatia] account: {signInEvent.Detail}");
            else
                Debug.LogWarning($"[tellatia] account: {signInEvent.Detail}");

            // An already-signed-in player (periodic refresh, or a mid-session token refresh)
            // hasn't failed to sign in; keep her signed in until her token actually runs out,
            // which Tick handles.
            if (State == Status.SignedIn)
                return;

            Fail(signInEvent.Problem);
        }

        private static void OnToken(string token)
        {
            // An unreadable token during a refresh changes nothing: she keeps the token she has.
            if (!AccountToken.TryParse(token, out var claims))
            {
                Debug.LogError("[tellatia] account: the sign-in returned something that isn't a readable token");
                if (State == Status.SigningIn) Fail(Problem.ServiceError);
                return;
            }

            // The template decides the audience: it must be exactly the mesh's HOLONODE_AUTH_AUDIENCE.
            var settings = AccountSettings.Load();
            // The audience check is skipped when no settings load or no audience is set.
            if (settings != null && !string.IsNullOrEmpty(settings.audience) && !claims.IsFor(settings.audience))
            {
                Debug.LogError(
                    $"[tellatia] account: the token from Clerk template '{settings.tokenTemplate}' doesn't carry " +
                    $"aud \"{settings.audience}\" (the mesh's AuthAudience). Add \"aud\": \"{settings.audience}\" " +
                    $"to the template's claims.");
                // A token with the wrong audience ends her session whether she was signing in or
                // already in, and the flow is signed out too.
                _flow?.SignOut();
                if (State == Status.SignedIn || Token.Length > 0)
                    SignOut(Problem.NotSetUp);
                else
                    Fail(Problem.NotSetUp);
                return;
            }

            var mesh = NebulaConfig.Load();
            string issuers = mesh?.AuthIssuers ?? "";
            // AuthIssuers is split on commas and spaces; the token's issuer has a trailing '/'
            // trimmed before the lookup. A mismatch only warns and the token is still adopted.
            if (issuers.Length > 0 &&
                Array.IndexOf(issuers.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                              claims.Issuer.TrimEnd('/')) < 0)
            {
                Debug.LogWarning(
                    $"[tellatia] account: the token's issuer '{claims.Issuer}' isn't in NebulaConfig.AuthIssuers ({issuers}); the mesh will refuse it");
            }

            // A token for a different subject counts as a new sign-in, not a refresh.
            bool wasIn = State == Status.SignedIn && claims.Subject == Subject;
            Adopt(token, claims);
            if (wasIn)
                Debug.Log($"[tellatia] account: token refreshed (expires {ExpiresUtc:u})");
            else
                Debug.Log($"[tellatia] account: signed in as '{DisplayName}' (expires {ExpiresUtc:u})");
        }

        /// <summary>The claims are read here, not in the HTML page's JavaScript: claim shape is Unity-side policy.</summary>
        private static void Adopt(string token, AccountToken claims)
        {
            // The old values decide below whether the client's token is swapped and whether
            // Changed fires.
            string previousToken = Token;
            string previousName = DisplayName;
            var previousState = State;

            Token = token;
            Subject = claims.Subject;
            DisplayName = claims.DisplayName;
            ExpiresUtc = claims.ExpiresUtc;
            State = Status.SignedIn;
            Resuming = false;
            LastProblem = Problem.None;
            // Each adopted token may warn once about its own expiry.
            _warnedExpiry = false;

            if (string.IsNullOrWhiteSpace(claims.Name))
                Debug.LogWarning($"[tellatia] account: the token has no name claim; playing as '{DisplayName}'. The template should set \"name\".");

            // TokenChanged fires on every adoption, refreshes included; Changed only when the
            // state or the name moved.
            ApplyToClient(previousToken, token);
            TokenChanged?.Invoke(token);
            if (previousState != State || previousName != DisplayName)
                Changed?.Invoke();
        }

        private static void Fail(Problem problem)
        {
            // A player who still holds her token stays signed in.
            State = Token.Length > 0 ? Status.SignedIn : Status.SignedOut;
            Resuming = false;
            LastProblem = problem;
            Changed?.Invoke();
        }

        /// <summary>
        /// Swaps the token on the running client, but only when the client still holds the
        /// token this one replaces.
        /// </summary>
        private static void ApplyToClient(string previous, string token)
        {
            // With no previous token the client is never touched here; a client holding some other
            // token keeps it.
            var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            if (client == null) return;
            if (!string.IsNullOrEmpty(previous) && client.AuthToken == previous)
                client.AuthToken = token;
        }

        private static void EnsurePump()
        {
            // Outside play mode no pump exists and EditMode tests drive Tick themselves.
            if (_pump != null || !Application.isPlaying) return;
            // Hidden and kept across scene loads so Tick keeps running as scenes change.
            var go = new GameObject("Tellatia Account") { hideFlags = HideFlags.HideInHierarchy };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _pump = go.AddComponent<AccountPump>();
        }

        /// <summary>Resets the statics at the start of each play session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs before the first scene loads, so statics left from the
            // last play session are cleared first.
            Reset();
            FlowFactory = CreateFlow;
            // Reset leaves _pump alone; the old pump belonged to the previous session and is
            // dropped here.
            _pump = null;
        }

        /// <summary>Test support: back to never-signed-in.</summary>
        public static void Reset()
        {
            _flow?.Dispose();
            _flow = null;
            _flowMade = _warnedExpiry = _resumeTried = false;
            State = Status.SignedOut;
            LastProblem = Problem.None;
            Subject = DisplayName = Token = "";
            Resuming = FromCommandLine = false;
            // Subscribers are dropped too, so handlers from an earlier session or test never fire
            // again.
            Changed = null;
            TokenChanged = null;
        }

        private sealed class AccountPump : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }

            private void OnApplicationQuit()
            {
                _flow?.Dispose();          // stop the loopback listener / bridge poller: nothing else will hear the quit
            }

            private void OnDestroy()
            {
                // Only the current pump may end the flow; a stale pump being destroyed leaves the
                // live one running.
                if (_pump != this) return;
                _flow?.Dispose();
                _flow = null;
                // Cleared so the next use of Flow builds a fresh flow.
                _flowMade = false;
                _pump = null;
            }
        }
    }
}
