/*
 * Holds fixed per-kind facts for the two ship kinds: names, summaries, owner-key tags and
 * enclosure size. Each is chosen by testing for Minerva, with every other kind treated as
 * Starhopper.
 */
using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>What a ship is told apart by, for a mesh and for who may fly it.</summary>
    public static class ShipKinds
    {
        /// <summary>All kinds, in id order.</summary>
        public static readonly IReadOnlyList<ShipKind> All = new[] { ShipKind.Starhopper, ShipKind.Minerva };

        /// <summary>Whether a kind id decodes back to a kind the mesh knows.</summary>
        public static bool IsDefined(byte value)
        {
            // Accepts only the ids 0 and 1, one for each entry in All.
            return value <= 1;
        }

        /// <summary>The name a ship is called everywhere a mesh is chosen.</summary>
        public static string DisplayName(ShipKind kind)
        {
            return kind == ShipKind.Minerva ? "Minerva" : "Starhopper";
        }

        /// <summary>What a ship of the kind is, as a pad decides to take it.</summary>
        public static string Summary(ShipKind kind)
        {
            return kind == ShipKind.Minerva
                ? "A corvette with a bridge, quarters and a cargo bay, for a crew. Needs a large pad."
                : "A light ship for short hauls. Fits every pad.";
        }

        /// <summary>A kind's tag in the owner keys; empty for the original, so its keys are unchanged.</summary>
        public static string KeyTag(ShipKind kind)
        {
            // Owner keys therefore read ship:minerva: plus digits for Minerva and ship: plus
            // digits otherwise (see ShipOwnership.ShipKey).
            return kind == ShipKind.Minerva ? "minerva" : "";
        }

        /// <summary>How big a kind's enclosure is (see <see cref="ShipSize"/>).</summary>
        public static ShipSize Size(ShipKind kind)
        {
            // Compared numerically against a pad's MaxShipSize in ShipPad.Takes.
            return kind == ShipKind.Minerva ? ShipSize.Large : ShipSize.Small;
        }
    }
}
