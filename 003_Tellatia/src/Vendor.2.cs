using UnityEngine;

namespace Tellatia
{
    public enum VendorOfferKind : byte { Blueprint, Item }

    /// <summary>
    /// Starts at 1; zero is no action.
    /// </summary>
    public enum VendorAction : byte { Sell = 1, Buy = 2 }

    public enum VendorRefusal : byte
    {
        /// <summary>
        /// None is zero and means the trade was not refused.
        /// </summary>
        None, NotSellable, NothingToSell, NotEnoughItems, NotForSale, NotEnoughCredits,
        OutOfReach, NotOnPad, NoSource, NoSpace, NoDataSpace, Unavailable,
    }
}
