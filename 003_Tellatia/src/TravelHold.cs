using System;
using System.Globalization;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The client's travel HOLD. A travel press is not "send once": the pilot holds a key while
    /// the prompt's progress bar fills; finishing the hold sends ONE confirmed intent, and the key
    /// must be released before it will send again. The server never sees the hold; it is purely a
    /// client courtesy that keeps a stray tap from committing a ship to a trip.
    ///
    /// The class also reads which travel step the prompt stands for and captions it.
    /// </summary>
    public sealed class TravelHold
    {
        private float _held;
        private bool _needsRelease;

        /// <summary>Held progress in [0,1]: what the bar shows.</summary>
        public float Progress { get; private set; }

        /// <summary>Advances the control by one frame: while <paramref name="pressed"/> (the travel
        /// key is down) and <paramref name="allowed"/> (preconditions met) the hold fills over
        /// <paramref name="holdSeconds"/>; otherwise it drains over <paramref name="drainSeconds"/>.
        /// Returns true on the single frame the hold completes (the caller sends one intent).</summary>
        public bool Update(bool pressed, bool allowed, float dt, float holdSeconds, float drainSeconds)
        {
            // A floor of 0.01 s keeps the division below finite when a zero hold time is passed.
            holdSeconds = Mathf.Max(0.01f, holdSeconds);
            // Re-arm only on a RELEASE. A press that turns out NOT allowed must be released and
            // pressed again once it is allowed.
            if (!pressed) _needsRelease = false;
            else if (!allowed) _needsRelease = true;

            // A non-allowed press latches _needsRelease, so the bar drains even after the rules
            // allow it until the key is lifted.
            if (!pressed || !allowed || _needsRelease)
            {
                // A zero or negative drain time empties the bar in a single frame.
                float step = drainSeconds > 0f ? dt / drainSeconds : 1f;
                Progress = Mathf.MoveTowards(Progress, 0f, step);
                // _held is rebuilt from the bar so pressing again resumes from what is shown: 0.5
                // progress with a 2 s hold restarts at 1 s held.
                _held = Progress * holdSeconds;
                return false;
            }

            _held += dt;
            Progress = Mathf.Clamp01(_held / holdSeconds);
            if (_held < holdSeconds) return false;

            _needsRelease = true; // must release before the next send
            // Completion returns true once; the latched _needsRelease drains the bar on following
            // frames.
            _held = 0f;
            return true;
        }

        public void Reset()
        {
            _held = 0f;
            Progress = 0f;
            _needsRelease = false;
        }

        /// <summary>
        /// The travel action a hold would send right now, or None when nothing is pressable.
        /// </summary>
        public static TravelAction Ready(ShipController ship) => ReadyStep(ship).Action;

        /// <summary>
        /// The travel step a hold would send right now: the ship must be idle with a course set,
        /// and the step must not be refused by the travel rules. None otherwise.
        /// </summary>
        public static TravelStep ReadyStep(ShipController ship)
        {
            if (ship == null || !ship.HasCourse || ship.TravelPhase != TravelPhase.Idle)
                return TravelStep.None;
            var destination = ship.Course;
            var step = TravelRules.Step(ship, destination);
            if (step.Action == TravelAction.None) return TravelStep.None;
            // The refusal check runs on the step itself, so a shown prompt is one the travel rules
            // would accept.
            return TravelRules.Refusal(ship, step.Action, destination, true) != null
                ? TravelStep.None
                : step;
        }

        /// <summary>The hold's caption for a travel step: the system jump names the system, a
        /// descent its zone (or planet), a jump the planet's orbit.</summary>
        public static string Label(in TravelStep step)
        {
            if (step.Action == TravelAction.SystemJump)
                return string.Format(CultureInfo.InvariantCulture, SystemJumpLabel, step.System != null ? step.System.Name : "");
            return Label(step.Action, step.Planet, step.Zone);
        }

        /// <summary>The planet/zone overload (the system jump's caption needs the system).</summary>
        public static string Label(TravelAction action, PlanetRef planet, LandingZone zone) =>
            action == TravelAction.ReEnter
                ? string.Format(CultureInfo.InvariantCulture, DescendLabel, zone != null ? zone.DisplayName : planet.Name)
                : string.Format(CultureInfo.InvariantCulture, JumpLabel, planet.Name);

        /// <summary>The local jump hold's caption ("Hold to jump to {0}'s orbit").</summary>
        public const string JumpLabel = "Hold to jump to {0}'s orbit";

        /// <summary>The descent's caption ("Hold to descend to {0}").</summary>
        public const string DescendLabel = "Hold to descend to {0}";

        /// <summary>The system jump's caption ("Hold to jump to {0}").</summary>
        public const string SystemJumpLabel = "Hold to jump to {0}";

        /// <summary>The cancel caption.</summary>
        public const string CancelLabel = "Cancel";
    }
}
