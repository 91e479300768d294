/*
 * Builds a row of focusable tabs, each made of an edge, an icon host and a label, and tracks one
 * selected index and one hovered index over them. Clicks, submit, drag dwell and the selectedIndex
 * setter clamp the index, refresh the active class on every tab, play a tab sound and raise
 * selectionChanged. SetSelectedWithoutNotify and the UXML attributes only refresh the class. Hover
 * follows the pointer and keyboard focus on each tab, treats disabled tabs as no hover, and raises
 * hoverChanged. The tabLabels attribute rebuilds every tab from a comma-separated string, then
 * silently restores the previous selection or else the authored index.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    [UxmlElement]
    public partial class SideTabs : VisualElement, IDragDwellHost
    {
        public const string ussClassName = "hv-side-tabs";
        public const string rightUssClassName = "hv-side-tabs--right";
        public const string tabUssClassName = "hv-side-tab";
        public const string tabIconUssClassName = "hv-side-tab__icon";
        public const string tabLabelUssClassName = "hv-side-tab__label";
        public const string tabEdgeUssClassName = "hv-side-tab__edge";
        public const string activeTabUssClassName = "hv-side-tab--active";
        public const string hoverTabUssClassName = "hv-side-tab--hover";
        public const string focusTabUssClassName = "hv-side-tab--focus";

        /// <summary>
        /// List order is the index used by selection, hover and both events; callbacks look up
        /// their tab with IndexOf when they fire, so a tab dropped by ClearTabs resolves to -1.
        /// </summary>
        readonly List<VisualElement> m_Tabs = new List<VisualElement>();
        /// <summary>
        /// Authored through the selected-index attribute; the tabLabels setter falls back to it
        /// when nothing was selected before a rebuild.
        /// </summary>
        int m_InitialIndex;
        /// <summary>
        /// -1 means no tab is selected, and likewise for m_Hovered.
        /// </summary>
        int m_SelectedIndex = -1;
        int m_Hovered = -1;
        SideTabsSide m_Side;
        /// <summary>
        /// Raised only by the selectedIndex setter, with the already clamped index.
        /// </summary>
        public event Action<int> selectionChanged;
        public event Action<int> hoverChanged;
        public SideTabs()
        {
            AddToClassList(ussClassName);
            AddToClassList("hv-drop-block");
        }

        [UxmlAttribute]
        public SideTabsSide side { get { return m_Side; } set { m_Side = value; EnableInClassList(rightUssClassName, value == SideTabsSide.Right); } }
        [UxmlAttribute]
        public string tabLabels
        {
            get
            {
                var labels = new List<string>();
                foreach (var tab in m_Tabs)
                    labels.Add(tab.Q<CapsLabel>(null, tabLabelUssClassName)?.text ?? string.Empty);
                return string.Join(",", labels);
            }
            set
            {
                // Captured before ClearTabs resets the selection to -1, so a rebuild keeps the
                // current tab; SetSelectedWithoutNotify clamps it, e.g. a previous index of 4 with
                // new labels "A,B" becomes 1.
                var selected = m_SelectedIndex;
                ClearTabs();
                if (string.IsNullOrEmpty(value)) return;
                // Each part becomes one tab with trimmed text, so "Map, Items" gives "Map" and
                // "Items", all with the same glyph.
                foreach (var part in value.Split(','))
                    AddTab(part.Trim(), Glyphs.Create("stack", true, false));
                SetSelectedWithoutNotify(selected >= 0 ? selected : m_InitialIndex);
            }
        }
        /// <summary>
        /// With no tabs yet the index resolves to -1, but the stored value is applied again after
        /// tabLabels builds the tabs.
        /// </summary>
        [UxmlAttribute("selected-index")] public int initialIndex { get => m_SelectedIndex; set { m_InitialIndex = value; SetSelectedWithoutNotify(value); } }
        public IReadOnlyList<VisualElement> tabs => m_Tabs;
        public int hoveredIndex => m_Hovered;
        public int selectedIndex
        {
            get => m_SelectedIndex;
            set
            {
                // Clamps into range, so with three tabs 7 becomes 2 and -5 becomes 0; with no tabs
                // every value becomes -1.
                value = m_Tabs.Count == 0 ? -1 : Math.Max(0, Math.Min(value, m_Tabs.Count - 1));
                if (value == m_SelectedIndex) return;
                m_SelectedIndex = value;
                Apply();
                // The sound plays only when a tab ends up selected.
                if (value >= 0) UISound.PlayFor(this, "tab", 1f);
                selectionChanged?.Invoke(value);
            }
        }
        /// <summary>
        /// Unlike the setter, a negative index deselects instead of clamping to 0, and no sound or
        /// event follows; with three tabs 5 becomes 2.
        /// </summary>
        public void SetSelectedWithoutNotify(int index) { m_SelectedIndex = m_Tabs.Count == 0 || index < 0 ? -1 : Math.Min(index, m_Tabs.Count - 1); Apply(); }
        public void ClearTabs()
        {
            foreach (var tab in m_Tabs) tab.RemoveFromHierarchy();
            m_Tabs.Clear();
            m_SelectedIndex = -1;
            // Raises hoverChanged(-1) only if a tab was hovered.
            SetHovered(-1);
        }
        public VisualElement AddTab(string label, VisualElement icon = null)
        {
            var tab = new VisualElement { focusable = true };
            tab.AddToClassList(tabUssClassName);
            // Child parts ignore picking, so pointer events land on the tab element itself, which
            // is the element the callbacks and TryGetDwellTab match against m_Tabs.
            var edge = new VisualElement { pickingMode = PickingMode.Ignore };
            edge.AddToClassList(tabEdgeUssClassName);
            tab.Add(edge);
            var iconHost = new VisualElement { pickingMode = PickingMode.Ignore };
            iconHost.AddToClassList(tabIconUssClassName);
            if (icon != null) { icon.pickingMode = PickingMode.Ignore; iconHost.Add(icon); }
            tab.Add(iconHost);
            var text = new CapsLabel(label) { pickingMode = PickingMode.Ignore };
            text.AddToClassList(tabLabelUssClassName);
            tab.Add(text);
            tab.RegisterCallback<ClickEvent>(_ => Choose(tab));
            tab.RegisterCallback<NavigationSubmitEvent>(evt => { Choose(tab); evt.StopPropagation(); });
            tab.RegisterCallback<PointerEnterEvent>(_ => SetHovered(m_Tabs.IndexOf(tab)));
            // The hover stays while the tab still holds keyboard focus, so the focused tab stays
            // highlighted after the pointer leaves.
            tab.RegisterCallback<PointerLeaveEvent>(_ => { if (m_Hovered == m_Tabs.IndexOf(tab) && focusController?.focusedElement != tab) SetHovered(-1); });
            tab.RegisterCallback<FocusInEvent>(_ => SetHovered(m_Tabs.IndexOf(tab)));
            tab.RegisterCallback<FocusOutEvent>(_ => { if (m_Hovered == m_Tabs.IndexOf(tab)) SetHovered(-1); });
            m_Tabs.Add(tab);
            Add(tab); 
            // Refreshes the active class, so a stored selection that now points at the new tab
            // marks it.
            Apply();
            return tab;
        }
        public void SetTabLabel(int index, string label)
        {
            if (index < 0 || index >= m_Tabs.Count) return;
            var text = m_Tabs[index].Q<CapsLabel>(null, tabLabelUssClassName);
            if (text != null) text.text = label;
        }
        public void SetTabEnabled(int index, bool enabled)
        {
            if (index < 0 || index >= m_Tabs.Count) return;
            m_Tabs[index].SetEnabled(enabled);
            // Disabling the hovered tab clears the hover.
            if (!enabled && m_Hovered == index) SetHovered(-1);
        }
        /// <summary>
        /// Disabled tabs ignore clicks and submit; choosing the tab that is already selected raises
        /// nothing, because the setter returns early.
        /// </summary>
        void Choose(VisualElement tab) { if (!tab.enabledSelf) return; int index = m_Tabs.IndexOf(tab); if (index >= 0) selectedIndex = index; }
        /// <summary>
        /// A disabled tab is treated as -1, and the event fires only when the hovered index
        /// actually changes.
        /// </summary>
        void SetHovered(int index) { if (index >= 0 && index < m_Tabs.Count && !m_Tabs[index].enabledSelf) index = -1; if (index == m_Hovered) return; m_Hovered = index; hoverChanged?.Invoke(index); }
        void Apply() { for (int i = 0; i < m_Tabs.Count; i++) m_Tabs[i].EnableInClassList(activeTabUssClassName, i == m_SelectedIndex); }
        /// <summary>
        /// Only the tab element itself, and only while it is enabled, counts as a dwell target.
        /// </summary>
        bool IDragDwellHost.TryGetDwellTab(VisualElement element, out int index) { index = m_Tabs.IndexOf(element); return index >= 0 && element.enabledSelf; }
        int IDragDwellHost.dwellSelectedIndex => m_SelectedIndex;
        /// <summary>
        /// Goes through the public setter, so dwell plays the sound and raises selectionChanged
        /// just as a click does.
        /// </summary>
        void IDragDwellHost.SelectByDwell(int index) { selectedIndex = index; }
    }
}
