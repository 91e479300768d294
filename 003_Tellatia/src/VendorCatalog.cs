using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The economy's item data, one asset in Resources: what the vendor buys and what it pays per
    /// unit, and what it sells and for how much.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Vendor Catalog", fileName = "VendorCatalog")]
    public sealed class VendorCatalog : ScriptableObject
    {
        /// <summary>
        /// The asset must sit directly under a Resources folder with this name.
        /// </summary>
        public const string ResourcePath = "VendorCatalog";

        static VendorCatalog _default;

        /// <summary>The project's catalog, loaded once; when the asset is missing, an empty catalog
        /// stands in and a warning is logged.</summary>
        public static VendorCatalog Default
        {
            get
            {
                // Unity's null check is true for a destroyed asset too, which is then loaded
                // again.
                if (_default != null)
                    return _default;

                _default = Resources.Load<VendorCatalog>(ResourcePath);
                if (_default == null)
                {
                    Debug.LogWarning($"[vendor] no Resources/{ResourcePath} asset: the vendor buys and sells nothing");
                    _default = ScriptableObject.CreateInstance<VendorCatalog>();
                }

                return _default;
            }
        }

        /// <summary>
        /// With domain reload off, this makes the next play session load the asset again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _default = null;

        /// <summary>One buy-from-player line: what the vendor pays per unit of an item.</summary>
        [System.Serializable]
        public sealed class BuyPrice
        {
            public ItemDefinition Item;

            /// <summary>
            /// [Min(0)] clamps only in the inspector. Code can still set a negative price.
            /// </summary>
            [Tooltip("Credits the vendor pays for one unit.")]
            [Min(0)]
            public long UnitPrice;
        }

        /// <summary>One for-sale line: a catalog item or a blueprint.</summary>
        [System.Serializable]
        public sealed class Offer
        {
            public ItemDefinition Item;
            public VendorOfferKind Kind;

            [Tooltip("Credits for one.")]
            [Min(0)]
            public long Price;

            /// <summary>
            /// An offer without an item gives "", which FindOffer never matches.
            /// </summary>
            public string ItemId => Item != null ? Item.Id : "";
        }

        [Tooltip("What the vendor buys (raw resources and components) and pays for one unit. Anything not listed can't be sold.")]
        public List<BuyPrice> Buys = new List<BuyPrice>();

        [Tooltip("What the vendor sells, in the order the Buy tab lists it.")]
        public List<Offer> Offers = new List<Offer>();

        /// <summary>Whether the vendor buys this item, and for what. Null/empty id: never.</summary>
        public bool TryGetBuyPrice(string itemId, out long unitPrice)
        {
            unitPrice = 0;
            if (string.IsNullOrEmpty(itemId))
                return false;

            // The first line for an id wins and later duplicates are ignored. A price of 0 still
            // counts as bought.
            foreach (BuyPrice line in Buys)
            {
                if (line != null && line.Item != null && line.Item.Id == itemId)
                {
                    unitPrice = line.UnitPrice;
                    return true;
                }
            }

            return false;
        }

        /// <summary>The catalog line for an offered item, or null when it isn't sold here.</summary>
        public Offer FindOffer(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return null;

            // The first offer for an id wins.
            foreach (Offer offer in Offers)
            {
                if (offer != null && offer.Item != null && offer.Item.Id == itemId)
                    return offer;
            }

            return null;
        }
    }
}
