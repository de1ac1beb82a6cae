// Stand-in for UnityEngine's immediate-mode GUI: not the real engine, nothing is drawn. Each
// Label, Box and DrawTexture call of the frame is recorded in GUI.Drawn so a run can print it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new();
    }
    public class GUISkin { public GUIStyle label { get; } = new(); public GUIStyle box { get; } = new(); }

    public static class GUI
    {
        /// <summary>One recorded draw call: its kind ("Label", "Box", "Texture"), rectangle and text.</summary>
        public readonly record struct Draw(string Kind, Rect Rect, string Text, Color Color);
        public static readonly List<Draw> Drawn = new();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new();
        internal static void BeginFrame() => Drawn.Clear();
        public static void Label(Rect r, string text) => Drawn.Add(new("Label", r, text, color));
        /// <summary>
        /// The style argument is ignored in this stub, which records only the rectangle, text and
        /// colour, whereas Unity lays out and draws the text with the style.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Drawn.Add(new("Label", r, text, color));
        public static void Box(Rect r, string text) => Drawn.Add(new("Box", r, text, color));
        public static void Box(Rect r, string text, GUIStyle style) => Drawn.Add(new("Box", r, text, color));
        public static void DrawTexture(Rect r, Texture t) => Drawn.Add(new("Texture", r, t?.name, color));
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) => DrawTexture(r, t);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) => DrawTexture(r, t);
        /// <summary>
        /// This does nothing in this stub, whereas in Unity the controls drawn before EndGroup are
        /// placed relative to the group rectangle and clipped to it.
        /// </summary>
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
    }
}
