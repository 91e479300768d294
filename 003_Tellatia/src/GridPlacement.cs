using System;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// A cargo placement: integer cells of the bracket in its own frame, plus a horizontal
	/// quarter-turn count (0..3).
	/// </summary>
	public readonly struct GridPlacement : IEquatable<GridPlacement>
	{
		public readonly Vector3Int Origin;

		/// <summary>The crate's footprint in cells, in the grid's frame: its cells through its quarter turns. Y is always height.</summary>
		public readonly Vector3Int Size;

		public readonly int YawSteps;

		public GridPlacement(Vector3Int origin, Vector3Int crateCells, int yawSteps)
		{
			Origin = origin;
			// Normalized first so Size is rotated by 0..3 steps and equivalent turn counts compare
			// equal.
			YawSteps = Crate.NormalizeYawSteps(yawSteps);
			Size = Crate.RotatedCells(crateCells, YawSteps);
		}

		public Vector3Int End => Origin + Size;

		/// <summary>True when the two boxes share at least one cell; touching faces do not count.</summary>
		public bool Overlaps(GridPlacement other) =>
			Origin.x < other.End.x && other.Origin.x < End.x &&
			Origin.y < other.End.y && other.Origin.y < End.y &&
			Origin.z < other.End.z && other.Origin.z < End.z;

		public bool Equals(GridPlacement other) => Origin == other.Origin && Size == other.Size && YawSteps == other.YawSteps;

		public override bool Equals(object obj) => obj is GridPlacement other && Equals(other);

		/// <summary>
		/// Packs a cell into one int, eight bits per axis, so each axis must lie in 0..255.
		/// </summary>
		public static int PackCell(Vector3Int cell) => (cell.x & 0xFF) | ((cell.y & 0xFF) << 8) | ((cell.z & 0xFF) << 16);

		/// <summary>
		/// Reverses PackCell for 0..255: (1, 2, 3) packs to 197121 and unpacks back; a value
		/// outside that range returns wrapped, 256 as 0 and −1 as 255.
		/// </summary>
		public static Vector3Int UnpackCell(int packed) => new(packed & 0xFF, (packed >> 8) & 0xFF, (packed >> 16) & 0xFF);
	}
}
