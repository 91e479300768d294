using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;

namespace Tellatia
{
    /// <summary>
    /// Star system and planet names: system names are syllables joined, two or three parts.
    /// </summary>
    public static class GalaxyNames
    {
        /// <summary>
        /// A free system name: up to 64 draws, then one more draw numbered from 2 until it is
        /// free. The name returned is added to taken.
        /// </summary>
        public static string SystemName(ulong seed, HashSet<string> taken)
        {
            var rng = new LootRandom(seed);
            for (int attempt = 0; attempt < 64; attempt++)
            {
                string candidate = Draw(ref rng);
                // The set's own comparer decides what is taken; the generator's set ignores case.
                if (taken.Add(candidate)) return candidate;
            }
            // After 64 collisions a name is numbered, for example "Calra 2", then "Calra 3", until
            // one is free.
            string fallback = Draw(ref rng);
            for (int n = 2; ; n++)
            {
                string numbered = fallback + " " + n.ToString(CultureInfo.InvariantCulture);
                if (taken.Add(numbered)) return numbered;
            }
        }

        static string Draw(ref LootRandom rng)
        {
            string start = Starts[rng.Range(0, Starts.Length - 1)];
            // The middle part is drawn even when unused, so each draw consumes four values
            // whatever it picks.
            bool middle = rng.NextDouble() < 0.45;
            string mid = Middles[rng.Range(0, Middles.Length - 1)];
            string end = Ends[rng.Range(0, Ends.Length - 1)];
            return Squash(start + (middle ? mid : "") + end);
        }

        /// <summary>Drops a letter that repeats the one kept before it, as where two parts join.</summary>
        static string Squash(string name)
        {
            var kept = new List<char>(name.Length);
            foreach (char c in name)
                if (kept.Count == 0 || char.ToLowerInvariant(kept[kept.Count - 1]) != c)
                    kept.Add(c);
            return new string(kept.ToArray());
        }

        /// <summary>"System Name II" for orbit 1.</summary>
        public static string PlanetName(string systemName, int orbit) =>
            systemName + " " + (orbit >= 0 && orbit < Numerals.Length
                ? Numerals[orbit]
                : (orbit + 1).ToString(CultureInfo.InvariantCulture));

        internal static readonly string[] Starts =
        {
            "Al", "Ar", "Bel", "Cal", "Cor", "Dar", "Del", "El", "Fen", "Gal",
            "Hal", "Is", "Kel", "Lor", "Mar", "Nor", "Or", "Pel", "Quel", "Ral",
            "Sar", "Sel", "Tal", "Tor", "Ul", "Val", "Vey", "Wyn", "Zar", "Ky",
        };

        internal static readonly string[] Middles =
        {
            "a", "e", "i", "o", "an", "en", "is", "or", "el", "u",
        };

        internal static readonly string[] Ends =
        {
            "ra", "ris", "th", "nor", "vex", "lon", "dar", "mira", "nys", "ta",
            "ren", "kos", "via", "lan", "dis", "ron", "mos", "tis", "ria", "vel",
        };

        /// <summary>Roman-numeral planet suffix for orbits 0-9 (beyond that the suffix is the orbit plus one as a number).</summary>
        static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
    }
}
