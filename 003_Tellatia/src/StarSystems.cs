using System;
using Object = UnityEngine.Object;

namespace Tellatia
{
    /// <summary>A star's class plus the rendering it has, computable before anything streams.</summary>
    public readonly struct StarInfo
    {
        public readonly StarClass Class;
        public readonly UnityEngine.Color Color;
        public readonly float Size;

        public StarInfo(StarClass starClass, float size)
        {
            Class = starClass;
            // Colour always follows the class, so it cannot disagree with it.
            Color = ColorOf(starClass);
            Size = size;
        }

        public static UnityEngine.Color ColorOf(StarClass starClass)
        {
            // M red, K orange, G yellow, F white, A blue-white, B blue.
            switch (starClass)
            {
                case StarClass.M: return new UnityEngine.Color(1f, 0.64f, 0.42f);
                case StarClass.K: return new UnityEngine.Color(1f, 0.8f, 0.6f);
                case StarClass.G: return new UnityEngine.Color(1f, 0.95f, 0.84f);
                case StarClass.F: return new UnityEngine.Color(0.98f, 0.98f, 1f);
                case StarClass.A: return new UnityEngine.Color(0.85f, 0.9f, 1f);
                // The default covers B and any other value of the enum.
                default: return new UnityEngine.Color(0.7f, 0.8f, 1f);
            }
        }

        /// <summary>Relative diameter per class (M smallest, B biggest); the generator jitters around this.</summary>
        public static float TypicalSize(StarClass starClass)
        {
            switch (starClass)
            {
                case StarClass.M: return 0.5f;
                case StarClass.K: return 0.8f;
                case StarClass.G: return 1f;
                case StarClass.F: return 1.3f;
                case StarClass.A: return 1.8f;
                // The default covers B and any other value, so an unlisted class draws at the
                // largest size.
                default: return 3.5f;
            }
        }
    }

    /// <summary>
    /// One star system of the galaxy: where it is on the map, what its star looks like, its
    /// planets, and its id. A plain object: the galaxy's immutable map references these.
    /// </summary>
    public sealed class GalaxySystem
    {
        /// <summary>The system's id (authored 1 to 99,999, generated from 100,000 up).</summary>
        public readonly int Id;

        /// <summary>The system's space key.</summary>
        public readonly string SpaceKey;
        public readonly string Name;

        /// <summary>Light-years from the galaxy's centre (the map's frame).</summary>
        public readonly UnityEngine.Vector2 Position;
        public readonly StarInfo Star;

        /// <summary>Planets, inner to outer (read-only view).</summary>
        public System.Collections.Generic.IReadOnlyList<GalaxyPlanet> Planets => PlanetArray;
        public readonly StarSystem Asset;

        /// <summary>This system's seat in its galaxy's array.</summary>
        public readonly int Index;
        public bool IsAuthored => Asset != null;

        /// <summary>Where this system's first planet sits on the space chunk grid (zero chunk for a planetless system).</summary>
        public UnityEngine.Vector3Int SpaceAnchor => PlanetArray.Length == 0
            ? UnityEngine.Vector3Int.zero
            : SystemLayout.SpaceCoordOf(PlanetArray[0].Marker);

        /// <summary>
        /// Set after construction because each planet needs its system to exist first. Empty until
        /// the generator assigns it.
        /// </summary>
        internal GalaxyPlanet[] PlanetArray = Array.Empty<GalaxyPlanet>();

        internal GalaxySystem(int index, int id, string name, UnityEngine.Vector2 position,
            in StarInfo star, StarSystem asset)
        {
            Index = index;
            Id = id;
            // The space key derives only from the id, so systems with different ids get distinct
            // lookups only if SpaceKeyOf keeps ids apart.
            SpaceKey = SystemLayout.SpaceKeyOf(id);
            Name = name;
            Position = position;
            Star = star;
            Asset = asset;
        }

        /// <summary>Light-years, straight line; infinity for null (no such route).</summary>
        public float DistanceTo(GalaxySystem other) =>
            other != null ? UnityEngine.Vector2.Distance(Position, other.Position) : float.PositiveInfinity;

        public override string ToString() => $"{Name} ({SpaceKey})";
    }

    /// <summary>One planet of a system: where its marker points, what it is, and its place as data until someone visits.</summary>
    public sealed class GalaxyPlanet
    {
        public readonly GalaxySystem System;

        /// <summary>0 is nearest the star (the display order; generated orbits are 0-5).</summary>
        public readonly int Orbit;
        public readonly string Key;
        public readonly string Name;
        public readonly string Archetype;

        /// <summary>Authored planets carry their own asset; generated planets have none.</summary>
        public readonly Planet Asset;

        /// <summary>
        /// Where this planet's marker sits in space. Generated planets sit out from the centre
        /// by orbit; authored planets may keep a chunk of their own.
        /// </summary>
        public readonly UnityEngine.Vector3 Marker;

        /// <summary>The planet's biome; null for an archetype with no biome asset in Resources.</summary>
        public PlanetBiome Biome { get; internal set; }

        /// <summary>Its derived variation (seeded by the key), or null when none was derived.</summary>
        public PlanetVariation Variation { get; internal set; }

        /// <summary>
        /// Stays Gentle until Galaxy.Build assigns it from the variation or biome.
        /// </summary>
        public TerrainShape Terrain { get; internal set; } = TerrainShape.Gentle;
        internal GalaxyPlanet(GalaxySystem system, int orbit, string name, string archetype,
            Planet asset, UnityEngine.Vector3 marker)
        {
            System = system;
            Orbit = orbit;
            // The key comes from the system id and orbit. An authored planet's key therefore
            // depends on its position in the asset's planet list.
            Key = SystemLayout.PlanetKeyOf(system.Id, orbit);
            Name = name;
            Archetype = archetype;
            Asset = asset;
            Marker = marker;
        }

        /// <summary>A reference to this planet by its key.</summary>
        public PlanetRef Ref => new PlanetRef(Key);
        public bool IsAuthored => Asset != null;

        public override string ToString() => $"{Name} ({Key})";
    }
}
