using System.Globalization;
using System.Collections.Generic;
using Nebula;
using Nebula.World;
using UnityEngine;
using Tellatia.Economy;

namespace Tellatia
{
    /// <summary>
    /// Travel: a ship goes somewhere. One trip per ship, one destination.
    ///
    ///   Command(ship, action)        -> refused, or a countdown begun. A second ask while a trip
    ///                                   is open is refused.
    ///   countdown over               -> poll the destination scope until it is ready, or refuse.
    ///                                   Travel that warps passes through a warp gap first.
    ///   destination ready            -> ensure the destination chunk and wait for it to be leased.
    ///   destination leased           -> prepare a transfer for the hull and everyone aboard.
    ///                                   Crates ride inside their holds, so they aren't handled
    ///                                   separately. A prepare that fails or expires abandons the trip.
    ///   all of them ready            -> commit all transfers at once, carried by one offset.
    /// </summary>
    public sealed class TravelDirector : MonoBehaviour
    {
        public const float LeaseTimeoutSeconds = 10f;
        /// <summary>how long a prepared transfer may take to come ready</summary>
        public const float PrepareTimeoutSeconds = 12f;
        /// <summary>the scatter around an orbit or system arrival, a fixed step from the hull's own
        /// serial, so the same ship always lands in the same scatter</summary>
        public const float OrbitSpread = 150f;
        /// <summary>the scatter around a re-entry arrival</summary>
        public const float ReentrySpread = 30f;

        public static TravelDirector Instance { get; private set; }

        /// <summary>
        /// This runs before each play session, so a stale Instance and stale counters don't carry
        /// over when the domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            Abandoned = Committed = 0;
        }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Only the current instance clears itself. A newer instance may already have taken
            // over in Awake.
            if (Instance == this) Instance = null;
        }

        private readonly Dictionary<ShipController, Trip> _trips = new();
        /// <summary>
        /// When each ship may next begin a countdown, in unscaled seconds.
        /// </summary>
        private readonly Dictionary<ulong, float> _cooldown = new();
        private readonly List<ShipController> _done = new();
        private readonly List<Check> _checks = new();

        private NebulaWorker _worker;
        /// <summary>
        /// The worker is cached once the bootstrap has one. Until then it is null and Update does
        /// nothing.
        /// </summary>
        private NebulaWorker Worker =>
            _worker != null ? _worker : _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;

        private float _nextSweep;
        private const float SweepSeconds = 0.5f;
        private const float VerifySeconds = 1f;
        private const float TickRate = 60f;

        public static int Committed { get; private set; }
        public static int Abandoned { get; private set; }

        /// <summary>
        /// Pilot intent. Jump and ReEnter begin the countdown; SetCourse/ClearCourse refuse nothing
        /// but a trip already underway; Cancel drops a trip that is still charging. Returns null,
        /// or a line to show the pilot.
        /// </summary>
        public string Command(ShipController ship, PlayerController pilot, TravelCommand command, Destination course)
        {
            if (ship == null || !ship.IsSpawned || !ship.HasAuthority)
            {
                NebulaLog.Warn($"[travel] {Who(pilot)}: {command} refused: the ship isn't simulated on this worker");
                return "Jump failed. Try again.";
            }

            _trips.TryGetValue(ship, out Trip open);

            switch (command)
            {
                case TravelCommand.SetCourse:
                    // The course is read again when the countdown ends, so it can't change while a
                    // trip is open.
                    if (ship.IsTravelling || open != null) return "The ship is already travelling.";
                    // A zone destination is meaningless without its zone.
                    if (!course.IsValid || (course.Kind == DestinationKind.Zone && course.Zone == null))
                        return "Choose a destination first.";
                    var route = JumpRules.Route(SystemLayout.SystemOf(ship.Identity.ScopeKey), course.System);
                    if (route == null) return string.Format(CultureInfo.InvariantCulture, "{0} is out of jump range.", course.System.Name);
                    ship.SetCourse(course);
                    NebulaLog.Info($"[travel] {ship.name}: course set by {Who(pilot)} to {course} ({course.Name}, {route.Count} jumps between systems)");
                    return null;

                case TravelCommand.ClearCourse:
                    if (ship.IsTravelling || open != null) return "The ship is already travelling.";
                    if (ship.HasCourse) NebulaLog.Info($"[travel] {ship.name}: course cleared by {Who(pilot)}");
                    ship.SetCourse(Destination.None);
                    return null;

                case TravelCommand.Cancel:
                    // Cancel acts only while charging. Later stages, or no trip at all, return
                    // null with no effect.
                    if (open != null && open.Stage == Stage.Charging)
                    {
                        _trips.Remove(ship);
                        ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                        NebulaLog.Info($"[travel] {ship.name}: {open.Action} cancelled by {Who(pilot)}");
                    }
                    return null;
            }

            TravelStep target = ship.CourseStep;
            // ReEnter always re-enters. Jump becomes a system jump only when the course step is
            // one. Any other command takes the course step's action.
            TravelAction action = command == TravelCommand.ReEnter ? TravelAction.ReEnter
                : command == TravelCommand.Jump ? (target.Action == TravelAction.SystemJump ? TravelAction.SystemJump : TravelAction.Jump)
                : target.Action;
            if (open != null) return "The ship is already travelling.";
            if (_cooldown.TryGetValue(ship.NetId, out float ready) && Time.unscaledTime < ready)
                return string.Format(CultureInfo.InvariantCulture, "Warp drive recharging. Try again in {0} s.", Mathf.CeilToInt(ready - Time.unscaledTime));

            // The same rules run again when the countdown ends, with the last argument false.
            string refused = TravelRules.Refusal(ship, action, ship.Course, true);
            if (refused != null)
            {
                NebulaLog.Info($"[travel] {ship.name}: {action} refused for {Who(pilot)}: {refused}");
                return refused;
            }

            open = new Trip
            {
                Ship = ship,
                Action = action,
                Stage = Stage.Charging,
                Requester = pilot,
                ChargeEnd = NetworkTime.Tick + (uint)Mathf.RoundToInt(3f * TickRate),
                From = ship.Identity.ScopeKey,
                Started = Time.unscaledTime,
                Target = TravelRules.TargetScope(in target),
                TargetName = target.TargetName,
            };
            _trips[ship] = open;
            // Start warming the destination while the countdown runs.
            if (open.Target != null) ScopeDemand.Poll(Worker, open.Target);
            // The ship carries the end tick. Sweep reads it from the ship to resume the countdown
            // if authority moves to another worker.
            ship.SetTravel(TravelPhase.Charging, action, open.ChargeEnd);
            ship.CloseRamp();
            NebulaLog.Info($"[travel] {ship.name}: {action} to {target.TargetName} (course {ship.Course}) charging (by {Who(pilot)})");
            return null;
        }

        /// <summary>
        /// DEV: start a trip now, skipping the countdown. Null on success, a line naming the
        /// failure.
        /// </summary>
        public string DevTravel(ShipController ship, PlayerController requester, Destination where)
        {
            if (ship == null || !ship.IsSpawned || !ship.HasAuthority) return "your ship isn't simulated on your worker";
            if (_trips.ContainsKey(ship) || ship.IsTravelling) return "The ship is already travelling.";

            var trip = new Trip { Ship = ship, Dev = true, DevTarget = where, Requester = requester, From = ship.Identity.ScopeKey, Started = Time.unscaledTime };
            LandingZone zone = where.Zone;
            if (zone != null)
            {
                trip.Action = TravelAction.ReEnter;
                ship.SetCourse(where); // the displays follow the same course as a planned re-entry
            }
            else
            {
                trip.Action = where.Kind == DestinationKind.System ? TravelAction.SystemJump : TravelAction.Jump;
            }
            // Planning happens before the trip is registered, so a failure leaves no trip behind.
            if (!Plan(trip, zone)) return "no destination";
            _trips[ship] = trip;
            ship.CloseRamp();
            // Dev trips go straight to leasing, with no countdown, readiness gate or warp.
            Depart(trip);
            return null;
        }

        /// <summary>
        /// Whether this ship is mid-flight under the director, so "board the ship you are in"
        /// must not fire.
        /// </summary>
        public bool IsTravelling(ShipController ship)
        {
            // This covers only trips held by this worker. The ship's own IsTravelling flag also
            // covers trips held elsewhere.
            return ship != null && _trips.ContainsKey(ship);
        }

        private static bool Plan(Trip trip, LandingZone devZone = null)
        {
            ShipController ship = trip.Ship;
            string here = ship.Identity.ScopeKey;
            PlanetRef origin = SystemLayout.PlanetOf(here);
            Vector3 absoluteHere = TravelRules.AbsoluteOf(ship);
            // A serial, from the hull's own id: the same ship always lands in the same scatter.
            uint serial = (uint)(ship.NetId * 2654435761ul);
            // Each axis maps a three-digit slice of the serial onto -1..1. The second axis uses
            // bits 12 and up, so the two axes differ. For example, 0 gives -1, 999 gives +1 and
            // 500 gives about 0.001. Y stays 0, so the scatter is level. Once scaled by
            // OrbitSpread, a corner can sit about 212 units out (150 times the square root of 2).
            Vector3 fan = new Vector3((serial % 1000) / 999f * 2f - 1f, 0f, ((serial >> 12) % 1000) / 999f * 2f - 1f);

            if (trip.Action == TravelAction.ReEnter)
            {
                LandingZone zone = devZone ?? ship.CourseLandingZone;
                if (zone == null) return false;
                trip.To = zone.Planet.Key;
                trip.ArrivalAbsolute = SystemLayout.ReentryArrival(zone) + fan * ReentrySpread;
                trip.ArrivalRotation = Quaternion.Euler(0f, zone.Heading, 0f);
                trip.Label = "above " + zone.DisplayName + " on " + zone.Planet.Name;
                trip.TargetName = zone.DisplayName;
            }
            else if (trip.Action == TravelAction.SystemJump)
            {
                GalaxySystem here_system = SystemLayout.SystemOf(here);
                GalaxySystem target = trip.Dev ? trip.DevTarget.System : ship.CourseStep.System;
                // Dev trips skip the jump-range check but still can't target the system they are
                // in.
                if (target == null || target == here_system || (!trip.Dev && !JumpRules.CanJump(here_system, target))) return false;
                Pose arrival = SystemLayout.SystemArrival(target, here_system);
                trip.To = target.SpaceKey;
                trip.ArrivalAbsolute = arrival.position + fan * OrbitSpread;
                trip.ArrivalRotation = arrival.rotation;
                trip.Label = "in " + target.Name;
                trip.TargetName = target.Name;
            }
            else
            {
                GalaxySystem home = SystemLayout.SystemOf(here);
                // The fallback is the home system's first planet, or Tessera when the system is
                // unknown or has no planets.
                PlanetRef fallback = home != null && home.Planets.Count > 0 ? home.Planets[0].Ref : SystemLayout.Tessera;
                // A dev trip prefers its given planet, then the planet the ship is at, then the
                // fallback.
                PlanetRef target = trip.Dev ? (trip.DevTarget.Planet.IsValid ? trip.DevTarget.Planet : origin.IsValid ? origin : fallback)
                    : ship.CourseStep.Planet;
                // Course trips must stay inside the current system. Dev trips may cross systems.
                if (!target.IsValid || (!trip.Dev && !SystemLayout.IsInSameSystem(here, target))) return false;
                bool sameSystem = SystemLayout.IsInSameSystem(here, target);
                // In the same system with a known origin planet, the approach direction is the
                // ship's own heading when the target is that same planet, and otherwise the
                // direction between the two planets. With no origin planet, it is the line from
                // the ship to the target's marker. A cross-system target, which only dev trips
                // reach, passes zero.
                Vector3 from = sameSystem
                    ? (origin.IsValid ? (origin == target ? ship.transform.forward : SystemLayout.DirectionBetween(origin, target)) : SystemLayout.MarkerAbsolute(target) - absoluteHere)
                    : Vector3.zero;
                Pose arrival = SystemLayout.OrbitArrival(target, from);
                // An orbit trip lands in the system's space scope, not in a scope of the planet
                // itself.
                trip.To = target.System.SpaceKey;
                trip.ArrivalAbsolute = arrival.position + fan * OrbitSpread;
                // The ship faces the planet's marker, flattened so it arrives level.
                trip.ArrivalRotation = Quaternion.LookRotation(Flat(SystemLayout.MarkerAbsolute(target) - trip.ArrivalAbsolute), Vector3.up);
                trip.Label = "in orbit of " + target.Name;
                trip.TargetName = target.Name;
            }

            // The chunk comes from the scattered arrival, not the bare arrival point, so the chunk
            // that is ensured is the one the hull lands in.
            trip.Coord = SystemLayout.CoordOfAbsolute(trip.To, trip.ArrivalAbsolute);
            return true;
        }

        /// <summary>The vector flattened onto the horizontal plane and normalized; forward if nothing is left.</summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A squared length of 1e-6 is a length of 0.001. Anything shorter has no usable
            // direction for LookRotation.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        /// <summary>The countdown is over: start the warp gap.</summary>
        private void StartWarp(Trip trip)
        {
            ShipController ship = trip.Ship;
            GalaxySystem from = SystemLayout.SystemOf(trip.From);
            GalaxySystem to = SystemLayout.SystemOf(trip.To);
            float seconds = JumpRules.WarpSeconds(from, to);
            trip.Stage = Stage.Warping;
            trip.WarpStart = NetworkTime.Tick;
            trip.WarpEnd = trip.WarpStart + TravelRules.WarpTicks(seconds, TickRate);
            ship.OnWarpStarted();
            ship.SetWarp(trip.WarpStart, trip.WarpEnd);
            ship.SetTravel(TravelPhase.Warping, trip.Action, 0u);
            int crew = 0;
            if (ship.Interior != null)
                foreach (NetworkIdentity id in ship.Interior.Entities)
                    if (id != null && id.GetComponent<PlayerController>() != null) crew++;
            NebulaLog.Info($"[travel] {ship.name}: warp {from?.Name ?? trip.From} -> {trip.TargetName}, {from?.DistanceTo(to) ?? 0f:0.0} ly, {seconds:0.0}s, {crew} aboard; holding in '{trip.From}'");
        }

        private void Depart(Trip trip)
        {
            ShipController ship = trip.Ship;
            // Clearing the warp ticks keeps Sweep on another worker from resuming a warp that is
            // already over.
            ship.SetWarp(0u, 0u);
            trip.Stage = Stage.Leasing;
            // Started is reset so that Prepare's readiness limit counts from departure.
            trip.Started = Time.unscaledTime;
            ship.SetTravel(trip.Action == TravelAction.ReEnter ? TravelPhase.ReEntering : TravelPhase.Jumping, trip.Action, 0u);
            NebulaLog.Info($"[travel] {ship.name}: {trip.From} -> {trip.To} {trip.Label} (absolute {trip.ArrivalAbsolute}, chunk {trip.Coord}){(trip.Dev ? " [dev]" : "")}; leasing the destination");
        }

        private void Update()
        {
            NebulaWorker worker = Worker;
            if (worker == null) return;

            if (_trips.Count > 0)
            {
                _done.Clear();
                foreach (KeyValuePair<ShipController, Trip> kv in _trips)
                {
                    bool finished;
                    try { finished = Advance(kv.Value); }
                    catch (System.Exception e) { finished = Abandon(kv.Value, "exception: " + e.Message); }
                    if (finished) _done.Add(kv.Key);
                }
                // Removal waits until the loop is done, because changing a dictionary while
                // enumerating it throws.
                foreach (ShipController ship in _done) _trips.Remove(ship);
            }

            RunChecks();

            if (Time.unscaledTime >= _nextSweep)
            {
                // Sweeps run every SweepSeconds, not every frame.
                _nextSweep = Time.unscaledTime + SweepSeconds;
                Sweep(worker);
            }
        }

        /// <summary>
        /// Finds ships simulated here that are travelling with no trip on this worker. A handoff
        /// can land in the middle of a countdown or a warp: those are picked up with their clocks;
        /// a warp with nowhere to go, and anything else, goes back to idle where the ship is.
        /// </summary>
        private void Sweep(NebulaWorker worker)
        {
            IReadOnlyList<NetworkIdentity> all = worker.Authoritative;
            for (int i = 0; i < all.Count; i++)
            {
                NetworkIdentity id = all[i];
                if (id == null || !id.IsSpawned) continue;
                ShipController ship = id.GetComponent<ShipController>();
                // Ships with a trip here, or not travelling, are left alone.
                if (ship == null || !ship.IsTravelling || _trips.ContainsKey(ship)) continue;
                // A countdown begun on another worker: pick it up with its clock, or it would
                // linger as a charging flag forever.
                if (ship.TravelPhase == TravelPhase.Charging && ship.ChargeEndTick.Value != 0u)
                {
                    // Target is left null here and Requester is absent. The destination is filled
                    // in by Plan when the countdown ends, and no dev notice is sent.
                    _trips[ship] = new Trip { Ship = ship, Action = ship.PendingTravelAction, Stage = Stage.Charging, ChargeEnd = ship.ChargeEndTick.Value, From = ship.Identity.ScopeKey, Started = Time.unscaledTime };
                    NebulaLog.Info($"[travel] {ship.name}: picked up a countdown from the previous worker");
                    continue;
                }
                if (ship.TravelPhase == TravelPhase.Warping && ship.WarpEndTick.Value != 0u)
                {
                    // A picked-up warp is always treated as a system jump and planned again from
                    // the ship's current course and scope.
                    var t = new Trip { Ship = ship, Action = TravelAction.SystemJump, Stage = Stage.Warping, From = ship.Identity.ScopeKey, Started = Time.unscaledTime, WarpStart = ship.WarpStartTick.Value, WarpEnd = ship.WarpEndTick.Value };
                    if (Plan(t))
                    {
                        _trips[ship] = t;
                        // The remaining ticks become seconds at TickRate. For example, 90 ticks
                        // left is 1.5 s, and an end already passed shows 0.
                        NebulaLog.Info($"[travel] {ship.name}: picked up a warp to {t.TargetName} from the previous worker ({(t.WarpEnd > NetworkTime.Tick ? (float)(t.WarpEnd - NetworkTime.Tick) / Mathf.Max(1f, TickRate) : 0f):0.0}s left)");
                    }
                    else
                    {
                        ship.SetWarp(0u, 0u);
                        ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                        NebulaLog.Warn($"[travel] {ship.name}: was warping with no destination on its course; back to idle where it is");
                    }
                    continue;
                }
                // Any other phase, or a countdown or warp without its end tick, goes back to idle
                // where the ship is.
                ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                NebulaLog.Warn($"[travel] {ship.name}: was {ship.TravelPhase} with no trip on this worker; back to idle");
            }
        }

        // Returns true when the trip is finished (committed or abandoned).
        private bool Advance(Trip trip)
        {
            ShipController ship = trip.Ship;
            if (ship == null || !ship.IsSpawned || !ship.HasAuthority)
            {
                NebulaLog.Warn($"[travel] {(ship != null ? ship.name : "?")}: no longer simulated here; dropping the trip");
                return true;
            }

            switch (trip.Stage)
            {
                case Stage.Charging:
                    // Loss of power cancels the countdown with no cooldown and no notice to the
                    // pilot.
                    if (!ship.IsPowered)
                    {
                        NebulaLog.Info($"[travel] {ship.name}: the pilot stood up; {trip.Action} cancelled");
                        ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                        return true;
                    }
                    // Poll the target every tick for as long as the charge runs, so it keeps warming.
                    ScopeReadiness targetState = trip.Target != null ? ScopeDemand.Poll(Worker, trip.Target) : ScopeReadiness.Waiting;
                    // The poll above runs before this check, so the destination keeps warming on
                    // every countdown tick.
                    if (NetworkTime.Tick < trip.ChargeEnd) return false;

                    // Conditions may have changed during the countdown.
                    string refused = TravelRules.Refusal(ship, trip.Action, ship.Course, false);
                    if (refused != null)
                    {
                        NebulaLog.Info($"[travel] {ship.name}: {trip.Action} refused at the end of the countdown: {refused}");
                        ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                        NotifyPilot(ship, refused);
                        return true;
                    }

                    // Resolve the destination from the course as it stands now.
                    if (!Plan(trip)) return Abandon(trip, "no destination");

                    // ...and follow it, so the ready check below watches this destination
                    // rather than the one the countdown was opened for.
                    if (trip.Target != trip.To)
                    {
                        trip.Target = trip.To;
                        targetState = ScopeDemand.Poll(Worker, trip.To);
                    }

                    // ...and the target's state, waiting while the destination warms.
                    if (trip.WaitStarted < 0f) trip.WaitStarted = Time.unscaledTime;
                    float waited = Time.unscaledTime - trip.WaitStarted;
                    switch (TravelRules.Gate(targetState, waited))
                    {
                        case TravelGate.Wait:
                            if (!trip.WaitLogged) { trip.WaitLogged = true; NebulaLog.Info($"[travel] {ship.name}: countdown over, waiting for '{trip.To}' ({targetState})"); }
                            return false;
                        case TravelGate.Refuse:
                            // A refusal is final: say so, release the ship from charging, and put a
                            // short cooldown on the same ask.
                            NebulaLog.Warn($"[travel] {ship.name}: {trip.Action} to '{trip.To}' refused: {targetState} after {waited:0.0}s");
                            ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                            // This is the same 5 s cooldown Abandon applies, so an immediate retry
                            // gets a wait message instead of a new trip.
                            _cooldown[ship.NetId] = Time.unscaledTime + 5f;
                            NotifyPilot(ship, $"Couldn't reach {(trip.TargetName.Length > 0 ? trip.TargetName : "the destination")}. Try again in a moment.");
                            return true;
                        default:
                            // Only waits longer than half a second are logged.
                            if (waited > 0.5f) NebulaLog.Info($"[travel] {ship.name}: '{trip.To}' ready {waited:0.0}s after the countdown");
                            break;
                    }

                    // Travel that warps goes through a warp gap first; dev trips skip it.
                    if (!trip.Dev && TravelRules.Warps(trip.Action)) StartWarp(trip);
                    else Depart(trip);
                    // The trip is still open.
                    return false;

                case Stage.Warping:
                    // Keep the held scopes demanded for the whole warp.
                    foreach (string scope in TravelRules.ScopesToHold(TravelPhase.Warping, trip.From, trip.To))
                        ScopeDemand.Poll(Worker, scope);
                    // The gap is over when its sim clock says so, and never earlier.
                    if (NetworkTime.Tick < trip.WarpEnd) return false;
                    // Dividing the warp's length in ticks by TickRate gives its seconds. For
                    // example, 300 ticks is 5.0 s. The Max guards against a zero rate.
                    NebulaLog.Info($"[travel] {ship.name}: warp to {trip.TargetName} over after {(trip.WarpEnd - trip.WarpStart) / Mathf.Max(1f, TickRate):0.0}s");
                    Depart(trip);
                    return false;

                case Stage.Leasing:
                    return Prepare(trip);

                case Stage.Preparing:
                    return Commit(trip);
            }
            return false;
        }

        private bool Prepare(Trip trip)
        {
            ShipController ship = trip.Ship;
            // Polling every tick keeps the destination in demand.
            ScopeReadiness targetState = ScopeDemand.Poll(Worker, trip.To); // refreshed each tick
            if (!trip.Ensured)
            {
                // No chunk, not a space scope: nothing to warm, and asking of it would wait forever.
                if (targetState == ScopeReadiness.Unknown) return Abandon(trip, "'" + trip.To + "' is no planet or system space");
                // Not ready yet: wait, up to 40 s.
                if (targetState != ScopeReadiness.Ready) return Time.unscaledTime - trip.Started > 40f
                    ? Abandon(trip, $"'{trip.To}' was not ready in time ({targetState})") : false;
                trip.Ensured = true;
                // Started is reset here, so the lease timeout counts from the request for the
                // chunk and not from departure.
                trip.Started = Time.unscaledTime;
                // The container arrives through the callback; its lease is checked on later ticks.
                Trip captured = trip;
                NebulaChunks.EnsureAt(trip.Coord, trip.To, c => captured.Destination = c);
                return false;
            }

            Container destination = trip.Destination;
            // Wait until the destination is leased to us and has an owner.
            if (destination == null || !LeaseState.IsOwning(destination.LeaseState)
                || string.IsNullOrEmpty(destination.OwnerWorkerId))
            {
                return Time.unscaledTime - trip.Started > LeaseTimeoutSeconds
                    ? Abandon(trip, "the destination chunk was not leased in time") : false;
            }

            // The hull and everyone aboard. Crates ride inside their holds, so they go with
            // the parent.
            var movers = new List<NetworkIdentity> { ship.Identity };
            int crew = 0, crates = 0, snapped = 0;
            if (ship.Interior != null)
            {
                foreach (NetworkIdentity id in ship.Interior.Entities)
                {
                    if (id == null || id == ship.Identity) continue;
                    Crate crate = id.GetComponent<Crate>();
                    // Crates are counted, not moved. The counts are compared after arrival.
                    if (crate != null) { crates++; if (crate.IsSnapped) snapped++; continue; }
                    // Entities that are neither crates nor players are neither moved nor counted.
                    if (id.GetComponent<PlayerController>() == null) continue;
                    crew++;
                    // One rider owned by another worker abandons the whole trip before anything is
                    // prepared, so nobody is left behind.
                    if (!id.HasAuthority) return Abandon(trip, $"rider {id.name} is simulated by another worker");
                    movers.Add(id);
                }
            }
            trip.Crew = crew; trip.Crates = crates; trip.Snapped = snapped;

            NebulaWorker worker = Worker;
            trip.Transfers = new List<InstanceTransfer>(movers.Count);
            try
            {
                foreach (NetworkIdentity id in movers) trip.Transfers.Add(worker.PrepareTransfer(id, destination, PrepareTimeoutSeconds));
            }
            catch (System.ArgumentException e)
            {
                return Abandon(trip, "prepare refused: " + e.Message);
            }

            trip.Stage = Stage.Preparing;
            NebulaLog.Info($"[travel] {ship.name}: preparing {movers.Count} (hull and {crew} aboard; {crates} crates ride inside, {snapped} snapped) into {destination.ContainerId} owned by {destination.OwnerWorkerId}");
            return false;
        }

        private bool Commit(Trip trip)
        {
            ShipController ship = trip.Ship;
            // Any transfer that failed or expired abandons the whole trip.
            for (int i = 0; i < trip.Transfers.Count; i++)
            {
                InstanceTransfer t = trip.Transfers[i];
                // Failures are checked before readiness. A transfer that finished without becoming
                // ready would otherwise keep the trip waiting forever.
                if (t.Error != null || (t.Finished && !t.Ready))
                    return Abandon(trip, "preparation of " + (i == 0 ? "the hull" : $"rider {i}") + " failed: " + (t.Error ?? "expired"));
            }
            // Every transfer must be ready, because they are committed together.
            foreach (InstanceTransfer t in trip.Transfers) { if (!t.Ready) return false; }

            RuntimeGrid grid = NebulaChunks.GridFor(trip.To);
            if (grid == null) return Abandon(trip, "no grid for " + trip.To);
            // One offset carries every mover from where the hull is to its arrival.
            Vector3 carriage = SystemLayout.ToFrame(grid, trip.ArrivalAbsolute)
                             - ship.Identity.ToScope(ship.transform.position);

            // If the commit is refused, the trip is abandoned and every mover stays where it was.
            if (!Worker.TryCommitTransfers(trip.Transfers, carriage)) return Abandon(trip, "commit refused");
            ship.OnTravelArrived(trip.ArrivalRotation);
            ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
            Committed++;
            // Cargo is counted now and again VerifySeconds later.
            int after = CountCrates(ship, out int snappedAfter);
            NebulaLog.Info($"[travel] {ship.name}: arrived {trip.Label} ({trip.From} -> {trip.To}) with {trip.Crew} aboard after {Time.unscaledTime - trip.Started:0.0}s; " +
                 $"now in {(ship.Identity.Container != null ? ship.Identity.Container.ContainerId : "-")}; crates aboard {after}/{trip.Crates}, snapped {snappedAfter}/{trip.Snapped}");
            // This is a warning only. The arrival already stands.
            if (after != trip.Crates || snappedAfter != trip.Snapped)
                NebulaLog.Warn($"[travel] {ship.name}: cargo changed across the move");
            _checks.Add(new Check { Ship = ship, Crates = trip.Crates, Snapped = trip.Snapped, At = Time.unscaledTime + VerifySeconds, Label = trip.Label });
            if (trip.Dev) NotifyRequester(trip, true, $"arrived {trip.Label} with {trip.Crew} aboard and {after} crates ({snappedAfter} snapped)");
            return true;
        }

        private bool Abandon(Trip trip, string reason)
        {
            // A trip dropped because the ship left this worker returns early in Advance and isn't
            // counted here.
            Abandoned++;
            ShipController ship = trip.Ship;
            NebulaLog.Warn($"[travel] {(ship != null ? ship.name : "?")}: {trip.From} -> {trip.To ?? "?"} abandoned: {reason}; the ship stays where it is");
            // Ship state is touched only where this worker still simulates the ship.
            if (ship != null && ship.IsSpawned && ship.HasAuthority)
            {
                ship.SetWarp(0u, 0u);
                ship.SetTravel(TravelPhase.Idle, TravelAction.None, 0u);
                // A short cooldown, so pressing the key again straight away doesn't redo the
                // whole trip for the same answer.
                _cooldown[ship.NetId] = Time.unscaledTime + 5f;
                NotifyPilot(ship, "Jump failed. Try again.");
            }
            if (trip.Dev) NotifyRequester(trip, false, reason);
            return true;
        }

        private void RunChecks()
        {
            // The loop runs backwards so that RemoveAt doesn't skip the next check.
            for (int i = _checks.Count - 1; i >= 0; i--)
            {
                Check check = _checks[i];
                if (Time.unscaledTime < check.At) continue;
                _checks.RemoveAt(i);
                // Each check fires once. A ship that is gone or handed off is dropped without a
                // line.
                if (check.Ship == null || !check.Ship.IsSpawned || !check.Ship.HasAuthority) continue;
                int after = CountCrates(check.Ship, out int snappedAfter);
                string line = $"[travel] {check.Ship.name}: {VerifySeconds:0} s after arriving {check.Label}: crates aboard {after}/{check.Crates}, snapped {snappedAfter}/{check.Snapped}";
                if (after == check.Crates && snappedAfter == check.Snapped) NebulaLog.Info(line); else NebulaLog.Warn(line);
            }
        }

        private static int CountCrates(ShipController ship, out int snapped)
        {
            snapped = 0;
            int count = 0;
            Container hold = ship.Interior;
            if (hold == null) return 0;
            foreach (NetworkIdentity id in hold.Entities)
            {
                Crate crate = id != null ? id.GetComponent<Crate>() : null;
                if (crate == null) continue;
                count++;
                if (crate.IsSnapped) snapped++;
            }
            return count;
        }

        private void NotifyPilot(ShipController ship, string text)
        {
            NebulaWorker worker = Worker;
            // A PilotNetId of 0 means no pilot. A pilot not found on this worker gets no notice.
            NetworkIdentity pilot = worker != null && ship.PilotNetId.Value != 0ul ? worker.Find(ship.PilotNetId.Value) : null;
            PlayerController pilotPawn = pilot != null ? pilot.GetComponent<PlayerController>() : null;
            if (pilotPawn != null) pilotPawn.NotifyShipNotice(text, ShipNoticeKind.Refused);
        }

        private static void NotifyRequester(Trip trip, bool ok, string text)
        {
            if (trip.Requester != null) trip.Requester.NotifyShipNotice((ok ? "travel: " : "travel failed: ") + text, ShipNoticeKind.Dev);
        }

        private static string Who(PlayerController pawn) => pawn != null ? pawn.PlayerName.Value : "?";

        private sealed class Trip
        {
            public ShipController Ship;
            public TravelAction Action;
            public Stage Stage;
            public uint ChargeEnd;
            public uint WarpStart, WarpEnd;
            public bool Dev;
            public Destination DevTarget;
            public PlayerController Requester;
            public string From, To;
            public Vector3 ArrivalAbsolute;
            public Quaternion ArrivalRotation;
            public Vector3Int Coord;
            public string Label;
            public Container Destination;
            public List<InstanceTransfer> Transfers;
            /// <summary>
            /// This is reused as the clock for departure, for the readiness wait and for the lease
            /// wait in turn.
            /// </summary>
            public float Started;
            public int Crew, Crates, Snapped;
            /// <summary>the destination scope being warmed, and its display name</summary>
            public string Target, TargetName = "";
            public bool WaitLogged;
            public float WaitStarted = -1f;
            /// <summary>The destination chunk has been asked for.</summary>
            public bool Ensured;
        }

        private sealed class Check
        {
            public ShipController Ship;
            public int Crates, Snapped;
            public float At;
            public string Label;
        }

        /// <summary>
        /// Stages run in this order. Each one after Charging is entered only from the one before
        /// it.
        /// </summary>
        private enum Stage { Charging, Warping, Leasing, Preparing }
    }
}
