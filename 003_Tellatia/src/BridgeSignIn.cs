using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Tellatia
{
    /// <summary>The bridge's HTTP layer. UnityBridgeHttp below is Unity's; tests feed a scripted one.</summary>
    public interface IBridgeHttp
    {
        /// <summary>POST, JSON body and JSON reply, with a timeout. Any HTTP status is an answer; only transport trouble is a failure.</summary>
        void Post(string url, string json, Action<BridgeResponse> done);

        /// <summary>Abandons in-flight work without calling back (the player's back button), with nothing left running behind it.</summary>
        void CancelAll();
    }

    /// <summary>One answer from the bridge: an HTTP status and body, or status 0 and the transport error.</summary>
    public readonly struct BridgeResponse
    {
        public readonly int Status;
        public readonly string Body;
        public readonly string Error;

        public BridgeResponse(int status, string body, string error = "")
        {
            Status = status;
            Body = body ?? "";
            Error = error ?? "";
        }

        public bool Ok => Status >= 200 && Status < 300;

        public override string ToString() => Status != 0 ? "HTTP " + Status : "no answer (" + Error + ")";
    }

    /// <summary>IBridgeHttp on UnityWebRequest.</summary>
    public sealed class UnityBridgeHttp : IBridgeHttp, IDisposable
    {
        public const int TimeoutSeconds = 15;

        /// <summary>
        /// Only requests that are still wanted are kept here. Their completion callbacks look
        /// themselves up in this set.
        /// </summary>
        readonly HashSet<UnityWebRequest> _running = new HashSet<UnityWebRequest>();

        public void Post(string url, string json, Action<BridgeResponse> done)
        {
            var request = new UnityWebRequest(url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json ?? "{}")) { contentType = "application/json" },
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = TimeoutSeconds,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            _running.Add(request);
            request.SendWebRequest().completed += _ =>
            {
                // Cancelled: nobody is waiting on the answer any more.
                if (!_running.Remove(request))
                {
                    request.Dispose();
                    return;
                }
                // A response code of 0 with no connection error is still treated as no answer, so
                // BridgeResponse.Status is 0 only for transport trouble.
                BridgeResponse response = request.result == UnityWebRequest.Result.ConnectionError || request.responseCode == 0
                    ? new BridgeResponse(0, "", request.error)
                    : new BridgeResponse((int)request.responseCode, request.downloadHandler?.text ?? "", "");
                request.Dispose();
                done?.Invoke(response);
            };
        }

        public void CancelAll()
        {
            // The set is copied and cleared before aborting, so each aborted request's completion
            // finds itself missing and disposes quietly.
            var running = new List<UnityWebRequest>(_running);
            _running.Clear();
            foreach (UnityWebRequest request in running) request.Abort();
        }

        public void Dispose() => CancelAll();
    }

    /// <summary>
    /// The sign-in bridge's client: when an Account/Sign-in Bridge is deployed, the game signs in through it instead of
    /// serving the sign-in page on 127.0.0.1 — and a web build can sign in only this way.
    ///
    /// <para>One in flight at a time: starting a sign-in, resuming and cancelling each invalidate whatever was running,
    /// so a sign-in the player gave up on can't resume behind the screen and claim the account they walked away from.</para>
    /// </summary>
    public sealed class BridgeSignIn : ISignInFlow, IDisposable
    {
        /// <summary>A failed refresh is retried sooner than the refresh cadence would.</summary>
        public const double RefreshRetrySeconds = 30;
        /// <summary>The default poll interval, and the extra wait after a failed poll or an HTTP 429.</summary>
        public const double PollBackoffSeconds = 5;

        readonly string _base;
        readonly IBridgeHttp _http;
        readonly IAccountCredentialStore _store;
        readonly Func<double> _now;
        readonly Func<long> _unixNow;
        readonly Func<string, bool> _open;
        readonly double _refreshLead;
        readonly Queue<SignInEvent> _events = new Queue<SignInEvent>();

        int _attempt;
        double _nextPollAt;
        double _linkExpiresAt;
        double _nextRefreshAt;
        string _pollToken = "";
        double _interval = PollBackoffSeconds;
        bool _pollInFlight;
        bool _refreshInFlight;

        public Phase Current { get; private set; }

        /// <summary>There is a saved credential to resume from. It may turn out to be revoked, which costs one request.</summary>
        public bool CanResume => _store.Load().Length > 0;

        /// <summary>True to open the link as soon as the bridge hands it over; otherwise the player opens it.</summary>
        public bool OpenAutomatically { get; set; }

        public string UserCode { get; private set; } = "";
        public string LinkUrl { get; private set; } = "";
        /// <summary>Where the player types the code; LinkUrl when the bridge names no other page.</summary>
        public string VerificationUrl { get; private set; } = "";
        public string BaseUrl => _base;

        public BridgeSignIn(string baseUrl, IBridgeHttp http, IAccountCredentialStore store,
            Func<double> now, Func<long> unixNow, Func<string, bool> open, double refreshLeadSeconds = 600d)
        {
            _base = (baseUrl ?? "").Trim().TrimEnd('/');
            _http = http;
            _store = store;
            _now = now;
            _unixNow = unixNow;
            _open = open;
            // A lead below 10 s is raised to 10. ScheduleRefresh still caps it at half the token's
            // remaining life.
            _refreshLead = Math.Max(10, refreshLeadSeconds);
        }

        public bool TryDequeue(out SignInEvent signInEvent)
        {
            if (_events.Count > 0) { signInEvent = _events.Dequeue(); return true; }
            signInEvent = default;
            return false;
        }

        void Emit(SignInEventKind kind, string token = "", TellatiaAccount.Problem problem = TellatiaAccount.Problem.None, string detail = "")
            => _events.Enqueue(new SignInEvent(kind, token, problem, detail));

        public void Begin()
        {
            // With a saved credential, Begin tries it first and starts a fresh link only if the
            // bridge says it is dead (400/401).
            if (CanResume) Refresh(fromResume: true, thenLink: true);
            else StartLink();
        }

        /// <summary>Resumes from the saved credential without falling back to a fresh sign-in: a failed resume is a Failed event rather than a fresh link, so the player chooses when to sign in again.</summary>
        public void Resume()
        {
            if (Current != Phase.Idle || !CanResume) return;
            Refresh(fromResume: true, thenLink: false);
        }

        void StartLink()
        {
            // Each callback holds the attempt number it started under. Any later Begin, Cancel,
            // SignOut or Dispose bumps _attempt, and the stale reply is then ignored.
            int attempt = ++_attempt;
            _pollInFlight = false;
            ClearLink();
            Current = Phase.Starting;
            _http.Post(_base + "/api/link/start", "{}", response =>
            {
                if (attempt != _attempt) return;
                StartReply reply = response.Ok ? Parse<StartReply>(response.Body) : null;
                if (reply == null || string.IsNullOrEmpty(reply.userCode) || string.IsNullOrEmpty(reply.pollToken) || string.IsNullOrEmpty(reply.linkUrl))
                {
                    Current = Phase.Idle;
                    Emit(SignInEventKind.Failed, problem: ProblemFor(response), detail: "starting a sign-in: " + response);
                    return;
                }

                _pollToken = reply.pollToken;
                UserCode = reply.userCode;
                LinkUrl = reply.linkUrl;
                VerificationUrl = string.IsNullOrEmpty(reply.verificationUrl) ? reply.linkUrl : reply.verificationUrl;
                // The interval is at least 1 s. A missing or zero intervalSeconds uses
                // PollBackoffSeconds (5).
                _interval = Math.Max(1, reply.intervalSeconds > 0 ? reply.intervalSeconds : PollBackoffSeconds);
                // expiresAt is Unix seconds from the bridge and is turned into local clock time.
                // For example, expiresAt = now + 300 gives 300 s. If it is missing, 600 s is
                // assumed.
                double remaining = reply.expiresAt > 0 ? reply.expiresAt - _unixNow() : 600;
                // The link lives for at least one poll interval, so it is polled at least once
                // before it times out.
                _linkExpiresAt = _now() + Math.Max(_interval, remaining);
                _nextPollAt = _now() + _interval;
                Current = Phase.Waiting;
                Emit(SignInEventKind.Waiting);
                if (OpenAutomatically) OpenLink();
            });
        }

        /// <summary>Opens the link again. The caller's URL handler decides whether this lands in a browser or behind the player's own click.</summary>
        public bool OpenLink() => LinkUrl.Length > 0 && _open != null && _open(LinkUrl);

        public void Cancel()
        {
            if (Current == Phase.SignedIn || Current == Phase.Idle) return;
            ++_attempt;
            // Clearing the flag lets a new Waiting phase poll without waiting on the abandoned
            // request, whose reply is dropped by the attempt check.
            _pollInFlight = false;
            ClearLink();
            Current = Phase.Idle;
        }

        void ClearLink() { UserCode = LinkUrl = VerificationUrl = _pollToken = ""; }

        void Poll()
        {
            int attempt = _attempt;
            _pollInFlight = true;
            _http.Post(_base + "/api/link/poll", JsonUtility.ToJson(new PollBody { pollToken = _pollToken }), response =>
            {
                if (attempt != _attempt) return;
                _pollInFlight = false;
                PollReply reply = response.Ok ? Parse<PollReply>(response.Body) : null;
                // Completion needs both the token and the refresh credential. A reply without them
                // falls to the retry branch below.
                if (reply != null && reply.status == "complete" && !string.IsNullOrEmpty(reply.token) && !string.IsNullOrEmpty(reply.refreshCredential))
                {
                    // Saved before the player is told they're signed in, so quitting in that moment still leaves them signed in.
                    _store.Save(reply.refreshCredential);
                    ClearLink();
                    SignedIn(reply.token, reply.expiresAt);
                }
                else if (reply != null && reply.status == "expired")
                {
                    ClearLink();
                    Current = Phase.Idle;
                    Emit(SignInEventKind.Failed, problem: TellatiaAccount.Problem.TimedOut, detail: "the sign-in code expired");
                }
                else if (reply != null && reply.status == "pending")
                {
                    // The bridge can change the cadence while the link is pending. A zero or
                    // missing intervalSeconds keeps the current one.
                    if (reply.intervalSeconds > 0) _interval = reply.intervalSeconds;
                    _nextPollAt = _now() + _interval;
                }
                else
                {
                    // An HTTP 429 raises the interval for the rest of this link. Any unusable
                    // reply waits an extra 5 s: with interval 5 the next poll comes 10 s later.
                    if (response.Status == 429) _interval += PollBackoffSeconds;
                    _nextPollAt = _now() + _interval + PollBackoffSeconds;
                }
            });
        }

        void SignedIn(string token, long expiresAt)
        {
            Current = Phase.SignedIn;
            ScheduleRefresh(expiresAt);
            Emit(SignInEventKind.Token, token);
        }

        void ScheduleRefresh(long expiresAt)
        {
            // With no expiresAt, 60 s of life is assumed. For example, 3600 s left and a 600 s
            // lead refreshes after 3000 s. With 60 s left, the lead is cut to 30 and the refresh
            // comes after 30 s, never sooner than 1 s.
            double remaining = expiresAt > 0 ? expiresAt - _unixNow() : 60;
            double lead = Math.Min(_refreshLead, Math.Max(0, remaining) / 2);     // at most half the life left
            _nextRefreshAt = _now() + Math.Max(1, remaining - lead);
        }

        void Refresh(bool fromResume, bool thenLink)
        {
            string credential = _store.Load();
            if (credential.Length == 0) return;
            // A background refresh keeps the current attempt, so it does not cancel anything. A
            // resume bumps it, which drops any earlier flow.
            int attempt = fromResume ? ++_attempt : _attempt;
            if (fromResume) Current = Phase.Resuming;
            _refreshInFlight = true;

            _http.Post(_base + "/api/token", JsonUtility.ToJson(new CredentialBody { refreshCredential = credential }), response =>
            {
                if (attempt != _attempt) return;
                _refreshInFlight = false;
                TokenReply reply = response.Ok ? Parse<TokenReply>(response.Body) : null;
                if (reply != null && !string.IsNullOrEmpty(reply.token))
                {
                    SignedIn(reply.token, reply.expiresAt);
                    return;
                }
                // Only 400 and 401 drop the credential. Other errors and network failures keep it
                // for a retry.
                if (response.Status == 401 || response.Status == 400)
                {
                    // Revoked (signed out elsewhere) or not one of ours: the credential is dead either way.
                    _store.Clear();
                    if (fromResume)
                    {
                        Current = Phase.Idle;
                        if (thenLink) StartLink();
                        else Emit(SignInEventKind.Failed, problem: TellatiaAccount.Problem.None, detail: "the saved sign-in has ended");
                    }
                    else
                    {
                        Current = Phase.Idle;
                        Emit(SignInEventKind.SignedOut, problem: TellatiaAccount.Problem.None, detail: "the account session ended");
                    }
                    return;
                }
                // A resume that failed for any other reason keeps the saved credential, so a later
                // Resume or Begin can try it again.
                if (fromResume)
                {
                    Current = Phase.Idle;
                    if (thenLink) Emit(SignInEventKind.Failed, problem: ProblemFor(response), detail: "checking the saved sign-in: " + response);
                    else Emit(SignInEventKind.Failed, problem: TellatiaAccount.Problem.None, detail: "checking the saved sign-in: " + response);
                }
                else
                {
                    // While signed in, a failed refresh keeps the current token and phase and
                    // tries again in 30 s.
                    _nextRefreshAt = _now() + RefreshRetrySeconds;
                    Debug.LogWarning($"[tellatia] account: couldn't refresh the sign-in ({response}); trying again in {RefreshRetrySeconds:0} s");
                }
            });
        }

        /// <summary>Asks for a refresh now rather than at the scheduled time. No-op unless signed in and none is already running.</summary>
        public void RefreshNow()
        {
            // Setting the time to now makes the next Tick send the refresh.
            if (Current == Phase.SignedIn && !_refreshInFlight) _nextRefreshAt = _now();
        }

        public void Tick()
        {
            double now = _now();
            // Expiry and polling are only looked at between polls, so a reply that is on its way
            // is never cut off by the timeout.
            if (Current == Phase.Waiting && !_pollInFlight)
            {
                if (now >= _linkExpiresAt)
                {
                    ++_attempt;
                    ClearLink();
                    Current = Phase.Idle;
                    Emit(SignInEventKind.Failed, problem: TellatiaAccount.Problem.TimedOut, detail: "the sign-in code expired");
                }
                else if (now >= _nextPollAt) Poll();
            }
            else if (Current == Phase.SignedIn && !_refreshInFlight && now >= _nextRefreshAt)
            {
                Refresh(fromResume: false, thenLink: false);
            }
        }

        /// <summary>
        /// Signs out: the credential is cleared first (so the player is out even if the bridge can't be reached), then
        /// the bridge is told to end it too.
        /// </summary>
        public void SignOut()
        {
            string credential = _store.Load();
            // The credential is cleared before the request goes out, so the player is out locally
            // whatever the bridge answers.
            _store.Clear();
            ++_attempt;
            // The attempt is bumped and both flags are reset, so replies still on their way are
            // ignored and a new sign-in can start at once.
            _pollInFlight = _refreshInFlight = false;
            ClearLink();
            Current = Phase.Idle;

            // Killed at the bridge too, so a copy of the credential that ended up somewhere else stops working as well.
            // Nothing waits on this: a sign-out that can't be confirmed (no network) has still cleared the local credential.
            if (credential.Length > 0)
                _http.Post(_base + "/api/signout", JsonUtility.ToJson(new CredentialBody { refreshCredential = credential }),
                    response => { if (!response.Ok) Debug.LogWarning($"[tellatia] account: the sign-in service didn't confirm the sign-out ({response})"); });
        }

        /// <summary>
        /// Quitting leaves the credential saved: the next launch resumes the player instead of asking them to sign in
        /// again. SignOut is the explicit discard.
        /// </summary>
        public void Dispose()
        {
            // Bumping the attempt drops any late reply. The store is not touched, so the saved
            // sign-in survives quitting.
            ++_attempt;
            _http.CancelAll();
        }

        /// <summary>
        /// Status 0 means nothing answered at all. Any HTTP status, even an error, means the
        /// service was reached.
        /// </summary>
        static TellatiaAccount.Problem ProblemFor(BridgeResponse response) =>
            response.Status != 0 ? TellatiaAccount.Problem.ServiceError : TellatiaAccount.Problem.Unreachable;

        static T Parse<T>(string json) where T : class
        {
            // An empty body and JSON that cannot be parsed both give null, which every caller
            // treats as an unusable reply.
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); }
            catch (ArgumentException) { return null; }
        }

        [Serializable] sealed class StartReply { public string userCode = ""; public string linkUrl = ""; public string verificationUrl = ""; public string pollToken = ""; public int intervalSeconds; public long expiresAt; }
        [Serializable] sealed class PollReply { public string status = ""; public string token = ""; public string refreshCredential = ""; public long expiresAt; public int intervalSeconds; public string error = ""; }
        [Serializable] sealed class TokenReply { public string token = ""; public long expiresAt; public string error = ""; }
        [Serializable] sealed class PollBody { public string pollToken; }
        [Serializable] sealed class CredentialBody { public string refreshCredential; }

        /// <summary>Where a sign-in is. SignedIn also covers the background refreshes that keep the token fresh.</summary>
        public enum Phase
        {
            /// <summary>Nothing is in flight.</summary>
            Idle,
            /// <summary>Checking the saved refresh credential with the bridge, before anything else.</summary>
            Resuming,
            /// <summary>Asking the bridge for a fresh link and user code.</summary>
            Starting,
            /// <summary>The link is out: the player is entering their code, and the bridge is being asked whether they've finished.</summary>
            Waiting,
            /// <summary>Signed in, with a token and a refresh cycle.</summary>
            SignedIn,
        }
    }
}
