/*
 * Flattens per-item counts to one string of key=count cells joined by ';', and reads it back.
 * Encode drops empty keys and counts of zero or less, and formats numbers in invariant culture.
 * Decode clears the target dictionary before filling it, and a repeated key keeps its last count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Tellatia
{
    /// <summary>Per-item counts as one replicated string: "id=count;id=count".</summary>
    public static class BuildStockCodec
    {
        /// <summary>Encode.</summary>
        public static string Encode(IReadOnlyDictionary<string, int> counts)
        {
            StringBuilder builder = new();
            foreach (KeyValuePair<string, int> cell in counts)
            {
                if (cell.Value <= 0 || string.IsNullOrEmpty(cell.Key)) continue;
                if (builder.Length > 0) builder.Append(';');
                builder.Append(cell.Key).Append('=').Append(cell.Value.ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>Decode.</summary>
        public static void Decode(string encoded, Dictionary<string, int> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(encoded)) return;
            foreach (string cell in encoded.Split(';'))
            {
                int split = cell.IndexOf('=');
                // Cells without a key are skipped, as are non-integer or non-positive counts:
                // "a=2;=5;b=x;c=0" decodes to {a: 2}.
                if (split <= 0) continue;
                if (int.TryParse(cell.Substring(split + 1),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                    into[cell.Substring(0, split)] = count;
            }
        }
    }
}
