// Stand-in for the Unity engine's immediate-mode GUI, input, screen and time. Nothing is drawn:
// each control is recorded for the host to read (Host.Drawn), and the host's queued clicks, text
// and slider values are answered by the controls they name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, F7 }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter }
    public enum TextClipping { Clip }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These can be set here; Unity's Screen.width and Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Bottom-left origin, as in the engine; set by the host.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key)
        {
            // This stays true for as long as the key remains in KeysDown. Unity's GetKeyDown is
            // true only in the frame the key went down.
            return KeysDown.Contains(key);
        }
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public bool isMouse { get; set; }

        /// <summary>Top-left origin, as IMGUI uses.</summary>
        public Vector2 mousePosition { get; set; }

        /// <summary>Marks the event as used: it no longer counts as a mouse event.</summary>
        public void Use()
        {
            isMouse = false;
        }
    }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Only the font size, style, alignment and clipping are copied. Unlike Unity's copy
        /// constructor, the state backgrounds, text colours, padding and margin start fresh.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
        }

        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
        public GUIStyleState onActive { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public static GUIContent none => new GUIContent(string.Empty, string.Empty);

        public string text { get; }
        public string tooltip { get; }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string _nextControlName;

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();
        public static string tooltip { get; set; } = string.Empty;

        public static void Box(Rect rect, string text, GUIStyle style) => Host.Record("Box", rect, text, null);

        public static bool Button(Rect rect, GUIContent content, GUIStyle style)
        {
            return Host.Record("Button", rect, content.text, content.tooltip) && enabled && (Host.TakeClick(content.text, content.tooltip) || Host.TakeClickAt(rect));
        }

        /// <summary>
        /// This does nothing here; in Unity it lets the user drag the window by that area.
        /// </summary>
        public static void DragWindow(Rect rect)
        {
        }

        public static void DrawTexture(Rect rect, Texture texture) => Host.Record("Texture", rect, texture?.name, null);

        public static void DrawTexture(Rect rect, Texture texture, ScaleMode scaleMode, bool alphaBlend) => Host.Record("Texture", rect, texture?.name, null);

        public static void DrawTextureWithTexCoords(Rect rect, Texture texture, Rect texCoords, bool alphaBlend) => Host.Record("Texture", rect, texture?.name, null);

        public static void Label(Rect rect, string text, GUIStyle style) => Host.Record("Label", rect, text, null);

        public static void SetNextControlName(string name)
        {
            _nextControlName = name;
        }

        internal static string TakeControlName()
        {
            string name = _nextControlName;
            _nextControlName = null;
            return name;
        }

        /// <summary>
        /// Here the window function runs at once, inside this call. The rect comes back unchanged,
        /// since no window can be dragged.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style)
        {
            Host.Record("Window", rect, text, null);
            func(id);
            return rect;
        }
    }

    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position is returned as given, so the view never scrolls; Unity's version returns
        /// the position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// Layout options carry no value here and are ignored by every layout call.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Host.Record("Button", null, text, null) && GUI.enabled && Host.TakeClick(text, null);
        }

        public static void Label(string text, params GUILayoutOption[] options) => Host.Record("Label", null, text, null);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Host.Record("Label", null, text, null);

        public static void Label(Texture image, params GUILayoutOption[] options) => Host.Record("Texture", null, image?.name, null);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Host.Record("Toggle", null, text, value ? "on" : "off");
            return GUI.enabled && Host.TakeClick(text, null) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            string name = GUI.TakeControlName();
            Host.Record("TextField", null, text, null, name);
            return name != null && GUI.enabled && Host.TakeText(name, out string typed) ? typed : text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            int index = Host.NextSliderIndex();
            Host.Record("Slider", null, value.ToString("0.###"), null);
            return GUI.enabled && Host.TakeSlider(index, out float set) ? Mathf.Clamp(set, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue)) : value;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always starts at the origin; Unity's version gives the slot the layout
        /// reserves.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
