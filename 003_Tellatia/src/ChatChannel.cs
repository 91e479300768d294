using Nebula;

namespace Tellatia
{
    /// <summary>One chat line going over the wire.</summary>
    public sealed class ChatLine : INetworkSerializable
    {
        public ChatChannel Channel;
        /// <summary>Logical sender identity, not the display name below.</summary>
        public string SenderIdentity = "";
        /// <summary>
        /// The sender name travels as is. This class does not sanitize anything.
        /// </summary>
        public string SenderName = "";
        public string Text = "";

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match the order in Deserialize.
            writer.WriteByte((byte)Channel);
            writer.WriteString(SenderIdentity ?? "");
            writer.WriteString(SenderName ?? "");
            writer.WriteString(Text ?? "");
        }

        public void Deserialize(NetworkReader reader)
        {
            // The channel byte is cast without any range check, so values other than 0 and 1 come
            // through as they are.
            Channel = (ChatChannel)reader.ReadByte();
            // Null strings are normalised to "" on both sides, so the fields are never null after
            // a round trip.
            SenderIdentity = reader.ReadString() ?? "";
            SenderName = reader.ReadString() ?? "";
            Text = reader.ReadString() ?? "";
        }

        public override string ToString() => $"[{Channel}] {SenderName}: {Text}";
    }

    /// <summary>
    /// Chat rules shared by sender, server, and history. UI-free so tests and runtime GameObjects
    /// exercise the same rule path.
    /// </summary>
    public static class ChatRules
    {
        /// <summary>Max characters per line, post-sanitize.</summary>
        public const int MaxLength = 200;

        /// <summary>Max characters for a normalized display name.</summary>
        public const int MaxNameLength = 32;

        public const string GlobalLabel = "Global";
        public const string CrewLabel = "Crew";
        public const string PlaceholderText = "Type a message";
        public const string SendLabel = "Send";
        public const string SwitchChannelLabel = "Switch channel";
        public const string TooFastText = "You're sending messages too fast. Wait a moment, then try again.";
        public const string NotInCrewText = "You're not in a crew. Join one to use crew chat.";

        /// <summary>The display label of a channel.</summary>
        public static string ChannelLabel(ChatChannel channel) => channel == ChatChannel.Crew ? CrewLabel : GlobalLabel;

        /// <summary>
        /// Collapse user input into a safe display string: strip zero-width and bidi format
        /// characters (so a blank-looking or spoofed line can't be relayed), normalize
        /// whitespace runs to single spaces, trim ends, cap at MaxLength.
        /// </summary>
        public static string Sanitize(string raw) => Clean(raw, MaxLength);

        /// <summary>
        /// A display name with the same strip/collapse/trim rules at name length; empty when
        /// nothing survives.
        /// </summary>
        public static string SanitizeName(string raw) => Clean(raw, MaxNameLength);

        private static string Clean(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // The capacity is clamped, so a very long input does not allocate a large buffer up
            // front.
            var sb = new System.Text.StringBuilder(System.Math.Min(raw.Length, max + 8));
            bool pendingSpace = false;
            foreach (char c0 in raw)
            {
                char c = c0;
                // Drop zero-width / bidi formatting marks outright (no space inserted: they're invisible anyway).
                if (IsInvisible(c)) continue;
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // A whitespace or control character only sets a pending space when there is
                    // text before it. Leading runs are therefore dropped, and each inner run
                    // becomes one space.
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
                // The loop stops at max characters. A pending space is only appended before a
                // visible character, so the result never ends in a space from this path.
                if (sb.Length >= max) break;
            }
            if (sb.Length > max) sb.Length = max;
            // A cut that falls after half of a surrogate pair drops that half, so the line may
            // come out one character shorter than max.
            if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1])) sb.Length--;
            while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
            return sb.ToString();
        }

        private static bool IsInvisible(char c)
        {
            return (c >= '\u200B' && c <= '\u200F') // ZWSP, ZWNJ, ZWJ, LRM, RLM
                || (c >= '\u202A' && c <= '\u202E') // LRE..RLO bidi embedding/override
                || (c >= '\u2066' && c <= '\u2069') // LRI..PDI bidi isolates
                || c == '\uFEFF' || c == '\u00AD';   // BOM, soft hyphen
        }

        /// <summary>
        /// Input semantics of /g and /c (also /global and /crew): the verb switches the outgoing
        /// channel and any text after it is sent on that channel; a bare verb only switches.
        /// Anything else is an ordinary chat line on the current channel.
        /// </summary>
        public static void ParseInput(string raw, ChatChannel current,
            out ChatChannel channel, out string text, out bool switchOnly)
        {
            channel = current;
            switchOnly = false;
            text = Sanitize(raw);
            // A lone "/" or any text that does not start with "/" is treated as ordinary text.
            if (text.Length < 2 || text[0] != '/') return;
            int sep = text.IndexOf(' ');
            // Verbs are matched case-insensitively, so "/G hi" switches to Global.
            string verb = (sep < 0 ? text.Substring(1) : text.Substring(1, sep - 1)).ToLowerInvariant();
            ChatChannel? target = verb switch { "g" or "global" => ChatChannel.Global, "c" or "crew" => ChatChannel.Crew, _ => (ChatChannel?)null };
            if (target == null) return; // not a verb: ordinary chat line
            channel = target.Value;
            // The text after the verb is already sanitized, so the Trim only removes the single
            // separating space. A bare verb with nothing after it gives an empty text, which sets
            // switchOnly.
            text = sep < 0 ? "" : text.Substring(sep + 1).Trim();
            switchOnly = text.Length == 0;
        }
    }
}
