// Stand-in for the input system's UI input module (UnityEngine.InputSystem.UI): holds the UI actions it reads.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionAsset actionsAsset { get; set; }
        public InputActionReference submit { get; set; }
        public InputActionReference cancel { get; set; }
        public InputActionReference move { get; set; }
        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
    }
}
