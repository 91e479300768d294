using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Drag and drop for one panel tree: pointer drags, keyboard/gamepad carries and hotkey quick
    /// transfers from <see cref="DragSource"/>s onto <see cref="DropTarget"/>s, with a per-tree source
    /// selection, hover highlight and tag, tab dwell, auto-scroll, and animated landings or returns.
    /// One controller per root, created by <see cref="Attach"/> and found again with <see cref="Of"/>.
    /// Cancel is Escape, the right mouse button during a pointer drag, or a lost pointer capture; a
    /// cancelled item flies back to its origin.
    /// </summary>
    public sealed class DragDropController
    {
        public const string layerUssClassName = "hv-drag-layer";
        public const string activeUssClassName = "hv-dragging";
        public const string tagUssClassName = "hv-drag-tag";
        public const string tagValidUssClassName = "hv-drag-tag--valid";
        public const string tagInvalidUssClassName = "hv-drag-tag--invalid";
        public const string highlightUssClassName = "hv-drop-highlight";
        public const string highlightValidUssClassName = "hv-drop-highlight--valid";
        public const string highlightInvalidUssClassName = "hv-drop-highlight--invalid";
        public const string dwellUssClassName = "hv-drag-dwell";
        public const string blockUssClassName = "hv-drop-block";

        // Token names.
        public const string ThresholdToken = "--hv-drag-threshold";
        public const string DwellToken = "--hv-drag-dwell";
        public const string LiftToken = "--hv-drag-lift-scale";
        public const string ScrollEdgeToken = "--hv-drag-scroll-edge";
        public const string ScrollSpeedToken = "--hv-drag-scroll-speed";
        public const string TagGapToken = "--hv-drag-tag-gap";
        public const string CarryOffsetToken = "--hv-drag-carry-offset";

        // A detached-then-reattached root (panel hop, level load) must not fire one enormous tick.
        const float MaxStep = 0.1f;

        static readonly ConditionalWeakTable<VisualElement, DragDropController> s_ByRoot = new ConditionalWeakTable<VisualElement, DragDropController>();

        readonly VisualElement m_Root;

        VisualElement m_Layer;
        Label m_Tag;
        DragState m_State;
        DragPayload m_Payload;
        DragGhost m_Ghost;

        Vector2 m_GhostPos;          // layer space
        float m_GhostScale = 1f;
        double m_LiftStart;
        bool m_Silent;

        // Pointer pickup.
        int m_PointerId = -1;
        Vector2 m_PressPos;
        Vector2 m_PointerPos;
        Vector2 m_GrabOffset;        // world units, ghost-space grab point
        DragSource m_PendingSource;
        EventModifiers m_EventModifiers;

        // Keyboard carry.
        VisualElement m_CarryAnchor;
        Vector2 m_CarryFrom;
        Vector2 m_CarryTo;
        double m_CarryMoveStart;

        // Hover.
        DropTarget m_HoverTarget;
        DropResult m_HoverResult;
        bool m_Evaluated;
        DragAmount m_EvaluatedAmount;
        VisualElement m_Highlight;

        // Dwell.
        VisualElement m_DwellTab;
        IDragDwellHost m_DwellBar;
        int m_DwellIndex;
        double m_DwellStart;
        bool m_DwellFired;

        // Flights — every motion runs to done or is cut at once.
        readonly List<Flight> m_Flights = new List<Flight>();

        // Source selection: a plain click replaces it with the clicked source, ctrl/cmd toggles one
        // member, shift extends a range from the anchor — all within one container's sources.
        readonly List<DragSource> m_Selection = new List<DragSource>();
        DragSource m_Anchor;
        DragSource m_HoverSource;

#if ENABLE_INPUT_SYSTEM
        UnityEngine.InputSystem.InputAction m_TransferAction;
        UnityEngine.InputSystem.InputAction m_HalfAction;
        UnityEngine.InputSystem.InputAction m_OneAction;
#endif
        IVisualElementScheduledItem m_Tick;
        double m_LastTick;

        /// <summary>Where a quick transfer from a source goes, or null when it has nowhere to go.</summary>
        public Func<DragSource, DropTarget> quickTransferTarget;

        /// <summary>A drag or carry began with this payload.</summary>
        public event Action<DragPayload> started;
        /// <summary>The drop landed and was applied — fires once the target's drop has run.</summary>
        public event Action<DragPayload, DropTarget, DropResult> dropped;
        /// <summary>The item went back to its origin.</summary>
        public event Action<DragPayload> cancelled;
        /// <summary>A quick transfer onto a Reject target was refused.</summary>
        public event Action<DragPayload, DropTarget, DropResult> quickTransferRejected;
        /// <summary>
        /// The controller's source selection changed — a plain click replaced it, a ctrl/shift click
        /// adjusted it, or it was cleared. Fires with whatever <see cref="selection"/> holds once edited.
        /// </summary>
        public event Action selectionChanged;

        /// <summary>
        /// What the current modifier state is. Pulled every frame during a drag, never cached at
        /// pickup; injectable for tests.
        /// </summary>
        public Func<EventModifiers?> pollModifiers = PollKeyboard;

        /// <summary>Clock the tick runs against, in real time. Injectable for tests.</summary>
        public Func<double> clock = () => Time.realtimeSinceStartupAsDouble;

        private DragDropController(VisualElement root)
        {
            m_Root = root;

            root.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut, TrickleDown.NoTrickleDown);
            // Hover memory for the keyboard quick-transfer path.
            root.RegisterCallback<PointerLeaveEvent>(_ => m_HoverSource = null, TrickleDown.NoTrickleDown);
            root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
            root.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);

            root.RegisterCallback<AttachToPanelEvent>(_ => EnableInput(), TrickleDown.NoTrickleDown);
            root.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                Abort();
                DisableInput();
            }, TrickleDown.NoTrickleDown);

            if (root.panel != null) EnableInput();
        }

        /// <summary>Install the drag controller on a panel tree; later calls return the existing one.</summary>
        public static DragDropController Attach(VisualElement root)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (s_ByRoot.TryGetValue(root, out var existing)) return existing;
            var controller = new DragDropController(root);
            s_ByRoot.Add(root, controller);
            return controller;
        }

        /// <summary>The controller owning element's tree, or null.</summary>
        public static DragDropController Of(VisualElement element)
        {
            for (var e = element; e != null; e = e.hierarchy.parent)
                if (s_ByRoot.TryGetValue(e, out var controller)) return controller;
            return null;
        }

        public VisualElement root => m_Root;
        public DragState state => m_State;
        public DragPayload payload => m_Payload;
        public DropTarget hoverTarget => m_HoverTarget;
        public DropResult hoverResult => m_HoverResult;
        public DragGhost ghost => m_Ghost;
        public int flightCount => m_Flights.Count;

        /// <summary>Currently visible tag text, or null.</summary>
        public string tagText => m_Tag != null && m_Tag.style.display != DisplayStyle.None
            ? m_Tag.text
            : null;

        /// <summary>
        /// The controller's current selection. Entries whose element left the panel tree are dropped
        /// here, so a detached source never lingers as a selection.
        /// </summary>
        public IReadOnlyList<DragSource> selection
        {
            get
            {
                PruneSelection();
                return m_Selection;
            }
        }

        // ----- Input -----------------------------------------------------------------------------

        void OnPointerDown(PointerDownEvent evt)
        {
            if (m_State == DragState.Dragging)
            {
                // A stray press mid-drag keeps the drag — except a second button, which cancels.
                if (evt.button != (int)MouseButton.LeftMouse) Cancel();
                evt.StopImmediatePropagation();
                return;
            }
            if (m_State == DragState.Carrying) // a carry clicked anywhere cancels first
                Cancel();

            m_State = DragState.Idle;
            m_PendingSource = null;

            if (evt.button != (int)MouseButton.LeftMouse) return;

            var source = DragSource.FindFrom(evt.target as VisualElement);
            if (source == null || source.element == null || !source.element.enabledInHierarchy) return;

            m_State = DragState.Pending;
            m_PendingSource = source;
            m_PointerId = evt.pointerId;
            m_PressPos = evt.position;
            m_EventModifiers = evt.modifiers;
        }

        // True for an event whose target is a source element below the root.
        bool FromSource(EventBase evt)
        {
            var target = evt.target as VisualElement;
            return target != null && target != m_Root && DragSource.FindFrom(target) != null;
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            // The source remembered for keyboard quick-transfer follows the pointer.
            if (m_State == DragState.Idle)
            {
                m_HoverSource = DragSource.FindFrom(evt.target as VisualElement);
                return;
            }

            if (!FromSource(evt))
            {
                HandlePointerMove(evt);
            }
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!FromSource(evt)) HandlePointerUp(evt);
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (!FromSource(evt)) HandlePointerCancel(evt);
        }

        internal void HandlePointerMove(PointerMoveEvent evt)
        {
            // The source remembered for keyboard quick-transfer follows the pointer.
            if (m_State == DragState.Idle)
            {
                m_HoverSource = DragSource.FindFrom(evt.target as VisualElement);
                return;
            }

            if (evt.pointerId != m_PointerId) return;
            m_EventModifiers = evt.modifiers;

            if (m_State == DragState.Pending)
            {
                if ((evt.pressedButtons & 1) == 0)
                {
                    ResetPending();
                    return;
                }
                var threshold = MotionTokens.Number(m_Root, ThresholdToken);
                if ((evt.position - (Vector3)m_PressPos).magnitude < threshold) return;

                // A completed hold suppresses the drag.
                var hold = HoldToConfirm.Of(m_PendingSource.element);
                if (hold != null && hold.state == HoldState.Complete)
                {
                    ResetPending();
                    return;
                }
                BeginPointerDrag(evt.position);
                evt.StopPropagation();
                return;
            }

            if (m_State == DragState.Dragging)
            {
                m_PointerPos = evt.position;
                if ((evt.pressedButtons & 1) == 0)
                {
                    Release();
                    return;
                }
                UpdateDrag();
                evt.StopPropagation();
            }
        }

        internal void HandlePointerUp(PointerUpEvent evt)
        {
            if (evt.pointerId != m_PointerId) return;

            if (m_State == DragState.Pending)
            {
                // A release before the threshold is a click.
                var source = m_PendingSource;
                var hold = HoldToConfirm.Of(source.element);
                var holdBeat = hold != null && hold.state == HoldState.Complete;
                ResetPending();
                // A completed hold already ended this press: there is nothing to select.
                if (!holdBeat && evt.button == (int)MouseButton.LeftMouse) Click(source, evt.modifiers);
                return;
            }

            if (m_State == DragState.Dragging && evt.button == (int)MouseButton.LeftMouse)
            {
                m_PointerPos = evt.position;
                m_EventModifiers = evt.modifiers;
                Release();
                evt.StopImmediatePropagation();
            }
        }

        internal void HandlePointerCancel(PointerCancelEvent evt)
        {
            if (evt.pointerId != m_PointerId) return;
            if (m_State == DragState.Pending) ResetPending();
            else if (m_State == DragState.Dragging) Cancel();
        }

        void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            // Only a capture we hold.
            if (m_State == DragState.Dragging && evt.target == m_Root) Cancel();
        }

        void ResetPending()
        {
            m_State = DragState.Idle;
            m_PendingSource = null;
            m_PointerId = -1;
        }

        void BeginPointerDrag(Vector2 pointer)
        {
            var grabbed = m_PendingSource;
            m_PendingSource = null;

            var payload = CreatePayload(DragMode.Pointer, DragAmounts.FromModifiers(CurrentModifiers()), grabbed);

            var bound = grabbed.element.worldBound;
            m_GrabOffset = grabbed.ghostSize.HasValue ? grabbed.ghostSize.Value * 0.5f : (m_PressPos - bound.position);
            m_PointerPos = pointer;

            PointerCaptureHelper.CapturePointer(m_Root, m_PointerId);
            Begin(payload, grabbed, DragState.Dragging);
            UpdateDrag();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Escape:
                    if (m_State == DragState.Dragging || m_State == DragState.Carrying)
                    {
                        Cancel();
                        evt.StopImmediatePropagation();
                    }
                    else if (m_Selection.Count > 0)
                    {
                        ClearSelection();
                        evt.StopPropagation();
                    }
                    return;

                case KeyCode.A when m_State == DragState.Idle && evt.actionKey:
                    // ctrl+A selects every source in the container of the focused, hovered or anchor source.
                    var around = FocusedSource() ?? m_HoverSource ?? m_Anchor;
                    if (around != null && around.element?.panel != null)
                    {
                        SelectAll(around);
                        evt.StopPropagation();
                    }
                    return;

                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    if (m_State == DragState.Carrying) ToggleCarryAmount(DragAmount.Half);
                    else if (m_State == DragState.Dragging)
                    {
                        m_EventModifiers = evt.modifiers | EventModifiers.Shift;
                        RefreshAmount();
                    }
                    return;

                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                case KeyCode.LeftCommand:
                case KeyCode.RightCommand:
                    if (m_State == DragState.Carrying) ToggleCarryAmount(DragAmount.One);
                    else if (m_State == DragState.Dragging)
                    {
                        m_EventModifiers = evt.modifiers | EventModifiers.Control;
                        RefreshAmount();
                    }
                    return;
            }
        }
        void OnSubmit(NavigationSubmitEvent evt)
        {
            if (m_State == DragState.Carrying)
            {
                Place();
                evt.StopImmediatePropagation();
                return;
            }
            if (m_State != DragState.Idle) return;

            var source = DragSource.FindFrom(evt.target as VisualElement);
            if (source == null || source.element == null || !source.element.enabledInHierarchy) return;

            PickUp(source, DragAmounts.FromModifiers(evt.modifiers));
            evt.StopImmediatePropagation();
        }

        void OnNavigationCancel(NavigationCancelEvent evt)
        {
            if (m_State != DragState.Carrying) return;
            Cancel();
            evt.StopImmediatePropagation();
        }

        void OnFocusIn(FocusInEvent evt)
        {
            if (m_State != DragState.Carrying) return;
            if (evt.target is not VisualElement target) return;
            m_CarryAnchor = target;
            MoveCarryGhost();
            UpdateHover(target);
        }

        // ----- Carry entry points ----------------------------------------------------------------

        /// <summary>Pick a source up without a pointer.</summary>
        public bool PickUp(DragSource source, DragAmount amount = DragAmount.All)
        {
            if (m_State == DragState.Pending) ResetPending();
            if (m_State != DragState.Idle || source?.element?.panel == null) return false;

            var payload = CreatePayload(DragMode.PickUp, amount, source);
            m_CarryAnchor = source.element;
            Begin(payload, source, DragState.Carrying);
            MoveCarryGhost();
            UpdateHover(m_CarryAnchor);
            PlaceGhost(clock());
            return true;
        }

        /// <summary>Drop the carried item at the current anchor.</summary>
        public void Place()
        {
            if (m_State != DragState.Carrying) return;
            UpdateHover(m_CarryAnchor);
            Release();
        }

        void ToggleCarryAmount(DragAmount amount)
        {
            if (m_Payload == null) return;
            SetAmount(m_Payload.amount == amount ? DragAmount.All : amount);
        }

        /// <summary>
        /// With nothing held, moves a source straight to the target <see cref="quickTransferTarget"/>
        /// names for it — instant, with only the landing animation. A rejecting target shakes the
        /// source and raises <see cref="quickTransferRejected"/>.
        /// </summary>
        public bool QuickTransfer(DragSource source, DragAmount amount = DragAmount.All)
        {
            if (m_State != DragState.Idle || source?.element?.panel == null || quickTransferTarget == null) return false;

            var target = quickTransferTarget(source);
            if (target == null) return false;

            var payload = CreatePayload(DragMode.QuickTransfer, amount, source);
            var result = target.Evaluate(payload);
            if (!result.accepts)
            {
                // Reject bounces with the invalid cue; other verdicts stay silent non-drops.
                if (result.verdict == DropVerdict.Reject)
                {
                    if (UISound.Resolve(source.element, "drag_invalid") != null) UISound.Play("drag_invalid");
                    UIMotion.Shake(source.element);
                    quickTransferRejected?.Invoke(payload, target, result);
                }
                return false;
            }

            var silent = UISound.Resolve(source.element, "drag_drop") == null;

            var carry = BuildGhost(payload);
            EnsureLayer();
            m_Layer.Add(carry);
            var bound = source.element.worldBound;
            carry.Apply(ToLayer(bound.position), 1f, 1f);

            SetDimmed(payload, true);
            var landing = SafeDrop(target, payload, result);
            dropped?.Invoke(payload, target, result);
            FlyInto(carry, payload, target, landing, silent);
            return true;
        }

        // ----- Hotkeys ---------------------------------------------------------------------------

        void EnableInput()
        {
#if ENABLE_INPUT_SYSTEM
            if (!Application.isPlaying || m_TransferAction != null) return;

            m_TransferAction = new UnityEngine.InputSystem.InputAction(name: "Drag transfer",
                type: UnityEngine.InputSystem.InputActionType.Button, binding: "<Keyboard>/t");
            m_HalfAction = new UnityEngine.InputSystem.InputAction(name: "Drag half",
                type: UnityEngine.InputSystem.InputActionType.Button, binding: "<Gamepad>/buttonWest");
            m_OneAction = new UnityEngine.InputSystem.InputAction(name: "Drag one",
                type: UnityEngine.InputSystem.InputActionType.Button, binding: "<Gamepad>/buttonNorth");

            m_TransferAction.performed += _ => OnTransferKey();
            m_HalfAction.performed += _ => OnPadAmount(DragAmount.Half);
            m_OneAction.performed += _ => OnPadAmount(DragAmount.One);

            m_TransferAction.Enable();
            m_HalfAction.Enable();
            m_OneAction.Enable();
#endif
        }

        void DisableInput()
        {
#if ENABLE_INPUT_SYSTEM
            var actions = new[] { m_TransferAction, m_HalfAction, m_OneAction };
            foreach (var action in actions)
            {
                if (action == null) continue;
                action.Disable();
                action.Dispose();
            }
            m_TransferAction = m_HalfAction = m_OneAction = null;
#endif
        }

        void OnTransferKey()
        {
            if (m_Root.panel == null) return;
            // Text-field focus suppresses the hotkey.
            if (IsTyping(m_Root)) return;
            // The item under the pointer, falling back to the focused source.
            var source = (m_HoverSource != null && m_HoverSource.element?.panel != null) ? m_HoverSource : FocusedSource();
            if (source == null) return;

            var modifiers = PollKeyboard() ?? EventModifiers.None;
            QuickTransfer(source, DragAmounts.FromModifiers(modifiers));
        }

        void OnPadAmount(DragAmount amount)
        {
            if (m_Root.panel == null) return;
            if (m_State == DragState.Carrying)
            {
                ToggleCarryAmount(amount);
                return;
            }
            var source = FocusedSource();
            if (m_State == DragState.Idle && source != null) PickUp(source, amount);
        }

        /// <summary>
        /// True while the panel's keyboard focus sits in a TextField — the hotkeys are suppressed then.
        /// </summary>
        public static bool IsTyping(VisualElement element)
        {
            for (var e = element?.panel?.focusController?.focusedElement as VisualElement; e != null; e = e.hierarchy.parent)
                if (e is TextField) return true;
            return false;
        }

        DragSource FocusedSource()
        {
            var focused = m_Root.panel?.focusController?.focusedElement as VisualElement;
            return focused != null && m_Root.Contains(focused) ? DragSource.FindFrom(focused) : null;
        }

        static EventModifiers? PollKeyboard()
        {
            if (!Application.isPlaying) return null;
#if ENABLE_INPUT_SYSTEM
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return null;
            var modifiers = EventModifiers.None;
            if (keyboard.shiftKey.isPressed) modifiers |= EventModifiers.Shift;
            if (keyboard.ctrlKey.isPressed) modifiers |= EventModifiers.Control;
            if (keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed) modifiers |= EventModifiers.Command;
            return modifiers;
#else
            return null;
#endif
        }

        EventModifiers CurrentModifiers() => pollModifiers?.Invoke() ?? m_EventModifiers;

        // ----- Source selection (per panel tree) --------------------------------------------------

        void Click(DragSource source, EventModifiers modifiers)
        {
            PruneSelection();

            // A click in a different container than the live selection's is a fresh selection there.
            var container = ContainerElement(source);
            if (m_Selection.Count > 0 && ContainerElement(m_Selection[0]) != container)
                ClearSelection(notify: false);

            if ((modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0)
            {
                // ctrl/cmd+click toggles one member.
                if (source.selected) Deselect(source);
                else AddToSelection(source);
                m_Anchor = source;
            }
            else if ((modifiers & EventModifiers.Shift) != 0 && m_Anchor != null &&
                m_Anchor.element?.panel != null && ContainerElement(m_Anchor) == container)
            {
                SelectRange(m_Anchor, source);
            }
            else
            {
                SelectOnly(source);
                m_Anchor = source;
            }
            selectionChanged?.Invoke();
        }

        /// <summary>Replace the selection with sources. Notifies once.</summary>
        public void Select(IEnumerable<DragSource> sources)
        {
            ClearSelection(notify: false);
            foreach (var source in sources) AddToSelection(source);
            selectionChanged?.Invoke();
        }

        /// <summary>
        /// Select every enabled, displayed source under the nearest <see cref="DropTarget"/> ancestor
        /// of <paramref name="around"/>. Anchor becomes <paramref name="around"/>.
        /// </summary>
        public void SelectAll(DragSource around)
        {
            ClearSelection(notify: false);
            foreach (var source in SourcesIn(ContainerElement(around))) AddToSelection(source);
            m_Anchor = around;
            selectionChanged?.Invoke();
        }

        public void ClearSelection() => ClearSelection(notify: true);

        void ClearSelection(bool notify)
        {
            foreach (var source in m_Selection) if (source.element != null) source.selected = false;
            m_Selection.Clear();
            if (notify) selectionChanged?.Invoke();
        }

        void SelectOnly(DragSource source)
        {
            ClearSelection(notify: false);
            AddToSelection(source);
        }

        void AddToSelection(DragSource source)
        {
            if (source == null || m_Selection.Contains(source)) return;
            m_Selection.Add(source);
            source.selected = true;
        }

        void Deselect(DragSource source)
        {
            m_Selection.Remove(source);
            source.selected = false;
        }

        void SelectRange(DragSource from, DragSource to)
        {
            var grid = SourcesIn(ContainerElement(to));
            var a = grid.IndexOf(from);
            var b = grid.IndexOf(to);
            ClearSelection(notify: false);
            if (a < 0 || b < 0) { AddToSelection(to); return; } // an anchor outside the container degrades to the click
            for (var i = Mathf.Min(a, b); i <= Mathf.Max(a, b); i++) AddToSelection(grid[i]);
        }

        void PruneSelection() => m_Selection.RemoveAll(s => s.element == null || s.element.panel == null);

        // The container a source sits in is its nearest non-world DropTarget ancestor's element,
        // or the root for an uncontained source.
        VisualElement ContainerElement(DragSource source)
        {
            var target = ContainerTarget(source);
            return target == null ? m_Root : target.element;
        }

        static DropTarget ContainerTarget(DragSource source)
        {
            for (var e = source?.element?.hierarchy.parent; e != null; e = e.hierarchy.parent)
            {
                var target = DropTarget.Of(e);
                if (target != null && !target.isWorld) return target;
            }
            return null;
        }

        // Every enabled, displayed source under container, in query order.
        static List<DragSource> SourcesIn(VisualElement container)
        {
            var result = new List<DragSource>();
            container.Query<VisualElement>().ForEach(e =>
            {
                var source = DragSource.Of(e);
                if (source != null && e.enabledInHierarchy && e.resolvedStyle.display != DisplayStyle.None)
                    result.Add(source);
            });
            return result;
        }

        // ----- Drag lifecycle --------------------------------------------------------------------

        DragPayload CreatePayload(DragMode mode, DragAmount amount, DragSource grabbed)
        {
            PruneSelection();

            IEnumerable<DragSource> sources;
            if (grabbed.selected && m_Selection.Count > 1)
            {
                // The selected sources of the grab's container.
                var inSelection = SourcesIn(ContainerElement(grabbed));
                inSelection.RemoveAll(s => !m_Selection.Contains(s));
                if (!inSelection.Contains(grabbed)) inSelection.Insert(0, grabbed);
                sources = inSelection;
            }
            else
            {
                // A quick transfer never replaces the selection; every other unselected grab
                // becomes the selection.
                if (mode != DragMode.QuickTransfer && !grabbed.selected)
                {
                    SelectOnly(grabbed);
                    m_Anchor = grabbed;
                    selectionChanged?.Invoke();
                }
                sources = new[] { grabbed };
            }

            var payload = new DragPayload(mode, amount, sources, ContainerTarget(grabbed));
            payload.SetPrimary(grabbed);
            return payload;
        }

        void Begin(DragPayload payload, DragSource grabbed, DragState state)
        {
            m_Payload = payload;
            m_State = state;
            m_Silent = UISound.Resolve(grabbed.element, "drag_pickup") == null;
            m_HoverTarget = null;
            m_Evaluated = false;

            // A pickup restarts each source's hold progress.
            foreach (var entry in payload.entries)
                HoldToConfirm.Of(entry.source.element)?.Reset();

            EnsureLayer();
            m_Layer.BringToFront(); // over the last sibling
            m_Ghost = BuildGhost(payload);
            m_Layer.Add(m_Ghost);

            var bound = grabbed.element.worldBound;
            m_GhostPos = ToLayer(bound.position);
            m_GhostScale = 1f;
            m_LiftStart = clock();

            m_Ghost.Apply(m_GhostPos, 1f, 1f);
            SetDimmed(payload, true);
            m_Root.AddToClassList(activeUssClassName);

            if (!m_Silent) UISound.Play("drag_pickup");

            started?.Invoke(payload);
            StartTicking();
        }

        void UpdateDrag()
        {
            if (m_State != DragState.Dragging) return;
            RefreshAmount();
            UpdateHover(Pick(m_PointerPos));
            PlaceGhost(clock());
        }

        void RefreshAmount()
        {
            if (m_Payload == null || m_State != DragState.Dragging) return;
            SetAmount(DragAmounts.FromModifiers(CurrentModifiers()));
        }

        void SetAmount(DragAmount amount)
        {
            if (m_Payload == null || m_Payload.amount == amount) return;
            m_Payload.amount = amount;
            m_Ghost?.SetCount(m_Payload.totalCount);
            m_Evaluated = false; // the target re-evaluates for the new amount
            UpdateHover(m_State == DragState.Carrying ? m_CarryAnchor : Pick(m_PointerPos));
        }

        VisualElement Pick(Vector2 world) => m_Root.panel?.Pick(world);

        DropTarget ResolveTarget(VisualElement hovered)
        {
            if (hovered == null || (hovered != m_Root && !m_Root.Contains(hovered))) return null;
            var target = DropTarget.FindFrom(hovered);
            if (target == null || target.element == null || !target.element.enabledInHierarchy) return null;

            if (!target.isWorld) return target;

            // World: not through panels, tab bars or blocking elements above it.
            for (var e = hovered; e != null && e != target.element; e = e.hierarchy.parent)
            {
                if (e.ClassListContains("hv-panel") || e.ClassListContains("hv-tabbar")
                    || e.ClassListContains(blockUssClassName)) return null;
            }
            return target;
        }

        void UpdateHover(VisualElement hovered)
        {
            if (m_Payload == null) return;

            var target = ResolveTarget(hovered);
            if (target != m_HoverTarget)
            {
                ClearHighlight();
                m_HoverTarget = target;
                m_Evaluated = false;
            }

            if (!m_Evaluated || m_EvaluatedAmount != m_Payload.amount)
            {
                m_HoverResult = target != null ? target.Evaluate(m_Payload) : DropResult.None;
                m_Evaluated = true;
                m_EvaluatedAmount = m_Payload.amount;
                ApplyHighlight();
                ApplyTag();
            }

            UpdateDwell(hovered);
        }

        void ApplyHighlight()
        {
            ClearHighlight();
            if (m_HoverTarget == null || m_HoverTarget.isWorld || m_HoverResult.verdict == DropVerdict.None) return;

            m_Highlight = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Highlight.AddToClassList(highlightUssClassName);
            m_Highlight.AddToClassList(m_HoverResult.accepts ? highlightValidUssClassName : highlightInvalidUssClassName);
            m_HoverTarget.element.hierarchy.Add(m_Highlight); // never in the layer
        }

        void ClearHighlight()
        {
            m_Highlight?.RemoveFromHierarchy();
            m_Highlight = null;
        }

        void ApplyTag()
        {
            EnsureLayer();

            var text = m_HoverTarget != null ? m_HoverResult.message : null;
            var show = !string.IsNullOrEmpty(text) && m_HoverResult.verdict != DropVerdict.None;

            m_Tag.text = show ? text : string.Empty;
            m_Tag.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            m_Tag.EnableInClassList(tagValidUssClassName, show && m_HoverResult.accepts);
            m_Tag.EnableInClassList(tagInvalidUssClassName, show && !m_HoverResult.accepts);
            m_Tag.BringToFront(); // the tag is drawn over the ghost

            // Positioning follows the ghost in PlaceGhost.
        }

        void HideTag()
        {
            if (m_Tag == null) return;
            m_Tag.text = string.Empty;
            m_Tag.style.display = DisplayStyle.None;
        }

        void UpdateDwell(VisualElement hovered)
        {
            VisualElement tab = null;
            IDragDwellHost bar = null;
            var index = -1;
            for (var e = hovered; e != null; e = e.hierarchy.parent)
            {
                if (e.hierarchy.parent is IDragDwellHost host && host.TryGetDwellTab(e, out var i))
                { tab = e; bar = host; index = i; break; }
            }

            if (tab == m_DwellTab) return;
            ClearDwell();
            if (tab == null || bar.dwellSelectedIndex == index) return;

            m_DwellTab = tab;
            m_DwellBar = bar;
            m_DwellIndex = index;
            m_DwellStart = clock();
            m_DwellFired = false;
            tab.AddToClassList(dwellUssClassName);
        }

        void TickDwell(double now)
        {
            if (m_DwellTab == null || m_DwellFired) return;
            if (now - m_DwellStart < MotionTokens.Seconds(m_Root, DwellToken)) return;

            m_DwellFired = true;
            m_DwellTab.RemoveFromClassList(dwellUssClassName);
            if ((m_DwellBar as VisualElement)?.panel != null) m_DwellBar.SelectByDwell(m_DwellIndex);
        }

        void ClearDwell()
        {
            m_DwellTab?.RemoveFromClassList(dwellUssClassName);
            m_DwellTab = null;
            m_DwellBar = null;
            m_DwellFired = false;
        }

        void AutoScroll(float dt)
        {
            if (m_State != DragState.Dragging || dt <= 0f) return;
            var hit = Pick(m_PointerPos);
            for (var e = hit; e != null; e = e.hierarchy.parent)
            {
                if (e is not ScrollView scrollView) continue;

                var rect = scrollView.contentViewport.worldBound;
                var edge = MotionTokens.Number(m_Root, ScrollEdgeToken);
                var speed = MotionTokens.Number(m_Root, ScrollSpeedToken);
                var y = m_PointerPos.y;
                float direction = 0f;
                if (y < rect.yMin + edge) direction = -Mathf.Clamp01(1f - (y - rect.yMin) / edge);
                else if (y > rect.yMax - edge) direction = Mathf.Clamp01(1f - (rect.yMax - y) / edge);

                var max = scrollView.verticalScroller.highValue;
                var canScroll = direction < 0f ? scrollView.scrollOffset.y > 0.5f
                    : direction > 0f && scrollView.scrollOffset.y < max - 0.5f;
                if (Mathf.Approximately(direction, 0f) || !canScroll) continue; // an inert inner ScrollView yields to the next ancestor

                var displacement = direction * speed * dt;
                var smooth = SmoothScroller.SmoothScrollerOf(scrollView);
                if (smooth != null) smooth.ScrollTo(smooth.targetOffset + new Vector2(0f, displacement), animate: true);
                else scrollView.scrollOffset += new Vector2(0f, displacement);
                return;
            }
        }

        // ----- Ghost motion ----------------------------------------------------------------------

        void MoveCarryGhost()
        {
            if (m_CarryAnchor == null || m_Ghost == null) return;
            var offset = MotionTokens.Number(m_Root, CarryOffsetToken);
            var bound = m_CarryAnchor.worldBound;
            m_CarryFrom = m_GhostPos;
            m_CarryTo = ToLayer(bound.position) + new Vector2(offset, -offset);
            m_CarryMoveStart = clock();
        }

        void PlaceGhost(double now)
        {
            if (m_Ghost == null) return;

            var lift = Duration("--hv-dur-fast");
            var liftScale = MotionTokens.Number(m_Root, LiftToken);
            var lifted = lift <= 0f ? 1f : Mathf.Clamp01((float)((now - m_LiftStart) / lift));
            m_GhostScale = Mathf.LerpUnclamped(1f, liftScale, EaseOut(lifted));

            if (m_State == DragState.Dragging)
            {
                m_GhostPos = ToLayer(m_PointerPos - m_GrabOffset);
            }
            else if (m_State == DragState.Carrying)
            {
                if (m_CarryAnchor != null && m_CarryAnchor.panel != null)
                {
                    var offset = MotionTokens.Number(m_Root, CarryOffsetToken);
                    var bound = m_CarryAnchor.worldBound;
                    if (!float.IsNaN(bound.x))
                        m_CarryTo = ToLayer(bound.position) + new Vector2(offset, -offset);
                }
                var t = lift <= 0f ? 1f : Mathf.Clamp01((float)((now - m_CarryMoveStart) / lift));
                m_GhostPos = Vector2.LerpUnclamped(m_CarryFrom, m_CarryTo, EaseOut(t));
            }

            m_Ghost.Apply(m_GhostPos, m_GhostScale, 1f);
            PlaceTag();
        }

        void PlaceTag()
        {
            if (m_Tag == null || m_Ghost == null || m_Tag.style.display == DisplayStyle.None) return;
            var size = m_Ghost.size;
            var gap = MotionTokens.Number(m_Root, TagGapToken);

            var x = m_GhostPos.x + size.x * (1f - m_GhostScale) * 0.5f;
            var y = m_GhostPos.y + size.y * (1f + m_GhostScale) * 0.5f;

            // Keep the measured tag inside the layer horizontally.
            var tagWidth = m_Tag.resolvedStyle.width;
            var layerWidth = m_Layer.layout.width;
            if (!float.IsNaN(tagWidth) && !float.IsNaN(layerWidth) && layerWidth > 0f)
                x = Mathf.Clamp(x, 0f, Mathf.Max(0f, layerWidth - tagWidth));

            m_Tag.style.translate = new Translate(x, y + gap);
        }

        // ----- End states ------------------------------------------------------------------------

        void Release()
        {
            if (m_State != DragState.Dragging && m_State != DragState.Carrying) return;

            if (m_State == DragState.Dragging) UpdateHover(Pick(m_PointerPos));

            var target = m_HoverTarget;
            var result = m_HoverResult;
            var payload = m_Payload;
            var ghost = m_Ghost;
            var silent = m_Silent;
            var carried = m_State == DragState.Carrying;

            EndActive();

            if (target == null || result.verdict == DropVerdict.None)
            {
                FlyBack(ghost, payload);
                cancelled?.Invoke(payload);
                return;
            }

            if (result.verdict == DropVerdict.Reject)
            {
                if (!silent) UISound.Play("drag_invalid");
                FlyBack(ghost, payload);
                cancelled?.Invoke(payload);
                return;
            }

            // Drop first, then notify, then animate the ghost in.
            var landing = SafeDrop(target, payload, result);
            dropped?.Invoke(payload, target, result);

            if (target.isWorld)
            {
                FallAway(ghost, payload);
            }
            else
            {
                FlyInto(ghost, payload, target, landing, silent);
            }

            // A released carry moves focus to the landing element when nothing live holds focus.
            if (carried && landing != null && landing.focusable)
            {
                var current = m_Root.panel?.focusController?.focusedElement as VisualElement;
                if (current == null || current.panel == null)
                    landing.schedule.Execute(() =>
                    {
                        if (landing.panel != null) landing.Focus();
                    });
            }
        }

        public void Cancel()
        {
            if (m_State == DragState.Pending)
            {
                ResetPending();
                return;
            }
            if (m_State != DragState.Dragging && m_State != DragState.Carrying) return;

            var payload = m_Payload;
            var ghost = m_Ghost;

            EndActive();
            FlyBack(ghost, payload);
            cancelled?.Invoke(payload);
        }

        /// <summary>
        /// Panel-leave: forgets the item, cuts every flight at once, clears every marker. Idle afterwards.
        /// </summary>
        public void Abort()
        {
            var payload = m_Payload;
            var ghost = m_Ghost;
            bool wasActive = m_State == DragState.Dragging || m_State == DragState.Carrying;

            EndActive();

            m_State = DragState.Idle;
            m_PendingSource = null;
            ghost?.RemoveFromHierarchy();
            if (payload != null) SetDimmed(payload, false);

            foreach (var flight in m_Flights.ToArray())
            {
                flight.ghost.RemoveFromHierarchy();
                flight.done?.Invoke();
            }
            m_Flights.Clear();
            m_Tick?.Pause();

            if (wasActive) cancelled?.Invoke(payload);
        }

        void EndActive()
        {
            if (m_PointerId >= 0 && PointerCaptureHelper.HasPointerCapture(m_Root, m_PointerId))
                PointerCaptureHelper.ReleasePointer(m_Root, m_PointerId);
            m_PointerId = -1;

            ClearHighlight();
            HideTag();
            ClearDwell();
            m_HoverTarget = null;
            m_HoverResult = DropResult.None;
            m_Evaluated = false;

            m_State = DragState.Idle;
            m_Payload = null;
            m_Ghost = null;
            m_CarryAnchor = null;
            m_Root.RemoveFromClassList(activeUssClassName);
        }

        VisualElement SafeDrop(DropTarget target, DragPayload payload, DropResult result)
        {
            try
            {
                return target.Drop(payload, result);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        void FlyInto(DragGhost ghost, DragPayload payload, DropTarget target, VisualElement landing, bool silent)
        {
            // The landing element is re-read on every step: one that left the tree mid-flight
            // redirects to the target element itself.
            VisualElement Candidate() => landing != null && landing.panel != null ? landing : target.element;
            Rect? Destination() => FitRect(ghost, Candidate());

            if (ghost == null) return;
            StartFlight(ghost, Destination, toScale: 1f, toOpacity: 1f, Duration("--hv-dur-base"), ease: 0, () =>
            {
                SetDimmed(payload, false);
                var element = Candidate();
                if (element != null && element.panel != null)
                {
                    UIMotion.Pop(element);
                    UIMotion.Flash(element, FlashKind.Accent);
                }
                if (!silent) UISound.Play("drag_drop");
            });
        }

        void FlyBack(DragGhost ghost, DragPayload payload)
        {
            if (ghost == null) return;
            var home = payload?.primary?.source.element;
            if (home == null || home.panel == null)
            {
                // Origin gone: fade out in place.
                StartFlight(ghost, null, ghost.currentScale, 0f, Duration("--hv-dur-fast"), ease: 2,
                    () => SetDimmed(payload, false));
                return;
            }

            Rect? Destination() => home.panel == null ? (Rect?)null : home.worldBound;
            StartFlight(ghost, Destination, toScale: 1f, toOpacity: 1f, Duration("--hv-dur-base"), ease: 1,
                () => SetDimmed(payload, false));
        }

        void FallAway(DragGhost ghost, DragPayload payload)
        {
            if (ghost == null) return;
            var fromScale = MotionTokens.Number(m_Root, "--hv-motion-pop-from");
            StartFlight(ghost, null, toScale: fromScale, toOpacity: 0f, Duration("--hv-dur-base"), ease: 2,
                () => SetDimmed(payload, false));
        }

        void StartFlight(DragGhost ghost, Func<Rect?> destination, float toScale, float toOpacity, float duration, int ease, Action done)
        {
            // One trajectory per ghost: a second flight starts from wherever the first had got to.
            m_Flights.RemoveAll(f => f.ghost == ghost);
            var flight = new Flight
            {
                ghost = ghost,
                fromPos = ghost.currentPosition,
                fromScale = ghost.currentScale,
                destination = destination,
                toScale = toScale,
                toOpacity = toOpacity,
                start = clock(),
                duration = duration,
                ease = ease,
                done = done
            };
            m_Flights.Add(flight);
            StartTicking();
            if (duration <= 0f) StepFlights(flight.start); // reduced motion: land at once
        }

        void StepFlights(double now)
        {
            for (var i = m_Flights.Count - 1; i >= 0; i--)
            {
                if (i >= m_Flights.Count) continue; // a done callback mutated the list
                var flight = m_Flights[i];
                var t = flight.duration <= 0f ? 1f : Mathf.Clamp01((float)((now - flight.start) / flight.duration));
                var e = flight.ease == 0 ? EaseOut(t) : flight.ease == 1 ? EaseInOut(t) : EaseIn(t);

                var toPos = flight.fromPos; // an unresolvable destination stays in place
                var toScale = flight.toScale;
                var rect = flight.destination?.Invoke();
                if (rect.HasValue && !float.IsNaN(rect.Value.x) && rect.Value.width > 0f)
                {
                    // Fit inside the landing rect.
                    var size = flight.ghost.size;
                    var fit = Mathf.Min(1f, Mathf.Min(rect.Value.width / Mathf.Max(1f, size.x), rect.Value.height / Mathf.Max(1f, size.y)));
                    toScale = flight.toScale * fit;
                    toPos = ToLayer(rect.Value.center) - size * 0.5f;
                }

                flight.ghost.Apply(
                    Vector2.LerpUnclamped(flight.fromPos, toPos, e),
                    Mathf.LerpUnclamped(flight.fromScale, toScale, e),
                    Mathf.LerpUnclamped(1f, flight.toOpacity, e));

                if (t >= 1f)
                {
                    m_Flights.Remove(flight);
                    flight.ghost.RemoveFromHierarchy();
                    try
                    {
                        flight.done?.Invoke();
                    }
                    catch (Exception e2)
                    {
                        Debug.LogException(e2);
                    }
                }
            }
        }

        static Rect? FitRect(DragGhost ghost, VisualElement into)
        {
            if (into == null || into.panel == null) return null;
            return into.worldBound; // a destination not yet laid out reads NaN — the flight treats that as unresolvable
        }

        // ----- Tick and scheduling ---------------------------------------------------------------

        void StartTicking()
        {
            m_LastTick = clock();
            if (m_Tick == null) m_Tick = m_Root.schedule.Execute(Tick).Every(0);
            else m_Tick.Resume();
        }

        public void Tick()
        {
            var now = clock();
            // A stalled step advances by at most MaxStep.
            var dt = Mathf.Clamp((float)(now - m_LastTick), 0f, MaxStep);
            m_LastTick = now;

            if (m_State == DragState.Dragging || m_State == DragState.Carrying)
            {
                // The dragged element left the panel or was disabled: the drag is over.
                var source = m_Payload?.primary?.source.element;
                if (source == null || source.panel == null || !source.enabledInHierarchy)
                {
                    var payload = m_Payload;
                    var ghost = m_Ghost;
                    EndActive();
                    FlyBack(ghost, payload);
                    cancelled?.Invoke(payload);
                }
                else
                {
                    PollCancelKeys();
                    if (m_State == DragState.Dragging)
                    {
                        RefreshAmount();
                        AutoScroll(dt);
                        UpdateHover(Pick(m_PointerPos));
                    }
                    else if (m_State == DragState.Carrying)
                    {
                        UpdateHover(m_CarryAnchor);
                    }
                    TickDwell(now);
                    PlaceGhost(now);
                }
            }

            StepFlights(now);

            if (m_State != DragState.Dragging && m_State != DragState.Carrying && m_Flights.Count == 0)
                m_Tick?.Pause();
        }

        void PollCancelKeys()
        {
            if (!Application.isPlaying) return;
#if ENABLE_INPUT_SYSTEM
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Escape cancels; the mouse's right button cancels a pointer drag.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) ||
                (m_State == DragState.Dragging && mouse != null && mouse.rightButton.wasPressedThisFrame))
                Cancel();
#endif
        }

        // ----- Construction helpers --------------------------------------------------------------

        void EnsureLayer()
        {
            if (m_Layer != null && m_Layer.hierarchy.parent == m_Root) return;

            m_Layer = new VisualElement { name = "drag-layer", pickingMode = PickingMode.Ignore };
            m_Layer.AddToClassList(layerUssClassName);
            m_Tag = new Label { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            m_Tag.AddToClassList(tagUssClassName);
            m_Tag.style.display = DisplayStyle.None;
            m_Layer.Add(m_Tag);
            m_Root.hierarchy.Add(m_Layer);
        }

        DragGhost BuildGhost(DragPayload payload)
        {
            var source = payload.primary.source;
            VisualElement content = null;
            try
            {
                content = source.createGhost != null ? source.createGhost() : DragGhost.Clone(source.element);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            var bound = source.element.worldBound;
            Vector2 size = source.ghostSize ?? (float.IsNaN(bound.width) || bound.width <= 0f
                ? new Vector2(64f, 64f)
                : bound.size);

            var ghost = new DragGhost(content, size, payload.entries.Count);
            ghost.SetCount(payload.totalCount);
            return ghost;
        }

        void SetDimmed(DragPayload payload, bool dimmed)
        {
            if (payload == null) return;
            foreach (var entry in payload.entries)
            {
                // A source the live drag still holds stays dimmed.
                if (dimmed || m_Payload == null || m_Payload == payload || !IsInPayload(m_Payload, entry.source))
                    entry.source.element?.EnableInClassList("hv-drag-source--dragging", dimmed);
            }
        }

        static bool IsInPayload(DragPayload payload, DragSource source)
        {
            foreach (var entry in payload.entries)
                if (entry.source == source) return true;
            return false;
        }

        Vector2 ToLayer(Vector2 world)
        {
            EnsureLayer();
            var local = m_Layer.WorldToLocal(world);
            return !float.IsNaN(local.x) ? local : world;
        }

        float Duration(string token) => UIMotion.IsReduced(m_Root) ? 0f : MotionTokens.Seconds(m_Root, token);

        static float EaseOut(float t) { var inv = 1f - t; return 1f - inv * inv * inv; }
        static float EaseIn(float t) => t * t * t;
        static float EaseInOut(float t) => t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;

        sealed class Flight
        {
            public DragGhost ghost;
            public Vector2 fromPos;
            public float fromScale;
            public Func<Rect?> destination;
            public float toScale;
            public float toOpacity;
            public double start;
            public float duration;
            public int ease;
            public Action done;
        }
    }
}
