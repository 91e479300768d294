using Nebula.World;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// Instantiates placed location prefabs into a system's planet chunks, at their positions relative to
	/// the chunk, applies their variation and binds their dungeon entrances.
	/// </summary>
	public static class LocationContent
	{
		public static void Build(in ChunkContext chunk)
		{
			PlanetRef planet = SystemLayout.PlanetOf(chunk.ScopeKey);
			if (!planet.IsValid)
				return;
			Vector3 cell = chunk.Grid.CellSize;
			// The chunk's centre on x and z, with y at 0: coord 2 with 64 m cells gives 160 m.
			// Placements are absolute, so subtracting this makes them local to the chunk root.
			Vector3 chunkOrigin = new Vector3((chunk.Coord.x + 0.5f) * cell.x, 0f, (chunk.Coord.z + 0.5f) * cell.z);
			foreach (PlacedLocation placed in Locations.InChunk(planet, chunk.Coord))
			{
				if (placed.Prefab == null)
					continue;
				// Instantiated with worldPositionStays false, so the local position and rotation
				// set next are taken relative to the chunk root.
				GameObject go = UnityEngine.Object.Instantiate(placed.Prefab, chunk.Root, false);
				go.name = "location " + placed.Id;
				go.transform.SetLocalPositionAndRotation(placed.RootPosition - chunkOrigin, placed.Rotation);
				// Variation and entrance binding both run before any stripping, so they still see
				// every renderer and child.
				LocationVariation.Apply(go, placed.Id);
				// Includes inactive children, so entrances hidden by variation are still bound to
				// this placement's id.
				foreach (DungeonEntrance entrance in go.GetComponentsInChildren<DungeonEntrance>(true))
					entrance.Bind(placed.Id);
				if (chunk.IsHeadless)
					StripPresentation(go);
				Nebula.NebulaLog.Info("[locations] " + placed.Id + " built in " + chunk.ScopeKey
					+ " chunk " + chunk.Coord + " at " + go.transform.position + " (absolute "
					+ placed.RootPosition + ", heading " + placed.Heading.ToString("0.#") + ")");
			}
		}

		/// <summary>
		/// Removes a location subtree's presentation on a headless chunk: particle systems are
		/// deactivated; renderers (except particle system renderers), LOD groups, lights, reflection
		/// probes and audio sources are destroyed.
		/// </summary>
		public static void StripPresentation(GameObject root)
		{
			// Particle systems are deactivated rather than destroyed, and their renderers are
			// spared below, since a particle system keeps its own renderer.
			foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
				system.gameObject.SetActive(false);
			foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
				if (!(renderer is ParticleSystemRenderer))
					UnityEngine.Object.Destroy(renderer);
			foreach (LODGroup lodGroup in root.GetComponentsInChildren<LODGroup>(true))
				UnityEngine.Object.Destroy(lodGroup);
			foreach (Light light in root.GetComponentsInChildren<Light>(true))
				UnityEngine.Object.Destroy(light);
			foreach (ReflectionProbe probe in root.GetComponentsInChildren<ReflectionProbe>(true))
				UnityEngine.Object.Destroy(probe);
			foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
				UnityEngine.Object.Destroy(audio);
		}
	}
}
