// Stand-in for the Input System's devices (Keyboard, Mouse), the Key enum and InputSystem.FindControls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> controls = new List<ButtonControl>();
        internal InputDevice(string name) : base(null, name, name) { }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here. In the Input System it is null while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] _keys;

        Keyboard() : base("Keyboard")
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            foreach (var k in all)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                string shown = n.StartsWith("Digit") ? n.Substring(5) : Regex.Replace(n, "(?<=[a-z0-9])(?=[A-Z])", " ");
                // Control names come from the enum, so Digit1 is "digit1" here, where the Input
                // System names that key "1".
                controls.Add(_keys[(int)k] = new KeyControl(this, k, char.ToLowerInvariant(n[0]) + n.Substring(1), shown));
            }
        }

        public KeyControl this[Key key] => key > Key.None && (int)key < _keys.Length ? _keys[(int)key]
            : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl iKey => this[Key.I];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        Mouse() : base("Mouse")
        {
            controls.Add(leftButton = new ButtonControl(this, "leftButton", "Left Button", "LMB"));
            controls.Add(rightButton = new ButtonControl(this, "rightButton", "Right Button", "RMB"));
            controls.Add(middleButton = new ButtonControl(this, "middleButton", "Middle Button", "MMB"));
        }
    }

    public static class InputSystem
    {
        // Paths such as "<Keyboard>/f", "<Mouse>/leftButton" or "/Keyboard/space"; names match in any case.
        public static List<InputControl> FindControls(string path)
        {
            var found = new List<InputControl>();
            var m = Regex.Match(path ?? "", @"^\s*(?:<(\w+)>|/(\w+))/(\w+)\s*$");
            if (!m.Success) return found;
            string dev = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, ctl = m.Groups[3].Value;
            foreach (InputDevice d in new InputDevice[] { Keyboard.current, Mouse.current })
                if (d.name.Equals(dev, StringComparison.OrdinalIgnoreCase))
                    foreach (var c in d.controls)
                        if (c.name.Equals(ctl, StringComparison.OrdinalIgnoreCase)) found.Add(c);
            return found;
        }
    }
}
