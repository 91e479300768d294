using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The job board: a terminal that publishes crate deliveries. A player takes a job, brings
    /// matching crates to the pad, and is paid on delivery.
    ///
    /// <para>The pad is a rectangle on the floor: its centre and axes are what crates are checked
    /// against — inside the rectangle and within a few metres above its plane, so stacked crates
    /// count. Reach is a sphere around the use spot.</para>
    /// </summary>
    public sealed class JobBoard : MonoBehaviour
    {
        // --- Config --------------------------------------------------------------------------------

        [Tooltip("Names this board in the store and the RPCs; delivery contracts from it name it as " +
                 "their target. Unique per town.")]
        public string BoardId = "town";

        /// <summary>
        /// InReach adds Slack on top of this, so the default 8 m becomes 9.5 m on the worker.
        /// </summary>
        [Tooltip("How far from the use spot (metres, from the player's eyes) a player may use the board. " +
                 "The worker allows Slack more.")]
        public float Reach = 8f;

        /// <summary>The extra reach the worker allows, in metres.</summary>
        public const float Slack = 1.5f;

        [Tooltip("Where a player using the board stands: in front of the terminal, on the floor. " +
                 "Reach is measured from it.")]
        public Transform UseSpot;

        [Tooltip("The delivery pad: its position is the centre of the marked square on the floor, " +
                 "its axes the square's.")]
        public Transform DeliveryPad;

        [Tooltip("Half the delivery pad's size on the floor (x, z), in metres. A crate whose centre is " +
                 "over it is on the pad.")]
        public Vector2 PadHalfSize = new Vector2(2f, 2f);

        [Tooltip("How high above the pad a crate's centre may be and still count (stacked crates), " +
                 "in metres.")]
        public float PadHeight = 4.5f;

        /// <summary>Every enabled board.</summary>
        public static readonly List<JobBoard> All = new List<JobBoard>();

        /// <summary>
        /// Only enabled boards are in All, so Find never returns a disabled board.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>The board with this id, in this frame.</summary>
        public static JobBoard Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var board in All)
                if (board != null && board.BoardId == id) return board;
            return null;
        }

        /// <summary>
        /// Without a UseSpot, reach is measured from the board's own position.
        /// </summary>
        Transform Spot => UseSpot != null ? UseSpot : transform;

        /// <summary>A player's distance from the board, by their eyes, in the board's scene.</summary>
        public float DistanceFrom(PlayerController pawn)
        {
            // A player in another scene, or one with no Identity, is infinitely far, so InReach is
            // false for any slack.
            if (pawn == null || pawn.Identity == null ||
                pawn.gameObject.scene != gameObject.scene) return float.PositiveInfinity;
            // The eyes go through ToScope before they are compared with the use spot.
            return Vector3.Distance(pawn.Identity.ToScope(pawn.EyePosition), Spot.position);
        }

        public bool InReach(PlayerController pawn, float slack = 0f) => DistanceFrom(pawn) <= Reach + slack;

        // --- The pad -------------------------------------------------------------------------------

        /// <summary>Is a crate's centre over the delivery pad (and within its height)?</summary>
        public bool IsOnPad(Crate crate)
        {
            // A held crate never counts, even over the pad.
            if (crate == null || DeliveryPad == null || crate.IsHeld ||
                crate.gameObject.scene != gameObject.scene) return false;
            var frame = crate.Identity;
            return IsOverPad(frame != null ? frame.ToScope(crate.transform.position) : crate.transform.position);
        }

        /// <summary>Is a point over the pad (the rectangle's footprint, up to PadHeight above its plane)?</summary>
        public bool IsOverPad(Vector3 point)
        {
            if (DeliveryPad == null) return false;
            // Only the pad's rotation is undone, not its scale, so PadHalfSize and PadHeight stay
            // in metres whatever the pad's scale.
            Vector3 local = Quaternion.Inverse(DeliveryPad.rotation) * (point - DeliveryPad.position);
            return Mathf.Abs(local.x) <= PadHalfSize.x && Mathf.Abs(local.z) <= PadHalfSize.y &&
                   local.y >= -0.25f && local.y <= PadHeight;
        }

        /// <summary>Unheld crates whose centre is over the pad — the only crates a delivery counts.</summary>
        public List<Crate> CratesOnPad(List<Crate> into = null)
        {
            into = into ?? new List<Crate>();
            // A list passed in is cleared and reused, so its earlier contents are lost.
            into.Clear();

            // Every spawned crate that has items.
            foreach (var crate in Crate.All)
            {
                if (crate == null || !crate.IsSpawned || crate.Items == null) continue;
                if (IsOnPad(crate)) into.Add(crate);
            }

            // Nearest the pad centre first, so the order is a deterministic function of the pad.
            if (DeliveryPad != null)
            {
                var origin = DeliveryPad.position;
                into.Sort((a, b) => (a.transform.position - origin).sqrMagnitude
                    .CompareTo((b.transform.position - origin).sqrMagnitude));
            }
            return into;
        }

        // --- Editor aids ------------------------------------------------------------------------------

        void OnDrawGizmosSelected()
        {
            if (DeliveryPad != null)
            {
                Gizmos.color = new Color(1f, 0.8f, 0.3f, 0.8f);
                // The box is raised by half its height so it spans from the plane to PadHeight. It
                // does not show the 0.25 m below the plane.
                Gizmos.matrix = Matrix4x4.TRS(DeliveryPad.position + DeliveryPad.up * (PadHeight * 0.5f),
                    DeliveryPad.rotation, Vector3.one);
                Gizmos.DrawWireCube(Vector3.zero, new Vector3(PadHalfSize.x * 2f, PadHeight, PadHalfSize.y * 2f));
            }
            // The matrix is reset so the reach sphere is drawn in world space.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.5f);
            Gizmos.DrawWireSphere(Spot.position, Reach);
        }
    }
}
