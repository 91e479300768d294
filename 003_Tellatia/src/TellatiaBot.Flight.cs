/*
 * Moves the pawn by driving its input overrides rather than by warping. WalkTo steers the walk
 * override toward a ship-local point until the pawn arrives, falls, stalls or runs out of time,
 * and WalkAboard chains such walks with UsePart and LookAt to open the ramp and the cockpit door.
 * Steps report failure by setting _stepError and returning, and callers test it after each yield.
 * Ship-local points go through PawnLocal and ShipToScope using the ship's current scope position
 * and rotation, so targets move with the hull. GoToButton and Press are the shared pad helpers:
 * one records the stand spot in _buttonStand, and the other sends a Starhopper request and waits
 * for OnPadResult to fill _lastResult.
 */
using System;
using System.Collections;
using System.Linq;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    public sealed partial class TellatiaBot
    {
        /// <summary>
        /// With a button, records its stand spot 0.2 m up in absolute coordinates. With null, it
        /// reuses the spot recorded by an earlier call, and with neither it does nothing. After
        /// warping it waits for FindButton, which finds the PadId button and not necessarily the
        /// one passed in.
        /// </summary>
        IEnumerator GoToButton(ShipPadButton button)
        {
            if (button != null) _buttonStand = Absolute(button.StandPosition) + Vector3.up * 0.2f;
            if (!_buttonStand.HasValue) yield break;
            _pawn.RequestWarp(_buttonStand.Value);
            yield return new WaitForSeconds(1.5f);
            // Wait for the button to load on this client.
            var until = Time.unscaledTime + 15f;
            while (FindButton() == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.5f);
            Log($"at the pad button: {Where(_pawn.Identity)}");
        }

        /// <summary>Sends the press for the pad and waits for the answer.</summary>
        IEnumerator Press(ShipPadButton button, string what)
        {
            // Both are cleared before sending so that an answer left from an earlier press cannot
            // pass for this one; OnPadResult sets them together.
            _lastResult = null;
            _lastFreePad = "";
            var prompt = button.PromptFor(ShipOwnership.OwnerOf(_pawn));
            Log($"{what}: prompt '{prompt}' (refused {prompt.IsRefused})");
            // Always asks for a Starhopper; MinervaPilot sends its own request for another kind.
            _pawn.RequestPressPadButton(button.Pad.PadId, ShipKind.Starhopper);
            // Up to 10 s, polled every 0.2 s; no answer leaves _lastResult null.
            var until = Time.unscaledTime + 10f;
            while (_lastResult == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"{what}: {(_lastResult != null ? _lastResult.ToString() : "no answer")}");
            if (_lastResult == PadResult.Busy)
                Log($"the refusal names free pad '{_lastFreePad}'");
        }

        /// <summary>Holds a flight input for a while.</summary>
        IEnumerator Fly(ShipController ship, ShipController.PilotInput input, float seconds)
        {
            // The override is not renewed here. It lapses when the time is up, just as the wait
            // ends, and the next Fly or explicit override replaces it.
            _pawn.FlightOverride = input;
            _pawn.FlightOverrideUntil = Time.unscaledTime + seconds;
            yield return new WaitForSeconds(seconds);
        }

        /// <summary>
        /// Walks round the hull to the tail, opens the ramp if it is closed, walks up it, opens the cockpit door and
        /// stops behind the pilot seat.
        /// </summary>
        IEnumerator WalkAboard(ShipController ship, float timeout)
        {
            // One deadline covers every WalkTo in the approach, both before and after the ramp.
            var deadline = Time.unscaledTime + timeout;
            var here = PawnLocal(ship);
            // sign keeps the path on the side of the hull the pawn already stands on: ship-local x
            // of 0 or more walks out to x +7, and a negative x walks out to x -7.
            var sign = here.x >= 0 ? 1f : -1f;
            Log($"walk aboard from ship-local ({here.x:0.0}, {here.y:0.0}, {here.z:0.0})");
            // Out to the side, along it to PastSideZ, in to the centre line at TailZ, then forward
            // to RampUseZ where the ramp is used. A _stepError from any leg stops the approach.
            foreach (var waypoint in new[] { new Vector3(sign * 7f, 0, here.z), new Vector3(sign * 7f, 0, PastSideZ),
                                             new Vector3(0, 0, TailZ), new Vector3(0, 0, RampUseZ) })
            {
                yield return WalkTo(ship, waypoint, 0.3f, deadline);
                if (_stepError != null) yield break;
            }
            if (ship.Ramp == null) { _stepError = "the ship has no ramp"; yield break; }
            if (!ship.Ramp.Active.Value)
            {
                // Aims at a point 0.8 m above the ramp's transform and 1.6 m back along ship-local
                // z, the spot UsePart turns to and raycasts toward.
                var doorLocal = ship.transform.InverseTransformPoint(ship.Ramp.transform.position) + new Vector3(0, 0.8f, -1.6f);
                yield return UsePart(ship, doorLocal, "ramp", 8f, () => ship.Ramp.Active.Value);
                if (_stepError != null) yield break;
                Log("ramp opened");
            }
            // Give the ramp time to come down.
            yield return new WaitForSeconds(4.5f);
            // Centre-line waypoints up the ramp and through the hold to z 3.3, with a tighter 0.25
            // m arrival radius.
            foreach (var waypoint in new[] { new Vector3(0, 0, -4.5f), new Vector3(0, 0, -1f), new Vector3(0, 0, 3.3f) })
            {
                yield return WalkTo(ship, waypoint, 0.25f, deadline);
                if (_stepError != null) yield break;
            }
            var indoors = PawnLocal(ship);
            // A ship-local height below -1.4 means the pawn is under the deck rather than in the
            // corridor at the door.
            if (indoors.y < -1.4f) { _stepError = $"at the cockpit door but below the deck: ship-local {indoors}"; yield break; }
            string seenAtDoor;
            // LookAt returns a free seat or an interactable; only a ShipInteractable counts as the
            // door.
            var door = LookAt(ship, CockpitDoorLocal, out seenAtDoor) as ShipInteractable;
            if (door == null) { _stepError = $"looking at the cockpit door finds no door ({seenAtDoor})"; yield break; }
            if (!door.Active.Value)
            {
                Log($"use the cockpit door: {seenAtDoor}, '{door.name}'");
                _pawn.RequestInteract(door);
                // Up to 5 s for the door's Active flag, polled every 0.1 s.
                var doorUntil = Time.unscaledTime + 5f;
                while (!door.Active.Value && Time.unscaledTime < doorUntil) yield return new WaitForSeconds(0.1f);
                if (!door.Active.Value) { _stepError = $"used '{door.name}' but it never opened"; yield break; }
                Log($"cockpit door '{door.name}' opened");
                // Give the door time to open.
                yield return new WaitForSeconds(1.5f);
            }
            // Ends at ship-local z 5.9 within 0.2 m, the spot the smoke then sits from. Being
            // seated already counts as an error, since the seat has not been used yet.
            yield return WalkTo(ship, new Vector3(0, 0, 5.9f), 0.2f, deadline);
            if (_stepError != null) yield break;
            if (_pawn.IsSeated) { _stepError = "seated before using the seat"; yield break; }
        }

        /// <summary>Turns toward a ship-local spot and walks until the pawn is standing there on the ship's own surface.</summary>
        IEnumerator WalkTo(ShipController ship, Vector3 local, float arrive, float deadline)
        {
            // Stall check every 3 s: moving less than 0.3 m on the ground plane since the last
            // check is "stuck". A drop of more than 2 m below the starting ship-local height is
            // "fell off". _stepError is only ever set here, never cleared, so callers reset it
            // before the step.
            var lastCheck = Time.unscaledTime + 3f;
            var checkPos = PawnLocal(ship);
            var startY = checkPos.y;
            while (true)
            {
                if (ship == null) { _stepError = "my ship vanished"; break; }
                var here = PawnLocal(ship);
                var dist = SmokeReport.FlatDistance(here, local);
                if (dist <= arrive) break;
                if (Time.unscaledTime > deadline) { _stepError = $"out of time walking to ship-local {local} (at {here})"; break; }
                if (here.y < startY - 2f) { _stepError = $"fell off walking to ship-local {local}: now at {here}, {Where(_pawn.Identity)}"; break; }
                if (Time.unscaledTime > lastCheck)
                {
                    if (SmokeReport.FlatDistance(here, checkPos) < 0.3f)
                    { _stepError = $"stuck at ship-local ({here.x:0.00}, {here.y:0.00}, {here.z:0.00}) walking to ({local.x:0.0}, {local.z:0.0}), {Where(_pawn.Identity)}"; break; }
                    checkPos = here;
                    lastCheck = Time.unscaledTime + 3f;
                }
                // Aim at the target at the pawn's own ship-local height, so the walk stays level.
                var eye = _pawn.Identity.ToScope(_pawn.transform.position);
                var aim = ShipToScope(ship, new Vector3(local.x, here.y, local.z));
                _pawn.WalkOverrideYaw = SmokeReport.YawTowards(eye, aim);
                // Forward speed scales with distance as dist / 1.5, clamped to 0.25..1: 3 m away
                // walks at 1, 0.6 m at 0.4, and 0.2 m at the floor of 0.25.
                _pawn.WalkOverride = new Vector2(0, Mathf.Clamp(dist / 1.5f, 0.25f, 1f));
                // Renewed every frame with a 0.25 s window, so the steering stops within a quarter
                // second if this coroutine does.
                _pawn.WalkOverrideUntil = Time.unscaledTime + 0.25f;
                yield return null;
            }
            // Clears the overrides on every way out, errors included, then pauses 0.3 s so the
            // pawn comes to a stop.
            _pawn.WalkOverride = Vector2.zero;
            _pawn.WalkOverrideUntil = -1f;
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>Turns to a ship-local spot, uses what the crosshair finds there and waits until done says so.</summary>
        IEnumerator UsePart(ShipController ship, Vector3 local, string what, float timeout, Func<bool> done)
        {
            var eye = _pawn.Identity.ToScope(_pawn.transform.position);
            // Only yaw is turned; the look pitch is left as it is. The 0.5 s override window and
            // the 0.6 s wait let the turn finish before the ray is cast.
            _pawn.WalkOverride = Vector2.zero;
            _pawn.WalkOverrideYaw = SmokeReport.YawTowards(eye, ShipToScope(ship, local));
            _pawn.WalkOverrideUntil = Time.unscaledTime + 0.5f;
            yield return new WaitForSeconds(0.6f);
            string seen;
            var target = LookAt(ship, local, out seen);
            if (target == null) { _stepError = $"looking at the {what} finds nothing to use ({seen})"; yield break; }
            Log($"use the {what}: {seen}, '{target.name}'");
            _pawn.RequestInteract(target);
            var until = Time.unscaledTime + timeout;
            // done is polled every 0.1 s up to the timeout; a done that is already true on the
            // first check returns at once.
            while (!done())
            {
                if (Time.unscaledTime > until) { _stepError = $"used '{target.name}' for the {what}, but nothing happened in {timeout:0} s ({seen})"; yield break; }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>What the eye's ray toward a ship-local spot hits within 3.5 m, if it is a free seat or an interactable, and how it is described for the log.</summary>
        Nebula.NetworkBehaviour LookAt(ShipController ship, Vector3 local, out string seen)
        {
            // The ray starts at the eye and points at the target converted from scope back to this
            // pawn's world frame. It reaches 3.5 m, hits only LevelMask layers and ignores
            // triggers.
            var eye = _pawn.EyePosition;
            var aim = _pawn.Identity.FromScope(ShipToScope(ship, local)) - eye;
            RaycastHit hit;
            if (!_pawn.Identity.PhysicsScene.Raycast(eye, aim.normalized, out hit, 3.5f, Tellatia.PlayerController.LevelMask, QueryTriggerInteraction.Ignore))
            { seen = $"nothing within {3.5f} m, target {aim.magnitude:0.0} m away"; return null; }
            // PhysicsFrames.SourceOf maps the hit collider to its owning object. A free, spawned
            // seat above that object is returned ahead of any interactable.
            var owner = PhysicsFrames.SourceOf(hit.collider);
            seen = $"ray hit '{owner.name}' at {hit.distance:0.0} m";
            var seat = owner.GetComponentInParent<ShipSeat>();
            if (seat != null && seat.IsSpawned && !seat.IsOccupied) return seat;
            var interactable = ShipInteractable.ForCollider(owner);
            return interactable != null && interactable.IsSpawned ? (Nebula.NetworkBehaviour)interactable : null;
        }

        Vector3 PawnLocal(ShipController ship)
        {
            // Uses the pawn's transform position, not its eye, measured from the hull's scope
            // position and rotated into the ship's frame; ShipToScope is the inverse.
            var eye = _pawn.Identity.ToScope(_pawn.transform.position);
            var hull = ship.Identity.ToScope(ship.transform.position);
            return Quaternion.Inverse(ship.transform.rotation) * (eye - hull);
        }

        static Vector3 ShipToScope(ShipController ship, Vector3 local)
        {
            return ship.Identity.ToScope(ship.transform.position) + ship.transform.rotation * local;
        }

        static string ContainerOf(Nebula.NetworkIdentity identity)
        {
            return identity != null && identity.Container != null ? identity.Container.ContainerId : "none";
        }
    }
}
