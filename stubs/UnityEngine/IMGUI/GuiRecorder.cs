// Stand-in for IMGUI's frame: records what GUI / GUILayout drew and takes queued clicks and slider values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class GuiRecorder
    {
        // Kind: "label", "button", "toggle", "slider", "texture". Text has rich-text tags removed.
        // Value: the toggle's bool or the slider's float as drawn (before this frame's change), the texture for "texture".
        // Color: GUI.color when it was drawn (the tint of a texture).
        public sealed record Item(string Kind, string Text, Rect Rect, object Value, bool Enabled)
        {
            public Color Color { get; init; }
        }

        static List<Item> s_frame = new List<Item>(), s_last = new List<Item>();
        static readonly List<string> s_clicks = new List<string>();
        static readonly Dictionary<int, float> s_sliders = new Dictionary<int, float>();
        static int s_sliderCount;
        static readonly Regex s_tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static IReadOnlyList<Item> LastFrame => s_last;

        // The frame's single OnGUI pass is a KeyDown event when a key went down this frame, else Repaint.
        public static void BeginFrame()
        {
            s_frame = new List<Item>();
            s_sliderCount = 0;
            GUI.ResetState();
            Key k = InputSim.KeyDownThisFrame;
            Event.current = k == Key.None ? new Event()
                : new Event { type = EventType.KeyDown, keyCode = Enum.TryParse(k.ToString(), out KeyCode c) ? c : KeyCode.None };
        }

        public static void EndFrame() => s_last = s_frame;

        public static void Reset()
        {
            s_frame = new List<Item>(); s_last = new List<Item>();
            s_clicks.Clear(); s_sliders.Clear(); s_sliderCount = 0;
            GUI.ResetState();
            Event.current = new Event();
        }

        // The next button or toggle drawn whose text contains this (any case) is clicked once.
        public static void Click(string textContains) => s_clicks.Add(textContains ?? "");

        // The index-th slider drawn in a frame (0-based) returns this value once.
        public static void SetSlider(int index, float value) => s_sliders[index] = value;

        // One line a control: "[button] START", "[toggle] Loop = True", "[slider 0] 30 (5..120)", "(disabled)" when greyed out.
        // A texture over the whole screen is "[tint] <GUI colour>", other textures are left out; a line equal to the one before (a shadowed label) is shown once.
        public static string Screen()
        {
            var sb = new StringBuilder();
            string prev = null;
            int slider = 0;
            foreach (var it in s_last)
            {
                bool tint = it.Kind == "texture" && it.Rect.width >= UnityEngine.Screen.width && it.Rect.height >= UnityEngine.Screen.height;
                if (it.Kind == "texture" && !tint) continue;
                string text = it.Text.Replace("\r", "").Replace("\n", " | ").Trim();
                string line = tint ? $"[tint] {it.Color}"
                    : it.Kind == "slider" ? $"[slider {slider++}] {text}"
                    : it.Kind == "toggle" ? $"[toggle] {text} = {it.Value}"
                    : $"[{it.Kind}] {text}";
                if (!it.Enabled) line += " (disabled)";
                if (line != prev) sb.AppendLine(line);
                prev = line;
            }
            return sb.ToString();
        }

        internal static string Plain(string s) => string.IsNullOrEmpty(s) ? "" : s_tags.Replace(s, "");

        internal static Item Record(string kind, string text, Rect rect, object value)
        {
            var it = new Item(kind, Plain(text), rect, value, GUI.enabled) { Color = GUI.color };
            s_frame.Add(it);
            return it;
        }

        // A queued click is used up by the first matching control, even a disabled one (which then does nothing).
        internal static bool Pressed(string kind, string text, Rect rect, object value)
        {
            var it = Record(kind, text, rect, value);
            int i = s_clicks.FindIndex(c => it.Text.Contains(c, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            s_clicks.RemoveAt(i);
            return it.Enabled;
        }

        internal static float Slider(Rect rect, float value, float lo, float hi)
        {
            int index = s_sliderCount++;
            var it = Record("slider", string.Format(CultureInfo.InvariantCulture, "{0:0.##} ({1:0.##}..{2:0.##})", value, lo, hi), rect, value);
            if (!s_sliders.Remove(index, out float v) || !it.Enabled) return value;
            return Mathf.Clamp(v, Math.Min(lo, hi), Math.Max(lo, hi));
        }
    }
}
