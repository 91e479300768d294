// Stand-in for Nebula's gateway check of a signed-in join: the bearer token's claims are read and checked as the
// gateway checks them, short of its signature (no identity provider's key is here to check one with).
using System;
using System.Text;
using System.Text.Json;

namespace Nebula
{
    static class Gateway
    {
        /// <summary>
        /// The account a sign-in token names (its subject) when the gateway takes it: a readable JWT with a subject, not
        /// expired, for NebulaConfig.AuthAudience, from one of AuthIssuers when they are set. Otherwise null, and why not.
        /// </summary>
        internal static string Admit(string token, NebulaConfig config, out string refusal)
        {
            refusal = "";
            JsonElement claims;
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3) throw new FormatException();
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload += new string('=', (4 - payload.Length % 4) % 4);
                using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                claims = doc.RootElement.Clone();
                if (claims.ValueKind != JsonValueKind.Object) throw new FormatException();
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                refusal = "unreadable token";
                return null;
            }

            string subject = Text(claims, "sub");
            string audience = config != null ? config.AuthAudience ?? "" : "";
            string issuers = config != null ? config.AuthIssuers ?? "" : "";
            if (subject.Length == 0) refusal = "token has no subject";
            else if (!claims.TryGetProperty("exp", out JsonElement exp) || exp.ValueKind != JsonValueKind.Number) refusal = "token has no expiry";
            else if (exp.GetDouble() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) refusal = "token has expired";
            else if (audience.Length == 0 || !HasAudience(claims, audience)) refusal = "bad token audience";
            else if (issuers.Length > 0 && Array.IndexOf(issuers.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                         Text(claims, "iss").TrimEnd('/')) < 0) refusal = "token issuer is not trusted";
            return refusal.Length == 0 ? subject : null;
        }

        static string Text(JsonElement claims, string name) =>
            claims.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";

        // aud is a string or an array of them.
        static bool HasAudience(JsonElement claims, string audience)
        {
            if (!claims.TryGetProperty("aud", out JsonElement aud)) return false;
            if (aud.ValueKind == JsonValueKind.String) return aud.GetString() == audience;
            if (aud.ValueKind != JsonValueKind.Array) return false;
            foreach (JsonElement one in aud.EnumerateArray())
                if (one.ValueKind == JsonValueKind.String && one.GetString() == audience) return true;
            return false;
        }
    }
}
