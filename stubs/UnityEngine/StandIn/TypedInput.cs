// Stand-in for Unity's engine: the player's window. This player has none, so what a user does in one (keys, mouse,
// a click on a UI object, typing into an input field) and sees of its UI comes and goes as typed lines on a text
// reader (the host's standard input), read on a thread of their own and applied at the start of the next frame on
// the main thread. End of input changes nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class TypedInput
    {
        public const string Help =
            "key <KeyCode> [seconds] | button <name> [seconds] | axis <name> <value|off> | mouse <x> <y> | click <0|1|2> [seconds] | scroll <notches> | "
            + "press <name or path> | type <text> | focus <on|off> | screen";

        private static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        private static readonly Dictionary<string, Action<string>> s_HostLines = new Dictionary<string, Action<string>>();
        private static readonly List<(Action Release, double Due)> s_Held = new List<(Action, double)>();
        private static GameObject s_Hovered;

        /// <summary>Reads lines from <paramref name="reader"/> (standard input when null) until its end, on a background thread.</summary>
        public static void Listen(TextReader reader = null)
        {
            reader ??= Console.In;
            new Thread(() =>
            {
                for (string line; (line = reader.ReadLine()) != null;) s_Lines.Enqueue(line);
            }) { IsBackground = true, Name = "typed input" }.Start();
        }

        /// <summary>A line of the host's own: <paramref name="word"/> and the rest of the line, which <paramref name="run"/> gets on the
        /// main thread at the start of the next frame, as the window's lines.</summary>
        public static void AddLine(string word, Action<string> run) => s_HostLines[word] = run;

        /// <summary>Start of a frame: lets go what was held long enough, then runs the lines typed since the last frame.</summary>
        internal static void Apply()
        {
            for (int i = s_Held.Count - 1; i >= 0; i--)
                if (s_Held[i].Due <= Time.s_UnscaledTime + 1e-9) { s_Held[i].Release(); s_Held.RemoveAt(i); }
            while (s_Lines.TryDequeue(out string line))
            {
                try { Run(line.Trim()); }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
                {
                    Console.WriteLine("? " + line + "  (" + Help + ")");
                }
            }
        }

        internal static void Clear()
        {
            s_Held.Clear();
            s_Hovered = null;
        }

        private static void Run(string line)
        {
            if (line.Length == 0) return;
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "key":
                    if (char.IsDigit(w[1][0])) throw new FormatException();
                    KeyCode key = Enum.Parse<KeyCode>(w[1], true);
                    Hold(down => InputState.SetKey(key, down), w);
                    break;
                case "button": Hold(down => InputState.SetButton(w[1], down), w); break;
                case "axis": InputState.SetAxis(w[1], w[2] == "off" ? (float?)null : Number(w[2])); break;
                case "mouse":
                    InputState.SetMousePosition(new Vector2(Number(w[1]), Number(w[2])));
                    Hover(null);
                    break;
                case "click":
                    int button = int.Parse(w[1], CultureInfo.InvariantCulture);
                    if (button < 0 || button > 2) throw new FormatException();
                    Hold(down => InputState.SetMouseButton(button, down), w);
                    break;
                case "scroll": InputState.Scroll(new Vector2(0, Number(w[1]))); break;
                case "press": Press(rest); break;
                case "type": TypeText(rest); break;
                case "focus": Engine.SetApplicationFocus(w[1] == "on"); break;
                case "screen": ShowScreen(); break;
                default:
                    if (!s_HostLines.TryGetValue(w[0], out Action<string> hostLine)) throw new FormatException();
                    Script(() => hostLine(rest));
                    break;
            }
        }

        private static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Down now; up at the start of the frame the given seconds later (the next frame when none are given).</summary>
        private static void Hold(Action<bool> set, string[] w)
        {
            set(true);
            s_Held.Add((() => set(false), Time.s_UnscaledTime + (w.Length > 2 ? Number(w[2]) : 0)));
        }

        /// <summary>A click in the window on that UI object: the pointer comes over it, then its pointer-down and click
        /// handlers (a Button's onClick is its click).</summary>
        private static void Press(string path)
        {
            GameObject go = Named(path, false);
            if (go == null)
            {
                Console.WriteLine(Named(path, true) != null ? "press: " + path + " is not active" : "press: no object named " + path);
                return;
            }
            Hover(go);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
            Button btn = go.GetComponent<Button>();
            if (btn != null && !btn.IsInteractable()) { Console.WriteLine("press: " + path + " is not interactable"); return; }
            foreach (IPointerDownHandler h in go.GetComponents<IPointerDownHandler>()) Script(() => h.OnPointerDown(data));
            if (btn != null) Script(btn.onClick.Invoke);
            foreach (IPointerClickHandler h in go.GetComponents<IPointerClickHandler>()) Script(() => h.OnPointerClick(data));
        }

        /// <summary>The pointer leaves what it was over (and comes over <paramref name="go"/>).</summary>
        private static void Hover(GameObject go)
        {
            if (s_Hovered == go) return;
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
            if (s_Hovered) foreach (IPointerExitHandler h in s_Hovered.GetComponents<IPointerExitHandler>()) Script(() => h.OnPointerExit(data));
            s_Hovered = go;
            if (go) foreach (IPointerEnterHandler h in go.GetComponents<IPointerEnterHandler>()) Script(() => h.OnPointerEnter(data));
        }

        /// <summary>Runs a script's handler; what it throws is logged, as the event system does.</summary>
        private static void Script(Action handler)
        {
            try { handler(); }
            catch (Exception ex) { Engine.ReportException(ex); }
        }

        /// <summary>The first object whose name, the end of whose path ("btnLobby", "PauseMenu/btnLobby") or whose button's label
        /// (as <c>screen</c> shows it) is <paramref name="path"/>.</summary>
        private static GameObject Named(string path, bool includeInactive)
            => Object.FindObjectsOfType<Transform>(includeInactive).Select(t => t.gameObject)
                .FirstOrDefault(go => go.name == path || (PathOf(go.transform) + "/").EndsWith("/" + path.Trim('/') + "/", StringComparison.Ordinal)
                    || (go.GetComponent<Button>() is Button b && Label(b) == path));

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Typing into the focused input field (else the only active one): its text becomes <paramref name="text"/>.</summary>
        private static void TypeText(string text)
        {
            InputField[] fields = Object.FindObjectsOfType<InputField>();
            InputField field = fields.FirstOrDefault(f => f.isFocused) ?? (fields.Length == 1 ? fields[0] : null);
            if (field == null) Console.WriteLine("type: " + (fields.Length == 0 ? "no active input field" : "no input field has the focus (" + fields.Length + " active)"));
            else Script(() => field.text = text);
        }

        /// <summary>What the window would show of the UI: each active canvas's active buttons (with their labels) and texts.</summary>
        private static void ShowScreen()
        {
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
            {
                Console.WriteLine("== " + canvas.name);
                foreach (Button b in canvas.GetComponentsInChildren<Button>()) Console.WriteLine("  [" + b.name + "] " + Label(b));
                foreach (Text t in canvas.GetComponentsInChildren<Text>())
                    if (t.isActiveAndEnabled && t.text != "" && t.GetComponentInParent<Button>() == null) Console.WriteLine("  " + t.name + ": " + t.text.Replace("\n", " | "));
            }
        }

        /// <summary>A button's label: its own texts (not those of buttons inside it).</summary>
        private static string Label(Button b)
            => string.Join(" / ", b.GetComponentsInChildren<Text>().Where(t => t.isActiveAndEnabled && t.text != "" && t.GetComponentInParent<Button>() == b)
                .Select(t => t.text.Replace("\n", " | ")));
    }
}
