using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Named stat bar: a caps label, an optional readout (current/max or percent), a track, and a fill.
    /// Exposes <see cref="value"/>, <see cref="max"/>, <see cref="readout"/>, <see cref="fill"/> and
    /// <see cref="vertical"/>, plus <see cref="SetValue"/> for animated updates.
    /// Horizontal grows LEFT to RIGHT; <see cref="vertical"/> floods UP from the bottom.
    /// </summary>
    [UxmlElement]
    public partial class StatBar : VisualElement
    {
        public const string ussClassName = "hv-bar";
        public const string headerUssClassName = "hv-bar__header";
        public const string labelUssClassName = "hv-bar__label";
        public const string valueUssClassName = "hv-bar__value";
        public const string trackUssClassName = "hv-bar__track";
        public const string fillUssClassName = "hv-bar__fill";
        public const string verticalUssClassName = "hv-bar--vertical";
        public const string noLabelUssClassName = "hv-bar--no-label";

        readonly CapsLabel m_Label;
        readonly Label m_Value;
        readonly VisualElement m_Fill;
        float m_CurrentValue;
        float m_DisplayedValue;
        internal IVisualElementScheduledItem tween;
        BarReadout m_Readout;
        float m_Max = 100f;
        BarFill m_FillKind;
        bool m_Vertical;

        public StatBar()
        {
            AddToClassList(ussClassName);

            var header = new VisualElement { pickingMode = PickingMode.Ignore };
            header.AddToClassList(headerUssClassName);
            hierarchy.Add(header);

            m_Label = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Label.AddToClassList(labelUssClassName);
            header.Add(m_Label);

            m_Value = new Label { pickingMode = PickingMode.Ignore };
            m_Value.AddToClassList(valueUssClassName);
            header.Add(m_Value);

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList(trackUssClassName);
            hierarchy.Add(track);

            m_Fill = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            m_Fill.AddToClassList(fillUssClassName);
            track.Add(m_Fill);

            label = string.Empty;
            fill = BarFill.Accent;
            Refresh();
        }

        /// <summary>Caps label. Empty marks the bar with the no-label class.</summary>
        [UxmlAttribute]
        public string label
        {
            get => m_Label.text;
            set
            {
                m_Label.text = value;
                EnableInClassList(noLabelUssClassName, string.IsNullOrEmpty(value));
            }
        }

        /// <summary>The stat's real value. Assigning it snaps (and cancels any animation); use <see cref="SetValue"/> to animate.</summary>
        [UxmlAttribute]
        public float value
        {
            get => m_CurrentValue;
            set
            {
                // Cancels a running SetValue tween first so it cannot overwrite the snapped value
                // on its next step.
                tween?.Pause();
                tween = null;
                m_CurrentValue = value;
                // Target and on-screen value are set together, so after a snap displayedValue
                // equals value.
                m_DisplayedValue = value;
                Refresh();
            }
        }

        /// <summary>The value currently on screen, which is not the final value while a <see cref="SetValue"/> tween is running.</summary>
        public float displayedValue => m_DisplayedValue;

        /// <summary>
        /// Moves the bar to a new value: animated through the motion helper, or a plain set when
        /// <paramref name="animate"/> is false.
        /// </summary>
        public void SetValue(float newValue, bool animate = true)
        {
            if (animate)
            {
                // The helper is expected to call BeginTween with the target and then Display with
                // each intermediate value; this method does not set the value itself.
                UIMotion.TweenFill(this, newValue);
                return;
            }

            value = newValue;
        }

        /// <summary>Tween bookkeeping only: adopts the target WITHOUT recomputing the readout, which the tween drives itself.</summary>
        internal void BeginTween(float target) => m_CurrentValue = target;

        /// <summary>
        /// Changes only what is drawn; value keeps the tween target, so ratio reports the
        /// destination while the fill is still moving.
        /// </summary>
        internal void Display(float shown)
        {
            m_DisplayedValue = shown;
            Refresh();
        }

        /// <summary>The value that maps to a full fill.</summary>
        [UxmlAttribute]
        public float max
        {
            get => m_Max;
            set
            {
                m_Max = value;
                Refresh();
            }
        }

        /// <summary>What the right side of the header shows.</summary>
        [UxmlAttribute]
        public BarReadout readout
        {
            get => m_Readout;
            set
            {
                m_Readout = value;
                Refresh();
            }
        }

        /// <summary>Fill colour ramp.</summary>
        [UxmlAttribute]
        public BarFill fill
        {
            get => m_FillKind;
            set
            {
                // The previous ramp class is removed first, so the bar carries exactly one fill
                // class at a time.
                RemoveFromClassList(FillClass(m_FillKind));
                m_FillKind = value;
                AddToClassList(FillClass(m_FillKind));
            }
        }

        /// <summary>Fills bottom-up instead of left-right.</summary>
        [UxmlAttribute]
        public bool vertical
        {
            get => m_Vertical;
            set
            {
                m_Vertical = value;
                EnableInClassList(verticalUssClassName, value);
                Refresh();
            }
        }

        /// <summary><see cref="value"/> as a 0 to 1 fraction of <see cref="max"/>.</summary>
        public float ratio => Ratio(m_CurrentValue);

        /// <summary>
        /// A max of zero or below always gives an empty fill instead of dividing by zero, and the
        /// result is clamped, so a value above max still shows a full bar. Example: 30 of 120 gives
        /// 0.25.
        /// </summary>
        float Ratio(float v) => m_Max > 0f ? Mathf.Clamp01(v / m_Max) : 0f;

        void Refresh()
        {
            var u = Ratio(m_DisplayedValue);
            // The fill is scaled instead of resized, so layout is not recomputed on each tween
            // frame; the fill's transform origin in USS decides which edge stays put.
            m_Fill.style.scale = new Scale(m_Vertical ? new Vector3(1f, u, 1f) : new Vector3(u, 1f, 1f));
            m_Value.text = FormatReadout(m_DisplayedValue);
        }

        string FormatReadout(float shown) =>
            m_Readout switch
            {
                BarReadout.Fraction => $"{Format(shown)}/{Format(m_Max)}",
                BarReadout.Percent => $"{Mathf.RoundToInt(Ratio(shown) * 100f).ToString(CultureInfo.InvariantCulture)}%",
                _ => string.Empty
            };

        /// <summary>Whole target and max show as integers (rounding the shown value); otherwise one decimal unless the value is whole.</summary>
        string Format(float v)
        {
            // Checks the target rather than the shown value, so an integer target and max keep an
            // animating readout at whole numbers instead of flickering decimals. Example: tweening
            // 10 to 20 with max 100 shows 14, not 13.7.
            var isInt = (Mathf.Approximately(m_CurrentValue, Mathf.Round(m_CurrentValue)) &&
                Mathf.Approximately(m_Max, Mathf.Round(m_Max))) || Mathf.Approximately(v, Mathf.Round(v));
            return isInt
                ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: BarFill.Accent maps to "hv-bar--accent"; renaming an enum member changes the
        /// USS class it relies on.
        /// </summary>
        static string FillClass(BarFill f) => "hv-bar--" + f.ToString().ToLowerInvariant();
    }
}
