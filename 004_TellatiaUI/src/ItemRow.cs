/*
 * Builds a focusable list row with a category-striped icon, a title over a caption, a quantity
 * cell and an amount cell. The constructor attaches its parts with hierarchy.Add, because
 * contentContainer points at the icon. Each property setter either writes straight into its label
 * or toggles a USS class. A backing field is kept only where the shown text can differ from the
 * value.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    [UxmlElement]
    public partial class ItemRow : VisualElement, IUISoundSource
    {
        public const string ussClassName = "hv-item-row";
        public const string iconUssClassName = ussClassName + "__icon";
        public const string stripeUssClassName = ussClassName + "__stripe";
        public const string textUssClassName = ussClassName + "__text";
        public const string titleUssClassName = ussClassName + "__title";
        public const string captionUssClassName = ussClassName + "__caption";
        public const string quantityUssClassName = ussClassName + "__quantity";
        public const string amountUssClassName = ussClassName + "__amount";
        public const string selectedUssClassName = ussClassName + "--selected";
        public const string hoverUssClassName = ussClassName + "--hover";
        public const string focusUssClassName = ussClassName + "--focus";
        public const string categoryUssClassPrefix = ussClassName + "--cat-";

        readonly VisualElement m_Icon;
        readonly Label m_Title;
        readonly CapsLabel m_Caption;
        readonly Label m_Quantity;
        readonly Label m_Amount;
        ItemCategory m_Category;
        bool m_Selected;
        int m_QuantityValue;

        public ItemRow()
        {
            AddToClassList(ussClassName);
            focusable = true;

            // Every child here is icon or label, so a click on the face is a click
            // on the row.
            m_Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Icon.AddToClassList(iconUssClassName);
            hierarchy.Add(m_Icon);

            var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
            stripe.AddToClassList(stripeUssClassName);
            m_Icon.hierarchy.Add(stripe);

            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList(textUssClassName);
            hierarchy.Add(text);

            m_Title = new Label { pickingMode = PickingMode.Ignore };
            m_Title.AddToClassList(titleUssClassName);
            text.Add(m_Title);

            m_Caption = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Caption.AddToClassList(captionUssClassName);
            text.Add(m_Caption);

            m_Quantity = new Label { pickingMode = PickingMode.Ignore };
            m_Quantity.AddToClassList(quantityUssClassName);
            hierarchy.Add(m_Quantity);

            m_Amount = new Label { pickingMode = PickingMode.Ignore };
            m_Amount.AddToClassList(amountUssClassName);
            hierarchy.Add(m_Amount);

            // Running the setter here makes the stored quantity and the blank cell agree from the
            // start.
            quantity = 0;
        }

        /// <summary>
        /// Redirects Add and UXML children into the icon rather than beside the text; the row's own
        /// parts bypass this with hierarchy.Add.
        /// </summary>
        public override VisualElement contentContainer => m_Icon;

        [UxmlAttribute]
        public string sound { get; set; }

        [UxmlAttribute]
        public string title
        {
            get => m_Title.text;
            // Null is stored as an empty string, so after a set the getter returns text, not null.
            set => m_Title.text = value ?? string.Empty;
        }

        [UxmlAttribute]
        public string caption
        {
            get => m_Caption.text;
            set => m_Caption.text = value;
        }

        // Zero blanks the cell rather than printing "0".
        [UxmlAttribute]
        public int quantity
        {
            get => m_QuantityValue;
            set
            {
                m_QuantityValue = value;
                // Formatted with the invariant culture so the number doesn't follow the player's
                // locale. 12 shows "12", while 0 or -3 show nothing, yet the getter still returns
                // the stored value.
                m_Quantity.text = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        // It only fills, never colours; the caller that means something by green
        // or red sets that itself.
        [UxmlAttribute]
        public string amount
        {
            get => m_Amount.text;
            set => m_Amount.text = value ?? string.Empty;
        }

        // none: no stripe.
        [UxmlAttribute]
        public ItemCategory category
        {
            get => m_Category;
            set
            {
                // The old class is removed before the field changes, so a row carries at most one
                // category class. The class name is the prefix plus the enum name in lower case,
                // and None adds nothing.
                RemoveFromClassList(categoryUssClassPrefix + m_Category.ToString().ToLowerInvariant());
                m_Category = value;
                if (value != ItemCategory.None) AddToClassList(categoryUssClassPrefix + value.ToString().ToLowerInvariant());
            }
        }

        [UxmlAttribute]
        public bool selected
        {
            get => m_Selected;
            set
            {
                m_Selected = value;
                // The class follows the flag both ways, so setting false removes the selected
                // look.
                EnableInClassList(selectedUssClassName, value);
            }
        }

        /// <summary>
        /// Exposes the quantity label itself so callers can style or read it directly.
        /// </summary>
        public Label quantityLabel => m_Quantity;
    }
}
