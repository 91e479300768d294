/*
 * Turns a UI Toolkit element into a press-and-hold confirm control. Pointer, the submit keys and
 * NavigationSubmit each set their own held flag and feed Press, Release and Cancel, which move a
 * state machine through Idle, Holding, Complete and Draining. A scheduled Tick raises progress
 * while holding, fires confirmed when it reaches 1, and animates the drain back to zero. Render
 * writes progress into the fill child's horizontal scale and into any InputHint descendant. A hold
 * stays alive while any input is still down, and a static weak table maps each element to its
 * manipulator for Of and Configure.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// A control you must hold to confirm. Lift early and it drains back out; releasing is not
    /// committing. Mouse, keyboard and controller all drive it; NavigationSubmit is swallowed so
    /// a held submit never becomes a click.
    /// <para><see cref="Configure"/> removes it when the mode is Off.</para>
    /// </summary>
    public class HoldToConfirm : Manipulator
    {
        /// <summary>
        /// SetState toggles the holding and complete classes, the mode setter and registration
        /// toggle danger, and pressed is added only while Holding on targets that also carry
        /// hv-button.
        /// </summary>
        public const string ussClassName = "hv-hold";
        public const string fillUssClassName = "hv-hold__fill";
        public const string holdingUssClassName = "hv-hold--holding";
        public const string completeUssClassName = "hv-hold--complete";
        public const string dangerUssClassName = "hv-hold--danger";
        public const string pressedUssClassName = "hv-button--pressed";

        /// <summary>
        /// Custom style property names read through MotionTokens.Seconds: hold length per mode,
        /// drain length, and the tap window that separates a tap from a real hold.
        /// </summary>
        public const string DurHoldToken = "--hv-dur-hold";
        public const string DurHoldLongToken = "--hv-dur-hold-long";
        public const string DurDrainToken = "--hv-dur-hold-drain";
        public const string DurTapToken = "--hv-dur-hold-tap";

        /// <summary>
        /// TapNudge is the peak fill of the tap feedback. Loop pitch rises linearly with progress,
        /// so progress 0.5 gives 0.9 + 0.5 × 0.35 = 1.075.
        /// </summary>
        const float TapNudge = 0.15f;
        const float LoopPitchFrom = 0.9f;
        const float LoopPitchTo = 1.25f;

        /// <summary>Swap for a fake in edit-mode tests.</summary>
        public static IHoldInput defaultInput = new InputSystemHoldInput();

        /// <summary>
        /// Weak keys mean the table does not keep a removed element alive.
        /// </summary>
        static readonly ConditionalWeakTable<VisualElement, HoldToConfirm> s_ByElement = new();
        HoldMode m_Mode;
        float m_Seconds;
        VisualElement m_Fill;
        IVisualElementScheduledItem m_Tick;

        /// <summary>
        /// m_DrainFrom is the progress snapshot taken at each state change and is the start value
        /// of the drain curve. The three timestamps come from clock.
        /// </summary>
        float m_Progress;
        float m_DrainFrom;
        double m_StateStart;
        double m_LastTick;
        double m_PressStart;
        HoldState m_State;

        /// <summary>
        /// m_PointerId is -1 whenever no pointer is held.
        /// </summary>
        bool m_PointerHeld;
        int m_PointerId = -1;
        bool m_KeyHeld;
        bool m_SubmitHeld;
        bool m_Nudging;
        UISoundLoop m_Loop;
        public IHoldInput input;
        public event System.Action confirmed;
        /// <summary>
        /// realtimeSinceStartup ignores Time.timeScale, so a hold keeps advancing while game time
        /// is paused.
        /// </summary>
        public System.Func<double> clock = () => Time.realtimeSinceStartupAsDouble;

        public HoldToConfirm(HoldMode mode = HoldMode.Short, float seconds = 0)
        {
            // None is mapped to Short so a live manipulator never has mode None. Configure treats
            // None as removal instead.
            m_Mode = mode == HoldMode.None ? HoldMode.Short : mode;
            m_Seconds = seconds;
        }

        /// <summary>Off falls back to Short.</summary>
        public HoldMode mode
        {
            get => m_Mode;
            set
            {
                m_Mode = value == HoldMode.None ? HoldMode.Short : value;
                // target is null before the manipulator is attached, so the class is applied at
                // registration instead.
                target?.EnableInClassList(dangerUssClassName, m_Mode == HoldMode.Long);
            }
        }

        public float seconds
        {
            get => m_Seconds;
            // Negative values clamp to 0, and 0 means the duration comes from the mode's token.
            set => m_Seconds = Mathf.Max(0, value);
        }

        public HoldState state => m_State;
        public float progress => m_Progress;

        /// <summary>Effective hold length: authored seconds when set, else the token for the mode.</summary>
        public float duration => m_Seconds > 0
            ? m_Seconds
            : MotionTokens.Seconds(target ?? new VisualElement(), m_Mode == HoldMode.Long ? DurHoldLongToken : DurHoldToken);

        /// <summary>The manipulator driving an element, null when none.</summary>
        public static HoldToConfirm Of(VisualElement element)
            => element != null && s_ByElement.TryGetValue(element, out var hold) ? hold : null;

        protected override void RegisterCallbacksOnTarget()
        {
            // ConditionalWeakTable.Add throws on an existing key, so the entry is removed first.
            // Registering a second manipulator on the same element replaces the mapping.
            s_ByElement.Remove(target);
            s_ByElement.Add(target, this);
            target.AddToClassList(ussClassName);
            target.EnableInClassList(dangerUssClassName, m_Mode == HoldMode.Long);

            m_Fill = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                usageHints = UsageHints.DynamicTransform,
            };
            m_Fill.AddToClassList(fillUssClassName);
            // Index 0 makes the fill the first hierarchy child, so it draws beneath the other
            // children. PickingMode.Ignore keeps it from taking pointer events.
            target.hierarchy.Insert(0, m_Fill);

            // Trickle-down handlers run before any child sees the event, which lets the
            // StopImmediatePropagation calls swallow pointer, submit and click events for the
            // whole subtree.
            target.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut, TrickleDown.NoTrickleDown);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
            target.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            target.RegisterCallback<KeyUpEvent>(OnKeyUp, TrickleDown.TrickleDown);
            target.RegisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
            target.RegisterCallback<FocusOutEvent>(OnFocusOut, TrickleDown.NoTrickleDown);
            target.RegisterCallback<DetachFromPanelEvent>(OnDetach, TrickleDown.NoTrickleDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            // Reset runs while target is still set, so the state classes are cleared and the loop
            // is stopped before detaching.
            Reset();
            s_ByElement.Remove(target);
            target.RemoveFromClassList(ussClassName);
            target.RemoveFromClassList(dangerUssClassName);
            m_Fill?.RemoveFromHierarchy();
            m_Fill = null;
            m_Tick?.Pause();
            m_Tick = null;

            target.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
            target.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            target.UnregisterCallback<KeyUpEvent>(OnKeyUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
            target.UnregisterCallback<FocusOutEvent>(OnFocusOut, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<DetachFromPanelEvent>(OnDetach, TrickleDown.NoTrickleDown);
        }

        // -- input -------------------------------------------------------

        void OnPointerDown(PointerDownEvent evt)
        {
            // Stopped before the button check, so presses with any button are swallowed, but only
            // the primary button starts a hold.
            evt.StopImmediatePropagation();
            if (evt.button != 0 || !target.enabledInHierarchy)
                return;
            m_PointerHeld = true;
            m_PointerId = evt.pointerId;
            // Capturing the pointer keeps move and up events arriving after it leaves the bounds.
            PointerCaptureHelper.CapturePointer(target, evt.pointerId);
            Press();
        }

        // Sliding off the control cancels, unless the control is a drag source.
        void OnPointerMove(PointerMoveEvent evt)
        {
            if (!m_PointerHeld || evt.pointerId != m_PointerId)
                return;
            // Leaving the bounds cancels rather than releases, so it gets neither tap feedback nor
            // a tap check. A drag source may leave without cancelling.
            if (!target.worldBound.Contains(evt.position) && DragSource.Of(target) == null)
            {
                ReleasePointer();
                Cancel();
            }
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            // Only the pointer that started the hold can end it.
            if (!m_PointerHeld || evt.pointerId != m_PointerId)
                return;
            evt.StopImmediatePropagation();
            ReleasePointer();
            Release();
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (!m_PointerHeld)
                return;
            ReleasePointer();
            Cancel();
        }

        /// <summary>
        /// Capture is already gone here, so the flags are cleared directly instead of calling
        /// ReleasePointer.
        /// </summary>
        void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            if (!m_PointerHeld)
                return;
            m_PointerHeld = false;
            m_PointerId = -1;
            Cancel();
        }

        // Our pointer press ends in a click on the same control; held length decides, not that.
        void OnClick(ClickEvent evt) => evt.StopImmediatePropagation();

        void OnSubmit(NavigationSubmitEvent evt)
        {
            // NavigationSubmit has no matching release event. Tick polls the hold input to detect
            // when it is lifted.
            evt.StopImmediatePropagation();
            if (!target.enabledInHierarchy)
                return;
            m_SubmitHeld = true;
            Press();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            if (!IsSubmitKey(evt.keyCode))
                return;
            evt.StopImmediatePropagation();
            // The m_KeyHeld guard makes repeated KeyDown events from a held key start only one
            // press.
            if (m_KeyHeld || !target.enabledInHierarchy)
                return;
            m_KeyHeld = true;
            Press();
        }

        void OnKeyUp(KeyUpEvent evt)
        {
            if (!IsSubmitKey(evt.keyCode) || !m_KeyHeld)
                return;
            evt.StopImmediatePropagation();
            m_KeyHeld = false;
            // Clearing the submit flag as well lets Release proceed now instead of waiting for
            // Tick's submit poll.
            m_SubmitHeld = false;
            Release();
        }

        // Losing focus drops keyboard/controller holds and cancels unless the pointer still holds.
        void OnFocusOut(FocusOutEvent evt)
        {
            m_KeyHeld = false;
            m_SubmitHeld = false;
            // A pointer still held keeps the hold going through focus loss.
            if (!m_PointerHeld)
                Cancel();
        }

        void OnDetach(DetachFromPanelEvent evt) => Reset();

        // -- loop audio helpers --

        bool Silent => target == null || UISound.Resolve(target, "hold_loop") == null;
        /// <summary>
        /// Any previous loop is stopped first, so at most one loop instance is referenced.
        /// </summary>
        void StartLoop() { StopLoop(0); if (!Silent) m_Loop = UISound.PlayLoop("hold_loop", LoopPitchFrom); }
        void StopLoop(float fadeSeconds) { m_Loop?.FadeOut(fadeSeconds); m_Loop = null; }
        void PlaySound(string eventName) { if (!Silent) UISound.Play(eventName, 1f); }

        static bool IsSubmitKey(KeyCode key)
            => key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.Space;

        void ReleasePointer()
        {
            // Capture is released only if this element still has it for that pointer.
            if (m_PointerId >= 0 && PointerCaptureHelper.HasPointerCapture(target, m_PointerId))
                PointerCaptureHelper.ReleasePointer(target, m_PointerId);
            m_PointerHeld = false;
            m_PointerId = -1;
        }

        bool AnyInputHeld => m_PointerHeld || m_KeyHeld || m_SubmitHeld;

        // -- the machine -------------------------------------------------

        void Press()
        {
            // A second input joining an active hold does not restart the timer. Pressing during
            // Draining resumes from the current progress, because progress is not reset here.
            if (m_State == HoldState.Complete || m_State == HoldState.Holding)
                return;
            m_PressStart = clock();
            m_Nudging = false;
            SetState(HoldState.Holding);
            StartLoop();
            StartTicking();
        }

        void Release()
        {
            // Release does nothing while any other input is still down.
            if (AnyInputHeld)
                return;
            // A completed hold drains only once every input is lifted.
            if (m_State == HoldState.Complete)
            {
                SetState(HoldState.Draining);
                StartTicking();
                return;
            }
            if (m_State != HoldState.Holding)
                return;
            StopLoop(MotionTokens.Seconds(target, "--hv-dur-instant"));
            // If the tap token were 0.2 s and the input were lifted after 0.1 s, this branch plays
            // the required cue and shakes the target. Lifting after 0.3 s plays the cancel cue
            // instead.
            if (clock() - m_PressStart < MotionTokens.Seconds(target, DurTapToken))
            {
                // Lifted inside the tap window - it never started. A thin nudge forward so the
                // player sees the mechanic exists, never anywhere near committing anything.
                m_Nudging = m_Progress < TapNudge;
                UIMotion.Shake(target);
                PlaySound("hold_required");
            }
            else
            {
                PlaySound("hold_cancel");
            }
            SetState(HoldState.Draining);
            StartTicking();
        }

        /// <summary>Drain out: focus left, menu closed, sheet scrim tapped. Changing your mind is free.</summary>
        public void Cancel()
        {
            // Cancel does nothing from Idle or Draining. From Complete it drains without a sound,
            // since Complete already stopped the loop.
            if (m_State == HoldState.Holding || m_State == HoldState.Complete)
            {
                if (m_State == HoldState.Holding)
                {
                    StopLoop(MotionTokens.Seconds(target, "--hv-dur-instant"));
                    PlaySound("hold_cancel");
                }
                m_Nudging = false;
                SetState(HoldState.Draining);
                StartTicking();
            }
        }

        /// <summary>Straight to idle and empty; leaving the panel ends the hold where it stands.</summary>
        public void Reset()
        {
            m_PointerHeld = m_KeyHeld = m_SubmitHeld = m_Nudging = false;
            m_PointerId = -1;
            m_Progress = 0f;
            StopLoop(0);
            SetState(HoldState.Idle);
            // The tick is paused but kept for reuse by StartTicking.
            m_Tick?.Pause();
            Render();
        }

        void SetState(HoldState next)
        {
            m_State = next;
            // Each transition restarts the timing, so a delta never spans two states, and it
            // snapshots progress for the drain.
            m_StateStart = clock();
            m_LastTick = m_StateStart;
            m_DrainFrom = m_Progress;
            if (target == null)
                return;
            target.EnableInClassList(holdingUssClassName, next == HoldState.Holding);
            target.EnableInClassList(completeUssClassName, next == HoldState.Complete);
            target.EnableInClassList(pressedUssClassName, next == HoldState.Holding && target.ClassListContains("hv-button"));
        }

        void StartTicking()
        {
            if (target == null)
                return;
            if (m_Tick == null)
                m_Tick = target.schedule.Execute(Tick).Every(0);
            else
                m_Tick.Resume();
        }

        public void Tick()
        {
            double now = clock();
            // Clamping keeps progress from moving backwards if the clock ever steps back.
            float delta = Mathf.Max(0, (float)(now - m_LastTick));
            m_LastTick = now;
            switch (m_State)
            {
                case HoldState.Holding:
                    // If the control becomes disabled mid-hold, every input flag is cleared and
                    // the hold is cancelled.
                    if (!target.enabledInHierarchy)
                    {
                        ReleasePointer();
                        m_KeyHeld = m_SubmitHeld = false;
                        Cancel();
                        break;
                    }
                    // The submit flag is polled only when no key is held, because KeyUp already
                    // reports the release of a key hold.
                    if (m_SubmitHeld && !m_KeyHeld && !(input ?? defaultInput).isSubmitHeld)
                    {
                        m_SubmitHeld = false;
                        Release();
                        break;
                    }
                    // For example, a 1.2 s duration and a 0.016 s delta add about 0.0133. The 0.01
                    // floor prevents division by zero when the duration resolves to 0.
                    m_Progress = Mathf.Min(1f, m_Progress + delta / Mathf.Max(0.01f, duration));
                    m_Loop?.SetPitch(Mathf.Lerp(LoopPitchFrom, LoopPitchTo, m_Progress));
                    if (m_Progress >= 1f)
                        Complete();
                    break;
                case HoldState.Complete:
                    // Complete waits here until every input is lifted and only then drains.
                    if (m_SubmitHeld && !m_KeyHeld && !(input ?? defaultInput).isSubmitHeld)
                    {
                        m_SubmitHeld = false;
                        Release();
                        break;
                    }
                    if (!AnyInputHeld)
                        Release();
                    break;
                case HoldState.Draining:
                    float span = Mathf.Max(0.01f, MotionTokens.Seconds(target, DurDrainToken));
                    float t = Mathf.Clamp01((float)((now - m_StateStart) / span));
                    if (m_Nudging)
                    {
                        // Triangle up and back down - forward to TapNudge and out.
                        float v = t < 0.5f ? t * 2f : (1f - t) * 2f;
                        m_Progress = Mathf.Lerp(0f, TapNudge, v);
                    }
                    else
                    {
                        // Cubic ease: draining from 0.6, at t = 0.5 the fill is 0.6 × (1 − 0.125)
                        // = 0.525.
                        m_Progress = m_DrainFrom * (1f - t * t * t);
                    }
                    if (t >= 1f)
                    {
                        m_Progress = 0f;
                        m_Nudging = false;
                        SetState(HoldState.Idle);
                        m_Tick?.Pause();
                    }
                    break;
                default:
                    // Idle has nothing to animate, so ticking stops.
                    m_Tick?.Pause();
                    break;
            }
            Render();
        }

        void Complete()
        {
            m_Progress = 1f;
            SetState(HoldState.Complete);
            // A hold counts as destructive in Long mode or on a target that carries the danger
            // button class.
            bool destructive = m_Mode == HoldMode.Long || target.ClassListContains("hv-button--danger");
            StopLoop(0.02f);
            PlaySound(destructive ? "hold_complete_destructive" : "hold_complete");
            UIMotion.Flash(target, destructive ? FlashKind.Danger : FlashKind.Accent);
            // State is already Complete when confirmed runs.
            confirmed?.Invoke();
        }

        void Render()
        {
            if (m_Fill != null)
                m_Fill.style.scale = m_State == HoldState.Idle && m_Progress <= 0f
                    ? new StyleScale(StyleKeyword.Null)
                    : new StyleScale(new Scale(new Vector3(m_Progress, 1f, 1f)));
            // The descendant query runs again on every Render call.
            var hint = target?.Q<InputHint>();
            if (hint != null)
                hint.holdProgress = m_Progress;
        }

        /// <summary>
        /// What a control's style setters call: take, rebuild, or drop the chrome as the style
        /// asks. Mode off removes it entirely - a filling fill with nothing listening reads as a bug.
        /// </summary>
        public static HoldToConfirm Configure(VisualElement element, HoldToConfirm current,
            HoldMode mode, float seconds, System.Action onConfirmed)
        {
            // With mode None the manipulator is detached and null is returned, so the caller must
            // store the return value.
            if (mode == HoldMode.None)
            {
                if (current != null)
                {
                    current.confirmed -= onConfirmed;
                    element.RemoveManipulator(current);
                }
                return null;
            }
            // onConfirmed is subscribed only when a manipulator is created. Later calls do not
            // resubscribe, and removal unsubscribes only the delegate passed in that call.
            if (current == null)
            {
                current = new HoldToConfirm(mode, seconds);
                current.confirmed += onConfirmed;
                element.AddManipulator(current);
            }
            // Mode and seconds are applied on every call, so an existing manipulator follows style
            // changes.
            current.mode = mode;
            current.seconds = seconds;
            return current;
        }
    }
}
