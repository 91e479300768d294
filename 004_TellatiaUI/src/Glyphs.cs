/*
 * Builds icon elements as empty boxes whose look comes from stylesheet classes. Each box gets a
 * base class, a kind modifier and optional size and accent modifiers. It then gets child parts
 * whose number and classes depend on the kind. ForCategory picks a kind name for an item category.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Kind glyphs, built from styled primitives inside a box. Small is the
    /// compact form.
    /// </summary>
    public static class Glyphs
    {
        public const string Ring = "ring";
        public const string Diamond = "diamond";
        public const string Cross = "cross";
        public const string Stack = "stack";
        public const string Blade = "blade";
        public const string Pack = "pack";
        public const string Search = "search";
        public const string Chevron = "chevron";
        public const string Data = "data";

        /// <summary>A box containing its strokes. Glyphs never pick.</summary>
        public static VisualElement Create(string kind, bool small = false, bool onAccent = false)
        {
            // The box and each part ignore picking, so an icon never takes pointer events from the
            // element it sits in.
            var glyph = new VisualElement
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore
            };
            glyph.AddToClassList("hv-glyph");
            // The kind is not checked. Any string becomes a modifier class, and an unknown kind
            // falls through to the default single bar below.
            glyph.AddToClassList("hv-glyph--" + kind);
            if (small)
            {
                glyph.AddToClassList("hv-glyph--small");
            }
            if (onAccent)
            {
                glyph.AddToClassList("hv-glyph--on-accent");
            }

            // Part counts per kind: Ring, Diamond and Data get one core. Cross gets two bars, the
            // second horizontal. Stack gets three bars, the last short. Chevron gets none.
            switch (kind)
            {
                case Ring:
                case Diamond:
                case Data:
                    glyph.Add(Part("hv-glyph__core"));
                    break;
                case Cross:
                    glyph.Add(Part("hv-glyph__bar"));
                    glyph.Add(Part(
                        "hv-glyph__bar",
                        "hv-glyph__bar--h"));
                    break;
                case Stack:
                    glyph.Add(Part("hv-glyph__bar"));
                    glyph.Add(Part("hv-glyph__bar"));
                    glyph.Add(Part(
                        "hv-glyph__bar",
                        "hv-glyph__bar--short"));
                    break;
                case Chevron:
                    // Only the box and its classes, with no child parts.
                    break;
                default: // Blade, Pack, Search: a single mark
                    glyph.Add(Part("hv-glyph__bar"));
                    break;
            }
            return glyph;
        }

        /// <summary>Kind glyph for an item category.</summary>
        public static string ForCategory(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Component: return Diamond;
                case ItemCategory.Consumable: return Cross;
                case ItemCategory.Equipment: return Pack;
                case ItemCategory.Tool: return Blade;
                // Any other category, including values outside the named ones, maps to Ring.
                default: return Ring;
            }
        }

        /// <summary>
        /// Builds one non-picking part with every given class. Passing no classes gives a plain
        /// part.
        /// </summary>
        static VisualElement Part(params string[] classes)
        {
            var part = new VisualElement
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore
            };
            foreach (var cls in classes)
            {
                part.AddToClassList(cls);
            }
            return part;
        }
    }
}
