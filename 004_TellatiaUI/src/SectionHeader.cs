/*
 * SectionHeader builds a header that ignores picking: a lead rule, a tab and a trailing rule. The
 * tab holds the caps title followed by start and end diamonds. text goes straight to that label,
 * and align only toggles one modifier class on the root.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>A section header: a rule on both sides of a caps tab
    /// framed by two diamonds.</summary>
    [UxmlElement]
    public partial class SectionHeader : VisualElement
    {
        public const string ussClassName = "hv-section";
        public const string ruleUssClassName = "hv-section__rule";
        public const string ruleLeadUssClassName = "hv-section__rule--lead";
        public const string tabUssClassName = "hv-section__tab";
        public const string diamondUssClassName = "hv-section__diamond";
        public const string diamondStartUssClassName = "hv-section__diamond--start";
        public const string diamondEndUssClassName = "hv-section__diamond--end";
        public const string titleUssClassName = "hv-section__title";
        public const string leftUssClassName = "hv-section--left";

        readonly CapsLabel m_Title;
        SectionAlign m_Align;

        public SectionHeader()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;
            var lead = Part(ruleUssClassName);
            // Both rules share ruleUssClassName, and this modifier is the only thing that tells
            // them apart.
            lead.AddToClassList(ruleLeadUssClassName);
            hierarchy.Add(lead);
            var tab = Part(tabUssClassName); hierarchy.Add(tab);
            m_Title = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Title.AddToClassList(titleUssClassName);
            tab.Add(m_Title);
            var start = Part(diamondUssClassName); start.AddToClassList(diamondStartUssClassName); tab.Add(start);
            var end = Part(diamondUssClassName); end.AddToClassList(diamondEndUssClassName); tab.Add(end);
            hierarchy.Add(Part(ruleUssClassName));
        }

        [UxmlAttribute]
        public string text
        {
            get => m_Title.text;
            // Passed through unchanged; nothing here turns null into an empty string.
            set => m_Title.text = value;
        }

        [UxmlAttribute]
        public SectionAlign align
        {
            get => m_Align;
            set
            {
                m_Align = value;
                // Only Left sets the class; every other SectionAlign value clears it.
                EnableInClassList(leftUssClassName, value == SectionAlign.Left);
            }
        }

        static VisualElement Part(string className)
        {
            // Each part ignores picking, like the root, so none of these built-in parts take
            // pointer input.
            var x = new VisualElement { pickingMode = PickingMode.Ignore };
            x.AddToClassList(className);
            return x;
        }
    }
}
