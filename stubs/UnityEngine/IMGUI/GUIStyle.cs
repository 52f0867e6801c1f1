// Stand-in for IMGUI's styles and content: GUIStyle (with a rough text measure), GUIStyleState, GUIContent, GUISkin, RectOffset.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIContent
    {
        /// <summary>
        /// Gives a new empty content on each read in this stub, while Unity's GUIContent.none is
        /// one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        // Rough measure: a glyph is half the font size wide (a bit more in bold), a line 1.25 times as high.
        float Size => fontSize > 0 ? fontSize : 13f;
        float CharW => Size * (fontStyle == FontStyle.Normal ? 0.5f : 0.55f);
        string[] Lines(GUIContent c) => (richText ? GuiRecorder.Plain(c?.text) : c?.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            int longest = 0, n = 0;
            foreach (var l in Lines(content)) { longest = Math.Max(longest, l.Length); n++; }
            return new Vector2(longest * CharW + padding.horizontal, n * Size * 1.25f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = width - padding.horizontal;
            int n = 0;
            // Unlike Unity, which breaks lines at word boundaries by font metrics, this stub wraps
            // by character count: 30 characters at the default size 13 give 195 wide, so a label
            // 100 wide (inner 96) takes 3 lines, 3 × 16.25 + 3 = 51.75 high.
            foreach (var l in Lines(content))
                n += wordWrap && inner > CharW ? Math.Max(1, (int)Math.Ceiling(l.Length * CharW / inner)) : 1;
            return n * Size * 1.25f + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { richText = true, wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle verticalScrollbar = new GUIStyle();
    }
}
