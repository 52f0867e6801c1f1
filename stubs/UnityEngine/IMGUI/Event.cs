// Stand-in for IMGUI's Event: the event of the current OnGUI pass (Repaint, or KeyDown in a frame where a key went down).
using System;

namespace UnityEngine
{
    public enum EventType { KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    // Only the legacy key codes the OnGUI code compares with; other keys arrive as None.
    public enum KeyCode { None = 0, A = 97, D = 100, RightArrow = 275, LeftArrow = 276 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public sealed class ExitGUIException : Exception { }
}
