using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Nebula;
using QFSW.QC;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Tellatia.Host
{
    /// <summary>
    /// The host's input lines, run on the frame thread: `click NAME`, `press/move/release NAME` (the mouse on an
    /// element), `key KEY` (a key, or an input action such as Player/Jump, for a frame), `type TEXT`,
    /// `hold KEY SECONDS` (a key, or a mouse button such as leftButton, held down that long), `look DX DY` (the mouse
    /// moved that much for a frame), `show [NAME]` (the shown UI tree), `wait SECONDS`, `quit`, `join NAME` (another player
    /// joins on a connection of its own), `as NAME` (the lines act for that player from then on); any other line goes to the dev console.
    /// NAME is an element name, or NAME/Type[i] for the i-th shown element of that type inside it.
    /// Also `wheel [NAME] DY` (the mouse wheel turned DY notches, over NAME), `sounds` (the sounds playing); pointer and
    /// key lines take modifiers (`click NAME shift ctrl`), `key`/`hold` take controls (`<Gamepad>/buttonSouth`). Lines
    /// wait for the first frame, in which the scene's objects start.
    /// </summary>
    public sealed class HostSession
    {
        readonly Queue<string> _pending = new Queue<string>();
        readonly TextWriter _out;
        readonly List<(ButtonControl button, double until, KeyCode code)> _held = new List<(ButtonControl, double, KeyCode)>();
        bool _looked, _wheeled, _letGo;
        EventModifiers _named;
        double _waitUntil;

        public HostSession(TextWriter output) => _out = output;

        public bool Quit { get; private set; }

        /// <summary>No line is waiting to run.</summary>
        public bool Idle => _pending.Count == 0 && Time.realtimeSinceStartupAsDouble >= _waitUntil;

        public void Enqueue(string line) => _pending.Enqueue(line);

        /// <summary>Runs the queued lines up to the first `wait` that is not over.</summary>
        public void RunDue()
        {
            if (Time.frameCount == 0) return;
            if (_looked) InputTestControls.Set(Mouse.current.delta, Vector2.zero);
            if (_wheeled) InputTestControls.Set(Mouse.current.scroll, Vector2.zero);
            if (_letGo) Name(EventModifiers.None);
            _looked = _wheeled = _letGo = false;
            for (var i = _held.Count - 1; i >= 0; i--)
                if (Time.realtimeSinceStartupAsDouble >= _held[i].until)
                {
                    InputTestControls.Release(_held[i].button);
                    var (code, modifiers) = (_held[i].code, Modifiers());
                    if (code != KeyCode.None) EngineLoop.Post(() => { foreach (var panel in Panels()) panel.KeyUp(code, modifiers); });
                    _held.RemoveAt(i);
                }
            while (!Quit && _pending.Count > 0 && Time.realtimeSinceStartupAsDouble >= _waitUntil)
                Execute(_pending.Dequeue().Trim());
        }

        /// <summary>Runs the lines with frames of `frameSeconds` between them, as the host's loop does (for tests).</summary>
        public void Run(float frameSeconds, params string[] lines)
        {
            foreach (var line in lines) Enqueue(line);
            for (RunDue(); !Quit && !Idle; RunDue()) EngineLoop.Frame(frameSeconds);
        }

        void Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "quit": Quit = true; return;
                case "wait":
                    _waitUntil = Time.realtimeSinceStartupAsDouble + double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
                    return;
                case "show": Show(arg); return;
                case "click":
                case "press":
                case "move":
                case "release": Pointer(verb, arg); return;
                case "key": Key(arg); return;
                case "hold": Hold(arg); return;
                case "look":
                    var d = arg.Split(' ');
                    InputTestControls.Set(Mouse.current.delta, new Vector2(float.Parse(d[0], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(d[1], System.Globalization.CultureInfo.InvariantCulture)));
                    _looked = true;
                    return;
                case "type":
                    foreach (var panel in Panels()) if (panel.focusController.focusedElement != null) panel.Type(arg);
                    return;
                case "join":
                    if (arg.Length == 0) _out.WriteLine("usage: join NAME");
                    else if (NebulaBootstrap.Instance?.Client?.AddPlayer(arg) == false) _out.WriteLine($"player {arg} is here already");
                    return;
                case "as":
                    if (NebulaBootstrap.Instance?.Client?.ActAs(arg) != true) _out.WriteLine($"no player {arg}");
                    return;
                case "wheel": Wheel(arg); return;
                case "sounds": Sounds(); return;
            }
            var console = Object.FindAnyObjectByType<QuantumConsole>();
            if (console != null) console.InvokeCommand(line);
            else _out.WriteLine($"unknown command: {line}");
        }

        void Show(string name)
        {
            foreach (var panel in Panels())
            {
                if (name.Length == 0) { _out.Write(panel.Dump()); continue; }
                var element = Find(panel, name);
                if (element != null) { _out.Write(panel.Dump(element)); return; }
            }
            if (name.Length > 0) _out.WriteLine($"no shown element {name}");
        }

        void Pointer(string verb, string arg)
        {
            if (!Named(arg, out var name)) return;
            // Modifiers named on press/move stay down through the drag; click and release let them go after a frame.
            _letGo = verb == "click" || verb == "release";
            var modifiers = Modifiers();
            foreach (var panel in Panels())
            {
                var element = Find(panel, name);
                if (element == null) continue;
                if (verb == "click") panel.Click(element, 0, modifiers);
                else if (verb == "press") panel.PointerDown(element, 0, modifiers);
                else if (verb == "move") panel.PointerMove(element, modifiers);
                else panel.PointerUp(element, 0, modifiers);
                return;
            }
            _out.WriteLine($"no shown element {name}");
        }

        void Key(string arg)
        {
            if (!Named(arg, out var name)) return;
            _letGo = true;
            if (name.StartsWith("<"))
            {
                var control = Control(name);
                if (control == null) { _out.WriteLine($"unknown control {name}"); return; }
                InputTestControls.Press(control);
                PadToUI(control);
                return;
            }
            if (name.Contains("/"))
            {
                if (!InputTestControls.Trigger(name)) _out.WriteLine($"no enabled action {name}");
                return;
            }
            var known = false;
            if (Enum.TryParse(name, true, out Key key) && key != UnityEngine.InputSystem.Key.None && Keyboard.current != null)
            {
                InputTestControls.Press(key);
                known = true;
            }
            if (CodeOf(name, out var code))
            {
                // In the frame the input system sees the press, as Unity's UI gets it.
                var modifiers = Modifiers();
                EngineLoop.Post(() => { foreach (var panel in Panels()) panel.PressKey(code, modifiers); });
                known = true;
            }
            if (!known) _out.WriteLine($"unknown key {name}");
        }

        void Hold(string arg)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var code = KeyCode.None;
            var button = parts.Length == 0 ? null
                : parts[0].StartsWith("<") ? Control(parts[0])
                : Enum.TryParse(parts[0], true, out Key key) && key != UnityEngine.InputSystem.Key.None ? Keyboard.current[key]
                : Mouse.current[parts[0]] as ButtonControl;
            if (button == null || parts.Length < 2) { _out.WriteLine($"hold KEY SECONDS: unknown key {arg}"); return; }
            InputTestControls.Hold(button);
            // A held key reaches the UI as a key down now and a key up when it is let go; a pad button as its navigation event.
            var modifiers = Modifiers();
            if (button is KeyControl && CodeOf(parts[0], out code))
                EngineLoop.Post(() => { foreach (var panel in Panels()) panel.KeyDown(code, modifiers); });
            else PadToUI(button);
            _held.Add((button, Time.realtimeSinceStartupAsDouble + double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), code));
        }

        /// <summary>`wheel [NAME] DY`: the wheel turned DY notches (positive away from the player, up) for a frame,
        /// over the element NAME (its panel gets the wheel event: 3 a notch, positive down, as UI Toolkit counts).</summary>
        void Wheel(string arg)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !float.TryParse(parts[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var notches))
            { _out.WriteLine($"wheel [NAME] DY: {arg}"); return; }
            InputTestControls.Set(Mouse.current.scroll, new Vector2(0f, notches));
            _wheeled = true;
            if (parts.Length < 2) return;
            foreach (var panel in Panels())
            {
                var element = Find(panel, parts[0]);
                if (element == null) continue;
                panel.Wheel(element, new Vector2(0f, -3f * notches), Modifiers());
                return;
            }
            _out.WriteLine($"no shown element {parts[0]}");
        }

        /// <summary>The audio sources playing now: their clip, level and pitch, and the mixer they play through.</summary>
        void Sounds()
        {
            var any = false;
            foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (!source.isPlaying) continue;
                any = true;
                var mixer = source.outputAudioMixerGroup != null ? $" through {source.outputAudioMixerGroup.audioMixer}" : "";
                _out.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} plays {1} (volume {2:0.##}, pitch {3:0.##}){4}",
                    source.gameObject.name, source.clip != null ? source.clip.name : "nothing", source.volume, source.pitch, mixer));
            }
            if (!any) _out.WriteLine("no sound playing");
        }

        /// <summary>A line's first word, and the modifiers after it (shift, ctrl, alt, cmd), which go down on the keyboard.</summary>
        bool Named(string arg, out string name)
        {
            var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            name = words.Length > 0 ? words[0] : "";
            var named = EventModifiers.None;
            for (var i = 1; i < words.Length; i++)
            {
                var modifier = words[i].ToLowerInvariant() switch
                {
                    "shift" => EventModifiers.Shift, "ctrl" => EventModifiers.Control, "alt" => EventModifiers.Alt,
                    "cmd" => EventModifiers.Command, _ => EventModifiers.None
                };
                if (modifier == EventModifiers.None) { _out.WriteLine($"unknown modifier {words[i]} (shift, ctrl, alt, cmd)"); return false; }
                named |= modifier;
            }
            Name(named);
            return true;
        }

        static readonly (EventModifiers modifier, Key key)[] ModifierKeys =
        {
            (EventModifiers.Shift, UnityEngine.InputSystem.Key.LeftShift), (EventModifiers.Shift, UnityEngine.InputSystem.Key.RightShift),
            (EventModifiers.Control, UnityEngine.InputSystem.Key.LeftCtrl), (EventModifiers.Control, UnityEngine.InputSystem.Key.RightCtrl),
            (EventModifiers.Alt, UnityEngine.InputSystem.Key.LeftAlt), (EventModifiers.Alt, UnityEngine.InputSystem.Key.RightAlt),
            (EventModifiers.Command, UnityEngine.InputSystem.Key.LeftMeta), (EventModifiers.Command, UnityEngine.InputSystem.Key.RightMeta),
        };

        /// <summary>Puts the named modifiers' keys down on the keyboard (at once, as keys already held), the others up.</summary>
        void Name(EventModifiers modifiers)
        {
            _named = modifiers;
            foreach (var (modifier, key) in ModifierKeys)
                InputTestControls.Set(Keyboard.current[key], (modifiers & modifier) != 0 ? 1f : 0f);
        }

        /// <summary>The modifiers of the UI's events: those named on the line and the modifier keys `hold` holds.</summary>
        EventModifiers Modifiers()
        {
            var modifiers = _named;
            foreach (var (button, _, _) in _held)
                foreach (var (modifier, key) in ModifierKeys)
                    if (button == Keyboard.current[key]) modifiers |= modifier;
            return modifiers;
        }

        static bool CodeOf(string name, out KeyCode code)
            => Enum.TryParse(name == "Enter" ? "Return" : name.Replace("Ctrl", "Control"), true, out code);

        /// <summary>A control by path (a gamepad is connected when one is named), or null.</summary>
        static ButtonControl Control(string path)
        {
            if (path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase)) InputTestControls.ConnectGamepad();
            return InputSystem.FindControl(path) as ButtonControl;
        }

        /// <summary>What the UI input module makes of a pad button, in the frame the input system sees it: south
        /// submits, east cancels, the d-pad and the left stick navigate.</summary>
        static void PadToUI(ButtonControl button)
        {
            if (!(button.device is Gamepad pad)) return;
            Action<Panel> send = button == pad.buttonSouth ? p => p.Submit()
                : button == pad.buttonEast ? p => p.Cancel()
                : button.parent == pad.dpad || button.parent == pad.leftStick
                    ? p => p.Navigate(Enum.Parse<NavigationMoveEvent.Direction>(button.name, true))
                : null;
            if (send != null) EngineLoop.Post(() => { foreach (var panel in Panels()) send(panel); });
        }

        static readonly Regex Address = new Regex(@"^(?<name>[^/]+)(/(?<type>\w+)\[(?<index>\d+)\])?$");

        static VisualElement Find(Panel panel, string address)
        {
            var m = Address.Match(address);
            if (!m.Success) return null;
            var element = panel.FindByName(m.Groups["name"].Value);
            if (element == null || !m.Groups["type"].Success) return element;
            var type = m.Groups["type"].Value;
            var shown = element.Query<VisualElement>().ToList().FindAll(e => e.GetType().Name == type && Shown(e));
            var index = int.Parse(m.Groups["index"].Value);
            return index < shown.Count ? shown[index] : null;
        }

        static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.hierarchy.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return false;
            return true;
        }

        /// <summary>The panels of the enabled UI documents, in order.</summary>
        static List<Panel> Panels()
        {
            var panels = new List<Panel>();
            foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var panel = document.rootVisualElement.panel as Panel;
                if (panel != null && !panels.Contains(panel)) panels.Add(panel);
            }
            return panels;
        }
    }
}
