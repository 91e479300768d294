using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// A location's authored shape: what terrain flattening and scatter exclusion use. Runtime stays
	/// authoritative; this is how content declares the footprint instead of using magic constants.
	/// </summary>
	[System.Serializable]
	public struct LocationFootprint
	{
		[Tooltip("The flattened ground's shape. None flattens nothing (and keeps nothing clear).")]
		public FootprintShape Shape;
		[Tooltip("Circle: metres from the point to the edge of the flat ground.")]
		[Min(0f)]
		public float Radius;
		[Tooltip("Rectangle: half its width (x) and depth (z), about the point, before the heading turns it.")]
		public Vector2 HalfExtents;
		/// <summary>
		/// Flattening targets the location's ground minus this many metres; 0 puts the terrain
		/// level with it.
		/// </summary>
		[Tooltip("How far below the location's ground the terrain is flattened to. The town brings its own streets and snow bank, so the terrain passes 3 m under them.")]
		[Min(0f)]
		public float GroundDrop;
		/// <summary>
		/// The minimum keeps the easing distance above zero.
		/// </summary>
		[Tooltip("Beyond the flat ground, the terrain eases back to the planet's over this many metres.")]
		[Min(0.01f)]
		public float Blend;
		/// <summary>
		/// Measured from the flat ground's edge, so a 20 m circle with 5 m margin keeps scatter out
		/// to 25 m.
		/// </summary>
		[Tooltip("Scatter and resource nodes are kept off the flat ground and this many metres beyond it.")]
		[Min(0f)]
		public float ClearMargin;
		[Tooltip("Metres from the point to the edge of its settlement claim, where nobody builds. 0: no claim.")]
		[Min(0f)]
		public float ClaimRadius;

		/// <summary>Whether this location reshapes the ground at all.</summary>
		public bool Flattens => Shape != FootprintShape.None;

		/// <summary>A round flat pad.</summary>
		public static LocationFootprint Circle(float radius, float blend, float clearMargin, float drop = 0f)
		{
			// Rectangle fields stay zero; HalfExtents is ignored for a circle.
			return new LocationFootprint
			{
				Shape = FootprintShape.Circle,
				Radius = radius,
				Blend = blend,
				ClearMargin = clearMargin,
				GroundDrop = drop,
			};
		}

		/// <summary>A flat rectangle, turned with the location's heading.</summary>
		public static LocationFootprint Rectangle(Vector2 halfExtents, float blend, float clearMargin, float drop = 0f)
		{
			// Radius stays zero; only HalfExtents sizes a rectangle.
			return new LocationFootprint
			{
				Shape = FootprintShape.Rectangle,
				HalfExtents = halfExtents,
				Blend = blend,
				ClearMargin = clearMargin,
				GroundDrop = drop,
			};
		}
	}
}
