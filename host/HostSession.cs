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
    /// </summary>
    public sealed class HostSession
    {
        readonly Queue<string> _pending = new Queue<string>();
        readonly TextWriter _out;
        readonly List<(ButtonControl button, double until)> _held = new List<(ButtonControl, double)>();
        bool _looked;
        double _waitUntil;

        public HostSession(TextWriter output) => _out = output;

        public bool Quit { get; private set; }

        /// <summary>No line is waiting to run.</summary>
        public bool Idle => _pending.Count == 0 && Time.realtimeSinceStartupAsDouble >= _waitUntil;

        public void Enqueue(string line) => _pending.Enqueue(line);

        /// <summary>Runs the queued lines up to the first `wait` that is not over.</summary>
        public void RunDue()
        {
            if (_looked) InputTestControls.Set(Mouse.current.delta, Vector2.zero);
            _looked = false;
            for (var i = _held.Count - 1; i >= 0; i--)
                if (Time.realtimeSinceStartupAsDouble >= _held[i].until)
                {
                    InputTestControls.Release(_held[i].button);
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
                case "join": NebulaBootstrap.Instance?.Client?.AddPlayer(arg); return;
                case "as":
                    if (NebulaBootstrap.Instance?.Client?.ActAs(arg) != true) _out.WriteLine($"no player {arg}");
                    return;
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

        void Pointer(string verb, string name)
        {
            foreach (var panel in Panels())
            {
                var element = Find(panel, name);
                if (element == null) continue;
                if (verb == "click") panel.Click(element);
                else if (verb == "press") panel.PointerDown(element);
                else if (verb == "move") panel.PointerMove(element);
                else panel.PointerUp(element);
                return;
            }
            _out.WriteLine($"no shown element {name}");
        }

        void Key(string name)
        {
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
            if (Enum.TryParse(name == "Enter" ? "Return" : name, true, out KeyCode code))
            {
                // In the frame the input system sees the press, as Unity's UI gets it.
                EngineLoop.Post(() => { foreach (var panel in Panels()) panel.PressKey(code); });
                known = true;
            }
            if (!known) _out.WriteLine($"unknown key {name}");
        }

        void Hold(string arg)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var button = parts.Length == 0 ? null
                : Enum.TryParse(parts[0], true, out Key key) && key != UnityEngine.InputSystem.Key.None ? Keyboard.current[key]
                : Mouse.current[parts[0]] as ButtonControl;
            if (button == null || parts.Length < 2) { _out.WriteLine($"hold KEY SECONDS: unknown key {arg}"); return; }
            InputTestControls.Hold(button);
            _held.Add((button, Time.realtimeSinceStartupAsDouble + double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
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
