using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// The player's words for an <see cref="ItemRefusal"/>: one sentence each, naming the storage by
    /// its noun ("inventory", "crate") and, where room ran out, how much one of the item needs.
    /// </summary>
    public static class ItemRefusals
    {
        /// <summary>
        /// The sentence for <paramref name="refusal"/>; empty for <see cref="ItemRefusal.None"/>.
        /// <paramref name="unitSize"/> is one unit's volume, or its data size when data space ran
        /// out; 0 leaves the size unsaid.
        /// </summary>
        public static string Text(ItemRefusal refusal, string noun, long unitSize)
        {
            noun = string.IsNullOrEmpty(noun) ? "container" : noun;
            switch (refusal)
            {
                case ItemRefusal.None: return "";
                case ItemRefusal.InvalidCount: return "Nothing to move.";
                case ItemRefusal.UnknownItem: return "This item can't be stored.";
                case ItemRefusal.NotInSource: return "It's no longer there.";
                case ItemRefusal.TooBig: return F("Too big for this {0}.", noun);
                case ItemRefusal.NoDataStorage: return F("This {0} has no data storage.", noun);
                case ItemRefusal.NoSpace:
                    return unitSize > 0
                        ? F("Not enough space in this {0}. Each one needs {1}.", noun, ItemUnits.FormatVolume(unitSize))
                        : F("Not enough space in this {0}.", noun);
                case ItemRefusal.NoDataSpace:
                    return unitSize > 0
                        ? F("Not enough data storage in this {0}. Each one needs {1}.", noun, ItemUnits.FormatData(unitSize))
                        : F("Not enough data storage in this {0}.", noun);
                case ItemRefusal.SameContainer: return F("It's already in this {0}.", noun);
                case ItemRefusal.NoContainer: return F("The {0} is no longer there.", noun);
                case ItemRefusal.OutOfReach: return F("Too far from the {0}. Move closer.", noun);
                case ItemRefusal.Locked: return F("This {0} can't be opened yet.", noun);
                // Unavailable, and any refusal added later, reads as a passing failure.
                default: return "Can't do that right now. Try again in a moment.";
            }
        }

        static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
