using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Where a player can appear, on a station or a ship. Any number per scene, none required.
    /// Every point here is a <b>candidate</b>: a point that is occupied is avoided when another is clear.
    /// </summary>
    public sealed class SpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every scene; it holds exactly the points that are enabled.
        /// </summary>
        public static readonly List<SpawnPoint> All = new List<SpawnPoint>();

        private void OnEnable() => All.Add(this);
        /// <summary>
        /// Remove takes the first match, so each point is kept at most once while OnEnable and
        /// OnDisable stay paired.
        /// </summary>
        private void OnDisable() => All.Remove(this);

        private void OnDrawGizmos()
        {
            // So station fittings are visible in the editor without running a server.
            Gizmos.color = new Color(0.3f, 1f, 0.3f, 0.8f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.5f, 0.4f);
            Gizmos.DrawLine(transform.position, transform.position + transform.forward);
        }

        /// <summary>
        /// Static scratch lists that are reused on every call, so PickIn is not reentrant; they are
        /// kept index-aligned with each other.
        /// </summary>
        static readonly List<SpawnPoint> Candidates = new List<SpawnPoint>();

        /// <summary>
        /// For each entry of <see cref="Candidates"/>, the distance to the nearest standing body.
        /// </summary>
        static readonly List<float> Clearance = new List<float>();

        /// <summary>A spawn point in this container, ignoring who is standing where;
        /// <see langword="null"/> when it has none.</summary>
        public static SpawnPoint PickIn(Container container) => PickIn(container, null, 0f);

        /// <summary>
        /// The one spawn rule: among the points in this container, those keeping
        /// <paramref name="minDistance"/> clear of everyone standing — chosen at random among them,
        /// so two players spawning a moment apart do not share the same answer — and where no point
        /// is clear, the point clearest of all. <see langword="null"/> when the container has no
        /// spawn points at all.
        /// </summary>
        public static SpawnPoint PickIn(Container container, List<PlayerController> pawns, float minDistance)
        {
            Candidates.Clear();
            Clearance.Clear();
            foreach (var sp in All)
            {
                // Destroyed points can linger in All until they are disabled, so they are skipped
                // here.
                if (sp == null || !container.Contains(sp.transform.position)) continue;
                Candidates.Add(sp);
                // With no pawn list, every point is counted as infinitely clear and the choice is
                // uniform over all of them.
                Clearance.Add(pawns != null ? NearestPawn(sp.transform.position, pawns) : float.MaxValue);
            }
            if (Candidates.Count == 0) return null;

            SpawnPoint clear = null;
            var seen = 0;
            for (var i = 0; i < Candidates.Count; i++)
                if (Clearance[i] >= minDistance)
                    // Reservoir selection: every clear candidate equally likely, one pass, no list.
                    if (Random.Range(0, ++seen) == 0) clear = Candidates[i];
            if (clear != null) return clear;

            // Fallback when no point is clear. Ties keep the earliest index, so this part is
            // deterministic.
            var widest = 0;
            for (var i = 1; i < Candidates.Count; i++)
                if (Clearance[i] > Clearance[widest]) widest = i;
            return Candidates[widest];
        }

        /// <summary>Straight distance to the nearest live, spawned body, <see cref="float.MaxValue"/>
        /// when there is none.</summary>
        static float NearestPawn(Vector3 position, List<PlayerController> pawns)
        {
            var best = float.MaxValue;
            for (var i = 0; i < pawns.Count; i++)
            {
                var pawn = pawns[i];
                if (pawn == null || !pawn.IsSpawned || pawn.IsDead.Value) continue;
                // Squared distances are compared, and only the winner takes a square root.
                var d = (pawn.transform.position - position).sqrMagnitude;
                if (d < best) best = d;
            }
            // Keeps the MaxValue sentinel, so "nobody standing" is always clear at any
            // minDistance.
            if (best == float.MaxValue) return best;
            return Mathf.Sqrt(best);
        }
    }
}
