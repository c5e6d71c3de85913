// Stands in for the FluidFrenzy samples' UIVirtualJoystick (FluidFrenzy 1.2.12 sample scripts, not in the
// repository), the on-screen touch joysticks. Only their ids are used here (see UIVirtualInput).
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public class UIVirtualJoystick : MonoBehaviour
    {
        public enum JoystickId { Left, Right }
    }
}
