using System;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
	[UxmlElement]
	public partial class CapsButton : Button, IUISoundSource
	{
		public new const string ussClassName = "hv-caps-button";
		public const string labelUssClassName = ussClassName + "__label";
		public const string hintUssClassName = ussClassName + "__hint";
		public const string focusUssClassName = ussClassName + "__focus";
		public const string withHintUssClassName = ussClassName + "--with-hint";

		public CapsButton() : this(string.Empty)
		{
		}

		readonly CapsLabel m_Label;
		readonly VisualElement m_Focus;
		InputHint m_HintElement;
		string m_Text = string.Empty;
		string m_Hint = string.Empty;
		HoldMode m_Hold;
		float m_HoldSeconds;
		HoldToConfirm m_HoldManipulator;

		public CapsButton(string text, Action clickEvent = null) : base(clickEvent)
		{
			// The base Button class is swapped for this one so the stock button styling does not
			// apply; hv-button and hv-caps-button rules style it instead.
			RemoveFromClassList(Button.ussClassName);
			AddToClassList(ussClassName);
			m_Focus = new VisualElement { pickingMode = PickingMode.Ignore };
			m_Focus.AddToClassList(focusUssClassName);
			hierarchy.Add(m_Focus);
			m_Label = new CapsLabel { pickingMode = PickingMode.Ignore };
			m_Label.AddToClassList(labelUssClassName);
			hierarchy.Add(m_Label);
			this.text = text;
			// Both handlers trickle down so the sound plays as the press begins, before the press
			// is handled as a click.
			RegisterCallback<PointerDownEvent>(evt =>
			{
				if (evt.button == 0) PlayPress();
			}, TrickleDown.TrickleDown);
			RegisterCallback<NavigationSubmitEvent>(_ => PlayPress(), TrickleDown.TrickleDown);
		}

		[UxmlAttribute]
		public string sound { get; set; }

		void PlayPress()
		{
			// Disabled buttons stay silent, and so do hold buttons, so a press that does not
			// complete the hold makes no sound.
			if (!enabledInHierarchy || m_HoldManipulator != null) return;
			// Only buttons carrying hv-button or a sound value play a press sound; the primary
			// variant picks a separate cue.
			if (!ClassListContains("hv-button") && string.IsNullOrEmpty(sound)) return;
			UISound.PlayFor(this, ClassListContains("hv-button--primary")
				? "press_primary" : "press", 1f);
		}

		// The label shows the text cased through Caps.Apply.
		public override string text
		{
			get => m_Text;
			set
			{
				m_Text = Caps.Apply(value);
				// The base constructor can set text before m_Label exists, so the label is updated
				// only once it has been created.
				if (m_Label != null) m_Label.text = m_Text;
			}
		}

		/// <summary>How the button responds to a sustained press.
		/// Hold buttons carry a <see cref="HoldToConfirm"/>
		/// manipulator, exposed as <see cref="holdToConfirm"/>.</summary>
		[UxmlAttribute]
		public HoldMode hold
		{
			get => m_Hold;
			set
			{
				m_Hold = value;
				// Configure receives the current manipulator and returns the one to keep, which is
				// null when no hold manipulator is configured.
				m_HoldManipulator = HoldToConfirm.Configure(
					this, m_HoldManipulator, value, m_HoldSeconds, OnHeld);
			}
		}

		/// <summary>Hold duration in seconds, passed on to the hold
		/// manipulator.</summary>
		[UxmlAttribute]
		public float holdSeconds
		{
			get => m_HoldSeconds;
			set
			{
				m_HoldSeconds = value;
				// The value is always stored, so a hold mode set later still picks up this
				// duration.
				if (m_HoldManipulator != null) m_HoldManipulator.seconds = value;
			}
		}

		/// <summary>The hold gesture manipulator; null when no hold
		/// manipulator is configured.</summary>
		public HoldToConfirm holdToConfirm => m_HoldManipulator;
		public event Action held;

		void OnHeld() => held?.Invoke();

		// The optional input hint, cased through Caps. Empty hides.
		// Inserted BEFORE the label.
		/// <summary>The input hint key for this button. Inserts an InputHint
		/// element before the label.</summary>
		[UxmlAttribute]
		public string hint
		{
			get => m_Hint;
			set
			{
				m_Hint = Caps.Apply(value);
				if (m_Hint.Length == 0)
				{
					m_HintElement?.RemoveFromHierarchy();
					m_HintElement = null;
				}
				else
				{
					if (m_HintElement == null)
					{
						m_HintElement = new InputHint();
						m_HintElement.AddToClassList(hintUssClassName);
						// The hint goes in at the label's index, which places it directly before
						// the label.
						hierarchy.Insert(hierarchy.IndexOf(m_Label), m_HintElement);
					}
					m_HintElement.key = m_Hint;
				}
				// The modifier class tracks whether the hint is present, so the layout can make
				// room for it.
				EnableInClassList(withHintUssClassName, m_Hint.Length > 0);
			}
		}
	}
}
