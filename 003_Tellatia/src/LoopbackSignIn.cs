using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One sign-in through a local loopback server: it serves the sign-in page, the browser is
    /// opened at it, and the token the page posts back is handed on. The configured token
    /// template must carry the mesh's audience.
    /// </summary>
    public sealed class LoopbackSignIn : ISignInFlow, IDisposable
    {
        private readonly AccountSettings _settings;
        private readonly Queue<SignInEvent> _events = new Queue<SignInEvent>();
        private LoopbackSignInServer _server;
        private float _started;
        private bool _signOutFirst;
        private bool _signedIn;

        public LoopbackSignIn(AccountSettings settings)
        {
            _settings = settings;
        }

        /// <summary>The frontend shows no code to match; no sign-in code exists to show.</summary>
        public string UserCode => "";

        public string LinkUrl => _server != null ? _server.Url : "";
        public string VerificationUrl => LinkUrl;

        /// <summary>This flow has no saved sign-in to resume.</summary>
        public bool CanResume => false;

        public bool TryDequeue(out SignInEvent signInEvent)
        {
            if (_events.Count > 0)
            {
                signInEvent = _events.Dequeue();
                return true;
            }
            signInEvent = default;
            return false;
        }

        public void Begin()
        {
            var page = Resources.Load<TextAsset>(TellatiaAccount.PageResource);
            // Missing setup is reported as a queued event, not an exception; the account sees it
            // on its next Tick.
            if (_settings == null || _settings.FrontendApiHost.Length == 0 || string.IsNullOrEmpty(_settings.tokenTemplate) || page == null)
            {
                _events.Enqueue(new SignInEvent(SignInEventKind.Failed, "",
                    TellatiaAccount.Problem.NotSetUp,
                    "sign-in isn't configured. Check Assets/Resources/TellatiaAccountSettings.asset " +
                    "(a Clerk publishable key and a token template) and Assets/Resources/SignInPage.html"));
                return;
            }

            // A repeated Begin closes the previous listener before starting a new one.
            Stop();
            try
            {
                _server = new LoopbackSignInServer(page.text, _settings, null)
                {
                    SignOutFirst = _signOutFirst
                };
                _server.Start();
            }
            catch (Exception exception)
            {
                // A server that threw while starting is disposed and cleared so LinkUrl reads
                // empty.
                Stop();
                _events.Enqueue(new SignInEvent(SignInEventKind.Failed, "",
                    TellatiaAccount.Problem.BrowserFailed,
                    "couldn't start the sign-in listener: " + exception.Message));
                return;
            }

            _started = Time.realtimeSinceStartup;
            _signedIn = false;
            Debug.Log($"[tellatia] account: waiting for the browser sign-in on {_server.Url} " +
                      $"(Clerk {_settings.FrontendApiHost}, template '{_settings.tokenTemplate}')");

            // Queued before the tab opens; the account reads it on its next Tick.
            _events.Enqueue(new SignInEvent(SignInEventKind.Waiting));
            // A browser that fails to open only logs here; the player can retry through
            // OpenBrowser.
            OpenLink();
        }

        public void Resume() { }

        public bool OpenLink()
        {
            if (_server == null)
                return false;
            try
            {
                Application.OpenURL(_server.Url);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[tellatia] account: couldn't open the browser: {exception.Message}");
                return false;
            }
        }

        /// <summary>The player backs out while the tab is open; closing it is up to their browser.</summary>
        public void Cancel()
        {
            // Once a token has arrived the server stays up, so the open tab can keep posting fresh
            // tokens.
            if (!_signedIn)
                Stop();
        }

        /// <summary>Out of the game: the next tab signs a different player in, so tell it to sign out first.</summary>
        public void SignOut()
        {
            Stop();
            _signOutFirst = true;
            _signedIn = false;
        }

        public void Tick()
        {
            var server = _server;
            if (server == null)
                return;

            while (server.TryDequeue(out var message))
            {
                if (message.Kind == LoopbackSignInServer.MessageKind.Token)
                {
                    // Match the tab to her one Clerk user, now that adoption has checked the token is hers.
                    if (AccountToken.TryParse(message.Value, out var acceptedClaims))
                        server.RequiredSubject = acceptedClaims.Subject;
                    _signedIn = true;
                    _signOutFirst = false;
                    _events.Enqueue(new SignInEvent(SignInEventKind.Token, message.Value));
                }
                else
                {
                    // A missing template is a setup problem; any other page error is PageError.
                    bool templateMissing = message.Value == "template_missing";
                    string template = _settings != null ? _settings.tokenTemplate : "?";
                    string reason =
                        templateMissing
                            ? $"Clerk has no JWT template named '{template}'. " +
                              $"Create it in the Clerk dashboard (JWT templates) " +
                              $"with the aud and name claims. {message.Detail}"
                            : $"the sign-in page couldn't get a token ({message.Value}): {message.Detail}";

                    // After a sign-in an error doesn't close the server, so her session and later
                    // tokens continue.
                    if (!_signedIn) Stop();
                    _events.Enqueue(new SignInEvent(SignInEventKind.Failed, "",
                        templateMissing
                            ? TellatiaAccount.Problem.NotSetUp
                            : TellatiaAccount.Problem.PageError,
                        reason));
                }

                // Stop replaced _server, so the loop ends and the timeout check is skipped.
                if (_server != server) return;       // the server was stopped: nothing more to read or time out
            }

            // Only a sign-in still waiting times out. For example, started at 10 s with a 300 s
            // limit, it fails once realtime passes 310 s.
            if (!_signedIn && _settings != null
                && Time.realtimeSinceStartup - _started > _settings.signInTimeoutSeconds)
            {
                Stop();
                _events.Enqueue(new SignInEvent(SignInEventKind.Failed, "",
                    TellatiaAccount.Problem.TimedOut, "the browser sign-in timed out"));
            }
        }

        private void Stop()
        {
            _server?.Dispose();
            _server = null;
        }

        public void Dispose() => Stop();
    }
}
