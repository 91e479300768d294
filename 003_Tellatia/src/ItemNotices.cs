using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// What the player is told about an <see cref="ItemReport"/>: nothing when everything asked
    /// for moved (the lists already show it), a notice when only part of it did, and an error
    /// when nothing did.
    /// </summary>
    public static class ItemNotices
    {
        /// <summary>False when the report needs no notice; otherwise its title, text and kind.</summary>
        public static bool For(ItemReport report, out string title, out string text, out ToastKind kind)
        {
            title = text = "";
            kind = ToastKind.Info;
            // A refusal is the only thing worth a word: a short move without one means the source
            // held fewer than asked, which the lists already show.
            if (report == null || report.Refusal == ItemRefusal.None) return false;
            text = report.RefusalText;
            if (report.Moved <= 0)
            {
                title = RefusedTitle(report.Action);
                kind = ToastKind.Danger;
                return true;
            }
            if (report.Moved >= report.Requested) return false;
            title = $"{DoneVerb(report.Action)} {report.Moved} of {report.Requested}";
            return true;
        }

        /// <summary>A message made into a sentence: trimmed, capitalised, with a full stop.</summary>
        public static string Sentence(string message)
        {
            message = message?.Trim() ?? "";
            if (message.Length == 0) return "";
            message = char.ToUpperInvariant(message[0]) + message.Substring(1);
            char last = message[message.Length - 1];
            return last == '.' || last == '!' || last == '?' ? message : message + ".";
        }

        static string RefusedTitle(ItemAction action)
        {
            switch (action)
            {
                case ItemAction.Drop: return "Can't drop item";
                case ItemAction.PickUp: return "Can't take items";
                case ItemAction.Give:
                case ItemAction.GiveContainer: return "Can't add item";
                default: return "Can't move item";
            }
        }

        static string DoneVerb(ItemAction action)
        {
            switch (action)
            {
                case ItemAction.Drop: return "Dropped";
                case ItemAction.PickUp: return "Took";
                case ItemAction.Give:
                case ItemAction.GiveContainer: return "Added";
                default: return "Moved";
            }
        }
    }
}
