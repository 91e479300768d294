/*
 * Builds and keeps current the vendor screen's two lists: sellable stacks grouped by the machine
 * that holds them, and the vendor's offers, each with a detail card. Update is meant to be called
 * repeatedly; it redraws the credit labels, rebuilds a list only when a string fingerprint of the
 * model's state changes, then refreshes button states and the offer card. Selections are held as
 * data keys (source id, item id and metadata, or offer item id), so a rebuild can re-apply them or
 * fall back to the first entry. Sell and buy requests go to the model from the buttons' held
 * events, and ShowResult turns the reply into toasts or an error flash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// The vendor page: a master-detail pair of tabs. The top tabs switch between
    /// selling to the vendor and buying from it; what the detail panel shows
    /// is whatever the vendor will still quote for whatever you pick.
    /// </summary>
    public sealed class VendorView
    {
        /// <summary>
        /// Text of the per-source button that sells every priced stack of that source in one
        /// request.
        /// </summary>
        public const string SellAllText = "Sell all";

        public const int SellPage = 0;
        public const int BuyPage = 1;

        /// <summary>{kind} {state} — what an item on the buy side is and whether you already have it.</summary>
        public const string OwnedCaptionFormat = "{0} · {1}";

        private readonly VisualElement _root;
        private readonly ToastStack _toasts;
        /// <summary>
        /// Every figure the view shows is read from this model: credits, sources, the catalog, the
        /// busy flag and known blueprints.
        /// </summary>
        private readonly IVendorModel _model;

        private readonly CapsLabel _sellCredits;
        private readonly CapsLabel _buyCredits;

        private readonly VisualElement _sources;
        private readonly VisualElement _sourcesEmpty;

        private readonly VisualElement _saleCard;
        private readonly VisualElement _saleEmpty;
        private readonly VisualElement _saleIcon;
        private readonly CapsLabel _saleTitle;
        private readonly Label _saleWhere;
        private readonly Label _saleEach;
        private readonly Label _saleHave;
        private readonly Label _saleAmount;
        private readonly Label _saleTotal;
        private readonly SliderInt _saleSlider;
        private readonly CapsButton _saleOne;
        private readonly CapsButton _saleHalf;
        private readonly CapsButton _saleAll;
        private readonly CapsButton _sell;

        private readonly VisualElement _offers;
        private readonly VisualElement _offerCard;
        private readonly CapsLabel _offerTitle;
        private readonly CapsLabel _offerOwned;
        private readonly Label _offerKind;
        private readonly Label _offerText;
        private readonly Label _offerPrice;
        private readonly Label _offerSize;
        private readonly Label _offerHave;
        private readonly Label _offerStatus;
        private readonly CapsButton _buy;

        /// <summary>
        /// One row per (source net id, item id, metadata), so the same item in two machines or with
        /// different metadata gets separate rows. It is refilled by RebuildSources and used to mark
        /// the selected row and to test whether the remembered selection still exists.
        /// </summary>
        private readonly Dictionary<(ulong source, string item, string meta), ItemRow> _saleRows =
            new Dictionary<(ulong source, string item, string meta), ItemRow>();
        /// <summary>
        /// One button per source that has something sellable; Update enables or disables them all
        /// together from the busy flag.
        /// </summary>
        private readonly Dictionary<ulong, CapsButton> _sellAllButtons = new Dictionary<ulong, CapsButton>();
        /// <summary>
        /// Keyed by offer item id; a second offer with the same id would replace the first in this
        /// map while both rows stay in the list.
        /// </summary>
        private readonly Dictionary<string, ItemRow> _offerRows = new Dictionary<string, ItemRow>();

        /// <summary>
        /// Fingerprints of the state each list was last built from; Update rebuilds a list whenever
        /// its fresh fingerprint differs from the stored one.
        /// </summary>
        private string _sourcesKey = "";
        private string _offersKey = "";

        /// <summary>null until the first refresh, so the first figure is shown directly instead of rolling.</summary>
        private long? _shownCredits;

        // The sale selection is keyed on what is *for sale*, not on which UI element is
        // focused — so it survives the lists rebuilding.
        private ulong _selSource;
        /// <summary>
        /// An empty string, never null, means nothing is selected; SelectSale and SelectOffer turn
        /// null into "".
        /// </summary>
        private string _selItem = "";
        private string _selMeta = "";
        private string _selOffer = "";

        /// <summary>
        /// Looks up every named element under root and wires the sale controls; each queried name
        /// is expected to exist, since the fields are used without null checks.
        /// </summary>
        public VendorView(VisualElement root, ToastStack toasts, IVendorModel model)
        {
            _root = root;
            _toasts = toasts;
            _model = model;

            _sellCredits = root.Q<CapsLabel>("vendor-sell-credits");
            _buyCredits = root.Q<CapsLabel>("vendor-buy-credits");

            _sources = root.Q("vendor-sources");
            _sourcesEmpty = root.Q("vendor-sources-empty");

            _saleCard = root.Q("vendor-sale");
            _saleEmpty = root.Q("vendor-sale-empty");
            _saleIcon = root.Q("vendor-sale-icon");
            _saleTitle = root.Q<CapsLabel>("vendor-sale-title");
            _saleWhere = root.Q<Label>("vendor-sale-where");
            _saleEach = root.Q<Label>("vendor-sale-each");
            _saleHave = root.Q<Label>("vendor-sale-have");
            _saleAmount = root.Q<Label>("vendor-sale-amount");
            _saleTotal = root.Q<Label>("vendor-sale-total");
            _saleSlider = root.Q<SliderInt>("vendor-sale-slider");
            _saleOne = root.Q<CapsButton>("vendor-sale-one");
            _saleHalf = root.Q<CapsButton>("vendor-sale-half");
            _saleAll = root.Q<CapsButton>("vendor-sale-all");
            _sell = root.Q<CapsButton>("vendor-sell");

            _offers = root.Q("vendor-offers");
            _offerCard = root.Q("vendor-offer");
            _offerTitle = root.Q<CapsLabel>("vendor-offer-title");
            _offerOwned = root.Q<CapsLabel>("vendor-offer-owned");
            _offerKind = root.Q<Label>("vendor-offer-kind");
            _offerText = root.Q<Label>("vendor-offer-text");
            _offerPrice = root.Q<Label>("vendor-offer-price");
            _offerSize = root.Q<Label>("vendor-offer-size");
            _offerHave = root.Q<Label>("vendor-offer-have");
            _offerStatus = root.Q<Label>("vendor-offer-status");
            _buy = root.Q<CapsButton>("vendor-buy");

            // The lists are rebuilt from templates; nothing authored inside them survives.
            _sources.Clear();
            _offers.Clear();

            // Moving the slider only redraws the sale card; the amount is read from the slider
            // again when the sale is sent.
            _saleSlider.RegisterValueChangedCallback(_ => ShowSale());
            _saleOne.clicked += () => SetAmount(1);
            // Half rounds up: a stack of 7 gives 4, a stack of 1 gives 1.
            _saleHalf.clicked += () => SetAmount((SelectedCount() + 1) / 2);
            _saleAll.clicked += () => SetAmount(SelectedCount());

            // Selling and buying are triggered by the buttons' held event rather than a plain
            // click.
            _sell.held += SellSelected;
            _buy.held += BuySelected;
        }

        /// <summary>
        /// The menu reopened: force both lists to rebuild and the credits to be shown afresh.
        /// </summary>
        public void Invalidate()
        {
            // Neither fingerprint can equal this value: a non-empty sources key ends with ';', a
            // non-empty offers key ends with '+' or '-', and an empty one is "". The next Update
            // therefore rebuilds both lists, and the null credits make the next figure appear
            // directly.
            _sourcesKey = _offersKey = "\u0001";
            _shownCredits = null;
        }

        /// <summary>A fresh vendor should not inherit the previous one's selection.</summary>
        public void ResetSelection()
        {
            // Source 0 with an empty item id reads as no sale, because SelectedCount returns 0 for
            // an empty item.
            _selSource = 0;
            _selItem = _selMeta = _selOffer = "";
        }

        /// <summary>
        /// Credits are drawn first, then the lists are rebuilt if needed, and only then are button
        /// states set, so they refer to the rows that now exist.
        /// </summary>
        public void Update()
        {
            UpdateCredits();

            var sourcesKey = SourcesKey();
            if (sourcesKey != _sourcesKey)
            {
                _sourcesKey = sourcesKey;
                RebuildSources();
            }

            var offersKey = OffersKey();
            if (offersKey != _offersKey)
            {
                _offersKey = offersKey;
                RebuildOffers();
            }

            var busy = _model.Busy;
            // Sell is enabled only while the selected stack still has items and no request is
            // pending.
            _sell.SetEnabled(!busy && SelectedCount() > 0);
            foreach (var button in _sellAllButtons.Values) button.SetEnabled(!busy);

            // Runs on every call because credits, the busy flag and the inventory count are not
            // part of the offers fingerprint.
            ShowOffer();
        }

        private void UpdateCredits()
        {
            var credits = _model.Credits;
            // Lifted nullable comparison: an unchanged value, including null after null, leaves
            // the labels as they are.
            if (credits == _shownCredits) return;

            var previous = _shownCredits;
            // Stored before the loop so both labels roll from the same earlier figure.
            _shownCredits = credits;

            // Both figures track the same wallet, so one change moves both.
            foreach (var label in new[] { _sellCredits, _buyCredits })
            {
                if (credits == null)
                {
                    // An unknown wallet is shown as 0 credits without animation.
                    label.text = VendorText.Credits(0);
                    continue;
                }

                if (previous == null)
                {
                    // First showing: there is no earlier figure to roll from.
                    label.text = VendorText.Credits(credits.Value);
                    continue;
                }

                // Rolls the label from the old figure to the new one, rounding each step to a
                // whole credit; from 120 to 150 the label counts up through the values in between.
                UIMotion.TweenNumber(label, previous.Value, credits.Value,
                    v => VendorText.Credits((long)Math.Round((double)v)).ToUpperInvariant());
            }
        }

        private VendorCatalog Catalog => _model.Catalog;

        /// <summary>A source's priced stacks, in the order this machine hands them over. Anything without
        /// a buy price is withheld: nobody trades what can't be valued.</summary>
        private IEnumerable<ItemStack> Sellable(VendorSource source)
        {
            // Lazily yields stacks with a positive count whose item has a buy price; each
            // enumeration reads the source afresh.
            foreach (var s in source.Stacks)
            {
                if (s.Count <= 0) continue;
                if (Catalog.TryGetBuyPrice(s.ItemId, out _)) yield return s;
            }
        }

        /// <summary>
        /// Joins each source's id and title with the id, metadata and count of every sellable
        /// stack, so selling a single item changes the key and rebuilds the list. Prices are not
        /// part of it, so a price change alone does not rebuild the source rows.
        /// </summary>
        private string SourcesKey()
        {
            var key = new StringBuilder();
            foreach (var source in _model.Sources)
            {
                key.Append(source.NetId).Append('|').Append(source.Title).Append('|');
                foreach (var s in Sellable(source))
                    key.Append(s.ItemId).Append(':').Append(s.Metadata).Append(':').Append(s.Count).Append(',');
                key.Append(';');
            }
            return key.ToString();
        }

        private void RebuildSources()
        {
            _sources.Clear();
            _saleRows.Clear();
            _sellAllButtons.Clear();

            var any = false;

            foreach (var source in _model.Sources)
            {
                var stacks = new List<ItemStack>(Sellable(source));
                // A source with nothing sellable gets no group at all, not even an empty header.
                if (stacks.Count == 0) continue;
                any = true;

                // Alphabetical, and not by whatever the machine happened to produce.
                stacks.Sort((a, b) => string.CompareOrdinal(NameOf(a.ItemId), NameOf(b.ItemId)));

                // Worth of the whole source: 3 items at 20 plus 2 at 50 gives 160.
                var total = 0L;
                foreach (var s in stacks)
                {
                    // The result is ignored because Sellable already kept only stacks that have a
                    // buy price.
                    Catalog.TryGetBuyPrice(s.ItemId, out var each);
                    total += each * s.Count;
                }

                var group = new VisualElement();
                group.AddToClassList("hv-vendor-source");

                var header = new VisualElement();
                header.AddToClassList("hv-vendor-source__header");

                var title = new SectionHeader { text = source.Title, align = SectionAlign.Center };
                title.AddToClassList("hv-vendor-source__title");
                header.Add(title);

                var value = new Label(VendorText.Credits(total)) { enableRichText = false };
                value.AddToClassList("hv-vendor-source__value");
                header.Add(value);

                // Sell everything this machine handed over, in one go.
                var sellAll = new CapsButton { text = SellAllText, hold = HoldMode.Short };
                sellAll.AddToClassList("hv-button");
                sellAll.AddToClassList("hv-button--small");
                // Copied into a local so each button's handler sells its own source.
                var sourceId = source.NetId;
                sellAll.held += () => SellAll(sourceId);
                header.Add(sellAll);
                _sellAllButtons[sourceId] = sellAll;

                group.Add(header);

                var list = new VisualElement();
                list.AddToClassList("hv-item-list");

                foreach (var s in stacks)
                {
                    var item = ItemCatalog.Default.Find(s.ItemId);
                    // An item missing from the item catalog is captioned and drawn as a resource.
                    var category = item != null ? item.Category : ItemCategory.Resource;
                    Catalog.TryGetBuyPrice(s.ItemId, out var each);

                    var row = new ItemRow
                    {
                        title = NameOf(s.ItemId),
                        caption = InventoryPage.CategoryName(category),
                        category = category,
                        quantity = s.Count,
                        amount = VendorText.Each(each)
                    };
                    row.AddToClassList("hv-item-row--priced");
                    // Data items get the data glyph whatever their category.
                    row.Add(Glyphs.Create(item != null && item.IsData ? "data" : Glyphs.ForCategory(category)));

                    var key = (source.NetId, s.ItemId, s.Metadata);
                    var itemId = s.ItemId;
                    var meta = s.Metadata;
                    // Click, submit and focus all select the row, so moving focus with keyboard or
                    // gamepad changes the sale shown.
                    row.RegisterCallback<ClickEvent>(_ => SelectSale(source.NetId, itemId, meta));
                    row.RegisterCallback<NavigationSubmitEvent>(_ => SelectSale(source.NetId, itemId, meta));
                    row.RegisterCallback<FocusInEvent>(_ => SelectSale(source.NetId, itemId, meta));

                    list.Add(row);
                    _saleRows[key] = row;
                }

                group.Add(list);
                _sources.Add(group);
            }

            // The empty placeholder is hidden as soon as one source group was built.
            _sourcesEmpty.EnableInClassList("hv-motion-hidden", any);

            // Choose a sale whenever there is one, but only reset amount when the selection
            // actually moved. The selection is keyed on what is for sale, so it sticks; if what
            // was selected has gone, fall back to the first one.
            if (_saleRows.ContainsKey((_selSource, _selItem, _selMeta)))
            {
                SelectSale(_selSource, _selItem, _selMeta, resetAmount: false);
            }
            else
            {
                _selSource = 0;
                _selItem = _selMeta = "";
                foreach (var key in _saleRows.Keys)
                {
                    _selSource = key.source;
                    _selItem = key.item;
                    _selMeta = key.meta;
                    break;
                }
                SelectSale(_selSource, _selItem, _selMeta, resetAmount: true);
            }
        }

        private static string NameOf(string itemId)
        {
            return ItemCatalog.Default.NameOf(itemId);
        }

        /// <summary>
        /// Linear search over the model's current sources; null when the source is no longer
        /// present.
        /// </summary>
        private VendorSource FindSource(ulong netId)
        {
            foreach (var s in _model.Sources) if (s.NetId == netId) return s;
            return null;
        }

        /// <summary>
        /// Reads the live count from the model, not from the built row, and returns the count of
        /// the first stack matching both item id and metadata; 0 when nothing is selected or the
        /// source or stack is gone.
        /// </summary>
        private int SelectedCount()
        {
            if (string.IsNullOrEmpty(_selItem)) return 0;

            var source = FindSource(_selSource);
            if (source == null) return 0;

            foreach (var stack in source.Stacks)
            {
                if (stack.IsKind(_selItem, _selMeta)) return stack.Count;
            }

            return 0;
        }

        /// <summary>
        /// Marks the matching row as selected, sets the slider range and value, redraws the icon
        /// when the selection moved, and ends with ShowSale.
        /// </summary>
        private void SelectSale(ulong source, string item, string meta, bool resetAmount = true)
        {
            // A new thing for sale restarts the amount at the whole stack; merely re-seating the
            // same selection keeps whatever the player had dialled in.
            var changed = source != _selSource || item != _selItem || meta != _selMeta;
            _selSource = source;
            _selItem = item ?? "";
            _selMeta = meta ?? "";

            foreach (var kv in _saleRows)
            {
                var (s, i, m) = kv.Key;
                kv.Value.selected = s == _selSource && i == _selItem && m == _selMeta;
            }

            var have = SelectedCount();
            if (have > 0)
            {
                // A moved selection or a forced reset starts at the whole stack; otherwise the
                // slider value is kept, clamped to between 1 and the count, so 8 dialled on a
                // stack that shrank to 5 becomes 5.
                var amount = changed || resetAmount
                    ? have
                    : Math.Min(Math.Max(1, _saleSlider.value), have);

                // The range is set before the value so the value is not clamped against the
                // previous stack's range.
                _saleSlider.lowValue = 1;
                _saleSlider.highValue = Math.Max(1, have);
                // Set without notification so the change callback does not draw the card a second
                // time; ShowSale is called explicitly below.
                _saleSlider.SetValueWithoutNotify(amount);
                // With a single item there is nothing to choose, so the slider is disabled.
                _saleSlider.SetEnabled(have > 1);

                // The icon is rebuilt only when a different stack was picked.
                if (changed)
                {
                    _saleIcon.Clear();
                    var definition = ItemCatalog.Default.Find(_selItem);
                    var category = definition != null ? definition.Category : ItemCategory.Resource;
                    _saleIcon.Add(Glyphs.Create(definition != null && definition.IsData ? "data" : Glyphs.ForCategory(category)));
                }
            }

            ShowSale();
        }

        /// <summary>
        /// Clamps the request to between 1 and the stack count; setting the value fires the slider
        /// callback, which redraws the card.
        /// </summary>
        private void SetAmount(int amount)
        {
            var have = SelectedCount();
            if (have <= 0) return;
            _saleSlider.value = Math.Max(1, Math.Min(have, amount));
        }

        /// <summary>
        /// Shows either the sale card or its placeholder, depending on whether the selected stack
        /// still has items, and fills in the card's figures.
        /// </summary>
        private void ShowSale()
        {
            var have = SelectedCount();
            var selected = have > 0;
            _saleCard.EnableInClassList("hv-motion-hidden", !selected);
            _saleEmpty.EnableInClassList("hv-motion-hidden", selected);

            // With a single item there is no amount to choose, so the quick-amount buttons are off.
            foreach (var b in new[] { _saleOne, _saleHalf, _saleAll })
                b.SetEnabled(have > 1);

            if (!selected) return;

            var source = FindSource(_selSource);
            Catalog.TryGetBuyPrice(_selItem, out var each);
            // Clamped again because the stack may have shrunk since the slider was last set.
            var amount = Math.Max(1, Math.Min(have, _saleSlider.value));

            _saleTitle.text = NameOf(_selItem);
            _saleWhere.text = source != null ? source.Title : "";
            _saleEach.text = VendorText.Credits(each);
            _saleHave.text = have.ToString("N0", CultureInfo.InvariantCulture);
            _saleAmount.text = amount.ToString("N0", CultureInfo.InvariantCulture);
            // Total for the chosen amount: 12 credits each times 4 gives 48.
            _saleTotal.text = VendorText.Credits(each * amount);
        }

        /// <summary>
        /// Sends one stack of the chosen item and metadata at the slider amount, clamped to the
        /// live count; nothing is sent while empty or busy.
        /// </summary>
        private void SellSelected()
        {
            var have = SelectedCount();
            if (have <= 0 || _model.Busy) return;

            var amount = Math.Max(1, Math.Min(have, _saleSlider.value));
            _model.Sell(_selSource, new[] { new ItemStack(_selItem, _selMeta, amount) });
        }

        /// <summary>
        /// Sends every priced kind of the source in a single request; nothing is sent if the source
        /// is gone or a request is pending.
        /// </summary>
        private void SellAll(ulong sourceNetId)
        {
            var source = FindSource(sourceNetId);
            if (source == null || _model.Busy) return;

            var stacks = new List<ItemStack>();
            // Each stack is sent with int.MaxValue as its count rather than the count currently
            // shown.
            foreach (var s in Sellable(source)) stacks.Add(new ItemStack(s.ItemId, s.Metadata, int.MaxValue));

            if (stacks.Count > 0) _model.Sell(sourceNetId, stacks);
        }

        /// <summary>
        /// Joins each offer's item id, price and whether the model knows the item, so buying a
        /// blueprint or a price change rebuilds the list. Offers without an item are skipped here
        /// as in RebuildOffers.
        /// </summary>
        private string OffersKey()
        {
            var key = new StringBuilder();
            foreach (var o in Catalog.Offers)
            {
                if (o == null || o.Item == null) continue;
                key.Append(o.ItemId).Append(o.Price).Append(_model.Knows(o.ItemId) ? '+' : '-');
            }
            return key.ToString();
        }

        private void RebuildOffers()
        {
            _offers.Clear();
            _offerRows.Clear();

            foreach (var o in Catalog.Offers)
            {
                if (o == null || o.Item == null) continue;

                var kind = KindName(o.Kind);
                // Only blueprints can show as owned; for plain items knowing them changes nothing
                // on screen.
                var owned = o.Kind == VendorOfferKind.Blueprint && _model.Knows(o.ItemId);

                var row = new ItemRow
                {
                    title = string.IsNullOrEmpty(o.Item.DisplayName) ? o.ItemId : o.Item.DisplayName,
                    caption = owned ? string.Format(CultureInfo.InvariantCulture, OwnedCaptionFormat, kind, "Owned") : kind,
                    category = o.Item.Category,
                    amount = VendorText.Credits(o.Price)
                };
                row.AddToClassList("hv-item-row--priced");
                row.Add(Glyphs.Create(o.Item.IsData ? "data" : Glyphs.ForCategory(o.Item.Category)));

                var itemId = o.ItemId;
                row.RegisterCallback<ClickEvent>(_ => SelectOffer(itemId));
                row.RegisterCallback<NavigationSubmitEvent>(_ => SelectOffer(itemId));
                row.RegisterCallback<FocusInEvent>(_ => SelectOffer(itemId));

                _offers.Add(row);
                _offerRows[itemId] = row;
            }

            // The offer selection is kept if it is still offered; otherwise the first key of the
            // row map is taken, or "" when there are no offers.
            if (!_offerRows.ContainsKey(_selOffer))
            {
                _selOffer = "";
                foreach (var key in _offerRows.Keys) { _selOffer = key; break; }
            }

            SelectOffer(_selOffer);
        }

        /// <summary>
        /// Every kind other than Blueprint is shown as "Item".
        /// </summary>
        private static string KindName(VendorOfferKind kind)
        {
            switch (kind)
            {
                case VendorOfferKind.Blueprint: return "Blueprint";
                default: return "Item";
            }
        }

        /// <summary>
        /// Marks only the row whose item id matches and redraws the offer card.
        /// </summary>
        private void SelectOffer(string itemId)
        {
            _selOffer = itemId ?? "";

            foreach (var kv in _offerRows) kv.Value.selected = kv.Key == _selOffer;

            ShowOffer();
        }

        /// <summary>
        /// When FindOffer yields nothing, the card is hidden, the status cleared and Buy disabled;
        /// otherwise the card is filled from the offer and the wallet.
        /// </summary>
        private void ShowOffer()
        {
            var offer = Catalog.FindOffer(_selOffer);
            _offerCard.EnableInClassList("hv-motion-hidden", offer == null);

            if (offer == null)
            {
                _offerStatus.text = "";
                _buy.SetEnabled(false);
                return;
            }

            var item = offer.Item;
            _offerTitle.text = string.IsNullOrEmpty(item.DisplayName) ? offer.ItemId : item.DisplayName;
            _offerKind.text = KindName(offer.Kind);
            _offerText.text = item.Description ?? "";

            var owned = offer.Kind == VendorOfferKind.Blueprint && _model.Knows(offer.ItemId);
            _offerOwned.EnableInClassList("hv-motion-hidden", !owned);

            _offerPrice.text = VendorText.Credits(offer.Price);
            // Data items show their size in data units, other items in volume units.
            _offerSize.text = item.IsData
                ? ItemUnits.FormatData(item.DataUnits)
                : ItemUnits.FormatVolume(item.VolumeUnits);
            _offerHave.text = _model.InventoryCount(offer.ItemId).ToString("N0", CultureInfo.InvariantCulture);

            // When the wallet is short, show how much is missing.
            var credits = _model.Credits;
            // An unknown wallet counts as unable to afford but shows no shortfall; a price of 300
            // against 120 credits shows a need for 180 more.
            var afford = credits != null && credits.Value >= offer.Price;
            _offerStatus.text = !afford && credits != null
                ? VendorText.NeedMore(offer.Price - credits.Value)
                : "";
            // The status line is hidden whenever it has no text.
            _offerStatus.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(_offerStatus.text));

            _buy.SetEnabled(afford && !_model.Busy);
        }

        /// <summary>
        /// Busy is checked again here, since the button's enabled state was set on the last Update.
        /// </summary>
        private void BuySelected()
        {
            var offer = Catalog.FindOffer(_selOffer);
            if (offer == null || _model.Busy) return;
            _model.Buy(offer.ItemId);
        }

        /// <summary>Play out the server's answer.</summary>
        public void ShowResult(VendorResult result)
        {
            if (result == null) return;

            if (result.Ok)
            {
                if (result.Action == VendorAction.Sell)
                {
                    // "N items for X." — and never a fractional item.
                    _toasts?.Push("Sold", string.Format(CultureInfo.InvariantCulture, "{0} items for {1}.", result.Count.ToString("N0", CultureInfo.InvariantCulture), VendorText.Credits(result.Credits)), ToastKind.Success);
                }
                else
                {
                    var offer = Catalog.FindOffer(result.ItemId);
                    var name = NameOf(result.ItemId);
                    // Bought blueprints are reported as landing in the inventory's data storage,
                    // anything else in the inventory.
                    var storage = offer != null && offer.Kind == VendorOfferKind.Blueprint
                        ? "{0}. It's in your inventory's data storage."
                        : "{0}. It's in your inventory.";
                    _toasts?.Push("Bought", string.Format(CultureInfo.InvariantCulture, storage, name), ToastKind.Success);
                }
                return;
            }

            var title = result.Action == VendorAction.Sell ? "Can't sell" : "Can't buy";
            _toasts?.Push(title, VendorText.Refusal(result.Refusal), ToastKind.Danger);

            // Flag the button whose request was refused.
            UIMotion.Error(result.Action == VendorAction.Sell ? (VisualElement)_sell : _buy);
        }
    }
}
