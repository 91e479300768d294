/*
 * A UI Toolkit modal lists every ship kind for a pad's button, marks the kinds the button refuses
 * with the reason, and sends a press for the kind the player picks. It opens on
 * PlayerController.ShipPickerRequested and binds its element tree lazily. It tracks one
 * outstanding request in _waitingFor and _waitingUntil until PadButtonResult answers or the
 * timeout passes. A spawn or recall closes it, while any other answer keeps it open with a refusal
 * note. GameMenu decides whether it may open, and Update closes it when the pawn moves away,
 * becomes incapacitated or another screen takes over.
 */
using System.Collections.Generic;
using Nebula;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

namespace Tellatia
{
    /// <summary>
    /// The ship picker at a pad's button. Every kind of ship is listed, with the reason it cannot
    /// be called where the button refuses it.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ShipPicker : MonoBehaviour
    {
        /// <summary>
        /// How long one pick blocks further picks while no answer has arrived.
        /// </summary>
        public const float AnswerTimeoutSeconds = 10f;

        public const string TitleFormat = "Call a ship to pad {0}";
        public const string NoteText = "Each ship stays yours. Calling it again brings it back from wherever you left it.";
        public const string CallingText = "Calling your {0}…";
        public const string UnavailableText = "Couldn't reach your ship. Try again.";
        public const string InUseText = "Someone is flying it. Try again when they land.";
        public const string CooldownText = "Wait a moment, then try again.";

        NebulaClient _client;
        VisualElement _root;
        VisualElement _panel;
        VisualElement _rows;
        VisualElement _busy;
        SectionHeader _title;
        Label _note;
        CapsButton _close;

        /// <summary>
        /// One row per ship kind, rebuilt with the tree, so Refresh can update each row's text and
        /// state.
        /// </summary>
        readonly Dictionary<ShipKind, ListRow> _rowFor = new Dictionary<ShipKind, ListRow>();

        bool _open;
        /// <summary>
        /// The frame Open ran in; Update ignores dismiss input during that frame.
        /// </summary>
        int _openedFrame = -1;
        PlayerController _pawn;
        ShipPadButton _button;

        /// <summary>
        /// A pick is outstanding while unscaled time is below this; 0 means none.
        /// </summary>
        float _waitingUntil;
        ShipKind _waitingFor;

        public bool IsOpen => _open;

        /// <summary>The enabled one, or null when none is.</summary>
        public static ShipPicker Instance { get; private set; }

        bool Waiting => Time.unscaledTime < _waitingUntil;

        void Awake()
        {
            // Only on a client, and never on a headless bot.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                // With both disabled in Awake, OnEnable does not run, so no events are subscribed
                // and no UI is drawn.
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        void OnEnable()
        {
            // Points at the most recently enabled picker; OnDisable clears it only if it still
            // points here.
            Instance = this;
            InputGlyphs.Changed += UpdateHints;

            PlayerController.ShipPickerRequested += OnRequested;
            // These are static events, so each subscription is paired with an unsubscribe in
            // OnDisable.
            PlayerController.PadButtonResult += OnResult;
        }

        void OnDisable()
        {
            if (Instance == this) Instance = null;
            InputGlyphs.Changed -= UpdateHints;

            PlayerController.ShipPickerRequested -= OnRequested;
            PlayerController.PadButtonResult -= OnResult;

            // Gives up its GameMenu claim if it is disabled while open.
            if (_open) GameMenu.Close(this);
            _open = false;
        }

        bool Bind()
        {
            // The root can be null before the panel is ready. Update keeps retrying Bind until
            // this succeeds.
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == GetComponent<UIDocument>().rootVisualElement?.Q("ship-picker")) return true;
            // A different tree means new elements, so everything below is bound again, including
            // the close handler.
            _root = GetComponent<UIDocument>().rootVisualElement?.Q("ship-picker");
            if (_root == null) return false;

            _panel = _root.Q("ship-picker-panel");
            _rows = _root.Q("ship-picker-rows");
            _busy = _root.Q("ship-picker-busy");
            _title = _root.Q<SectionHeader>("ship-picker-title");
            _note = _root.Q<Label>("ship-picker-note");
            _close = _root.Q<CapsButton>("ship-picker-close");
            _close.clicked += Close;

            // Rows and hints are rebuilt against the new elements, the picker starts hidden and
            // click-through, and any open state from the old tree is dropped.
            BuildRows();
            UpdateHints();

            _root.AddToClassList("hv-motion-hidden");
            _root.pickingMode = PickingMode.Ignore;
            if (_open) GameMenu.Close(this);
            _open = false;
            return true;
        }

        void BuildRows()
        {
            // Both the element list and the map are cleared so no rows from a previous tree
            // remain.
            _rows.Clear();
            _rowFor.Clear();

            foreach (ShipKind kind in ShipKinds.All)
            {
                var row = new ListRow
                {
                    title = ShipKinds.DisplayName(kind),
                    overline = ShipKinds.Size(kind) == ShipSize.Large ? "Large ship" : "Small ship",
                    sound = "confirm"
                };
                row.AddToClassList("hv-ship-picker__row");

                var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
                glyph.AddToClassList("hv-glyph");
                glyph.AddToClassList("hv-glyph--diamond");
                var core = new VisualElement { pickingMode = PickingMode.Ignore };
                core.AddToClassList("hv-glyph__core");
                glyph.Add(core);
                row.Add(glyph);

                ShipKind captured = kind;
                // Click and navigation submit both pick, so mouse and keyboard or gamepad
                // selection act the same.
                row.RegisterCallback<ClickEvent>(_ => Pick(captured));
                row.RegisterCallback<NavigationSubmitEvent>(_ => Pick(captured));

                _rows.Add(row);
                _rowFor[kind] = row;
            }
        }

        /// <summary>
        /// The pawn the client owns locally, or null before the client or its player exists.
        /// </summary>
        PlayerController LocalPawn()
        {
            NetworkIdentity local = _client != null ? _client.LocalPlayer : null;
            return local != null ? local.GetComponent<PlayerController>() : null;
        }

        void OnRequested(PlayerController pawn, ShipPadButton button)
        {
            // Opens only for the owning client's pawn and a button that belongs to a pad.
            if (pawn == null || !pawn.IsOwner || button == null || button.Pad == null) return;
            Open(pawn, button);
        }

        /// <summary>Opens the picker for a pad's button.</summary>
        public void Open(PlayerController pawn, ShipPadButton button)
        {
            if (pawn == null || button == null || button.Pad == null) return;

            // Binding is also tried here, in case the request arrives before Update has bound the
            // tree.
            if (_root == null || _root.panel == null)
                if (!Bind()) return;
            if (_open) return;

            // GameMenu can refuse, and the picker then stays closed.
            if (!GameMenu.TryOpen(this)) return;

            _open = true;
            _openedFrame = Time.frameCount;
            _pawn = pawn;
            _button = button;
            // Forgets any earlier outstanding pick.
            _waitingUntil = 0f;

            _title.text = string.Format(TitleFormat, button.Pad.PadId);
            _note.text = NoteText;
            _note.RemoveFromClassList("hv-ship-picker__note--refused");

            Refresh();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            UIMotion.ShowModal(_root, _panel);

            NebulaLog.Info("[pad] ship picker opened at '" + button.Pad.PadId + "'");
        }

        public void Close()
        {
            if (!_open) return;
            // Hides the modal and releases GameMenu. The cursor is locked again only when the
            // local pawn is not on autopilot and neither the console nor the join screen is up.
            _open = false;
            GameMenu.Close(this);

            UIMotion.HideModal(_root, _panel);

            PlayerController local = LocalPawn();
            if (local != null && !local.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
                Cursor.lockState = CursorLockMode.Locked;

            _button = null;
            _pawn = null;
        }

        /// <summary>
        /// Asks the pad's button for this ship and waits for the answer. Nothing is sent when the
        /// button would refuse it.
        /// </summary>
        public void Pick(ShipKind kind)
        {
            if (!_open || _pawn == null || _button == null || Waiting) return;
            // The same refusal that Refresh shows on the row stops the pick here, before anything
            // is sent.
            if (!string.IsNullOrEmpty(_button.PickRefusal(ShipOwnership.OwnerOf(_pawn), kind))) return;

            _waitingFor = kind;
            // Until the answer arrives or this deadline passes, further picks are ignored and the
            // other rows show as unavailable.
            _waitingUntil = Time.unscaledTime + AnswerTimeoutSeconds;

            _note.text = string.Format(CallingText, ShipKinds.DisplayName(kind));
            _note.RemoveFromClassList("hv-ship-picker__note--refused");

            _pawn.RequestPressPadButton(_button.Pad.PadId, kind);
            Refresh();
        }

        void OnResult(PlayerController pawn, string padId, PadResult result, string freePadId)
        {
            // Answers for another pawn or pad, or that arrive after the picker closed, are
            // ignored.
            if (!_open || pawn != _pawn || _button == null || _button.Pad.PadId != padId) return;

            // Any matching answer ends the wait.
            _waitingUntil = 0f;

            if (result == PadResult.Spawned || result == PadResult.Recalled)
            {
                Close();
                return;
            }

            _note.text = TextFor(result, freePadId);
            _note.AddToClassList("hv-ship-picker__note--refused");
            Refresh();
        }

        /// <summary>What is said about a pad result that did not bring the ship.</summary>
        public static string TextFor(PadResult result, string freePadId)
        {
            // Busy adds a full stop to the button's text, and TooSmall names the free pad when
            // there is one; e.g. freePadId 4 gives "Too big for this pad. Pad 4 takes it."
            switch (result)
            {
                case PadResult.Busy:
                    return ShipPadButton.BusyText(freePadId) + ".";
                case PadResult.AlreadyHere:
                    return "It's already on this pad.";
                case PadResult.InUse:
                    return InUseText;
                case PadResult.Cooldown:
                    return CooldownText;
                case PadResult.CrewAboard:
                    return "Your ship has crew aboard. It can't be recalled.";
                case PadResult.TooSmall:
                    return string.IsNullOrEmpty(freePadId)
                        ? "Too big for this pad."
                        : "Too big for this pad. Pad " + freePadId + " takes it.";
            }
            // Any result not listed above, including Spawned and Recalled, falls back to
            // UnavailableText.
            return UnavailableText;
        }

        void Refresh()
        {
            if (_pawn == null || _button == null) return;

            string owner = ShipOwnership.OwnerOf(_pawn);
            bool waiting = Waiting;

            // Refusals are recomputed for the current owner each time, so the rows follow changes
            // made since opening.
            foreach (KeyValuePair<ShipKind, ListRow> pair in _rowFor)
            {
                string refusal = _button.PickRefusal(owner, pair.Key);
                pair.Value.description = !string.IsNullOrEmpty(refusal) ? refusal : ShipKinds.Summary(pair.Key);
                // A refused row is unavailable. While a pick is waiting, every other row is
                // unavailable too and the pending row is selected.
                pair.Value.unavailable = !string.IsNullOrEmpty(refusal) || (waiting && pair.Key != _waitingFor);
                pair.Value.selected = waiting && pair.Key == _waitingFor;
            }

            // The busy indicator follows the wait, so the first Refresh after the timeout hides
            // it.
            if (waiting) UIMotion.Show(_busy, MotionEnter.Fade);
            else UIMotion.Hide(_busy);
        }

        void Update()
        {
            // Retried every frame until the panel's tree exists.
            if (_root == null || _root.panel == null)
                if (!Bind()) return;

            // Looked up lazily until the bootstrap provides a client.
            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;

            if (!_open) return;
            InputGlyphs.Poll();

            PlayerController local = LocalPawn();
            // Closes when the local pawn has changed or is incapacitated, another screen is up, or
            // it is more than twice the button's reach away. Squared distances are compared, so a
            // reach of 3 closes beyond 6 units (36 = 3·3·4).
            if (local == null || local != _pawn || local.IsIncapacitated || _button == null
                || JoinScreen.IsVisible || DevConsole.IsOpen
                || (local.transform.position - _button.transform.position).sqrMagnitude > _button.Reach * _button.Reach * 4f)
            {
                Close();
                return;
            }

            // Set every frame while open, so the cursor stays free even if it is changed
            // elsewhere.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Every 15th frame, which picks up refusal changes and the end of a timed-out wait.
            if (Time.frameCount % 15 == 0) Refresh();

            if (!GameControls.Ready) return;
            // Skips the opening frame so a dismiss press seen in that frame does not close the
            // picker at once.
            if (Time.frameCount == _openedFrame) return;
            bool dismissed = GameControls.MenuToggle.WasPressedThisFrame()
                || GameControls.MenuMap.WasPressedThisFrame()
                || GameControls.MenuBack.WasPressedThisFrame();
            if (dismissed) Close();
        }

        void UpdateHints()
        {
            // Runs on bind and whenever InputGlyphs reports a change. It shows the back action's
            // glyph on a gamepad and the map action's otherwise, falling back to B or Esc when no
            // glyph is found.
            if (_close == null) return;
            bool gamepad = InputGlyphs.UsingGamepad;
            InputAction action = gamepad ? GameControls.MenuBack : GameControls.MenuMap;
            string glyph = action != null ? InputGlyphs.For(action, gamepad) : "";
            _close.hint = !string.IsNullOrEmpty(glyph) ? glyph : (gamepad ? "B" : "Esc");
        }
    }
}
