using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Horizontal tab strip: given <see cref="selectedIndex"/>, marks exactly one <c>hv-tab</c> child <c>hv-tab--active</c>.
    /// Any child carrying the <c>hv-tab</c> class belongs to the bar, whether it is a Button or a plain element.
    /// </summary>
    [UxmlElement]
    public partial class TabBar : VisualElement, IDragDwellHost
    {
        public const string ussClassName = "hv-tabbar";
        public const string tabUssClassName = "hv-tab";
        public const string activeTabUssClassName = "hv-tab--active";
        public const string markerUssClassName = "hv-tab__marker";
        public const string indicatorUssClassName = "hv-tabbar__indicator";

        readonly List<VisualElement> m_Tabs = new();
        readonly VisualElement m_Indicator;
        int m_SelectedIndex;
        bool m_IndicatorPlaced;

        /// <summary>Raised after the user (or a caller) selects a new tab. Does not fire for the initial selection.</summary>
        public event Action<int> selectionChanged;

        public TabBar()
        {
            AddToClassList(ussClassName);

            m_Indicator = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            m_Indicator.AddToClassList(indicatorUssClassName);
            // Inserted at index 0 so it is not counted as a tab and draws behind the tabs.
            hierarchy.Insert(0, m_Indicator);

            // Tabs declared in UXML are children only by attach time, so the tab list is built
            // then.
            RegisterCallback<AttachToPanelEvent>(_ => Rebuild());
            RegisterCallback<ClickEvent>(OnClick);
            // Snaps the under-rule whenever the bar's layout changes, since tab positions are only
            // known after layout.
            RegisterCallback<GeometryChangedEvent>(_ => PlaceIndicator(false));
        }

        /// <summary>Index of the active tab. Clamped to the current tab count once tabs exist.</summary>
        [UxmlAttribute]
        public int selectedIndex
        {
            get => m_SelectedIndex;
            set
            {
                // With no tabs the value is stored as given and clamped later by Rebuild.
                if (m_Tabs.Count > 0)
                {
                    value = Math.Max(0, Math.Min(value, m_Tabs.Count - 1));
                }

                var previous = m_SelectedIndex;
                m_SelectedIndex = value;
                Apply();
                if (value != previous)
                {
                    if (m_Tabs.Count > 0)
                    {
                        // The sound is skipped with no tabs, so setting the index from UXML before
                        // attach stays silent.
                        UISound.PlayFor(this, "tab");
                    }

                    PlaceIndicator(true);
                    FindPages()?.Select(value);
                    selectionChanged?.Invoke(m_SelectedIndex);
                }
            }
        }

        /// <summary>
        /// UI Toolkit element name of a <see cref="TabPages"/> whose page children this control drives, one per tab.
        /// Looked up in the panel's tree when needed.
        /// </summary>
        [UxmlAttribute]
        public string pages { get; set; }

        /// <summary>The tabs currently in the bar, in order.</summary>
        public IReadOnlyList<VisualElement> tabs => m_Tabs;

        /// <summary>Sets the selection without raising <see cref="selectionChanged"/>.</summary>
        public void SetSelectedWithoutNotify(int index)
        {
            if (m_Tabs.Count > 0)
            {
                index = Math.Max(0, Math.Min(index, m_Tabs.Count - 1));
            }

            m_SelectedIndex = index;
            Apply();
            PlaceIndicator(false);
            FindPages()?.Select(index, false);
        }

        /// <summary>Selects the next tab, wrapping at the end.</summary>
        public void SelectNext() => selectedIndex = (m_SelectedIndex + 1) % Math.Max(1, m_Tabs.Count);

        /// <summary>Selects the previous tab, wrapping at the start.</summary>
        public void SelectPrevious() => selectedIndex = (m_SelectedIndex - 1 + m_Tabs.Count) % Math.Max(1, m_Tabs.Count);

        /// <summary>
        /// Re-reads the children carrying the <c>hv-tab</c> class and re-applies the selection.
        /// Call after adding or removing tabs at runtime.
        /// Every tab gains a marker child automatically.
        /// </summary>
        public void Rebuild()
        {
            m_Tabs.Clear();
            foreach (var child in Children())
            {
                if (!child.ClassListContains(tabUssClassName))
                {
                    continue;
                }

                m_Tabs.Add(child);
                // Only adds a marker if none exists, so calling Rebuild again does not stack
                // markers.
                if (child.Q(className: markerUssClassName) == null)
                {
                    var marker = new VisualElement { pickingMode = PickingMode.Ignore };
                    marker.AddToClassList(markerUssClassName);
                    child.Add(marker);
                }
            }

            if (m_Tabs.Count > 0)
            {
                m_SelectedIndex = Math.Max(0, Math.Min(m_SelectedIndex, m_Tabs.Count - 1));
            }

            Apply();
            // Reset so the first placement after a rebuild snaps instead of gliding from a stale
            // position.
            m_IndicatorPlaced = false;
            PlaceIndicator(false);
            // No notification and no animation, since the selection did not change through user
            // action.
            FindPages()?.Select(m_SelectedIndex, false);
        }

        void Apply()
        {
            for (var i = 0; i < m_Tabs.Count; i++)
            {
                m_Tabs[i].EnableInClassList(activeTabUssClassName, i == m_SelectedIndex);
            }
        }

        /// <summary>
        /// Moves the under-rule to the active tab: a translate to its x and a scale-X to its width.
        /// It glides only when asked to and once it has been placed before; otherwise it snaps.
        /// </summary>
        void PlaceIndicator(bool animate)
        {
            if (m_SelectedIndex < 0 || m_SelectedIndex >= m_Tabs.Count)
            {
                return;
            }

            var target = m_Tabs[m_SelectedIndex].layout;
            var width = m_Indicator.resolvedStyle.width;
            // Before layout the sizes are NaN or zero; placement waits for the next
            // GeometryChangedEvent.
            if (float.IsNaN(target.width) || target.width <= 0f || float.IsNaN(width) || width <= 0f)
            {
                return;
            }

            var glide = animate && m_IndicatorPlaced;
            // Scale X is the tab width over the indicator's own width. Example: a 120 px tab and a
            // 40 px indicator give scale 3.
            UIMotion.MoveTo(m_Indicator, new Vector2(target.x, 0f), new Vector2(target.width / width, 1f), glide);
            m_IndicatorPlaced = true;
        }

        TabPages FindPages()
        {
            if (string.IsNullOrEmpty(pages) || panel == null)
            {
                return null;
            }

            // Searches the whole panel by element name, so the page deck can sit anywhere in the
            // same panel.
            return panel.visualTree.Q<TabPages>(pages);
        }

        bool IDragDwellHost.TryGetDwellTab(VisualElement element, out int index)
        {
            index = m_Tabs.IndexOf(element);
            return index >= 0;
        }

        int IDragDwellHost.dwellSelectedIndex => m_SelectedIndex;

        void IDragDwellHost.SelectByDwell(int index) => selectedIndex = index;

        void OnClick(ClickEvent evt)
        {
            // Walk up in case a tab carries a child Label/icon: the bar selects whichever of ITS tabs the pointer is inside.
            for (var el = evt.target as VisualElement; el != null && el != this; el = el.parent)
            {
                // Only exact tab elements match; the loop stops at the bar so a click on the bar
                // outside any tab does nothing.
                var index = m_Tabs.IndexOf(el);
                if (index >= 0)
                {
                    selectedIndex = index;
                    return;
                }
            }
        }
    }
}
