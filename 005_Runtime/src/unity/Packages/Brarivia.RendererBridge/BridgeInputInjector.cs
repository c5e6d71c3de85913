/*
 * Translates each page input event into engine input calls and remembers which keys, mouse buttons
 * and gamepad axes it has set, so that a focus loss or Dispose can undo them. After every event,
 * whether or not it was handled, InputObserved is raised with that event.
 */
using System;
using System.Collections.Generic;
using Brarivia.UnityContracts.V1;
using UnityEngine;
using UnityEngine.StandIn;

namespace Brarivia.RendererBridge.Input
{
  // Feeds the page's input into the engine's input state, as the player's own devices would: the pointer is the
  // mouse (page coordinates 0..1 from the top-left become screen pixels from the bottom-left), DOM key codes are
  // keys, a standard-mapping gamepad drives the Horizontal/Vertical axes and the joystick buttons. Losing focus
  // releases what the page holds down. Every injected input is then observed by the bridge's listeners.
  public sealed class BridgeInputInjector : IDisposable
  {
    /// <summary>
    /// Divides page wheel deltas: a DeltaY of 100 becomes one notch, negated so scrolling down
    /// gives -1.
    /// </summary>
    private const float WheelPixelsPerNotch = 100f;
    /// <summary>
    /// Keys currently held by injection, joystick buttons included, so repeats are dropped and
    /// ReleaseAll knows what to lift.
    /// </summary>
    private readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
    private readonly HashSet<int> _mouseButtons = new HashSet<int>();
    /// <summary>
    /// True while a connected gamepad with at least two axes owns Horizontal/Vertical, so
    /// ReleaseAll clears the axes only then.
    /// </summary>
    private bool _gamepadAxes;
    public event Action<UnityRenderInput> InputObserved;
    public void Inject(UnityRenderInputEventRequest request)
    {
      switch (request.Event)
      {
        case UnityRenderPointerInput pointer: Pointer(pointer); break;
        case UnityRenderKeyboardInput keyboard:
          var key = KeyFromCode(keyboard.Code);
          // Unmapped codes are ignored; any action other than "down" counts as a release.
          if (key != KeyCode.None) Key(key, keyboard.Action == "down");
          break;
        case UnityRenderFocusInput focus: if (!focus.Focused) ReleaseAll(); break;
        case UnityRenderGamepadInput gamepad: Gamepad(gamepad); break;
      }
      InputObserved?.Invoke(request.Event);
    }
    private void Pointer(UnityRenderPointerInput pointer)
    {
      // Example: X 0.25, Y 0.1 on an 800x600 screen gives pixel (200, 540).
      InputState.SetMousePosition(new Vector2((float)(pointer.X * Screen.width), (float)((1 - pointer.Y) * Screen.height)));
      var button = pointer.Button == 1 ? 2 : pointer.Button == 2 ? 1 : (int)pointer.Button; // DOM middle/right are Unity's 2/1
      if (pointer.Action == "wheel") InputState.Scroll(new Vector2((float)pointer.DeltaX, (float)-pointer.DeltaY) / WheelPixelsPerNotch);
      else if ((pointer.Action == "down" || pointer.Action == "up") && button >= 0 && button <= 2)
      {
        // Buttons outside 0..2, such as the DOM back and forward buttons, still move the pointer
        // but press nothing.
        var down = pointer.Action == "down";
        InputState.SetMouseButton(button, down);
        if (down) _mouseButtons.Add(button); else _mouseButtons.Remove(button);
      }
    }
    private void Gamepad(UnityRenderGamepadInput gamepad)
    {
      // All 20 joystick buttons are set on every event: a value of 0.5 or more is pressed, and a
      // disconnected pad or a missing index is released.
      for (var button = 0; button < 20; button++)
        Key(KeyCode.JoystickButton0 + button, gamepad.Connected && button < gamepad.Buttons.Count && gamepad.Buttons[button] >= 0.5);
      _gamepadAxes = gamepad.Connected && gamepad.Axes.Count >= 2;
      InputState.SetAxis("Horizontal", _gamepadAxes ? (float)gamepad.Axes[0] : (float?)null);
      InputState.SetAxis("Vertical", _gamepadAxes ? (float)-gamepad.Axes[1] : (float?)null); // the page's stick y points down
    }
    private void Key(KeyCode key, bool down)
    {
      // Add or Remove returning false means the key is already in that state, so duplicate downs
      // and stray ups make no call.
      if (down ? !_held.Add(key) : !_held.Remove(key)) return;
      InputState.SetKey(key, down);
    }
    private void ReleaseAll()
    {
      // Iterates a copy because Key removes from _held during the loop.
      foreach (var key in new List<KeyCode>(_held)) Key(key, false);
      foreach (var button in _mouseButtons) InputState.SetMouseButton(button, false);
      _mouseButtons.Clear();
      if (_gamepadAxes) { InputState.SetAxis("Horizontal", null); InputState.SetAxis("Vertical", null); _gamepadAxes = false; }
    }
    // DOM KeyboardEvent.code values (layout independent) to Unity keys; unknown codes map to None.
    public static KeyCode KeyFromCode(string code)
    {
      // Examples: "KeyQ" gives KeyCode.A + 16, which is Q, and "Digit7" gives Alpha7; lowercase or
      // longer names fall through.
      if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal) && code[3] >= 'A' && code[3] <= 'Z') return KeyCode.A + (code[3] - 'A');
      if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal) && char.IsDigit(code[5])) return KeyCode.Alpha0 + (code[5] - '0');
      // "F5" gives F1 + 4; "F13" or a non-numeric suffix such as "Fn" falls through to the switch
      // and maps to None.
      if (code.Length >= 2 && code[0] == 'F' && int.TryParse(code.Substring(1), out var f) && f >= 1 && f <= 12) return KeyCode.F1 + (f - 1);
      switch (code)
      {
        case "ArrowUp": return KeyCode.UpArrow;
        case "ArrowDown": return KeyCode.DownArrow;
        case "ArrowLeft": return KeyCode.LeftArrow;
        case "ArrowRight": return KeyCode.RightArrow;
        case "Space": return KeyCode.Space;
        case "Enter": case "NumpadEnter": return KeyCode.Return;
        case "Escape": return KeyCode.Escape;
        case "Tab": return KeyCode.Tab;
        case "Backspace": return KeyCode.Backspace;
        case "Backquote": return KeyCode.BackQuote;
        case "BracketLeft": return KeyCode.LeftBracket;
        case "BracketRight": return KeyCode.RightBracket;
        case "ShiftLeft": return KeyCode.LeftShift;
        case "ShiftRight": return KeyCode.RightShift;
        case "ControlLeft": return KeyCode.LeftControl;
        case "ControlRight": return KeyCode.RightControl;
        case "AltLeft": return KeyCode.LeftAlt;
        case "AltRight": return KeyCode.RightAlt;
        default: return KeyCode.None;
      }
    }
    public void Dispose()
    {
      ReleaseAll();
      // Clears subscribers so the injector holds no references to its listeners after disposal.
      InputObserved = null;
    }
  }
}
