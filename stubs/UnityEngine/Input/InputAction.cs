// Stand-in for Unity's Input System package: InputAction with one binding, read from the same input state as
// the legacy Input manager (UnityEngine.StandIn.InputState): "<Keyboard>/w", "<Mouse>/leftButton",
// "<Mouse>/position", "<Pointer>/position", "<Mouse>/scroll".
using System;

namespace UnityEngine.InputSystem
{
    // The name, type, interactions, processors and expected control type are not read: one binding decides.
    public partial class InputAction : IDisposable
    {
        private const float PressPoint = 0.5f;
        private readonly string m_Binding;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Binding = binding;
        }

        private bool enabled;

        public void Enable() => enabled = true;
        public void Dispose() => enabled = false;

        /// <summary>True while the bound control is actuated past the press point (a disabled action reads nothing).</summary>
        public bool IsPressed() => enabled && Actuation() >= PressPoint;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object value = typeof(TValue) == typeof(Vector2) ? (object)ReadVector() : (object)Actuation();
            return value is TValue v ? v : throw new InvalidOperationException(
                "Cannot read value of type '" + typeof(TValue).Name + "' from binding '" + m_Binding + "'");
        }

        private float Actuation()
        {
            KeyCode? key = KeyOf(m_Binding);
            return key.HasValue ? (Input.GetKey(key.Value) ? 1f : 0f) : ReadVector().magnitude;
        }

        private Vector2 ReadVector()
        {
            switch (Control(m_Binding))
            {
                case "position": return Input.s_MousePosition;
                case "scroll": return Input.s_ScrollDelta * 120f; // the Input System reports wheel deltas in "clicks" of 120
                case "delta": return Input.s_MouseDelta;
                default: return Vector2.zero;
            }
        }

        private static string Control(string path)
        {
            int slash = path?.LastIndexOf('/') ?? -1;
            return slash < 0 ? "" : path.Substring(slash + 1);
        }

        /// <summary>The key a binding path names: "&lt;Keyboard&gt;/w", "&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/leftButton", ...</summary>
        internal static KeyCode? KeyOf(string path)
        {
            string control = Control(path);
            if (path == null || control.Length == 0) return null;
            if (path.StartsWith("<Mouse>", StringComparison.Ordinal) || path.StartsWith("<Pointer>", StringComparison.Ordinal))
            {
                switch (control)
                {
                    case "leftButton": case "press": return KeyCode.Mouse0;
                    case "rightButton": return KeyCode.Mouse1;
                    case "middleButton": return KeyCode.Mouse2;
                    default: return null;
                }
            }
            if (!path.StartsWith("<Keyboard>", StringComparison.Ordinal)) return null;
            switch (control)
            {
                case "enter": return KeyCode.Return;
                case "backquote": return KeyCode.BackQuote;
                case "leftShift": return KeyCode.LeftShift;
                case "rightShift": return KeyCode.RightShift;
                case "leftCtrl": return KeyCode.LeftControl;
                case "rightCtrl": return KeyCode.RightControl;
                case "leftAlt": return KeyCode.LeftAlt;
                case "rightAlt": return KeyCode.RightAlt;
                case "upArrow": return KeyCode.UpArrow;
                case "downArrow": return KeyCode.DownArrow;
                case "leftArrow": return KeyCode.LeftArrow;
                case "rightArrow": return KeyCode.RightArrow;
                case "leftBracket": return KeyCode.LeftBracket;
                case "rightBracket": return KeyCode.RightBracket;
            }
            try { return Input.KeyFromName(control); }
            catch (ArgumentException) { return null; }
        }
    }
}
