/*
 * ListRow builds a focusable menu row from child parts that ignore picking, exposes their text and
 * two state flags as UXML attributes mapped onto USS classes, and hands hold behavior to a
 * HoldToConfirm manipulator whose completion is re-raised as held. MotionTokens reads motion
 * values from USS custom properties: Resolve walks up the ancestors and follows var() references
 * to a raw string, TryParse turns that string into a float scaled by its unit, and Read falls back
 * to a fixed table when either step fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>The interactive row every menu is built from: a thumb,
    /// an overline, a title, a description and a corner mark.
    ///
    /// `selected` and `unavailable` toggle their USS modifier classes.
    ///
    /// Set `hold` to require a press to be held before the row confirms;
    /// the <see cref="held"/> event fires when the hold completes.</summary>
    [UxmlElement]
    public partial class ListRow : VisualElement, IUISoundSource
    {
        /// <summary>
        /// Raised through OnHeld, the callback given to HoldToConfirm.Configure; OnHeld reads the
        /// event when it runs, so handlers added after hold was set are still reached.
        /// </summary>
        public event Action held;

        public const string ussClassName = "hv-row";
        public const string thumbUssClassName = "hv-row__thumb";
        public const string textUssClassName = "hv-row__text";
        public const string overlineUssClassName = "hv-row__overline";
        public const string titleUssClassName = "hv-row__title";
        public const string descriptionUssClassName = "hv-row__description";
        public const string cornerUssClassName = "hv-row__corner";
        public const string selectedUssClassName = "hv-row--selected";
        public const string unavailableUssClassName = "hv-row--unavailable";

        readonly VisualElement m_Thumb;
        readonly CapsLabel m_Overline;
        readonly Label m_Title;
        readonly Label m_Description;

        bool m_Selected;
        bool m_Unavailable;
        HoldMode m_Hold;
        float m_HoldSeconds;
        HoldToConfirm m_HoldManipulator;

        /// <summary>Which sound the press plays.</summary>
        [UxmlAttribute]
        public string sound { get; set; }

        /// <summary>What happens when the row is confirmed.</summary>
        [UxmlAttribute]
        public HoldMode hold
        {
            get => m_Hold;
            set
            {
                m_Hold = value;
                // The previous manipulator goes in and the result replaces it, so the row keeps
                // one instance. The current m_HoldSeconds is passed along, which is how a
                // holdSeconds set before hold gets used.
                m_HoldManipulator = HoldToConfirm.Configure(
                    this, m_HoldManipulator, value, m_HoldSeconds, OnHeld);
            }
        }

        [UxmlAttribute]
        public float holdSeconds
        {
            get => m_HoldSeconds;
            set
            {
                m_HoldSeconds = value;
                // Stays null until hold is first set; until then the duration only waits in
                // m_HoldSeconds for the next hold set.
                if (m_HoldManipulator != null) m_HoldManipulator.seconds = value;
            }
        }

        /// <summary>The hold manipulator this row owns.</summary>
        public HoldToConfirm holdToConfirm => m_HoldManipulator;

        void OnHeld() => held?.Invoke();

        public ListRow()
        {
            AddToClassList(ussClassName);
            focusable = true;

            // The parts ignore picking so pointer events target the row itself.
            m_Thumb = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Thumb.AddToClassList(thumbUssClassName);
            // hierarchy.Add is needed: plain Add goes through contentContainer, which returns
            // m_Thumb, so the text block and the corner would end up inside the thumb.
            hierarchy.Add(m_Thumb);

            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList(textUssClassName);
            hierarchy.Add(text);

            m_Overline = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Overline.AddToClassList(overlineUssClassName);
            text.Add(m_Overline);

            m_Title = new Label { pickingMode = PickingMode.Ignore };
            m_Title.AddToClassList(titleUssClassName);
            text.Add(m_Title);

            m_Description = new Label { pickingMode = PickingMode.Ignore };
            m_Description.AddToClassList(descriptionUssClassName);
            text.Add(m_Description);

            var corner = new VisualElement { pickingMode = PickingMode.Ignore };
            corner.AddToClassList(cornerUssClassName);
            hierarchy.Add(corner);
        }

        /// <summary>
        /// Children added to a ListRow through Add or UXML land inside the thumb, while the row's
        /// own structure stays in the hierarchy.
        /// </summary>
        public override VisualElement contentContainer => m_Thumb;

        [UxmlAttribute]
        public string overline
        {
            get => m_Overline.text;
            // Passed through unchanged, unlike title and description, which turn null into an
            // empty string.
            set => m_Overline.text = value;
        }

        [UxmlAttribute]
        public string title
        {
            get => m_Title.text;
            set => m_Title.text = value ?? string.Empty;
        }

        [UxmlAttribute]
        public string description
        {
            get => m_Description.text;
            set => m_Description.text = value ?? string.Empty;
        }

        [UxmlAttribute]
        public bool selected
        {
            get => m_Selected;
            set
            {
                m_Selected = value;
                EnableInClassList(selectedUssClassName, value);
            }
        }

        [UxmlAttribute]
        public bool unavailable
        {
            get => m_Unavailable;
            set
            {
                m_Unavailable = value;
                EnableInClassList(unavailableUssClassName, value);
            }
        }
    }

    /// <summary>Motion durations and sizes live in USS custom properties.
    /// Values are seconds when they end in "s", milliseconds when they end
    /// in "ms", and design pixels otherwise. Missing tokens fall back to
    /// built-in defaults.</summary>
    public static class MotionTokens
    {
        public const string DurInstant = "--hv-dur-instant";
        public const string DurFast    = "--hv-dur-fast";
        public const string DurBase    = "--hv-dur-base";
        public const string DurSlow    = "--hv-dur-slow";
        public const string DurExit    = "--hv-dur-exit";
        public const string DurStagger = "--hv-dur-stagger";
        public const string DurShake   = "--hv-dur-shake";
        public const string DurToast   = "--hv-dur-toast";
        public const string DelayTooltip = "--hv-delay-tooltip";
        public const string Shake      = "--hv-motion-shake";
        public const string PopFrom    = "--hv-motion-pop-from";

        /// <summary>
        /// Both do the same thing, because TryParse handles the units; "180ms" comes back as 0.18
        /// from either.
        /// </summary>
        public static float Seconds  (VisualElement element, string token) => Read(element, token);
        public static float Number   (VisualElement element, string token) => Read(element, token);

        static float Read(VisualElement element, string token)
        {
            // Resolve returns null when no ancestor defines the token or the var() chain goes past
            // depth 8.
            var raw = Resolve(element, token, 0);
            if (raw != null && TryParse(raw, out var value)) return value;

            // The fallback is looked up under the token that was asked for, not under one a var()
            // pointed to; a token missing from the table yields 0f.
            return s_Fallback.TryGetValue(token, out var fallback) ? fallback : 0f;
        }

        /// <summary>Walk up from the element of use until a value for the
        /// token is found, following var() references.</summary>
        static string Resolve(VisualElement element, string token, int depth)
        {
            // Bound the var() chain so a cycle cannot recurse forever.
            if (depth > 8) return null;

            var stringKey = new CustomStyleProperty<string>(token);
            var floatKey  = new CustomStyleProperty<float>(token);
            for (var e = element; e != null; e = e.hierarchy.parent)
            {
                // An empty string counts as missing; the same element's float reading is tried
                // before moving up to the parent.
                if (!e.customStyle.TryGetValue(stringKey, out var raw) || string.IsNullOrEmpty(raw))
                {
                    // A value can arrive typed; there is no var() to follow.
                    if (e.customStyle.TryGetValue(floatKey, out var asFloat))
                        return asFloat.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }

                raw = raw.Trim();
                if (raw.StartsWith("var("))
                {
                    var close = raw.IndexOf(')');
                    // Takes the text between "var(" and the first ')', or up to the end if there
                    // is none; "var(--hv-dur-base)" gives "--hv-dur-base".
                    var next  = raw.Substring(4, (close < 0 ? raw.Length : close) - 4).Trim();
                    // Resolution restarts at the element where the reference was found, not at the
                    // original element.
                    return Resolve(e, next, depth + 1);
                }
                return raw;
            }
            return null;
        }

        static bool TryParse(string raw, out float value)
        {
            var scale = 1f;
            var body  = raw;
            // The "ms" check must come first because "180ms" also ends in "s"; it trims to "180"
            // and scales to 0.18. "12px" gives 12, "0.2s" gives 0.2, and a bare "96" is read as
            // 96.
            if (raw.EndsWith("ms")) { body = raw.Substring(0, raw.Length - 2); scale = 0.001f; }
            else if (raw.EndsWith("px")) { body = raw.Substring(0, raw.Length - 2); }
            else if (raw.EndsWith("s"))  { body = raw.Substring(0, raw.Length - 1); }

            // Invariant culture; the machine's locale may be written with
            // a comma.
            var ok = float.TryParse(body, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
            // A failed parse leaves value at 0, so the scaling does no harm; ok still carries the
            // failure back to Read.
            value *= scale;
            return ok;
        }

        /// <summary>
        /// Entries after PopFrom have no constant, so callers must pass these exact strings.
        /// </summary>
        static readonly Dictionary<string, float> s_Fallback = new Dictionary<string, float>
        {
            { DurInstant,   0.06f },
            { DurFast,      0.10f },
            { DurBase,      0.18f },
            { DurSlow,      0.26f },
            { DurExit,      0.18f },
            { DurStagger,   0.035f },
            { DurShake,     0.24f },
            { DurToast,     4.00f },
            { DelayTooltip, 0.15f },
            { Shake,        4f },
            { PopFrom,      0.9f },
            { "--hv-dur-hold",         0.7f },
            { "--hv-dur-hold-long",    1.2f },
            { "--hv-dur-hold-drain",   0.15f },
            { "--hv-dur-hold-tap",     0.25f },
            { "--hv-size-rule-strong", 2f },
            { "--hv-scroll-step",      96f },
            { "--hv-scroll-smoothing", 0.06f },
            { "--hv-scroll-margin",    48f },
            { "--hv-scroll-latch",     0.30f },
            { "--hv-space-2",          8f },
            { "--hv-drag-threshold",   6f },
            { "--hv-drag-dwell",       0.5f },
            { "--hv-drag-lift-scale",  1.08f },
            { "--hv-drag-scroll-edge", 48f },
            { "--hv-drag-scroll-speed", 720f },
            { "--hv-drag-tag-gap",     8f },
            { "--hv-drag-carry-offset", 12f },
            { "--hv-space-3",          12f },
        };
    }
}
