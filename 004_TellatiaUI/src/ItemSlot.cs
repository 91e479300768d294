/*
 * Builds a focusable inventory slot with an icon that also receives added children, a two-bar plus
 * for the empty look, a category stripe, a durability meter, a stack count and a focus frame.
 * Clicks and navigation submits both raise clicked. An optional hold manipulator, built by
 * HoldToConfirm.Configure from the hold and holdSeconds properties, raises held through OnHeld.
 * Every other property stores its value and toggles a USS modifier class or an inline style,
 * leaving the look to the stylesheet. The constructor runs the quantity, category and durability
 * setters last so the classes match the initial fields.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    [UxmlElement]
    public partial class ItemSlot : VisualElement, IUISoundSource
    {
        public const string ussClassName = "hv-slot";
        public const string iconUssClassName = ussClassName + "__icon";
        public const string plusUssClassName = ussClassName + "__plus";
        public const string plusBarUssClassName = ussClassName + "__plus-bar";
        public const string plusBarVerticalUssClassName = plusBarUssClassName + "--vertical";
        public const string quantityUssClassName = ussClassName + "__quantity";
        public const string stripeUssClassName = ussClassName + "__stripe";
        public const string durabilityUssClassName = ussClassName + "__durability";
        public const string durabilityFillUssClassName = ussClassName + "__durability-fill";
        public const string focusUssClassName = ussClassName + "__focus";
        public const string emptyUssClassName = ussClassName + "--empty";
        public const string selectedUssClassName = ussClassName + "--selected";
        public const string smallUssClassName = ussClassName + "--small";
        public const string stackedUssClassName = ussClassName + "--stacked";
        public const string wearUssClassName = ussClassName + "--has-durability";
        public const string categoryUssClassPrefix = ussClassName + "--cat-";

        readonly VisualElement m_Icon;
        readonly Label m_Quantity;
        readonly VisualElement m_Durability;
        readonly VisualElement m_DurabilityFill;
        int m_QuantityValue;
        ItemCategory m_Category;
        float m_DurabilityValue = -1f;
        bool m_Empty;
        bool m_Selected;
        Texture2D m_IconTexture;
        HoldMode m_Hold;
        float m_HoldSeconds;
        HoldToConfirm m_HoldManipulator;

        /// <summary>Fires on a click or a navigation submit.</summary>
        public event Action clicked;

        /// <summary>Fires when a hold completes.</summary>
        public event Action held;

        public ItemSlot()
        {
            AddToClassList(ussClassName);
            focusable = true;

            // Both routes read the event at the moment they fire, so handlers added after
            // construction still run, and with no handler nothing happens.
            this.AddManipulator(new Clickable(() => clicked?.Invoke()));
            RegisterCallback<NavigationSubmitEvent>(_ => clicked?.Invoke());

            // Every child ignores the pointer, so presses anywhere on the face reach the slot's
            // own Clickable and hold manipulator.
            m_Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Icon.AddToClassList(iconUssClassName);
            hierarchy.Add(m_Icon);

            // The empty plus: two bars, kept outside the icon.
            var plus = new VisualElement { pickingMode = PickingMode.Ignore };
            plus.AddToClassList(plusUssClassName);
            var plusBar = new VisualElement { pickingMode = PickingMode.Ignore };
            plusBar.AddToClassList(plusBarUssClassName);
            var plusBarVertical = new VisualElement { pickingMode = PickingMode.Ignore };
            plusBarVertical.AddToClassList(plusBarUssClassName);
            plusBarVertical.AddToClassList(plusBarVerticalUssClassName);
            plus.Add(plusBar);
            plus.Add(plusBarVertical);
            hierarchy.Add(plus);

            var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
            stripe.AddToClassList(stripeUssClassName);
            hierarchy.Add(stripe);

            // Meter of what is left.
            m_Durability = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Durability.AddToClassList(durabilityUssClassName);
            m_DurabilityFill = new VisualElement { pickingMode = PickingMode.Ignore };
            m_DurabilityFill.AddToClassList(durabilityFillUssClassName);
            m_Durability.Add(m_DurabilityFill);
            hierarchy.Add(m_Durability);

            m_Quantity = new Label { pickingMode = PickingMode.Ignore };
            m_Quantity.AddToClassList(quantityUssClassName);
            hierarchy.Add(m_Quantity);

            // Added last in the hierarchy so the focus frame draws above the icon, stripe, meter
            // and count.
            var focus = new VisualElement { pickingMode = PickingMode.Ignore };
            focus.AddToClassList(focusUssClassName);
            hierarchy.Add(focus);

            quantity = 0;
            // Unlike a row, None still gets a class here, so a slot always carries exactly one
            // category class.
            category = ItemCategory.None;
            durability = -1f;
        }

        public override VisualElement contentContainer => m_Icon;

        [UxmlAttribute]
        public string sound { get; set; }

        [UxmlAttribute]
        public HoldMode hold
        {
            get => m_Hold;
            set
            {
                m_Hold = value;
                // The current manipulator is passed in and the returned one kept. Each change of
                // mode therefore goes through Configure with the latest instance and the last
                // seconds value.
                m_HoldManipulator = HoldToConfirm.Configure(this, m_HoldManipulator, value, m_HoldSeconds, OnHeld);
            }
        }

        [UxmlAttribute]
        public float holdSeconds
        {
            get => m_HoldSeconds;
            set
            {
                m_HoldSeconds = value;
                // Before hold has built a manipulator, the value is only stored and reaches
                // Configure when hold is set. Afterwards it is copied onto the live manipulator,
                // so the two properties may be set in either order.
                if (m_HoldManipulator != null) m_HoldManipulator.seconds = value;
            }
        }

        /// <summary>The hold itself, once `hold` has built it.</summary>
        public HoldToConfirm holdToConfirm => m_HoldManipulator;

        /// <summary>
        /// A method rather than the event itself is handed to the manipulator, so subscribers added
        /// to held later are still reached when a hold completes.
        /// </summary>
        void OnHeld() => held?.Invoke();

        // Only a stack past one shows its number.
        [UxmlAttribute]
        public int quantity
        {
            get => m_QuantityValue;
            set
            {
                m_QuantityValue = value;
                // A quantity of 1 shows nothing and drops the stacked class, while 3 shows "3" and
                // adds it. The invariant culture keeps the digits independent of locale.
                m_Quantity.text = value > 1 ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;
                EnableInClassList(stackedUssClassName, value > 1);
            }
        }

        [UxmlAttribute]
        public ItemCategory category
        {
            get => m_Category;
            set
            {
                RemoveFromClassList(CategoryClass(m_Category));
                m_Category = value;
                AddToClassList(CategoryClass(m_Category));
            }
        }

        [UxmlAttribute]
        public bool empty
        {
            get => m_Empty;
            set
            {
                m_Empty = value;
                EnableInClassList(emptyUssClassName, value);
            }
        }

        [UxmlAttribute]
        public bool selected
        {
            get => m_Selected;
            set
            {
                m_Selected = value;
                EnableInClassList(selectedUssClassName, value);
            }
        }

        // 0..1 left; negative means the meter is off.
        [UxmlAttribute]
        public float durability
        {
            get => m_DurabilityValue;
            set
            {
                m_DurabilityValue = value;
                var show = value >= 0f;
                EnableInClassList(wearUssClassName, show);
                // 0.35 gives a 35% fill and 1.4 clamps to 100%. A negative value hides the meter
                // through the class but leaves the last width, which the next non-negative value
                // overwrites.
                if (show) m_DurabilityFill.style.width = Length.Percent(Mathf.Clamp01(value) * 100f);
            }
        }

        [UxmlAttribute]
        public Texture2D icon
        {
            get => m_IconTexture;
            set
            {
                m_IconTexture = value;
                // A null texture sets the Null keyword, which removes the inline background so the
                // stylesheet's value applies. It doesn't set empty, which is kept separately.
                m_Icon.style.backgroundImage = value != null
                    ? new StyleBackground(value)
                    : new StyleBackground(StyleKeyword.Null);
            }
        }

        /// <summary>
        /// Puts the lower-cased enum name after the prefix, so None gives "hv-slot--cat-none".
        /// </summary>
        static string CategoryClass(ItemCategory c) => categoryUssClassPrefix + c.ToString().ToLowerInvariant();
    }
}
