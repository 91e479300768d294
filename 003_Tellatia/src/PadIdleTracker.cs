using System;
using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>
    /// How long each idle ship has been waiting, with no Unity object underneath it.
    /// <para>
    /// A ship that fails its check has the clock <em>reset</em>, not paused; a grace
    /// period that lapses between sweeps is honoured on the next sweep; a limit that
    /// changes mid-countdown takes effect on that next sweep, not start the clock over;
    /// and a ship that leaves the pad does not drag its stale clock onto the next one.
    /// </para>
    /// </summary>
    public sealed class PadIdleTracker
    {
        private readonly Func<float> _clock;
        private readonly Dictionary<ulong, float> _idleSince = new Dictionary<ulong, float>();
        private readonly List<ulong> _scratch = new List<ulong>();

        public PadIdleTracker(Func<float> clock)
        {
            // A null clock fails here rather than at the first sweep.
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Ships currently timing an idle period.</summary>
        public int Count => _idleSince.Count;

        /// <summary>
        /// Records one sweep's verdict.
        /// </summary>
        /// <returns>True once the ship has been idle for at least <paramref name="limitSeconds"/>.</returns>
        public bool Observe(ulong shipId, bool idle, float limitSeconds)
        {
            if (!idle)
            {
                // Removing the entry resets the clock; one non-idle verdict means the full limit
                // has to pass again.
                _idleSince.Remove(shipId);
                return false;
            }

            float now = _clock();
            if (!_idleSince.TryGetValue(shipId, out float since))
            {
                // The first idle verdict starts the clock at zero elapsed, so a limit of zero or
                // less returns true straight away.
                _idleSince[shipId] = now;
                since = now;
            }

            // Compared with the current limit each call, so shrinking a 600 s limit to 300 s stows
            // a ship already idle 400 s on the next sweep.
            return now - since >= limitSeconds;
        }

        /// <summary>How long the ship has currently been idle, in clock seconds.</summary>
        public float IdleSeconds(ulong shipId)
        {
            return _idleSince.TryGetValue(shipId, out float since) ? _clock() - since : 0f;
        }

        /// <summary>Stops timing a ship, for instance once it has been stowed.</summary>
        public void Forget(ulong shipId)
        {
            _idleSince.Remove(shipId);
        }

        /// <summary>
        /// Drops clocks for ships that are no longer on the pads being watched, so a
        /// ship taken away while idle cannot bank the time it spent away.
        /// </summary>
        /// <returns>How many were dropped.</returns>
        public int RetainOnly(ICollection<ulong> seen)
        {
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            _scratch.Clear();
            foreach (ulong key in _idleSince.Keys)
            {
                // A null collection drops every clock.
                if (seen == null || !seen.Contains(key))
                {
                    _scratch.Add(key);
                }
            }

            foreach (ulong key in _scratch)
            {
                _idleSince.Remove(key);
            }

            return _scratch.Count;
        }
    }
}
