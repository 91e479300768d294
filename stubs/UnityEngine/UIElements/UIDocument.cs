// Stand-in for UI Toolkit's runtime documents: UIDocument (a view shown on a panel) and PanelSettings (one shared panel each).
using System.Collections.Generic;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public class PanelTextSettings : TextSettings { }

    public class ThemeStyleSheet : StyleSheet
    {
        /// <summary>Stand-in only: reads a .uss file as a panel theme.</summary>
        public static new ThemeStyleSheet LoadFromFile(string path) => Read(new ThemeStyleSheet(), System.IO.File.ReadAllText(path));
    }

    /// <summary>Settings of one panel; every UIDocument using the same settings shares its panel.</summary>
    public class PanelSettings : ScriptableObject
    {
        Panel m_Panel;
        ThemeStyleSheet m_Theme;

        public ThemeStyleSheet themeStyleSheet
        {
            get => m_Theme;
            set
            {
                if (m_Panel != null)
                {
                    m_Panel.visualTree.styleSheets.Remove(m_Theme);
                    m_Panel.visualTree.styleSheets.Add(value);
                }
                m_Theme = value;
            }
        }

        public PanelTextSettings textSettings { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1920, 1080);
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
        public float sortingOrder { get; set; }

        /// <summary>Stand-in only: the panel the documents with these settings are shown on.</summary>
        public Panel panel
        {
            get
            {
                if (m_Panel != null) return m_Panel;
                m_Panel = new Panel(referenceResolution.x, referenceResolution.y);
                m_Panel.visualTree.styleSheets.Add(m_Theme);
                return m_Panel;
            }
        }
    }

    /// <summary>
    /// A view on a panel: its root holds the cloned visualTreeAsset and sits in the panel while the
    /// component is enabled, ordered by sortingOrder. Its Update ticks the panel once a frame.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        static PanelSettings s_DefaultSettings;
        PanelSettings m_PanelSettings;
        VisualTreeAsset m_Asset;
        VisualElement m_Root;
        float m_SortingOrder;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                m_PanelSettings = value;
                if (m_Root?.panel != null) Show();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => m_Asset;
            set
            {
                m_Asset = value;
                if (m_Root == null) return;
                m_Root.Clear();
                m_Asset?.CloneTree(m_Root);
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set
            {
                m_SortingOrder = value;
                if (m_Root?.panel != null) Show();
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root != null) return m_Root;
                m_Root = new TemplateContainer { name = gameObject != null ? gameObject.name + "-container" : null, pickingMode = PickingMode.Ignore };
                m_Root.style.position = Position.Absolute;
                m_Root.style.width = Length.Percent(100);
                m_Root.style.height = Length.Percent(100);
                m_Root.userData = this;
                m_Asset?.CloneTree(m_Root);
                if (isActiveAndEnabled) Show();
                return m_Root;
            }
        }

        Panel Panel => (m_PanelSettings ?? (s_DefaultSettings ??= ScriptableObject.CreateInstance<PanelSettings>())).panel;

        void Show()
        {
            var tree = Panel.visualTree;
            var index = 0;
            while (index < tree.hierarchy.childCount && tree.hierarchy[index] != m_Root
                   && !(tree.hierarchy[index].userData is UIDocument other && other.sortingOrder > m_SortingOrder))
                index++;
            if (m_Root.hierarchy.parent == tree && tree.hierarchy.IndexOf(m_Root) == index) return;
            tree.hierarchy.Insert(index, m_Root);
        }

        void OnEnable()
        {
            _ = rootVisualElement;
            Show();
        }

        void OnDisable() => m_Root?.RemoveFromHierarchy();

        void Update() => Panel.UpdateOncePerFrame();
    }
}
