using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Reports whether submit is held by polling: the UI input module's
    /// submit action, else the project's UI/Submit action, else Enter,
    /// Space or the gamepad's south button.
    /// </summary>
    public sealed class InputSystemHoldInput : IHoldInput
    {
        public bool isSubmitHeld
        {
            get
            {
                var es = EventSystem.current;
                // The module's submit is used only while enabled, so a disabled action falls
                // through to the next source.
                if (es != null && es.currentInputModule is InputSystemUIInputModule module
                    && module.submit != null && module.submit.action != null && module.submit.action.enabled)
                {
                    return module.submit.action.IsPressed();
                }

                var actions = InputSystem.actions;
                // Looked up without throwing, since a project may have no UI/Submit action.
                var submit = actions != null ? actions.FindAction("UI/Submit", throwIfNotFound: false) : null;
                if (submit != null && submit.enabled)
                {
                    return submit.IsPressed();
                }

                // Last fallback reads devices directly; either Enter key, Space or the gamepad's
                // south button counts as held.
                var keyboard = Keyboard.current;
                var gamepad = Gamepad.current;
                return (gamepad != null && gamepad.buttonSouth.isPressed)
                    || (keyboard != null
                        && (keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed || keyboard.spaceKey.isPressed));
            }
        }
    }
}
