// Stand-in for IMGUI's GUI and GUILayout: controls are recorded by GuiRecorder, which also answers queued clicks and slider values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        /// <summary>
        /// Read-only here; in Unity, GUI.skin can be replaced.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin();

        // Origin of the current scroll view / layout area, in screen coordinates.
        static readonly Stack<Vector2> s_origins = new Stack<Vector2>();
        static Vector2 s_origin;

        internal static void ResetState()
        {
            color = Color.white; enabled = true;
            s_origins.Clear(); s_origin = Vector2.zero;
            GUILayout.ResetState();
        }
        internal static Rect Abs(Rect r) => new Rect(r.x + s_origin.x, r.y + s_origin.y, r.width, r.height);
        internal static void PushOrigin(Vector2 local) { s_origins.Push(s_origin); s_origin += local; }
        internal static void PopOrigin() { if (s_origins.Count > 0) s_origin = s_origins.Pop(); }

        /// <summary>
        /// The style argument is not used here or by Button, while Unity draws the control with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Record("label", text, Abs(position), null);

        public static bool Button(Rect position, string text, GUIStyle style) => GuiRecorder.Pressed("button", text, Abs(position), null);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);

        public static bool Toggle(Rect position, bool value, string text) =>
            GuiRecorder.Pressed("toggle", text, Abs(position), value) ? !value : value;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            GuiRecorder.Slider(Abs(position), value, leftValue, rightValue);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        /// <summary>
        /// scaleMode is ignored here; Unity fits or crops the image by it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            GuiRecorder.Record("texture", image?.name, Abs(position), image);
        /// <summary>
        /// texCoords is ignored, so the whole texture is recorded; Unity draws only that part of
        /// it.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            GuiRecorder.Record("texture", image?.name, Abs(position), image);

        // No clipping or scrollbar: the content is only shifted by the scroll position.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            PushOrigin(position.position - scrollPosition + viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => PopOrigin();
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool height;
        internal readonly float value;
        internal GUILayoutOption(bool height, float value) { this.height = height; this.value = value; }
    }

    // No real layout: controls are stacked down (or across, in a horizontal group) with a small gap.
    public static class GUILayout
    {
        const float Gap = 4f;

        sealed class Group
        {
            public float x, y, w, cx, cy, maxX, maxY;
            public bool horiz, ownsOrigin;
            public Group(float x, float y, float w, bool horiz) { this.x = cx = maxX = x; this.y = cy = maxY = y; this.w = w; this.horiz = horiz; }
        }

        static readonly Stack<Group> s_groups = new Stack<Group>();
        static Group Top => s_groups.Peek();

        internal static void ResetState() { s_groups.Clear(); s_groups.Push(new Group(0, 0, 0, false)); }
        static GUILayout() => ResetState();

        static float? Opt(GUILayoutOption[] o, bool height)
        {
            float? v = null;
            if (o != null) foreach (var x in o) if (x.height == height) v = x.value;
            return v;
        }

        static Rect Place(float w, float h)
        {
            var g = Top;
            var r = g.horiz ? new Rect(g.cx, g.y, w, h) : new Rect(g.x, g.cy, w, h);
            if (g.horiz) g.cx += w + Gap; else g.cy += h + Gap;
            g.maxX = Math.Max(g.maxX, r.xMax); g.maxY = Math.Max(g.maxY, r.yMax);
            return r;
        }

        static Rect Next(string text, GUIStyle style, GUILayoutOption[] o)
        {
            var c = new GUIContent(text);
            float w = Opt(o, false) ?? (!Top.horiz && Top.w > 0 ? Top.w : style.CalcSize(c).x);
            return Place(w, Opt(o, true) ?? style.CalcHeight(c, w));
        }

        static void Begin(bool horiz, GUILayoutOption[] o, bool ownsOrigin = false)
        {
            var p = Top;
            float w = Opt(o, false) ?? (p.horiz ? 0 : p.w);
            var g = ownsOrigin ? new Group(0, 0, w, horiz) : new Group(p.horiz ? p.cx : p.x, p.horiz ? p.y : p.cy, w, horiz);
            g.ownsOrigin = ownsOrigin;
            s_groups.Push(g);
        }

        static void End(bool place)
        {
            if (s_groups.Count < 2) return;
            var g = s_groups.Pop();
            if (g.ownsOrigin) GUI.PopOrigin();
            if (place) Place(Math.Max(g.w, g.maxX - g.x), g.maxY - g.y);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(false, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(true, height);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(text, style, options), text, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(text, style, options), text, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float w = Opt(options, false) ?? (Top.w > 0 ? Top.w : 100f);
            return GUI.HorizontalSlider(Place(w, Opt(options, true) ?? 12f), value, leftValue, rightValue);
        }

        public static void Space(float pixels) { if (Top.horiz) Top.cx += pixels; else Top.cy += pixels; }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End(true);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End(true);

        public static void BeginArea(Rect screenRect)
        {
            GUI.PushOrigin(screenRect.position);
            s_groups.Push(new Group(0, 0, screenRect.width, false) { ownsOrigin = true });
        }
        public static void EndArea() => End(false);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            var p = Top;
            GUI.PushOrigin(new Vector2(p.horiz ? p.cx : p.x, p.horiz ? p.y : p.cy) - scrollPosition);
            Begin(false, options, true);
            return scrollPosition;
        }
        public static void EndScrollView() => End(true);
    }
}
