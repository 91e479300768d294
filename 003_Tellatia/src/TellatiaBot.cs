/*
 * Holds the bot's entry point, its shared state, and the crate, cargo, pad and resume scripts.
 * Start reads the command line, subscribes the pad-answer and crew handlers and starts Run, which
 * waits for this client's local player to spawn, keeps its PlayerController in _pawn, dispatches
 * on Script and then idles, logging the pawn's position every 10 s. Scripts drive the pawn through
 * its Request methods and overrides and read answers back from fields that the static event
 * handlers set for this pawn only. Stepped scripts record outcomes in a SmokeReport through
 * StartStep, Pass and Fail, and every line goes through Emit to the log and, when one is named, to
 * the result file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Test driver for the verify scripts: a player that spawns like any other and then runs one scripted check.
    /// Progress runs to the worker's log as plain lines and to a file if one is named on the command line.
    /// Arguments: tellatia-bot names the script, tellatia-bot-out the result file, tellatia-pad the pad to use.
    /// </summary>
    public sealed partial class TellatiaBot : MonoBehaviour
    {
        /// <summary>
        /// Lower-cased and trimmed in Start from tellatia-bot, so Run's switch matches any casing
        /// of the script name; a name it does not list runs no script and goes straight to the idle
        /// loop.
        /// </summary>
        public string Script = "idle";
        /// <summary>
        /// Defaults to "2" for the crate script and "1" otherwise when tellatia-pad is absent; the
        /// Minerva scripts move "1" to "2" themselves.
        /// </summary>
        public string PadId = "1";
        /// <summary>
        /// Free pad named by the last pad answer. OnPadResult stores an empty string when none was
        /// named, and Press clears it before each press.
        /// </summary>
        string _lastFreePad = "";
        /// <summary>
        /// Ship named by the latest seat refusal; read only for TryPilotSeat's log line.
        /// </summary>
        string _lastRefusedShip = "";
        /// <summary>
        /// Replaced by the crate, cargo and checker scripts with their own step lists; Smoke
        /// records into this default one.
        /// </summary>
        SmokeReport _report = new SmokeReport(null);

        /// <summary>
        /// Last crate dispenser answer; null means none since PressCrateButton cleared it.
        /// </summary>
        DispenseResult? _lastDispense;
        /// <summary>
        /// Reason given with the latest tractor refusal. Grab clears it first and fails at once
        /// when a new one arrives.
        /// </summary>
        string _lastTractorRefusal;
        /// <summary>
        /// Seconds RunCargo waits for the checker after writing the ship checkpoint; zero or less
        /// skips the wait.
        /// </summary>
        int _cargoWait;
        int _refusals;
        /// <summary>
        /// Unscaled time the current step began, read through StepSeconds when the step passes.
        /// </summary>
        float _stepStart;

        /// <summary>
        /// Ship-local z behind the tail, where the crate smoke first warps to and later walks back
        /// to in order to request the crate it carries aboard.
        /// </summary>
        const float CrateBehindZ = -12.2f;
        /// <summary>
        /// Id of the town's ground cargo grid that the cargo smoke stacks on and later unloads
        /// onto.
        /// </summary>
        const string GroundGridId = "town-ground-1";
        /// <summary>
        /// Grid-local height and depth of the rim spot Unload walks to before holding a crate out
        /// over the ground grid.
        /// </summary>
        const float RimHeightGrid = 7.75f;
        const float RimDepthGrid = -3.25f;
        /// <summary>
        /// Ground-plane distance from the town centre at which Relog stops flying outward.
        /// </summary>
        const float AwayFromTownMetres = 750f;
        /// <summary>
        /// Length of MinervaPilot's full-throttle run, also used as its wait for the Minerva call's
        /// answer.
        /// </summary>
        public const float MulticrewFlightSeconds = 12f;
        /// <summary>
        /// Ship-local z spots on the centre line and hull side: TailZ behind the hull, RampUseZ
        /// where the ramp is used, also passed by RunCrates and Unload, and PastSideZ at the end of
        /// WalkAboard's side leg.
        /// </summary>
        const float TailZ = -10.8f;
        const float RampUseZ = -7.6f;
        const float SideX = 7f;
        const float PastSideZ = -8.5f;

        /// <summary>The crate smoke's steps, in order.</summary>
        public static readonly string[] CrateSteps = { "dispense", "dispense-blocked", "grab", "carry", "drop", "ship", "board", "stow" };

        /// <summary>The cargo smoke's steps, in order.</summary>
        public static readonly string[] CargoSteps =
        {
            "dispense", "ground-snap", "ground-stack", "ground-unsnap", "ground-restack", "ship", "ship-snap",
            "ship-stack", "loose", "fly", "land", "cargo-held", "store", "restore", "checkpoint-ship", "unload",
            "checkpoint-ground"
        };

        /// <summary>The checker's steps: it reaches each checkpoint and compares it to the cargo bot's record.</summary>
        public static readonly string[] CheckerSteps = { "checker-ship", "checker-ground" };

        /// <summary>Ship-local spots the cargo bot stands at.</summary>
        static readonly Vector3 LoadStandLocal = new Vector3(-0.45f, -0.55f, 1.5f), LooseStandLocal = new Vector3(0, -0.55f, 4f),
                                CockpitStandLocal = new Vector3(0, -0.3f, 5.9f), PilotSeatLocal = new Vector3(0, 0, 8.15f),
                                RampInsideLocal = new Vector3(-0.3f, -0.9f, -2.4f);
        /// <summary>
        /// Grid-local spot by the ground grid where the cargo bot stands to place the dispensed
        /// crates.
        /// </summary>
        static readonly Vector3 YardStandGrid = new Vector3(3.3f, 0.15f, 1.0f);
        /// <summary>
        /// Ship-local point WalkAboard looks at to find the cockpit door.
        /// </summary>
        static readonly Vector3 CockpitDoorLocal = new Vector3(0, 0.35f, 4.5f);

        // --- Crates -------------------------------------------------------------

        void OnDispenseResult(PlayerController pawn, string dispenserId, CrateSize size, DispenseResult result)
        {
            // Keeps only this pawn's answer. The dispenser id and size are ignored, so any
            // dispense answer for this pawn counts.
            if (pawn == _pawn) _lastDispense = result;
        }

        void OnTractorRefused(PlayerController pawn, string why)
        {
            if (pawn == _pawn) _lastTractorRefusal = why;
        }

        IEnumerator Crates()
        {
            // Subscribed for this script only and removed in finally once RunCrates ends,
            // including after a Fail.
            PlayerController.DispenseResultReceived += OnDispenseResult;
            PlayerController.TractorRefused += OnTractorRefused;
            _report = new SmokeReport(CrateSteps);
            try { yield return RunCrates(); }
            finally
            {
                PlayerController.DispenseResultReceived -= OnDispenseResult;
                PlayerController.TractorRefused -= OnTractorRefused;
            }
        }

        IEnumerator PressCrateButton(CrateDispenser dispenser, CrateSize size)
        {
            // Cleared before the press so that only an answer to it ends the 10 s wait.
            _lastDispense = null;
            var button = dispenser.Button(size);
            var prompt = button.Prompt;
            Log($"press {Crate.DisplayNameOf(size)}: prompt '{prompt}' (refused {prompt.IsRefused})");
            _pawn.RequestPressCrateButton(dispenser.DispenserId, size);
            var until = Time.unscaledTime + 10f;
            while (_lastDispense == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"press {Crate.DisplayNameOf(size)}: {(_lastDispense != null ? _lastDispense.ToString() : "no answer")}");
        }

        /// <summary>Turns this client's camera to look at a world point, given as a scope-local position.</summary>
        IEnumerator Face(Vector3 scopePoint)
        {
            // Yaw comes from the walk override with no movement for 0.4 s. Pitch is -atan2(height
            // difference, flat distance) in degrees, with the flat distance floored at 0.01 m. A
            // point 1 m below the eye and 2 m away gives atan2(-1, 2) = -26.6 degrees, set as
            // +26.6.
            var eye = _pawn.Identity.ToScope(_pawn.EyePosition);
            var toIt = scopePoint - eye;
            _pawn.WalkOverride = Vector2.zero;
            _pawn.WalkOverrideYaw = SmokeReport.YawTowards(eye, scopePoint);
            _pawn.WalkOverrideUntil = Time.unscaledTime + 0.4f;
            var flat = new Vector2(toIt.x, toIt.z).magnitude;
            _pawn.SetLookPitch(-Mathf.Atan2(toIt.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Aims at the crate and tries the tractor beam, waiting for the hold to be confirmed back.</summary>
        IEnumerator Grab(Crate crate, string step)
        {
            // Clears both error fields first so that only this grab's refusal or timeout is seen.
            _stepError = null;
            _lastTractorRefusal = null;
            _pawn.SelectTool(MultitoolMode.TractorBeam);
            yield return new WaitForSeconds(0.3f);
            // The crosshair crate is only logged; the grab request names the crate directly.
            var under = _pawn.CrateUnderCrosshair();
            Log($"{step}: the crosshair finds {(under != null ? under.name : "no crate")}, aiming at {crate.name}");
            _pawn.RequestTractorGrab(crate);
            var until = Time.unscaledTime + 5f;
            // A hold needs both sides to agree: the pawn naming the crate, and the crate naming
            // the pawn. A refusal ends the wait at once; otherwise it runs for 5 s.
            while (_pawn.HeldCrateNetId.Value != crate.NetId || crate.HolderNetId.Value != _pawn.NetId)
            {
                if (_lastTractorRefusal != null) { _stepError = $"the grab was refused: {_lastTractorRefusal}"; yield break; }
                if (Time.unscaledTime > until)
                {
                    _stepError = $"no hold 5 s after grabbing (pawn holds {_pawn.HeldCrateNetId.Value}, " +
                                 $"crate held by {crate.HolderNetId.Value}, me {_pawn.NetId}): {Where(crate.Identity)}";
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>Waits for a crate that was not in the set before the press, near the drop spot.</summary>
        IEnumerator WaitNewCrate(HashSet<Crate> before, Vector3 near, float radius, Action<Crate> found)
        {
            // A coroutine cannot return a value, so the crate is handed out through found. On the
            // 8 s timeout found is never called and the caller's variable stays null. A crate
            // matches when it is not in before and its world position is within radius of near,
            // compared squared: radius 4 accepts a squared distance under 16.
            var until = Time.unscaledTime + 8f;
            while (Time.unscaledTime < until)
            {
                foreach (var crate in Crate.All)
                {
                    if (crate != null && crate.IsSpawned && !before.Contains(crate) &&
                        (crate.transform.position - near).sqrMagnitude < radius * radius)
                    {
                        found(crate);
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>Waits until a crate has stopped moving on this client for a second.</summary>
        IEnumerator WaitRest(Crate crate, float timeout)
        {
            // At rest means no 0.2 s sample moving more than 2 cm for a full second; any larger
            // move restarts that second. A despawned crate or the timeout sets _stepError.
            _stepError = null;
            var until = Time.unscaledTime + timeout;
            var last = crate.Identity.ToScope(crate.transform.position);
            var stillSince = Time.unscaledTime;
            while (Time.unscaledTime - stillSince < 1f)
            {
                if (crate == null || !crate.IsSpawned) { _stepError = "the crate vanished"; yield break; }
                if (Time.unscaledTime > until) { _stepError = $"still moving {timeout:0} s after letting go: {Where(crate.Identity)}"; yield break; }
                yield return new WaitForSeconds(0.2f);
                var now = crate.Identity.ToScope(crate.transform.position);
                if ((now - last).sqrMagnitude > 0.02f * 0.02f) stillSince = Time.unscaledTime;
                last = now;
            }
        }

        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }

        /// <summary>A crate's position in its ship's local frame, which moves with the hull.</summary>
        static Vector3 CrateLocal(ShipController ship, Crate crate)
        {
            var scope = crate.Identity.ToScope(crate.transform.position);
            return Quaternion.Inverse(ship.transform.rotation) * (scope - ship.Identity.ToScope(ship.transform.position));
        }

        IEnumerator RunCrates()
        {
            // Eight steps in CrateSteps order, each failing under its own name. The dispenser is
            // looked up every 0.5 s for up to 15 s.
            StartStep();
            var dispenser = CrateDispenser.Find("town");
            var until = Time.unscaledTime + 15f;
            while (dispenser == null && Time.unscaledTime < until) { yield return new WaitForSeconds(0.5f); dispenser = CrateDispenser.Find("town"); }
            if (dispenser == null) { Fail("dispense", "no crate dispenser loaded"); yield break; }
            var button = dispenser.Button(CrateSize.One);
            _pawn.RequestWarp(Absolute(button.StandPosition) + Vector3.up * 0.2f);
            yield return new WaitForSeconds(2f);
            yield return Face(button.transform.position);
            // A crate already on the drop spot would make the first press answer Blocked, so that
            // case is failed up front.
            if (dispenser.IsBlocked()) { Fail("dispense", "the drop spot was already taken"); yield break; }
            // Snapshot of every crate before pressing, so WaitNewCrate can tell the dispensed one
            // apart.
            var before = new HashSet<Crate>(Crate.All);
            yield return PressCrateButton(dispenser, CrateSize.One);
            if (_lastDispense != DispenseResult.Dispensed) { Fail("dispense", $"the press answered {(_lastDispense.HasValue ? _lastDispense.ToString() : "nothing")}, not Dispensed"); yield break; }
            Crate crate = null;
            yield return WaitNewCrate(before, dispenser.DropSpot.position, 4f, c => crate = c);
            if (crate == null) { Fail("dispense", "no new crate appeared near the drop spot"); yield break; }
            yield return new WaitForSeconds(1.5f);
            Pass("dispense", $"{crate.name}: {Where(crate.Identity)}");

            StartStep();
            // Still standing over the spot: a second press has to be refused, not spawn another crate.
            yield return new WaitForSeconds(2f);
            // The crate from the first press is still on the spot, so the same button has to
            // answer Blocked.
            yield return PressCrateButton(dispenser, CrateSize.One);
            if (_lastDispense != DispenseResult.Blocked) { Fail("dispense-blocked", $"a press with a crate on the spot answered {(_lastDispense.HasValue ? _lastDispense.ToString() : "nothing")}, not Blocked"); yield break; }
            Pass("dispense-blocked", "refused: drop spot blocked");

            StartStep();
            yield return Face(crate.transform.position);
            yield return Grab(crate, "grab");
            if (_stepError != null) { Fail("grab", _stepError); yield break; }
            Pass("grab", $"held at {_pawn.HeldDistance.Value:0.0} m: {Where(crate.Identity)}");

            StartStep();
            // Walk backwards away from it and see that it follows.
            var crateStart = crate.Identity.ToScope(crate.transform.position);
            // Backs away at 0.6 for 1.2 s with the yaw override cleared, so the pawn keeps its
            // heading. After 3 s the crate must have moved at least 1.5 m on the ground plane and
            // still be held.
            _pawn.WalkOverride = new Vector2(0, -0.6f);
            _pawn.WalkOverrideYaw = null;
            _pawn.WalkOverrideUntil = Time.unscaledTime + 1.2f;
            yield return new WaitForSeconds(3f);
            var crateNow = crate.Identity.ToScope(crate.transform.position);
            var drag = Vector3.Distance(Flat(crateStart), Flat(crateNow));
            if (drag < 1.5f) { Fail("carry", $"the crate moved only {drag:0.00} m while its holder backed away: {Where(crate.Identity)}"); yield break; }
            if (_pawn.HeldCrateNetId.Value != crate.NetId) { Fail("carry", "the hold was lost while carrying"); yield break; }
            Pass("carry", $"followed {drag:0.0} m, {crateNow.y - _pawn.Identity.ToScope(_pawn.transform.position).y:0.0} m above the holder's feet");

            StartStep();
            // Released, then WaitRest for up to 8 s; IsHeld must be false once the crate rests.
            _pawn.RequestTractorRelease();
            yield return WaitRest(crate, 8f);
            if (_stepError != null) { Fail("drop", _stepError); yield break; }
            if (crate.IsHeld) { Fail("drop", "the crate still names a holder after letting go"); yield break; }
            Pass("drop", $"at rest: {Where(crate.Identity)}");

            StartStep();
            var padButton = FindButton();
            if (padButton == null) { Fail("ship", $"no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(padButton);
            yield return Press(padButton, "call ship");
            ShipController ship = null;
            until = Time.unscaledTime + 25f;
            // Unlike Smoke, a missing or refused answer is not failed here; only the ship reaching
            // the pad within 25 s counts.
            while ((ship = OwnShip()) == null || !padButton.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Fail("ship", $"my ship never came to pad {PadId} (the press answered {(_lastResult.HasValue ? _lastResult.ToString() : "nothing")})"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1.5f);
            Pass("ship", $"{ship.name} on pad {PadId}: {Where(ship.Identity)}");

            StartStep();
            // Warped behind the tail at CrateBehindZ, 0.5 m up, in absolute coordinates. One 90 s
            // deadline covers every walk in this step.
            _pawn.RequestWarp(Absolute(ShipToScope(ship, new Vector3(0, 0.5f, CrateBehindZ))));
            yield return new WaitForSeconds(2f);
            // Walk up to the ramp from behind the ship and open it.
            var deadline = Time.unscaledTime + 90f;
            yield return WalkTo(ship, new Vector3(0, 0, RampUseZ), 0.3f, deadline);
            if (_stepError != null) { Fail("board", _stepError); yield break; }
            if (ship.Ramp == null) { Fail("board", "the ship has no ramp"); yield break; }
            if (!ship.Ramp.Active.Value)
            {
                // Same ramp aim as WalkAboard: 0.8 m above the ramp's transform and 1.6 m back
                // along ship-local z.
                var doorLocal = ship.transform.InverseTransformPoint(ship.Ramp.transform.position) + new Vector3(0, 0.8f, -1.6f);
                yield return UsePart(ship, doorLocal, "ramp", 8f, () => ship.Ramp.Active.Value);
                if (_stepError != null) { Fail("board", _stepError); yield break; }
            }
            yield return new WaitForSeconds(4.5f);
            yield return WalkTo(ship, new Vector3(0, 0, CrateBehindZ), 0.3f, deadline);
            if (_stepError != null) { Fail("board", _stepError); yield break; }
            // Faces the ship's origin before requesting a crate; the new crate is looked for
            // within 6 m of the pawn.
            yield return Face(ShipToScope(ship, new Vector3(0, 0, 0)));
            before = new HashSet<Crate>(Crate.All);
            _pawn.RequestCrate(CrateSize.Two);
            crate = null;
            yield return WaitNewCrate(before, _pawn.transform.position, 6f, c => crate = c);
            if (crate == null) { Fail("board", "the crate command gave no crate"); yield break; }
            yield return new WaitForSeconds(1.5f);
            yield return Face(crate.transform.position);
            yield return Grab(crate, "board");
            if (_stepError != null) { Fail("board", _stepError); yield break; }
            // Pulled in close, turned end on and held level.
            _pawn.RequestTractorTurn();
            _pawn.SetLookPitch(0);
            _pawn.SetTractorDistance(2.6f);
            yield return new WaitForSeconds(1.5f);
            var interior = ship.Interior;
            // Walks up the centre line to RampUseZ, -4.5 and -2.8, sharing the 90 s deadline.
            // Losing the hold at any waypoint fails the step, and the crate's position is added to
            // any walking error.
            foreach (var z in new[] { RampUseZ, -4.5f, -2.8f })
            {
                yield return WalkTo(ship, new Vector3(0, 0, z), 0.3f, deadline);
                if (_stepError != null) { Fail("board", $"{_stepError}; crate {Where(crate.Identity)}"); yield break; }
                if (_pawn.HeldCrateNetId.Value != crate.NetId) { Fail("board", $"lost the hold on the way up (at ship-local z {z}): crate {Where(crate.Identity)}"); yield break; }
            }
            // Pull it in and wait for it to cross into the ship's container past the ramp.
            _pawn.SetTractorDistance(2f);
            // Waits up to 6 s for the crate to join the ship's interior container and reach
            // ship-local z -2.9 or more. The two conditions are checked separately afterward so
            // the failure says which one was missed.
            var past = Time.unscaledTime + 6f;
            while ((crate.Identity.Container != interior || CrateLocal(ship, crate).z < -2.9f) && Time.unscaledTime < past)
                yield return new WaitForSeconds(0.2f);
            var local = CrateLocal(ship, crate);
            if (crate.Identity.Container != interior) { Fail("board", $"held at ship-local ({local.x:0.00}, {local.y:0.00}, {local.z:0.00}) but not in the ship's container: {Where(crate.Identity)}"); yield break; }
            if (local.z < -2.9f) { Fail("board", $"the crate never got past the ramp: held at ship-local ({local.x:0.00}, {local.y:0.00}, {local.z:0.00}), holder at {PawnLocal(ship)}"); yield break; }
            Pass("board", $"the crate crossed into the hold while held: ship-local ({local.x:0.00}, {local.y:0.00}, {local.z:0.00}), {Where(crate.Identity)}");

            StartStep();
            _pawn.RequestTractorRelease();
            // At rest, the crate must be both in the interior container and inside the
            // Starhopper's interior box.
            yield return WaitRest(crate, 10f);
            if (_stepError != null) { Fail("stow", _stepError); yield break; }
            local = CrateLocal(ship, crate);
            if (crate.Identity.Container != interior) { Fail("stow", $"let go in the hold, it came to rest outside the ship's container: ship-local {local}, {Where(crate.Identity)}"); yield break; }
            if (!SmokeReport.StarhopperInterior.Contains(local)) { Fail("stow", $"at rest outside the hull: ship-local {local}"); yield break; }
            Pass("stow", $"at rest in the hold at ship-local ({local.x:0.00}, {local.y:0.00}, {local.z:0.00})");

            // Puts the multitool back to the weapon mode after the tractor steps.
            _pawn.SelectTool(MultitoolMode.Weapon);
            Emit(_report.Result());
        }

        // --- Cargo grids --------------------------------------------------------

        IEnumerator CargoChecker()
        {
            // Checks two checkpoints in order, ship then ground; each waits up to 1200 s for the
            // cargo bot's flag.
            _report = new SmokeReport(CheckerSteps);
            var button = FindButton();
            if (button != null) yield return GoToButton(button);
            foreach (var checkpoint in new[] { "ship", "ground" })
            {
                var step = "checker-" + checkpoint;
                StartStep();
                yield return WaitSignal("cargo." + checkpoint, 1200f);
                if (!_signalled) { Fail(step, $"the cargo bot never reached its {checkpoint} checkpoint"); yield break; }
                // WriteContents writes this file before it raises the flag, so the file exists
                // once the flag does.
                var shared = Path.Combine(SyncDir, "cargo." + checkpoint + ".contents");
                string[] expected;
                // Empty lines are dropped and the rest sorted with the same ordering ContentsLines
                // uses, so two equal sets compare equal line by line.
                try { expected = File.ReadAllLines(shared).Where(line => line.Length > 0).OrderBy(line => line).ToArray(); }
                catch (Exception e) { Fail(step, $"cannot read {shared}: {e.Message}"); yield break; }
                // Give what this client sees a moment to catch up before comparing.
                string[] seen = null;
                var until = Time.unscaledTime + 30f;
                while (Time.unscaledTime < until)
                {
                    // Re-reads this client's snapped crates every 0.5 s for up to 30 s until they
                    // match.
                    seen = ContentsLines().ToArray();
                    if (seen.SequenceEqual(expected)) break;
                    yield return new WaitForSeconds(0.5f);
                }
                // Raised before the verdict, so the cargo bot's optional wait ends whether this
                // checkpoint passed or not.
                Signal("cargo." + checkpoint + ".checked");
                if (!seen.SequenceEqual(expected))
                {
                    Fail(step, "expected [" + string.Join(" | ", expected) + "], see [" + string.Join(" | ", seen) + "]");
                    yield break;
                }
                Pass(step, $"{seen.Length} snapped crates, the same: {string.Join(" | ", seen)}");
            }
            Emit(_report.Result());
        }

        /// <summary>What a flight profile leg asked for, for the log.</summary>
        static string Describe(ShipController.PilotInput input)
        {
            // Each axis is printed rounded to a whole number, so the ±1 and 0 inputs of the cargo
            // profile print exactly.
            if (!input.Any) return "no input";
            return $"throttle {input.Throttle:0} strafe {input.Strafe:0} lift {input.Lift:0} pitch {input.Pitch:0} yaw {input.Yaw:0} roll {input.Roll:0}";
        }

        static List<Crate> SnappedCrates()
        {
            return Crate.All.Where(c => c != null && c.IsSpawned && c.IsSnapped).ToList();
        }

        /// <summary>One line per snapped crate, sorted, in the shape the check is made of.</summary>
        static IEnumerable<string> ContentsLines()
        {
            // One line per spawned, snapped crate: its name, grid id and origin cell, sorted so
            // the order does not depend on Crate.All.
            return SnappedCrates().Select(c => $"{c.name} grid={c.SnapGridId.Value} cell={c.SnapPlacement.Origin}")
                                  .OrderBy(line => line);
        }

        static void WriteContents(string checkpoint)
        {
            // Each line is logged and written to cargo.<checkpoint>.contents in SyncDir, and only
            // then is the flag raised, so a checker that sees the flag finds the file. A write
            // failure is logged and the flag is still raised.
            var lines = ContentsLines().ToArray();
            foreach (var line in lines) Log("contents " + checkpoint + ": " + line);
            try { File.WriteAllLines(Path.Combine(SyncDir, "cargo." + checkpoint + ".contents"), lines); }
            catch (Exception e) { Log("cannot write the " + checkpoint + " contents: " + e.Message); }
            Signal("cargo." + checkpoint);
        }

        static bool IsSnappedAt(Crate crate, string gridId, Vector3Int cell)
        {
            // A crate counts only when it is spawned, snapped, on that grid id and at that exact
            // origin cell; a crate on the right grid one cell over does not.
            return crate != null && crate.IsSpawned && crate.IsSnapped && crate.SnapGridId.Value == gridId && crate.SnapPlacement.Origin == cell;
        }

        static string SnapText(Crate crate)
        {
            if (crate == null || !crate.IsSpawned) return "gone";
            // A loose crate's text says whether it still names a grid without being attached to
            // it.
            return crate.IsSnapped ? $"snapped to {crate.SnapGridId.Value} at {crate.SnapPlacement}"
                                   : $"loose ({(string.IsNullOrEmpty(crate.SnapGridId.Value) ? "no grid" : "names " + crate.SnapGridId.Value + " but not attached")})";
        }

        static string GridLocalText(CargoGrid grid, Crate crate)
        {
            var local = grid.ScopeToGrid(CrateScope(crate));
            return $"({local.x:0.00}, {local.y:0.00}, {local.z:0.00})";
        }

        static Vector3 CrateScope(Crate crate) { return crate.Identity.ToScope(crate.transform.position); }

        static Quaternion CrateLocalRotation(ShipController ship, Crate crate)
        {
            return Quaternion.Inverse(ship.transform.rotation) * crate.transform.rotation;
        }

        static Vector3 ShipLocalOf(ShipController ship, Vector3 scope)
        {
            return Quaternion.Inverse(ship.transform.rotation) * (scope - ship.Identity.ToScope(ship.transform.position));
        }

        /// <summary>Moves the pawn to a ship-local spot.</summary>
        IEnumerator WarpShip(ShipController ship, Vector3 local)
        {
            // Ship-local to scope through the ship's current pose, then to absolute for the warp,
            // followed by 1.5 s for the move to show.
            _pawn.RequestWarp(Absolute(ShipToScope(ship, local)));
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>Moves the pawn to a grid-local spot, a little above it.</summary>
        IEnumerator WarpGrid(CargoGrid grid, Vector3 local)
        {
            _pawn.RequestWarp(Absolute(grid.GridToScope(local)) + Vector3.up * 0.2f);
            yield return new WaitForSeconds(1.5f);
        }

        IEnumerator Cargo()
        {
            // Same handlers as Crates, removed in finally, which also ends any flight override
            // RunCargo left running, for example after a Fail mid-flight.
            PlayerController.DispenseResultReceived += OnDispenseResult;
            PlayerController.TractorRefused += OnTractorRefused;
            _report = new SmokeReport(CargoSteps);
            // Reads tellatia-cargo-wait as whole seconds; a missing or unreadable value gives
            // zero.
            _cargoWait = int.TryParse(CommandLine.Get("tellatia-cargo-wait", "0"), out var wait) ? wait : 0;
            try { yield return RunCargo(); }
            finally
            {
                PlayerController.DispenseResultReceived -= OnDispenseResult;
                PlayerController.TractorRefused -= OnTractorRefused;
                _pawn.FlightOverrideUntil = -1;
            }
        }

        IEnumerator RunCargo()
        {
            StartStep();
            var dispenser = CrateDispenser.Find("town");
            CargoGrid ground = null;
            var until = Time.unscaledTime + 20f;
            // Because of short-circuiting, the ground grid is only looked up once the dispenser
            // has been found; both must be there within 20 s.
            while ((dispenser == null || (ground = CargoGrid.Find(GroundGridId)) == null) && Time.unscaledTime < until)
            {
                yield return new WaitForSeconds(0.5f);
                dispenser = CrateDispenser.Find("town");
            }
            if (dispenser == null || ground == null) { Fail("dispense", $"not loaded: dispenser {dispenser != null}, ground grid {ground != null}"); yield break; }
            var button = dispenser.Button(CrateSize.One);
            var crates = new List<Crate>();
            // Two dispenses, each placed on the ground grid at cell (3, i, 3): the first on layer
            // 0, the second on layer 1 on top of it.
            for (var i = 0; i < 2; i++)
            {
                _pawn.RequestWarp(Absolute(button.StandPosition) + Vector3.up * 0.2f);
                yield return new WaitForSeconds(1.5f);
                yield return Face(button.transform.position);
                if (dispenser.IsBlocked()) { Fail("dispense", "the drop spot is taken"); yield break; }
                var before = new HashSet<Crate>(Crate.All);
                // Waits the dispenser's CooldownSeconds plus 0.2 s before each press, the first
                // one included.
                yield return new WaitForSeconds(dispenser.CooldownSeconds + 0.2f);
                yield return PressCrateButton(dispenser, CrateSize.One);
                if (_lastDispense != DispenseResult.Dispensed) { Fail("dispense", $"press {i + 1} answered {(_lastDispense.HasValue ? _lastDispense.ToString() : "nothing")}"); yield break; }
                Crate got = null;
                yield return WaitNewCrate(before, dispenser.DropSpot.position, 4f, c => got = c);
                if (got == null) { Fail("dispense", "no crate appeared on the drop spot"); yield break; }
                crates.Add(got);
                yield return new WaitForSeconds(1f);
                // Places from YardStandGrid. PlaceOnGrid grabs the crate, holds it 1.1 m over the
                // cell and lets go.
                yield return WarpGrid(ground, YardStandGrid);
                yield return PlaceOnGrid(got, ground, new Vector3Int(3, i, 3), 1.1f, $"dispense {i + 1}");
                if (_stepError != null) { Fail("dispense", _stepError); yield break; }
            }
            Pass("dispense", $"two presses, two crates: {crates[0].name} and {crates[1].name}");
            var first = crates[0];
            var second = crates[1];

            StartStep();
            if (!IsSnappedAt(first, GroundGridId, new Vector3Int(3, 0, 3))) { Fail("ground-snap", $"{first.name}: {SnapText(first)}"); yield break; }
            Pass("ground-snap", $"{first.name}: {SnapText(first)}");

            StartStep();
            if (!IsSnappedAt(second, GroundGridId, new Vector3Int(3, 1, 3))) { Fail("ground-stack", $"{second.name}: {SnapText(second)}"); yield break; }
            Pass("ground-stack", $"{second.name}: {SnapText(second)}");

            StartStep();
            yield return Face(CrateScope(first));
            // Grabbing the bottom crate must unsnap both it and the crate resting on it.
            yield return Grab(first, "ground-unsnap");
            if (_stepError != null) { Fail("ground-unsnap", _stepError); yield break; }
            if (first.IsSnapped) { Fail("ground-unsnap", "held but still snapped: " + SnapText(first)); yield break; }
            if (second.IsSnapped) { Fail("ground-unsnap", "the crate on top is still snapped: " + SnapText(second)); yield break; }
            // Placed at (3, 0, 2), one cell over, without a second grab since it is still held.
            // The top crate meanwhile has to fall, come to rest and stay loose.
            yield return PlaceOnGrid(first, ground, new Vector3Int(3, 0, 2), 1.1f, "ground-unsnap", false);
            if (_stepError != null) { Fail("ground-unsnap", _stepError); yield break; }
            yield return WaitRest(second, 10f);
            if (_stepError != null) { Fail("ground-unsnap", "the freed crate: " + _stepError); yield break; }
            if (second.IsSnapped) { Fail("ground-unsnap", "the freed crate snapped again by itself: " + SnapText(second)); yield break; }
            Pass("ground-unsnap", $"both freed; {second.name} fell and is loose at {GridLocalText(ground, second)}; {first.name} {SnapText(first)}");

            StartStep();
            yield return Face(CrateScope(second));
            // Grabs the loose crate and stacks it at (3, 1, 2), on top of the first crate's new
            // cell.
            yield return PlaceOnGrid(second, ground, new Vector3Int(3, 1, 2), 1.1f, "ground-restack");
            if (_stepError != null) { Fail("ground-restack", _stepError); yield break; }
            if (!IsSnappedAt(first, GroundGridId, new Vector3Int(3, 0, 2)) || !IsSnappedAt(second, GroundGridId, new Vector3Int(3, 1, 2)))
            {
                Fail("ground-restack", $"{first.name}: {SnapText(first)}; {second.name}: {SnapText(second)}");
                yield break;
            }
            Pass("ground-restack", $"{first.name}: {SnapText(first)}; {second.name}: {SnapText(second)}");
            _pawn.SelectTool(MultitoolMode.Weapon);

            StartStep();
            var padButton = FindButton();
            if (padButton == null) { Fail("ship", $"no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(padButton);
            yield return Press(padButton, "call ship");
            ShipController ship = null;
            until = Time.unscaledTime + 25f;
            while ((ship = OwnShip()) == null || !padButton.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Fail("ship", $"my ship never came to pad {PadId} (the press answered {Answer()})"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1.5f);
            // The ship's cargo grid is the first CargoGrid among its children; a null GridId
            // counts as not ready.
            var shipGrid = ship.GetComponentInChildren<CargoGrid>();
            if (shipGrid == null || shipGrid.GridId == null) { Fail("ship", $"{ship.name} has no ready cargo grid (hull id '{ship.HullId.Value}')"); yield break; }
            var shipGridId = shipGrid.GridId;
            Pass("ship", $"{ship.name} on pad {PadId}, grid {shipGridId}: {Where(ship.Identity)}");

            var snapped = new List<Crate>();
            for (var i = 0; i < 2; i++)
            {
                // Two rounds: the first snaps a crate at (0, 0, 2) and the second stacks one at
                // (0, 1, 2), held 0.35 m above instead of 0.9 m.
                var step = i == 0 ? "ship-snap" : "ship-stack";
                StartStep();
                yield return WarpShip(ship, LoadStandLocal);
                // Faces a point at ship-local z -3 in line with the stand before requesting the
                // crate. The crate is looked for within 5 m of the pawn and must start in the
                // hold.
                yield return Face(ShipToScope(ship, new Vector3(LoadStandLocal.x, 0, -3f)));
                Crate crate = null;
                var before = new HashSet<Crate>(Crate.All);
                _pawn.RequestCrate(CrateSize.One);
                yield return WaitNewCrate(before, _pawn.transform.position, 5f, c => crate = c);
                if (crate == null) { Fail(step, "the crate command gave no crate"); yield break; }
                yield return new WaitForSeconds(1.5f);
                if (crate.Identity.Container != ship.Interior) { Fail(step, "the crate is not in the hold: " + Where(crate.Identity)); yield break; }
                yield return Face(CrateScope(crate));
                yield return PlaceOnGrid(crate, shipGrid, new Vector3Int(0, i, 2), i == 0 ? 0.9f : 0.35f, step);
                if (_stepError != null) { Fail(step, _stepError); yield break; }
                if (!IsSnappedAt(crate, shipGridId, new Vector3Int(0, i, 2))) { Fail(step, $"{crate.name}: {SnapText(crate)}"); yield break; }
                if (crate.Identity.Container != ship.Interior) { Fail(step, "snapped, but not in the ship's container: " + Where(crate.Identity)); yield break; }
                snapped.Add(crate);
                var local = CrateLocal(ship, crate);
                Pass(step, $"{crate.name}: {SnapText(crate)}, ship-local ({local.x:0.00}, {local.y:0.00}, {local.z:0.00})");
            }

            StartStep();
            yield return WarpShip(ship, LooseStandLocal);
            yield return Face(ShipToScope(ship, new Vector3(0, -0.2f, 0)));
            Crate loose = null;
            var beforeLoose = new HashSet<Crate>(Crate.All);
            _pawn.RequestCrate(CrateSize.One);
            yield return WaitNewCrate(beforeLoose, _pawn.transform.position, 5f, c => loose = c);
            if (loose == null) { Fail("loose", "the crate command gave no crate"); yield break; }
            yield return new WaitForSeconds(1.5f);
            yield return Face(CrateScope(loose));
            yield return Grab(loose, "loose");
            if (_stepError != null) { Fail("loose", _stepError); yield break; }
            // Only logged: a ghost showing while the crate is held in the corridor does not fail
            // the step.
            if (CargoGridView.GhostShown) Log("loose: a snap ghost is showing in the corridor (unexpected)");
            // Let go straight away, not over a grid cell. The crate has to come to rest unsnapped
            // and still inside the hold.
            _pawn.RequestTractorRelease();
            yield return WaitRest(loose, 10f);
            if (_stepError != null) { Fail("loose", _stepError); yield break; }
            if (loose.IsSnapped) { Fail("loose", "it snapped: " + SnapText(loose)); yield break; }
            if (loose.Identity.Container != ship.Interior) { Fail("loose", "not in the hold: " + Where(loose.Identity)); yield break; }
            _pawn.SelectTool(MultitoolMode.Weapon);
            var at = CrateLocal(ship, loose);
            Pass("loose", $"{loose.name} loose at ship-local ({at.x:0.00}, {at.y:0.00}, {at.z:0.00})");
            // Ship-local position and rotation of each snapped crate before the flight, for
            // CheckCargoAboard's 3 cm and 2 degree limits.
            var poses = new Dictionary<Crate, (Vector3 local, Quaternion rot)>();
            foreach (var held in snapped) poses[held] = (CrateLocal(ship, held), CrateLocalRotation(ship, held));

            StartStep();
            yield return WarpShip(ship, CockpitStandLocal);
            yield return UsePart(ship, PilotSeatLocal, "pilot seat", 10f, () => _pawn.IsPiloting);
            if (_stepError != null) { Fail("fly", _stepError); yield break; }
            // Closes an open ramp from the seat and waits up to 5 s for it to close, then 4.5 s
            // more, before the flight.
            if (ship.Ramp != null && ship.Ramp.Active.Value)
            {
                _pawn.RequestToggleRamp();
                until = Time.unscaledTime + 5f;
                while (ship.Ramp.Active.Value && Time.unscaledTime < until) yield return new WaitForSeconds(0.1f);
                yield return new WaitForSeconds(4.5f);
            }
            // Eight legs, 24.5 s in all, ending with 5 s of no input; the ship must not be landed
            // at the end.
            var profile = new (ShipController.PilotInput input, float seconds)[]
            {
                (new ShipController.PilotInput { Lift = 1f }, 5f),
                (new ShipController.PilotInput { Throttle = 1f }, 4f),
                (new ShipController.PilotInput { Throttle = 1f, Yaw = 1f, Roll = 1f }, 2.5f),
                (new ShipController.PilotInput { Throttle = -1f }, 3f),
                (new ShipController.PilotInput { Strafe = 1f, Pitch = 1f, Lift = 1f }, 1.5f),
                (new ShipController.PilotInput { Strafe = -1f, Pitch = -1f }, 1.5f),
                (new ShipController.PilotInput { Throttle = 1f, Yaw = -1f, Roll = -1f }, 2f),
                (new ShipController.PilotInput(), 5f),
            };
            var topSpeed = 0f;
            // Each leg sets its own override and samples top speed every 0.1 s, and is cut short
            // if the ship goes or the seat is lost. The loop then stops, and the checks below
            // report which of these happened.
            foreach (var (input, seconds) in profile)
            {
                _pawn.FlightOverride = input;
                _pawn.FlightOverrideUntil = Time.unscaledTime + seconds;
                var end = Time.unscaledTime + seconds;
                while (Time.unscaledTime < end)
                {
                    if (ship == null || !_pawn.IsPiloting) break;
                    topSpeed = Mathf.Max(topSpeed, ship.Speed);
                    yield return new WaitForSeconds(0.1f);
                }
                if (ship == null || !_pawn.IsPiloting) break;
                Log($"fly: after {seconds:0.0} s of {Describe(input)}: altitude {ship.Altitude:0.0} m, speed {ship.Speed:0.0} m/s, landed {ship.Landed.Value}");
            }
            if (ship == null) { Fail("fly", "my ship left this client's view in flight"); yield break; }
            if (!_pawn.IsPiloting) { Fail("fly", "thrown out of the pilot seat: " + Where(_pawn.Identity)); yield break; }
            if (ship.Landed.Value) { Fail("fly", "still landed after the profile"); yield break; }
            Pass("fly", $"top speed {topSpeed:0.0} m/s, now {Where(ship.Identity)}");

            StartStep();
            // The gear is lowered if it is up, then full down lift is renewed every 0.1 s for up
            // to 45 s until Landed.
            if (!ship.GearDown.Value) _pawn.RequestToggleGear();
            var startAltitude = ship.Altitude;
            until = Time.unscaledTime + 45f;
            _pawn.FlightOverride = new ShipController.PilotInput { Lift = -1f };
            while (ship != null && !ship.Landed.Value && Time.unscaledTime < until)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                yield return new WaitForSeconds(0.1f);
            }
            _pawn.FlightOverrideUntil = -1f;
            if (ship == null) { Fail("land", "my ship left this client's view"); yield break; }
            if (!ship.Landed.Value) { Fail("land", $"not landed after 45 s from {startAltitude:0.0} m: altitude {ship.Altitude:0.0} m, {Where(ship.Identity)}"); yield break; }
            yield return new WaitForSeconds(3f);
            Pass("land", $"from {startAltitude:0.0} m: {Where(ship.Identity)}");

            StartStep();
            // Checks the snapped crates against cells (0, i, 2) in list order, so snapped[0] has
            // to be the bottom crate.
            var problem = CheckCargoAboard(ship, shipGridId, snapped, poses, loose);
            if (problem != null) { Fail("cargo-held", problem); yield break; }
            at = CrateLocal(ship, loose);
            Pass("cargo-held", $"both snapped crates unmoved (within 3 cm, 2 degrees), the loose one in the hold at ship-local ({at.x:0.00}, {at.y:0.00}, {at.z:0.00})");

            StartStep();
            _pawn.RequestStand();
            until = Time.unscaledTime + 10f;
            while (_pawn.IsSeated && Time.unscaledTime < until) yield return new WaitForSeconds(0.1f);
            yield return new WaitForSeconds(1f);
            // Storing is judged by OwnShip finding nothing within 20 s; how many of the three
            // crates stay visible is only reported.
            _pawn.RequestScrapShip();
            until = Time.unscaledTime + 20f;
            while (OwnShip() != null && Time.unscaledTime < until) yield return new WaitForSeconds(0.5f);
            if (OwnShip() != null) { Fail("store", "my ship was never stored"); yield break; }
            var visible = Crate.All.Count(c => c != null && c.IsSpawned && (snapped.Contains(c) || c == loose));
            Pass("store", $"stored; {visible} of its 3 crates still visible here");
            yield return new WaitForSeconds(3f);

            StartStep();
            // FindButton may be null here. GoToButton then falls back to the stand spot recorded
            // earlier, and the button is looked up again after the warp.
            padButton = FindButton();
            yield return GoToButton(padButton);
            padButton = FindButton();
            if (padButton == null) { Fail("restore", $"no button for pad {PadId} loaded"); yield break; }
            // Up to four presses, 4 s apart, stopping at the first Recalled.
            for (var i = 0; i < 4; i++)
            {
                yield return Press(padButton, "recall from storage");
                if (_lastResult == PadResult.Recalled) break;
                yield return new WaitForSeconds(4f);
            }
            if (_lastResult != PadResult.Recalled) { Fail("restore", $"the press answered {Answer()}, not Recalled"); yield break; }
            until = Time.unscaledTime + 25f;
            while ((ship = OwnShip()) == null || !padButton.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Fail("restore", "my ship never came back to the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            List<Crate> aboard = null;
            until = Time.unscaledTime + 20f;
            // Up to 20 s for at least three crates in the interior with two of them snapped, then
            // 2 s to settle before requiring exactly three.
            while (Time.unscaledTime < until)
            {
                aboard = Crate.All.Where(c => c != null && c.IsSpawned && c.Identity.Container == ship.Interior).ToList();
                if (aboard.Count >= 3 && aboard.Count(c => c.IsSnapped) >= 2) break;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);
            aboard = Crate.All.Where(c => c != null && c.IsSpawned && c.Identity.Container == ship.Interior).ToList();
            if (aboard.Count != 3)
            {
                Fail("restore", $"{aboard.Count} crates aboard after the restore, not 3: {string.Join("; ", aboard.Select(c => c.name + " " + SnapText(c)))}");
                yield break;
            }
            // Crates are matched by cell rather than by object, and the poses recorded before
            // storing are carried over: the crate now at (0, 0, 2) takes snapped[0]'s pose, and
            // the one at (0, 1, 2) takes snapped[1]'s.
            var bottom = aboard.FirstOrDefault(c => IsSnappedAt(c, shipGridId, new Vector3Int(0, 0, 2)));
            var top = aboard.FirstOrDefault(c => IsSnappedAt(c, shipGridId, new Vector3Int(0, 1, 2)));
            loose = aboard.FirstOrDefault(c => !c.IsSnapped);
            if (bottom == null || top == null || loose == null)
            {
                Fail("restore", "not as stored: " + string.Join("; ", aboard.Select(c => c.name + " " + SnapText(c))));
                yield break;
            }
            var restoredPoses = new Dictionary<Crate, (Vector3 local, Quaternion rot)> { [bottom] = poses[snapped[0]], [top] = poses[snapped[1]] };
            snapped = new List<Crate> { bottom, top };
            problem = CheckCargoAboard(ship, shipGridId, snapped, restoredPoses, loose);
            if (problem != null) { Fail("restore", problem); yield break; }
            Pass("restore", $"{ship.name} back on pad {PadId} with its 3 crates, the snapped ones where they were: {string.Join("; ", snapped.Select(c => SnapText(c)))}");

            StartStep();
            WriteContents("ship");
            if (_cargoWait > 0)
            {
                // Only when tellatia-cargo-wait is set; the checkpoint passes whether the checker
                // answers or not.
                yield return WaitSignal("cargo.ship.checked", _cargoWait);
                Log("checker " + (_signalled ? "checked" : "did not check") + " the ship checkpoint");
            }
            Pass("checkpoint-ship", $"{SnappedCrates().Count} snapped crates written");

            StartStep();
            ground = CargoGrid.Find(GroundGridId);
            if (ground == null) { Fail("unload", "the ground grid is not loaded here"); yield break; }
            // Warped inside by the ramp. A closed ramp is used from there and has 5 s to open,
            // then 4.5 s to come down.
            yield return WarpShip(ship, RampInsideLocal);
            if (ship.Ramp != null && !ship.Ramp.Active.Value)
            {
                _pawn.RequestInteract(ship.Ramp);
                until = Time.unscaledTime + 5f;
                while (!ship.Ramp.Active.Value && Time.unscaledTime < until) yield return new WaitForSeconds(0.1f);
                if (!ship.Ramp.Active.Value) { Fail("unload", "the ramp would not open from inside"); yield break; }
                yield return new WaitForSeconds(4.5f);
            }
            // Unloaded top first, then bottom, then the loose crate, onto ground cells (0, 0, 0),
            // (1, 0, 0) and (2, 0, 0) in that order.
            var order = new[] { top, bottom, loose };
            for (var i = 0; i < order.Length; i++)
            {
                var crate = order[i];
                var cell = new Vector3Int(i, 0, 0);
                yield return Unload(ship, crate, ground, cell);
                if (_stepError != null) { Fail("unload", $"crate {i + 1} ({crate.name}): {_stepError}"); yield break; }
                if (!IsSnappedAt(crate, GroundGridId, cell)) { Fail("unload", $"crate {i + 1} ({crate.name}): {SnapText(crate)}"); yield break; }
                Log("unloaded " + crate.name + ": " + SnapText(crate));
            }
            _pawn.SelectTool(MultitoolMode.Weapon);
            Pass("unload", string.Join("; ", order.Select(c => c.name + " " + SnapText(c))));

            StartStep();
            yield return new WaitForSeconds(2f);
            WriteContents("ground");
            Pass("checkpoint-ground", $"{SnappedCrates().Count} snapped crates written");
            Emit(_report.Result());
        }

        /// <summary>Picks up a crate with the tractor beam and drops it on a grid-local spot to snap it there.</summary>
        IEnumerator PlaceOnGrid(Crate crate, CargoGrid grid, Vector3Int cell, float above, string step, bool grab = true)
        {
            // grab false is for a crate already held, as in ground-unsnap and Unload; the step's
            // own error resets here either way.
            _stepError = null;
            if (grab)
            {
                yield return Face(CrateScope(crate));
                yield return Grab(crate, step);
                if (_stepError != null) yield break;
            }
            // Centred over the footprint's centre, so a two cell crate hangs between two cells.
            var layout = grid.Layout;
            // Centre of the footprint at rotation 0, raised by above in grid-local terms and then
            // converted to scope for Face.
            var under = layout.CentreOf(new GridPlacement(cell, crate.Cells, 0));
            var target = grid.GridToScope(under + Vector3.up * above);
            yield return Face(target);
            // Bring the crate in to the target's distance before letting go.
            _pawn.SetTractorDistance(Vector3.Distance(_pawn.Identity.ToScope(_pawn.EyePosition), target));
            // 1.8 s for the crate to reach the new distance before the ghost is read.
            yield return new WaitForSeconds(1.8f);
            // Ghost state is read from CargoGridView before the release. It is logged, and a snap
            // with no ghost is only noted.
            var ghost = CargoGridView.GhostShown;
            var ghostAt = ghost ? CargoGridView.GhostPlan.Placement.ToString() : "none";
            Log($"{step}: holding {crate.name} over {grid.GridId} cell {cell}, ghost {ghostAt}");
            _pawn.RequestTractorRelease();
            // Up to 5 s for IsSnapped, polled every 0.1 s, then 0.5 s more before the final check.
            var until = Time.unscaledTime + 5f;
            while (!crate.IsSnapped && Time.unscaledTime < until) yield return new WaitForSeconds(0.1f);
            yield return new WaitForSeconds(0.5f);
            if (!crate.IsSnapped)
            {
                _stepError = $"let go over {grid.GridId} cell {cell} (ghost {ghostAt}), it did not snap: " +
                             $"{Where(crate.Identity)}, at grid-local {GridLocalText(grid, crate)}";
                yield break;
            }
            if (!ghost) Log($"{step}: it snapped, but no ghost was showing before the release");
        }

        /// <summary>
        /// Snapped crates still attached where they were and in the ship's container, their transforms barely moved
        /// (3 cm, 2 degrees), and the loose crate still in the hold. Null if all holds, else what went wrong.
        /// </summary>
        static string CheckCargoAboard(ShipController ship, string gridId, List<Crate> snapped, Dictionary<Crate, (Vector3 local, Quaternion rot)> poses, Crate loose)
        {
            // Returns the first problem found, in this order: a snapped crate gone, off its cell,
            // out of the container, or moved; then the loose crate gone, out of the container, or
            // outside the hull box. A crate shifted 0.04 m fails even with no turn.
            for (var i = 0; i < snapped.Count; i++)
            {
                var crate = snapped[i];
                if (crate == null || !crate.IsSpawned) return $"snapped crate {i + 1} is gone";
                if (!IsSnappedAt(crate, gridId, new Vector3Int(0, i, 2)))
                    return $"{crate.name} is no longer snapped where it was: {SnapText(crate)}";
                if (crate.Identity.Container != ship.Interior)
                    return $"{crate.name} left the ship's container: {Where(crate.Identity)}";
                var local = CrateLocal(ship, crate);
                // poses must hold an entry for every crate in snapped; both callers build it from
                // the same crates.
                var moved = Vector3.Distance(local, poses[crate].local);
                var turned = Quaternion.Angle(CrateLocalRotation(ship, crate), poses[crate].rot);
                if (moved > 0.03f || turned > 2f)
                    return $"{crate.name} moved {moved:0.000} m and turned {turned:0.0} degrees in the ship: now ship-local {local}";
            }
            if (loose == null || !loose.IsSpawned) return "the loose crate is gone";
            if (loose.Identity.Container != ship.Interior) return $"the loose crate left the ship's container: {Where(loose.Identity)}";
            var at = CrateLocal(ship, loose);
            if (!SmokeReport.StarhopperInterior.Contains(at)) return $"the loose crate is outside the hull: ship-local {at}";
            return null;
        }

        /// <summary>Carries a crate from the hold down the ramp and out to the rim of the ground grid, then snaps it on a cell.</summary>
        IEnumerator Unload(ShipController ship, Crate crate, CargoGrid ground, Vector3Int cell)
        {
            _stepError = null;
            var heldAt = CrateLocal(ship, crate);
            // Stand a little aft of the crate to grab it.
            var onRamp = Mathf.Min(heldAt.z + 2.2f, 3.9f);
            // The stand's z is the crate's ship-local z plus 2.2, capped at 3.9; x is clamped to
            // -0.45..0; height is -0.55 when that z is above 0.75, else -0.9. A crate at z 2.0
            // gives z 3.9 and height -0.55; a crate at z -2.0 gives z 0.2 and height -0.9.
            var stand = new Vector3(Mathf.Clamp(heldAt.x, -0.45f, 0f), onRamp > 0.75f ? -0.55f : -0.9f, onRamp);
            yield return WarpShip(ship, stand);
            yield return Face(CrateScope(crate));
            yield return Grab(crate, "unload");
            if (_stepError != null) yield break;
            // The grab must also unsnap the crate from the ship's grid.
            if (crate.IsSnapped) { _stepError = $"held but still snapped: {SnapText(crate)}"; yield break; }
            _pawn.SetTractorDistance(2f);
            _pawn.SetLookPitch(0);
            // Look aft along the hull before walking out.
            yield return Face(ShipToScope(ship, new Vector3(0, stand.y + 1.6f, -8f)));
            yield return new WaitForSeconds(1);
            var deadline = Time.unscaledTime + 60f;
            // Walk out down the ramp to a spot at the grid's rim level with the cell.
            var rim = new Vector3(0f, 0f, -2.2f);
            var wayIn = new Vector3(0f, 0f, -4.6f);
            var onTheRamp = new Vector3(0f, 0f, RampUseZ);
            var layout = ground.Layout;
            var cellCentre = layout.CentreOf(new GridPlacement(cell, crate.Cells, 0));
            // The rim spot is level with the cell centre's grid x at RimHeightGrid and
            // RimDepthGrid, converted to scope and then to ship-local so WalkTo can use it.
            var rimWorld = ground.GridToScope(new Vector3(cellCentre.x, RimHeightGrid, RimDepthGrid));
            var over = ShipLocalOf(ship, rimWorld);
            // Five legs: z -2.2 in the hold, z -4.6, the ramp at RampUseZ, a point halfway between
            // the ramp and the rim spot, and the rim spot itself. The hold is checked after each
            // leg.
            var waypoints = new[] { rim, wayIn, onTheRamp, new Vector3(over.x * 0.5f, 0f, (over.z + RampUseZ) * 0.5f), over };
            foreach (var wp in waypoints)
            {
                yield return WalkTo(ship, wp, 0.3f, deadline);
                if (_stepError != null) { _stepError += $"; crate {Where(crate.Identity)}"; yield break; }
                if (_pawn.HeldCrateNetId.Value != crate.NetId) { _stepError = $"lost the hold walking to ship-local {wp}: crate {Where(crate.Identity)}"; yield break; }
            }
            // Hold the crate over the cell and let go.
            var heldOver = ground.GridToScope(cellCentre + Vector3.up * 1.4f);
            // Distance from the eye to a point 1.4 m above the cell centre, set as the tractor
            // distance; PlaceOnGrid later sets it again for the same point.
            var dist = Vector3.Distance(_pawn.Identity.ToScope(_pawn.EyePosition), heldOver);
            Log($"unload: at the rim, {dist:0.0} m from the spot over cell {cell}");
            _pawn.SetLookPitch(0);
            _pawn.SetTractorDistance(dist);
            yield return new WaitForSeconds(1.5f);
            yield return PlaceOnGrid(crate, ground, cell, 1.4f, "unload", false);
        }

        // --- Ship pads ------------------------------------------------------------

        IEnumerator PadLoop()
        {
            // Calls a ship, waits 8 s and sits from the seat's exit spot. It climbs for 3 s, flies
            // 14 s at full throttle while logging the first change of owning worker, hovers for 4
            // s, stands, then goes back to the button and recalls the ship. Failures are logged
            // lines only.
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            yield return Press(button, "first press");

            var until = Time.unscaledTime + 20f;
            ShipController ship;
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"my ship {ship.name} is on the pad: {Where(ship.Identity)}");

            yield return new WaitForSeconds(8f);
            // Warp to the seat's exit spot and sit.
            var seat = ship.PilotSeat;
            if (seat == null) { Log("FAIL the ship has no pilot seat"); yield break; }
            _pawn.RequestWarp(Absolute(seat.ExitWorldPosition) + Vector3.up * 0.1f);
            yield return new WaitForSeconds(1.5f);
            _pawn.RequestSit();
            until = Time.unscaledTime + 10f;
            while (!_pawn.IsPiloting)
            {
                if (Time.unscaledTime > until) { Log($"FAIL could not sit in the pilot seat ({Where(_pawn.Identity)})"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"piloting {ship.name}");
            yield return Fly(ship, new ShipController.PilotInput { Lift = 1f }, 3f);
            var startWorker = ship.Identity.OwnerWorkerIndex;
            var startChunk = Chunk(ship.Identity);
            Log($"climbed: ship {Where(ship.Identity)}");
            var flightStart = Time.unscaledTime;
            var crossed = false;
            _pawn.FlightOverride = new ShipController.PilotInput { Throttle = 1f };
            _pawn.FlightOverrideUntil = Time.unscaledTime + 14f;
            // The loop ends on the override's own expiry time, 14 s after it was set, checking
            // every 0.5 s.
            while (Time.unscaledTime < _pawn.FlightOverrideUntil)
            {
                yield return new WaitForSeconds(0.5f);
                if (!crossed && ship.Identity.OwnerWorkerIndex != startWorker)
                {
                    crossed = true;
                    Log($"crossed a worker seam after {Time.unscaledTime - flightStart:0.0} s of flight: " +
                        $"ship worker {startWorker} -> {ship.Identity.OwnerWorkerIndex}, chunk {startChunk} -> {Chunk(ship.Identity)}, " +
                        $"pawn worker {_pawn.Identity.OwnerWorkerIndex}, {Where(ship.Identity)}");
                }
            }
            yield return Fly(ship, new ShipController.PilotInput(), 4f);
            Log($"flight over ({(crossed ? "crossed a seam" : "no seam crossed")}): ship {Where(ship.Identity)}");
            var parkedAt = Absolute(ship.Identity.ToScope(ship.transform.position));

            _pawn.RequestStand();
            yield return new WaitForSeconds(1.5f);
            // Warped back to the recorded stand spot; the button is looked up again after the
            // warp, and a null one fails the script.
            yield return GoToButton(button);
            button = FindButton();
            if (button == null) { Log("FAIL the pad button did not load again back in town"); yield break; }
            yield return new WaitForSeconds(3f);
            Log($"before recall: ship {(ship != null ? Where(ship.Identity) : "out of this client's view")}");
            yield return Press(button, "recall");

            until = Time.unscaledTime + 20f;
            // The ship may have left this client's view. A null ship is looked up again with
            // OwnShip every 0.5 s, for up to 20 s.
            while (ship == null || !button.Pad.Holds(ship))
            {
                if (ship == null) ship = OwnShip();
                if (Time.unscaledTime > until) { Log("FAIL the recalled ship never showed up on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"recalled ship is on the pad: {Where(ship.Identity)}, " +
                $"{Vector3.Distance(parkedAt, Absolute(ship.Identity.ToScope(ship.transform.position))):0} m from where it was left");
            yield return new WaitForSeconds(4f);
            // A final press with this pawn's own ship on the pad; the answer is only logged.
            yield return Press(button, "press with my ship on the pad");
        }

        IEnumerator Busy()
        {
            // Waits up to 180 s for a ship on this pad owned by someone else, then presses the
            // busy pad. The answer is logged, not checked.
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            var me = ShipOwnership.OwnerOf(_pawn);
            var until = Time.unscaledTime + 180f;
            var onPad = new List<ShipController>();
            while (true)
            {
                button.Pad.ShipsOnPad(onPad);
                if (onPad.Exists(s => !ShipOwnership.IsOwnedBy(s, me))) break;
                if (Time.unscaledTime > until) { Log("FAIL nobody else's ship came to the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"someone else's ship is on the pad: {onPad[0].name}");
            yield return GoToButton(button);
            yield return Press(button, "press while the pad is busy");
        }

        // --- Resume -----------------------------------------------------------------

        ItemContainer PawnContainer()
        {
            return _pawn != null ? _pawn.GetComponent<ItemContainer>() : null;
        }

        int Ore()
        {
            // Count of iron_ore in the pawn's primary container, or 0 when there is no container
            // or primary; PawnContainer is looked up again on each use.
            return PawnContainer() != null && PawnContainer().Primary != null ? PawnContainer().Primary.Count("iron_ore", "") : 0;
        }

        bool ContentsKnown()
        {
            return PawnContainer() != null && PawnContainer().ContentsKnown;
        }

        /// <summary>
        /// Gives the pawn iron ore and credits, logs out and back in on foot and checks where it resumed and what it
        /// holds, then sits in its ship, logs out and back in again and checks it resumed aboard.
        /// </summary>
        IEnumerator Resume()
        {
            if (PawnContainer() == null || _pawn.Wallet == null) { Log("FAIL no inventory or wallet on my pawn"); yield break; }
            var ore0 = Ore();
            var credits0 = _pawn.Wallet.Credits;
            // Adds 7 ore and 123 credits, then waits up to 15 s for both to show. The values
            // logged before logout are the ones read after that wait.
            _pawn.RequestGiveItem("iron_ore", 7);
            _pawn.RequestGiveCredits(123);
            var until = Time.unscaledTime + 15f;
            while ((Ore() < ore0 + 7 || _pawn.Wallet.Credits < credits0 + 123) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            var ore = Ore();
            var credits = _pawn.Wallet.Credits;

            // 60 m out past the town's +x edge.
            var town = SystemLayout.Town;
            // Town-local point 60 m past the footprint's +x half extent and 20 m along its other
            // axis, converted to absolute; the Vector2's y becomes world z.
            var spot = town.ToAbsolute(new Vector2(town.Footprint.HalfExtents.x + 60f, 20f));
            var stand = new Vector3(spot.x, 0, spot.y);
            stand.y = SystemLayout.Height(SystemLayout.PlanetKey, stand.x, stand.z) + 1.5f;
            _pawn.RequestWarp(stand);
            // 7 s at the spot before the position is recorded.
            yield return new WaitForSeconds(7f);
            var left = Absolute(_pawn.Identity.ToScope(_pawn.transform.position));
            Log($"before logging out: {Where(_pawn.Identity)}, in town {InTown(_pawn.Identity)}, iron ore {ore}, credits {credits}");

            yield return Relogin("on foot");
            // Relogin leaves _pawn null when no pawn came back within 90 s, which ends the script
            // here.
            if (_pawn == null) yield break;
            // Waits up to 15 s for inventory and wallet to be known again before comparing them.
            until = Time.unscaledTime + 15f;
            while ((!ContentsKnown() || !_pawn.Wallet.Known) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            var now = Absolute(_pawn.Identity.ToScope(_pawn.transform.position));
            var dist = new Vector2(now.x - left.x, now.z - left.z).magnitude;
            Log($"resumed on foot {dist:0.00} m from where I logged out: {Where(_pawn.Identity)}, in town {InTown(_pawn.Identity)}");
            Log($"inventory after relog: iron ore {Ore()} (was {ore}), credits {_pawn.Wallet.Credits} (was {credits})");

            // Back to the pad button, by way of the town centre if it is not loaded here.
            var button = FindButton();
            if (button == null)
            {
                _pawn.RequestWarp(SystemLayout.TownCenter + Vector3.up * 1f);
                until = Time.unscaledTime + 15f;
                while ((button = FindButton()) == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.5f);
            }
            yield return GoToButton(button);
            button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return Press(button, "call ship");
            until = Time.unscaledTime + 20f;
            ShipController ship;
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            // TryPilotSeat only logs its outcome; the script checks IsSeated itself.
            yield return TryPilotSeat(ship, "before logging out aboard");
            if (!_pawn.IsSeated) { Log("FAIL could not sit in my ship"); yield break; }
            // Hull id kept so that, after the second relogin, the ship the pawn resumed in can be
            // matched against it.
            var hull = ship.HullId.Value;
            yield return new WaitForSeconds(6f);
            Log($"seated aboard {hull} before logging out: {Where(_pawn.Identity)}");

            yield return Relogin("aboard");
            if (_pawn == null) yield break;
            yield return new WaitForSeconds(2f);
            // ShipAboard gives the ship the new pawn is in, or null, which the log reports as not
            // aboard.
            var aboard = _pawn.ShipAboard();
            Log($"resumed aboard {aboard != null && aboard.HullId.Value == hull}, seated {_pawn.IsSeated}: {Where(_pawn.Identity)}");
        }

        /// <summary>Logs out, waits, and logs back in as the same account.</summary>
        IEnumerator Relogin(string what)
        {
            // Seconds spent logged out, from tellatia-resume-seconds; if that does not parse,
            // TryParse leaves zero.
            var away = 40f;
            float.TryParse(CommandLine.Get("tellatia-resume-seconds", "40"), NumberStyles.Float, CultureInfo.InvariantCulture, out away);
            // Owner key before logout, compared with the new pawn's after.
            var me = ShipOwnership.OwnerOf(_pawn);
            var client = NebulaBootstrap.Instance.Client;
            Log($"logging out ({what}) for {away:0} s");
            client.Disconnect();
            // Cleared so the loop below can tell when a new pawn has spawned; a caller sees it
            // still null if that never happens.
            _pawn = null;
            yield return new WaitForSeconds(away);

            client.Connect();
            // Polls every 0.5 s for up to 90 s; a spawned local player's PlayerController becomes
            // the new _pawn.
            var until = Time.unscaledTime + 90f;
            while (_pawn == null)
            {
                var identity = client.LocalPlayer;
                if (identity != null && identity.IsSpawned) _pawn = identity.GetComponent<PlayerController>();
                if (Time.unscaledTime > until) { Log($"FAIL never spawned again after logging back in ({what})"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            Log($"back in ({what}): {Where(_pawn.Identity)}, same identity {ShipOwnership.OwnerOf(_pawn) == me}");
        }

        // --- Checks, timing and output ------------------------------------------

        void StartStep()
        {
            // Also clears _stepError, so a step's checks never see the previous step's error.
            _stepStart = Time.unscaledTime;
            _stepError = null;
        }

        float StepSeconds { get { return Time.unscaledTime - _stepStart; } }

        void Pass(string step, string detail = null)
        {
            Emit(_report.Pass(step, StepSeconds, detail));
        }

        void Fail(string step, string why)
        {
            // A failure emits both its step line and the overall result. Callers yield break
            // straight after, so no later step runs.
            Emit(_report.Fail(step, why));
            Emit(_report.Result());
        }

        /// <summary>
        /// Error text a helper leaves for its caller; null means the helper succeeded. Helpers set
        /// it and return, and callers test it after each yield.
        /// </summary>
        string _stepError;
        /// <summary>
        /// The local player's controller: null before it spawns, and while logged out in Relog and
        /// Relogin.
        /// </summary>
        PlayerController _pawn;
        /// <summary>
        /// Last pad answer for this pawn; null until one arrives after Press has cleared it.
        /// </summary>
        PadResult? _lastResult;
        /// <summary>
        /// Last pad stand spot in absolute coordinates, kept across logouts.
        /// </summary>
        Vector3? _buttonStand;
        /// <summary>
        /// Result file path, static so the static Log and Emit can reach it; null or empty means
        /// log only.
        /// </summary>
        static string _outFile;

        void Start()
        {
            Script = CommandLine.Get("tellatia-bot", "idle").Trim().ToLowerInvariant();
            _outFile = CommandLine.Get("tellatia-bot-out", "");
            // Pad id from tellatia-pad, trimmed. Its default is chosen after Script is read, so
            // the crate script defaults to pad 2.
            PadId = CommandLine.Get("tellatia-pad", Script == "crate" ? "2" : "1").Trim();
            // Static events: the handlers come off in OnDestroy, which mirrors these two calls.
            PlayerController.PadButtonResult += OnPadResult;
            SubscribeChunk2();
            // Run does nothing until the local player has spawned.
            StartCoroutine(Run());
        }

        void OnDestroy()
        {
            PlayerController.PadButtonResult -= OnPadResult;
            UnsubscribeChunk2();
        }

        void OnPadResult(PlayerController pawn, string padId, PadResult result, string freePadId)
        {
            // A static event for every pawn on this client; only this bot's answers are kept.
            if (pawn != _pawn) return;
            _lastResult = result;
            // A null free pad id is stored as empty, so Press logs an empty name when none was
            // given.
            _lastFreePad = freePadId ?? "";
        }

        /// <summary>Logs a line tagged as the bot's; Emit also appends it to the result file.</summary>
        static void Log(string line) { Emit("[bot] " + line); }

        /// <summary>
        /// Every line goes to the Nebula log, and to the file only when a path was given. A failed
        /// append warns once and sets _outFile to null, after which lines go to the log only and
        /// SyncDir switches to the temporary cache path.
        /// </summary>
        static void Emit(string line)
        {
            NebulaLog.Info(line);
            if (string.IsNullOrEmpty(_outFile)) return;
            try { File.AppendAllText(_outFile, line + Environment.NewLine); }
            catch (Exception e) { NebulaLog.Warn($"bot: cannot write {_outFile}: {e.Message}"); _outFile = null; }
        }

        IEnumerator Run()
        {
            // Polls every 0.5 s until the local player is spawned, even if the bootstrap or client
            // does not exist yet; there is no timeout.
            while (_pawn == null)
            {
                var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
                var identity = client != null ? client.LocalPlayer : null;
                if (identity != null && identity.IsSpawned) _pawn = identity.GetComponent<PlayerController>();
                yield return new WaitForSeconds(0.5f);
            }
            // 2 s after spawn before the first position is logged.
            yield return new WaitForSeconds(2f);
            Log($"{_pawn.PlayerName.Value} spawned: {Where(_pawn.Identity)}, in town {InTown(_pawn.Identity)}");
            Log($"script {Script}, pad {PadId}");
            // A name not listed here runs no script and goes straight to "script done" and the
            // idle loop.
            switch (Script)
            {
                case "pad": yield return PadLoop(); break;
                case "busy": yield return Busy(); break;
                case "smoke": yield return Smoke(); break;
                case "pads": yield return Pads(); break;
                case "padlate": yield return PadLate(); break;
                case "crewowner": yield return CrewOwner(); break;
                case "crewmate": yield return CrewMate(); break;
                case "outsider": yield return Outsider(); break;
                case "relog": yield return Relog(); break;
                case "padclear": yield return PadClear(); break;
                case "crate": yield return Crates(); break;
                case "cargo": yield return Cargo(); break;
                case "cargochecker": yield return CargoChecker(); break;
                case "resume": yield return Resume(); break;
                case "contract": yield return Contract(); break;
                case "minervapilot": yield return MinervaPilot(); break;
                case "minervacrew": yield return MinervaCrew(); break;
            }
            Log("script done");
            // Never returns, so this coroutine only ends with the object.
            while (true)
            {
                yield return new WaitForSeconds(10f);
                if (_pawn != null) Log($"idle: {Where(_pawn.Identity)}");
            }
        }

        ShipPadButton FindButton()
        {
            return ShipPadButton.Find(PadId);
        }

        ShipController OwnShip()
        {
            // First spawned ship owned by this pawn's owner, of any kind and in no set order; null
            // when none is visible on this client.
            var me = ShipOwnership.OwnerOf(_pawn);
            foreach (var s in UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (s.IsSpawned && ShipOwnership.IsOwnedBy(s, me)) return s;
            return null;
        }

        static Vector3 Absolute(Vector3 frame)
        {
            // Converts a position in the system grid's scope frame to absolute coordinates.
            return SystemLayout.ToAbsolute(SystemLayout.Grid, frame);
        }

        static Vector3Int Chunk(NetworkIdentity identity)
        {
            var grid = SystemLayout.Grid;
            // With no system grid, every chunk reads as (0, 0, 0).
            if (grid == null) return Vector3Int.zero;
            return grid.CoordOf(identity.ToScope(identity.transform.position));
        }

        static string Where(NetworkIdentity identity)
        {
            // "gone" for a missing identity or transform; otherwise the scope key, absolute
            // position to 0.1 m, chunk, owning worker and container id.
            if (identity == null || identity.transform == null) return "gone";
            var grid = SystemLayout.Grid;
            var scope = identity.ToScope(identity.transform.position);
            var abs = SystemLayout.ToAbsolute(grid, scope);
            return $"scope '{identity.ScopeKey}' absolute ({abs.x:0.0}, {abs.y:0.0}, {abs.z:0.0}) chunk {Chunk(identity)} " +
                   $"worker {identity.OwnerWorkerIndex} container {(identity.Container != null ? identity.Container.ContainerId : "none")}";
        }

        static bool InTown(NetworkIdentity identity)
        {
            // Only absolute x and z are tested against the town's footprint, with no margin; a
            // null town gives false.
            var abs = SystemLayout.ToAbsolute(SystemLayout.Grid, identity.ToScope(identity.transform.position));
            var town = SystemLayout.Town;
            return town != null && town.Contains(new Vector2(abs.x, abs.z), 0f);
        }
    }
}
