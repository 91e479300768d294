using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Crate vending at a depot counter: a button takes a crate of its size. The dispenser owns
    /// the drop spot, the cooldown and where the crate appears. The crate spawns under the
    /// container the dispenser sits in.
    /// </summary>
    public sealed class CrateDispenser : MonoBehaviour
    {
        /// <summary>Every enabled dispenser in the scene, so a press can be resolved by id.</summary>
        public static readonly List<CrateDispenser> All = new List<CrateDispenser>();

        /// <summary>Names this dispenser in the press RPC. Unique per town.</summary>
        [Tooltip("Names this dispenser in the press RPC. Unique per town.")]
        public string DispenserId = "town";

        /// <summary>
        /// The drop spot: its position is the centre of the marked square on the floor; crates
        /// appear on it, turned with it.
        /// </summary>
        [Tooltip("The drop spot: its position is the centre of the marked square on the floor; crates appear on it, turned with it.")]
        public Transform DropSpot;

        /// <summary>Half extents of the space above the drop spot that must be clear (an 8 SSU crate fits inside it).</summary>
        [Tooltip("Half extents of the space above the drop spot that must be clear (an 8 SSU crate fits inside it).")]
        public Vector3 DropHalfExtents = new Vector3(1.15f, 1.05f, 1.05f);

        /// <summary>Seconds between two crates from this dispenser, so a double press never spawns two.</summary>
        [Tooltip("Seconds between two crates from this dispenser, so a double press never spawns two.")]
        public float CooldownSeconds = 1.5f;

        public const string BlockedText = "Drop spot blocked";

        /// <summary>Gap between the floor top and the crate's bottom face, so it never starts intersecting it.</summary>
        private const float FloorClearance = 0.05f;
        /// <summary>
        /// One shared buffer serves every dispenser, so a query holding more than 16 colliders only
        /// sees the first 16. Sharing it is fine because each IsBlocked call reads it back before
        /// returning.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[16];

        /// <summary>
        /// This is the unscaled time at which the next press is accepted. Only a successful spawn
        /// moves it forward, so a blocked or failed press can be retried at once.
        /// </summary>
        private float _readyAt;

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Ids are compared exactly, and the first enabled match wins. If two dispensers share an
        /// id, the later one can never be reached through a press. Null entries are skipped. The
        /// method returns null when nothing matches.
        /// </summary>
        public static CrateDispenser Find(string id)
        {
            foreach (var d in All)
                if (d != null && d.DispenserId == id) return d;
            return null;
        }

        /// <summary>The button on this dispenser selling <paramref name="size"/>, or null.</summary>
        public CrateDispenserButton Button(CrateSize size)
        {
            // A button nested under this dispenser but wired to some other dispenser is not
            // counted. If two buttons sell the same size, the first one in hierarchy order is
            // returned.
            foreach (var b in GetComponentsInChildren<CrateDispenserButton>())
                if (b.Size == size && b.Dispenser == this) return b;
            return null;
        }

        /// <summary>The container the dispensed crates spawn under: the one this dispenser sits in (null in the open world).</summary>
        public Container Container => GetComponentInParent<Container>();

        /// <summary>The drop spot, or the dispenser itself when none is set.</summary>
        private Transform Spot => DropSpot != null ? DropSpot : transform;

        /// <summary>The centre of the volume that must be clear for a crate to be dispensed.</summary>
        public Vector3 DropVolumeCenter => Spot.position + Spot.up * (FloorClearance + DropHalfExtents.y);

        /// <summary>True when a body with a rigidbody occupies the drop volume; the blocking collider comes back for the log line.</summary>
        public bool IsBlocked(out Collider by)
        {
            by = null;
            Collider[] overlaps = Overlaps;
            // The box uses every layer and ignores triggers, so trigger volumes never block the
            // spot. It is centred FloorClearance above the spot and rotated with the spot, so it
            // matches the crate's pose.
            var hits = gameObject.scene.GetPhysicsScene()
                .OverlapBox(DropVolumeCenter, DropHalfExtents, overlaps, Spot.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var c = overlaps[i];
                // Only colliders attached to a rigidbody block, such as crates, pawns and loose
                // bodies. The floor and counter overlap the box but do not count.
                if (c == null || c.attachedRigidbody == null) continue; // static scenery does not block
                by = c;
                return true;
            }
            return false;
        }

        /// <summary>True when the drop spot is occupied.</summary>
        public bool IsBlocked() => IsBlocked(out _);

        /// <summary>Where a crate of this size appears: flat on the drop spot.</summary>
        public Vector3 DropPosition(CrateSize size)
            => Spot.position + Spot.up * (Crate.CellsOf(size).y * 0.5f + FloorClearance);

        /// <summary>
        /// The press: validate, spawn, start the cooldown. The outcome is logged and reported back
        /// to <paramref name="pawn"/>.
        /// </summary>
        public void Dispense(PlayerController pawn, CrateSize size)
        {
            // A press without a pawn is still honoured. It is logged under "?" and no result is
            // sent back to anyone.
            string who = pawn != null ? pawn.PlayerName.Value : "?";
            DispenseResult result;
            string detail;
            // The cooldown is checked before blocking, so a quick double press is reported as
            // Cooldown even though the first crate now sits on the spot. Unscaled time keeps the
            // gap independent of Time.timeScale.
            if (Time.unscaledTime < _readyAt)
            {
                result = DispenseResult.Cooldown;
                detail = "pressed again within the cooldown";
            }
            else if (IsBlocked(out var by))
            {
                result = DispenseResult.Blocked;
                // IsBlocked only returns true with a collider that has an attached rigidbody, so
                // by.attachedRigidbody is non-null here.
                detail = $"{by.attachedRigidbody.name} is on the drop spot";
            }
            else
            {
                // The crate's bottom face sits FloorClearance above the spot. For a crate 2 cells
                // high the centre is 2 × 0.5 + 0.05 = 1.05 up the spot's up axis.
                var crate = Crate.Spawn(size, DropPosition(size), Spot.rotation, Container);
                result = crate != null ? DispenseResult.Dispensed : DispenseResult.Unavailable;
                detail = crate != null ? crate.ToString() : "spawn failed";
                if (crate != null) _readyAt = Time.unscaledTime + CooldownSeconds;
            }

            NebulaLog.Info($"[crate] dispenser '{DispenserId}' {who} took a {Crate.DisplayNameOf(size)}: {result} ({detail})");
            if (pawn != null)
                pawn.NotifyDispenseResult(DispenserId, size, result);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.8f, 0.3f, 0.8f);
            // The gizmo draws the same box, centre and rotation that IsBlocked tests, so the
            // outline shown in the editor is the real blocking volume.
            Gizmos.matrix = Matrix4x4.TRS(DropVolumeCenter, Spot.rotation, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, DropHalfExtents * 2f);
        }
    }
}
