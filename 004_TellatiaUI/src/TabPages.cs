using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// A deck of page children, exactly one visible. Pair it with a <see cref="TabBar"/> (which names it in its <c>pages</c> attribute)
    /// or drive it from game code.
    ///
    /// An animated switch crossfades the leaving page into the entering one, sliding in the direction of travel.
    /// </summary>
    [UxmlElement]
    public partial class TabPages : VisualElement
    {
        public const string ussClassName = "hv-tab-pages";
        public const string pageUssClassName = "hv-tab-pages__page";
        public const string leavingUssClassName = "hv-tab-pages__page--leaving";

        /// <summary>
        /// -1 marks that nothing has been shown yet, which forces the first Select to lay out every
        /// page without animating.
        /// </summary>
        int m_SelectedIndex = -1;

        public TabPages()
        {
            AddToClassList(ussClassName);
            // On attach the current page, or the first one, is reapplied so the deck starts with
            // exactly one visible page.
            RegisterCallback<AttachToPanelEvent>(_ => Select(m_SelectedIndex < 0 ? 0 : m_SelectedIndex, false));
        }

        /// <summary>The visible page, or -1 before the first selection.</summary>
        public int selectedIndex => m_SelectedIndex;

        /// <summary>Shows the page at <paramref name="index"/>, clamped to the child count; empty is a no-op.</summary>
        public void Select(int index, bool animate = true)
        {
            var count = childCount;
            if (count == 0)
            {
                return;
            }

            index = index < 0 ? 0 : index >= count ? count - 1 : index;
            var entering = base[index];
            // Before the first selection any index is greater than -1, so direction is 1.
            var direction = index > m_SelectedIndex ? 1 : -1;
            // The old index may be past the end if pages were removed; there is then no leaving
            // page.
            VisualElement leaving = m_SelectedIndex >= 0 && m_SelectedIndex < count ? base[m_SelectedIndex] : null;

            // Off-screen pages must leave arrangement or the body reserves the union of all pages' heights.
            if (!animate || m_SelectedIndex < 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var page = base[i];
                    page.AddToClassList(pageUssClassName);
                    page.RemoveFromClassList(leavingUssClassName);
                    page.EnableInClassList("hv-motion-hidden", i != index);
                }

                m_SelectedIndex = index;
                return;
            }

            // Checked only on the animated path; the instant path above always reapplies the
            // classes, even for the same index.
            if (index == m_SelectedIndex)
            {
                return;
            }

            m_SelectedIndex = index;
            UIMotion.Crossfade(leaving, entering, direction, leavingUssClassName);
        }
    }
}
