using System.Collections.Generic;
using System.Globalization;
using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What one travel step does.
    ///
    ///   - Jump:          -> a planet in the current system.
    ///   - ReEnter:       -> a landing zone on the course planet, from its orbit.
    ///   - SystemJump:    -> the next system on the route to another star system.
    /// </summary>
    public enum TravelAction : byte
    {
        None = 0,
        Jump,
        ReEnter,
        SystemJump,
    }

    /// <summary>The one given step towards a course. <see cref="TargetName"/> names where it heads.</summary>
    public readonly struct TravelStep
    {
        public static readonly TravelStep None = default;

        public readonly TravelAction Action;
        public readonly GalaxySystem System;
        public readonly PlanetRef Planet;
        public readonly LandingZone Zone;

        /// <summary>System jumps along the route.</summary>
        public readonly int Hops;

        public TravelStep(TravelAction action, GalaxySystem system, PlanetRef planet,
            LandingZone zone, int hops)
        {
            Action = action;
            System = system;
            Planet = planet;
            Zone = zone;
            Hops = hops;
        }

        /// <summary>What the ship is heading to, for panels and messages.</summary>
        public string TargetName =>
            Action == TravelAction.SystemJump ? (System?.Name ?? "")
            : Action == TravelAction.ReEnter ? (Zone?.DisplayName ?? Planet.Name)
            : Planet.Name;
    }

    /// <summary>
    /// The client's travel rules: which step takes the ship towards its course, and why a step
    /// can't be sent.
    /// </summary>
    public static class TravelRules
    {
        public const float MinJumpAltitude = 300f;
        public const float ChargeSeconds = 3f;
        public const float FailCooldownSeconds = 5f;

        public const string NoCourseText = "Choose a destination first.";
        public const string TooLowText = "Climb above 300 m to jump.";
        public const string LandedText = "Take off and climb above 300 m to jump.";
        public const string OutOfRangeText = "Fly within 6 km of {0} to descend.";
        public const string NotInSpaceText = "Jump to orbit before you descend.";
        public const string InOrbitText = "You're in orbit of {0}. Descend to land.";
        public const string BusyText = "The ship is already travelling.";
        public const string CooldownText = "Warp drive recharging. Try again in {0} s.";
        public const string NotPilotText = "Only the pilot can set a course.";
        public const string FailedText = "Jump failed. Try again.";
        public const string RampInSpaceText = "Can't open the ramp in space.";
        public const string CrewAboardText = "Your ship has crew aboard. It can't be recalled.";
        public const string NotReadyText = "Couldn't reach {0}. Try again in a moment.";
        public const string SystemJumpFromPlanetText = "Jump to orbit before you jump to another system.";
        public const string OutOfJumpRangeText = "{0} is out of jump range.";
        public const string InSystemText = "You're in {0}. Choose a planet or landing zone.";
        public const string InOrbitNoZoneText = "You're in orbit of {0}. Choose a landing zone to descend.";
        public const string JumpingInText = "Warp drive spooling: {0} s";
        public const string ReEnteringInText = "Warp drive spooling: {0} s";
        public const string JumpingText = "Warp in progress";
        public const string ReEnteringText = "Warp in progress";
        public const string WarpingText = "Warp in progress: {0} in {1}";

        // Seconds allowed for one hop or in-system step in the travel time estimate.
        public const float StepAllowanceSeconds = 6f;

        /// <summary>"Name, Zone", one line of a panel's course list.</summary>
        public const string CourseFormat = "{0}, {1}";

        /// <summary>Whether a step warps.</summary>
        public static bool Warps(TravelAction action) => action == TravelAction.SystemJump;

        /// <summary>Whether the course can still be changed: the ship is idle or charging.</summary>
        public static bool CanSteer(TravelPhase phase) =>
            phase == TravelPhase.Idle || phase == TravelPhase.Charging;

        /// <summary>Whether a phase can be given way on. Only a charge can be cancelled.</summary>
        public static bool CanCancel(TravelPhase phase) => phase == TravelPhase.Charging;

        /// <summary>
        /// <paramref name="seconds"/> in server ticks: at least one.
        /// </summary>
        public static uint WarpTicks(float seconds, float tickRate)
        {
            // Rounds to the nearest tick with a rate floor of 1: 3 s at 30 ticks/s gives 90, and
            // 0.01 s at 30 gives 0, which is then raised to 1.
            int n = Mathf.RoundToInt(seconds * Mathf.Max(1f, tickRate));
            return (uint)Mathf.Max(1, n);
        }

        /// <summary>
        /// What to hold: the scope flown to while charging or climbing; while warping, the scope the
        /// ship is leaving when there is one, then the scope it is flying to. Nothing otherwise.
        /// </summary>
        public static string[] ScopesToHold(TravelPhase phase, string from, string to)
        {
            switch (phase)
            {
                case TravelPhase.Charging:
                case TravelPhase.Jumping:
                    return string.IsNullOrEmpty(to) ? Array.Empty<string>() : new[] { to };

                case TravelPhase.Warping:
                    // With no scope being left, warping holds only the target, the same as
                    // charging.
                    if (string.IsNullOrEmpty(from)) return string.IsNullOrEmpty(to) ? Array.Empty<string>() : new[] { to };
                    // A warp that stays in its own scope holds that scope once, never twice.
                    return string.IsNullOrEmpty(to) || to == from ? new[] { from } : new[] { from, to };

                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>m:ss, rounded up, for the charge and landing countdowns.</summary>
        public static string Clock(float seconds)
        {
            // The small offset keeps float noise from adding a second: 60.0004 s shows 1:00, not
            // 1:01. Negative time shows 0:00.
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds - 0.001f));
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60);
        }

        /// <summary>
        /// Travel time to another system, seconds: the warp along the route, then six seconds for each
        /// hop and each in-system step. -1 for a system the route cannot reach.
        /// </summary>
        public static float TravelSeconds(GalaxySystem from, GalaxySystem to, int inSystemSteps)
        {
            float w = JumpRules.RouteWarpSeconds(from, to);
            if (w < 0f) return -1f;
            int hops = JumpRules.Hops(from, to);
            // Example: 20 s of warp, 2 hops and a landing zone course (2 steps) give 20 + (2 + 2)
            // × 6 = 44 s. Negative step counts count as zero.
            return w + (hops + Mathf.Max(0, inSystemSteps)) * StepAllowanceSeconds;
        }

        /// <summary>
        /// In-system steps a course takes: 2 for a landing zone, 1 for a planet, 0 otherwise.
        /// </summary>
        public static int InSystemSteps(Destination course)
        {
            if (course.Kind == DestinationKind.Zone) return 2;
            if (course.Kind == DestinationKind.Planet) return 1;
            return 0;
        }

        /// <summary>
        /// The scope a step towards <paramref name="coursePlanet"/> arrives in: the planet's own scope
        /// for a re-entry, else its system's space, or <c>null</c> for an invalid planet.
        /// </summary>
        public static string TargetScope(TravelAction action, PlanetRef coursePlanet)
        {
            if (!coursePlanet.IsValid) return null;
            return action switch
            {
                TravelAction.ReEnter => coursePlanet.Key,
                _ => coursePlanet.System?.SpaceKey,
            };
        }

        /// <summary>
        /// <see cref="TargetScope(TravelAction, PlanetRef)"/> of a planned step; a system jump arrives
        /// in the next system's space.
        /// </summary>
        public static string TargetScope(in TravelStep step) => step.Action switch
        {
            TravelAction.Jump or TravelAction.ReEnter => TargetScope(step.Action, step.Planet),
            TravelAction.SystemJump => step.System?.SpaceKey,
            _ => null,
        };

        /// <summary>
        /// The step that takes the ship towards the course from <paramref name="scopeKey"/>, or
        /// <see cref="TravelStep.None"/> when the course cannot be reached by one.
        /// </summary>
        public static TravelStep Step(string scopeKey, Vector3 absolute, Destination course)
        {
            GalaxySystem courseSystem = course.System;
            GalaxySystem here = SystemLayout.SystemOf(scopeKey);
            // Both the course and the current scope must resolve to a system, or no step is
            // offered.
            if (courseSystem == null || here == null) return TravelStep.None;

            bool inSpace = IsSpace(scopeKey);

            // Another system: from a planet, jump to orbit first; from space, jump to the next system on the route.
            if (courseSystem != here)
            {
                IReadOnlyList<GalaxySystem> route = JumpRules.Route(here, courseSystem);
                // A null or empty route means the course system is out of jump range.
                if (route == null || route.Count == 0) return TravelStep.None;
                if (!inSpace)
                {
                    // From a planet the first step is a jump to that planet's orbit, in space of
                    // the same system. Hops carries the full route length so panels can show it.
                    PlanetRef toSystem = SystemLayout.PlanetOf(scopeKey);
                    return toSystem.IsValid
                        ? new TravelStep(TravelAction.Jump, null, toSystem, null, route.Count)
                        : TravelStep.None;
                }
                // Only the next system on the route is stepped to; the rest is planned again after
                // arrival.
                return new TravelStep(TravelAction.SystemJump, route[0], PlanetRef.None, null,
                    route.Count);
            }

            PlanetRef planet = course.Planet;
            if (!planet.IsValid) return TravelStep.None;
            LandingZone zone = course.Zone;

            // Inside orbit range only a landing zone gives a further step: a planet course already
            // reached there has nothing left, so None is returned.
            if (inSpace && SystemLayout.IsInOrbitRange(absolute, planet))
                return zone == null
                    ? TravelStep.None
                    : new TravelStep(TravelAction.ReEnter, null, planet, zone, 0);
            // Out of orbit range, or from a planet's own scope, the step is a jump to the course
            // planet.
            return new TravelStep(TravelAction.Jump, null, planet, null, 0);
        }

        /// <summary>The step from the ship's own scope and position, or <see cref="TravelStep.None"/>.</summary>
        public static TravelStep Step(ShipController ship, Destination course)
        {
            // A ship without an identity has no scope to step from.
            if (ship == null || ship.Identity == null) return TravelStep.None;
            return Step(ship.Identity.ScopeKey, AbsoluteOf(ship), course);
        }

        /// <summary>
        /// Whether a step goes now, waits for the target scope's data, or gives up: an unknown scope
        /// is refused at once, and the wait gives up after 40 seconds.
        /// </summary>
        public static TravelGate Gate(ScopeReadiness readiness, float waitedSeconds)
        {
            switch (readiness)
            {
                case ScopeReadiness.Ready:
                    return TravelGate.Go;
                case ScopeReadiness.Unknown:
                    return TravelGate.Refuse;
                default:
                    // Any other readiness waits while under 40 s, then is refused: 39.9 s waits,
                    // 40 s refuses.
                    return waitedSeconds < 40f ? TravelGate.Wait : TravelGate.Refuse;
            }
        }

        public static bool IsSpace(string scopeKey) => SystemLayout.IsSpace(scopeKey);

        /// <summary>The position of a ship in its scope's plot: <see cref="SystemLayout.ToAbsolute"/>.</summary>
        public static Vector3 AbsoluteOf(ShipController ship)
        {
            Nebula.NetworkIdentity identity = ship.Identity;
            return SystemLayout.ToAbsolute(Nebula.World.NebulaChunks.GridFor(identity.ScopeKey),
                identity.ToScope(ship.transform.position));
        }

        /// <summary>
        /// m of the ship above the ground: <see cref="ShipController.Altitude"/> when it is known, else
        /// its position against the terrain under it. -1 when the ship is not on a planet.
        /// </summary>
        public static float HeightAboveGround(ShipController ship)
        {
            // The planet check comes first; in space this returns -1 before altitude or terrain is
            // read.
            if (!SystemLayout.PlanetOf(ship.Identity.ScopeKey).IsValid) return -1f;
            float altitude = ship.Altitude;
            // A negative altitude means unknown, and falls through to the terrain estimate.
            if (altitude >= 0f) return altitude;

            // The gear clearance comes off the distance to the terrain.
            Vector3 a = AbsoluteOf(ship);
            // Clamped at zero so gear sinking into the terrain never reads as negative height.
            return Mathf.Max(0f, a.y - SystemLayout.Height(ship.Identity.ScopeKey, a.x, a.z) - ship.GearClearance);
        }

        /// <summary>The action of the next step of the course.</summary>
        public static TravelAction ActionFor(ShipController ship, Destination course) =>
            Step(ship, course).Action;

        /// <summary>Why a step can't be sent, or null when it can.</summary>
        public static string Refusal(ShipController ship, TravelAction action, Destination course,
            bool checkPhase = true)
        {
            if (ship == null) return FailedText;
            // Skipping the phase check lets callers ask about a step while the ship is travelling.
            if (checkPhase && ship.TravelPhase != TravelPhase.Idle) return BusyText;

            string scope = ship.Identity.ScopeKey;
            // Space has no ground, so height there is 0; the height check only runs on a planet.
            float height = IsSpace(scope) ? 0f : HeightAboveGround(ship);
            return Refusal(scope, AbsoluteOf(ship), ship.Landed.Value, height, action, course);
        }

        /// <summary>
        /// <see cref="Refusal(ShipController, TravelAction, Destination, bool)"/> at a known position: the
        /// reason the prompt shows, or null when the step can be sent.
        /// </summary>
        public static string Refusal(string scope, Vector3 absolute, bool landed, float height,
            TravelAction action, Destination course)
        {
            // A zone course whose zone can't be found counts as having no course.
            if (!course.IsValid || (course.Kind == DestinationKind.Zone && course.Zone == null))
                return NoCourseText;
            GalaxySystem courseSystem = course.System;

            GalaxySystem here = SystemLayout.SystemOf(scope);
            if (here == null) return FailedText;

            // The range check runs before any step is worked out, so an unreachable system always
            // gets the range message.
            if (courseSystem != here && JumpRules.Route(here, courseSystem) == null)
                return string.Format(CultureInfo.InvariantCulture, OutOfJumpRangeText, courseSystem.Name);

            TravelStep step = Step(scope, absolute, course);
            bool inSpace = IsSpace(scope);
            PlanetRef planet = SystemLayout.PlanetOf(scope);

            switch (action)
            {
                case TravelAction.SystemJump:
                    if (!inSpace) return SystemJumpFromPlanetText;
                    // A refused system jump falls back to the general reason for the course
                    // (action None), which recurses only once, since None never recurses again.
                    return step.Action == TravelAction.SystemJump
                        ? null : Refusal(scope, absolute, landed, height, TravelAction.None, course);
                case TravelAction.Jump:
                    if (!inSpace)
                    {
                        // Not space and not a listed planet: the scope resolves to a system but
                        // has nothing to jump from.
                        if (!planet.IsValid) return FailedText;     // an unlisted scope: nothing to jump to
                        if (step.Action == TravelAction.None)
                            return Refusal(scope, absolute, landed, height, TravelAction.None, course);
                        // Landed is checked before height, so a grounded ship gets the take-off
                        // message rather than the altitude one.
                        if (landed) return LandedText;
                        return height < MinJumpAltitude ? TooLowText : null;
                    }
                    // From space, a jump request also accepts a system jump as the planned step.
                    if (step.Action == TravelAction.Jump || step.Action == TravelAction.SystemJump) return null;
                    if (step.Action == TravelAction.ReEnter)
                        return string.Format(CultureInfo.InvariantCulture, InOrbitText, step.Planet.Name);
                    return Refusal(scope, absolute, landed, height, TravelAction.None, course);
                case TravelAction.ReEnter:
                    if (!inSpace) return NotInSpaceText;
                    if (step.Action == TravelAction.ReEnter) return null;
                    // A same-system zone course out of orbit range is asked to come closer, naming
                    // the planet.
                    if (course.Zone != null && courseSystem == here)
                        return string.Format(CultureInfo.InvariantCulture, OutOfRangeText, course.Planet.Name);
                    return step.Action != TravelAction.None ? NoCourseText
                        : Refusal(scope, absolute, landed, height, TravelAction.None, course);
                default:
                    // A system course in its own system, or a planet course in orbit without a zone.
                    if (course.Kind == DestinationKind.System && courseSystem == here)
                        return string.Format(CultureInfo.InvariantCulture, InSystemText, courseSystem.Name);
                    if (inSpace && course.Kind == DestinationKind.Planet && step.Action == TravelAction.None)
                        return string.Format(CultureInfo.InvariantCulture, InOrbitNoZoneText, course.Planet.Name);
                    return step.Action != TravelAction.None ? null : NoCourseText;
            }
        }

        /// <summary>m from a ship in space to a planet of the same system, or -1.</summary>
        public static float DistanceToPlanet(ShipController ship, PlanetRef planet)
        {
            if (ship == null || !planet.IsValid || !IsSpace(ship.Identity.ScopeKey)
                || !SystemLayout.IsInSameSystem(ship.Identity.ScopeKey, planet)) return -1f;
            return Vector3.Distance(AbsoluteOf(ship), SystemLayout.MarkerAbsolute(planet));
        }

        /// <summary>"Planet, Zone" for the destination lines, or "" when the planet or zone is unknown.</summary>
        public static string CourseText(PlanetRef planet, string zoneId)
        {
            LandingZone zone = SystemLayout.FindZoneById(zoneId);
            return planet.IsValid && zone != null
                ? string.Format(CultureInfo.InvariantCulture, CourseFormat, planet.Name, zone.DisplayName)
                : "";
        }

        /// <summary>
        /// The destination tag's words: "Zone, Planet", the planet's name, or the system's name for a
        /// system course. A course in another system gets ", System" appended.
        /// </summary>
        public static string CourseText(Destination course, GalaxySystem here = null)
        {
            if (!course.IsValid) return "";
            GalaxySystem courseSystem = course.System;

            string name;
            switch (course.Kind)
            {
                case DestinationKind.Zone:
                    LandingZone z = course.Zone;
                    if (z == null) return "";
                    name = string.Format(CultureInfo.InvariantCulture, CourseFormat, z.DisplayName, z.Planet.Name);
                    break;
                case DestinationKind.Planet:
                    name = course.Planet.Name;
                    break;
                default:
                    return courseSystem.Name;
            }
            return here == null || courseSystem == here
                ? name
                : string.Format(CultureInfo.InvariantCulture, CourseFormat, name, courseSystem.Name);
        }
    }
}
