// Stand-in for the Input System's device state: lets the start and the tests press or hold a key or button.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSim
    {
        static readonly List<(ButtonControl c, float seconds)> s_queued = new List<(ButtonControl, float)>();
        static readonly Dictionary<ButtonControl, float> s_held = new Dictionary<ButtonControl, float>();    // seconds still to hold, this frame included

        internal static int Frame { get; private set; }

        // The first key that went down in this frame (IMGUI turns it into a KeyDown event), else None.
        internal static Key KeyDownThisFrame { get; private set; }

        // Down in the next frame only: wasPressedThisFrame in that frame, isPressed until it ends.
        public static void Press(string control) => s_queued.Add((Find(control), 0f));

        // Down from the next frame on, for that many seconds of game time (at least one frame).
        public static void Hold(string control, float seconds) => s_queued.Add((Find(control), Math.Max(0f, seconds)));

        // Called by EngineLoop at the start of every frame.
        public static void BeginFrame()
        {
            Frame++;
            KeyDownThisFrame = Key.None;
            foreach (var c in s_held.Keys.ToList())
                if ((s_held[c] -= EngineLoop.DeltaTime) < 1e-4f) Up(c);
            foreach (var (c, seconds) in s_queued)
            {
                if (!c.down)
                {
                    c.down = true; c.downFrame = Frame;
                    if (KeyDownThisFrame == Key.None && c is KeyControl k) KeyDownThisFrame = k.keyCode;
                }
                s_held[c] = Math.Max(seconds, s_held.TryGetValue(c, out float left) ? left : 0f);
            }
            s_queued.Clear();
        }

        public static void Reset()
        {
            s_queued.Clear();
            foreach (var c in s_held.Keys.ToList()) Up(c);
            KeyDownThisFrame = Key.None;
        }

        static void Up(ButtonControl c) { c.down = false; s_held.Remove(c); }

        // A Key name ("F8", "w", "LeftArrow", "Enter", a digit), a mouse button ("leftButton") or a path ("<Keyboard>/f").
        static ButtonControl Find(string control)
        {
            string s = (control ?? "").Trim();
            if (s.Length == 1 && char.IsDigit(s[0])) s = "Digit" + s;
            if (s.Contains('/')) return InputSystem.FindControls(s).OfType<ButtonControl>().FirstOrDefault() ?? throw new ArgumentException("unknown control: " + control);
            if (!char.IsDigit(s.FirstOrDefault()) && Enum.TryParse(s, true, out Key k) && k != Key.None) return Keyboard.current[k];
            return Mouse.current.controls.FirstOrDefault(b => b.name.Equals(s, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("unknown key or button: " + control);
        }
    }
}
