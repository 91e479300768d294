using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// A bay-mounted bracket of 1 m cells, declared on any prefab. Its world position comes from the
	/// node hierarchy, so it follows its ship under any motion provider; a crate records the grid it
	/// is snapped to by id and its cells as a <see cref="GridPlacement"/>.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class CargoGrid : MonoBehaviour
	{
		/// <summary>Every enabled grid.</summary>
		public static readonly List<CargoGrid> All = new List<CargoGrid>();

		/// <summary>
		/// Cleared for play mode without a domain reload, which would otherwise leave destroyed
		/// grids in the list.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			All.Clear();
		}

		/// <summary>Size in 1 m cells: width (X), height (Y, the stacking limit) and depth (Z).</summary>
		[Tooltip("Size in 1 m cells: width (X), height (Y, the stacking limit) and depth (Z).")]
		public Vector3Int Cells = new(1, 2, 3);

		/// <summary>
		/// The grid's name: the whole id on the ground (unique in the world), or the part after the
		/// hull's id on a ship (unique on the ship).
		/// </summary>
		[Tooltip("The grid's name: the whole id on the ground (unique in the world), or the part after the hull's id on a ship (unique on the ship).")]
		public string LocalId = "hold";

		CargoGridLayout _layout;

		/// <summary>The layout for the current <see cref="Cells"/>, rebuilt when they change.</summary>
		public CargoGridLayout Layout
		{
			get
			{
				// Vector3Int compares by value, so editing Cells at runtime or in the inspector
				// rebuilds the layout on the next access.
				if (_layout == null || _layout.Size != Cells)
					return _layout = new CargoGridLayout(Cells);
				return _layout;
			}
		}

		void OnEnable()
		{
			// Guards against adding the grid twice.
			if (!All.Contains(this))
				All.Add(this);
		}

		void OnDisable()
		{
			All.Remove(this);
		}

		/// <summary>The enabled grid whose <see cref="GridId"/> is <paramref name="gridId"/>, or null.</summary>
		public static CargoGrid Find(string gridId)
		{
			// A null or empty id never matches, not even a grid whose own id is empty.
			if (string.IsNullOrEmpty(gridId))
				return null;
			// Linear scan; if ids repeat, the first enabled grid wins.
			foreach (var grid in All)
				if (grid != null && grid.GridId == gridId)
					return grid;
			return null;
		}

		/// <summary>The enclosing ship, if any; looked up once.</summary>
		public ShipController Ship
		{
			get
			{
				if (!_shipLooked)
				{
					// includeInactive also finds a ship on an inactive parent; the result is
					// cached, so moving the grid under another ship later goes unseen.
					_ship = GetComponentInParent<ShipController>(true);
					_shipLooked = true;
				}

				return _ship;
			}
		}
		ShipController _ship;
		bool _shipLooked;

		/// <summary>
		/// <see cref="LocalId"/> on the ground; on a ship, namespaced under the hull's id —
		/// "&lt;hullId&gt;/&lt;localId&gt;" — and null until the ship is spawned with a hull id.
		/// </summary>
		public string GridId
		{
			get
			{
				var ship = Ship;
				if (ship == null)
					return LocalId;

				// Until the ship is spawned with a hull id, GridId is null, so Find never returns
				// this grid and IsReady is false.
				var hull = ship.IsSpawned ? ship.HullId.Value : null;
				return string.IsNullOrEmpty(hull) ? null : ShipGridId(hull, LocalId);
			}
		}

		/// <summary>The id of a grid aboard a ship: the hull's id, a slash, and the grid's local id.</summary>
		public static string ShipGridId(string hullId, string localId) => hullId + "/" + localId;

		/// <summary>
		/// Where the grid's cargo lives: the enclosing ship's interior while it is spawned (null
		/// before), else the container from <see cref="ContainerSource"/>, else the nearest
		/// <see cref="Container"/> among the parents.
		/// </summary>
		public Container Container
		{
			get
			{
				var ship = Ship;
				if (ship != null)
					return ship.IsSpawned ? ship.Interior : null;

				// The host declared a source: it owns the container's keeping.
				return ContainerSource != null ? ContainerSource() : GetComponentInParent<Container>();
			}
		}

		/// <summary>The host's declared container, when there is one: where cargo grids live and load.</summary>
		public Func<Container> ContainerSource;

		/// <summary>The space the enclosing ship's identity lives in, or null off a ship.</summary>
		Container HostSpace
		{
			get
			{
				var ship = Ship;
				return ship != null && ship.Identity != null ? ship.Identity.Space : null;
			}
		}

		/// <summary>True when this grid can hold cargo right now: enabled, settled id, and a live container.</summary>
		public bool IsReady => isActiveAndEnabled && GridId != null && Container != null;

		/// <summary>A point in scope space, in the grid's local frame.</summary>
		public Vector3 ScopeToGrid(Vector3 scope)
		{
			// Scope to world through the host's space, then world to grid-local.
			return transform.InverseTransformPoint(PhysicsFrames.FromScope(scope, HostSpace));
		}

		public Quaternion ScopeToGrid(Quaternion scope)
		{
			var host = HostSpace;
			// Rotations are converted only while the host is in its simulation pose; otherwise the
			// scope rotation is used as the world rotation.
			var binder = PhysicsFrames.InSimulationPose(host) ? PhysicsFrames.Convert(scope, null, host) : scope;
			return Quaternion.Inverse(transform.rotation) * binder;
		}

		/// <summary>Grid-local to scope space, positions and rotations alike.</summary>
		public Vector3 GridToScope(Vector3 local)
		{
			return PhysicsFrames.ToScope(transform.TransformPoint(local), HostSpace);
		}

		public Quaternion GridToScope(Quaternion local)
		{
			var host = HostSpace;
			var scope = transform.rotation * local;
			return PhysicsFrames.InSimulationPose(host) ? PhysicsFrames.Convert(scope, host, null) : scope;
		}

		/// <summary>A placement's centre and rotation in scope space.</summary>
		public void ScopePose(GridPlacement p, out Vector3 position, out Quaternion rotation)
		{
			position = GridToScope(Layout.CentreOf(p));
			rotation = GridToScope(CargoGridLayout.RotationOf(p));
		}

		/// <summary>
		/// The placement's pose in the *container's* coordinates — where its rigidbody lives.
		/// False if the container is gone, in which case the caller must not touch the crate at all.
		/// </summary>
		public bool ContainerPose(GridPlacement p, out Vector3 position, out Quaternion rotation)
		{
			position = default;
			rotation = Quaternion.identity;

			var container = Container;
			if (container == null)
				return false;

			var parent = container.transform;
			// Goes grid-local to world to container-local, so the grid may sit anywhere under the
			// container.
			position = parent.InverseTransformPoint(transform.TransformPoint(Layout.CentreOf(p)));
			rotation = Quaternion.Inverse(parent.rotation) * transform.rotation * CargoGridLayout.RotationOf(p);
			return true;
		}

		/// <summary>Every spawned crate snapped to this grid, bar <paramref name="except"/>.</summary>
		public List<Snapped> Contents(Crate except = null)
		{
			var list = new List<Snapped>();
			var gridId = GridId;
			// An unsettled id returns an empty list instead of matching crates with no grid id.
			if (gridId == null)
				return list;

			foreach (var crate in Crate.All)
			{
				// Excluding a crate lets it be tested against its own new placement without
				// blocking itself.
				if (crate == null || crate == except || !crate.IsSpawned || !crate.IsSnapped ||
				    crate.SnapGridId.Value != gridId)
					continue;

				list.Add(new Snapped(crate, crate.SnapPlacement));
			}

			return list;
		}

		/// <summary>The placements of <see cref="Contents"/>.</summary>
		public List<GridPlacement> Occupancy(Crate except = null)
		{
			var contents = Contents(except);
			var list = new List<GridPlacement>(contents.Count);
			foreach (var snapped in contents)
				list.Add(snapped.Placement);
			return list;
		}

		/// <summary>
		/// The free, supported slot of any ready grid nearest to a crate held at
		/// <paramref name="scopePosition"/> / <paramref name="scopeRotation"/> (scope space): the crate
		/// keeps its own nearest quarter turn, and a slot counts only within
		/// <see cref="CargoGridLayout.HorizontalReach"/> sideways and <see cref="CargoGridLayout.AboveReach"/>
		/// (crate above the slot) or <see cref="CargoGridLayout.BelowReach"/> (below it) of the crate's
		/// centre. Vertical gaps weigh <see cref="CargoGridLayout.VerticalWeight"/> of a sideways one.
		/// </summary>
		public static bool TryFindSpot(Crate crate, Vector3 scopePosition, Quaternion scopeRotation, out Plan plan)
		{
			plan = default;
			if (crate == null)
				return false;

			var found = false;
			var best = float.MaxValue;
			foreach (var grid in All)
			{
				if (grid == null || !grid.IsReady)
					continue;

				var layout = grid.Layout;
				var local = grid.ScopeToGrid(scopePosition);
				var yaw = Crate.YawStepsOf(grid.ScopeToGrid(scopeRotation).eulerAngles.y);
				var size = Crate.RotatedCells(crate.Cells, yaw);
				List<GridPlacement> occupied = null;
				for (var x = 0; x + size.x <= layout.Size.x; x++)
				for (var y = 0; y + size.y <= layout.Size.y; y++)
				for (var z = 0; z + size.z <= layout.Size.z; z++)
				{
					var candidate = new GridPlacement(new Vector3Int(x, y, z), crate.Cells, yaw);
					var offset = local - layout.CentreOf(candidate);
					var sideways = new Vector2(offset.x, offset.z).magnitude;
					if (sideways > CargoGridLayout.HorizontalReach || offset.y > CargoGridLayout.AboveReach ||
					    -offset.y > CargoGridLayout.BelowReach)
						continue;

					var score = sideways + Mathf.Abs(offset.y) * CargoGridLayout.VerticalWeight;
					if (score >= best)
						continue;

					// Looked up once per grid, and only for a grid with a slot in reach.
					occupied ??= grid.Occupancy(crate);
					if (!layout.CanPlace(candidate, occupied))
						continue;

					best = score;
					plan = new Plan(grid, candidate);
					found = true;
				}
			}

			return found;
		}

		void OnDrawGizmosSelected()
		{
			Gizmos.color = new Color(0.3f, 0.9f, 1f, 0.8f);
			Gizmos.matrix = transform.localToWorldMatrix;
			// The box's base sits on the transform's origin, centred in X and Z.
			Gizmos.DrawWireCube(new Vector3(0f, Cells.y * 0.5f, 0f), Cells);
		}

		public readonly struct Snapped
		{
			public readonly Crate Crate;
			public readonly GridPlacement Placement;

			public Snapped(Crate crate, GridPlacement placement)
			{
				Crate = crate;
				Placement = placement;
			}
		}

		public readonly struct Plan
		{
			public readonly CargoGrid Grid;
			public readonly GridPlacement Placement;

			public Plan(CargoGrid grid, GridPlacement placement)
			{
				Grid = grid;
				Placement = placement;
			}
		}
	}
}
