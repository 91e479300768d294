using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>The things with a place on the star map.</summary>
    public enum MapItemKind : byte
    {
        /// <summary>
        /// Outpost comes after the five location kinds and mirrors their order.
        /// </summary>
        Town, LandingZone, ScavCamp, Derelict, CrashSite, Outpost,
        Contract,
        /// <summary>
        /// The player's own marker on the map.
        /// </summary>
        You,
    }

    /// <summary>
    /// Ordered widest to narrowest view.
    /// </summary>
    public enum StarMapLevel : byte { Galaxy, System, Planet }

    // The palette slots a surface's shader takes. The names are the property names on the materials.
    public enum MapInk
    {
        /// <summary>
        /// The order sets each slot's index in the palette array, so adding a slot in the middle
        /// moves every later one.
        /// </summary>
        Grid, Line, Accent, AccentBright, AccentDim, AccentWash, Text1, Text2, Text3, Well, Range,
        Temperate, Volcanic, Ice, Desert, BarrenMoon, Terrain,
        /// <summary>
        /// Sizes the palette array; keep it last and never use it as a colour.
        /// </summary>
        Count,           // the palette's length: not a colour
    }
}
