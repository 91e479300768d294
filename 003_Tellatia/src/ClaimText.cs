using System.Globalization;
using UnityEngine;

namespace Tellatia {

/// <summary>Claim texts: the build refusal, the beacon notices, the verbs.</summary>
public static class ClaimText
{
    /// <summary>The build-refusal banner title.</summary>
    public const string CantBuildTitle = "Can't build here";
    /// <summary>Build refusals: "You can't build in {0}." / "You can't build in someone else's claim.".</summary>
    public const string NotPermittedFormat = "You can't build in {0}.";
    /// <summary>
    /// This is used when the claim has no name.
    /// </summary>
    public const string NotPermittedUnnamed = "You can't build in someone else's claim.";
    public const string NoClaimText = "You can only build inside your claim or your crew's. Place a claim beacon first.";
    public const string UnavailableText = "Building isn't available right now. Try again in a moment.";
    /// <summary>A freshly placed beacon's claim: "{0}'s outpost", with the owner's resolved name.</summary>
    public const string OutpostNameFormat = "{0}'s outpost";
    public const string SomeoneName = "Someone";
    /// <summary>The boundary banner's caption, by claim relation.</summary>
    public const string SettlementCaption = "Settlement";
    public const string OwnOutpostCaption = "Your outpost";
    public const string CrewOutpostCaption = "Crew outpost";
    public const string OutpostCaption = "Outpost";
    /// <summary>Verbs for the claim beacon item: Pick up.</summary>
    public const string PickUpVerb = "Pick up";
    public const string BeaconNoun = "claim beacon";
    public const string NotYourBeaconText = "Not your claim beacon";
    /// <summary>The placement preview's verbs: Place and Cancel.</summary>
    public const string PlaceVerb = "Place";
    public const string PlaceBeaconLabel = "Place claim beacon";
    public const string CancelLabel = "Cancel";
    /// <summary>A placed beacon's notice banner: "Claim placed" with a caption (<see cref="Placed"/>).</summary>
    public const string PlacedTitle = "Claim placed";
    /// <summary>
    /// {0} is the claim name and {1} is the radius rounded to whole metres, so 35.6 shows as 36 m.
    /// </summary>
    public const string PlacedFormat = "{0}. Only you and your crew can build within {1} m of the beacon.";
    /// <summary>A picked-up beacon's notice: title "Claim removed" with a caption (<see cref="Notice"/>).</summary>
    public const string PickedUpTitle = "Claim removed";
    public const string PickedUpText = "The claim beacon is back in your inventory.";
    /// <summary>A refused placement/pick-up's notice banner: this title with that notice's caption.</summary>
    public const string CantPlaceTitle = "Can't place claim beacon";
    public const string CantPickUpTitle = "Can't pick up claim beacon";
    /// <summary>Captions for the beacon notices (<see cref="Notice"/>).</summary>
    public const string OverlapFormat = "Too close to {0}. Claims can't overlap.";
    public const string OverlapUnnamed = "Too close to another claim. Claims can't overlap.";
    /// <summary>
    /// The planet here is fixed text, while the planet beacons actually work on comes from
    /// ClaimCatalog.BeaconPlanetKey. Keep the two in step.
    /// </summary>
    public const string WrongPlanetText = "Claim beacons only work on Tessera.";
    public const string TooFarText = "Too far away. Aim at the ground closer to you.";
    public const string NoGroundText = "Aim at open ground to place it.";
    public const string NoBeaconText = "You don't have a claim beacon. Buy one from the vendor in Frontier Town.";
    public const string NotOwnerText = "Only the player who placed this claim beacon can pick it up.";
    public const string PiecesInsideFormat = "Take down the {0} build pieces in this claim first.";
    public const string OnePieceInsideText = "Take down the build piece in this claim first.";
    public const string NoRoomText = "Not enough space in your inventory for the claim beacon.";
    public const string BeaconUnavailableText = "Claims aren't available right now. Try again in a moment.";

    /// <summary>
    /// Invariant culture keeps the number format the same on every locale.
    /// </summary>
    public static string Placed(string claimName, float radius) =>
        string.Format(CultureInfo.InvariantCulture, PlacedFormat, claimName, Mathf.RoundToInt(radius));

    /// <summary>
    /// An empty name gives the unnamed overlap text. A count of 1 gives the singular pieces text.
    /// Unlisted notices give an empty string.
    /// </summary>
    public static string Notice(ClaimNotice notice, string name, int count = 0) => notice switch
    {
        ClaimNotice.Overlap when !string.IsNullOrEmpty(name) => string.Format(CultureInfo.InvariantCulture, OverlapFormat, name),
        ClaimNotice.Overlap => OverlapUnnamed,
        ClaimNotice.WrongPlanet => WrongPlanetText,
        ClaimNotice.TooFar => TooFarText,
        ClaimNotice.NoGround => NoGroundText,
        ClaimNotice.NoBeacon => NoBeaconText,
        ClaimNotice.NotOwner => NotOwnerText,
        ClaimNotice.PiecesInside when count == 1 => OnePieceInsideText,
        ClaimNotice.PiecesInside => string.Format(CultureInfo.InvariantCulture, PiecesInsideFormat, count),
        ClaimNotice.NoRoom => NoRoomText,
        ClaimNotice.PickedUp => PickedUpText,
        ClaimNotice.Unavailable => BeaconUnavailableText,
        _ => "",
    };

    /// <summary>Covers every non-None <see cref="Tellatia.BuildRefusal"/>.</summary>
    public static string BuildRefusal(BuildRefusal why, string claimName) => why switch
    {
        Tellatia.BuildRefusal.None => "",
        Tellatia.BuildRefusal.NotPermitted when !string.IsNullOrEmpty(claimName) => string.Format(CultureInfo.InvariantCulture, NotPermittedFormat, claimName),
        Tellatia.BuildRefusal.NotPermitted => NotPermittedUnnamed,
        Tellatia.BuildRefusal.NoClaim => NoClaimText,
        _ => UnavailableText,
    };
}
}
