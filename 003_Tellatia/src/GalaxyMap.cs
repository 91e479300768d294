namespace Tellatia
{
    /// <summary>
    /// The inputs to the galaxy's generation: the universe's seed and counts plus the
    /// authored systems, extracted so the generator is testable without scene assets.
    /// A null universe yields settings with no generated systems.
    /// </summary>
    public sealed class GalaxySettings
    {
        /// <summary>
        /// These defaults serve settings made directly or a null passed to Generate. SettingsOf
        /// overwrites all of them for a real universe.
        /// </summary>
        public int Seed = 1;
        public int Count = 120;
        public float Radius = 200f;
        public float MinSeparation = 10f;
        public float ClusterClearance = 14f;
        public System.Collections.Generic.List<AuthoredSystemSpec> Authored
            = new System.Collections.Generic.List<AuthoredSystemSpec>();
    }

    /// <summary>One authored (asset) system, reduced to what the galaxy needs.</summary>
    public sealed class AuthoredSystemSpec
    {
        public int Id;
        public string Name = "";
        public UnityEngine.Vector2 Position;
        public StarClass Star = StarClass.G;
        public StarSystem Asset;
        public System.Collections.Generic.List<AuthoredPlanetSpec> Planets
            = new System.Collections.Generic.List<AuthoredPlanetSpec>();
    }

    /// <summary>One authored (asset) planet: its name/archetype, asset and marker chunk.</summary>
    public sealed class AuthoredPlanetSpec
    {
        public string Name = "";
        /// <summary>
        /// Generate also falls back to "temperate" for any archetype PlanetArchetypes does not
        /// know.
        /// </summary>
        public string Archetype = "temperate";
        public Planet Asset;
        /// <summary>
        /// When false, OrbitChunk is ignored and the marker comes from MarkerOf.
        /// </summary>
        public bool HasOrbitChunk;
        public UnityEngine.Vector3Int OrbitChunk;
    }
}
