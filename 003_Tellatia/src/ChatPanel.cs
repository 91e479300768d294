using System.Collections.Generic;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>The crew chat: a message log over a single-line input. The chat control opens it,
    /// and Enter sends what you wrote to the current channel, either everyone or your crew. The
    /// log fades to idle after a while without activity.</summary>
    public sealed class ChatPanel
    {
        /// <summary>Lines kept in the log; older ones are dropped.</summary>
        public const int KeptLines = 40;

        /// <summary>Lines the idle log displays — fewer, so it never covers the view.</summary>
        public const int ClosedLines = 6;

        /// <summary>Lines the open log displays.</summary>
        public const int OpenLines = 12;

        /// <summary>Seconds lines stay before the log goes idle — resolved from this style
        /// token, with a fallback when it is unset.</summary>
        public const string HoldToken = "--hv-dur-chat-hold";
        /// <summary>
        /// Used when the style token resolves to zero or less, so the log always has a positive
        /// hold before going idle.
        /// </summary>
        private const float FallbackHoldSeconds = 10f;

        public const string OpenUssClassName = "hv-chat--open";

        /// <summary>Tags the chat root while it is closed and the log has gone idle.</summary>
        public const string IdleUssClassName = "hv-chat--idle";

        /// <summary>Class on the log while it holds nothing.</summary>
        public const string LogEmptyUssClassName = "hv-chat__log--empty";

        public const string LineUssClassName = "hv-chat__line";
        public const string LineCrewUssClassName = "hv-chat__line--crew";

        /// <summary>Tags other crewmates' lines — marked so you can tell fellow crew apart.</summary>
        public const string LineCrewmateUssClassName = "hv-chat__line--crewmate";
        public const string LineSystemUssClassName = "hv-chat__line--system";
        public const string InputCrewUssClassName = "hv-chat__input--crew";

        private VisualElement _root;
        private VisualElement _log;
        private VisualElement _input;
        private VisualElement _hints;
        private UI.CapsLabel _target;
        private TextField _field;
        private UI.InputHint _switchHint;
        private UI.InputHint _sendHint;

        private readonly List<VisualElement> _lines = new List<VisualElement>();
        private ChatChannel _channel;
        private bool _open;
        private float _lastActivity = float.NegativeInfinity;
        private PlayerController _pawn;
        /// <summary>
        /// Frame guards compare against Time.frameCount; -1 never matches a real frame, so neither
        /// guard fires before the first open or close.
        /// </summary>
        private int _closedFrame = -1;  // a press that closed the chat spends this frame's Chat
        private int _openedFrame = -1;  // the key that opened it may still be "pressed" — no send yet
        private int _submittedFrame = -1;  // one press submits once, whether seen as a key or as Chat

        private bool _hintsGamepad;
        private bool _hintsSet;

        /// <summary>True while chat has focus and the log is recalled.</summary>
        public bool IsOpen => _open;

        /// <summary>The channel in the target: shout, or crew.</summary>
        public ChatChannel Channel => _channel;

        /// <summary>Lines in the log right now.</summary>
        public int LineCount => _lines.Count;

        /// <summary>True while the open chat owns the game menu.</summary>
        public static bool OwnsMenu => GameMenu.Owner is ChatPanel;

        public bool Bind(VisualElement hud)
        {
            _root = hud?.Q("hud-chat");
            if (_root == null) return false;
            _log = _root.Q("hud-chat-log");
            _input = _root.Q("hud-chat-input");
            _hints = _root.Q("hud-chat-hints");
            _target = _root.Q<UI.CapsLabel>("hud-chat-target");
            _field = _root.Q<TextField>("hud-chat-field");
            _switchHint = _root.Q<UI.InputHint>("hud-chat-switch");
            _sendHint = _root.Q<UI.InputHint>("hud-chat-send");

            // Lines are runtime-added; whatever the UXML carried is cleared.
            _log.Clear();
            // Both lists are reset together so their indices stay aligned for trimming and
            // visibility.
            _lines.Clear();
            _log.AddToClassList(LogEmptyUssClassName);

            _field.maxLength = 200;
            _field.textEdition.placeholder = "Type a message";
            // Tab and Enter are this window's keys: swallowed before the field's own handling,
            // which would otherwise move UI focus or submit the field as a whole.
            _field.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _field.RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
            // Gamepad cancel closes chat the same way Escape does.
            _field.RegisterCallback<NavigationCancelEvent>(_ => Close(), TrickleDown.TrickleDown);
            _field.RegisterCallback<FocusOutEvent>(OnFocusOut);

            _switchHint.label = "Switch channel";
            _sendHint.label = "Send";

            _open = false;
            _root.RemoveFromClassList(OpenUssClassName);
            _root.AddToClassList(IdleUssClassName);
            _input.AddToClassList("hv-motion-hidden");
            _hints.AddToClassList("hv-motion-hidden");

            SetChannel(ChatChannel.Global);
            return true;
        }

        /// <summary>Runs each frame while the HUD is set up.</summary>
        public void Update(PlayerController pawn, bool hudShown)
        {
            if (_root == null) return;
            _pawn = pawn;

            // A hidden HUD or a missing pawn forbids chat outright: close instead of leaving
            // a window open that could not send.
            if (_open && (!hudShown || pawn == null)) Close();

            // Skipping the frame recorded by Close stops the same Chat press that closed the
            // window from reopening it within one update.
            if (!_open && hudShown && pawn != null && GameControls.Ready
                && GameControls.Chat != null && GameControls.Chat.WasPressedThisFrame()
                && !GameMenu.BlocksGameplay && Time.frameCount != _closedFrame)
            {
                Open();
            }

            if (_open)
            {
                // Leaving a crew while crew-targeted is settled the same frame it happens.
                if (_channel == ChatChannel.Crew && !pawn.InCrew) SetChannel(ChatChannel.Global);
                UpdateHints();
                // The chat control sends too, so gamepads and non-Enter bindings have a send.
                if (GameControls.Ready && GameControls.Chat != null && GameControls.Chat.WasPressedThisFrame()
                    && Time.frameCount != _openedFrame) Submit();
            }

            // The log stays awake while the input is open and for a while after the last
            // activity, then goes idle.
            bool idle = !_open && (Time.unscaledTime - _lastActivity) > HoldSeconds();
            // With _lastActivity at negative infinity the difference is infinite, so a log that
            // never had activity starts idle.
            _root.EnableInClassList(IdleUssClassName, idle);
        }

        /// <summary>Appends a line to the newest end of the log, drops the oldest beyond the
        /// kept count, and wakes the log.</summary>
        public void Add(ChatLine line, PlayerController pawn)
        {
            if (_root == null || line == null) return;

            VisualElement element = CreateLine(line, pawn);
            _log.Add(element);
            _lines.Add(element);
            // Removal is from index 0, the oldest line, so _lines and the log's children stay in
            // the same order. At most KeptLines (40) elements survive.
            while (_lines.Count > KeptLines) { _lines[0].RemoveFromHierarchy(); _lines.RemoveAt(0); }
            _log.RemoveFromClassList(LogEmptyUssClassName);
            ApplyVisibleLines();

            UI.UIMotion.Show(element, UI.MotionEnter.UpSmall);
            _lastActivity = Time.unscaledTime;
            _root.RemoveFromClassList(IdleUssClassName);     // awake again; the idle timer fades it back
        }

        /// <summary>One log line — a channel tag, the sender, the message — or a plain system
        /// line for feedback.</summary>
        public static VisualElement CreateLine(ChatLine line, PlayerController pawn)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(LineUssClassName);

            if (line.Channel == ChatChannel.System)
            {
                element.AddToClassList(LineSystemUssClassName);
                element.Add(Text(line.Text, "hv-chat__text"));
                return element;
            }

            bool crew = line.Channel == ChatChannel.Crew;
            element.EnableInClassList(LineCrewUssClassName, crew);
            // Crew-channel lines are already tinted as crew, so the crewmate mark applies only to
            // lines from other channels.
            element.EnableInClassList(LineCrewmateUssClassName, !crew && IsCrewmate(pawn, line.SenderIdentity));
            if (crew)
            {
                var tag = new UI.CapsLabel("Crew") { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("hv-chat__channel");
                element.Add(tag);
            }
            element.Add(Text(line.SenderName, "hv-chat__name"));
            element.Add(Text(line.Text, "hv-chat__text"));
            return element;
        }

        private static Label Text(string text, string className)
        {
            var label = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
            // Rich text and escapes are off, so player text cannot inject markup or control
            // sequences into the log.
            label.enableRichText = false;
            label.parseEscapeSequences = false;  // player text is literal
            label.AddToClassList(className);
            return label;
        }

        private static bool IsCrewmate(PlayerController pawn, string identity)
        {
            // Your own lines are never marked as a crewmate's, and lines without an identity are
            // never marked either.
            if (pawn == null || string.IsNullOrEmpty(identity) || identity == pawn.CrewIdentity) return false;
            foreach (CrewRoster.SummaryMember m in pawn.CrewMembers)
                if (m.Identity == identity) return true;
            return false;
        }

        public bool Open()
        {
            // Fails while another owner holds the game menu; chat then stays closed and nothing
            // else changes.
            if (_open || _root == null || !GameMenu.TryOpen(this)) return false;

            _open = true;
            _openedFrame = Time.frameCount;
            _root.AddToClassList(OpenUssClassName);
            _root.RemoveFromClassList(IdleUssClassName);

            // A crew target without a crew behind it falls back to a shout.
            if (_channel == ChatChannel.Crew && (_pawn == null || !_pawn.InCrew))
                SetChannel(ChatChannel.Global);

            _field.SetValueWithoutNotify("");
            UI.UIMotion.Show(_input, UI.MotionEnter.UpSmall);
            UI.UIMotion.Show(_hints, UI.MotionEnter.UpSmall);

            // The open log shows more lines.
            ApplyVisibleLines();
            UpdateHints(force: true);

            // Focus the field, and once more on the next update in case focus moved off it
            // while the window was opening.
            _field.Focus();
            _field.schedule.Execute(() =>
            {
                if (_open && _field.focusController?.focusedElement != _field) _field.Focus();
            });
            return true;
        }

        /// <summary>Ends chat and hands gameplay back.</summary>
        public void Close()
        {
            if (!_open) return;
            _open = false;
            _closedFrame = Time.frameCount;
            GameMenu.Close(this);
            _root.RemoveFromClassList(OpenUssClassName);
            _field.SetValueWithoutNotify("");
            _field.Blur();
            UI.UIMotion.Hide(_input, exit: UI.MotionExit.Fade);
            UI.UIMotion.Hide(_hints, exit: UI.MotionExit.Fade);
            ApplyVisibleLines();
            _lastActivity = Time.unscaledTime;  // the log stays awake for a moment, then goes idle
        }

        /// <summary>Enter in the open window sends exactly one message and closes; an empty line
        /// just closes.</summary>
        private void Submit()
        {
            if (!_open || Time.frameCount == _submittedFrame) return;
            _submittedFrame = Time.frameCount;
            ChatRules.ParseInput(_field.value, _channel, out ChatChannel msgChannel, out string text, out bool toggle);

            // Switching the target keeps the window open; every sent message closes it.
            if (toggle) { TrySetChannel(msgChannel); _field.SetValueWithoutNotify(""); return; }

            // Text that is empty after parsing sends nothing, but the window still closes.
            if (text.Length > 0 && _pawn != null)
                _pawn.RequestChat(msgChannel, text);

            Close();
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            if (!_open) return;
            switch (evt.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    // The opening key is still down on some platforms; one Enter sends one message.
                    if (Time.frameCount != _openedFrame) Submit();
                    Consume(evt);
                    break;
                case KeyCode.Escape:
                    Close();
                    Consume(evt);
                    break;
                case KeyCode.Tab:
                    // No UI focus navigation behind the chat; Tab toggles the target instead.
                    TrySetChannel(_channel == ChatChannel.Crew ? ChatChannel.Global : ChatChannel.Crew);
                    Consume(evt);
                    break;
                default:
                    // Tab, Enter and Escape never reach the glyph buffer.
                    if (evt.character is '\n' or '\r' or '\t' or (char)27) Consume(evt);
                    break;
            }
        }

        private void OnNavigationMove(NavigationMoveEvent evt)
        {
            if (!_open) return;
            // Only Next/Previous are swallowed, because they would move focus out of the field and
            // close chat. Other directions pass through.
            if (evt.direction is NavigationMoveEvent.Direction.Next or NavigationMoveEvent.Direction.Previous)
                Consume(evt);
        }

        private void Consume(EventBase evt)
        {
            evt.StopImmediatePropagation();
            // Stopping propagation alone would still let the focus controller act on the event,
            // for example moving focus on Tab.
            _field.focusController?.IgnoreEvent(evt);
        }

        /// <summary>Focus moving within the field is ignored. Otherwise, once the next update
        /// finds nothing focused at all, chat closes.</summary>
        private void OnFocusOut(FocusOutEvent evt)
        {
            if (!_open) return;

            // Focus moving to a child of the field, such as its inner text input, is not a real
            // loss of focus.
            if (evt.relatedTarget is VisualElement r && _field.Contains(r)) return;
            // Deferred to the next update so a focus change still in progress can land. Chat
            // closes only if nothing at all ends up focused.
            _field.schedule.Execute(() => { if (_open && _field.focusController?.focusedElement == null) Close(); });
        }

        private void TrySetChannel(ChatChannel channel)
        {
            if (channel == ChatChannel.Crew && (_pawn == null || !_pawn.InCrew))
            {
                Add(new ChatLine { Channel = ChatChannel.System, Text = "You're not in a crew. Join one to use crew chat." }, _pawn);
                return;
            }
            SetChannel(channel);
        }

        private void SetChannel(ChatChannel channel)
        {
            _channel = channel;
            _target.text = ChatRules.ChannelLabel(channel);
            _input.EnableInClassList(InputCrewUssClassName, channel == ChatChannel.Crew);
        }

        /// <summary>Tab switches the target and the chat key sends. Glyph lookups allocate, so
        /// they refresh when a keyboard↔gamepad transition lands rather than every frame.</summary>
        private void UpdateHints(bool force = false)
        {
            // Refreshes only on first use, on a forced call, or when the input device changes.
            // Otherwise it returns before the allocating glyph lookup.
            if (!force && _hintsSet && _hintsGamepad == InputGlyphs.UsingGamepad) return;
            _hintsSet = true;
            _hintsGamepad = InputGlyphs.UsingGamepad;
            _switchHint.key = "Tab";
            string send = InputGlyphs.For(GameControls.Chat);
            // An empty glyph, meaning no binding to show, falls back to the literal Enter label.
            _sendHint.key = send.Length > 0 ? send : "Enter";
        }

        /// <summary>Only the newest lines along the bottom edge are shown — the rest of the log
        /// is hidden.</summary>
        private void ApplyVisibleLines()
        {
            int shown = _open ? OpenLines : ClosedLines;
            for (int i = 0; i < _lines.Count; i++)
                _lines[i].EnableInClassList("hv-motion-hidden", i < _lines.Count - shown);
        }

        private float HoldSeconds()
        {
            float seconds = _root != null ? UI.MotionTokens.Seconds(_root, HoldToken) : 0f;
            return seconds > 0f ? seconds : FallbackHoldSeconds;
        }
    }
}
