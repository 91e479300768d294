using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Remembers where the local player's own ship is, so the map can mark it.
    ///
    /// While the ship is in sight it is drawn from what is seen. Otherwise the server is asked,
    /// every two seconds while the ship is live and every five while it is not, and its answers
    /// are kept. Answers that arrive while the ship is in sight are ignored.
    /// </summary>
    public sealed class ShipMarkerTracker
    {
        public const float LiveAskSeconds = 2f;
        public const float IdleAskSeconds = 5f;

        string _scope = "";
        Vector3 _absolute;
        bool _hasFix;
        ShipWhereabouts _whereabouts = ShipWhereabouts.Unknown;
        bool _visible;
        /// <summary>
        /// Negative infinity makes the first ShouldAsk succeed at once.
        /// </summary>
        float _nextAsk = float.NegativeInfinity;

        public ShipWhereabouts Whereabouts => _whereabouts;

        /// <summary>The ship was seen directly, and is drawn from this.</summary>
        public void See(string scope, Vector3 absolute)
        {
            _scope = scope ?? "";
            _absolute = absolute;
            _hasFix = true;
            _whereabouts = ShipWhereabouts.Live;
            _visible = true;
        }

        /// <summary>The ship left sight. If it was in sight, the next ask is due at once.</summary>
        public void Lose(float now)
        {
            // Only the change from seen to unseen brings the ask forward. Repeated calls while
            // unseen leave the clock alone.
            if (_visible) _nextAsk = now;
            _visible = false;
        }

        /// <summary>Ask next chance there is, rather than on the regular clock.</summary>
        public void AskSoon(float now) => _nextAsk = now;

        /// <summary>True at most once per period, and only while the ship is not in sight.</summary>
        public bool ShouldAsk(float now)
        {
            if (_visible || now < _nextAsk) return false;
            // The period is picked from the whereabouts known at the time of asking, so a ship
            // that stops being live slows to the idle period.
            _nextAsk = now + (_whereabouts == ShipWhereabouts.Live ? LiveAskSeconds : IdleAskSeconds);
            return true;
        }

        /// <summary>Where the server says it is.</summary>
        public void Hear(ShipLocation where)
        {
            // What is seen takes precedence over anything the server says.
            if (_visible) return;

            switch (where.Whereabouts)
            {
                case ShipWhereabouts.Live:
                case ShipWhereabouts.Parked:
                    _whereabouts = where.Whereabouts;
                    _hasFix = where.HasPosition;
                    _scope = where.ScopeKey ?? "";
                    _absolute = where.Absolute;
                    break;

                case ShipWhereabouts.Unknown:
                    // An answer with nothing in it changes nothing.
                    break;

                default:
                    // The last known place is kept, but no longer marked.
                    _whereabouts = where.Whereabouts;
                    _hasFix = false;
                    break;
            }
        }

        /// <summary>Where the ship is, only when that place is the one the player stands in.</summary>
        public bool TryGetTarget(string playerScope, out Vector3 absolute)
        {
            // The last position is written out even when the result is false. Callers should only
            // use it on true.
            absolute = _absolute;
            // An empty scope never matches, even when the player's scope is null or empty.
            return _hasFix && !string.IsNullOrEmpty(_scope) && _scope == (playerScope ?? "");
        }

        public void Reset()
        {
            _scope = "";
            _absolute = default;
            _hasFix = false;
            _whereabouts = ShipWhereabouts.Unknown;
            _visible = false;
            _nextAsk = float.NegativeInfinity;
        }
    }
}
