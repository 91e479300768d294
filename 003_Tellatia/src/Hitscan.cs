using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Pure geometry helpers for hitscan weapons — the level raycast and the analytic
    /// ray-vs-capsule intersection pawns are hit with. No networking.
    /// </summary>
    public static class Hitscan
    {
        /// <summary>Which pawns a weapon can hit at all. Scavengers only hit players; everyone else can hit any pawn.</summary>
        public static PawnFilter TargetsOf(PlayerController shooter)
        {
            // A null shooter gets Any.
            return shooter != null && shooter.IsScav ? PawnFilter.Players : PawnFilter.Any;
        }

        /// <summary>Forward ray vs level geometry in `instanceId`'s scene, returning the parametric distance to the first hit (or `range` if nothing's in the way).</summary>
        public static float LevelDistance(Vector3 origin, Vector3 dir, float range, ulong instanceId = 0)
        {
            return LevelDistance(origin, dir, range, InstanceScenes.PhysicsFor(instanceId));
        }

        /// <summary>
        /// The scene-taking overload, for callers that already have the scene — e.g. a
        /// scavenger's pawn in the fleet instance while this same worker hosts the outside.
        /// </summary>
        public static float LevelDistance(Vector3 origin, Vector3 dir, float range, PhysicsScene scene)
        {
            return scene.Raycast(origin, dir, out RaycastHit hit, range, PlayerController.LevelMask,
                QueryTriggerInteraction.Ignore)
                ? hit.distance
                : range;
        }

        /// <summary>
        /// Nearest pawn (other than the shooter) whose capsule is crossed by the ray, closer
        /// than the current `maxT`; updates `maxT` in place. `authoritativeOnly` restricts to
        /// pawns this worker owns — used when resolving a cross-worker query, where each
        /// worker confirms only its own hits.
        /// </summary>
        // Candidates from a worker other than the query sender might be the same moving
        // player after it crossed a seam. Two workers may both report damage for that
        // limited POC interval.
        public static PlayerController NearestPawn(System.Collections.Generic.List<PlayerController> pawns,
            Vector3 origin, Vector3 dir, ref float maxT, PlayerController exclude, uint rewindTick,
            bool authoritativeOnly, PawnFilter filter, ulong? instanceId = null, NetworkIdentity originSpace = null)
        {
            // Candidates are compared in the SENDER's scope. A foreign worker's simulated
            // pawn may present the stale outdoor container after walking through the gate;
            // the query's InstanceId supersedes that while keeping the estimated position.
            Container originContainer = originSpace != null ? originSpace.Space : null;
            PlayerController nearest = null;
            foreach (PlayerController pc in pawns)
            {
                if (pc == exclude || !pc.IsSpawned || pc.IsDead.Value)
                    continue;
                // The instance defaults to the excluded shooter's instance, or to 0 when there is
                // no shooter. Pawns in any other instance never count.
                if (pc.Identity.InstanceId != (instanceId ?? (exclude != null ? exclude.Identity.InstanceId : 0UL)))
                    continue;
                if (authoritativeOnly && !pc.HasAuthority)
                    continue;
                if (filter == PawnFilter.Players && pc.IsScav)
                    continue;
                if (filter == PawnFilter.Scavengers && !pc.IsScav)
                    continue;

                Vector3 center;
                // Tick 0 means "no rewind". If TryGetPoseAt has no pose, whatever value it writes
                // to center is used as is.
                if (rewindTick != 0)
                    pc.Identity.TryGetPoseAt(rewindTick, out center, out _);
                else
                    center = pc.transform.position;
                // Convert through world space; no relative transform or transport shortcut.
                if (pc.Identity.Space != originContainer)
                    center = originSpace != null
                        ? originSpace.FromScope(pc.Identity.ToScope(center))
                        : pc.Identity.ToScope(center);
                // Cheap reject before the capsule math.
                float cutoff = maxT + 2f;
                // The extra 2 m covers the capsule's height, so a pawn whose body reaches into
                // range isn't rejected just because its pivot is slightly past maxT.
                if ((center - origin).sqrMagnitude > cutoff * cutoff)
                    continue;

                Vector3 a = center + Vector3.up * pc.Radius;
                // The segment runs from r to 2 - r above the pivot, so the capsule spans pivot to
                // 2 m. This assumes Radius is at most 1.
                Vector3 b = center + Vector3.up * (2f - pc.Radius);
                if (RayHitsCapsule(origin, dir, a, b, pc.Radius, maxT, out float t))
                {
                    // Shrinking maxT means later pawns must be strictly closer to replace this
                    // one.
                    maxT = t;
                    nearest = pc;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Ray (origin `o`, unit direction `d`) vs capsule with segment `a`→`b` of `radius`.
        /// Returns true and writes `t` (distance along the ray) only if the first hit is
        /// closer than `maxT`. Analytic test against both spherical caps and the cylinder
        /// side; the cylinder branch ignores the degenerate apex-facing roots by checking
        /// `t >= 0` and the cap tests catch the rest.
        /// </summary>
        public static bool RayHitsCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, float maxT, out float t)
        {
            t = maxT;
            bool hit = false;
            Vector3 ba = b - a;
            float baDotBa = ba.sqrMagnitude;

            if (baDotBa > 1e-6f)
            {
                Vector3 oa = o - a;
                // Removing the axial component of d and oa reduces the side test to a 2D circle
                // test in the plane perpendicular to the axis.
                Vector3 dPerp = d - ba * (Vector3.Dot(d, ba) / baDotBa);
                Vector3 oaPerp = oa - ba * (Vector3.Dot(oa, ba) / baDotBa);
                float A = dPerp.sqrMagnitude;
                float B = 2f * Vector3.Dot(dPerp, oaPerp);
                float C = oaPerp.sqrMagnitude - r * r;

                // A near-zero A means the ray runs parallel to the axis. It can then only enter
                // through a cap, so the sphere tests handle it.
                if (A > 1e-8f)
                {
                    float disc = B * B - 4f * A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(disc)) / (2f * A);
                        if (tc < 0f && C <= 0f)
                            tc = 0f; // origin inside the infinite cylinder → hit at/behind ray start
                        if (tc >= 0f && tc < t)
                        {
                            Vector3 p = o + d * tc;
                            // This is the hit point's position along the segment, from 0 at a to 1
                            // at b. Outside 0..1 the side hit lies beyond a cap and the spheres
                            // decide.
                            float y = Vector3.Dot(p - a, ba) / baDotBa;
                            if (y >= 0f && y <= 1f)
                            {
                                t = tc;
                                hit = true;
                            }
                        }
                    }
                }
            }

            // The cap spheres run even after a side hit, because a cap may be entered first.
            if (RayHitsSphere(o, d, a, r, out float ts) && ts < t)
            {
                t = ts;
                hit = true;
            }
            if (RayHitsSphere(o, d, b, r, out float te) && te < t)
            {
                t = te;
                hit = true;
            }

            return hit;
        }

        /// <summary>Ray (unit direction) vs sphere, geometric form. Returns the entry distance; false on miss. Works for an origin already inside the sphere (returns 0).</summary>
        public static bool RayHitsSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = 2f * Vector3.Dot(d, oc);
            float cterm = oc.sqrMagnitude - r * r;
            // The quadratic's a is 1 because d is a unit vector. The whole test is wrong for a
            // non-unit d.
            float disc = b * b - 4f * cterm;
            t = 0f;
            if (disc < 0f)
                return false;
            t = (-b - Mathf.Sqrt(disc)) * 0.5f;
            if (t < 0f && cterm <= 0f)
                t = 0f; // origin inside the sphere
            return t >= 0f;
        }

        /// <summary>Is there level geometry between two points in `instanceId`'s scene? (the server's line-of-sight check on enemy hits — STARLANES.md)</summary>
        public static bool LineBlocked(Vector3 from, Vector3 to, ulong instanceId = 0)
        {
            Vector3 delta = to - from;
            // A zero-length delta gives a zero direction and zero distance.
            return InstanceScenes.PhysicsFor(instanceId).Raycast(from, delta.normalized, out _, delta.magnitude,
                PlayerController.LevelMask, QueryTriggerInteraction.Ignore);
        }
    }
}
