/*
 * Shows a key cap holding a glyph and a hold ring, followed by a caption label, all ignoring the
 * pointer. The key and label setters store their text after passing it through Caps.Apply. They
 * then switch USS modifier classes based on the stored length. holdProgress forwards to the ring
 * and toggles the holding class, and the constructor builds every child before running those
 * setters.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    [UxmlElement]
    public partial class InputHint : VisualElement
    {
        public const string ussClassName = "hv-hint";
        public const string keyUssClassName = ussClassName + "__key";
        public const string keyRoundUssClassName = keyUssClassName + "--round";
        public const string glyphUssClassName = ussClassName + "__glyph";
        public const string labelUssClassName = ussClassName + "__label";
        public const string keyOnlyUssClassName = ussClassName + "--key-only";
        public const string holdingUssClassName = ussClassName + "--holding";

        readonly VisualElement m_Key;
        readonly Label m_Glyph;
        readonly CapsLabel m_Label;
        readonly HoldRing m_Ring;
        string m_KeyText = string.Empty;
        string m_LabelText = string.Empty;

        /// <summary>
        /// The UXML loader creates elements through this parameterless constructor; UXML attributes
        /// then set key and label through the setters below.
        /// </summary>
        public InputHint() : this(string.Empty, string.Empty)
        {
        }

        public InputHint(string key, string label = "")
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;

            m_Key = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Key.AddToClassList(keyUssClassName);
            hierarchy.Add(m_Key);

            m_Glyph = new Label { pickingMode = PickingMode.Ignore };
            m_Glyph.AddToClassList(glyphUssClassName);
            m_Key.Add(m_Glyph);

            m_Ring = new HoldRing();
            m_Key.Add(m_Ring);

            m_Label = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Label.AddToClassList(labelUssClassName);
            hierarchy.Add(m_Label);

            // These run last because each setter writes into the children built above and would
            // fail before they exist.
            this.key = key;
            this.label = label;
        }

        [UxmlAttribute]
        public string key
        {
            get => m_KeyText;
            set
            {
                m_KeyText = Caps.Apply(value);
                m_Glyph.text = m_KeyText;
                // Length is read after Caps.Apply, so one character or none gives a round cap: "E"
                // is round and "Tab" is not. The ring is given the same shape.
                m_Key.EnableInClassList(keyRoundUssClassName, m_KeyText.Length <= 1);
                m_Ring.round = m_KeyText.Length <= 1;
            }
        }

        [UxmlAttribute]
        public float holdProgress
        {
            get => m_Ring.progress;
            set
            {
                m_Ring.progress = value;
                // Zero or a negative progress clears the holding class.
                EnableInClassList(holdingUssClassName, value > 0f);
            }
        }

        [UxmlAttribute]
        public string label
        {
            get => m_LabelText;
            set
            {
                m_LabelText = Caps.Apply(value);
                m_Label.text = m_LabelText;
                EnableInClassList(keyOnlyUssClassName, m_LabelText.Length == 0);
            }
        }
    }
}
