using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The claims the game reads out of a Clerk JWT. View-independent: parsed here so it's testable and reusable.
    ///
    /// <para>This reads the payload segment of a JWT without verifying its signature, deliberately. This struct is for
    /// reading claims, not for deciding a token is real.</para>
    /// </summary>
    public readonly struct AccountToken
    {
        /// <summary>Longest name kept, so an oversized claim can't reach UI labels or broadcast events.</summary>
        public const int MaxNameLength = 24;

        /// <summary>What a player with no usable name is called.</summary>
        public const string FallbackName = "Player";

        public readonly string Issuer;
        public readonly string Subject;
        /// <summary>The profile's display name.</summary>
        public readonly string Name;
        /// <summary>The <c>aud</c> claim, whether it came as a string or as an array.</summary>
        public readonly string[] Audiences;
        public readonly DateTime ExpiresUtc;

        AccountToken(string issuer, string subject, string name, string[] audiences, DateTime expires)
        {
            Issuer = issuer;
            Subject = subject;
            Name = name;
            Audiences = audiences;
            ExpiresUtc = expires;
        }

        /// <summary>
        /// Reads the claims out of a compact-serialisation JWT. False when the token isn't shaped like one.
        ///
        /// <para>A payload with no <c>aud</c> claim still parses — it comes out with nothing in Audiences, and
        /// <see cref="IsFor"/> then calls it a token for nothing, which is the behaviour a caller wants for a token that
        /// was never meant for this game.</para>
        /// </summary>
        public static bool TryParse(string jwt, out AccountToken token)
        {
            token = default;
            // Anything over 16384 characters is turned away before it is split or decoded, which
            // caps the work per token.
            if (string.IsNullOrEmpty(jwt) || jwt.Length > 16384) return false;

            string[] segments = jwt.Split('.');
            // The header and payload must not be empty. Only the payload is decoded further.
            if (segments.Length != 3 || segments[0].Length == 0 || segments[1].Length == 0) return false;

            string json;
            // Base64UrlDecode throws FormatException both for a length that leaves 1 after
            // dividing by 4 and for bad characters; either way TryParse returns false.
            try { json = Encoding.UTF8.GetString(Base64UrlDecode(segments[1])); }
            catch (FormatException) { return false; }

            Payload payload;
            // JsonUtility reads iss, sub, name and exp. It cannot read a claim that is sometimes a
            // string and sometimes an array, so aud is read with the regexes below.
            try { payload = JsonUtility.FromJson<Payload>(json); }
            catch (ArgumentException) { return false; }
            // sub is required and exp must be positive. A token without them is not shaped like
            // one of ours.
            if (payload == null || string.IsNullOrEmpty(payload.sub) || payload.exp <= 0) return false;

            // `aud` may come as a string ("tellatia") or an array ("tellatia", "nebula"), so it's read with regexes.
            string[] audiences;
            Match audString = AudString.Match(json);
            // The string form is tried first. Regex.Unescape turns escapes such as \" back into
            // the characters they stand for.
            if (audString.Success) audiences = new[] { Regex.Unescape(audString.Groups[1].Value) };
            else
            {
                Match audArray = AudArray.Match(json);
                if (audArray.Success)
                {
                    MatchCollection items = ArrayItem.Matches(audArray.Groups[1].Value);
                    audiences = new string[items.Count];
                    for (int i = 0; i < items.Count; i++) audiences[i] = Regex.Unescape(items[i].Groups[1].Value);
                }
                else audiences = Array.Empty<string>();
            }

            DateTime expires;
            // An exp beyond the range DateTimeOffset can hold throws, and the token is then turned
            // down instead of parsed.
            try { expires = DateTimeOffset.FromUnixTimeSeconds(payload.exp).UtcDateTime; }
            catch (ArgumentOutOfRangeException) { return false; }

            // A missing iss or name comes out as "", never null. DisplayName still turns "" into
            // FallbackName.
            token = new AccountToken(payload.iss ?? "", payload.sub, payload.name ?? "", audiences, expires);
            return true;
        }

        // "aud" as a string, "aud" as an array, and the strings inside that array.
        static readonly Regex AudString = new Regex("\"aud\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
        static readonly Regex AudArray = new Regex("\"aud\"\\s*:\\s*\\[([^\\]]*)\\]", RegexOptions.Compiled);
        static readonly Regex ArrayItem = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

        /// <summary>True when the token was issued for this audience.</summary>
        public bool IsFor(string audience)
        {
            // A default(AccountToken) has null Audiences and counts as being for nothing. An empty
            // audience never matches.
            if (Audiences == null || string.IsNullOrEmpty(audience)) return false;
            foreach (string was in Audiences)
                if (StringComparer.Ordinal.Equals(was, audience)) return true;
            return false;
        }

        /// <summary>The profile's display name, tidied into something safe to draw and to store. Never null.</summary>
        public string DisplayName => TidyName(Name);

        [Serializable]
        sealed class Payload
        {
            public string iss = "";
            public string sub = "";
            public string name = "";
            public long exp;
        }

        /// <summary>
        /// Where tidied names come from, so a name that doesn't come from a token (a typed-in sign-in, a test) is tidied
        /// the same way: no control characters, no nothing-names, capped at MaxNameLength.
        /// </summary>
        public static string TidyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return FallbackName;
            var kept = new StringBuilder(name.Length);
            // Trimmed before control characters are removed, and trimmed again after, because
            // taking out a control character can leave spaces at either end.
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (!char.IsControl(c)) kept.Append(c);
            }
            string clean = kept.ToString().Trim();
            // The literal words "null" and "undefined" stand for a name that was never set.
            if (clean.Length == 0 || clean == "null" || clean == "undefined")
                return FallbackName;
            // The cap is applied after cleaning, and trailing spaces are trimmed again. For
            // example, 30 characters are cut to 24, and fewer remain if the cut ends in spaces.
            return clean.Length <= MaxNameLength ? clean : clean.Substring(0, MaxNameLength).TrimEnd();
        }

        /// <summary>base64url without padding, the JWT segment encoding.</summary>
        public static byte[] Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Length % 4 == 0 needs no padding. 2 and 3 get "==" and "=". 1 can never come from
            // base64 and is rejected.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("bad base64url length");
            }
            return Convert.FromBase64String(s);
        }
    }
}
