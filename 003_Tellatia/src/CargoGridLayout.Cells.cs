using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
	public sealed partial class CargoGridLayout
	{
		/// <summary>
		/// The grid-local corner of cell (0, 0, 0): the box's base sits on the grid's origin, centred
		/// in X and Z, so a 2 x 1 x 3 grid starts at (-1, 0, -1.5).
		/// </summary>
		public Vector3 MinCorner => new Vector3(-Size.x * 0.5f, 0f, -Size.z * 0.5f);

		/// <summary>True when every cell of <paramref name="p"/> lies within the grid.</summary>
		public bool Inside(GridPlacement p) =>
			p.Origin.x >= 0 && p.Origin.y >= 0 && p.Origin.z >= 0 &&
			p.End.x <= Size.x && p.End.y <= Size.y && p.End.z <= Size.z;

		/// <summary>
		/// True when <paramref name="p"/> stands on the floor of the grid, or when every cell under
		/// its footprint is taken by a placement of <paramref name="occupied"/>: nothing hangs over a
		/// gap.
		/// </summary>
		public bool IsSupported(GridPlacement p, IReadOnlyList<GridPlacement> occupied)
		{
			if (p.Origin.y == 0)
				return true;
			if (occupied == null)
				return false;
			int below = p.Origin.y - 1;
			for (int x = p.Origin.x; x < p.End.x; x++)
				for (int z = p.Origin.z; z < p.End.z; z++)
					if (!Covers(occupied, new Vector3Int(x, below, z)))
						return false;
			return true;
		}

		/// <summary>
		/// The indices of every placement resting on <paramref name="index"/>'s, directly or on
		/// others that do: what comes free when it is lifted out. Not <paramref name="index"/> itself.
		/// </summary>
		public static List<int> StackAbove(IReadOnlyList<GridPlacement> placements, int index)
		{
			var above = new List<int>();
			if (placements == null || index < 0 || index >= placements.Count)
				return above;
			var pending = new Queue<int>();
			pending.Enqueue(index);
			while (pending.Count > 0)
			{
				GridPlacement under = placements[pending.Dequeue()];
				for (int i = 0; i < placements.Count; i++)
				{
					if (i == index || above.Contains(i) || !RestsOn(placements[i], under))
						continue;
					above.Add(i);
					pending.Enqueue(i);
				}
			}
			return above;
		}

		static bool Covers(IReadOnlyList<GridPlacement> occupied, Vector3Int cell)
		{
			for (int i = 0; i < occupied.Count; i++)
			{
				GridPlacement o = occupied[i];
				if (cell.x >= o.Origin.x && cell.x < o.End.x && cell.y >= o.Origin.y && cell.y < o.End.y &&
				    cell.z >= o.Origin.z && cell.z < o.End.z)
					return true;
			}
			return false;
		}

		// Its base on the other's top, with the footprints overlapping.
		static bool RestsOn(GridPlacement top, GridPlacement under) =>
			top.Origin.y == under.End.y &&
			top.Origin.x < under.End.x && under.Origin.x < top.End.x &&
			top.Origin.z < under.End.z && under.Origin.z < top.End.z;
	}
}
