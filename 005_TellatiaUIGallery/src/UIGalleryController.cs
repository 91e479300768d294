/*
 * Wires a UI Toolkit gallery page to interactive demos. OnEnable looks up named elements under the
 * UIDocument root, binds buttons to handlers, seeds compass markers and chat logs, builds the
 * sound audition list from the sound bank, and attaches tooltips to the inventory slots. The
 * inventory demo shares several pieces of state: the slot list, the slot-to-item tooltip map, the
 * current volume and the next-item counter. AddItem and DropItem update these together and tween
 * the count and volume labels from their old values. The pause toggle writes the global
 * Time.timeScale, and OnDisable puts it back to 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
namespace Tellatia.UI.Gallery
{
	/// <summary>
	/// Wires the gallery's motion, sound, hold, compass and chat showcases to live controls.
	/// </summary>
	[RequireComponent(typeof(UIDocument))]
	public class UIGalleryController : MonoBehaviour
	{
		VisualElement    m_Root;
		TabBar           m_ScreenTabs;
		VisualElement    m_Panel;
		VisualElement    m_PanelBody;
		VisualElement    m_Scrim;
		VisualElement    m_Modal;
		VisualElement    m_Tooltip;
		ToastStack       m_Toasts;
		StatBar          m_VolumeBar;
		Label            m_VolumeValue;
		Label            m_Count;
		VisualElement    m_SlotRow;
		Button           m_AddButton;
		/// <summary>
		/// Ordered by slot position. AddItem fills the first empty entry, and DropItem scans from
		/// the end down to SpareSlots.
		/// </summary>
		readonly List<ItemSlot> m_Slots = new();
		/// <summary>
		/// Recreated on every enable, then exposed read-only to other code.
		/// </summary>
		public DragDropDemo dragDrop { get; private set; }
		void OnEnable()
		{
			m_Root = GetComponent<UIDocument>().rootVisualElement;
			// With no root there is nothing to query, so no demo is wired.
			if (m_Root == null) return;

			m_ScreenTabs = m_Root.Q<TabBar>("screen-tabs");
			m_Panel      = m_Root.Q("motion-panel");
			m_PanelBody  = m_Root.Q("motion-panel-body");
			m_Scrim      = m_Root.Q("motion-scrim");
			m_Modal      = m_Root.Q("motion-modal");
			m_Tooltip    = m_Root.Q("motion-tooltip");
			m_Toasts     = m_Root.Q<ToastStack>("motion-toasts");

			m_VolumeBar   = m_Root.Q<StatBar>("motion-volume");
			m_VolumeValue = m_Root.Q<Label>("motion-volume-value");
			m_Count       = m_Root.Q<Label>("motion-count");
			m_SlotRow     = m_Root.Q("motion-slots");
			m_AddButton   = m_Root.Q<Button>("motion-add-item");
			// Cleared first so a second OnEnable replaces the entries instead of appending a
			// duplicate set.
			m_Slots.Clear();
			for (int i = 0; i < SlotCount; i++)
				m_Slots.Add(m_Root.Q<ItemSlot>($"motion-slot-{i}"));

			// Slots 0 and 1 start filled; give them their tooltip items.
			m_ItemBySlot[m_Slots[0]] = s_Items[0];
			// The tooltip map is keyed by the slot element. Because these two items are preloaded,
			// m_NextItem starts at SpareSlots, so the first added item is s_Items[2].
			m_ItemBySlot[m_Slots[1]] = s_Items[1];

			// Panel and modal.
			Bind("motion-open-panel",    OpenPanel);
			Bind("motion-close-panel",   () => UIMotion.Hide(m_Panel));
			Bind("motion-open-modal",    () => UIMotion.ShowModal(m_Scrim, m_Modal));
			// The tab demos step through the screen tabs.
			Bind("motion-prev-tab", () => { m_ScreenTabs?.SelectPrevious(); });
			Bind("motion-next-tab", () => { m_ScreenTabs?.SelectNext(); });

			Bind("motion-add-item",   AddItem);
			Bind("motion-error",      ShowError);
			// ChangeVolume refuses any step that would leave the 0 to VolumeMax range.
			Bind("motion-value-down", () => ChangeVolume(-VolumeStep));
			Bind("motion-value-up",   () => ChangeVolume(+VolumeStep));

			Bind("motion-toast",         ShowToast);
			// The press only counts when its target is the scrim itself. A press on a descendant
			// that bubbles up to the scrim leaves the modal open.
			m_Scrim?.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == m_Scrim) CloseModal(); });
			// A navigation cancel event on the scrim closes the modal just like a press outside
			// it.
			m_Scrim?.RegisterCallback<NavigationCancelEvent>(_ => CloseModal());
			Bind("motion-modal-cancel",  CloseModal);
			Bind("motion-modal-confirm", DropItem);

			// Motion controls. Reduce motion toggles the reduced-motion class; pause freezes
			// time so hover-only motion is still catchable.
			m_Root.Q<Toggle>("motion-reduce")?.RegisterValueChangedCallback(evt =>
				m_Root.EnableInClassList("hv-reduce-motion", evt.newValue));
			// A scale of 0 stops scaled-time motion for the whole application until the toggle is
			// cleared or OnDisable runs.
			m_Root.Q<Toggle>("motion-pause")?.RegisterValueChangedCallback(evt =>
				Time.timeScale = evt.newValue ? 0f : 1f);

			// Hover and disabled tab examples for the side-tab demo.
			var sideTabs = m_Root.Q<SideTabs>("transfer-tabs");
			// At least four tabs are required because indices 2 and 3 are both touched.
			if (sideTabs != null && sideTabs.tabs.Count >= 4)
			{
				sideTabs.tabs[2].AddToClassList("hv-side-tab--hover");
				sideTabs.SetTabEnabled(3, false);
			}

			WireHoldDemos();
			BuildSoundSection();

			// Receives the root and the shared toast stack; Build must run after construction to
			// set the demo up.
			dragDrop = new DragDropDemo(m_Root, m_Toasts);
			dragDrop.Build();

			var compass = m_Root.Q<Compass>("demo-compass");
			if (compass != null)
			{
				compass.SetMarker("ship", 58f,  "240 m", "ship");
				compass.SetMarker("far",  215f, "1.4 km");
			}
			var nav = m_Root.Q<Compass>("demo-compass-course");
			if (nav != null)
			{
				nav.SetMarker("course", 5f,  "8.4 km");
				nav.SetMarker("ship",   70f, "120 m", "ship");
			}
			var markers = m_Root.Q<Compass>("demo-compass-markers");
			if (markers != null)
			{
				markers.SetMarker("contract", 3f,   "640 m", "contract", "Deliver 4 crates to Ash Basin");
				markers.SetMarker("outpost",  -40f, "1.8 km", "outpost", "Ridge outpost");
				markers.SetMarker("ship",     48f,  "90 m",  "ship",     "Your ship");
			}

			// Chat demos: closed and open states.
			FillChatDemo(m_Root.Q("demo-chat-closed-log"), false);
			// Both logs get the same first three lines. The closed log then ends with a system
			// notice, the open log with another crew message.
			FillChatDemo(m_Root.Q("demo-chat-open-log"), true);

			// Tooltips on each demo slot.
			if (m_Tooltip != null)
				foreach (var s in m_Slots)
					s.AddManipulator(new TooltipTrigger(m_Tooltip, PopulateTooltip));
		}
		/// <summary>
		/// Restores normal time, since the pause toggle changes a global setting that would
		/// otherwise outlive the gallery.
		/// </summary>
		void OnDisable() => Time.timeScale = 1f;
		/// <summary>
		/// Looks the button up by name and skips it if absent, so a missing control simply leaves
		/// its handler unbound.
		/// </summary>
		void Bind(string name, Action action)
		{
			var button = m_Root.Q<Button>(name);
			if (button != null) button.clicked += action;
		}
		/// <summary>Builds the sound showcase straight from the bundled sound bank: one
		/// audition button per event, each saying what it is currently configured to play.</summary>
		void BuildSoundSection()
		{
			var list = m_Root.Q("sound-events");
			var bank = UISound.bank;
			// Without the container or the bank the section is left exactly as authored.
			if (list == null || bank == null) return;

			// Removes earlier rows so re-enabling does not list each event twice.
			list.Clear();
			foreach (string eventName in UISoundEvent.All)
			{
				var entry = bank.Find(eventName);

				var row = new VisualElement();
				row.AddToClassList("hv-gallery__sound-item");

				// The click lambda reads this per-iteration copy of the event name.
				string captured = eventName;
				// Underscores become spaces in the caption, so "hold_loop" is shown as "hold
				// loop".
				var button = new CapsButton(eventName.Replace('_', ' '))
				{
					sound = "none", // the showcase itself is audible; silence its buttons
				};
				button.AddToClassList("hv-button");
				button.AddToClassList("hv-button--small");
				button.clicked += () => Audition(captured);
				row.Add(button);

				var hint = new Label(Describe(entry));
				hint.AddToClassList("hv-caption");
				row.Add(hint);

				list.Add(row);
			}

			// Wire the settings the showcase drives its demo through.
			var volume = m_Root.Q<Slider>("sound-volume");
			if (volume != null)
			{
				// The slider uses 0 to 100 while UISound.volume is read as a 0 to 1 factor; 0.8
				// shows as 80. Setting it without notify keeps the callback from writing the same
				// value back.
				volume.SetValueWithoutNotify(UISound.volume * 100f);
				volume.RegisterValueChangedCallback(evt => UISound.volume = evt.newValue / 100f);
			}
			var mute = m_Root.Q<Toggle>("sound-mute");
			if (mute != null)
				mute.RegisterValueChangedCallback(evt => UISound.muted = evt.newValue);
		}
		/// <summary>One line describing what an event is wired to right now.</summary>
		static string Describe(UISoundBank.Entry entry)
		{
			if (entry == null) return "Not in the bank";
			// A missing entry is reported first; a disabled entry and one without clips share the
			// same message.
			if (!entry.enabled || entry.clips == null || entry.clips.Length == 0) return "Off (no clips)";

			var names = new List<string>();
			foreach (var clip in entry.clips)
				if (clip != null) names.Add(clip.name);
			// Null clips are skipped and the dB value is rounded to a whole number in invariant
			// culture. Clips named a and b at -6.4 dB give "a, b  ·  -6 dB".
			return $"{string.Join(", ", names)}  ·  {entry.volumeDb.ToString("0", CultureInfo.InvariantCulture)} dB";
		}
		void Audition(string eventName)
		{
			// The hold loop ramps up in pitch over 0.7 s, then fades out. The other events
			// are played with fresh state.
			if (eventName == "hold_loop")
			{
				// A null loop means nothing started playing, so no ramp is scheduled.
				var loop = UISound.PlayLoop(eventName, 0.9f);
				if (loop == null) return;

				// Real time is used so the ramp still runs while the pause toggle holds
				// Time.timeScale at 0.
				double start = Time.realtimeSinceStartupAsDouble;
				IVisualElementScheduledItem ramp = null;
				// The handle is assigned before the first tick runs, which lets the callback pause
				// its own schedule. Every(0) repeats it on each scheduler update.
				ramp = m_Root.schedule.Execute(() =>
				{
					// At 0.35 s the fraction is 0.5, so the pitch is 0.9 + 0.35 × 0.5 = 1.075.
					// From 0.7 s on it stays at 1.25, and the loop fades out.
					float fraction = Mathf.Clamp01((float)((Time.realtimeSinceStartupAsDouble - start) / 0.7));
					loop.SetPitch(Mathf.Lerp(0.9f, 1.25f, fraction));
					if (fraction >= 1f) { loop.FadeOut(0.06f); ramp.Pause(); }
				}).Every(0);
				return;
			}

			// Every other event is played after a state reset, so earlier plays do not affect what
			// is heard.
			UISound.ResetState();
			UISound.Play(eventName);
		}
		/// <summary>
		/// The hold demos: three hold buttons and an inventory row push their completion
		/// toasts; the slot's demo empties it and refills it after a moment; three buttons
		/// show their hint at fixed progress values.
		/// </summary>
		void WireHoldDemos()
		{
			void BindHold(string name, Action action)
			{
				var button = m_Root.Q<CapsButton>(name);
				if (button != null) button.held += action;
			}

			// Shared by the plain and composite craft buttons so both push the same toast.
			Action OnCraft = () => m_Toasts?.Push(
				"Healkit crafted", "1 healkit added to your inventory.", ToastKind.Success);
			BindHold("hold-craft", OnCraft);
			BindHold("composite-craft", OnCraft);
			BindHold("hold-dismantle", () => m_Toasts?.Push(
				"Knife dismantled", "You got 3 scrap metal back.", ToastKind.Info));

			var leave = m_Root.Q<ListRow>("hold-row");
			if (leave != null)
				leave.held += () => m_Toasts?.Push(
					"You left the crew", "You no longer have build access to crew claims.");

			var drop = m_Root.Q<ItemSlot>("hold-slot");
			if (drop != null)
				drop.held += () =>
				{
					// Holds are ignored while the slot is empty and waiting to refill, so one drop
					// cannot toast twice.
					if (drop.empty) return;
					drop.empty = true;
					m_Toasts?.Push(
						"Plant fiber dropped", "15 plant fiber dropped at your feet.", ToastKind.Info);
					// Refills the slot 1500 ms later and plays the item-added motion on it.
					drop.schedule.Execute(() => { drop.empty = false; UIMotion.ItemAdded(drop); })
					    .StartingIn(1500);
				};

			// Hints pinned on each state so every one shows its look without being held.
			SetHintProgress("hold-state-mid", 0.50f);
			SetHintProgress("hold-state-complete", 1f);
			SetHintProgress("hold-state-cancelled", 0.25f);
		}
		void SetHintProgress(string buttonName, float progress)
		{
			// Targets the first InputHint inside the named button; if either is missing, nothing
			// is set.
			var hint = m_Root.Q<CapsButton>(buttonName)?.Q<InputHint>();
			if (hint != null) hint.holdProgress = progress;
		}
		void OpenPanel()
		{
			// Read before Show changes the state. The body is staggered only when the panel was
			// hidden or on its way out, so pressing open on an open panel does not replay the
			// entry.
			bool wasHidden = UIMotion.IsHidden(m_Panel) || UIMotion.IsHiding(m_Panel);
			UIMotion.Show(m_Panel, MotionEnter.FromRight);
			if (wasHidden) UIMotion.Stagger(m_PanelBody, MotionEnter.Up);
		}
		void CloseModal()
		{
			// Makes repeated closes from the scrim press, cancel and confirm harmless no-ops.
			if (UIMotion.IsHidden(m_Scrim) || UIMotion.IsHiding(m_Scrim)) return;
			UIMotion.HideModal(m_Scrim, m_Modal);
		}
		/// <summary>Empties the last filled slot, taking volume off the bar with it.</summary>
		void DropItem()
		{
			// Confirm closes the modal first, then removes one item.
			CloseModal();
			// Slots 0 and 1 are the demo's spares; only drop what the add-item demo placed.
			for (int i = m_Slots.Count - 1; i >= SpareSlots; i--)
			{
				// With items in slots 2 and 3, only slot 3 is emptied. If no slot from SpareSlots
				// up is filled, nothing changes.
				var slot = m_Slots[i];
				if (slot.empty) continue;
				slot.Clear();
				slot.empty = true;
				slot.quantity = 0;
				slot.category = default;
				m_ItemBySlot.Remove(slot);
				// Runs after the slot is marked empty, so FilledCount already returns the new
				// total.
				UpdateCount(-1);
				// SetVolume clamps, so dropping at low volume stops at 0 instead of going
				// negative.
				SetVolume(m_Volume - VolumePerItem);
				break;
			}
		}
		void AddItem()
		{
			ItemSlot target = m_Slots.Find(s => s.empty);
			if (target == null)
			{
				UIMotion.Error(m_SlotRow);
				UIMotion.Error(m_AddButton);
				m_Toasts?.Push("Not enough space", "Move items to a crate or drop something.",
					ToastKind.Danger);
				return;
			}

			// Starting at 2, additions go copper ore, healkit, mining laser lens, then wrap around
			// to plant fiber and alloy plate.
			var item = s_Items[m_NextItem % s_Items.Length];
			m_NextItem++;
			target.Clear();
			// Clears any earlier glyph so the slot shows only the new item.
			target.Add(Glyph(item.glyph));
			target.category = item.category;
			target.quantity = item.quantity;
			target.empty    = false;
			// Keeps the tooltip in step with what the slot now holds.
			m_ItemBySlot[target] = item;

			UIMotion.ItemAdded(target);
			UpdateCount(+1);
			SetVolume(m_Volume + VolumePerItem);
		}
		void ShowError()
		{
			UIMotion.Error(m_SlotRow);
			m_Toasts?.Push("Can't craft power cell", "Needs 2 more copper ore.", ToastKind.Danger);
		}
		int FilledCount()
		{
			int filled = 0;
			foreach (var slot in m_Slots)
				if (!slot.empty) filled++;
			return filled;
		}
		/// <summary>Tweens the count instead of snapping it.</summary>
		void UpdateCount(int delta)
		{
			// Total is counted after the change, so total - delta is the previous count. Adding to
			// two filled slots tweens 2 to 3 and ends on "3/5".
			int total = FilledCount();
			UIMotion.TweenNumber(m_Count, total - delta, total, v => Fraction(v, SlotCount));
		}
		void ChangeVolume(float delta)
		{
			float target = m_Volume + delta;
			// Starting from 21, one step up gives 31. From 170, a step up to 180 exceeds 175 and
			// only buzzes the bar. AddItem bypasses this check through SetVolume's clamp.
			if (target < 0f || target > VolumeMax)
			{
				// Out of range: buzz the bar.
				UIMotion.Error(m_VolumeBar);
				return;
			}
			SetVolume(target);
		}
		void SetVolume(float target)
		{
			target = Mathf.Clamp(target, 0f, VolumeMax);
			// Tweens from the bar's displayed value rather than m_Volume, so a tween that is still
			// running continues from what is on screen.
			float from = m_VolumeBar.displayedValue;
			m_Volume = target;
			m_VolumeBar.SetValue(target);
			UIMotion.TweenNumber(m_VolumeValue, from, target, v => Fraction(v, VolumeMax));
		}
		const int SlotCount = 5;
		const float VolumeMax = 175f;
		const float VolumeStep = 10f;
		const float VolumePerItem = 8f;
		float m_Volume = 21f;
		/// <summary>Slots 0 and 1 start filled and are never dropped.</summary>
		const int SpareSlots = 2;
		/// <summary>
		/// Index into s_Items for the next add. It grows without bound and is reduced modulo the
		/// array length when read.
		/// </summary>
		int m_NextItem = SpareSlots;
		/// <summary>
		/// Rounds both numbers in invariant culture; (20.6, 175) gives "21/175".
		/// </summary>
		static string Fraction(float value, float max)
			=> $"{Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)}/{Mathf.RoundToInt(max).ToString(CultureInfo.InvariantCulture)}";
		// Items the add-item demo cycles through.
		static readonly DemoItem[] s_Items =
		{
			new DemoItem { glyph = "stack",   category = ItemCategory.Resource,   quantity = 15, title = "Plant fiber", subtitle = "Resource", text = "Tough strands stripped from desert scrub." },
			new DemoItem { glyph = "diamond", category = ItemCategory.Component,  quantity = 4,  title = "Alloy plate", subtitle = "Component", text = "A light plate for tools, crates and outpost walls." },
			new DemoItem { glyph = "ring",    category = ItemCategory.Resource,   quantity = 42, title = "Copper ore", subtitle = "Resource", text = "Smelts into copper ingots at a furnace." },
			new DemoItem { glyph = "cross",   category = ItemCategory.Consumable, quantity = 3,  title = "Healkit", subtitle = "Consumable", text = "Heals wounds and cleanses ongoing effects." },
			new DemoItem { glyph = "blade",   category = ItemCategory.Tool,       quantity = 1,  title = "Mining laser lens", subtitle = "Tool", text = "Fits the multitool's mining laser mode." },
		};
		static void FillChatDemo(VisualElement log, bool open)
		{
			if (log == null) return;
			// An empty modifier adds no extra class, so the line keeps only the base style.
			log.Add(ChatDemoLine("", "Rook", "Anyone selling copper ore near Frontier Town?"));
			log.Add(ChatDemoLine("hv-chat__line--crewmate", "Juno", "I have some. Meet at pad 2."));
			log.Add(ChatDemoLine("hv-chat__line--crew", "Juno", "Ship's on pad 2, ramp's open.", true));
			// The system line passes a null name, which makes ChatDemoLine omit the name label.
			if (open) log.Add(ChatDemoLine("hv-chat__line--crew", "Marisol Achterberg-Quint", "On my way <3", true));
			else log.Add(ChatDemoLine("hv-chat__line--system", null, "You're sending messages too fast. Wait a moment, then try again."));
		}
		static VisualElement ChatDemoLine(string modifier, string name, string text,
			bool crewTag = false)
		{
			var line = new VisualElement();
			line.AddToClassList("hv-chat__line");
			if (!string.IsNullOrEmpty(modifier)) line.AddToClassList(modifier);
			if (crewTag)
			{
				var tag = new CapsLabel("Crew");
				tag.AddToClassList("hv-chat__channel");
				line.Add(tag);
			}
			if (name != null)
			{
				// Rich text is off so text such as "<3" is shown literally instead of being read
				// as markup.
				var shown = new Label(name) { enableRichText = false };
				shown.AddToClassList("hv-chat__name");
				line.Add(shown);
			}
			var body = new Label(text) { enableRichText = false };
			body.AddToClassList("hv-chat__text");
			line.Add(body);
			return line;
		}
		// Toasts the toast demo cycles through.
		static readonly (string title, string text, ToastKind kind)[] s_Toasts =
		{
			("Blueprint learned",   "You can now craft power cells at the Fabricator.", ToastKind.Info),
			("Healkit crafted",    "1 healkit added to your inventory.",               ToastKind.Success),
			("Not enough space", "Move items to a crate or drop something.",       ToastKind.Danger),
		};
		int m_NextToast;
		void ShowToast()
		{
			// Cycles through the three entries in order, wrapping after the last.
			var (title, text, kind) = s_Toasts[m_NextToast % s_Toasts.Length];
			m_NextToast++;
			m_Toasts?.Push(title, text, kind);
		}
		// Tooltip content per demo slot.
		readonly Dictionary<VisualElement, DemoItem> m_ItemBySlot = new();
		void PopulateTooltip(VisualElement target, VisualElement tooltip)
		{
			// Slots with no entry, whether emptied or never filled, get a placeholder whose null
			// glyph leaves the icon blank.
			if (!m_ItemBySlot.TryGetValue(target, out var item))
				item = new DemoItem { glyph = null, title = "Empty slot", subtitle = "Inventory",
					text = "Pick up an item or move one here." };

			tooltip.Q<Label>("motion-tooltip-title").text = item.title;
			tooltip.Q<Label>("motion-tooltip-subtitle").text = item.subtitle;
			tooltip.Q<Label>("motion-tooltip-text").text = item.text;
			var icon = tooltip.Q("motion-tooltip-icon");
			// Cleared on every population so icons from earlier hovers do not pile up.
			icon.Clear();
			if (item.glyph != null) icon.Add(Glyph(item.glyph));
		}
		/// <summary>Builds a glyph of the given kind from styled parts.</summary>
		static VisualElement Glyph(string kind)
		{
			var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
			glyph.AddToClassList("hv-glyph");
			glyph.AddToClassList($"hv-glyph--{kind}");
			// Ring and diamond get one core; cross gets a vertical and a horizontal bar; stack
			// gets two bars and a short one; any other kind gets a single bar.
			switch (kind)
			{
				case "ring": case "diamond":
					glyph.Add(Part("hv-glyph__core"));
					break;
				case "cross":
					glyph.Add(Part("hv-glyph__bar"));
					glyph.Add(Part("hv-glyph__bar", "hv-glyph__bar--h"));
					break;
				case "stack":
					glyph.Add(Part("hv-glyph__bar"));
					glyph.Add(Part("hv-glyph__bar"));
					glyph.Add(Part("hv-glyph__bar", "hv-glyph__bar--short"));
					break;
				default: // blade
					glyph.Add(Part("hv-glyph__bar"));
					break;
			}
			return glyph;
		}
		static VisualElement Part(params string[] classes)
		{
			// Ignoring picking keeps these parts from becoming pointer targets, so events land on
			// the slot the tooltip trigger is attached to.
			var el = new VisualElement { pickingMode = PickingMode.Ignore };
			foreach (var cls in classes) el.AddToClassList(cls);
			return el;
		}
		/// <summary>
		/// Value type holding one item's slot look and its tooltip text. A default instance has
		/// null strings, and a null glyph means no icon is drawn.
		/// </summary>
		struct DemoItem
		{
			public string glyph;
			public ItemCategory category;
			public int quantity;
			public string title, subtitle, text;
		}
	}
}
