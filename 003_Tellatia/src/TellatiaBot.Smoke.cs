/*
 * Runs the full Starhopper control path as SmokeReport steps. Each step begins with StartStep,
 * which resets the step timer and _stepError, and ends either with Pass or with Fail followed by
 * yield break, since Fail also emits the overall result. Movement and seating reuse WalkAboard,
 * UsePart and Fly, and each check reads the pawn's or ship's state afterwards rather than relying
 * on the request.
 */
using System.Collections;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    public sealed partial class TellatiaBot
    {
        /// <summary>
        /// The whole control path, every step of it checked by where the pawn is afterwards:
        /// spawn, call the ship, walk round to the tail, up the ramp and through the cockpit door,
        /// sit, fly across the worker seam, land with the gear down, and stand up.
        /// A failure ends the run with its own line; a pass ends with one too.
        /// </summary>
        IEnumerator Smoke()
        {
            StartStep();
            // Town membership is judged on absolute x and z only, by SystemLayout.Town.Contains.
            if (!InTown(_pawn.Identity)) { Fail("in-town", $"spawned outside the town: {Where(_pawn.Identity)}"); yield break; }
            Pass("in-town", Where(_pawn.Identity));

            StartStep();
            var button = FindButton();
            if (button == null) { Fail("ship-spawned", $"no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            yield return Press(button, "call ship");
            if (_lastResult != PadResult.Spawned) { Fail("ship-spawned", $"the press answered {(_lastResult.HasValue ? _lastResult.ToString() : "nothing")}, not Spawned"); yield break; }
            var until = Time.unscaledTime + 20f;
            ShipController ship;
            // Waits for a spawned ship owned by this pawn that the pad holds, polled every 0.25 s
            // for up to 20 s.
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Fail("ship-spawned", "my ship never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1f);
            Pass("ship-spawned", $"{ship.name} on the pad: {Where(ship.Identity)}, ramp {(ship.Ramp != null && ship.Ramp.Active.Value ? "open" : "closed")}");

            StartStep();
            // 90 s for the whole walk aboard; _stepError carries any failure out of it.
            yield return WalkAboard(ship, 90f);
            if (_stepError != null) { Fail("walk-aboard", _stepError); yield break; }
            var ashore = PawnLocal(ship);
            Pass("walk-aboard", $"behind the pilot seat at ship-local ({ashore.x:0.00}, {ashore.y:0.00}, {ashore.z:0.00}), pawn container {ContainerOf(_pawn.Identity)}, ship container {ContainerOf(ship.Identity)}");

            StartStep();
            // Aims at PilotSeatLocal from the spot WalkAboard ended on. IsPiloting has to come
            // within 10 s, and then the ship's own PilotNetId must name this pawn.
            yield return UsePart(ship, PilotSeatLocal, "pilot seat", 10f, () => _pawn.IsPiloting);
            if (_stepError != null) { Fail("sit", _stepError); yield break; }
            if (ship.PilotNetId.Value != _pawn.NetId) { Fail("sit", $"seated, but the ship's pilot is {ship.PilotNetId.Value}, not me ({_pawn.NetId})"); yield break; }
            Pass("sit", $"piloting {ship.name}");

            StartStep();
            if (!ship.GearDown.Value) { Fail("cross-seam", "the gear was up before take-off"); yield break; }
            yield return Fly(ship, new ShipController.PilotInput { Lift = 1f }, 3f);
            if (ship.Landed.Value) { Fail("cross-seam", $"still landed after 3 s of full lift: {Where(ship.Identity)}"); yield break; }
            // Owning worker and chunk before the run; a crossing is detected as the ship's
            // OwnerWorkerIndex changing.
            var startWorker = ship.Identity.OwnerWorkerIndex;
            var startChunk = Chunk(ship.Identity);
            var flightStart = Time.unscaledTime;
            var crossed = false;
            until = Time.unscaledTime + 30f;
            // Full throttle, held by renewing a 0.5 s override every 0.1 s, until the worker
            // changes, 30 s pass, the ship disappears or the seat is lost. The checks after the
            // loop tell these cases apart.
            _pawn.FlightOverride = new ShipController.PilotInput { Throttle = 1f };
            while (!crossed)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                if (Time.unscaledTime > until) break;
                yield return new WaitForSeconds(0.1f);
                if (ship == null || !_pawn.IsPiloting) break;
                crossed = ship.Identity.OwnerWorkerIndex != startWorker;
            }
            if (ship == null) { Fail("cross-seam", "my ship left this client's view in flight"); yield break; }
            if (!_pawn.IsPiloting) { Fail("cross-seam", $"thrown out of the pilot seat in flight: {Where(_pawn.Identity)}"); yield break; }
            if (!crossed) { Fail("cross-seam", $"no change of owning worker after 30 s of flight from worker {startWorker}: {Where(ship.Identity)}"); yield break; }
            Pass("cross-seam", $"after {Time.unscaledTime - flightStart:0.0} s of flight: ship worker {startWorker} -> {ship.Identity.OwnerWorkerIndex}, chunk {startChunk} -> {Chunk(ship.Identity)}, pawn worker {_pawn.Identity.OwnerWorkerIndex}");

            StartStep();
            // 1.5 s more of throttle, then 4 s with no input before the descent.
            yield return Fly(ship, new ShipController.PilotInput { Throttle = 1f }, 1.5f);
            yield return Fly(ship, new ShipController.PilotInput(), 4f);
            if (ship == null || !_pawn.IsPiloting) { Fail("land", "lost the ship or the seat while braking"); yield break; }
            if (!ship.GearDown.Value) { Fail("land", "the gear is up"); yield break; }
            var startAltitude = ship.Altitude;
            until = Time.unscaledTime + 40f;
            // Full down lift, renewed every 0.1 s, until Landed or 40 s; -1 then ends the override
            // at once.
            _pawn.FlightOverride = new ShipController.PilotInput { Lift = -1f };
            while (ship != null && !ship.Landed.Value)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                if (Time.unscaledTime > until) break;
                yield return new WaitForSeconds(0.1f);
            }
            _pawn.FlightOverrideUntil = -1f;
            if (ship == null) { Fail("land", "my ship left this client's view"); yield break; }
            if (!ship.Landed.Value) { Fail("land", $"not landed after 40 s of descent from {startAltitude:0.0} m: altitude {ship.Altitude:0.0} m, {Where(ship.Identity)}"); yield break; }
            // Landed has to still hold 1.5 s later, with no input applied.
            yield return new WaitForSeconds(1.5f);
            if (!ship.Landed.Value) { Fail("land", $"landed, then lifted off again with no input: altitude {ship.Altitude:0.0} m"); yield break; }
            Pass("land", $"from {startAltitude:0.0} m, gear down, altitude now {ship.Altitude:0.0} m: {Where(ship.Identity)}");

            StartStep();
            _pawn.RequestStand();
            until = Time.unscaledTime + 10f;
            while (_pawn.IsSeated)
            {
                if (Time.unscaledTime > until) { Fail("stand-up", "still seated 10 s after asking to stand"); yield break; }
                yield return new WaitForSeconds(0.1f);
            }
            // Let the pawn settle, then check that it stays put for a second.
            yield return new WaitForSeconds(2f);
            // Height over 1 s, with 0.1 m allowed: 2.31 then 2.36 is a 0.05 m change and passes,
            // as long as IsGrounded also holds.
            var before = _pawn.Identity.ToScope(_pawn.transform.position);
            yield return new WaitForSeconds(1f);
            var now = _pawn.Identity.ToScope(_pawn.transform.position);
            if (_pawn.IsSeated) { Fail("stand-up", "sat down again"); yield break; }
            if (_pawn.IsDead.Value) { Fail("stand-up", "the pawn died standing up"); yield break; }
            if (!_pawn.IsGrounded || Mathf.Abs(now.y - before.y) > 0.1f)
            { Fail("stand-up", $"not standing: grounded {_pawn.IsGrounded}, moved {now.y - before.y:0.00} m in 1 s, {Where(_pawn.Identity)}"); yield break; }

            ashore = PawnLocal(ship);
            // Outside the hull but still in the ship's container is a failure.
            var indoors = SmokeReport.StarhopperInterior.Contains(ashore);
            // whereAsked only labels the result. The one failure it leads to is being outside the
            // box while the pawn's container is still the ship's interior.
            var whereAsked = indoors ? "in the ship" : "on the ground";
            if (whereAsked == "on the ground" && ship.Interior != null && _pawn.Identity.Container == ship.Interior)
            { Fail("stand-up", $"outside the hull at ship-local {ashore} but still in the ship's container"); yield break; }
            Pass("stand-up", $"{whereAsked} at ship-local ({ashore.x:0.00}, {ashore.y:0.00}, {ashore.z:0.00}), container {ContainerOf(_pawn.Identity)}");
            // The overall result, reached only after all six steps have passed.
            Emit(_report.Result());
        }
    }
}
