using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// An authored star system as an asset: its id, name, place on the galaxy map, star and planets,
    /// inner to outer. <see cref="GalaxySystem"/> is its form at run time.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/World/Star System", fileName = "StarSystem")]
    public sealed class StarSystem : ScriptableObject
    {
        [Tooltip("1 to 99,999, unique in the universe. Its space and planet keys are made from it.")]
        public int SystemId = 1;

        [Tooltip("The name players see (CONTENT_GUIDE.md). Unique in the galaxy.")]
        public string DisplayName = "";

        [Tooltip("Light-years from the galaxy's centre.")]
        public Vector2 Position;

        [Tooltip("The star's spectral class: its colour and size.")]
        public StarClass Star = StarClass.G;

        [Tooltip("The planets, inner to outer: a planet's orbit is its place in this list.")]
        public List<Planet> Planets = new();
    }
}
