/*
 * SearchField is a TextField with a search glyph that ignores picking, added to its hierarchy, and
 * an Escape handler that clears the text first and drops focus second.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>A text field with a search glyph. Escape clears the text,
    /// or drops focus when it is already empty.</summary>
    [UxmlElement]
    public partial class SearchField : TextField
    {
        public const string ussClassName = "hv-search";
        public const string glyphUssClassName = "hv-search__glyph";

        public SearchField()
        {
            AddToClassList("hv-textfield");
            AddToClassList(ussClassName);

            var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("hv-glyph");
            glyph.AddToClassList("hv-glyph--search");
            glyph.AddToClassList(glyphUssClassName);
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("hv-glyph__bar");
            glyph.Add(bar);
            hierarchy.Add(glyph);

            // Registered for the trickle-down phase, so it runs before the inner input handles the
            // key; StopPropagation then keeps Escape from going further.
            RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode != UnityEngine.KeyCode.Escape) return;
            if (!string.IsNullOrEmpty(value)) value = string.Empty;
            else Blur();
            evt.StopPropagation();
        }
    }
}
