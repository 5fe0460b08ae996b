// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard reads the one
// key state that the host sets (Stubs.Keys); the project-wide actions can be switched off and on.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private static readonly Keyboard Device = new Keyboard();

        /// There is always a keyboard in the host.
        public static Keyboard current => Device;

        /// <summary>
        /// Each lookup builds a new KeyControl here, unlike Unity, which hands back the one control
        /// the device keeps for each key.
        /// </summary>
        public KeyControl this[Key key] => new KeyControl(ToKeyCode(key));
        public KeyControl escapeKey => this[Key.Escape];

        // The device's own names for the host's key codes.
        private static KeyCode ToKeyCode(Key key)
        {
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.NumLock: return KeyCode.Numlock;
            }
            string name = key.ToString();
            if (name.StartsWith("Digit")) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad")) name = "Keypad" + name.Substring(6);
            // Keys with no matching KeyCode here, such as PrintScreen or ContextMenu, get None and
            // so never read as pressed, unlike Unity, where every key has a live control.
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }
    }

    public class InputActionAsset
    {
        public bool enabled { get; private set; } = true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public static class InputSystem
    {
        /// The game's project-wide actions; set by the game's content.
        public static InputActionAsset actions { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private readonly KeyCode _code;
        internal KeyControl(KeyCode code) { _code = code; }
        public bool isPressed => _code != KeyCode.None && Stubs.Keys.Held(_code);
        public bool wasPressedThisFrame => _code != KeyCode.None && Stubs.Keys.Down(_code);
    }
}
