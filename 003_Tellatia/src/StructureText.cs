/*
 * Holds the words players see when building and taking down structures: refusal and confirmation
 * texts, build-menu labels and readout hints. Refusal turns the StructureResult of an edit into a
 * message, using its own strings, BuildText's strings and, for a permission refusal, ClaimText.
 * Check does the same for a BuildCheck. Neither keeps any state. Each has a fallback for values it
 * does not list: Refusal gives the unavailable text and Check gives an empty string.
 */
namespace Tellatia
{
/// <summary>
/// What building and taking down structures say - refusals and confirmations, and the words on the
/// build-mode readout. Plain language, second person.
/// </summary>
public static class StructureText
{
    /// <summary>Refusals read by the client from the server's answer.</summary>
    public const string CantBuildTitle = "Can't build here";

    public const string CantTakeDownTitle = "Can't take it down";
    public const string OccupiedText = "Something is already there.";
    public const string NoPieceText = "That piece isn't there anymore.";
    public const string UnknownPieceText = "That piece can't be built.";
    public const string FullText = "This part of the outpost can't hold any more pieces.";
    public const string TooFarText = "Too far away. Move closer and try again.";
    /// <summary>
    /// Besides StructureResult.Unavailable, this is also the catch-all in Refusal, so any result
    /// without its own case shows this retry message.
    /// </summary>
    public const string UnavailableText = "Building isn't available here right now. Move closer and try again.";

    /// <summary>
    /// Done maps to an empty string, which tells the caller there is nothing to refuse. The
    /// claimName argument is read only for NotPermitted, where it is handed to
    /// ClaimText.BuildRefusal. Every other result maps to a fixed string. For example, TooFar gives
    /// TooFarText, and an unlisted value falls to UnavailableText.
    /// </summary>
    public static string Refusal(StructureResult result, string claimName) => result switch
    {
        StructureResult.Done => "",
        StructureResult.Occupied => OccupiedText,
        StructureResult.NoPiece => NoPieceText,
        StructureResult.UnknownPiece => UnknownPieceText,
        StructureResult.Full => FullText,
        StructureResult.NotPermitted => ClaimText.BuildRefusal(BuildRefusal.NotPermitted, claimName),
        StructureResult.NoClaim => "You can only build inside your claim or your crew's. Place a claim beacon first.",
        StructureResult.TooFar => TooFarText,
        StructureResult.NoItem => BuildText.NoItemText,
        StructureResult.NoSupport => BuildText.NoSupportText,
        StructureResult.Buried => BuildText.BuriedText,
        StructureResult.PiecesOnTop => BuildText.PiecesOnTopText,
        StructureResult.CratesOnGrid => BuildText.CratesOnGridText,
        StructureResult.ShipOnPad => BuildText.ShipOnPadText,
        StructureResult.InventoryFull => BuildText.InventoryFullText,
        StructureResult.OnShip => BuildText.OnShipText,
        _ => UnavailableText,
    };
}

/// <summary>
/// What building says on the build-mode readout and in the build menu - plain, second person.
/// </summary>
public static class BuildText
{
    public const string MenuTitle = "Build menu";
    public const string MenuLabel = "Build menu";
    public const string TurnLabel = "Turn piece";
    public const string TakeDownHoldLabel = "Hold to take down";

    public const string TakeDownVerb = "Take down";
    public const string PlaceVerb = "Place";

    /// <summary>
    /// PlaceLabel fills the single {0} here with the piece name, lowercased through
    /// ItemUseText.Lower, so the placeholder must stay.
    /// </summary>
    public const string PlaceFormat = "Place {0}";
    public const string NoneChosenText = "Choose a piece in the build menu.";
    public const string MenuLede = "Pieces you carry, and pieces in crates inside this claim.";
    public const string MenuEmptyTitle = "No build pieces";
    public const string MenuEmptyText = "Craft collapsed pieces at a Fabricator from their blueprints. Carry them, or keep them in a crate inside your claim.";

    /// <summary>e.g. "× 3" - how many of the piece you have.</summary>
    public const string CountFormat = "× {0}";

    /// <summary>e.g. "2 × 2 × 0.3 m" - a piece's width, length and height.</summary>
    public const string CellsFormat = "{0} × {1} × {2} m";

    public const string CloseLabel = "Close";
    public const string ChooseLabel = "Choose";
    public const string NextPieceLabel = "Next piece";

    /// <summary>The build menu's categories.</summary>
    public const string FoundationsCategory = "Foundations and floors";
    public const string WallsCategory = "Walls and doors";
    public const string RoofsCategory = "Roofs";
    public const string RoomsCategory = "Rooms";
    public const string UtilityCategory = "Utility";
    public const string StorageCategory = "Storage";
    public const string LightsCategory = "Lights";

    /// <summary>Power's one rule, on a lit piece's build-menu row.</summary>
    public const string PowerNeededText = "Needs a generator within 20 m";
    public const string PowerNotNeededText = "Not needed";
    public const string PowerGivesText = "Powers pieces within 20 m";
    /// <summary>
    /// StructureText.Refusal returns these texts for the matching StructureResult values, so
    /// editing one changes both the build readout and the refusal shown after an edit.
    /// </summary>
    public const string NoItemText = "You have none to place. Craft one at a Fabricator, or bring it in a crate.";
    public const string NoSupportText = "It needs a floor or level ground under it.";
    public const string BuriedText = "The ground is in the way. Find flatter ground, or build on a foundation.";
    /// <summary>
    /// This has the same wording as StructureText.OccupiedText. Refusal uses that copy and Check
    /// uses this one, so the two must be changed together to keep them the same.
    /// </summary>
    public const string OccupiedText = "Something is already there.";
    public const string PiecesOnTopText = "Take down the pieces standing on it first.";
    public const string CratesOnGridText = "Take the crates off the cargo grid first.";
    public const string ShipOnPadText = "Move the ship off the landing pad first.";
    public const string InventoryFullText = "Not enough space in your inventory for it.";
    public const string OnShipText = "You can't build aboard a ship.";
    public const string NoGroundText = "Aim at the ground or a piece nearby.";

    /// <summary>
    /// These titles go with the confirmation texts. TakenDownFormat's {0} is the name of the piece
    /// that went back into the inventory.
    /// </summary>
    public const string PlacedTitle = "Placed";
    public const string TakenDownTitle = "Taken down";
    public const string TakenDownFormat = "The collapsed {0} is in your inventory.";

    /// <summary>A door's hint verbs.</summary>
    public const string OpenDoorVerb = "Open";
    public const string CloseDoorVerb = "Close";

    /// <summary>e.g. "Place shipping crate", "Place collapsed Lamp".</summary>
    public static string PlaceLabel(string pieceName) => string.Format(System.Globalization.CultureInfo.InvariantCulture, PlaceFormat, ItemUseText.Lower(pieceName));

    /// <summary>A door's and a switch's words, and refusals when using a piece.</summary>
    public const string DoorNoun = "door";
    public const string SwitchOnVerb = "Switch on";
    public const string SwitchOffVerb = "Switch off";
    /// <summary>
    /// The 20 m range is written as plain text here and in PowerNeededText and PowerGivesText, so a
    /// change to the range has to be made in all three.
    /// </summary>
    public const string NoPowerText = "No power. Build a generator within 20 m.";
    public const string NotYourOutpostText = "Only this outpost's owner and their crew can use it.";

    /// <summary>
    /// Only four build checks have text. Any other BuildCheck returns an empty string, which a
    /// caller can take to mean there is no hint to show.
    /// </summary>
    public static string Check(BuildCheck check) => check switch
    {
        BuildCheck.Occupied => OccupiedText,
        BuildCheck.NoSupport => NoSupportText,
        BuildCheck.Buried => BuriedText,
        BuildCheck.PiecesOnTop => PiecesOnTopText,
        _ => "",
    };
}
}
