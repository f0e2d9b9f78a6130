// Stand-in for Unity's input system: the keyboard and the mouse, whose keys the host presses, holds and
// releases.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class ButtonControl
    {
        internal bool held, pending, downForFixed;
        internal int downFrame = -1;
        public bool isPressed => held || downFrame == Time.frameCount;
        public bool wasPressedThisFrame => downFrame == Time.frameCount;
        /// <summary>Went down since the last fixed step: a press is seen by the next FixedUpdate even in a frame without one.</summary>
        public bool wasPressedThisFixedStep => downForFixed;

        internal void BeginFrame()
        {
            if (!pending) return;
            pending = false;
            downFrame = Time.frameCount;
            downForFixed = true;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        /// <summary>The host: the key goes down for the next frame.</summary>
        public void Press(Key key) => this[key].pending = true;
        /// <summary>The host: the key goes down and stays down until Release.</summary>
        public void Hold(Key key) { if (!this[key].held) this[key].pending = true; this[key].held = true; }
        public void Release(Key key) => this[key].held = false;

        internal void BeginFrame() { foreach (var k in keys.Values) k.BeginFrame(); }
        internal void EndFixedStep() { foreach (var k in keys.Values) k.downForFixed = false; }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        /// <summary>The host: the left button goes down for the next frame.</summary>
        public void Click() => leftButton.pending = true;
        internal void BeginFrame() => leftButton.BeginFrame();
    }
}
