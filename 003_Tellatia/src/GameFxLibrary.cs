using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// The assets behind the effects: the two particle materials and the travel and ambience
	/// sounds. Lives in a Resources folder as <see cref="ResourcePath"/>; edit it, and every
	/// effect picks the change up.
	/// </summary>
	[CreateAssetMenu(menuName = "Tellatia/Game FX Library", fileName = "GameFx")]
	public sealed class GameFxLibrary : ScriptableObject
	{
		/// <summary>Where <see cref="GameFx.Library"/> looks for it: Resources makes the load synchronous, at any time.</summary>
		public const string ResourcePath = "GameFx";

		/// <summary>
		/// Either material may be left empty; GameFx then builds a URP Unlit fallback. Renaming a
		/// field loses the value serialized in the asset.
		/// </summary>
		[Header("Particle materials")]
		[Tooltip("URP Particles/Unlit, additive, on Synty's soft circle: glows, sparks, flames.")]
		public Material Additive;

		[Tooltip("URP Particles/Unlit, alpha blended, on Synty's soft circle: dust, smoke, ash, snow.")]
		public Material Soft;

		[Header("Travel (VattalusAssets)")]
		[Tooltip("Hyperspace_In_Phobos: a ship jumping away.")]
		public AudioClip HyperspaceIn;

		[Tooltip("Hyperspace_Out_Phobos: a ship arriving from a jump.")]
		public AudioClip HyperspaceOut;

		[Header("Ambience (VattalusAssets)")]
		[Tooltip("AmbientDrone2: Frontier Town's low machinery bed, and space's drone (pitched down).")]
		public AudioClip Drone;
	}
}
