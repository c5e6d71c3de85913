// Stand-in for Unity's engine: the host's (and tests') side of input — what the player's keyboard, mouse
// and input devices would report. Scripts read it through UnityEngine.Input and the Input System.
namespace UnityEngine.StandIn
{
    public static class InputState
    {
        public static void SetKey(KeyCode key, bool down) => Input.s_Keys.Set(key, down);
        public static void SetMouseButton(int button, bool down) => Input.s_Keys.Set(Input.MouseKey(button), down);
        /// <summary>A named button of the project's Input Manager (e.g. "LandingGear").</summary>
        public static void SetButton(string name, bool down) => Input.s_Buttons.Set(name, down);
        /// <summary>An axis value (a stick or a custom axis); null hands the axis back to its default source.</summary>
        public static void SetAxis(string name, float? value)
        {
            if (value.HasValue) Input.s_Axes[name] = value.Value;
            else Input.s_Axes.Remove(name);
        }
        /// <summary>The pointer in screen pixels (origin bottom-left, as Unity's).</summary>
        public static void SetMousePosition(Vector2 position) => Input.s_NextMousePosition = position;
        /// <summary>Wheel notches since the last frame (y: +1 per notch away from the user).</summary>
        public static void Scroll(Vector2 notches) => Input.s_PendingScroll += notches;
    }

    public static partial class Engine
    {
        static partial void BeginFrameInput()
        {
            TypedInput.Apply();
            Input.BeginFrame();
        }
        static partial void ResetInput()
        {
            Input.Clear();
            TypedInput.Clear();
        }
    }
}
