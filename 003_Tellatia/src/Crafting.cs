using System;
using System.Collections.Generic;
using System.Globalization;
using Tellatia.Economy;
using Tellatia.UI;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One ingredient or product of a <see cref="BlueprintDefinition"/>.
    /// </summary>
    [Serializable]
    public sealed class RecipeLine
    {
        public ItemDefinition Item;
        public string ItemId => Item != null ? Item.Id : "";
        /// <summary>
        /// The inspector keeps this at 1 or more; IsValid still rejects zero or less for data set
        /// another way.
        /// </summary>
        [Min(1)] public int Quantity = 1;
    }

    /// <summary>
    /// A blueprint: what a Fabricator needs from its input container and what it makes.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Blueprint", fileName = "Blueprint")]
    public sealed class BlueprintDefinition : ItemDefinition
    {
        [Tooltip("What one craft takes from the Fabricator's input container.")]
        public List<RecipeLine> Inputs = new();
        [Tooltip("What one craft puts in the Fabricator's output container. Crates and build pieces " +
                 "come out collapsed.")]
        public List<RecipeLine> Outputs = new();

        /// <summary>The first output.</summary>
        public ItemDefinition Product =>
            Outputs.Count > 0 && Outputs[0] != null ? Outputs[0].Item : null;

        public bool IsValid
        {
            get
            {
                // A blueprint with no outputs makes nothing, so it counts as invalid; an empty
                // input list is allowed.
                if (Outputs.Count == 0) return false;
                foreach (RecipeLine line in Inputs)
                    if (line == null || line.Item == null || line.Quantity <= 0) return false;
                foreach (RecipeLine line in Outputs)
                    if (line == null || line.Item == null || line.Quantity <= 0) return false;
                return true;
            }
        }
    }

    /// <summary>
    /// A flat crate collapsed into a container item.
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/Collapsed Crate", fileName = "CollapsedCrate")]
    public sealed class CollapsedCrateDefinition : ItemDefinition
    {
        public CrateSize Size = CrateSize.One;
    }

    /// <summary>
    /// The words the craft screen speaks, kept apart so the screen builder holds no markup.
    /// </summary>
    public static class CraftText
    {
        public const string UseVerb = "Use";
        public const string FabricatorName = "Fabricator";

        public const string ScreenTitle = "Fabricator";
        public const string Lede = "Put a blueprint in Blueprints and what it needs in Input, then craft. " +
                                 "What you make comes out in Output.";
        public const string DataTitle = "Blueprints";
        public const string InputTitle = "Input";
        public const string OutputTitle = "Output";
        public const string RecipesTitle = "Recipes";

        public const string NeedsLabel = "Needs";
        public const string MakesLabel = "Makes";
        public const string CraftButton = "Craft";
        /// <summary>
        /// The format strings use InvariantCulture below so numbers render the same for every
        /// player locale.
        /// </summary>
        public const string CraftAllFormat = "Craft {0}";   // {0} = how many fit at once

        public const string HaveNeedFormat = "{0} / {1}";   // how much of an input you have, of what it needs
        public const string CountFormat    = "× {0}";       // a stack's count

        public const string NoRecipesTitle = "No blueprints here";
        public const string NoRecipesText = "Drag a blueprint from your inventory's data storage into Blueprints.";
        public const string NoRecipeTitle = "No blueprint selected";
        public const string NoRecipeText = "Choose a blueprint to see what it needs.";

        public const string ConnectingTitle = "Connecting";
        public const string ConnectingText = "The Fabricator's storage appears in a moment.";

        public const string CraftedTitle = "Crafted";
        public const string CraftedOneFormat = "{0} is in the Fabricator's output.";      // {0} = item name
        public const string CraftedManyFormat = "{0} × {1} is in the Fabricator's output."; // {0} name, {1} count
        public const string CantCraftTitle = "Can't craft";

        public static string Refusal(CraftRefusal why)
        {
            switch (why)
            {
                // None yields an empty string, so callers can show nothing when a craft is
                // allowed.
                case CraftRefusal.None: return "";
                case CraftRefusal.NoBlueprint: return "Put this blueprint in Blueprints first.";
                case CraftRefusal.MissingInputs: return "Not enough in Input. Add what's marked in red.";
                case CraftRefusal.NoSpace: return "Not enough space in Output. Take items out first.";
                case CraftRefusal.NotAtFabricator: return "Too far from the Fabricator. Move closer.";
                case CraftRefusal.UnknownBlueprint: return "This blueprint can't be crafted.";
                // Covers Unavailable and any value added later.
                default: return "Can't craft right now. Try again in a moment.";
            }
        }

        /// <summary>
        /// A single item omits the count: Crafted("Drill", 1) gives "Drill is in the Fabricator's
        /// output."
        /// </summary>
        public static string Crafted(string itemName, int count) =>
            count > 1
                ? string.Format(CultureInfo.InvariantCulture, CraftedManyFormat, itemName, count)
                : string.Format(CultureInfo.InvariantCulture, CraftedOneFormat, itemName);

        public static string HaveNeed(int have, int need) =>
            string.Format(CultureInfo.InvariantCulture, HaveNeedFormat, have, need);

        public static string Count(int n) => string.Format(CultureInfo.InvariantCulture, CountFormat, n);

        public static string CraftAll(int n) => string.Format(CultureInfo.InvariantCulture, CraftAllFormat, n);
        public const string KnownBlueprintsLede =
            "Blueprints you've bought or earned, and what each one makes. " +
            "Craft at a Fabricator: one stands in Frontier Town.";
    }

    /// <summary>
    /// The blueprint catalogue with lookups by id.
    /// </summary>
    public sealed class Crafting
    {
        private static Crafting _default;

        /// <summary>
        /// Built lazily from the default item catalogue on first use.
        /// </summary>
        public static Crafting Default => _default ?? (_default = new Crafting(ItemCatalog.Default));

        /// <summary>
        /// Runs before a scene loads, so with domain reload turned off in the editor a catalogue
        /// from the previous play session is not reused.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _default = null;
        }


        private readonly ItemCatalog _items;

        private readonly List<BlueprintDefinition> _blueprints = new();

        public Crafting(ItemCatalog items)
        {
            _items = items ?? ItemCatalog.Default;
            foreach (ItemDefinition item in _items.All)
                if (item is BlueprintDefinition b) _blueprints.Add(b);
            // Blueprints whose product is Basic sort first, then by name ignoring case.
            _blueprints.Sort((a, b) =>
            {
                int tier = TierOf(a).CompareTo(TierOf(b));
                return tier != 0 ? tier : string.Compare(NameOf(a), NameOf(b), StringComparison.OrdinalIgnoreCase);
            });
        }

        public ItemCatalog Items => _items;

        /// <summary>Every blueprint, basic ones first, then by name.</summary>
        public IReadOnlyList<BlueprintDefinition> Blueprints => _blueprints;

        /// <summary>The blueprint with this id, or null.</summary>
        public BlueprintDefinition Blueprint(string id) => _items.Find(id) as BlueprintDefinition;

        public GearDefinition Gear(string id) => _items.Find(id) as GearDefinition;

        public ShipUpgradeDefinition ShipUpgrade(string id) => _items.Find(id) as ShipUpgradeDefinition;
        
        public CollapsedCrateDefinition CollapsedCrate(string id) => _items.Find(id) as CollapsedCrateDefinition;
        /// <summary>
        /// Returns the first collapsed crate of that size in catalogue order, or null when none is
        /// defined.
        /// </summary>
        public CollapsedCrateDefinition CollapsedCrateFor(CrateSize size)
        {
            foreach (ItemDefinition item in _items.All)
                if (item is CollapsedCrateDefinition c && c.Size == size)
                    return c;
            return null;
        }
        public ShipUpgradeDefinition ShipUpgradeFor(ShipUpgrades upgrade)
        {
            foreach (ItemDefinition item in _items.All)
                if (item is ShipUpgradeDefinition s && s.Upgrade == upgrade)
                    return s;
            return null;
        }
        /// <summary>The product's name, or the blueprint's own when it has none.</summary>
        public static string NameOf(BlueprintDefinition b)
        {
            ItemDefinition product = b != null ? b.Product : null;
            return product != null && !string.IsNullOrEmpty(product.DisplayName)
                ? product.DisplayName
                : (b != null ? b.DisplayName : "");
        }
        
        private static int TierOf(BlueprintDefinition b)
        {
            // Product is null for a blueprint without outputs; it then sorts among the non-basic
            // ones.
            ItemDefinition product = b.Product;
            return product != null && product.Category == ItemCategory.Component ? 0 : 1;
        }

        /// <summary>The text a collapsed crate carries in its item instances: its container's
        /// 16-hex-digit id, or empty for an uncontained crate.</summary>
        public static string CrateMetadata(ContainerId id) =>
            id.IsNone ? "" : id.Value.ToString("x16", CultureInfo.InvariantCulture);

        public static bool TryParseCrateMetadata(string metadata, out ContainerId id)
        {
            id = ContainerId.None;
            // Only the exact 16-digit form written by CrateMetadata is accepted; zero is rejected
            // as it would not name a container.
            if (string.IsNullOrEmpty(metadata) || metadata.Length != 16) return false;
            if (!ulong.TryParse(metadata, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out ulong raw) || raw == 0) return false;
            id = new ContainerId(raw);
            return true;
        }
    }

    /// <summary>
    /// The crafting rules, side-effect-free over their inputs so the server and a test call the
    /// same code. A craft takes the blueprint's inputs from the input container, puts its
    /// outputs into the output container, and reads the blueprint from the data container —
    /// nothing else moves.
    /// </summary>
    public static class CraftRules
    {
        /// <summary>The most crafts one request may ask for.</summary>
        public const int MaxBatch = 100;

        /// <summary>
        /// The blueprint's inputs against what the input container holds, <paramref name="times"/>
        /// crafts' worth of each: for the craft screen's "What it needs".
        /// </summary>
        public static List<InputStatus> Inputs(
            BlueprintDefinition blueprint, ItemStorage input, int times, List<InputStatus> into = null)
        {
            into = into ?? new List<InputStatus>();
            into.Clear();
            if (blueprint == null) return into;
            foreach (RecipeLine line in blueprint.Inputs)
                if (line != null && line.Item != null)
                    into.Add(new InputStatus(line.Item, input != null ? input.Count(line.Item.Id) : 0,
                        line.Quantity * Math.Max(1, times)));
            return into;
        }

        /// <summary>
        /// Everything blocking a craft of <paramref name="times"/>. The ingredients and the space
        /// are about the whole batch, so a short container refuses all of them rather than doing
        /// part of it.
        /// </summary>
        public static CraftRefusal Check(
            BlueprintDefinition blueprint, ItemStorage data, ItemStorage input, ItemStorage output, int times = 1)
        {
            // IsValid guarantees non-null lines and items, which the loops below rely on without
            // checking.
            if (blueprint == null || !blueprint.IsValid) return CraftRefusal.UnknownBlueprint;
            if (data == null || input == null || output == null || times <= 0) return CraftRefusal.Unavailable;
            if (data.Count(blueprint.Id) <= 0) return CraftRefusal.NoBlueprint;
            foreach (RecipeLine line in blueprint.Inputs)
                if (input.Count(line.Item.Id) < (long) line.Quantity * times)
                    return CraftRefusal.MissingInputs;
            if (!Fits(blueprint, output, times)) return CraftRefusal.NoSpace;
            return CraftRefusal.None;
        }

        /// <summary>Whether <paramref name="times"/> crafts' outputs fit next to what's already in
        /// <paramref name="output"/>.</summary>
        public static bool Fits(BlueprintDefinition blueprint, ItemStorage output, int times)
        {
            long addedVolume = 0, addedData = 0;
            foreach (RecipeLine line in blueprint.Outputs)
            {
                // An output too big for the container would be refused every time — say so while the
                // player can do something about it, not after they've gathered the inputs.
                if (line.Item.VolumeUnits > output.VolumeCapacity || line.Item.DataUnits > output.DataCapacity)
                    return false;
                // Widened to long before multiplying: volume × quantity × times can exceed int.
                addedVolume += (long) line.Item.VolumeUnits * line.Quantity * times;
                addedData += (long) line.Item.DataUnits * line.Quantity * times;
            }
            // The whole batch must fit on top of what is already stored; nothing is partly
            // delivered.
            return output.UsedVolume + addedVolume <= output.VolumeCapacity
                && output.UsedData + addedData <= output.DataCapacity;
        }

        /// <summary>The most crafts that would succeed right now, up to <see cref="MaxBatch"/> — the
        /// craft screen's "Craft max".</summary>
        public static int MaxTimes(BlueprintDefinition blueprint, ItemStorage data, ItemStorage input, ItemStorage output)
        {
            // Checks each batch size in turn up to MaxBatch, at most 100 Check calls, stopping at
            // the first that fails.
            if (Check(blueprint, data, input, output, 1) != CraftRefusal.None) return 0;
            int best = 1;
            for (int times = 2; times <= MaxBatch; times++)
            {
                if (Check(blueprint, data, input, output, times) != CraftRefusal.None) break;
                best = times;
            }
            return best;
        }

        /// <summary>Recipe lines as item amounts, for consuming inputs.</summary>
        public static List<ItemAmount> Amounts(List<RecipeLine> lines)
        {
            var amounts = new List<ItemAmount>();
            if (lines != null)
                foreach (RecipeLine line in lines)
                    if (line != null && line.Item != null && line.Quantity > 0)
                        amounts.Add(new ItemAmount(line.Item.Id, (uint) line.Quantity));
            return amounts;
        }

        public readonly struct InputStatus
        {
            public readonly ItemDefinition Item;
            public readonly int Have;
            public readonly int Need;

            public InputStatus(ItemDefinition item, int have, int need)
            {
                Item = item;
                Have = have;
                Need = need;
            }

            public bool Enough => Have >= Need;
        }
    }

    /// <summary>
    /// The machine the craft screen is a window onto: where its three containers live and what a
    /// player must be near to use it. A scene places several, each with its own
    /// <see cref="Fabricator.FabricatorId"/> — the id a container is named from.
    /// </summary>
    public sealed class Fabricator : MonoBehaviour
    {
        /// <summary>The Fabricators the scene holds, registered on enable.</summary>
        public static readonly List<Fabricator> All = new();

        public float DistanceFrom(PlayerController pawn)
        {
            // A player in another scene is treated as infinitely far, so out of range.
            if (pawn == null || pawn.Identity == null || pawn.gameObject.scene != gameObject.scene)
                return float.PositiveInfinity;
            // Distance is measured from the player's eyes, turned into this scene's space, to the
            // use spot.
            return Vector3.Distance(pawn.Identity.ToScope(pawn.EyePosition), Spot.position);
        }

        /// <param name="slack">Extra leeway, for re-checking a use a little later under lag.</param>
        public bool InUseRange(PlayerController pawn, float slack = 0)
            => DistanceFrom(pawn) <= UseRange + slack;

        // --- network-free conveniences ---------------------------------------------------------

        /// <summary>Access gate; null means anyone may use it.</summary>
        public System.Func<PlayerController, bool> Access;
        public System.Func<PlayerController, string> Refusal;
        /// <summary>The id shared fabricators name their containers by; null for a private one.</summary>
        public System.Func<string> SharedKey;

        public bool MayUse(PlayerController pawn) => Access == null || Access(pawn);
        /// <summary>
        /// A null refusal text becomes empty, so callers can test Length without a null check.
        /// </summary>
        public string RefusalFor(PlayerController pawn) => Refusal != null ? Refusal(pawn) ?? "" : "";
        /// <summary>
        /// The id the container IDs are made from: the shared id, or this one's own.
        /// </summary>
        public string ContainerKey =>
            (Shared && SharedKey != null ? SharedKey() : null) is {Length: > 0} shared ? shared : FabricatorId;

        public ContainerId ContainerFor(FabricatorPart part, PlayerKey user) =>
            EconomyIds.Fabricator(ContainerKey, Shared ? new PlayerKey() : user, part.ToString().ToLowerInvariant());

        /// <summary>The capacity spec a container of one part is created with.</summary>
        public ContainerSpec SpecFor(FabricatorPart part, PlayerKey user)
        {
            ulong volume = 0, data = 0;
            switch (part)
            {
                case FabricatorPart.Data: data = (ulong) ItemUnits.FromMegabytes(DataStorage); break;
                case FabricatorPart.Input: volume = EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres(InputVolume)); break;
                case FabricatorPart.Output: volume = EconomyUnits.CapacityFromCubicCentimetres(ItemUnits.FromCubicMetres(OutputVolume)); break;
            }
            // Each part gets only one kind of capacity: data for blueprints, volume for input and
            // output.
            return new ContainerSpec(ContainerKind.Crate, new PlayerKey(), volume, data);
        }

        public static string CompartmentName(FabricatorPart part) =>
            part == FabricatorPart.Input ? "Fabricator input"
            : part == FabricatorPart.Data ? "Fabricator data"
            : "Fabricator output";

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.5f);
            Gizmos.DrawWireSphere(Spot.position, UseRange);
        }

        public static readonly FabricatorPart[] Parts =
            { FabricatorPart.Data, FabricatorPart.Input, FabricatorPart.Output };

        /// <summary>
        /// Guarded so a component enabled twice is not listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <param name="id">The Fabricator's id.</param>
        public static Fabricator Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Fabricator f in All)
                if (f != null && f.FabricatorId == id) return f;
            return null;
        }

        private Transform Spot => UseSpot != null ? UseSpot : transform;

        [Tooltip("Names this Fabricator in RPCs and in its containers' ids. " +
                 "Unique in the world, and never changed once players have used it.")]
        public string FabricatorId = "town";
        [Tooltip("Where a player using it stands, on the floor in front of it. Use range is measured from it.")]
        public Transform UseSpot;
        [Tooltip("How far from the use spot (metres, from the player's eyes) a player may use it. " +
                 "The worker allows UseSlack more.")]
        public float UseRange = 5f;
        [Tooltip("Off: every player has their own set of the three sub-containers (a public Fabricator). " +
                 "On: one set its users share (an outpost's).")]
        public bool Shared;
        [Tooltip("The data container's storage, MB (blueprints are 2 MB each).")]
        [Min(0)] public float DataStorage = 100f;
        [Tooltip("The input container's volume, m³.")]
        [Min(0)] public float InputVolume = 1f;
        [Tooltip("The output container's volume, m³.")]
        [Min(0)] public float OutputVolume = 1f;

        public const float UseSlack = 1.5f;
    }

    /// <summary>
    /// The part of a Fabricator a player uses.
    /// </summary>
    public sealed class FabricatorKiosk : MonoBehaviour
    {
        // The Fabricator this kiosk opens.
        public Fabricator Fabricator;

        /// <summary>The kiosk a collider belongs to, when it has a Fabricator; otherwise null.</summary>
        public static FabricatorKiosk ForCollider(Collider collider)
        {
            if (collider == null) return null;
            var kiosk = collider.GetComponentInParent<FabricatorKiosk>();
            return kiosk != null && kiosk.Fabricator != null ? kiosk : null;
        }

        public InteractionPrompt Prompt => new InteractionPrompt("Player/Interact", "Use", "Fabricator", "");

        /// <summary>The prompt for this player: the refusal when there is one, otherwise the use prompt.</summary>
        public InteractionPrompt PromptFor(PlayerController pawn)
        {
            var why = Fabricator != null ? Fabricator.RefusalFor(pawn) : "";
            // A refusal replaces the action and target with the reason text.
            return why.Length > 0 ? new InteractionPrompt("Player/Interact", "", "", why) : Prompt;
        }
    }
}
