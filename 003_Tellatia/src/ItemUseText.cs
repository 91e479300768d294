/*
 * Picks one kind of use for an item, then turns that kind, or the outcome of trying it, into the
 * words the player sees. UseOf asks the crafting, claim and build-piece catalogs in a fixed order
 * and stops at the first that knows the item. Button gives the label for that kind, Outcome gives
 * the sentence for a refusal, and Done builds the title and text shown after a use finishes. Item
 * names are lower-cased through Lower and formatted with the invariant culture.
 */
using System.Globalization;

namespace Tellatia
{
    /// <summary>
    /// The one place the player's words for using an item are chosen: the button for each kind of use,
    /// the reasons a use is refused, and the notice a finished use leaves behind. Sentences reference the
    /// item in lower case, because "the Fire extinguisher is in your inventory" reads like a machine.
    /// </summary>
    public static class ItemUseText
    {
        public const string ExpandButton = "Expand";
        public const string CollapseVerb = "Collapse";
        public const string EquipButton = "Equip";
        public const string UnequipButton = "Unequip";
        public const string InstallButton = "Install";
        public const string ExpandVerb = "Expand";
        public const string ExpandCrateLabel = "Expand crate";
        public const string NothingWornTitle = "Nothing equipped";
        public const string NothingWornText = "Select gear in your inventory and choose Equip.";
        public const string CrateNoun = "crate";
        public const string ExpandedTitle = "Crate expanded";
        public const string CollapsedTitle = "Crate collapsed";
        public const string EquippedTitle = "Equipped";
        public const string UnequippedTitle = "Unequipped";
        public const string InstalledTitle = "Upgrade installed";
        public const string CantTitle = "Can't do that";
        public const string CollapsedFormat = "The {0} is in your inventory.";
        public const string EquippedFormat = "You're wearing the {0}.";
        public const string UnequippedFormat = "The {0} is back in your inventory.";
        public const string InstalledFormat = "Your ship has the {0}.";
        public const string ExpandedText = "Pick it up with the tractor beam.";
        public const string GearSectionTitle = "Equipped";

        /// <summary>
        /// A worn item can only be unequipped. Any other item is checked in order: beacon, then
        /// build piece, then collapsed crate, then gear, then ship upgrade. The first match
        /// decides, so an id that two catalogs both know gets the kind of the earlier check.
        /// </summary>
        public static ItemUseKind UseOf(string itemId, bool worn)
        {
            var crafting = Crafting.Default;
            if (worn)
            {
                // A worn item whose id no longer matches a gear definition gets None, and so gets
                // no button.
                return crafting.Gear(itemId) != null ? ItemUseKind.Unequip : ItemUseKind.None;
            }
            if (ClaimCatalog.Default.IsBeacon(itemId))
            {
                return ItemUseKind.Place;
            }
            if (BuildPieceCatalog.Default.IsPieceItem(itemId))
            {
                return ItemUseKind.Place;
            }
            if (crafting.CollapsedCrate(itemId) != null)
            {
                return ItemUseKind.Expand;
            }
            if (crafting.Gear(itemId) != null)
            {
                return ItemUseKind.Equip;
            }
            // None when no catalog knows the id; Button then returns an empty label for it.
            return crafting.ShipUpgrade(itemId) != null ? ItemUseKind.Install : ItemUseKind.None;
        }

        /// <summary>
        /// Collapse, None and any kind not listed fall to the default and get an empty label. Place
        /// uses a literal string rather than one of the constants above.
        /// </summary>
        public static string Button(ItemUseKind use)
        {
            switch (use)
            {
                case ItemUseKind.Place:
                    return "Place";
                case ItemUseKind.Expand:
                    return ExpandButton;
                case ItemUseKind.Equip:
                    return EquipButton;
                case ItemUseKind.Unequip:
                    return UnequipButton;
                case ItemUseKind.Install:
                    return InstallButton;
                default:
                    return "";
            }
        }

        /// <summary>The sentence spoken when an action is refused.</summary>
        public static string Outcome(ItemUseOutcome outcome)
        {
            switch (outcome)
            {
                // A finished use has no refusal to explain, so its sentence is empty.
                case ItemUseOutcome.Done:
                    return "";
                case ItemUseOutcome.NoRoom:
                    return "Not enough room there. Find a clear, level spot.";
                case ItemUseOutcome.NoGround:
                    return "Aim at level ground nearby.";
                case ItemUseOutcome.NotEmpty:
                    return "Empty the crate first. Only an empty crate collapses.";
                case ItemUseOutcome.Held:
                    return "Held by another player";
                // A snapped crate is the cargo grid's as long as it is there.
                case ItemUseOutcome.Snapped:
                    return "Take the crate off the cargo grid first.";
                case ItemUseOutcome.InventoryFull:
                    return "Not enough space in your inventory.";
                case ItemUseOutcome.TooFar:
                    return "Too far away. Move closer.";
                case ItemUseOutcome.NoItem:
                    return "It's no longer in your inventory.";
                case ItemUseOutcome.SlotTaken:
                    return "You're already wearing one like it. Unequip it first.";
                case ItemUseOutcome.NoShip:
                    return "Stand aboard or next to your ship or your crew's.";
                case ItemUseOutcome.AlreadyInstalled:
                    return "Your ship already has this upgrade.";
                // Any outcome without its own case gets this general retry sentence instead of an
                // empty one.
                default:
                    return "Can't do that right now. Try again in a moment.";
            }
        }

        /// <summary>The title and text of the notice a finished action leaves behind.</summary>
        public static (string Title, string Text) Done(ItemUseKind use, string itemName)
        {
            // Expand shows fixed text that does not name the item. Collapse, Equip, Unequip and
            // Install put the lower-cased item name into their format string. Place, None and any
            // other kind return two empty strings.
            switch (use)
            {
                case ItemUseKind.Expand:
                    return (ExpandedTitle, ExpandedText);
                case ItemUseKind.Collapse:
                    return (CollapsedTitle, F(CollapsedFormat, Lower(itemName)));
                case ItemUseKind.Equip:
                    return (EquippedTitle, F(EquippedFormat, Lower(itemName)));
                case ItemUseKind.Unequip:
                    return (UnequippedTitle, F(UnequippedFormat, Lower(itemName)));
                case ItemUseKind.Install:
                    return (InstalledTitle, F(InstalledFormat, Lower(itemName)));
                default:
                    return ("", "");
            }
        }

        /// <summary>
        /// The invariant culture keeps the result the same on any machine locale; the single
        /// argument takes the place of {0}.
        /// </summary>
        private static string F(string format, string arg)
        {
            return string.Format(CultureInfo.InvariantCulture, format, arg);
        }

        /// <summary>Lower-cases the first letter when the rest is not an acronym.</summary>
        public static string Lower(string name)
        {
            // "Fire extinguisher" has a lower-case second letter, so it becomes "fire
            // extinguisher". "EMP charge" has an upper-case second letter, so it is treated as an
            // acronym and left alone. A one-letter name is returned unchanged, and null becomes
            // "".
            if (string.IsNullOrEmpty(name) || name.Length < 2 || char.IsUpper(name[1]))
            {
                return name ?? "";
            }
            // The invariant lower-casing keeps the result the same whatever the current culture
            // is.
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
