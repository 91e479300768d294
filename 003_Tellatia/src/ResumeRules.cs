using System;
using UnityEngine;

namespace Tellatia
{
    // ---- The rules, pure -------------------------------------------------------

    /// <summary>
    /// Where a returning player goes, decided.  <b>No I/O, no Unity scene, no network</b> in here:
    /// numbers and a saved place go in, a plan comes out, so the decision can be tested offline and
    /// login runs the very same function on the real save.
    /// </summary>
    public static class ResumeRules
    {
        /// <summary>A ship that has not moved at least this far (<i>m</i>) is where it was saved;
        /// one that moved further no longer holds the saved place aboard.</summary>
        public const float ShipMovedMetres = 3f;

        /// <summary>A spot more than this (<i>m</i>) above the ground under it is not standable: a
        /// step off a kerb is fine, a cliff is not.</summary>
        public const float MaxDropMetres = 30f;

        /// <summary>A spot more than this (<i>m</i>) below the terrain is buried and not standable.</summary>
        public const float BuriedMetres = 2.5f;

        /// <summary>Where a saved place puts its occupant, and why.</summary>
        /// <param name="isKnownScope">Does this build's world contain a scope of this key?  Null skips the test.</param>
        public static ResumePlan Decide(ResumePlace place, ShipLocation ship, Func<string, bool> isKnownScope)
        {
            // Checked in this order, so a missing save, a death or an unknown scope always wins
            // over anything about the ship.
            if (place == null) return ResumePlan.Town("no saved place: a first login, or a profile saved before resuming existed");
            if (place.Dead) return ResumePlan.Town("they logged out dead");
            if (string.IsNullOrEmpty(place.Scope) || (isKnownScope != null && !isKnownScope(place.Scope)))
                return ResumePlan.Town("'" + place.Scope + "' is not a place in this system");

            // Aboard, the saved absolute point is not used; the place is rebuilt from the ship's
            // present position and the saved local offset.
            if (place.IsAboard)
            {
                // Any of these three whereabouts sends them to town before position is even looked
                // at.
                switch (ship.Whereabouts)
                {
                    case ShipWhereabouts.Stored: return ResumePlan.Town("the ship " + place.ShipKey + " was stored");
                    case ShipWhereabouts.None: return ResumePlan.Town("the ship " + place.ShipKey + " is gone");
                    case ShipWhereabouts.Unknown: return ResumePlan.Town("the ship " + place.ShipKey + " could not be found in time");
                }
                // Past the switch the ship exists, but without a position there is nothing to
                // rebuild the aboard point from.
                if (!ship.HasPosition)
                    return ResumePlan.Town("the ship " + place.ShipKey + " is " + ship.Whereabouts + " but where it is cannot be worked out");

                // ── In warp ─────────────────────────────────────────────────────
                // The ship is wherever it has got to, in whatever scope that is; they go back aboard there.
                if (place.InWarp)
                {
                    // In warp the ship's own scope replaces the saved one, so it gets the same
                    // known-scope test the saved scope had.
                    if (string.IsNullOrEmpty(ship.ScopeKey) || (isKnownScope != null && !isKnownScope(ship.ScopeKey)))
                        return ResumePlan.Town("the ship " + place.ShipKey + " is in '" + ship.ScopeKey + "', which is not a place in this system");
                    // The saved ship rotation is used with the ship's present position; the ship's
                    // present rotation is not read here.
                    var abs = AboardAbsolute(ship.Absolute, place.ShipRotation, place.LocalPosition);
                    return new ResumePlan(ResumeKind.Aboard, ship.ScopeKey, abs, AboardYaw(place.ShipRotation, place.LocalYaw), place.ShipKey, place.LocalPosition, place.LocalYaw,
                        (place.Seated ? "was seated; standing up " : "") + "aboard, the ship was in warp from '" + place.Scope + "' and is " + ship.Whereabouts.ToString().ToLowerInvariant() + " in '" + ship.ScopeKey + "'");
                }
                // ── Out of warp ─────────────────────────────────────────────────
                if (ship.ScopeKey != place.Scope)
                    return ResumePlan.Town("the ship " + place.ShipKey + " moved to '" + ship.ScopeKey + "'");

                {
                    // Straight-line distance, so a ship that only turned in place counts as
                    // unmoved.
                    var moved = Vector3.Distance(ship.Absolute, place.ShipAbsolute);
                    // Exactly 3 m still boards; 3.1 m goes to town.
                    if (moved > ShipMovedMetres)
                        return ResumePlan.Town("the ship " + place.ShipKey + " moved " + moved.ToString("0.0") + " m");

                    var abs = AboardAbsolute(ship.Absolute, place.ShipRotation, place.LocalPosition);
                    var yaw = AboardYaw(place.ShipRotation, place.LocalYaw);
                    return new ResumePlan(ResumeKind.Aboard, place.Scope, abs, yaw, place.ShipKey, place.LocalPosition, place.LocalYaw,
                        (place.Seated ? "was seated; standing up " : "") + "aboard, the ship " + ship.Whereabouts.ToString().ToLowerInvariant() + " " + moved.ToString("0.0") + " m from where it was");
                }
            }

            // An on-foot save in a space scope has no ground, so it never settles there.
            if (SystemLayout.IsSpace(place.Scope))
                return ResumePlan.Town("they were on foot in space");

            // Spot keeps the saved absolute point and yaw as they are; whether that spot is
            // still standable is left to CheckSpot.
            return new ResumePlan(ResumeKind.Spot, place.Scope, place.Absolute, place.Yaw, "", default(Vector3), 0f, "on foot");
        }

        /// <summary>
        /// Whether a spot the server has found is actually <b>standable</b>, and the height to stand on
        /// it at (PURE).
        /// </summary>
        public static bool CheckSpot(bool collidersHere, bool blocked, bool floorFound, float floorY, float savedY, float terrainY, out float standY, out string reason)
        {
            // On failure standY stays at the saved height, so callers must test the return value
            // before using it.
            standY = savedY;
            reason = "";
            if (collidersHere)
            {
                // With colliders, only the floor that was found counts, and terrain height is not
                // consulted.
                if (!floorFound) { reason = "there is no ground under the spot (buried, or the ground is gone)"; return false; }
                // A drop of exactly 30 m still passes; the test is strictly greater than.
                if (savedY - floorY > MaxDropMetres) { reason = "the ground is " + (savedY - floorY).ToString("0") + " m below the spot"; return false; }
                if (blocked) { reason = "something is in the way there now"; return false; }
                // Stands on the found floor even when it is above the saved point.
                standY = floorY;
                return true;
            }
            // Without colliders, up to 2.5 m under the terrain is tolerated and lifted to the
            // surface; for example, saved 8.0 on terrain 10.0 stands at 10.0.
            if (savedY < terrainY - BuriedMetres) { reason = "the spot is " + (terrainY - savedY).ToString("0.0") + " m under the ground"; return false; }
            if (savedY - terrainY > MaxDropMetres) { reason = "the ground is " + (savedY - terrainY).ToString("0") + " m below the spot"; return false; }
            standY = Mathf.Max(savedY, terrainY);
            return true;
        }

        // ---- Scope frames: walking on a ship -----------------------------------------

        /// <summary>Where a saved walk-aboard point sits in the ship's <i>absolute</i> frame.</summary>
        public static Vector3 AboardAbsolute(Vector3 shipAbsolute, Quaternion shipRotation, Vector3 local)
            => shipAbsolute + shipRotation * local;

        /// <summary>The world yaw of a body aboard a ship, turned the same way relative to the ship.</summary>
        public static float AboardYaw(Quaternion shipRotation, float localYaw)
            => Mathf.Repeat((shipRotation * Quaternion.Euler(0f, localYaw, 0f)).eulerAngles.y, 360f);

        /// <summary>The yaw of <paramref name="rotation"/> within <paramref name="frame"/>, its forward
        /// flattened to the frame's level (PURE) — 0 when no horizontal component is left.</summary>
        public static float LocalYaw(Quaternion frame, Quaternion rotation)
        {
            // The forward is brought into the frame's own axes first, so a tilted ship still gives
            // a yaw about its own up.
            var forward = Quaternion.Inverse(frame) * (rotation * Vector3.forward);
            forward.y = 0f;
            // A forward pointing nearly straight up or down has no heading; 0 is returned rather
            // than an arbitrary Atan2 result.
            return forward.sqrMagnitude > 1e-6f ? Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg : 0f;
        }

        /// <summary>A position in place (PURE).</summary>
        public static string Format(Vector3 v)
            => "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0.0") + ")";
    }
}
