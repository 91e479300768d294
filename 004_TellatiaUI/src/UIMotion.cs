using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// The library's motion: entries and exits, modals, staggers, crossfades, glides, tweened
    /// fills and numbers, and the error/pop/flash accents. Visibility is the
    /// <c>hv-motion-hidden</c> class, which Show removes and Hide adds at once, so readers of the
    /// class see the new state straight away; the animation itself runs on the element's
    /// schedule. Under <c>hv-reduce-motion</c> on the element or an ancestor every motion snaps
    /// to its end.
    /// </summary>
    public static class UIMotion
    {
        public const string hiddenUssClassName = "hv-motion-hidden";
        public const string reduceUssClassName = "hv-reduce-motion";
        public const string quickUssClassName = "hv-motion--quick";
        public const string flashUssClassName = "hv-flash";

        // Travel of the enter and exit poses, in pixels.
        const float Travel = 24f;
        const float TravelSmall = 8f;
        // Staggered children beyond this share the last delay.
        const int StaggerLimit = 8;

        sealed class Motion
        {
            public IVisualElementScheduledItem item;
            public bool hiding;
            public Action done;
            public StyleFloat opacity;
            public StyleTranslate translate;
            public StyleScale scale;
        }

        static readonly ConditionalWeakTable<VisualElement, Motion> s_Visibility = new ConditionalWeakTable<VisualElement, Motion>();
        static readonly ConditionalWeakTable<VisualElement, IVisualElementScheduledItem> s_Moves = new ConditionalWeakTable<VisualElement, IVisualElementScheduledItem>();
        static readonly ConditionalWeakTable<VisualElement, IVisualElementScheduledItem> s_Accents = new ConditionalWeakTable<VisualElement, IVisualElementScheduledItem>();
        static readonly ConditionalWeakTable<VisualElement, IVisualElementScheduledItem> s_Numbers = new ConditionalWeakTable<VisualElement, IVisualElementScheduledItem>();

        /// <summary>True when the element or an ancestor asks for reduced motion.</summary>
        public static bool IsReduced(VisualElement element)
        {
            for (var e = element; e != null; e = e.hierarchy.parent)
                if (e.ClassListContains(reduceUssClassName)) return true;
            return false;
        }

        public static bool IsHidden(VisualElement element) => element != null && element.ClassListContains(hiddenUssClassName);

        /// <summary>True while an exit is still animating; the element is already marked hidden.</summary>
        public static bool IsHiding(VisualElement element)
            => element != null && s_Visibility.TryGetValue(element, out var motion) && motion.hiding;

        /// <summary>Un-hides the element at once and animates it in from the enter pose, after delaySeconds.</summary>
        public static void Show(VisualElement element, MotionEnter enter = MotionEnter.Fade, Action done = null, float delaySeconds = 0f)
        {
            if (element == null) return;
            var motion = Begin(element, false, done);
            element.RemoveFromClassList(hiddenUssClassName);
            var (offset, scale) = EnterPose(enter);
            var seconds = Seconds(element, element.ClassListContains(quickUssClassName) ? MotionTokens.DurFast : MotionTokens.DurBase);
            Pose(element, motion, offset, scale, 0f);
            motion.item = Tween(element, seconds, delaySeconds, t =>
            {
                var e = EaseOut(t);
                Pose(element, motion, offset * (1f - e), Mathf.LerpUnclamped(scale, 1f, e), e);
            }, () => End(element, motion), snapDetached: false);
        }

        /// <summary>Marks the element hidden at once and animates it out; done runs when the exit ends (at once if already hidden).</summary>
        public static void Hide(VisualElement element, Action done = null, MotionExit exit = MotionExit.Down)
        {
            if (element == null) return;
            if (IsHiding(element))
            {
                s_Visibility.TryGetValue(element, out var running);
                running.done += done;
                return;
            }
            if (IsHidden(element))
            {
                done?.Invoke();
                return;
            }
            var motion = Begin(element, true, done);
            element.AddToClassList(hiddenUssClassName);
            var (offset, scale) = ExitPose(exit);
            var seconds = Seconds(element, element.ClassListContains(quickUssClassName) ? MotionTokens.DurFast : MotionTokens.DurExit);
            motion.item = Tween(element, seconds, 0f, t =>
            {
                var e = EaseIn(t);
                Pose(element, motion, offset * e, Mathf.LerpUnclamped(1f, scale, e), 1f - e);
            }, () => End(element, motion), snapDetached: true);
        }

        public static void ShowModal(VisualElement scrim, VisualElement modal)
        {
            Show(scrim, MotionEnter.Fade);
            Show(modal, MotionEnter.Scale);
            UISound.PlayFor(modal ?? scrim, UISoundEvent.ModalOpen);
        }

        public static void HideModal(VisualElement scrim, VisualElement modal)
        {
            Hide(modal, null, MotionExit.Fade);
            Hide(scrim, null, MotionExit.Fade);
            UISound.PlayFor(modal ?? scrim, UISoundEvent.ModalClose);
        }

        /// <summary>Enters the shown children one after another, a stagger token apart.</summary>
        public static void Stagger(VisualElement container, MotionEnter enter = MotionEnter.Up, int limit = StaggerLimit)
        {
            if (container == null) return;
            var step = MotionTokens.Seconds(container, MotionTokens.DurStagger);
            var i = 0;
            foreach (var child in container.Children())
            {
                if (IsHidden(child)) continue;
                Show(child, enter, null, step * Math.Min(i++, Math.Max(0, limit - 1)));
            }
        }

        /// <summary>Swaps two views: leaving (may be null) exits in the direction of travel while entering comes in.</summary>
        public static void Crossfade(VisualElement leaving, VisualElement entering, int direction, string leavingClass = null)
        {
            if (leaving != null && leaving != entering)
            {
                if (leavingClass != null) leaving.AddToClassList(leavingClass);
                Hide(leaving, () =>
                {
                    if (leavingClass != null) leaving.RemoveFromClassList(leavingClass);
                }, direction >= 0 ? MotionExit.Next : MotionExit.Previous);
            }
            Show(entering, direction >= 0 ? MotionEnter.Next : MotionEnter.Previous);
        }

        /// <summary>Sets the element's translate and scale, gliding there from where it is when animate is set.</summary>
        public static void MoveTo(VisualElement element, Vector2 translate, Vector2 scale, bool animate)
        {
            if (element == null) return;
            if (s_Moves.TryGetValue(element, out var running)) running.Pause();
            s_Moves.Remove(element);
            var fromT = Translation(element.style.translate);
            var fromS = element.style.scale.keyword == StyleKeyword.Null ? Vector2.one : (Vector2)element.style.scale.value.value;
            void Place(float e)
            {
                var t = Vector2.LerpUnclamped(fromT, translate, e);
                element.style.translate = new Translate(t.x, t.y);
                element.style.scale = new Scale(Vector2.LerpUnclamped(fromS, scale, e));
            }
            if (!animate)
            {
                Place(1f);
                return;
            }
            var item = Tween(element, Seconds(element, MotionTokens.DurBase), 0f, t => Place(EaseOut(t)), () => s_Moves.Remove(element), snapDetached: true);
            if (item != null) s_Moves.Add(element, item);
        }

        /// <summary>Runs the bar's shown value to target; the scheduled item stays in bar.tween so a snap can cancel it.</summary>
        public static void TweenFill(StatBar bar, float target)
        {
            if (bar == null) return;
            bar.tween?.Pause();
            bar.tween = null;
            var from = bar.displayedValue;
            bar.BeginTween(target);
            IVisualElementScheduledItem item = null;
            item = Tween(bar, Seconds(bar, MotionTokens.DurSlow), 0f,
                t => bar.Display(Mathf.LerpUnclamped(from, target, EaseOut(t))),
                () =>
                {
                    if (bar.tween == item) bar.tween = null;
                }, snapDetached: true);
            bar.tween = item;
        }

        /// <summary>Counts a label from one number to another; it ends on format(to). A null format prints whole numbers.</summary>
        public static void TweenNumber(Label label, float from, float to, Func<float, string> format)
        {
            if (label == null) return;
            format ??= v => Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
            if (s_Numbers.TryGetValue(label, out var running)) running.Pause();
            s_Numbers.Remove(label);
            var item = Tween(label, Seconds(label, MotionTokens.DurSlow), 0f,
                t => label.text = format(t >= 1f ? to : Mathf.LerpUnclamped(from, to, EaseOut(t))),
                () => s_Numbers.Remove(label), snapDetached: true);
            if (item != null) s_Numbers.Add(label, item);
        }

        /// <summary>A refusal: the element shakes and flashes, with the error cue.</summary>
        public static void Error(VisualElement element)
        {
            if (element == null) return;
            Shake(element);
            Flash(element, FlashKind.Danger);
            UISound.PlayFor(element, UISoundEvent.Error);
        }

        /// <summary>A short horizontal shake that settles back where it started.</summary>
        public static void Shake(VisualElement element)
        {
            if (element == null) return;
            var amplitude = MotionTokens.Number(element, MotionTokens.Shake);
            Accent(element, Seconds(element, MotionTokens.DurShake), t =>
            {
                var x = t >= 1f ? 0f : amplitude * Mathf.Sin(t * Mathf.PI * 6f) * (1f - t);
                element.style.translate = new Translate(x, 0f);
            }, () => element.style.translate = StyleKeyword.Null);
        }

        /// <summary>Grows the element back to full size from the pop-from scale.</summary>
        public static void Pop(VisualElement element)
        {
            if (element == null) return;
            var from = MotionTokens.Number(element, MotionTokens.PopFrom);
            Accent(element, Seconds(element, MotionTokens.DurBase), t =>
                element.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(from, 1f, EaseOut(t))),
                () => element.style.scale = StyleKeyword.Null);
        }

        /// <summary>Marks the element with hv-flash and hv-flash--KIND for a moment.</summary>
        public static void Flash(VisualElement element, FlashKind kind)
        {
            if (element == null) return;
            var kindClass = flashUssClassName + "--" + kind.ToString().ToLowerInvariant();
            element.AddToClassList(flashUssClassName);
            element.AddToClassList(kindClass);
            Tween(element, Seconds(element, MotionTokens.DurSlow), 0f, _ => { }, () =>
            {
                element.RemoveFromClassList(flashUssClassName);
                element.RemoveFromClassList(kindClass);
            }, snapDetached: true, ignoreReduced: true);
        }

        /// <summary>A new item: it pops in with an accent flash and the item-added cue.</summary>
        public static void ItemAdded(VisualElement element)
        {
            if (element == null) return;
            Pop(element);
            Flash(element, FlashKind.Accent);
            UISound.PlayFor(element, UISoundEvent.ItemAdded);
        }

        // ----- machinery -----

        static Motion Begin(VisualElement element, bool hiding, Action done)
        {
            if (s_Visibility.TryGetValue(element, out var previous))
            {
                // A motion cut short keeps its resting style but drops its done callback.
                previous.item?.Pause();
                Restore(element, previous);
                s_Visibility.Remove(element);
            }
            var motion = new Motion
            {
                hiding = hiding,
                done = done,
                opacity = element.style.opacity,
                translate = element.style.translate,
                scale = element.style.scale,
            };
            s_Visibility.Add(element, motion);
            return motion;
        }

        static void End(VisualElement element, Motion motion)
        {
            if (s_Visibility.TryGetValue(element, out var current) && current == motion) s_Visibility.Remove(element);
            Restore(element, motion);
            motion.done?.Invoke();
        }

        static void Restore(VisualElement element, Motion motion)
        {
            element.style.opacity = motion.opacity;
            element.style.translate = motion.translate;
            element.style.scale = motion.scale;
        }

        static void Pose(VisualElement element, Motion motion, Vector2 offset, float scale, float opacity)
        {
            var at = Translation(motion.translate) + offset;
            element.style.translate = new Translate(at.x, at.y);
            var rest = motion.scale.keyword == StyleKeyword.Null ? Vector2.one : (Vector2)motion.scale.value.value;
            element.style.scale = new Scale(rest * scale);
            element.style.opacity = (motion.opacity.keyword == StyleKeyword.Null ? 1f : motion.opacity.value) * opacity;
        }

        static Vector2 Translation(StyleTranslate translate)
            => translate.keyword == StyleKeyword.Null ? Vector2.zero : new Vector2(translate.value.x.value, translate.value.y.value);

        static (Vector2 offset, float scale) EnterPose(MotionEnter enter) => enter switch
        {
            MotionEnter.Up => (new Vector2(0f, Travel), 1f),
            MotionEnter.UpSmall => (new Vector2(0f, TravelSmall), 1f),
            MotionEnter.Scale => (Vector2.zero, 0.9f),
            MotionEnter.FromRight => (new Vector2(Travel, 0f), 1f),
            MotionEnter.Next => (new Vector2(Travel, 0f), 1f),
            MotionEnter.Previous => (new Vector2(-Travel, 0f), 1f),
            _ => (Vector2.zero, 1f),
        };

        static (Vector2 offset, float scale) ExitPose(MotionExit exit) => exit switch
        {
            MotionExit.Down => (new Vector2(0f, Travel), 1f),
            MotionExit.ToRight => (new Vector2(Travel, 0f), 1f),
            MotionExit.Next => (new Vector2(-Travel, 0f), 1f),
            MotionExit.Previous => (new Vector2(Travel, 0f), 1f),
            _ => (Vector2.zero, 1f),
        };

        static float Seconds(VisualElement element, string token) => IsReduced(element) ? 0f : MotionTokens.Seconds(element, token);

        static void Accent(VisualElement element, float seconds, Action<float> step, Action done)
        {
            if (s_Accents.TryGetValue(element, out var running)) running.Pause();
            s_Accents.Remove(element);
            var item = Tween(element, seconds, 0f, step, () =>
            {
                s_Accents.Remove(element);
                done();
            }, snapDetached: true);
            if (item != null) s_Accents.Add(element, item);
        }

        /// <summary>
        /// Calls step with t from 0 to 1 over seconds, after delaySeconds, on the element's schedule
        /// (panel time), then done. Reduced motion, or a detached element when asked, ends at once.
        /// </summary>
        static IVisualElementScheduledItem Tween(VisualElement element, float seconds, float delaySeconds, Action<float> step, Action done,
            bool snapDetached, bool ignoreReduced = false)
        {
            if ((!ignoreReduced && IsReduced(element)) || (seconds <= 0f && delaySeconds <= 0f) || (snapDetached && element.panel == null))
            {
                step(1f);
                done?.Invoke();
                return null;
            }
            double start = double.NaN;
            IVisualElementScheduledItem item = null;
            item = element.schedule.Execute(timer =>
            {
                if (double.IsNaN(start)) start = timer.now / 1000.0 + delaySeconds;
                var elapsed = timer.now / 1000.0 - start;
                if (elapsed < 0) return;
                var t = seconds <= 0f ? 1f : Mathf.Clamp01((float)(elapsed / seconds));
                step(t);
                if (t < 1f) return;
                item.Pause();
                done?.Invoke();
            }).Every(0);
            return item;
        }

        static float EaseOut(float t)
        {
            var inv = 1f - t;
            return 1f - inv * inv * inv;
        }

        static float EaseIn(float t) => t * t * t;
    }
}
