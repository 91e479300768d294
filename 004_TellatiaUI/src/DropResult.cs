/*
 * An immutable answer to a drag: a verdict, a count and a message. Accept and Reject carry a count
 * of 0, and only Partial fills it in.
 */
using System.Globalization;

namespace Tellatia.UI
{
    /// <summary>
    /// A drop target's answer to a drag: accept, accept part of it, or
    /// reject, with an optional message.
    /// </summary>
    public readonly struct DropResult
    {
        public readonly DropVerdict verdict;
        public readonly int amount;
        public readonly string message;

        DropResult(DropVerdict verdict, int amount, string message)
        {
            this.verdict = verdict;
            this.amount = amount;
            this.message = message;
        }

        public static DropResult Accept(string message = null) =>
            new DropResult(DropVerdict.Accept, 0, message);

        /// <summary>
        /// With no message given, one is built from the amount. For example, AcceptPartial(3)
        /// carries "Only 3 fit".
        /// </summary>
        public static DropResult AcceptPartial(int amount, string message = null) =>
            new DropResult(
                DropVerdict.Partial,
                amount,
                message ?? string.Format(CultureInfo.InvariantCulture, "Only {0} fit", amount));

        public static DropResult Reject(string reason) =>
            new DropResult(DropVerdict.Reject, 0, reason);

        /// <summary>
        /// True for Accept and Partial only, so None and Reject both count as refusal.
        /// </summary>
        public bool accepts => verdict == DropVerdict.Accept || verdict == DropVerdict.Partial;

        /// <summary>
        /// AcceptPartial(3) prints as "Partial(3): Only 3 fit". None prints just its verdict name.
        /// </summary>
        public override string ToString() =>
            verdict + (verdict == DropVerdict.Partial ? "(" + amount + ")" : "")
            + (message != null ? ": " + message : "");

        public static readonly DropResult None = new DropResult(DropVerdict.None, 0, null);
    }
}
