// Stand-in for Unity's Input System package (UnityEngine.InputSystem): Keyboard.current reports the keys the
// host presses with UnityHost.SetKey. A key pressed between two frames shows as wasPressedThisFrame during
// the next UnityHost.Frame; isPressed holds while it is down.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        internal bool down, changedDown;
        public bool isPressed => down;
        public bool wasPressedThisFrame => changedDown;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        readonly HashSet<Key> _pressed = new HashSet<Key>(), _released = new HashSet<Key>();

        public KeyControl this[Key key]
        {
            get
            {
                lock (_keys)
                {
                    if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl();
                    return k;
                }
            }
        }

        // From the host: a press and a release before the same frame both count for it.
        internal void Set(Key key, bool down)
        {
            lock (_keys) (down ? _pressed : _released).Add(key);
        }

        internal void BeginFrame()
        {
            lock (_keys)
            {
                foreach (var k in _pressed) { var c = this[k]; c.changedDown = !c.down; c.down = true; }
                foreach (var k in _released) this[k].down = false;
                _pressed.Clear();
                _released.Clear();
            }
        }

        internal void EndFrame()
        {
            lock (_keys) foreach (var c in _keys.Values) { c.changedDown = false; }
        }
    }
}
