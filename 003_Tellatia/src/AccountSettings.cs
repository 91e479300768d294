using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The account runtime's deployment settings. Resources/TellatiaAccountSettings.asset.
    ///
    /// <para>The Clerk issuer is worked out from <c>clerkPublishableKey</c>, straight from the Clerk dashboard's API keys page.</para>
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Account Settings", fileName = "TellatiaAccountSettings")]
    public sealed class AccountSettings : ScriptableObject
    {
        public const string ResourcePath = "TellatiaAccountSettings";

        static AccountSettings _loaded;

        /// <summary>The asset, or null when it isn't set up yet.</summary>
        public static AccountSettings Load()
        {
            // Only a loaded asset is cached. While the asset is missing, _loaded stays null and
            // every call tries Resources.Load again, so an asset added later is still picked up.
            if (_loaded == null) _loaded = Resources.Load<AccountSettings>(ResourcePath);
            return _loaded;
        }

        /// <summary>Clerk publishable key (pk_test_… or pk_live_…). Public by design. The Frontend API host and the token issuer are worked out from it.</summary>
        [Tooltip("Clerk publishable key (pk_test_… or pk_live_…). Public by design. The Frontend API host and the token issuer are worked out from it.")]
        public string clerkPublishableKey = "";

        /// <summary>The Clerk JWT template the sign-in page asks for (session.getToken({ template })). It must carry the aud claim below and a name claim.</summary>
        [Tooltip("The Clerk JWT template the sign-in page asks for (session.getToken({ template })). It must carry the aud claim below and a name claim.")]
        public string tokenTemplate = "tellatia";

        /// <summary>The aud claim the template sets. Must match NebulaConfig.AuthAudience.</summary>
        [Tooltip("The aud claim the template sets. Must match NebulaConfig.AuthAudience.")]
        public string audience = "tellatia";

        /// <summary>
        /// The deployed sign-in bridge, like https://account.example.com. Player builds sign in through it, and a web
        /// build can sign in no other way. Empty: desktop builds fall back to the loopback sign-in page, and web builds
        /// can't sign in.
        /// </summary>
        [Header("Sign-in bridge (Web/account)")]
        [Tooltip("The deployed sign-in bridge, like https://account.example.com. Player builds sign in through it, and a web build can sign in no other way. Empty: desktop builds fall back to the loopback sign-in page, and web builds can't sign in.")]
        public string bridgeUrl = "";

        /// <summary>
        /// The bridge the Editor signs in through: the local one from `npm run dev` in Web/account. Empty uses
        /// bridgeUrl. -tellatia-bridge on the command line overrides both.
        /// </summary>
        [Tooltip("The bridge the Editor signs in through: the local one from `npm run dev` in Web/account. Empty uses bridgeUrl. -tellatia-bridge on the command line overrides both.")]
        public string editorBridgeUrl = "http://localhost:3000";

        /// <summary>Ask the bridge for a fresh token this long before the current one runs out, in seconds (at most half the token's lifetime).</summary>
        [Tooltip("Ask the bridge for a fresh token this long before the current one runs out, in seconds (at most half the token's lifetime).")]
        public float refreshBeforeExpirySeconds = 600f;

        /// <summary>How often the sign-in tab sends the game a fresh token while it stays open, in seconds.</summary>
        [Header("Loopback sign-in (the desktop fallback without a bridge)")]
        [Tooltip("How often the sign-in tab sends the game a fresh token while it stays open, in seconds.")]
        public float refreshIntervalSeconds = 600f;

        /// <summary>How long the game waits for the player to finish signing in in the browser, in seconds.</summary>
        [Tooltip("How long the game waits for the player to finish signing in in the browser, in seconds.")]
        public float signInTimeoutSeconds = 600f;

        /// <summary>Deployed meshes (the Linux build that nebula deploy uploads) turn anonymous players off, so every player needs a Tellatia account there. The Editor Play loop and local meshes stay open to guests.</summary>
        [Tooltip("Deployed meshes (the Linux build that nebula deploy uploads) turn anonymous players off, so every player needs a Tellatia account there. The Editor Play loop and local meshes stay open to guests.")]
        public bool deployRequiresSignIn = true;

        /// <summary>Where to reach the bridge, or "" when there is none. The -tellatia-bridge argument first, then the editorBridgeUrl/bridgeUrl fields.</summary>
        public string BridgeUrl => BridgeUrlFor(Nebula.CommandLine.Get("tellatia-bridge", ""), Application.isEditor);

        /// <summary>
        /// The lookup behind BridgeUrl, with its inputs passed in so tests run it without a command line.
        /// </summary>
        public string BridgeUrlFor(string commandLine, bool isEditor)
        {
            // Precedence: a non-blank -tellatia-bridge argument, then editorBridgeUrl (Editor
            // only, when not blank), then bridgeUrl. In a player build editorBridgeUrl is never
            // used.
            string raw = !string.IsNullOrWhiteSpace(commandLine) ? commandLine
                : isEditor && !string.IsNullOrWhiteSpace(editorBridgeUrl) ? editorBridgeUrl
                : bridgeUrl;
            return (raw ?? "").Trim().TrimEnd('/');
        }

        /// <summary>
        /// clerkPublishableKey, decoded. A pk_test_/pk_live_ key carries the instance's Frontend API host, base64url-encoded
        /// with a "$" on the end; hosted Clerk's tokens are issued by https://<that host>.
        /// </summary>
        public string FrontendApiHost => FrontendApiHostOf(clerkPublishableKey);

        /// <summary>The expected token issuer (<c>iss</c>) Clerk issues sign-in tokens under — derived, not an absolute setting.</summary>
        public string Issuer => FrontendApiHost.Length > 0 ? "https://" + FrontendApiHost : "";

        /// <summary>
        /// The Frontend API host a publishable key decodes to, or "" when the key isn't a Clerk key or doesn't carry one.
        /// A host with dots or dashes in it (my-app.clerk.accounts.dev) survives the trip.
        /// </summary>
        public static string FrontendApiHostOf(string publishableKey)
        {
            // A blank key, or one without a pk_test_/pk_live_ prefix, gives "", and Issuer is then
            // "" as well.
            if (string.IsNullOrWhiteSpace(publishableKey)) return "";
            string body = publishableKey.Trim();
            // The prefix check is ordinal and case-sensitive, so "PK_TEST_" is not accepted.
            if (body.StartsWith("pk_test_", StringComparison.Ordinal)) body = body.Substring("pk_test_".Length);
            else if (body.StartsWith("pk_live_", StringComparison.Ordinal)) body = body.Substring("pk_live_".Length);
            else return "";

            try
            {
                // base64url is turned back into standard base64 and padded to a multiple of 4. For
                // example, a 10-character body gets "==" added to make 12.
                body = body.Replace('-', '+').Replace('_', '/');
                while (body.Length % 4 != 0) body += "=";
                // UTF8.GetString does not throw on bad bytes; it puts in replacement characters,
                // and those then fail the character check below. Only bad base64 raises the
                // FormatException that is caught.
                string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
                // The host must end in the "$" marker and hold nothing but letters, digits, dots and dashes.
                if (!decoded.EndsWith("$", StringComparison.Ordinal)) return "";
                decoded = decoded.Substring(0, decoded.Length - 1);
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits. A key that
                // decodes to just "$" gives an empty host.
                foreach (char c in decoded)
                    if (!char.IsLetterOrDigit(c) && c != '.' && c != '-') return "";
                return decoded;
            }
            catch (FormatException) { return ""; }
        }
    }
}
