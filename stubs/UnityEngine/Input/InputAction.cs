// Stand-in for Unity's Input System package: InputAction with one binding, read from the same input state as
// the legacy Input manager (UnityEngine.StandIn.InputState): keys ("<Keyboard>/w") and mouse buttons ("<Mouse>/leftButton").
using System;

namespace UnityEngine.InputSystem
{
    // The name, type, interactions, processors and expected control type are not read: one binding decides.
    public partial class InputAction : IDisposable
    {
        private readonly string m_Binding;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Binding = binding;
        }

        private bool enabled;

        public void Enable() => enabled = true;
        public void Dispose() => enabled = false;

        /// <summary>True while the bound key or button is held (a disabled action reads nothing).</summary>
        public bool IsPressed()
        {
            KeyCode? key = KeyOf(m_Binding);
            return enabled && key.HasValue && Input.GetKey(key.Value);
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
