// Stand-in for the engine's immediate-mode GUI (GUI, GUIStyle, GUISkin), Screen and Cursor.
// GUI keeps what was drawn in the current frame in GUI.DrawnThisFrame so that a run can read it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum CursorLockMode { None, Locked, Confined }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public bool richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white }, wordWrap = true };
    }

    public class GUI
    {
        public enum DrawKind { Label, Texture, TextureWithTexCoords }

        // One draw call: the colour is the one it shows in (a label's text colour tinted by GUI.color
        // and contentColor, a texture's GUI.color).
        public readonly record struct Drawn(DrawKind Kind, Rect Rect, string Text, Color Color);

        static readonly List<Drawn> drawn = new List<Drawn>();
        static int drawnFrame = -1;

        // Hooked when the assembly loads, so the list empties as each frame's GUI begins.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => FrameLoop.GuiFrameStarted += () => { drawn.Clear(); drawnFrame = Time.frameCount; };

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; } = Color.white;
        public static GUISkin skin { get; } = ScriptableObject.CreateInstance<GUISkin>();

        // What was drawn in the current frame (empty once a new frame has begun).
        public static List<Drawn> DrawnThisFrame { get { Sync(); return drawn; } }

        static void Sync()
        {
            if (drawnFrame == Time.frameCount) return;
            drawn.Clear();
            drawnFrame = Time.frameCount;
        }

        static void Add(Drawn d) { Sync(); drawn.Add(d); }

        public static void Label(Rect position, string text, GUIStyle style) =>
            Add(new Drawn(DrawKind.Label, position, text, style.normal.textColor * color * contentColor));

        public static void DrawTexture(Rect position, Texture image) =>
            Add(new Drawn(DrawKind.Texture, position, null, color));

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            Add(new Drawn(DrawKind.TextureWithTexCoords, position, null, color));
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
