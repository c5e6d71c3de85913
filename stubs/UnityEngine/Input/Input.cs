// Stand-in for Unity's engine: the legacy Input manager. Its state is set by the host, a test or the renderer
// bridge's input injector (UnityEngine.StandIn.InputState); changes land at the start of the next frame, where
// GetKeyDown/GetKeyUp/GetButtonDown/... see them for exactly one frame, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        /// <summary>Held/pressed/released switches (keys, named buttons) with Unity's per-frame Down/Up.</summary>
        internal sealed class Switches<T>
        {
            internal readonly HashSet<T> Held = new HashSet<T>();
            private readonly HashSet<T> m_NextHeld = new HashSet<T>();
            private HashSet<T> m_Down = new HashSet<T>(), m_Up = new HashSet<T>();
            private HashSet<T> m_PendingDown = new HashSet<T>(), m_PendingUp = new HashSet<T>();

            public bool IsHeld(T key) => Held.Contains(key);
            public bool IsDown(T key) => m_Down.Contains(key);
            public bool IsUp(T key) => m_Up.Contains(key);

            public void Set(T key, bool down)
            {
                if (down ? m_NextHeld.Add(key) : m_NextHeld.Remove(key)) (down ? m_PendingDown : m_PendingUp).Add(key);
            }

            public void BeginFrame()
            {
                Held.Clear();
                Held.UnionWith(m_NextHeld);
                (m_Down, m_PendingDown) = (m_PendingDown, m_Down);
                (m_Up, m_PendingUp) = (m_PendingUp, m_Up);
                m_PendingDown.Clear();
                m_PendingUp.Clear();
            }

            public void Clear()
            {
                Held.Clear(); m_NextHeld.Clear(); m_Down.Clear(); m_Up.Clear(); m_PendingDown.Clear(); m_PendingUp.Clear();
            }
        }

        // Unity's default axis settings: keys move an axis at `sensitivity` units/s, it falls back at `gravity`, snapping through 0.
        private const float KeyAxisSensitivity = 3f, KeyAxisGravity = 3f, MouseAxisSensitivity = 0.1f;

        internal static readonly Switches<KeyCode> s_Keys = new Switches<KeyCode>();
        internal static readonly Switches<string> s_Buttons = new Switches<string>();
        internal static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> s_Smoothed = new Dictionary<string, float>();
        internal static Vector3 s_MousePosition, s_NextMousePosition;
        internal static Vector2 s_MouseDelta, s_ScrollDelta, s_PendingScroll;
        internal static Touch[] s_Touches = Array.Empty<Touch>();

        public static Vector3 mousePosition => s_MousePosition;
        public static Touch[] touches => (Touch[])s_Touches.Clone();
        public static int touchCount => s_Touches.Length;
        public static bool anyKey => s_Keys.Held.Count > 0 || s_Buttons.Held.Count > 0;

        public static bool GetKey(KeyCode key) => s_Keys.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => s_Keys.IsDown(key);
        public static bool GetKeyUp(KeyCode key) => s_Keys.IsUp(key);
        /// <summary>
        /// Only GetKeyDown takes a key name here. Unity also offers GetKey and GetKeyUp with a
        /// string name.
        /// </summary>
        public static bool GetKeyDown(string name) => s_Keys.IsDown(KeyFromName(name));

        public static bool GetMouseButton(int button) => s_Keys.IsHeld(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => s_Keys.IsDown(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => s_Keys.IsUp(MouseKey(button));

        // Named buttons are the project's Input Manager entries; the host or a test presses them by name.
        public static bool GetButton(string buttonName) => s_Buttons.IsHeld(buttonName);
        /// <summary>
        /// A button name that was never pressed just reads as not held or not down here. Unity
        /// throws an ArgumentException for a name missing from the Input Manager.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => s_Buttons.IsDown(buttonName);

        /// <summary>An axis set by the host (a stick, a custom Input Manager axis) as is; else Unity's default axes:
        /// Horizontal/Vertical from WASD and the arrows (smoothed), Mouse X/Y from the mouse motion, Mouse ScrollWheel from the wheel.</summary>
        public static float GetAxis(string axisName)
        {
            if (s_Axes.TryGetValue(axisName, out float value)) return value;
            return s_Smoothed.TryGetValue(axisName, out value) ? value : GetAxisRaw(axisName);
        }

        public static float GetAxisRaw(string axisName)
        {
            if (s_Axes.TryGetValue(axisName, out float value)) return value;
            switch (axisName)
            {
                case "Horizontal": return KeyAxis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return KeyAxis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return s_MouseDelta.x * MouseAxisSensitivity;
                case "Mouse Y": return s_MouseDelta.y * MouseAxisSensitivity;
                case "Mouse ScrollWheel": return s_ScrollDelta.y * MouseAxisSensitivity;
                // Any other axis name gives 0 here. Unity throws an ArgumentException for an axis
                // the Input Manager does not define.
                default: return 0f;
            }
        }

        private static float KeyAxis(KeyCode positive, KeyCode altPositive, KeyCode negative, KeyCode altNegative)
            => (GetKey(positive) || GetKey(altPositive) ? 1f : 0f) - (GetKey(negative) || GetKey(altNegative) ? 1f : 0f);

        internal static KeyCode MouseKey(int button) => KeyCode.Mouse0 + button;

        /// <summary>Unity's key names ("a", "1", "`", "space", "left shift", "up", "f1", ...).</summary>
        internal static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length >= 2 && n[0] == 'f' && int.TryParse(n.Substring(1), out int f) && f >= 1 && f <= 12) return KeyCode.F1 + (f - 1);
            // Only these names, a to z, 0 to 9 and f1 to f12 are known. Names Unity also accepts,
            // such as "f13" to "f15", "enter" or "mouse 3" to "mouse 6", throw here.
            switch (n)
            {
                case "`": return KeyCode.BackQuote;
                case "[": return KeyCode.LeftBracket;
                case "]": return KeyCode.RightBracket;
                case "space": return KeyCode.Space;
                case "return": return KeyCode.Return;
                case "escape": return KeyCode.Escape;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "mouse 0": return KeyCode.Mouse0;
                case "mouse 1": return KeyCode.Mouse1;
                case "mouse 2": return KeyCode.Mouse2;
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        /// <summary>Start of a frame: the changes since the last frame become this frame's Down/Up, motion and wheel deltas.</summary>
        internal static void BeginFrame()
        {
            s_Keys.BeginFrame();
            s_Buttons.BeginFrame();
            s_MouseDelta = (Vector2)(s_NextMousePosition - s_MousePosition);
            s_MousePosition = s_NextMousePosition;
            s_ScrollDelta = s_PendingScroll;
            s_PendingScroll = Vector2.zero;
            float dt = Time.unscaledDeltaTime;
            foreach (string axis in new[] { "Horizontal", "Vertical" })
            {
                float target = GetAxisRaw(axis);
                s_Smoothed.TryGetValue(axis, out float current);
                if (target != 0f && Math.Sign(target) != Math.Sign(current) && current != 0f) current = 0f;
                float step = (target != 0f ? KeyAxisSensitivity : KeyAxisGravity) * dt;
                s_Smoothed[axis] = Math.Abs(target - current) <= step ? target : current + Math.Sign(target - current) * step;
            }
        }

        internal static void Clear()
        {
            s_Keys.Clear();
            s_Buttons.Clear();
            s_Axes.Clear();
            s_Smoothed.Clear();
            s_MousePosition = s_NextMousePosition = Vector3.zero;
            s_MouseDelta = s_ScrollDelta = s_PendingScroll = Vector2.zero;
            s_Touches = Array.Empty<Touch>();
        }
    }
}
