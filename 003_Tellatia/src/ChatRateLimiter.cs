/*
 * Rate-limits chat with a token bucket driven by timestamps the caller passes in.
 */
using System;

namespace Tellatia
{
    /// <summary>
    /// A token bucket for chat: up to <see cref="Burst"/> lines at once, refilling one token every
    /// <see cref="RefillSeconds"/> seconds.
    /// </summary>
    public sealed class ChatRateLimiter
    {
        public const int Burst = 5;
        public const float RefillSeconds = 2f;

        private float _tokens = Burst;
        private float _last = float.NegativeInfinity;

        /// <summary>Takes a token at time <paramref name="now"/>; false when the bucket is empty.</summary>
        public bool TryTake(float now)
        {
            // On the first call, _last is seeded with now, so the full starting bucket is not
            // topped up from negative infinity.
            if (float.IsNegativeInfinity(_last))
            {
                _last = now;
            }
            // For example, 0 tokens and 3 s elapsed give 1.5 tokens, capped at Burst. A timestamp
            // that goes backwards adds nothing.
            _tokens = Math.Min(Burst, _tokens + Math.Max(0f, now - _last) / RefillSeconds);
            _last = now;
            if (_tokens < 1f)
            {
                return false;
            }
            _tokens--;
            return true;
        }
    }
}
