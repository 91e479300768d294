// Stand-in for the input system's devices and controls (UnityEngine.InputSystem): state the host or a test sets, read per frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        readonly List<InputControl> m_Children = new List<InputControl>();

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputControl parent { get; private set; }
        // A control's device is the one at the top of its parents (scroll/y's too, not only a device's direct children).
        public InputDevice device => this as InputDevice ?? parent?.device;
        public IReadOnlyList<InputControl> children => m_Children;
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(string controlName, T control) where T : InputControl
        {
            control.name = controlName;
            control.displayName ??= InputControlPath.Humanize(controlName);
            control.parent = this;
            m_Children.Add(control);
            return control;
        }

        /// <summary>
        /// Only a direct child's name is matched, and a missing one gives null here, while Unity's
        /// indexer also accepts a multi-level path and throws KeyNotFoundException when nothing
        /// matches.
        /// </summary>
        public InputControl this[string controlName]
        {
            get
            {
                foreach (var c in m_Children)
                    if (string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase)) return c;
                return null;
            }
        }

        /// <summary>True while the control is off its resting value this frame.</summary>
        internal virtual bool actuated => false;
        internal virtual bool pressedThisFrame => false;
        internal virtual bool releasedThisFrame => false;
        public virtual object ReadValueAsObject() => null;
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string layout)
        {
            name = layout;
        }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            foreach (var n0 in Enum.GetNames(typeof(Key)))
            {
                var key = Enum.Parse<Key>(n0);
                if (key == Key.None || m_Keys.ContainsKey(key) || n0.EndsWith("Command")) continue;
                var n = n0;
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[key] = Add(n, new KeyControl { keyCode = key });
            }
            shiftKey = Add("shift", new AnyButtonControl(this[Key.LeftShift], this[Key.RightShift]));
            ctrlKey = Add("ctrl", new AnyButtonControl(this[Key.LeftCtrl], this[Key.RightCtrl]));
            altKey = Add("alt", new AnyButtonControl(this[Key.LeftAlt], this[Key.RightAlt]));
            anyKey = Add("anyKey", new AnyButtonControl(new List<KeyControl>(m_Keys.Values).ToArray()));
        }

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var k) ? k : null;
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftCommandKey => this[Key.LeftCommand];
        public KeyControl rightCommandKey => this[Key.RightCommand];
    }

    public class Pointer : InputDevice
    {
        protected Pointer(string layout) : base(layout)
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control());
        }

        /// <summary>
        /// This is always the mouse here, while Unity gives the pointer (mouse, pen or touchscreen)
        /// that was added or used last.
        /// </summary>
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; set; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
            scroll = Add("scroll", new Vector2Control());
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control scroll { get; }
    }

    public class Gamepad : InputDevice
    {
        /// <summary>Null until a test or the host connects one (InputTestControls.ConnectGamepad), as with no pad plugged in.</summary>
        public static Gamepad current { get; set; }

        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Add("buttonSouth", new ButtonControl());
            buttonEast = Add("buttonEast", new ButtonControl());
            buttonWest = Add("buttonWest", new ButtonControl());
            buttonNorth = Add("buttonNorth", new ButtonControl());
            leftShoulder = Add("leftShoulder", new ButtonControl());
            rightShoulder = Add("rightShoulder", new ButtonControl());
            startButton = Add("start", new ButtonControl());
            selectButton = Add("select", new ButtonControl());
            leftStickButton = Add("leftStickPress", new ButtonControl());
            rightStickButton = Add("rightStickPress", new ButtonControl());
            leftTrigger = Add("leftTrigger", new ButtonControl());
            rightTrigger = Add("rightTrigger", new ButtonControl());
            leftStick = Add("leftStick", new StickControl());
            rightStick = Add("rightStick", new StickControl());
            dpad = Add("dpad", new DpadControl());
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
        internal override bool actuated => Math.Abs(ReadValue()) > 0.5f;
    }

    /// <summary>
    /// A button pressed over a span of frames [down, up): a press made between frames counts from
    /// the next frame, so that frame sees wasPressedThisFrame.
    /// </summary>
    public class ButtonControl : AxisControl
    {
        internal int downFrame = int.MinValue;
        internal int upFrame = int.MinValue;
        static int Frame => Time.frameCount;

        public virtual bool isPressed => (Frame >= downFrame && Frame < upFrame) || value >= 0.5f;
        /// <summary>
        /// A press is seen only on the downFrame that InputTestControls sets, so raising value past
        /// 0.5 with Set makes isPressed true but never wasPressedThisFrame, unlike Unity, where
        /// crossing the press point in a frame reports it.
        /// </summary>
        public virtual bool wasPressedThisFrame => Frame == downFrame;
        public virtual bool wasReleasedThisFrame => Frame == upFrame;
        /// <summary>
        /// A pressed button reads at least 1 here, so a trigger set to 0.7 reads 1, while Unity
        /// returns the raw 0.7.
        /// </summary>
        public override float ReadValue() => isPressed ? Math.Max(1f, value) : value;
        internal override bool actuated => isPressed;
        internal override bool pressedThisFrame => wasPressedThisFrame;
        internal override bool releasedThisFrame => wasReleasedThisFrame;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    // Shift, Ctrl, Alt and anyKey: pressed when one of their keys is.
    sealed class AnyButtonControl : ButtonControl
    {
        readonly ButtonControl[] m_Of;
        public AnyButtonControl(params ButtonControl[] of) { m_Of = of; }
        public override bool isPressed => Array.Exists(m_Of, b => b.isPressed);
        public override bool wasPressedThisFrame => Array.Exists(m_Of, b => b.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => Array.Exists(m_Of, b => b.wasReleasedThisFrame);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control()
        {
            x = Add("x", new AxisControl());
            y = Add("y", new AxisControl());
        }

        public AxisControl x { get; }
        public AxisControl y { get; }
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        internal override bool actuated => ReadValue().sqrMagnitude > 0.25f;
    }

    public class StickControl : Vector2Control
    {
        public StickControl()
        {
            up = Add("up", new ButtonControl());
            down = Add("down", new ButtonControl());
            left = Add("left", new ButtonControl());
            right = Add("right", new ButtonControl());
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        /// <summary>
        /// The direction buttons are separate controls whose values are added to x and y, and no
        /// deadzone is applied, while Unity derives up, down, left and right from the stick's own x
        /// and y and processes gamepad sticks with a deadzone.
        /// </summary>
        public override Vector2 ReadValue() => base.ReadValue() + new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }

    public class DpadControl : StickControl { }
}
