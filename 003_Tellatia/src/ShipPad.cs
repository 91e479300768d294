/*
 * Keeps a static list of enabled landing pads and answers questions about them: which pad has an
 * id, which ship kinds fit, which spawned ships stand in a pad's box, and which other public pad
 * is the nearest free one. Occupancy is a physics overlap of the pad's box, filtered to ship
 * controllers whose replicated scope matches the scope of the pad's container. Shared static
 * buffers hold the overlap hits and results, so each query's result lasts only until the next
 * query. The file ends with byte enums for pad outcomes, reservations, restores and recall
 * actions.
 */
using System;
using System.Collections.Generic;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A ship's landing mark: a box volume in the pad object's own space, standing on its origin
    /// (y from 0 to twice the half extent) and turned with the pad. What is on a pad is whatever spawned
    /// ship overlaps the box in the pad's own scope; the box drawn in the editor is the same one.
    ///
    /// Pads are listed when they are enabled and unlisted when they are disabled.
    /// </summary>
    public sealed class ShipPad : MonoBehaviour
    {
        /// <summary>
        /// Names the pad in logs, the button RPC and the ShipDirector's mesh setting, and is the number players see.
        /// </summary>
        [Tooltip("Names the pad in logs, the button RPC and the ShipDirector's mesh setting, and is the number players see (\"1\" is pad 1). Unique per pad.")]
        public string PadId = "pad";

        /// <summary>
        /// Half extents of the pad volume, in the pad's space; the box stands on the pad's origin (see the class summary).
        /// </summary>
        [Tooltip("Half extents of the pad volume, in the pad's space; the box stands on the pad's origin (see the class summary).")]
        public Vector3 VolumeHalfExtents = new Vector3(7f, 4f, 12f);

        /// <summary>
        /// Anyone may be sent here as a free pad (the town's). Off for an outpost's pad, which only its owner and crew use.
        /// </summary>
        [Tooltip("Anyone may be sent here as a free pad (the town's). Off for an outpost's pad, which only its owner and crew use.")]
        public bool Public = true;

        /// <summary>
        /// A ship left alone here is cleared into storage (PadClearing). Off for an outpost's pad: parking there is the point.
        /// </summary>
        [Tooltip("A ship left alone here is cleared into storage (PadClearing). Off for an outpost's pad: parking there is the point.")]
        public bool ClearIdleShips = true;

        /// <summary>
        /// The largest ship this pad takes (<see cref="ShipKinds.Size"/>). Large for a pod pad with
        /// open ground round it; Small for a pad hemmed in by walls or towers (the spawn town's raised
        /// pad 1, an outpost's pad).
        /// </summary>
        [Tooltip("The largest ship this pad takes (ShipKinds.Size). Large for a pod pad with open ground round it; Small for a pad hemmed in by walls or towers (the spawn town's raised pad 1, an outpost's pad).")]
        public ShipSize MaxShipSize = ShipSize.Large;

        /// <summary>
        /// The ShipDirector parks one unowned ship here when the mesh comes up. Off for a pad with a spawn/recall button.
        /// </summary>
        [Tooltip("The ShipDirector parks one unowned ship here when the mesh comes up. Off for a pad with a spawn/recall button.")]
        public bool ParkShipOnStart;

        /// <summary>Whether a ship of the kind fits this pad.</summary>
        public bool Takes(ShipKind kind)
        {
            // Compares the sizes as byte values, so a pad takes any kind whose size value is no
            // greater than its own.
            return (byte)ShipKinds.Size(kind) <= (byte)MaxShipSize;
        }

        /// <summary>
        /// Where the pad's container comes from when it is not found among its parents; null keeps the
        /// parent lookup.
        /// </summary>
        public Func<Container> ContainerSource;

        /// <summary>
        /// Order follows enabling, and removal on disable keeps disabled and destroyed pads out.
        /// </summary>
        public static readonly List<ShipPad> All = new List<ShipPad>();

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>A listed pad by ID.</summary>
        public static ShipPad Find(string padId)
        {
            // Linear search; if ids repeat, the earliest listed pad wins.
            foreach (ShipPad pad in All)
            {
                if (pad != null && pad.PadId == padId)
                {
                    return pad;
                }
            }

            return null;
        }

        /// <summary>
        /// A free pad: another public pad in the same scope that takes the size, has a call button, is not
        /// taken and is clear now. The nearest to <paramref name="busy"/>, ties going to the lower pad id.
        /// </summary>
        public static ShipPad FindFree(ShipPad busy, Func<ShipPad, bool> taken = null,
            ShipSize size = ShipSize.Small)
        {
            if (busy == null)
            {
                return null;
            }

            // A busy pad with no container gives a null scope, which then matches only other pads
            // without a container.
            string scopeKey = busy.Container != null ? busy.Container.ScopeKey : null;

            ShipPad best = null;

            foreach (ShipPad pad in All)
            {
                // Sizes are compared as enum values, so a pad must reach at least the asked size.
                if (pad == null || pad == busy || !pad.Public || pad.MaxShipSize < size)
                {
                    continue;
                }

                // Pads without a call button are never offered.
                if (ShipPadButton.Find(pad.PadId) == null)
                {
                    continue;
                }

                // Compared by scope key: two containers in one scope share one key.
                if ((pad.Container != null ? pad.Container.ScopeKey : null) != scopeKey)
                {
                    continue;
                }

                // The optional predicate lets a caller exclude more pads; a null predicate
                // excludes none.
                if (taken != null && taken(pad))
                {
                    continue;
                }

                // Checked last, since it runs a physics overlap.
                if (!pad.IsClear)
                {
                    continue;
                }

                if (best == null || IsNearer(busy.transform.position, pad.transform.position, pad.PadId,
                        best.transform.position, best.PadId))
                {
                    best = pad;
                }
            }

            return best;
        }

        /// <summary>
        /// FindFree's metric and tie-break: the nearer of two pads to the point, squared distance first,
        /// and an ordinal order on their ids when those agree.
        /// </summary>
        public static bool IsNearer(Vector3 from, Vector3 a, string aId, Vector3 b, string bId)
        {
            float da = (a - from).sqrMagnitude;
            float db = (b - from).sqrMagnitude;
            // Example: from the origin, a at (3, 0, 4) and b at (0, 0, 5) both give 25, so the ids
            // decide and a with id 1 beats b with id 2. Ordinal order also puts 10 before 2.
            return !Mathf.Approximately(da, db) ? da < db : string.CompareOrdinal(aId, bId) < 0;
        }

        /// <summary>The container holding this pad (the town's, or an outpost's).</summary>
        public Container Container => ContainerSource != null
            ? ContainerSource()
            : GetComponentInParent<Container>();

        /// <summary>The volume's centre, in world space, through this transform's rotation.</summary>
        public Vector3 VolumeCenter =>
            transform.position + transform.rotation * new Vector3(0f, VolumeHalfExtents.y, 0f);

        /// <summary>
        /// Shared overlap buffer: at most 128 colliders are seen per query, and one query's hits
        /// are overwritten by the next.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[128];

        /// <summary>Reused buffer for <see cref="Holds"/> and <see cref="IsClear"/>.</summary>
        private static readonly List<ShipController> Scratch = new List<ShipController>();

        /// <summary>
        /// Every spawned ship with a collider in the volume. A ship whose replicated scope is not the pad's
        /// scope is not on this pad, even when it stands in the same place.
        /// </summary>
        public List<ShipController> ShipsOnPad(List<ShipController> into)
        {
            // Clears the caller's list first. When Holds or IsClear pass Scratch, the answer is
            // replaced by the next such call.
            into.Clear();

            // Queries the physics scene of the pad's own Unity scene, so ships simulated in a
            // different physics scene are not seen.
            PhysicsScene physics = gameObject.scene.GetPhysicsScene();
            Container padBody = Container;
            string padScope = padBody != null ? padBody.ScopeKey : null;
            // The layer mask -1 takes every layer, triggers are ignored, and the box is turned by
            // the pad's rotation around VolumeCenter. Example: half extents (7, 4, 12) on an
            // unrotated pad at the origin give a centre of (0, 4, 0) and a box spanning y from 0
            // to 8.
            int found = physics.OverlapBox(
                VolumeCenter,
                VolumeHalfExtents,
                ShipPad.Overlaps,
                transform.rotation,
                -1,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < found; i++)
            {
                Collider collider = ShipPad.Overlaps[i];
                if (collider == null)
                {
                    continue;
                }

                // Any child collider maps to its ship, and the Contains check lists a ship with
                // many colliders only once.
                ShipController colliding = collider.GetComponentInParent<ShipController>();
                if (colliding == null || !colliding.IsSpawned || into.Contains(colliding))
                {
                    continue;
                }

                // Scope filtering applies only when both the pad's scope and the ship's identity
                // are known; otherwise an overlapping ship counts.
                if (padScope != null && colliding.Identity != null &&
                    colliding.Identity.ScopeKey != padScope)
                {
                    continue;
                }

                into.Add(colliding);
            }

            return into;
        }

        /// <summary>Whether <paramref name="ship"/> is on the pad now.</summary>
        public bool Holds(ShipController ship)
        {
            // Overwrites Scratch, which IsClear shares.
            return ship != null && ShipsOnPad(ShipPad.Scratch).Contains(ship);
        }

        /// <summary>
        /// True when no spawned ship is on the pad (see <see cref="ShipsOnPad"/>).
        /// </summary>
        public bool IsClear
        {
            get
            {
                return ShipsOnPad(ShipPad.Scratch).Count == 0;
            }
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.7f, 0.2f, 0.9f);
            // Drawing in the pad's local space makes the cube match the rotated OverlapBox. The
            // matrix is reset afterwards so later gizmos are not transformed.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(new Vector3(0f, VolumeHalfExtents.y, 0f), VolumeHalfExtents * 2f);

            // Where it faces, so a rotated pad reads at a glance in the editor.
            Gizmos.DrawLine(Vector3.zero, Vector3.forward * VolumeHalfExtents.z);
            Gizmos.matrix = Matrix4x4.identity;
        }
    }

    public enum PadResult : byte
    {
        /// <summary>
        /// Numbered by hand from 1, so a stored or sent value keeps its meaning if entries move.
        /// </summary>
        Spawned = 1, Recalled = 2, Busy = 3, AlreadyHere = 4, InUse = 5, Cooldown = 6,
        Unavailable = 7, CrewAboard = 8, Stored = 9, TooSmall = 10,
    }

    public enum PadReservationDecision : byte
    {
        /// <summary>
        /// Numbered from 1; zero is no decision.
        /// </summary>
        Granted = 1, Occupied = 2, ReservedByOther = 3, NotOwner = 4, NoAnswer = 5,
    }

    /// <summary>
    /// Explicit values start at 1, so a default zero matches none of the named outcomes.
    /// </summary>
    public enum PadRestoreOutcome : byte { Restored = 1, NoRecord = 2, Unavailable = 3, Busy = 4 }

    /// <summary>
    /// Values likewise start at 1, so a default zero is none of these actions.
    /// </summary>
    public enum RecallAction : byte { UseReply = 1, Spawn = 2, RestoreAtPad = 3, Unavailable = 4 }
}
