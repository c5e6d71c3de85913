// Stands in for the FluidFrenzy samples' UIVirtualInput (FluidFrenzy 1.2.12 sample scripts, not in the repository):
// the state of the on-screen touch joysticks. This desktop player shows none, so there is no virtual input, no
// joystick is being dragged and both sticks rest at zero.
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public static class UIVirtualInput
    {
        /// <summary>Whether the on-screen joysticks drive the cameras instead of the mouse.</summary>
        public static bool virtualInput => false;

        /// <summary>Whether a joystick is being dragged.</summary>
        public static bool dragging => false;

        /// <summary>A stick's deflection, -1..1 on each axis.</summary>
        public static Vector2 GetJoystickAxis(UIVirtualJoystick.JoystickId id) => Vector2.zero;
    }
}
