/*
 * Builds the picture that trails the pointer during a drag and makes the frozen copies used as
 * that picture. The constructor adds children in draw order: card backs, then shadow, then the
 * body holding the picture, then the count badge. Because later children draw on top, that order
 * sets how they stack. Apply and SetCount are called from outside to move, scale, fade and count
 * the ghost, and Apply keeps the last values it set so callers can read them back. Clone walks a
 * source subtree recursively. It copies type, classes, name, inline background and per-type state,
 * and drops drag and selection marks.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// The picture that follows the pointer during a drag: up to two card
    /// backs for stacks of several, a shadow, a body holding the picture and
    /// a count badge. It never picks and never takes focus.
    /// </summary>
    public sealed class DragGhost : VisualElement
    {
        public const string ussClassName = "hv-drag-ghost";
        public const string shadowUssClassName = "hv-drag-ghost__shadow";
        public const string bodyUssClassName = "hv-drag-ghost__body";
        public const string cardUssClassName = "hv-drag-ghost__card";
        public const string cardBackUssClassName = "hv-drag-ghost__card--back";
        public const string badgeUssClassName = "hv-drag-ghost__badge";
        public const string multiUssClassName = "hv-drag-ghost--multi";
        public const string itemUssClassName = "hv-drag-ghost__item";

        readonly Label m_Badge;

        public float currentScale { get; private set; } = 1;
        public float currentOpacity { get; private set; } = 1;

        /// <summary>
        /// The picture may be null, which leaves the body empty. The size is kept in the property
        /// and also written to the inline width and height.
        /// </summary>
        internal DragGhost(VisualElement picture, Vector2 size, int stacks)
        {
            AddToClassList(ussClassName);
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            // Apply rewrites translate and scale, so the element is hinted as one whose transform
            // changes often.
            usageHints = UsageHints.DynamicTransform;
            this.size = size;
            style.width = size.x;
            style.height = size.y;

            // Card backs first so they sit behind the body, deepest first.
            for (int depth = Mathf.Min(2, Mathf.Max(0, stacks - 1)); depth >= 1; depth--)
            {
                // Worked numbers for the loop above: for stacks 1 or less, depth starts at 0 and
                // no back is added. For stacks 2 there is one back, "--1". For stacks 5, depth is
                // min(2, 4) = 2, so "--2" is added first and then "--1".
                var card = new VisualElement
                {
                    pickingMode = UnityEngine.UIElements.PickingMode.Ignore
                };
                card.AddToClassList(cardUssClassName);
                // The depth suffix lets the stylesheet offset each back on its own. Invariant
                // culture keeps the class name the same on every locale.
                card.AddToClassList(cardUssClassName + "--" + depth.ToString(CultureInfo.InvariantCulture));
                Add(card);
            }
            // The multi modifier is on only when more than one stack was grabbed, and is removed
            // otherwise.
            EnableInClassList(multiUssClassName, stacks > 1);

            var shadow = new VisualElement
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore
            };
            shadow.AddToClassList(shadowUssClassName);
            // Added after the card backs and before the body, so it draws above the backs and
            // beneath the picture.
            Add(shadow);

            var body = new VisualElement
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore
            };
            body.AddToClassList(bodyUssClassName);
            Add(body);
            if (picture != null)
            {
                picture.AddToClassList(itemUssClassName);
                // Walks the picture's whole hierarchy, internal children included, so no part of
                // it can catch pointer events or take focus while it follows the pointer.
                SetPickingIgnore(picture);
                body.Add(picture);
            }

            // Starts with empty text. Only SetCount gives it a number and a display value.
            m_Badge = new Label
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore
            };
            m_Badge.AddToClassList(badgeUssClassName);
            // Added last so it draws above the body and the card backs.
            Add(m_Badge);
        }

        public string badgeText => m_Badge.text;

        /// <summary>The ghost's layout size.</summary>
        public Vector2 size { get; }

        /// <summary>
        /// Changed only by Apply, so it reads as zero until the first Apply.
        /// </summary>
        public Vector2 currentPosition { get; private set; }

        /// <summary>Moves, scales and fades the ghost at once.</summary>
        public void Apply(Vector2 position, float scale, float opacity)
        {
            // These fields mirror exactly what is written to the style below. The scale applies to
            // x and y, with z kept at 1.
            currentPosition = position;
            currentScale = scale;
            currentOpacity = opacity;
            style.translate = new Translate(position.x, position.y);
            style.scale = new Scale(new Vector3(scale, scale, 1f));
            style.opacity = opacity;
        }

        /// <summary>Shows the count on the badge; hides the badge at zero.</summary>
        public void SetCount(int count)
        {
            // The text is written even when the badge is hidden. A count of -3 becomes "-3" but is
            // hidden, because only counts above zero display.
            m_Badge.text = count.ToString(CultureInfo.InvariantCulture);
            m_Badge.style.display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>A frozen copy of an element and its children: same type
        /// where it can be created, same classes, name and background, and
        /// the visible state of slots, rows and text.</summary>
        public static VisualElement Clone(VisualElement source)
        {
            // A null source gives null. Each child visited by the recursion below is passed
            // through this same method.
            if (source == null)
            {
                return null;
            }

            VisualElement clone;
            try
            {
                // Needs a public parameterless constructor. Types without one throw, and the catch
                // falls back to a plain element. A plain element matches none of the cases below,
                // so only classes, name, background and children carry over.
                clone = (VisualElement)Activator.CreateInstance(source.GetType());
            }
            catch (Exception)
            {
                clone = new VisualElement();
            }

            // All classes are copied, and then the dragging and hold marks are taken off so the
            // copy does not show the source's drag state.
            foreach (var cls in source.GetClasses())
            {
                clone.AddToClassList(cls);
            }
            clone.RemoveFromClassList(DragSource.draggingUssClassName);
            clone.RemoveFromClassList("hv-hold");
            clone.name = source.name;
            // Copies the inline background only. A background set by the stylesheet reaches the
            // copy through the copied classes instead.
            clone.style.backgroundImage = source.style.backgroundImage;

            // The first matching case wins. Slot and row copies get selected set to false, so the
            // copy shows no selection highlight.
            switch (source)
            {
                case ItemSlot slot:
                    if (clone is ItemSlot slotClone)
                    {
                        slotClone.category = slot.category;
                        slotClone.quantity = 0;
                        slotClone.durability = slot.durability;
                        slotClone.icon = slot.icon;
                        slotClone.empty = slot.empty;
                        slotClone.selected = false;
                    }
                    break;
                case ListRow row:
                    if (clone is ListRow rowClone)
                    {
                        rowClone.overline = row.overline;
                        rowClone.title = row.title;
                        rowClone.description = row.description;
                        rowClone.unavailable = row.unavailable;
                        rowClone.selected = false;
                    }
                    break;
                case TextElement text:
                    if (clone is TextElement textClone)
                    {
                        textClone.text = text.text;
                    }
                    break;
            }

            // The copy's tree follows the source's content children to full depth, one Clone call
            // per element.
            foreach (var child in source.Children())
            {
                clone.Add(Clone(child));
            }
            return clone;
        }

        /// <summary>
        /// Uses hierarchy.Children rather than Children, so elements inside a custom element's
        /// internal tree are covered as well.
        /// </summary>
        static void SetPickingIgnore(VisualElement element)
        {
            element.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            element.focusable = false;
            foreach (var child in element.hierarchy.Children())
            {
                SetPickingIgnore(child);
            }
        }
    }
}
