// Stand-in for the input system's actions (UnityEngine.InputSystem): actions bound by control paths to the stand-in devices.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftCommand = LeftMeta, RightCommand = RightMeta
    }

    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction : IDisposable
    {
        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputControl m_Control;
            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Action?.phase ?? InputActionPhase.Disabled;
            public bool performed => phase == InputActionPhase.Performed;
            public bool started => phase == InputActionPhase.Started;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => m_Action.ReadValue<TValue>();
            public bool ReadValueAsButton() => m_Action.IsPressed();
        }

        static readonly List<InputAction> s_Enabled = new List<InputAction>();
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        int m_DownFrame = int.MinValue, m_UpFrame = int.MinValue;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new InputBinding { path = binding, interactions = interactions, processors = processors, action = name });
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool triggered => WasPerformedThisFrame();
        internal static IReadOnlyList<InputAction> enabledActions => s_Enabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            s_Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            phase = InputActionPhase.Disabled;
            s_Enabled.Remove(this);
        }

        public void Dispose() => Disable();

        /// <summary>The controls the bindings resolve to on the current devices, each with the composite part it plays (or null).</summary>
        internal IEnumerable<(InputControl control, string part)> Controls()
        {
            foreach (var b in m_Bindings)
            {
                if (b.isComposite) continue;
                var control = InputControlPath.Resolve(b.effectivePath);
                if (control != null) yield return (control, b.isPartOfComposite ? b.name : null);
            }
        }

        internal bool BoundTo(InputControl control)
        {
            foreach (var (c, _) in Controls())
                for (var e = control; e != null; e = e.parent)
                    if (c == e) return true;
            return false;
        }

        /// <summary>
        /// The first bound control that is actuated is returned here, in binding order, while Unity
        /// reports the control that last drove the action.
        /// </summary>
        public InputControl activeControl
        {
            get
            {
                if (!enabled) return null;
                foreach (var (c, _) in Controls())
                    if (c.actuated) return c;
                return null;
            }
        }

        public bool IsPressed() => enabled && (Tapped || activeControl != null);

        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            if (Time.frameCount == m_DownFrame) return true;
            foreach (var (c, _) in Controls())
                if (c.pressedThisFrame) return true;
            return false;
        }

        public bool WasReleasedThisFrame()
        {
            if (!enabled) return false;
            if (Time.frameCount == m_UpFrame) return true;
            foreach (var (c, _) in Controls())
                if (c.releasedThisFrame) return true;
            return false;
        }

        public bool WasPerformedThisFrame() => WasPressedThisFrame();

        bool Tapped => Time.frameCount >= m_DownFrame && Time.frameCount < m_UpFrame;

        /// <summary>Composites (2DVector up/down/left/right, 1DAxis negative/positive) add their parts; other controls give their own value.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            Vector2 v = Vector2.zero;
            // Every binding's value is added into one vector, and the bindings' processors and
            // interactions are ignored, while Unity applies them and, for several bindings, takes
            // the most actuated control instead of a sum; a TValue other than Vector2, float or
            // bool gives default here where Unity throws InvalidOperationException.
            foreach (var (c, part) in Controls())
            {
                var value = c.ReadValueAsObject();
                float f = value is float x ? x : 0f;
                switch (part?.ToLowerInvariant())
                {
                    case "up": v.y += f; break;
                    case "down": v.y -= f; break;
                    case "left": v.x -= f; break;
                    case "right": v.x += f; break;
                    case "positive": v.x += f; break;
                    case "negative": v.x -= f; break;
                    default:
                        if (value is Vector2 vec) v += vec;
                        else v.x += f;
                        break;
                }
            }
            if (Tapped && v == Vector2.zero) v.x = 1f;
            object result = typeof(TValue) == typeof(Vector2) ? v : typeof(TValue) == typeof(float) ? v.x : typeof(TValue) == typeof(bool) ? v.x >= 0.5f : (object)default(TValue);
            return (TValue)result;
        }

        /// <summary>
        /// Callbacks fire only from here, reached through InputTestControls when a button is held
        /// or released or an action is tapped, so a Value action bound to an axis or stick never
        /// hears started or performed when Set changes its value, unlike Unity.
        /// </summary>
        internal void Raise(bool down, InputControl control)
        {
            if (!enabled) return;
            var context = new CallbackContext { m_Action = this, m_Control = control };
            if (down)
            {
                phase = InputActionPhase.Started;
                started?.Invoke(context);
                phase = InputActionPhase.Performed;
                performed?.Invoke(context);
            }
            else
            {
                phase = InputActionPhase.Canceled;
                canceled?.Invoke(context);
                phase = InputActionPhase.Waiting;
            }
        }

        internal void Tap()
        {
            m_DownFrame = Time.frameCount + 1;
            m_UpFrame = m_DownFrame + 1;
            Raise(true, null);
            Raise(false, null);
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public bool enabled => m_Actions.Exists(a => a.enabled);

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            var found = m_Actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionName}' in map '{name}'");
            return found;
        }

        public void Enable() => m_Actions.ForEach(a => a.Enable());
        public void Disable() => m_Actions.ForEach(a => a.Disable());

        internal InputAction AddAction(string actionName, InputActionType type)
        {
            var action = new InputAction(actionName, type) { actionMap = this };
            m_Actions.Add(action);
            return action;
        }
    }

    /// <summary>Maps of actions, as an .inputactions file lists them (FromJson reads that file's JSON).</summary>
    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;
        public bool enabled => m_Maps.Exists(m => m.enabled);

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = m_Maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}'");
            return found;
        }

        /// <summary>"Map/Action", or an action name looked for in every map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are matched here, so an action id string never finds anything, while
            // Unity also looks actions up by id.
            InputAction found = null;
            var slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else
                foreach (var map in m_Maps)
                    if ((found = map.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'");
            return found;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public void Enable() => m_Maps.ForEach(m => m.Enable());
        public void Disable() => m_Maps.ForEach(m => m.Disable());

        /// <summary>
        /// The file's ids and control schemes are not read, and each action gets a fresh Guid,
        /// unlike Unity, which keeps the ids written in the file.
        /// </summary>
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.TryGetProperty("name", out var assetName)) asset.name = assetName.GetString();
            foreach (var m in doc.RootElement.GetProperty("maps").EnumerateArray())
            {
                var map = new InputActionMap(Str(m, "name")) { asset = asset };
                asset.m_Maps.Add(map);
                if (m.TryGetProperty("actions", out var actions))
                    foreach (var a in actions.EnumerateArray())
                        map.AddAction(Str(a, "name"), Enum.TryParse<InputActionType>(Str(a, "type"), out var t) ? t : InputActionType.Button);
                if (!m.TryGetProperty("bindings", out var bindings)) continue;
                foreach (var b in bindings.EnumerateArray())
                {
                    var action = map.FindAction(Str(b, "action"));
                    action?.m_Bindings.Add(new InputBinding
                    {
                        name = Str(b, "name"), path = Str(b, "path"), groups = Str(b, "groups"), action = Str(b, "action"),
                        interactions = Str(b, "interactions"), processors = Str(b, "processors"),
                        isComposite = b.TryGetProperty("isComposite", out var c) && c.GetBoolean(),
                        isPartOfComposite = b.TryGetProperty("isPartOfComposite", out var p) && p.GetBoolean()
                    });
                }
            }
            return asset;
        }

        static string Str(JsonElement e, string property)
            => e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; }
        public static InputActionReference Create(InputAction action) { var r = CreateInstance<InputActionReference>(); r.action = action; return r; }
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions; null unless the host sets them.</summary>
        public static InputActionAsset actions { get; set; }

        /// <summary>The current device's control a path such as "&lt;Gamepad&gt;/leftStick/up" names, or null.</summary>
        public static InputControl FindControl(string path) => InputControlPath.Resolve(path);

        // A start (or a restart of the stand-in engine) begins with fresh devices and no enabled actions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetDevices()
        {
            foreach (var action in new List<InputAction>(InputAction.enabledActions)) action.Disable();
            actions = null;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Gamepad.current = null;
            EventSystems.EventSystem.current = null;
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1, UseShortNames = 2 }

        /// <summary>"&lt;Keyboard&gt;/leftShift" reads "Left Shift [Keyboard]", or "Left Shift" without the device.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            // The control argument and UseShortNames are ignored, and names come only from
            // splitting the path, while Unity uses the layouts' display names.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var slash = path.IndexOf('/');
            var device = path.StartsWith("<") && path.IndexOf('>') > 0 ? path.Substring(1, path.IndexOf('>') - 1) : null;
            var parts = (slash >= 0 ? path.Substring(slash + 1) : path).Split('/');
            var text = string.Join(" ", Array.ConvertAll(parts, Humanize));
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device == null ? text : $"{text} [{device}]";
        }

        internal static string Humanize(string controlName)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < controlName.Length; i++)
            {
                var c = controlName[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || char.IsDigit(c) && !char.IsDigit(controlName[i - 1])) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The current device's control a "&lt;Layout&gt;/control/child" path names, or null.</summary>
        internal static InputControl Resolve(string path)
        {
            // Only the Keyboard, Mouse, Pointer and Gamepad layouts resolve, and only to the
            // current device, so other layouts, usages in braces and wildcards give null here,
            // while Unity matches any added device.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
            var close = path.IndexOf('>');
            if (close < 0) return null;
            InputControl control = path.Substring(1, close - 1) switch
            {
                "Keyboard" => Keyboard.current,
                "Mouse" => Mouse.current,
                "Pointer" => Mouse.current,
                "Gamepad" => Gamepad.current,
                _ => null
            };
            foreach (var part in path.Substring(close + 1).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (control == null) return null;
                control = control[part];
            }
            return control;
        }
    }

    /// <summary>
    /// Stand-in only: what the player's hands do. Press a button or key for one frame (the next
    /// frame sees wasPressedThisFrame), hold and release it, set a stick, connect a gamepad, or
    /// trigger an enabled action by name ("Jump" or "Player/Jump"). Actions bound to a control hear
    /// started/performed when it goes down and canceled when it comes up.
    /// </summary>
    public static class InputTestControls
    {
        public static void Press(ButtonControl button)
        {
            Hold(button);
            Release(button, Time.frameCount + 2);
        }

        public static void Press(Key key) => Press(Keyboard.current[key]);

        public static void Hold(ButtonControl button)
        {
            button.downFrame = Time.frameCount + 1;
            button.upFrame = int.MaxValue;
            Notify(button, true);
        }

        public static void Release(ButtonControl button) => Release(button, Time.frameCount + 1);

        static void Release(ButtonControl button, int frame)
        {
            button.upFrame = frame;
            Notify(button, false);
        }

        public static void Set(AxisControl axis, float value) => axis.value = value;

        public static void Set(Vector2Control control, Vector2 value)
        {
            control.x.value = value.x;
            control.y.value = value.y;
        }

        public static Gamepad ConnectGamepad() => Gamepad.current ??= new Gamepad();

        /// <summary>Taps the named enabled action (for one frame); false when no enabled action has that name.</summary>
        public static bool Trigger(string actionName)
        {
            var any = false;
            foreach (var action in new List<InputAction>(InputAction.enabledActions))
                if (string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action.ToString(), actionName, StringComparison.OrdinalIgnoreCase))
                {
                    action.Tap();
                    any = true;
                }
            return any;
        }

        static void Notify(InputControl control, bool down)
        {
            foreach (var action in new List<InputAction>(InputAction.enabledActions))
                if (action.BoundTo(control)) action.Raise(down, control);
        }
    }
}
