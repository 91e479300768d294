/*
 * Drives the contract board screen from an IJobBoardModel and turns the player's picks and held
 * buttons into model commands. Each Update pulls credits, the header counts and both contract
 * lists, and rebuilds a list only when its key string changed. It then animates progress on rows
 * that were already built, repairs the selection, and redraws the detail card. Clicking or
 * focusing a row calls Select, which highlights the row and refreshes the card. The held buttons
 * send Accept, Deliver or Abandon for the selected contract, and ShowResult reports the server's
 * answer. An accept also parks the contract in _pending, so the selection stays on it until the
 * active list contains it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Tellatia.Economy;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
	/// <summary>
	/// The board's screen: what's on offer, what's taken, and the one contract
	/// being read.
	/// </summary>
	/// <remarks>
	/// Each body is rebuilt only when its keying text changes: an unchanged screen
	/// costs one string comparison a frame, it doesn't re-create its rows. The
	/// selected contract's sheet rewrites only when its keying text changed.
	///
	/// Once the selected contract is gone, the first active contract takes the
	/// card, then the first offer, and never back to nothing while one exists. There
	/// is one exception: accepting one selects that contract and holds it for a few
	/// seconds while the server confirms.
	///
	/// <see cref="Invalidate"/> forces the rebuilds, which is what an accepted or
	/// delivered contract needs: the server's answer can be value-identical to the
	/// copy already shown.
	/// </remarks>
	public sealed class JobBoardView
	{
		/// <summary>How long the panel keeps a just-accepted contract selected while it is still on offer.</summary>
		public const float PendingSelectSeconds = 3;

		/// <summary>
		/// USS class used for every show or hide here. Elements stay in the tree, and only this
		/// class is toggled.
		/// </summary>
		const string HiddenClass = "hv-motion-hidden";

		readonly VisualElement _root;
		readonly ToastStack _toasts;
		readonly IJobBoardModel _model;

		readonly CapsLabel _credits;
		readonly SectionHeader _activeHeader;
		readonly Label _activeCount;
		readonly VisualElement _active;
		readonly VisualElement _activeEmpty;
		readonly VisualElement _offers;
		readonly VisualElement _offersEmpty;
		readonly VisualElement _offersBusy;

		readonly VisualElement _card;
		readonly VisualElement _cardEmpty;
		readonly VisualElement _cardIcon;
		readonly CapsLabel _cardTitle;
		readonly Label _cardKind;
		readonly Label _objective;
		readonly Label _reward;
		readonly VisualElement _terms;
		readonly VisualElement _shareRow;
		readonly Label _share;
		readonly VisualElement _blueprintRow;
		readonly Label _blueprint;
		readonly VisualElement _progress;
		readonly Label _delivered;
		readonly StatBar _bar;
		readonly VisualElement _onPadRow;
		readonly Label _onPad;
		readonly Label _note;
		readonly Label _abandonNote;

		readonly CapsButton _accept;
		readonly CapsButton _deliver;
		readonly CapsButton _abandon;

		/// <summary>
		/// Null means nothing has been shown yet. Invalidate also sets it to null, so the next
		/// value is written at once instead of tweened from a stale number.
		/// </summary>
		long? _shownCredits;
		bool _shownCrew;
		/// <summary>
		/// Shared by OffersKey, ActiveKey and the card key. Each use clears it first and copies the
		/// text out with ToString before the next use, so calling them one after another is fine.
		/// </summary>
		readonly StringBuilder _keyBuilder = new StringBuilder();
		/// <summary>
		/// Starting key that no computed key matches. An offers key always starts with '+' or '-',
		/// and an empty active list or an empty card gives "". The first Update therefore builds
		/// everything, even when the lists are empty.
		/// </summary>
		string _offersKey = "\x01";
		string _activeKey = "\x01";
		string _cardKey = "\x01";
		/// <summary>
		/// Minus one can never equal a list count, so the header is written on the first pass and
		/// after Invalidate.
		/// </summary>
		int _shownCount = -1;
		int _shownMax = -1;

		/// <summary>
		/// Rows are keyed by contract id. When the model lists an id twice, only its first
		/// occurrence gets a row.
		/// </summary>
		readonly Dictionary<ulong, ItemRow> _offerRows = new Dictionary<ulong, ItemRow>();
		readonly Dictionary<ulong, ActiveRow> _activeRows = new Dictionary<ulong, ActiveRow>();

		/// <summary>
		/// _selActive says which dictionary _selId belongs to, so an offer and an active contract
		/// with the same id are never confused. A _selId of 0 means nothing is selected.
		/// </summary>
		bool _selActive;
		ulong _selId;
		/// <summary>
		/// The just-accepted contract and the realtime deadline for holding it. Both are set only
		/// by ShowResult.
		/// </summary>
		ContractInfo _pending;
		float _pendingUntil;
		/// <summary>
		/// Which contract, and which side, the card's fixed parts (icon, title, reward) were last
		/// filled for. Zero forces a refill.
		/// </summary>
		ulong _cardContract;
		bool _cardWasActive;

		public JobBoardView(VisualElement root, ToastStack toasts, IJobBoardModel model)
		{
			_root = root;
			_toasts = toasts;
			_model = model;

			// Each element is looked up by name once, and all later updates go through these
			// cached references.
			_credits = root.Q<CapsLabel>("jobboard-credits");
			_activeHeader = root.Q<SectionHeader>("jobboard-active-header");
			_activeCount = root.Q<Label>("jobboard-active-count");
			_active = root.Q<VisualElement>("jobboard-active");
			_activeEmpty = root.Q<VisualElement>("jobboard-active-empty");
			_offers = root.Q<VisualElement>("jobboard-offers");
			_offersEmpty = root.Q<VisualElement>("jobboard-offers-empty");
			_offersBusy = root.Q<VisualElement>("jobboard-offers-busy");

			_card = root.Q<VisualElement>("jobboard-card");
			_cardEmpty = root.Q<VisualElement>("jobboard-card-empty");
			_cardIcon = root.Q<VisualElement>("jobboard-card-icon");
			_cardTitle = root.Q<CapsLabel>("jobboard-card-title");
			_cardKind = root.Q<Label>("jobboard-card-kind");
			_objective = root.Q<Label>("jobboard-card-objective");
			_terms = root.Q<VisualElement>("jobboard-card-terms");
			_reward = root.Q<Label>("jobboard-card-reward");
			_shareRow = root.Q<VisualElement>("jobboard-card-share-row");
			_share = root.Q<Label>("jobboard-card-share");
			_blueprintRow = root.Q<VisualElement>("jobboard-card-blueprint-row");
			_blueprint = root.Q<Label>("jobboard-card-blueprint");
			_progress = root.Q<VisualElement>("jobboard-card-progress");
			_delivered = root.Q<Label>("jobboard-card-delivered");
			_bar = root.Q<StatBar>("jobboard-card-bar");
			_onPadRow = root.Q<VisualElement>("jobboard-card-onpad-row");
			_onPad = root.Q<Label>("jobboard-card-onpad");
			_note = root.Q<Label>("jobboard-note");
			_abandonNote = root.Q<Label>("jobboard-abandon-note");
			_accept = root.Q<CapsButton>("jobboard-accept");
			_deliver = root.Q<CapsButton>("jobboard-deliver");
			_abandon = root.Q<CapsButton>("jobboard-abandon");

			_accept.text = "Accept";
			_deliver.text = "Deliver";
			_abandon.text = "Abandon";
			_abandonNote.text = "Abandoning a contract can't be undone. What you delivered isn't paid.";
			// Both lists start empty, and rows are only ever added by RebuildOffers and
			// RebuildActive.
			_active.Clear();
			_offers.Clear();

			// Each handler re-reads the selection when the hold completes, so a button always acts
			// on whatever the card shows at that moment.
			_accept.held += AcceptSelected;
			_deliver.held += DeliverSelected;
			_abandon.held += AbandonSelected;
		}

		/// <summary>Rebuild the next refresh from scratch, e.g. after an accept or a delivery.</summary>
		public void Invalidate()
		{
			// On the next Update, both lists rebuild and the card key no longer matches.
			// _cardContract of 0 also makes ShowCard rewrite the title, icon and reward, even for
			// the same contract.
			_offersKey = _activeKey = _cardKey = "\x01";
			_shownCredits = null;
			_shownCount = _shownMax = -1;
			_cardContract = 0;
		}

		/// <summary>Forget the selection once the panel closes.</summary>
		public void ResetSelection()
		{
			// Rows are left alone. The next EnsureSelection falls back to the first active
			// contract, then the first offer.
			_selActive = false;
			_selId = 0;
			_pending = null;
		}

		/// <summary>Select a contract on sight. A test can read the screen without picking its way there.</summary>
		public void SelectContract(ulong id, bool active) => Select(active, id);

		/// <summary>Apply the model to the screen. Cheap when nothing changed.</summary>
		public void Update()
		{
			UpdateCredits();
			UpdateHeader();

			var offersKey = OffersKey();
			if (offersKey != _offersKey)
			{
				_offersKey = offersKey;
				RebuildOffers();
			}

			var activeKey = ActiveKey();
			if (activeKey != _activeKey)
			{
				_activeKey = activeKey;
				RebuildActive();
			}

			// Runs after the rebuilds, so a freshly built row already holds the current progress
			// and is skipped. Only rows kept from earlier frames animate.
			UpdateActiveProgress();
			// Must come after the rebuilds, because it checks the row dictionaries to decide
			// whether the selection still exists.
			EnsureSelection();
			ShowCard();
		}

		// ---- Credits -------------------------------------------------------------

		void UpdateCredits()
		{
			var credits = _model.Credits;
			// Lifted nullable equality: true when both are null or both hold the same value.
			if (credits == _shownCredits)
			{
				return;
			}

			var previous = _shownCredits;
			_shownCredits = credits;

			if (credits == null)
			{
				_credits.text = VendorText.Credits(0);
				return;
			}

			if (previous == null)
			{
				_credits.text = VendorText.Credits(credits.Value);
				return;
			}

			// Intermediate values are rounded to whole credits. For example, a tween from 100 to
			// 250 that passes 172.6 shows 173.
			UIMotion.TweenNumber(_credits, previous.Value, credits.Value, value =>
				VendorText.Credits((long)Math.Round(value)).ToUpperInvariant());
		}

		// ---- Headers -------------------------------------------------------------

		void UpdateHeader()
		{
			var crew = _model.InCrew;

			// _shownCrew starts false, so a solo player would never get the header written. The
			// negative count forces it on the first pass and after Invalidate.
			if (crew != _shownCrew || _shownCount < 0)
			{
				_shownCrew = crew;
				_activeHeader.text = crew ? "Your crew's contracts" : "Your contracts";
			}

			var count = _model.Active.Count;
			var max = _model.MaxActive;

			if (count == _shownCount && max == _shownMax)
			{
				return;
			}

			_shownCount = count;
			_shownMax = max;
			// For example, 2 active contracts with a limit of 5 reads "2 / 5".
			_activeCount.text = count.ToString(CultureInfo.InvariantCulture) + " / " +
				max.ToString(CultureInfo.InvariantCulture);
		}

		// ---- Rows ----------------------------------------------------------------

		string OffersKey()
		{
			var b = _keyBuilder.Clear();
			// The leading flag makes the key change when offers become known, even when the list
			// is still empty. That change is what swaps the busy placeholder for the empty one.
			b.Append(_model.OffersKnown ? '+' : '-');
			foreach (var c in _model.Offers)
			{
				if (c == null) continue;
				// Holds every field a row displays, so any visible change rebuilds the list. Each
				// contract's fields are joined by ':' and ended by ';'.
				b.Append(c.Id).Append(':').Append(c.ItemId).Append(':').Append(c.Quantity).Append(':')
					.Append(c.RewardCredits).Append(':').Append(c.RewardBlueprint).Append(';');
			}
			return b.ToString();
		}

		string ActiveKey()
		{
			var b = _keyBuilder.Clear();
			foreach (var c in _model.Active)
			{
				if (c == null) continue;
				// Progress is left out of this key on purpose: a progress change alone doesn't
				// rebuild the list. UpdateActiveProgress moves the count and bar in place instead.
				b.Append(c.Id).Append(':').Append(c.ItemId).Append(':').Append(c.Quantity).Append(':')
					.Append(c.RewardCredits).Append(':').Append(c.RewardBlueprint).Append(';');
			}
			return b.ToString();
		}

		void RebuildOffers()
		{
			_offers.Clear();
			_offerRows.Clear();
			var known = _model.OffersKnown;

			foreach (var c in _model.Offers)
			{
				if (c == null || _offerRows.ContainsKey(c.Id))
				{
					continue;
				}

				var row = CreateRow(c, OfferCaption(c));
				var id = c.Id;
				Wire(row, false, id);
				_offers.Add(row);
				_offerRows[id] = row;
			}

			// The busy placeholder shows while offers are unknown. The empty placeholder shows
			// only once they are known and no row was built.
			_offersBusy.EnableInClassList(HiddenClass, known);
			_offersEmpty.EnableInClassList(HiddenClass, !known || _offerRows.Count > 0);
			// New rows start unselected, so the highlight has to be reapplied after every rebuild.
			MarkSelected();
		}

		void RebuildActive()
		{
			_active.Clear();
			_activeRows.Clear();

			foreach (var c in _model.Active)
			{
				if (c == null || _activeRows.ContainsKey(c.Id))
				{
					continue;
				}

				// The wrapper stacks the row and its progress bar, and this wrapper is what the
				// active list holds.
				var contract = new VisualElement();
				contract.AddToClassList("hv-jobboard-contract");

				var row = CreateRow(c, ContractObjectives.ProgressText(c));
				var bar = new StatBar
				{
					readout = BarReadout.Fraction,
					max = 1,
					pickingMode = PickingMode.Ignore,
				};
				bar.AddToClassList("hv-bar--bare");
				bar.AddToClassList("hv-jobboard-contract__bar");
				// A new row starts with its bar already at the current fraction, with no
				// animation.
				bar.SetValue(ContractObjectives.Fraction(c), false);

				contract.Add(row);
				contract.Add(bar);

				var id = c.Id;
				Wire(row, true, id);
				_active.Add(contract);
				// The stored progress is the baseline that UpdateActiveProgress compares against.
				_activeRows[id] = new ActiveRow { Row = row, Bar = bar, Progress = c.Progress };
			}

			_activeEmpty.EnableInClassList(HiddenClass, _activeRows.Count > 0);
			MarkSelected();
		}

		/// <summary>
		/// Move an active contract's count when its progress lands.
		/// </summary>
		void UpdateActiveProgress()
		{
			foreach (var c in _model.Active)
			{
				// Skips null entries, contracts whose row isn't built yet, and rows whose progress
				// hasn't changed.
				if (c == null || !_activeRows.TryGetValue(c.Id, out var shown) || shown.Progress == c.Progress)
				{
					continue;
				}

				// Only an increase flashes the row. A decrease still updates the caption and
				// animates the bar.
				var arrived = c.Progress > shown.Progress;
				shown.Progress = c.Progress;
				shown.Row.caption = ContractObjectives.ProgressText(c);
				shown.Bar.SetValue(ContractObjectives.Fraction(c), true);
				if (arrived)
				{
					UIMotion.Flash(shown.Row, FlashKind.Accent);
				}
			}
		}

		static ItemRow CreateRow(ContractInfo c, string caption)
		{
			var def = ItemCatalog.Default.Find(c.ItemId);
			// An item missing from the catalog falls back to ItemCategory.None.
			var category = def != null ? (ItemCategory)def.Category : ItemCategory.None;

			var row = new ItemRow
			{
				title = ContractObjectives.Title(c),
				caption = caption,
				category = category,
				amount = VendorText.Credits(c.RewardCredits),
			};
			row.AddToClassList("hv-item-row--priced");
			row.Add(Glyphs.Create(GlyphFor(c, def), false, false));
			return row;
		}

		void Wire(ItemRow row, bool active, ulong id)
		{
			// Clicks, submit from navigation, and plain focus all select the row, so moving focus
			// through the list updates the card as it goes. Each lambda captures its own side and
			// id.
			row.RegisterCallback<ClickEvent>(_ => Select(active, id));
			row.RegisterCallback<NavigationSubmitEvent>(_ => Select(active, id));
			row.RegisterCallback<FocusInEvent>(_ => Select(active, id));
		}

		static string OfferCaption(ContractInfo c)
		{
			var kind = ContractText.KindName(c.Kind);
			return c.HasBlueprint
				? kind + " · " + "+ blueprint"
				: kind;
		}

		static string GlyphFor(ContractInfo c, ItemDefinition def)
		{
			// Checks run in order. A camp contract gets the blade glyph whatever its item is; an
			// unknown item gets the diamond; data items get the data glyph; anything else gets its
			// category glyph.
			if (c.Kind == ContractKind.ClearCamp)
			{
				return "blade";
			}
			if (def == null)
			{
				return "diamond";
			}
			return def.IsData ? "data" : Glyphs.ForCategory(def.Category);
		}

		// ---- Selection -----------------------------------------------------------

		void Select(bool active, ulong id)
		{
			_selActive = active;
			_selId = id;
			// A pending Accept's exception covers the accepted contract only, so
			// selecting anything else ends it.
			if (_pending != null && (!active || id != _pending.Id))
			{
				_pending = null;
			}
			MarkSelected();
			ShowCard();
		}

		void MarkSelected()
		{
			foreach (var pair in _offerRows)
			{
				// Offer rows light up only while the selection is on the offer side, and active
				// rows only while it is on the active side.
				pair.Value.selected = !_selActive && pair.Key == _selId;
			}
			foreach (var pair in _activeRows)
			{
				pair.Value.Row.selected = _selActive && pair.Key == _selId;
			}
		}

		/// <summary>
		/// The card never holds nothing while a contract is on offer. The one wait is
		/// an accept: the contract being read then isn't on the board until the
		/// server's answer lands.
		/// </summary>
		void EnsureSelection()
		{
			// Runs before the normal checks. While a pending accept is still within its time, the
			// fallback rules below must not move the card away.
			if (_pending != null)
			{
				// The accepted contract showed up: read it, where it now lives.
				if (_activeRows.ContainsKey(_pending.Id))
				{
					var id = _pending.Id;
					_pending = null;
					Select(true, id);
					return;
				}

				// Not yet. Hold on to it for a while, but not forever: a refusal or a
				// lost reply must not leave the card on a contract nobody took.
				if (Time.realtimeSinceStartup < _pendingUntil)
				{
					return;
				}
				// The deadline passed, so the contract is dropped and the normal rules below pick
				// a new selection.
				_pending = null;
			}

			if (_selId != 0)
			{
				// The current selection stays as long as its row still exists on its own side.
				var inBoard = _selActive ? _activeRows.ContainsKey(_selId) : _offerRows.ContainsKey(_selId);
				if (inBoard)
				{
					return;
				}
			}

			// Fallback order: the first active contract in model order that has a row, then the
			// first offer with a row.
			foreach (var c in _model.Active)
			{
				if (c != null && _activeRows.ContainsKey(c.Id))
				{
					Select(true, c.Id);
					return;
				}
			}

			foreach (var c in _model.Offers)
			{
				if (c != null && _offerRows.ContainsKey(c.Id))
				{
					Select(false, c.Id);
					return;
				}
			}

			// No contract is left. Selecting 0 empties the card, and the guard keeps this from
			// running again every frame.
			if (_selId != 0)
			{
				Select(false, 0);
			}
		}

		ContractInfo Selected(out bool active)
		{
			active = _selActive;
			if (_selId == 0)
			{
				return null;
			}

			// The contract is read from the model list rather than from the row, so the card
			// always shows the latest data for that id.
			foreach (var c in _selActive ? _model.Active : _model.Offers)
			{
				if (c != null && c.Id == _selId)
				{
					return c;
				}
			}

			// Lets the card show an accepted contract as active before the active list includes
			// it.
			if (_pending != null && _selActive && _pending.Id == _selId)
			{
				return _pending;
			}
			return null;
		}

		// ---- Card ----------------------------------------------------------------

		void ShowCard()
		{
			var c = Selected(out var active);
			var busy = _model.Busy;
			var offersKnown = _model.OffersKnown;
			var hasContract = c != null;
			// The amount on the pad is taken as 0 while offers are unknown, which keeps Deliver
			// disabled.
			var onPad = hasContract && offersKnown ? _model.OnPad(c.ItemId) : 0;
			// For example, 5 active contracts with a limit of 5 counts as reached, and Accept is
			// disabled.
			var capReached = _model.Active.Count >= _model.MaxActive;
			var canDeliver = hasContract && active && ContractObjectives.TurnsInAtBoard(c);

			// Show only the actions that apply. An offer can only be accepted; an
			// active contract can be worked toward elsewhere, delivered here (when
			// it's a delivery), or abandoned.
			Hide(_accept, hasContract && active);
			Hide(_deliver, !canDeliver);
			Hide(_abandon, !(hasContract && active));
			Hide(_abandonNote, !(hasContract && active));

			// Accept needs a selected offer, no command in flight, and room under the limit.
			_accept.SetEnabled(hasContract && !active && !busy && !capReached);
			// Deliver also needs items on the pad and something still owed.
			_deliver.SetEnabled(canDeliver && !busy && offersKnown && onPad > 0 && c.Remaining > 0);
			_abandon.SetEnabled(hasContract && active && !busy);

			// Holds every input the card text depends on. When it matches the previous key,
			// nothing below runs. With no contract the key is "".
			var key = hasContract
				? _keyBuilder.Clear().Append(active ? 'a' : 'o').Append(c.Id).Append(':').Append(c.Progress).Append(':')
					.Append(onPad).Append(':').Append(offersKnown).Append(':').Append(capReached).Append(':')
					.Append(_model.InCrew).Append(':').Append(_model.CrewSize).Append(':').Append(_model.MaxActive)
					.ToString()
				: "";
			if (key == _cardKey)
			{
				return;
			}
			_cardKey = key;

			_card.EnableInClassList(HiddenClass, !hasContract);
			_cardEmpty.EnableInClassList(HiddenClass, hasContract);

			if (!hasContract)
			{
				SetNote("", 0);
				// Cleared so that the next contract shown refills the card's fixed parts.
				_cardContract = 0;
				return;
			}

			// Also true when the same id moves from offer to active after an accept. The card
			// refills and the bar jumps straight to its value.
			var contractChanged = _cardContract != c.Id || _cardWasActive != active;

			var def = ItemCatalog.Default.Find(c.ItemId);
			if (contractChanged)
			{
				_cardIcon.Clear();
				_cardIcon.Add(Glyphs.Create(GlyphFor(c, def), false, false));
				_cardTitle.text = ContractObjectives.Title(c);
				_cardKind.text = ContractText.KindName(c.Kind);
				_objective.text = ContractObjectives.Objective(c);
				_reward.text = VendorText.Credits(c.RewardCredits);
				_blueprintRow.EnableInClassList(HiddenClass, !c.HasBlueprint);
				_blueprint.text = c.HasBlueprint ? ItemCatalog.Default.NameOf(c.RewardBlueprint) : "";
			}

			// Crew size is clamped to at least 1, and a solo player always counts as 1 share,
			// which hides the share row. For example, a crew of 4 shows ContractRules.Share of the
			// reward with 4 shares.
			var shares = _model.InCrew ? Math.Max(1, _model.CrewSize) : 1;
			_shareRow.EnableInClassList(HiddenClass, shares <= 1);
			if (shares > 1)
			{
				_share.text = VendorText.Credits(ContractRules.Share(c.RewardCredits, shares));
			}

			_progress.EnableInClassList(HiddenClass, !active);
			// When the progress section is hidden, the terms section becomes the card's last
			// section.
			_terms.EnableInClassList("hv-tooltip__section--last", !active);
			if (active)
			{
				_delivered.text = ContractObjectives.ProgressText(c);
				var fraction = ContractObjectives.Fraction(c);
				_bar.max = 1;
				// The bar animates only when the same contract is being updated. A newly shown
				// contract jumps straight to its value.
				_bar.SetValue(fraction, !contractChanged);
				_onPadRow.EnableInClassList(HiddenClass, !canDeliver || !offersKnown);
				if (canDeliver && offersKnown)
				{
					_onPad.text = ContractText.Amount(c.ItemId, onPad);
				}
			}

			_cardContract = c.Id;
			_cardWasActive = active;

			if (!active)
			{
				if (capReached)
				{
					// The limit warning uses the danger style (kind 2) and replaces the payout
					// note.
					SetNote(ContractText.TooMany(_model.MaxActive, _model.InCrew), 2);
					return;
				}
				SetNote(_model.InCrew
					? "Split evenly across your crew when it's done."
					: "Paid to you when it's done. In a crew, it's split evenly.", 0);
				return;
			}

			if (canDeliver && offersKnown)
			{
				if (onPad > 0)
				{
					// Shows the amount one delivery would turn in. For example, 8 on the pad with
					// 3 remaining reads as 3.
					SetNote(ContractText.ReadyToDeliver(c.ItemId, Math.Min(onPad, c.Remaining)), 1);
				}
				else
				{
					SetNote(ContractText.NothingToDeliver(c.ItemId), 0);
				}
			}
			else if (c.Kind == ContractKind.ClearCamp)
			{
				SetNote("Fly to the camp and defeat every scavenger there. You get paid the moment the camp is cleared.", 0);
			}
			else
			{
				SetNote("", 0);
			}
		}

		/// <summary>
		/// Kind 0 is plain, 1 is the ready style and 2 is the danger style. Null or empty text
		/// hides the note.
		/// </summary>
		void SetNote(string text, int kind)
		{
			_note.text = text ?? "";
			_note.EnableInClassList(HiddenClass, string.IsNullOrEmpty(text));
			_note.EnableInClassList("hv-jobboard__note--ready", kind == 1);
			_note.EnableInClassList("hv-jobboard__note--danger", kind == 2);
		}

		static void Hide(VisualElement element, bool hidden)
		{
			element.EnableInClassList(HiddenClass, hidden);
		}

		// ---- Actions -------------------------------------------------------------

		void AcceptSelected()
		{
			var c = Selected(out var active);
			// These guards repeat the button's enable checks at the moment the hold completes.
			if (c == null || active || _model.Busy)
			{
				return;
			}
			_model.Accept(c.Id);
		}

		void DeliverSelected()
		{
			var c = Selected(out var active);
			if (c == null || !active || _model.Busy)
			{
				return;
			}
			_model.Deliver(c.Id);
		}

		void AbandonSelected()
		{
			var c = Selected(out var active);
			if (c == null || !active || _model.Busy)
			{
				return;
			}
			_model.Abandon(c.Id);
		}

		/// <summary>Say what a command did, and where a new contract's card lands.</summary>
		public void ShowResult(ContractResult result)
		{
			if (result == null)
			{
				return;
			}

			// A result without a contract still gets an empty ContractInfo, so the text helpers
			// always receive an object.
			var c = result.Contract ?? new ContractInfo();
			if (!result.Ok)
			{
				_toasts?.Push("Can't do that", ContractText.Refusal(result.Refusal, c, result.MaxActive, _model.InCrew), ToastKind.Danger);
				// Flag the button the refused command belongs to.
				UIMotion.Error(result.Action == ContractAction.Accept ? _accept : result.Action == ContractAction.Deliver ? (VisualElement)_deliver : _abandon);
				// Accept flags the accept button, Deliver flags the deliver button, and any other
				// action flags abandon.
				return;
			}

			switch (result.Action)
			{
				case ContractAction.Accept:
					_toasts?.Push("Contract accepted", ContractText.Accepted(c), ToastKind.Success);
					// Keep the accepted contract on the card until the board lists it.
					_pending = c;
					// The deadline uses realtime, so it isn't affected by timeScale. For example,
					// accepting at 10.0 seconds holds the contract until 13.0.
					_pendingUntil = Time.realtimeSinceStartup + PendingSelectSeconds;
					// The pending contract was set just before, so Select keeps it, since the side
					// and id match. The card then shows it as active.
					Select(true, c.Id);
					break;
				case ContractAction.Deliver:
					// Completion and partial deliveries get different toasts. Only completion
					// reports the credits each payee gets.
					if (result.Completed)
					{
						_toasts?.Push("Contract complete", ContractText.Completed(c, result.CreditsEach, result.Payees), ToastKind.Success);
					}
					else
					{
						_toasts?.Push("Delivered", ContractText.Delivered(c, result.Delivered), ToastKind.Success);
					}
					break;
				case ContractAction.Abandon:
					_toasts?.Push("Contract abandoned", ContractObjectives.Title(c));
					break;
			}
		}

		/// <summary>One active contract's row, its count held for the tween.</summary>
		private sealed class ActiveRow
		{
			public ItemRow Row;
			public StatBar Bar;
			public int Progress;
		}
	}
}
