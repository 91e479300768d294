using Nebula.Spatial;

namespace Tellatia
{

    /// <summary>
    /// Who is allowed to pilot a <see cref="ShipController"/>. An ownerless ship can be boarded by anyone; otherwise the owner and crewmates can board, and nobody else can.
    /// Crew membership is the shared `CrewId` value of ship and pawn. Pure decision functions (taking primitives) plus convenience wrappers
    /// over <see cref="ShipController"/>/<see cref="PlayerController"/>.
    /// </summary>
    public static class ShipAccess
    {
        /// <summary>
        /// Shown to players whenever CanUse returns false.
        /// </summary>
        public const string NotYourShipText = "Not your ship";

        /// <summary>Primitive form: owners + ship-board crews (an empty ship owner makes the ship a wildcard — an un-bootstrapped ship is boardable by anyone).</summary>
        public static bool CanUse(string shipOwner, string shipCrew, string pawnOwner, string pawnCrew)
        {
            if (string.IsNullOrEmpty(shipOwner)) return true;                                    // ownerless ship — anyone may pilot
            // Both ids must be non-empty to match, so a pawn with no owner identity never counts
            // as owner of anything; an ownerless ship was already let through above.
            if (!string.IsNullOrEmpty(pawnOwner) && pawnOwner == shipOwner) return true;        // owner
            return IsCrewmate(shipCrew, pawnCrew);                                              // crewmate
        }

        /// <summary>Wrapper: a null ship (nothing to board) is always usable; a null pawn (nothing does the boarding) never is.</summary>
        public static bool CanUse(ShipController ship, PlayerController pawn)
        {
            if (ship == null) return true;
            // A null ship returns true before this, so a null pawn is refused only when there is a
            // real ship.
            if (pawn == null) return false;
            return CanUse(ship.OwnerIdentity.Value, ship.CrewId.Value, ShipOwnership.OwnerOf(pawn), pawn.CrewId.Value);
        }

        /// <summary>True when both crew ids are NON-empty and equal — two players with empty crew ids shouldn't automatically count as crew (otherwise un-bootstrapped players all board each other's un-owned ships); the owner check above handles that case.</summary>
        public static bool IsCrewmate(string shipCrew, string pawnCrew) =>
            !string.IsNullOrEmpty(shipCrew) && pawnCrew == shipCrew;

        /// <summary>
        /// Null-tolerant twin of the primitive check: a missing ship or pawn yields false here,
        /// unlike CanUse, where a null ship allows boarding.
        /// </summary>
        public static bool IsCrewmate(ShipController ship, PlayerController pawn) =>
            ship != null && pawn != null && IsCrewmate(ship.CrewId.Value, pawn.CrewId.Value);
    }
}
