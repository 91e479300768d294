using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// The vendor UI's words in one place: its prompt, captions, results and refusals.
    /// </summary>
    public static class VendorText
    {
        /// <summary>The vendor prompt's verb and target: "Trade vendor".</summary>
        public const string Verb = "Trade";
        public const string Target = "vendor";

        public const string ScreenTitle = "Vendor";
        /// <summary>
        /// The wording names both sell sources the trade rules accept.
        /// </summary>
        public const string Lede = "Sell resources and components from your inventory or from crates on the sell pad. "
            + "Buy blueprints and claim beacons with the credits.";

        /// <summary>The Inventory tab's button and source caption.</summary>
        public const string InventorySource = "Inventory";

        /// <summary>The sell source caption pattern ("Heavy crate on the sell pad").</summary>
        public const string PadSourceFormat = "{0} on the sell pad";

        /// <summary>The Buy tab's captions.</summary>
        public const string BlueprintCaption = "Blueprint";
        public const string ItemCaption = "Item";
        public const string OwnedTag = "Owned";

        public const string CreditsFormat = "{0} credits";
        public const string OneCreditText = "1 credit";
        public const string EachFormat = "{0} each";

        /// <summary>"Sold 24 items for 600 credits." / "Bought Scout Mk. I. It's in your inventory's
        /// data storage." / "Bought 40 Heavy assembly. It's in your inventory."</summary>
        public const string SoldTitle = "Sold";
        /// <summary>
        /// {1} takes an already formatted Credits() string, for example "24 items for 600 credits."
        /// </summary>
        public const string SoldFormat = "{0} items for {1}.";
        public const string BoughtTitle = "Bought";
        public const string BoughtBlueprintFormat = "{0}. It's in your inventory's data storage.";
        public const string BoughtItemFormat = "{0}. It's in your inventory.";
        public const string RefusedSellTitle = "Can't sell";
        public const string RefusedBuyTitle = "Can't buy";

        /// <summary>Not enough credits, said as how much more: "Not enough credits. You need 120 more."</summary>
        public const string NeedMoreFormat = "Not enough credits. You need {0} more.";

        public const string NotSellableText = "The vendor doesn't buy this.";

        /// <summary>
        /// Only exactly 1 is singular; 0 and negative amounts use the plural.
        /// </summary>
        public static string Credits(long amount) => amount == 1
            ? OneCreditText
            : string.Format(CultureInfo.InvariantCulture, CreditsFormat, amount.ToString("N0", CultureInfo.InvariantCulture));

        /// <summary>
        /// Each(25) gives "25 credits each", and Each(1) gives "1 credit each".
        /// </summary>
        public static string Each(long unitPrice) => string.Format(CultureInfo.InvariantCulture, EachFormat, Credits(unitPrice));

        public static string PadSource(string crateName) => string.Format(CultureInfo.InvariantCulture, PadSourceFormat, crateName);

        /// <summary>
        /// The shortfall is printed as a bare grouped number: NeedMore(120) gives "Not enough
        /// credits. You need 120 more."
        /// </summary>
        public static string NeedMore(long shortBy) => string.Format(CultureInfo.InvariantCulture,
            NeedMoreFormat, shortBy.ToString("N0", CultureInfo.InvariantCulture));

        /// <summary>The player-facing line for a refusal; empty for success. Wording names the actual
        /// remediation: a refusal that blames the wrong thing teaches the wrong lesson.</summary>
        public static string Refusal(VendorRefusal why)
        {
            switch (why)
            {
                case VendorRefusal.None:
                    // Empty for success, so a caller can treat a non-empty string as a message to
                    // show.
                    return "";
                case VendorRefusal.NotSellable:
                    return NotSellableText;
                case VendorRefusal.NothingToSell:
                    return "Nothing here the vendor buys.";
                case VendorRefusal.NotEnoughItems:
                    return "Those items aren't there anymore. Check the list and try again.";
                case VendorRefusal.NotForSale:
                    return "The vendor doesn't sell this.";
                case VendorRefusal.NotEnoughCredits:
                    return "Not enough credits.";
                case VendorRefusal.OutOfReach:
                    return "Too far from the vendor. Move closer and try again.";
                case VendorRefusal.NotOnPad:
                    return "That crate isn't on the sell pad. Put it on the pad and let go of it.";
                case VendorRefusal.NoSource:
                    return "That crate isn't here anymore.";
                case VendorRefusal.NoSpace:
                    return "Not enough space in your inventory. Move items to a crate first.";
                case VendorRefusal.NoDataSpace:
                    return "Not enough data storage in your inventory. Move a blueprint to a crate first.";
                // This covers Unavailable and any refusal without its own wording.
                default:
                    return "The vendor can't trade right now. Try again in a moment.";
            }
        }
    }
}
