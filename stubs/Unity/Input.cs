// Stand-in for the Unity input system (the engine can't be had here): an action's callback context,
// made by the caller with the phase it wants.
namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public InputActionPhase phase;
            public InputAction action;

            public CallbackContext(InputActionPhase phase, InputAction action = null)
            {
                this.phase = phase;
                this.action = action;
            }

            public bool performed => phase == InputActionPhase.Performed;
        }
    }
}
