using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// A grid's cell geometry: placements are integer cell boxes in the bracket's own frame, with a
	/// horizontal quarter-turn count (0..3).
	/// </summary>
	public sealed partial class CargoGridLayout
	{
		/// <summary>Horizontal neighbour reach, metres.</summary>
		public const float HorizontalReach = 1.1f;

		/// <summary>Vertical reach above, metres.</summary>
		public const float AboveReach = 2.6f;

		/// <summary>Vertical reach below, metres.</summary>
		public const float BelowReach = 0.8f;

		/// <summary>Relative weight of a vertical gap against a horizontal one when ranking otherwise equal distances.</summary>
		public const float VerticalWeight = 0.25f;

		public readonly Vector3Int Size;

		public CargoGridLayout(Vector3Int size)
		{
			// A negative axis becomes 0.
			Size = new Vector3Int(Mathf.Max(0, size.x), Mathf.Max(0, size.y), Mathf.Max(0, size.z));
		}

		/// <summary>
		/// Origin (0, 0, 0) with Size (2, 1, 1) gives MinCorner + (1, 0.5, 0.5).
		/// </summary>
		public Vector3 CentreOf(GridPlacement p) => MinCorner + (Vector3)p.Origin + (Vector3)p.Size * 0.5f;

		/// <summary>The rotation of a placement's quarter turns.</summary>
		public static Quaternion RotationOf(GridPlacement p) => Crate.YawRotation(p.YawSteps);

		/// <summary>True when <paramref name="p"/> overlaps none of <paramref name="occupied"/>.</summary>
		public static bool IsFree(GridPlacement p, IReadOnlyList<GridPlacement> occupied)
		{
			// A null list counts as an empty grid.
			if (occupied == null)
				return true;
			for (var i = 0; i < occupied.Count; i++)
				if (occupied[i].Overlaps(p))
					return false;

			return true;
		}

		/// <summary>
		/// Everything a load decision asks of a candidate placement: inside the grid, clear of
		/// <paramref name="occupied"/> and supported.
		/// </summary>
		public bool CanPlace(GridPlacement p, IReadOnlyList<GridPlacement> occupied) =>
			Inside(p) && IsFree(p, occupied) && IsSupported(p, occupied);
	}
}
