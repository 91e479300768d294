using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Where NPCs stand inside a location prefab: a child of the location's root with its
    /// transform at the exact place. Each child transform of the marker is one NPC's spot,
    /// in order; NPCs beyond the children stand on a ring around the marker.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpawnMarker : LocationMarker
    {

        /// <summary>Who stands here.</summary>
        [Tooltip("Who stands here.")]
        public SpawnGroup Group;

        /// <summary>An NPC never chases further than this (metres) from the marker.</summary>
        [Tooltip("An NPC never chases further than this (metres) from the marker.")]
        [Min(5f)] public float LeashRadius = 45f;

        /// <summary>A calm NPC wanders this far (metres) from its spot.</summary>
        [Tooltip("A calm NPC wanders this far (metres) from its spot.")]
        [Min(0f)] public float PatrolRadius = 8f;

        /// <summary>Respawn: NPCs that fell, while some of the location still stand, come back this long after the last fall.</summary>
        [Tooltip("Respawn: NPCs that fell, while some of the location still stand, come back this long after the last fall.")]
        [Min(0.1f)] public float RegroupMinutes = 5f;

        /// <summary>Once the whole location is cleared, it repopulates this long after (the longest of its spawn markers'). The mesh setting tellatia.campRepopulateSeconds overrides it.</summary>
        [Tooltip("Once the whole location is cleared, it repopulates this long after (the longest of its spawn markers'). The mesh setting tellatia.campRepopulateSeconds overrides it.")]
        [Min(0.1f)] public float RepopulateMinutes = 20f;

        /// <summary>NPCs with no child spot stand on a ring this many metres from the marker.</summary>
        [Tooltip("NPCs with no child spot stand on a ring this many metres from the marker.")]
        [Min(0f)] public float SpreadRadius = 6f;

        /// <summary>The spot and heading of NPC `index` of `count`: its child transform when it has one, else a spread around the marker.</summary>
        public static (Vector3 position, Quaternion direction) SpotOf(
            Transform marker, int index, int count, float spread)
        {
            // Child spots are taken in hierarchy order; with more children than NPCs the extra
            // children are unused.
            if (index < marker.childCount)
            {
                var child = marker.GetChild(index);
                return (child.position, child.rotation);
            }
            // Only NPCs without a child spot share the ring: 2 children and 5 NPCs put 3 at 0, 120
            // and 240 degrees around the marker's own heading.
            var free = Mathf.Max(1, count - marker.childCount);
            var angle = (index - marker.childCount) * 360f / free;
            var heading = marker.rotation * Quaternion.Euler(0f, angle, 0f);
            // Ring spots face outward from the marker, along the heading that placed them.
            return (marker.position + heading * Vector3.forward * spread, heading);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.35f, 0.25f, 0.9f);
            DrawCircle(transform.position, LeashRadius);
            Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.9f);
            // Without a group the gizmo shows one spot per child, so child spots can be laid out
            // before a group is assigned.
            var count = Group != null ? Group.Count : transform.childCount;
            for (var i = 0; i < count; i++)
            {
                var (position, direction) = SpotOf(transform, i, count, SpreadRadius);
                // A heading tick from the spot, and the patrol circle around it.
                Gizmos.DrawWireSphere(position + Vector3.up * 0.9f, 0.4f);
                Gizmos.DrawLine(position + Vector3.up * 0.9f,
                    position + Vector3.up * 0.9f + direction * Vector3.forward);
                DrawCircle(position, PatrolRadius);
            }
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.35f, 0.25f, 0.6f);
            Gizmos.DrawWireCube(transform.position + Vector3.up, new Vector3(0.6f, 2f, 0.6f));
        }

        static void DrawCircle(Vector3 centre, float radius)
        {
            const int steps = 48;
            // The circle lies flat in world XZ at the centre's height, independent of the marker's
            // rotation.
            var previous = centre + Vector3.right * radius;
            for (var i = 1; i <= steps; i++)
            {
                var angle = i * Mathf.PI * 2f / steps;
                var next = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
