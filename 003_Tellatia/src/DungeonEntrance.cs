using Nebula;
using UnityEngine;

namespace Tellatia
{
    // The outside of a dungeon doorway: gives its boundary the key a player enters with, so the
    // same party through the same door lands in the same run, and a player already in a run of
    // this door keeps that run's key.
    [DisallowMultipleComponent]
    public sealed class DungeonEntrance : MonoBehaviour
    {
        [Tooltip("The Nebula boundary at the door. Its Template is the variant's (dungeon/<Variant>).")]
        public InstanceBoundary Boundary;

        [Tooltip("What players call it: a bunker or a cave.")]
        public DungeonStyle Style;

        [Tooltip("Which way they face there, degrees, added to this object's.")]
        public float OutsideYaw;

        [Tooltip("Where a player stands outside the door (this object's space): where someone who signs out or dies inside comes back to.")]
        public Vector3 OutsidePoint = new Vector3(0f, 0f, 6f);

        // The location this entrance is bound to.
        public string LocationId { get; private set; } = "";

        // The variant is the template's: "dungeon/DesertBunkerTower" → "DesertBunkerTower".
        // Blank until the template is set.
        public string Variant => Boundary == null || Boundary.Template == null
            ? ""
            : Dungeons.VariantOf(Boundary.Template.TemplateId) ?? "";

        /// <summary>
        /// A null location becomes empty, which ResolveKey treats as unbound.
        /// </summary>
        public void Bind(string locationId) => LocationId = locationId ?? "";

        private void OnEnable()
        {
            // Inactive children are searched too.
            if (Boundary == null) Boundary = GetComponentInChildren<InstanceBoundary>(true);
            if (Boundary == null) return;
            // The hooks are set on enable and cleared on disable, so a disabled entrance decides
            // no entries.
            Boundary.ResolveKey = ResolveKey;
            Boundary.CanEnter = CanEnter;
        }

        private void OnDisable()
        {
            if (Boundary == null) return;
            Boundary.ResolveKey = null;
            Boundary.CanEnter = null;
        }

        // No key for scavs, non-players, or while the entrance is unbound.
        private string ResolveKey(NetworkIdentity entity)
        {
            if (entity == null || LocationId.Length == 0) return null;
            var player = entity.GetComponent<PlayerController>();
            if (player == null || player.IsScav) return null;
            // Passes the scope the entity is in now, so a player already inside a run can keep its
            // key.
            return KeyFor(entity.ScopeKey, player.CrewId.Value, entity.OwnerIdentity);
        }

        // A player already in a run of this door keeps that run's key; otherwise the key is made
        // from the crew, else the player's own identity.
        public string KeyFor(string currentScope, string crewId, string identity)
        {
            // Both location and variant must match. A run of another door or variant gets a fresh
            // key.
            if (Dungeons.TryParse(currentScope, out DungeonRun current) && current.LocationId == LocationId && current.Variant == Variant)
                return current.Key;
            // With neither a crew nor an identity there is no party, and the boundary gets no key.
            if (string.IsNullOrEmpty(crewId) && string.IsNullOrEmpty(identity)) return null;
            return Dungeons.KeyOf(LocationId, Dungeons.PartyOf(crewId, identity));
        }

        private static bool CanEnter(NetworkIdentity entity, string key)
        {
            var player = entity != null ? entity.GetComponent<PlayerController>() : null;
            // Incapacitated or seated players can't pass, even with a key.
            return player != null && !player.IsScav && !player.IsIncapacitated && !player.IsSeated;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 1f, 0.6f, 0.9f);
            Vector3 door = transform.TransformPoint(OutsidePoint);
            Gizmos.DrawWireSphere(door + Vector3.up, 0.5f);
            // OutsideYaw is added to the object's yaw, the same way the tooltip describes.
            Gizmos.DrawLine(door + Vector3.up, door + Vector3.up + Quaternion.Euler(0, transform.eulerAngles.y + OutsideYaw, 0) * Vector3.forward * 1.5f);
        }
    }
}
