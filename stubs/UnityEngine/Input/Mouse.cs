// Stand-in for Unity's Input System package: the mouse device (always present here), read from the input state.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class Mouse
    {
        private static readonly Mouse s_Current = new Mouse();

        public static Mouse current => s_Current;

        /// <summary>The pointer in screen pixels, origin bottom-left.</summary>
        public Vector2Control position { get; } = new Vector2Control(() => Input.s_MousePosition);
    }
}
