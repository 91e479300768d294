/*
 * Draws a helmet heads-up display from a HoloHudState. Painter2D draws the geometry in Draw:
 * heading tape, speed and altitude bars, pitch ladder, flight path marker, warp ring and prompt
 * plate. Numbers and captions are pooled labels that PlaceText positions. SetState swaps the
 * state, schedules a repaint and re-places the text at once, and a geometry change re-places the
 * text too. Draw and PlaceText use the same offsets from the element's centre, with y growing
 * downward, and both get the ladder from Rungs, whose shared list is refilled on each call. Every
 * stroke goes through Stroke, so each line has a faint wide glow beneath it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    //  The helmet display, as a UI Toolkit element.  The chrome is drawn on a Painter2D in Draw below,
    //  and the text is a pool of labels placed from the HoloHudState that is handed in.
    [UxmlElement]
    public partial class HoloHud : VisualElement
    {
        public const string ussClassName = "hv-holo";
        public const string textUssClassName = "hv-holo__text";
        public const string textLargeUssClassName = "hv-holo__text--large";
        public const string textSmallUssClassName = "hv-holo__text--small";
        public const string alignLeftUssClassName = "hv-holo__text--left";
        public const string alignRightUssClassName = "hv-holo__text--right";
        public const string warningUssClassName = "hv-holo__text--warning";

        /// <summary>
        /// Line and Glow are stroke widths, each multiplied by a stroke's weight, and GlowAlpha
        /// scales the glow pass's alpha; Dim and Quiet are alpha factors for background geometry
        /// and secondary text.
        /// </summary>
        const float Line = 1.6f, Glow = 6f, GlowAlpha = 0.07f;
        const float Dim = 0.38f, Quiet = 0.55f;
        /// <summary>
        /// Offsets from the element's centre in pixels, with negative y being up. The tape covers
        /// ±32.5° around the heading, and 32.5 × TapePxPerDeg = 260 = TapeHalf, so ticks reach
        /// exactly to the tape's ends.
        /// </summary>
        const float TapeY = -575f, TapeHalf = 260f, TapePxPerDeg = 8f, WarningY = -505f;
        const float BarX = 700f, BarHalf = 150f;
        /// <summary>
        /// The ladder's band reaches 360 px to each side, 300 px up and LadderBottom px down from
        /// centre; Inside, the ladder clipping and the flight path marker test all use this box.
        /// </summary>
        const float LadderHalfW = 360f, LadderHalfH = 300f, LadderBottom = 165f;
        /// <summary>
        /// Rung gap and length are degrees of azimuth, before the per-elevation stretch applied in
        /// Rungs.
        /// </summary>
        const float RungGapDeg = 3.4f, RungLenDeg = 4.5f, RungTick = 10f;
        const float PromptY = 210f, WarpY = 330f, WarpRing = 72f;
        const float BottomY = 575f, FlankY = 250f, FlankX = 860f;

        /// <summary>
        /// Counts the pool labels claimed in the current PlaceText pass; Text hands out
        /// m_Pool[m_Used], and PlaceText hides every label from m_Used on.
        /// </summary>
        int m_Used;

        //  Holds the plate's resolved style; the plate itself is drawn in Plate below.
        readonly VisualElement m_PlateStyle;

        //  The plate that sits under the lowest readouts.
        public const string plateUssClassName = "hv-holo__plate";

        //  The prompt and the line of words under it.
        public const string promptUssClassName = "hv-holo__prompt";
        public const string hintUssClassName = "hv-holo__hint";
        const float PlateHalfW = 400f;
        const float PlateHalfH = 56f;

        /// <summary>
        /// Breathe periods in seconds; Breathe gives any period shorter than BreatheSeconds, as the
        /// warning's is, a deeper dip to 0.4 instead of Quiet.
        /// </summary>
        public const float BreatheSeconds = 1.8f;
        public const float WarningBreatheSeconds = 1f;

        readonly VisualElement m_Prompt;
        readonly InputHint m_Hint;

        /// <summary>
        /// Returns the held instance itself; editing its fields does not by itself schedule a
        /// repaint or move any label in the code here.
        /// </summary>
        public HoloHudState state => m_State;
        HoloHudState m_State = new HoloHudState();

        /// <summary>
        /// Labels are created on demand and not removed; a pass that needs fewer hides the surplus
        /// instead.
        /// </summary>
        readonly List<CapsLabel> m_Pool = new List<CapsLabel>();

        /// <summary>
        /// Picking is turned off on the element and on each child it creates, so none of them
        /// receives pointer events. m_PlateStyle joins the hierarchy so that USS rules for
        /// plateUssClassName resolve on it, and Plate reads that resolved style.
        /// </summary>
        public HoloHud()
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;
            // Draw runs whenever the element is marked dirty. PlaceText needs a resolved layout,
            // hence the geometry callback that repeats it after each layout change.
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => PlaceText());

            m_Prompt = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Prompt.AddToClassList(promptUssClassName);
            m_Prompt.style.display = DisplayStyle.None;
            m_Hint = new InputHint("B", "") { pickingMode = PickingMode.Ignore };
            m_Hint.AddToClassList(hintUssClassName);
            m_Prompt.Add(m_Hint);
            hierarchy.Add(m_Prompt);

            m_PlateStyle = new VisualElement { pickingMode = PickingMode.Ignore };
            m_PlateStyle.AddToClassList(plateUssClassName);

            hierarchy.Add(m_PlateStyle);
        }

        public void SetState(HoloHudState s)
        {
            // A null argument is replaced by an empty default state, so Draw and PlaceText get a
            // state object from here rather than null.
            m_State = s ?? new HoloHudState();
            MarkDirtyRepaint();
            // The repaint above is only scheduled, while the labels are placed right away.
            PlaceText();
        }

        //  One text at a screen position, taken from the pool.  `size` is "large", "small", "warning" or
        //  null, and `align` is "left", "right" or null.
        CapsLabel Text(string text, float x, float y, string size = null,
                       string align = null, float alpha = 1f)
        {
            // Claims the next label in order, so the sequence of Text calls within a PlaceText
            // pass decides which label shows what. A new label is created only when the pool runs
            // out. DynamicTransform is set because the translate is rewritten on every placement.
            CapsLabel label;
            if (m_Used < m_Pool.Count)
            {
                label = m_Pool[m_Used];
            }
            else
            {
                label = new CapsLabel { pickingMode = PickingMode.Ignore, enableRichText = false };
                label.usageHints = UsageHints.DynamicTransform;
                label.AddToClassList(textUssClassName);
                hierarchy.Add(label);
                m_Pool.Add(label);
            }

            ++m_Used;
            // The text is assigned only when the label's current text differs from Caps.Apply of
            // the new text, so an unchanged string is not reassigned on each pass.
            if (label.text != Caps.Apply(text))
            {
                label.text = text;
            }
            // Every modifier class is switched on or off on each call, because a reused label may
            // still carry classes from what it showed last pass. A size of "warning" sets both the
            // small class and the warning class.
            label.EnableInClassList(textLargeUssClassName, size == "large");
            label.EnableInClassList(textSmallUssClassName, size == "small" || size == "warning");
            label.EnableInClassList(warningUssClassName, size == "warning");
            label.EnableInClassList(alignLeftUssClassName, align == "left");
            label.EnableInClassList(alignRightUssClassName, align == "right");

            // Undoes the hiding that an earlier pass may have applied to this reused label.
            label.style.display = DisplayStyle.Flex;
            label.style.translate = new Translate(x, y);
            label.style.opacity = alpha;
            return label;
        }

        void PlacePrompt(HoloHudState s, Vector2 element)
        {
            // The condition matches the one under which Draw paints the plate, so the prompt and
            // its plate appear and disappear together.
            bool show = s.Warp == HoloWarp.None && s.PromptShown;
            m_Prompt.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
            {
                return;
            }

            // With PlateHalfW 400 and PlateHalfH 56, the 800 × 112 box spans x from centre −400 to
            // +400 and y from +154 to +266, the same rectangle that Plate fills.
            m_Prompt.style.translate = new Translate(element.x - PlateHalfW, element.y + 210f - PlateHalfH);
            m_Prompt.style.width = 800f;
            m_Prompt.style.height = 112f;
            m_Prompt.style.opacity = PromptBreathe(s.PromptProgress);

            // Each hint field is written only when it differs. The key and label are compared with
            // the upper-cased state strings, and the hold progress is compared approximately.
            if (m_Hint.key != s.PromptKey.ToUpperInvariant())
            {
                m_Hint.key = s.PromptKey;
            }
            if (m_Hint.label != s.PromptLabel.ToUpperInvariant())
            {
                m_Hint.label = s.PromptLabel;
            }
            if (!Mathf.Approximately(m_Hint.holdProgress, s.PromptProgress))
            {
                m_Hint.holdProgress = s.PromptProgress;
            }
        }

        //  The prompt is full while a hold is in progress and breathes otherwise.
        float PromptBreathe(float progress)
        {
            // Any progress above 0.001 counts as a hold under way: progress 0.3 gives opacity 1,
            // while progress 0 gives the current breathe value.
            return progress > 0.001f ? 1f : Breathe(HoloHud.BreatheSeconds);
        }

        //  The small opacity breathe between `Quiet` (or 0.4 for the shorter warning period) and full,
        //  held at full strength under reduced motion.
        float Breathe(float period)
        {
            // Under reduced motion the opacity stays at 1.
            if (UIMotion.IsReduced(this))
            {
                return 1f;
            }
            // Worked example with period 1.8: the dip is 0.55. At 0 s the cosine term gives 0, so
            // the opacity is 0.55. At 0.9 s the phase is 0.5 and cos(π) = −1, so the opacity is 1.
            // The value is sampled only when Breathe is called, so it changes only on passes that
            // call it.
            float dip = period < HoloHud.BreatheSeconds ? 0.4f : Quiet;
            float phase = (float)(Time.realtimeSinceStartupAsDouble / period);
            return dip + (1f - dip) * (0.5f - 0.5f * Mathf.Cos(phase * 2f * Mathf.PI));
        }

        //  Whether a point lies within the ladder's band.
        static bool Inside(Vector2 point, Vector2 c)
        {
            // For centre (960, 540), a point at (1300, 700) is inside (dx 340 ≤ 360, dy 160 ≤
            // 165), while (1330, 700) is outside.
            return Mathf.Abs(point.x - c.x) <= LadderHalfW && point.y - c.y >= -LadderHalfH && point.y - c.y <= 165f;
        }

        /// <summary>
        /// Rounds to a whole number and formats it with the invariant culture, so the digits don't
        /// vary with the user's locale.
        /// </summary>
        string F(float y) => Mathf.RoundToInt(y).ToString(CultureInfo.InvariantCulture);
        void PlaceText()
        {
            HoloHudState s = m_State;
            // Uses the layout size, so the positions are relative to the element's own top-left,
            // as the label translates are. Before the first layout the width is NaN, and the pass
            // is skipped, leaving the labels as they were.
            Vector2 c = new Vector2(layout.width * 0.5f, layout.height * 0.5f);
            if (float.IsNaN(c.x) || c.x <= 0f)
            {
                return;
            }

            // Restarts the pool from the first label, so this pass reuses labels in call order.
            m_Used = 0;

            //  The heading's number and the degree readings along the tape.
            Text(F(Mathf.Repeat(s.Heading, 360f)).PadLeft(3, '0'), c.x, c.y + TapeY - 60f, "large");
            // Labels fall every 10° within ±32.5° of the heading. For heading 47: first =
            // ceil(1.45)·10 = 20, so the labels are 20 to 70. The 50 label would sit at x = 24 px,
            // under 40, and is skipped. The 20 label sits at x = −216 and fades to 1 − (216 −
            // 182)/78 ≈ 0.56 of Quiet. Mathf.Repeat wraps negative values, so with heading 10 the
            // −20 mark reads 340.
            for (float deg = Mathf.Ceil((s.Heading - 32.5f) / 10f) * 10f; deg <= s.Heading + 32.5f; deg += 10f)
            {
                float x = (deg - s.Heading) * TapePxPerDeg;
                if (Mathf.Abs(x) < 40f)
                {
                    continue;   //  Under the pointer's own nose.
                }
                float fade = 1f - Mathf.Clamp01((Mathf.Abs(x) - 182f) / 78f);
                Text(F(Mathf.Repeat(deg, 360f)).PadLeft(3, '0'), c.x + x, c.y + TapeY - 24f, "small", null, fade * Quiet);
            }

            if (s.Warning.Length > 0)
            {
                Text(s.Warning, c.x, c.y + WarningY, "warning", null, Breathe(HoloHud.WarningBreatheSeconds));
            }

            //  The two readouts either side of the ladder, each with its caption over it.
            Text("Spd", c.x - BarX, c.y - BarHalf - 28f, "small", null, Quiet);
            // Both big values sit 26 px outward of their bars, away from the ladder: speed
            // right-aligned on the left, altitude left-aligned on the right.
            Text(F(s.Speed), c.x - BarX - 26f, c.y - 8f, "large", "right");
            Text("m/s", c.x - BarX - 26f, c.y + 34f, "small", "right", Quiet);

            Text(s.AltCaption, c.x + BarX, c.y - BarHalf - 28f, "small", null, Quiet);
            Text(s.AltValue, c.x + BarX + 26f, c.y - 8f, "large", "left");
            Text(s.AltUnit, c.x + BarX + 26f, c.y + 34f, "small", "left", Quiet);
            // The vertical-speed line appears only when its string is non-empty and is prefixed
            // with "VS ".
            if (s.VerticalSpeed.Length > 0)
            {
                Text("VS " + s.VerticalSpeed, c.x + BarX + 26f, c.y + 68f, "small", "left", Quiet);
            }

            // Ladder numbers are placed only outside warp, matching Draw, which replaces the
            // ladder with the warp ring then. Rungs marks only non-zero multiples of 10 as
            // Numbered, negative rungs show their absolute value, and a label outside the band is
            // skipped whole rather than clipped.
            if (s.Warp == HoloWarp.None)
            {
                foreach (Rung rung in Rungs(s, c))
                {
                    if (!rung.Numbered)
                    {
                        continue;
                    }
                    string label = F(Mathf.Abs(rung.Deg));
                    if (Inside(rung.LabelL, c))
                    {
                        Text(label, rung.LabelL.x, rung.LabelL.y, "small", null, Quiet);
                    }
                    if (Inside(rung.LabelR, c))
                    {
                        Text(label, rung.LabelR.x, rung.LabelR.y, "small", null, Quiet);
                    }
                }
            }

            // The two bottom lines sit 575 px and 607 px below centre, each shown only when
            // non-empty.
            if (s.BottomPrimary.Length > 0)
            {
                Text(s.BottomPrimary, c.x, c.y + 575f, "small", null, Quiet);
            }
            if (s.BottomSecondary.Length > 0)
            {
                Text(s.BottomSecondary, c.x, c.y + 575f + 32f, "small", null, Quiet);
            }

            // Flank lines stack downward 32 px apart, starting 250 px below centre and 860 px out
            // on each side; left lines align left and right lines align right.
            for (int i = 0; i < s.LeftFlank.Count; ++i)
            {
                Text(s.LeftFlank[i], c.x - 860f, c.y + 250f + i * 32f, "small", "left", Quiet);
            }
            for (int i = 0; i < s.RightFlank.Count; ++i)
            {
                Text(s.RightFlank[i], c.x + 860f, c.y + 250f + i * 32f, "small", "right", Quiet);
            }

            //  The warp readouts.
            if (s.Warp != HoloWarp.None)
            {
                // While spooling, the seconds count sits in the ring's centre; in warp, the time
                // string takes that place if it is non-empty.
                if (s.Warp == HoloWarp.Spooling)
                {
                    Text(s.WarpSeconds.ToString(CultureInfo.InvariantCulture), c.x, c.y, "large");
                }
                else if (s.Warp == HoloWarp.Warp && s.WarpTime.Length > 0)
                {
                    Text(s.WarpTime, c.x, c.y, "large");
                }

                Text(s.WarpState, c.x, c.y + WarpY, "small");
                if (s.WarpDestination.Length > 0)
                {
                    Text(s.WarpDestination, c.x, c.y + WarpY + 34f);
                }
                if (s.Warp == HoloWarp.Warp && s.WarpDetail.Length > 0)
                {
                    Text(s.WarpDetail, c.x, c.y + WarpY + 76f, "small", null, Quiet);
                }

                //  The spool's own cancel line.
                if (s.WarpCancel && s.Warp == HoloWarp.Spooling)
                {
                    // This shares WarpDetail's slot at +76, but the detail appears only in Warp
                    // and this line only in Spooling, so the two never show at once.
                    Text(s.CancelKey + "   " + s.CancelLabel, c.x, c.y + WarpY + 76f, "small", null, Quiet);
                }
            }

            // Placed before the hide loop; the prompt is its own element and claims no pool label.
            PlacePrompt(s, c);

            //  Hide whatever a previous redraw left behind that this one did not reuse.
            for (int i = m_Used; i < m_Pool.Count; ++i)
            {
                m_Pool[i].style.display = DisplayStyle.None;
            }
        }

        //  Projects a direction given by elevation and azimuth through the hull rotation onto the screen.
        public static bool Project(Quaternion hull, float focal, float elevation, float azimuth, out Vector2 point)
        {
            // Turns elevation and azimuth into a unit world direction in which azimuth 0 and
            // elevation 0 are +z, then takes it into the hull's frame with the inverse rotation.
            float e = elevation * Mathf.Deg2Rad, a = azimuth * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Cos(a) * Mathf.Cos(e));
            Vector3 v = Quaternion.Inverse(hull) * dir;
            point = default;
            // Directions behind the viewer or close to the sides (z below 0.05) are rejected,
            // which keeps the division below away from zero and negative depth.
            if (v.z < 0.05f)
            {
                return false;
            }
            // Perspective divide, with y negated because screen y grows downward. With an identity
            // hull, focal 1000, elevation 5° and azimuth 0, dir = (0, 0.0872, 0.9962) and the
            // point is (0, −87.5), so 5° up sits 87.5 px above centre.
            point = new Vector2(focal * v.x / v.z, -focal * v.y / v.z);
            return true;
        }

        //  The hull's rotation, from its three angles.
        public static Quaternion Hull(float heading, float pitch, float roll)
        {
            // Pitch is negated because in Unity a positive rotation about x turns +z downward.
            // Quaternion.Euler applies the z angle first, then x, then y.
            return Quaternion.Euler(-pitch, heading, -roll);
        }

        //  The ladder's rungs every five degrees within thirty of the current pitch, projected onto the
        //  screen; the returned list is shared and refilled on every call.
        static List<Rung> Rungs(HoloHudState s, Vector2 c)
        {
            s_Rungs.Clear();
            Quaternion hull = Hull(s.Heading, s.Pitch, s.Roll);
            // The bounds are rounded outward to multiples of 5: pitch 12 gives floor(−3.6)·5 = −20
            // and ceil(8.4)·5 = 45.
            int low = Mathf.FloorToInt((s.Pitch - 30f) / 5f) * 5;
            int high = Mathf.CeilToInt((s.Pitch + 30f) / 5f) * 5;
            for (int deg = Mathf.Max(-90, low); deg <= Mathf.Min(90, high); deg += 5)
            {
                // The ±90 rungs are skipped, since every azimuth points the same way at the poles.
                if (Mathf.Abs(deg) == 90)
                {
                    continue;
                }
                // Azimuth offsets shrink on screen by roughly cos(elevation), so dividing by it
                // keeps rungs from narrowing toward the poles. At 60°, cos is 0.5, so the gap
                // becomes 6.8° and the length 9°. The 0.2 floor caps the stretch at 5×.
                float stretch = 1f / Mathf.Max(0.2f, Mathf.Cos(deg * Mathf.Deg2Rad));
                float gap = RungGapDeg * stretch;
                float length = (deg == 0 ? 13.5f : RungLenDeg) * stretch;
                if (!Project(hull, s.Focal, deg, s.Heading, out Vector2 centre))
                {
                    continue;
                }
                centre += c;
                // A rung whose centre lies more than 720 px sideways or 450 px vertically from
                // centre is dropped whole; the rest are clipped finely in Draw.
                if (Mathf.Abs(centre.x - c.x) > 720f || Mathf.Abs(centre.y - c.y) > 450f)
                {
                    continue;
                }
                // All four ends must project, or the rung is dropped rather than drawn in part.
                if (!Project(hull, s.Focal, deg, s.Heading - gap, out Vector2 inL) ||
                    !Project(hull, s.Focal, deg, s.Heading - gap - length, out Vector2 outL) ||
                    !Project(hull, s.Focal, deg, s.Heading + gap, out Vector2 inR) ||
                    !Project(hull, s.Focal, deg, s.Heading + gap + length, out Vector2 outR))
                {
                    continue;
                }
                // along runs left to right along the rung, and normal is along turned 90°. Toward
                // flips it for negative rungs, so the end ticks of upper and lower rungs point
                // opposite ways. The labels sit 30 px beyond each outer end.
                Vector2 along = (outR - outL).normalized;
                Vector2 normal = new Vector2(-along.y, along.x);
                s_Rungs.Add(new Rung
                {
                    Deg = deg,
                    Numbered = deg != 0 && deg % 10 == 0,
                    Below = deg < 0,
                    Horizon = deg == 0,
                    InL = inL + c,
                    OutL = outL + c,
                    InR = inR + c,
                    OutR = outR + c,
                    Toward = deg > 0 ? normal : -normal,
                    LabelL = outL + c - along * 30f,
                    LabelR = outR + c + along * 30f,
                });
            }
            // The returned list is static, so every HoloHud shares it. A caller must finish
            // iterating before Rungs runs again, since the next call clears and refills it.
            return s_Rungs;
        }

        static readonly List<Rung> s_Rungs = new List<Rung>();

        /// <summary>
        /// All points are already offset by the centre, so Draw and PlaceText use them directly.
        /// </summary>
        struct Rung
        {
            public float Deg;
            public bool Numbered, Below, Horizon;
            public Vector2 InL, OutL, InR, OutR, LabelL, LabelR, Toward;
        }

        /// <summary>
        /// Uses contentRect for the centre, while PlaceText uses the layout size, and draws in
        /// painter order, so later strokes lie over earlier ones.
        /// </summary>
        void Draw(MeshGenerationContext context)
        {
            HoloHudState s = m_State;
            Rect box = contentRect;
            if (box.width <= 0f)
            {
                return;
            }

            Vector2 c = box.center;
            Color colour = resolvedStyle.color;
            Painter2D painter = context.painter2D;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            // The plate goes first so that every other stroke lies on top of it.
            if (s.Warp == HoloWarp.None && s.PromptShown)
            {
                Plate(painter, c, colour);
            }

            //  Heading tape.
            float first = Mathf.Ceil((s.Heading - 32.5f) / 5f) * 5f;
            // The tape's baseline, then ticks every 5° starting from the first multiple of 5 in
            // range. Ticks are 12 px on tens and 6 px otherwise, rising from the baseline. Each
            // fades from 156 px out to nothing at the tape's 260 px ends.
            Stroke(painter, colour, Dim, pp =>
            {
                pp.MoveTo(c + new Vector2(-260f, TapeY));
                pp.LineTo(c + new Vector2(TapeHalf, TapeY));
            }, 1f);
            for (float deg = first; deg <= s.Heading + 32.5f; deg += 5f)
            {
                float x = (deg - s.Heading) * TapePxPerDeg;
                float len = Mathf.Approximately(Mathf.Repeat(deg, 10f), 0f) ? 12f : 6f;
                float fade = 1f - Mathf.Clamp01((Mathf.Abs(x) - 156f) / 104f);
                Stroke(painter, colour, Dim * fade, pp =>
                {
                    pp.MoveTo(c + new Vector2(x, TapeY));
                    pp.LineTo(c + new Vector2(x, TapeY - len));
                }, 1f);
            }
            // The fixed heading pointer sits under the tape, its apex 5 px below the baseline and
            // pointing up.
            Stroke(painter, colour, 1f, pp =>
            {
                pp.MoveTo(c + new Vector2(-8f, -559f));
                pp.LineTo(c + new Vector2(0f, -570f));
                pp.LineTo(c + new Vector2(8f, -559f));
            }, 1f);

            //  Speed and altitude gauges flanking the pitch ladder.
            Bar(painter, colour, c + new Vector2(-700f, 0f), Mathf.Clamp01(s.Speed / Mathf.Max(1f, s.SpeedMax)), -1f);
            // SpeedMax below 1 is raised to 1 for the speed fraction above. The throttle's
            // magnitude places the caret at y = 150 − 300·throttle, so 0 is the bar's bottom, 0.5
            // its middle and 1 its top. The caret's tip is 10 px right of the left bar and points
            // at it.
            float throttle = Mathf.Clamp01(Mathf.Abs(s.Throttle));
            Vector2 caret = c + new Vector2(-690f, BarHalf - LadderHalfH * throttle);
            Stroke(painter, colour, 1f, pp =>
            {
                pp.MoveTo(caret + new Vector2(10f, -6f));
                pp.LineTo(caret);
                pp.LineTo(caret + new Vector2(10f, 6f));
            }, 1f);
            // The altitude bar takes AltFraction clamped to 0..1, with its ticks pointing right.
            Bar(painter, colour, c + new Vector2(BarX, 0f), Mathf.Clamp01(s.AltFraction), 1f);

            //  Flying guidance.
            if (s.Warp == HoloWarp.None)
            {
                // Fixed boresight mark at the centre: two short wings and a stub below, drawn only
                // outside warp.
                Stroke(painter, colour, 1f, pp =>
                {
                    pp.MoveTo(c + new Vector2(-14f, 0f));
                    pp.LineTo(c + new Vector2(-6f, 0f));
                    pp.MoveTo(c + new Vector2(6f, 0f));
                    pp.LineTo(c + new Vector2(14f, 0f));
                    pp.MoveTo(c + new Vector2(0f, 6f));
                    pp.LineTo(c + new Vector2(0f, 14f));
                }, 1f);
            }

            //  Pitch ladder.
            if (s.Warp == HoloWarp.None)
            {
                var rungs = Rungs(s, c);

                foreach (var rung in rungs)
                {
                    // The horizon is drawn near full strength and other rungs at Quiet.
                    float alpha = rung.Horizon ? 0.9f : Quiet;
                    Vector2 min = c - new Vector2(LadderHalfW, LadderHalfH);
                    Vector2 max = c + new Vector2(LadderHalfW, LadderBottom);
                    Stroke(painter, colour, alpha, pp =>
                    {
                        // Rungs below the horizon are dashed, and the horizon gets no end ticks.
                        // Every piece is clipped to the band from 300 px above to 165 px below
                        // centre, 360 px to each side.
                        Segment(pp, rung.InL, rung.OutL, dashed: rung.Below, min, max);
                        Segment(pp, rung.InR, rung.OutR, dashed: rung.Below, min, max);
                        if (rung.Horizon)
                        {
                            return;
                        }
                        Vector2 furtherL = rung.OutL + rung.Toward * 10f;
                        Vector2 furtherR = rung.OutR + rung.Toward * 10f;
                        Segment(pp, rung.OutL, furtherL, dashed: false, min, max);
                        Segment(pp, rung.OutR, furtherR, dashed: false, min, max);
                    }, 1f);
                }

                //  Flight path marker.
                if (s.FpmVisible && Mathf.Abs(s.Fpm.x) < LadderHalfW && s.Fpm.y > -LadderHalfH && s.Fpm.y < 165f)
                {
                    // Fpm is an offset from centre, tested against the ladder band with strict
                    // bounds. The marker is left out entirely once it leaves the band rather than
                    // clipped.
                    Vector2 dot = c + s.Fpm;
                    Stroke(painter, colour, 1f, pp =>
                    {
                        pp.Arc(dot, 8f, 0f, 360f);
                        pp.MoveTo(dot + new Vector2(-8f, 0f));
                        pp.LineTo(dot + new Vector2(-24f, 0f));
                        pp.MoveTo(dot + new Vector2(8f, 0f));
                        pp.LineTo(dot + new Vector2(24f, 0f));
                        pp.MoveTo(dot + new Vector2(0f, -8f));
                        pp.LineTo(dot + new Vector2(0f, -16f));
                    }, 1f);
                }
            }
            else
            {
                //  During warp the ladder is replaced by a dim ring, swept from the top by the warp progress
                //  while spooling or in warp, and otherwise six fading arcs around it.
                float spool = 0.228f;
                Stroke(painter, colour, spool, pp => pp.Arc(c, WarpRing, 0f, 360f), 1f);

                if (s.Warp == HoloWarp.Spooling || s.Warp == HoloWarp.Warp)
                {
                    // Clamped progress sweeps clockwise from −90°, which is straight up in y-down
                    // screen space: 0.25 reaches the right side and 1 closes the circle. A weight
                    // of 1.5 makes the arc thicker than the ring.
                    float charge = Mathf.Clamp01(s.WarpProgress) * 360f;
                    Stroke(painter, colour, 1f, pp => pp.Arc(c, WarpRing, -90f, -90f + charge), 1.5f);
                }
                else
                {
                    // In any other warp state the progress spins six 24° arcs at radius 84, spaced
                    // 60° apart. The progress is not clamped here, so values past 1 keep rotating
                    // them. Their alpha steps down 1, 0.87 and so on to 0.35.
                    float charge = s.WarpProgress * 360f;
                    for (int i = 0; i < 6; ++i)
                    {
                        float a0 = charge + i * 60f;
                        Stroke(painter, colour, 1f - i * 0.13f, pp =>
                        {
                            pp.Arc(c, 84f, a0, a0 + 24f);
                        }, 1f);
                    }
                }
            }
        }

        //  The plate under the prompt: its fill, a faint aura inside its edge, then its border, all taken
        //  from the plate element's resolved style.
        void Plate(Painter2D p, Vector2 c, Color colour)
        {
            // The corner radius comes only from the top-left radius, and the border only from the
            // top edge's colour and width.
            IResolvedStyle style = m_PlateStyle.resolvedStyle;
            float radius = Mathf.Max(0f, style.borderTopLeftRadius);
            // The same 800 × 112 rectangle, centred 210 px below centre, as the prompt element
            // placed in PlacePrompt.
            Vector2 min = c + new Vector2(-400f, 210f - 56f);
            Vector2 max = c + new Vector2(PlateHalfW, 210f + 56f);

            p.fillColor = style.backgroundColor;
            p.BeginPath();
            RoundRect(p, min, max, radius);
            p.Fill();

            Color aura = colour;
            // The aura is the text colour at 6% of its alpha, stroked 8 px wide on a rectangle
            // inset 4 px.
            aura.a *= 0.06f;
            p.strokeColor = aura;
            p.lineWidth = 8f;
            p.BeginPath();
            RoundRect(p, min + new Vector2(4f, 4f), max - new Vector2(4f, 4f), radius);
            p.Stroke();

            p.strokeColor = style.borderTopColor;
            // The border width is at least 1 and then doubled. The stroke is centred on the
            // rectangle's edge, so half of it overlaps the fill.
            p.lineWidth = Mathf.Max(1f, style.borderTopWidth)*2f;
            p.BeginPath();
            RoundRect(p, min, max, radius);
            p.Stroke();
        }

        static void RoundRect(Painter2D p, Vector2 min, Vector2 max, float r)
        {
            // The radius is limited to half the shorter side, so the 112 px high plate caps it at
            // 56. At or below 0.01 a plain rectangle is traced instead.
            r = Mathf.Min(r, (max.x - min.x) * 0.5f, (max.y - min.y) * 0.5f);
            if (r <= 0.01f)
            {
                p.MoveTo(min);
                p.LineTo(new Vector2(max.x, min.y));
                p.LineTo(max);
                p.LineTo(new Vector2(min.x, max.y));
                p.ClosePath();
                return;
            }
            // Traced clockwise from the top edge, with each ArcTo rounding one corner between two
            // straight runs.
            p.MoveTo(new Vector2(min.x + r, min.y));
            p.LineTo(new Vector2(max.x - r, min.y));
            p.ArcTo(new Vector2(max.x, min.y), new Vector2(max.x, min.y + r), r);
            p.LineTo(new Vector2(max.x, max.y - r));
            p.ArcTo(max, new Vector2(max.x - r, max.y), r);
            p.LineTo(new Vector2(min.x + r, max.y));
            p.ArcTo(new Vector2(min.x, max.y), new Vector2(min.x, max.y - r), r);
            p.LineTo(new Vector2(min.x, min.y + r));
            p.ArcTo(min, new Vector2(min.x + r, min.y), r);
            p.ClosePath();
        }

        //  A vertical gauge -- the full-scale bar, its ticks, and the fill growing up from the bottom in
        //  full brightness.
        static void Bar(Painter2D p, Color colour, Vector2 at, float fraction, float side)
        {
            // The 300 px bar spans 150 px above and below its anchor, matching BarHalf.
            Stroke(p, colour, Dim, pp =>
            {
                pp.MoveTo(at + new Vector2(0f, -150f));
                pp.LineTo(at + new Vector2(0f, 150f));
            }, 1f);
            // Only i = 0, 5 and 10 get a length, so ticks mark the bottom, middle and top, each 10
            // px toward side (−1 left, +1 right).
            for (int i = 0; i <= 10; ++i)
            {
                float y = 150f - 300f * i / 10f;
                float len = i % 5 == 0 ? 10f : 0f;
                if (len > 0f)
                {
                    Stroke(p, colour, Dim, pp =>
                    {
                        pp.MoveTo(at + new Vector2(0f, y));
                        pp.LineTo(at + new Vector2(side * len, y));
                    }, 1f);
                }
            }
            // The fill runs from the bottom up to 150 − 300·fraction and is skipped when nearly
            // empty. Weight Line makes it 1.6 × 1.6 = 2.56 px wide, with a 9.6 px glow.
            if (fraction > 0.001f)
            {
                Stroke(p, colour, 0.9f, pp =>
                {
                    pp.MoveTo(at + new Vector2(0f, 150f));
                    pp.LineTo(at + new Vector2(0f, 150f - 300f * fraction));
                }, Line);
            }
        }

        //  One segment of one rung, solid or in three dashes, each piece clipped to the ladder's bounds.
        static void Segment(Painter2D p, Vector2 a, Vector2 b, bool dashed, Vector2 min, Vector2 max)
        {
            // Dashed segments become three pieces, each covering 0.6/3 = 0.2 of the length and
            // starting at 0, 1/3 and 2/3. A 30 px rung half gives dashes at 0–6, 10–16 and 20–26
            // px.
            int parts = dashed ? 3 : 1;
            for (int i = 0; i < parts; ++i)
            {
                float from = (float)i / parts;
                float to = dashed ? (from + 0.6f / parts) : 1f;
                Vector2 p0 = Vector2.Lerp(a, b, from), p1 = Vector2.Lerp(a, b, to);
                if (Clip(ref p0, ref p1, min, max))
                {
                    p.MoveTo(p0);
                    p.LineTo(p1);
                }
            }
        }

        /// <summary>
        /// Liang–Barsky clipping against the box from min to max. On success it moves a and b to
        /// the visible part's ends; on failure it returns false and leaves them unchanged.
        /// </summary>
        static bool Clip(ref Vector2 a, ref Vector2 b, Vector2 min, Vector2 max)
        {
            float t0 = 0f, t1 = 1f;
            Vector2 d = b - a;
            // For each edge, q is the segment's movement toward the outside and r is the start
            // point's distance inside that edge.
            float[] q = { -d.x, d.x, -d.y, d.y };
            float[] r = { a.x - min.x, max.x - a.x, a.y - min.y, max.y - a.y };
            for (int i = 0; i < 4; ++i)
            {
                // A segment parallel to an edge is rejected only when its start lies outside that
                // edge.
                if (Mathf.Approximately(q[i], 0f))
                {
                    if (r[i] < 0f) return false;
                    continue;
                }
                float t = r[i] / q[i];
                // Edges the segment enters raise t0, and edges it leaves lower t1; the segment is
                // rejected once t0 would pass t1. Example: a = (−400, 0), b = (0, 0), min.x = −360
                // gives q = −400, r = −40, t = 0.1, so a moves to (−360, 0).
                if (q[i] < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
                else           { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            Vector2 na = a + d * t0, nb = a + d * t1;
            a = na; b = nb;
            return true;
        }

        static float EaseInOut(float t)
        {
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
        }

        //  Every geometry stroke goes through here: a wide faint glow first, then the line on top of it.
        static void Stroke(Painter2D p, Color colour, float alpha,
                           Action<Painter2D> path, float weight = 1f)
        {
            // The path callback runs twice, once for each pass, so it must only add path commands.
            // The glow's alpha is the colour's alpha × 0.07 × alpha, at 6 px times the weight; the
            // line's alpha is the colour's alpha × alpha, at 1.6 px times the weight.
            Color glow = colour;
            glow.a *= GlowAlpha * alpha;
            p.strokeColor = glow;
            p.lineWidth = Glow * weight;
            p.BeginPath();
            path(p);
            p.Stroke();

            Color line = colour;
            line.a *= alpha;
            p.strokeColor = line;
            p.lineWidth = Line * weight;
            p.BeginPath();
            path(p);
            p.Stroke();
        }
    }
}
