using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Tellatia
{
    /// <summary>
    /// Resolves an action to the label of the device in use, so the HUD can offer
    /// an <c>F</c> on keyboard and an <c>A</c> on a gamepad. The actions themselves
    /// carry both bindings; only the label depends on which device was last used.
    /// </summary>
    /// <remarks>
    /// A static rather than a component, so every screen that shows prompts can use
    /// it without wiring. The previously-used device is remembered between polls, so
    /// the HUD keeps its current labels even when nothing is touched.
    /// </remarks>
    public static class InputGlyphs
    {
        /// <summary>
        /// Half deflection, so a resting stick or trigger with drift does not switch the labels to
        /// gamepad.
        /// </summary>
        private const float StickThreshold = 0.5f;
        /// <summary>Roughly four pixels: enough to clear sensor noise, low enough to feel instant.</summary>
        private const float MouseMoveThreshold = 4f;

        /// <summary>Which label set to use. Defaults to keyboard before anything is touched.</summary>
        public static bool UsingGamepad { get; private set; }

        /// <summary>Raised only when the set actually changes.</summary>
        public static event Action Changed;

        /// <summary>
        /// -1 never equals a frame count, so the first Poll always samples.
        /// </summary>
        private static int _polledFrame = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            UsingGamepad = false;
            // Drop subscribers left over from an earlier play session.
            Changed = null;
            _polledFrame = -1;
        }

        /// <summary>Sample the devices. Idempotent within a frame.</summary>
        public static void Poll()
        {
            int frame = Time.frameCount;
            if (_polledFrame == frame) return;
            _polledFrame = frame;

            var previous = UsingGamepad;

            var pad = Gamepad.current;
            // Gamepad wins when both kinds of device are used in the same frame. If neither is
            // used, the previous set stays.
            if (pad != null && GamepadActuated(pad))
                UsingGamepad = true;
            else if (KeyboardOrMouseUsed())
                UsingGamepad = false;

            if (UsingGamepad != previous)
                Changed?.Invoke();
        }

        private static bool GamepadActuated(Gamepad pad)
        {
            if (pad.buttonSouth.isPressed || pad.buttonEast.isPressed
                || pad.buttonWest.isPressed || pad.buttonNorth.isPressed
                || pad.leftShoulder.isPressed || pad.rightShoulder.isPressed
                || pad.startButton.isPressed || pad.selectButton.isPressed)
                return true;

            if (pad.leftTrigger.ReadValue() > StickThreshold
                || pad.rightTrigger.ReadValue() > StickThreshold)
                return true;

            // Either stick counts, so a player who has only moved a stick is not left
            // on the wrong labels.
            if (pad.leftStick.ReadValue().magnitude > StickThreshold
                || pad.rightStick.ReadValue().magnitude > StickThreshold)
                return true;

            // Any d-pad motion counts as well.
            return pad.dpad.ReadValue().sqrMagnitude > 0f;
        }

        private static bool KeyboardOrMouseUsed()
        {
            var keyboard = Keyboard.current;
            // Keyboard counts only on the frame a key goes down, but gamepad buttons count while
            // held. A held pad button therefore keeps the gamepad set.
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame) return true;

            var mouse = Mouse.current;
            if (mouse == null) return false;
            if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
                return true;
            // Squared comparison avoids a root: 4 pixels of movement in one frame becomes a
            // threshold of 16.
            if (mouse.delta.ReadValue().sqrMagnitude > MouseMoveThreshold * MouseMoveThreshold) return true;
            return mouse.scroll.ReadValue().sqrMagnitude > 0f;
        }

        /// <summary>The current device's label for an action. Empty when it has none.</summary>
        public static string For(InputAction action) => For(action, UsingGamepad);

        /// <summary>The label for an action under an explicit device set.</summary>
        /// <remarks>
        /// Call sites that know which screen owns the prompt pass that screen's own
        /// device set. The HUD uses the global <see cref="UsingGamepad"/>, which
        /// <see cref="Poll"/> only samples once a frame, so a screen polling on a
        /// different phase of the frame could resolve glyphs from a stale global set.
        /// </remarks>
        public static string For(InputAction action, bool gamepad)
        {
            if (action == null) return "";

            foreach (var binding in action.bindings)
            {
                // Composites and their parts are handled below; look for a plain
                // binding first.
                if (binding.isComposite || binding.isPartOfComposite) continue;

                // effectivePath includes user overrides, so a rebound control shows its new label.
                string path = binding.effectivePath;
                // The first plain binding for the device wins, so binding order decides which
                // label is shown.
                if (!IsFor(path, gamepad)) continue;
                return ForPath(path);
            }

            // The parts of the first matching composite are joined with '/', so a
            // pair reads as one "A/D", each part with its own glyph.
            string composite = "";
            foreach (var part in action.bindings)
            {
                if (part.isComposite)
                {
                    // A second composite header ends the scan once parts have been collected.
                    // Composites with no matching parts are skipped, and the scan moves on to the
                    // next one.
                    if (composite.Length > 0) break;
                    continue;
                }

                if (!part.isPartOfComposite || !IsFor(part.effectivePath, gamepad)) continue;
                // Parts join in binding order, e.g. a four-part keyboard composite reads
                // "W/A/S/D".
                composite = composite.Length == 0
                    ? ForPath(part.effectivePath)
                    : composite + "/" + ForPath(part.effectivePath);
            }

            return composite;
        }

        private static bool IsFor(string path, bool gamepad)
        {
            // Bindings with no path match neither device set.
            if (string.IsNullOrEmpty(path)) return false;
            return gamepad
                ? path.StartsWith("<Gamepad>", StringComparison.Ordinal)
                : path.StartsWith("<Keyboard>", StringComparison.Ordinal)
                    || path.StartsWith("<Mouse>", StringComparison.Ordinal);
        }

        /// <summary>A binding path into the short glyph the HUD draws.</summary>
        public static string ForPath(string path)
        {
            // Only the first slash splits off the device, so "<Gamepad>/dpad/up" yields "dpad/up".
            // This is why the cases below list two-segment names. A path with no slash is used
            // whole.
            int slash = path.IndexOf('/');
            string control = slash >= 0 ? path.Substring(slash + 1) : path;

            // Face buttons are named by position: the south button is drawn as "A"
            // on every gamepad.
            if (path.StartsWith("<Gamepad>", StringComparison.Ordinal))
            {
                switch (control)
                {
                    case "buttonSouth": return "A";
                    case "buttonEast":  return "B";
                    case "buttonWest":  return "X";
                    case "buttonNorth": return "Y";
                    case "leftShoulder":  return "LB";
                    case "rightShoulder": return "RB";
                    case "leftTrigger":   return "LT";
                    case "rightTrigger":  return "RT";
                    case "select": return "View";
                    case "start":  return "Menu";
                    case "leftStickPress":  return "LS";
                    case "rightStickPress": return "RS";
                    case "dpad/up":    return "Up";
                    case "dpad/down":  return "Down";
                    case "dpad/left":  return "Left";
                    case "dpad/right": return "Right";
                }
            }

            if (path.StartsWith("<Mouse>", StringComparison.Ordinal))
            {
                switch (control)
                {
                    case "leftButton":   return "LMB";
                    case "rightButton":  return "RMB";
                    case "middleButton": return "MMB";
                    case "scroll/down":
                    case "scroll/up":
                    case "scroll/y":
                    case "scroll":       return "Wheel";
                }
            }

            // Controls from any device that were not matched above also land here.
            switch (control)
            {
                case "escape":        return "Esc";
                case "enter":         return "Enter";
                case "numpadEnter":   return "Enter";
                case "space":         return "Space";
                case "tab":           return "Tab";
                case "backquote":     return "`";
                case "leftShift":
                case "rightShift":    return "Shift";
                case "rightCtrl":
                case "leftCtrl":      return "Ctrl";
                case "rightAlt":
                case "leftAlt":       return "Alt";
                case "backspace":     return "Backspace";
                default:
                    // OmitDevice leaves out the device name, so the label shows only the control.
                    return InputControlPath.ToHumanReadableString(path,
                        InputControlPath.HumanReadableStringOptions.OmitDevice, null);
            }
        }
    }
}
