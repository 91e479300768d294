/*
 * A component on a location prefab that holds its authored placement point, footprint, zone, extra
 * clear areas, clearing credit radius and respawn timings, and draws them as editor gizmos when
 * selected. The gizmo pass puts the local Center into world space, then draws the footprint, each
 * KeepClear area and, if enabled, the zone around that point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// Identifies a placed location prefab and records its authored footprint, zone, clearing and
	/// respawn settings. The prefab's origin is not its centre.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class LocationDefinition : MonoBehaviour
	{
		public LocationKind Kind;
		[Tooltip("Where the location's point (its footprint's centre, what its placement positions) is in the prefab's own space. The town's root is off its centre, since it was authored elsewhere.")]
		public Vector3 Center;
		public LocationFootprint Footprint;
		public LocationZone Zone;

		[Tooltip("More ground kept clear of scatter, besides the footprint.")]
		public List<LocationArea> KeepClear = new List<LocationArea>();

		[Header("Clearing")]
		[Tooltip("A location with NPCs (spawn markers) is cleared when all have fallen. The clear counts for every player within this many metres of its point, and everyone who hurt one of its NPCs during the fight.")]
		[Min(10f)]
		public float CreditRadius = 150f;

		[Header("Respawn (HVR-58)")]
		[Tooltip("Once every NPC has fallen, the location repopulates this many minutes later, for everyone. 0: its spawn markers' own (the longest of them). The mesh setting tellatia.campRepopulateSeconds overrides both.")]
		[Min(0f)]
		public float RepopulateMinutes;
		[Tooltip("NPCs that fell while some of the location still stand come back this many minutes after the last fall. 0: each spawn marker's own. Never longer than repopulating.")]
		[Min(0f)]
		public float RegroupMinutes;
		[Tooltip("Its open containers restock this many minutes after they were last stocked. 0: each container marker's own.")]
		[Min(0f)]
		public float RestockMinutes;

		private void OnDrawGizmosSelected()
		{
			Vector3 centre = transform.TransformPoint(Center);
			Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.9f);
			DrawShape(centre, Footprint.Shape, Footprint.Radius, Footprint.HalfExtents);
			Gizmos.color = new Color(0.3f, 1f, 0.3f, 0.6f);
			foreach (LocationArea area in KeepClear)
				DrawShape(centre + transform.rotation * new Vector3(area.Center.x, 0f, area.Center.y), area.Shape, area.Radius, area.HalfExtents);
			if (Zone.Enabled)
			{
				Gizmos.color = new Color(0.3f, 0.7f, 1f, 0.8f);
				// The zone's Offset is placed the same way as the KeepClear areas.
				DrawShape(centre + transform.rotation * new Vector3(Zone.Offset.x, 0f, Zone.Offset.y), Zone.Footprint.Shape, Zone.Footprint.Radius, Zone.Footprint.HalfExtents);
			}
		}

		private void DrawShape(Vector3 centre, FootprintShape shape, float radius, Vector2 half)
		{
			Matrix4x4 savedGizmos = Gizmos.matrix;
			// The matrix uses unit scale, so the drawn shape ignores the transform's scale.
			Gizmos.matrix = Matrix4x4.TRS(centre, transform.rotation, Vector3.one);
			// A rectangle is a 0.1 m thin box, twice each half extent: half (5, 3) draws 10 × 6.
			// FootprintShape.None draws nothing.
			if (shape == FootprintShape.Rectangle)
				Gizmos.DrawWireCube(Vector3.zero, new Vector3(half.x * 2f, 0.1f, half.y * 2f));
			else if (shape == FootprintShape.Circle)
			{
				const int segments = 48;
				for (int i = 0; i < segments; i++)
				{
					// The circle is 48 chords of 7.5° each. The last one ends at 2π, which closes
					// the loop.
					float a0 = i * Mathf.PI * 2f / segments;
					float a1 = (i + 1) * Mathf.PI * 2f / segments;
					Gizmos.DrawLine(new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius,
						new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius);
				}
			}
			// Restoring the matrix keeps later gizmo calls in their own space.
			Gizmos.matrix = savedGizmos;
		}
	}
}
