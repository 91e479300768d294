using System;
using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>
    /// Which player a pad is being held for, and for how long.
    /// <para>
    /// This is the token that decides who gets the next spawn.
    /// </para>
    /// <para>
    /// The clock is injectable, and injected as a <em>float</em> rather than a
    /// <c>DateTime</c>.
    /// </para>
    /// </summary>
    public sealed class PadReservations
    {
        /// <summary>
        /// The default hold. Fifteen seconds.
        /// </summary>
        public const float DefaultHoldSeconds = 15f;
        private readonly Dictionary<string, Hold> _holds = new Dictionary<string, Hold>();
        private readonly Func<float> _clock;
        private readonly List<string> _scratch = new List<string>();

        /// <summary>How long a hold lasts, in clock seconds.</summary>
        public float HoldSeconds { get; }

        /// <summary>Pads currently held (counts only unexpired holds).</summary>
        public int Count
        {
            get
            {
                // Expired holds are removed before counting, so the count never includes a lapsed
                // hold.
                Expire();
                return _holds.Count;
            }
        }

        public PadReservations(Func<float> clock, float holdSeconds = 15f)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Stored as given; a zero or negative value makes every hold expire at once, because
            // expiry uses >=.
            HoldSeconds = holdSeconds;
        }

        /// <summary>
        /// Asks for <paramref name="padId"/> on behalf of <paramref name="owner"/>.
        /// <para>
        /// <paramref name="padClear"/> is the caller's "did the spawn overlap test pass".
        /// Re-asking as the holder on a clear pad is granted and refreshes the hold, which
        /// is what lets a player keep spawning from the same pad.
        /// </para>
        /// </summary>
        public PadReservationDecision TryReserve(string padId, string owner, bool padClear)
        {
            if (string.IsNullOrEmpty(padId))
            {
                throw new ArgumentException("no pad", nameof(padId));
            }

            if (string.IsNullOrEmpty(owner))
            {
                throw new ArgumentException("no owner", nameof(owner));
            }

            // The caller's occupancy answer is authoritative and overrides any hold.
            // Vacating a pad never revokes a hold whose holder may still be walking over.
            if (!padClear)
            {
                return PadReservationDecision.Occupied;
            }

            // Expired holds count as free here, since TryGetHolder removes them when it finds
            // them.
            if (IsHeldByOther(padId, owner))
            {
                return PadReservationDecision.ReservedByOther;
            }

            // Overwrites any hold by the same owner, pushing the expiry forward; at clock 100 with
            // 15 s, the hold lasts until 115.
            _holds[padId] = new Hold
            {
                Owner = owner,
                Until = _clock() + HoldSeconds
            };
            return PadReservationDecision.Granted;
        }

        /// <summary>
        /// The player a pad is currently held for, if anyone.
        /// </summary>
        public bool TryGetHolder(string padId, out string owner)
        {
            owner = null;
            if (padId == null || !_holds.TryGetValue(padId, out Hold hold))
            {
                return false;
            }

            // Expiry is inclusive: at exactly Until the hold has ended and is removed lazily here.
            if (_clock() >= hold.Until)
            {
                _holds.Remove(padId);
                return false;
            }

            owner = hold.Owner;
            return true;
        }

        /// <summary>True when another player holds the pad until after now.</summary>
        public bool IsHeldByOther(string padId, string owner)
        {
            // A hold taken by the same owner string never blocks that owner.
            return TryGetHolder(padId, out string holder) && holder != owner;
        }

        /// <summary>
        /// Gives the pad back.
        /// <para>
        /// Done when the spawn happens, which is the normal end of a hold, so the next
        /// player to ask is not made to wait out the timeout on a pad that is physically
        /// free.
        /// </para>
        /// </summary>
        public bool Release(string padId, string owner)
        {
            // Only the current holder can release; an expired or foreign hold returns false and
            // stays untouched.
            if (!TryGetHolder(padId, out string holder) || holder != owner)
            {
                return false;
            }

            _holds.Remove(padId);
            return true;
        }

        /// <summary>
        /// Drops every hold whose pad the predicate flags, which is the clean-up for a pad
        /// that goes away while held.
        /// </summary>
        public int ReleaseWhere(Func<string, bool> ends)
        {
            // Expiry runs first so the count returned covers only live holds the predicate
            // matched.
            Expire();
            _scratch.Clear();
            foreach (KeyValuePair<string, Hold> entry in _holds)
            {
                // Called once per live hold; a null predicate throws here unless there are no
                // holds.
                if (ends(entry.Key))
                {
                    _scratch.Add(entry.Key);
                }
            }

            foreach (string id in _scratch)
            {
                _holds.Remove(id);
            }

            return _scratch.Count;
        }

        private void Expire()
        {
            float now = _clock();
            // Shares the scratch list with ReleaseWhere, which is safe only because ReleaseWhere
            // clears it again after this returns.
            _scratch.Clear();
            foreach (KeyValuePair<string, Hold> entry in _holds)
            {
                if (now >= entry.Value.Until)
                {
                    _scratch.Add(entry.Key);
                }
            }

            foreach (string id in _scratch)
            {
                _holds.Remove(id);
            }
        }

        private struct Hold
        {
            public string Owner;
            public float Until;
        }
    }
}
