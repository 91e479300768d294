namespace Tellatia
{
    /// <summary>
    /// The loot roll's PRNG: a splitmix-style generator over a plain 64-bit state. A value
    /// type on purpose — rolling allocates nothing and the sequence is exact on every
    /// platform and build, the same on server and every client. NOT System.Random: its
    /// Next/NextDouble outputs are implementation-defined and may differ between runtimes,
    /// which would roll differently on the server and the clients.
    /// </summary>
    public struct LootRandom
    {
        ulong _state;

        public LootRandom(ulong seed) => _state = seed;

        /// <summary>The next 64-bit value (the splitmix64 step).</summary>
        public ulong NextULong()
        {
            // The compound assignment advances the state and hands the new state to the mixer in
            // one step.
            var z = _state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>A value in [0, 1), from the next value's top 53 bits.</summary>
        public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

        /// <summary>An int in [min, max] (max smaller or equal to min gives min).</summary>
        public int Range(int min, int max)
        {
            if (max <= min) return min;
            // Computed in ulong so the span of a range like int.MinValue to int.MaxValue cannot
            // overflow. The modulo leaves a small bias toward low values, too slight for ranges
            // this small.
            var span = (ulong)max - (ulong)min + 1UL;
            return (int)((ulong)min + NextULong() % span);
        }
    }

    /// <summary>
    /// The loot roll's seed: a marker's identity in a location mixed with the location's
    /// generation, FNV-1a 64 — so one location's chest and dead camper differ, and a
    /// restocked container rolls anew.
    /// </summary>
    public static class LootSeed
    {
        /// <summary>Seeds a roll from the location, the marker and the location's generation.</summary>
        public static ulong Of(string locationId, string markerId, long generation)
        {
            // generation disambiguates a restocked container's next roll; the location
            // and marker ids fix the rest. FNV-1a 64.
            var h = Hash(14695981039346656037UL, locationId);
            // XORing a separator between the two ids keeps ("ab","c") and ("a","bc") from hashing
            // alike.
            h = Hash(h ^ 0x2F, markerId);
            for (var i = 0; i < 8; i++)
            {
                // Generation is folded in byte by byte, low byte first, so it is mixed exactly
                // like FNV-1a over eight bytes.
                h ^= (byte)(generation >> (i * 8));
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>FNV-1a 64 over a string's chars (ids are ASCII).</summary>
        public static ulong Hash(ulong h, string s)
        {
            s ??= "";
            for (var i = 0; i < s.Length; i++)
            {
                // Each UTF-16 char is folded in whole, not as bytes; for ASCII ids this equals
                // byte-wise FNV-1a.
                h ^= s[i];
                h *= 1099511628211UL;
            }
            return h;
        }
    }
}
