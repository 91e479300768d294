/*
 * A ScriptableObject, loaded from Resources, that holds the claim beacon and entry-banner settings
 * and derives the settlement claims from the placed locations. Settlements keeps each location
 * with a positive claim radius. It caches the result until Locations.All returns a different
 * collection object. Default loads the asset once and falls back to a new instance, so it never
 * returns null. Static caches are cleared at subsystem registration. Settlement.ToSpec turns a row
 * into an economy ClaimSpec whose id comes from ClaimRules.SettlementClaimId.
 */
using UnityEngine;
using Nebula.World;

namespace Tellatia {

/// <summary>
/// Every claim the world starts with: the settlements, taken from the placed locations that have a
/// claim radius, plus the claim beacon settings. Read by ClaimService (which puts the settlements
/// in the store) and ClaimTracker.
/// </summary>
[CreateAssetMenu(menuName = "Tellatia/Claim Catalog", fileName = "ClaimCatalog")]
public sealed class ClaimCatalog : ScriptableObject
{
    public const string ResourcePath = "ClaimCatalog";

    [Header("Claim beacon")]
    [Tooltip("The item a player places to make a claim (bought from the vendor; crafted from Chunk 9).")]
    public ItemDefinition BeaconItem;


    [Tooltip("Metres from a beacon to its claim's edge.")]
    [Min(1f)]
    public float BeaconRadius = 35f;


    [Tooltip("The planet claim beacons work on, by scope key (planet/1/0: Tessera, the settlement planet).")]
    public string BeaconPlanetKey = "planet/1/0";


    [Tooltip("How far from the player's eyes a beacon can be placed, metres.")]
    [Min(1f)]
    public float BeaconReach = 8f;


    [Tooltip("A claim's boundary shows while you're within this many metres of its edge, inside or out (and while placing a beacon).")]
    [Min(0f)]
    public float BoundaryShowDistance = 12f;

    [Header("Entry banner")]

    [Tooltip("Metres past a claim's edge you must go before coming back in counts as entering again.")]
    [Min(0f)]
    public float BannerHysteresis = 4f;


    [Tooltip("Coming back into a claim within this many seconds of leaving it shows nothing.")]
    [Min(0f)]
    public float BannerRepeatSeconds = 30f;

    public System.Collections.Generic.IReadOnlyList<Settlement> Settlements
    {
        get
        {
            // The cache is compared by reference, so changes made inside the same collection
            // object are not picked up until Locations.All returns a different one.
            var locations = Locations.All;
            if (_settlements != null && ReferenceEquals(_settlementsFrom, locations)) return _settlements;
            var list = new System.Collections.Generic.List<Settlement>();
            foreach (PlacedLocation l in locations)
            {
                float radius = l.Footprint.ClaimRadius;
                // A radius of zero or less means the location has no claim.
                if (radius <= 0f) continue;
                list.Add(new Settlement { Id = l.Id, Name = l.DisplayName, Planet = l.Planet, Center = l.Point, Radius = radius });
            }

            _settlementsFrom = locations;
            return _settlements = list;
        }
    }

    public PlanetRef BeaconPlanet => PlanetRef.Of(BeaconPlanetKey);

    public static ClaimCatalog Default
    {
        get
        {
            if (_default != null) return _default;
            // If the asset is missing, a fresh instance keeps the field initialisers below and is
            // cached like a loaded asset.
            _default = Resources.Load<ClaimCatalog>(ResourcePath);
            if (_default == null)
            {
                Debug.LogWarning("[claims] no Resources/ClaimCatalog asset: no settlements");
                _default = ScriptableObject.CreateInstance<ClaimCatalog>();
            }

            return _default;
        }
    }

    /// <summary>
    /// Runs before scenes load on entering play mode, so a cached asset or settlement list from the
    /// last session is not reused when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        _default = null;
        _settlements = null;
        _settlementsFrom = null;
    }

    static ClaimCatalog _default;
    static System.Collections.Generic.List<Settlement> _settlements;
    /// <summary>
    /// The collection the cached list was built from. It is compared by reference only.
    /// </summary>
    static System.Collections.Generic.IReadOnlyList<PlacedLocation> _settlementsFrom;

    // ---- queries ----

    public string BeaconItemId => BeaconItem != null ? BeaconItem.Id : "";

    /// <summary>
    /// An empty id never counts, so with no BeaconItem set, nothing is a beacon.
    /// </summary>
    public bool IsBeacon(string itemId) => !string.IsNullOrEmpty(itemId) && itemId == BeaconItemId;

    /// <summary>
    /// A linear scan that returns the first row with a matching id, or null.
    /// </summary>
    public Settlement FindSettlement(string id)
    {
        foreach (Settlement s in Settlements)
            if (s != null && s.Id == id) return s;
        return null;
    }

    // ---- rows ----

    /// <summary>One seeded settlement claim.</summary>
    public sealed class Settlement
    {
        public string Id = "";
        public string Name = "";
        public PlanetRef Planet;
        /// <summary>
        /// Center.y holds the ground z coordinate, as ToSpec below passes it after a height of 0.
        /// </summary>
        public Vector2 Center;
        /// <summary>
        /// This default applies only to rows built by hand. Settlements sets Radius from the
        /// location's footprint.
        /// </summary>
        public float Radius = 150f;


        /// <summary>Canonical save value for <see cref="Tellatia.Economy.ClaimSpec.Scope"/>.</summary>
        public string Scope => Planet.Key ?? "";

        /// <summary>Deterministic id from the settlement id: first eight bytes of SHA-256 of the prefixed id (never 0).</summary>
        public ulong ClaimId => ClaimRules.SettlementClaimId(Id);

        public Tellatia.Economy.ClaimSpec ToSpec() =>
            new(ClaimId, Tellatia.Economy.ClaimKind.Settlement, default, Name, Scope, Center.x, 0f, Center.y, Radius);
    }
}
}
