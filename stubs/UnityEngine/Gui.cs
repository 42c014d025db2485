// Stand-in for Unity's IMGUI (GUI, GUIStyle, GUISkin, GUIContent, Event, Screen). Each frame
// OnGUI runs once as a Repaint pass whose controls are recorded in GUI.Drawn (absolute rects and
// texts), so a run can read a window. GUI.Click(point) queues a click: the next frame runs an
// extra MouseUp pass in which the Button or Toggle under that point reacts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// RunFrame picks the behaviours that define OnGUI, and Pass calls each active one with a
    /// shared Event.current, resetting the offset stack and GUI.enabled first. Window,
    /// BeginScrollView and BeginGroup push offsets, so Record and Clicked both test rects in screen
    /// coordinates. Controls collect in a fresh list that replaces Drawn only after the Repaint
    /// pass ends. A MouseUp pass records nothing.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public partial class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);
        public int button { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public string tooltip { get; set; }
        public Texture image { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public partial class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = other.border; margin = other.margin; padding = other.padding; overflow = other.overflow;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; clipping = other.clipping; name = other.name;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public TextClipping clipping { get; set; }
        public float lineHeight => Math.Max(fontSize, 13) * 1.2f;
        /// <summary>
        /// Sizes come from a fixed width per character and the larger of fontSize and 13, not from
        /// measuring the font as Unity does.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content?.text?.Length ?? 0) * Math.Max(fontSize, 13) * 0.55f + padding.horizontal, lineHeight + padding.vertical);
        public float CalcHeight(GUIContent content, float width)
        {
            float line = (content?.text?.Length ?? 0) * Math.Max(fontSize, 13) * 0.55f;
            int lines = wordWrap && width > 0 ? Math.Max(1, (int)Math.Ceiling(line / width)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Surface", position, null);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Surface", position, content?.text);
        /// <summary>
        /// Gives a new default style with only the name set, whereas Unity looks the name up in the
        /// current skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public Font font { get; set; }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public partial class Font : Object { }

    public static partial class Screen
    {
        /// <summary>
        /// Settable here to simulate a resolution; Unity's are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Always 96 here, whereas Unity reports the device's value.
        /// </summary>
        public static float dpi => 96f;
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);
        /// <summary>One control drawn in the last Repaint pass, in screen coordinates.</summary>
        public sealed class Control
        {
            public string Kind; public Rect Rect; public string Text; public bool Enabled; public bool Value;
            public override string ToString() => Kind + " " + Rect + " '" + Text + "'" + (Enabled ? "" : " disabled");
        }

        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        private static Vector2 offset;
        private static Vector2? click;
        private static List<Control> drawing = new List<Control>();
        private static GUISkin defaultSkin;
        public static IReadOnlyList<Control> Drawn { get; private set; } = new List<Control>();
        public static GUISkin skin { get => defaultSkin ?? (defaultSkin = new GUISkin()); set => defaultSkin = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static bool changed { get; set; }
        /// <summary>
        /// Stored but never applied to recorded or clicked rects, unlike Unity, which transforms
        /// GUI drawing by it.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Queues a click at a screen point; the next frame's OnGUI reacts to it.</summary>
        public static void Click(Vector2 point) => click = point;

        /// <summary>
        /// Unlike Unity, no Layout, MouseDown or keyboard events are sent; a queued click arrives
        /// as a lone MouseUp.
        /// </summary>
        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            var gui = behaviours.Where(b => Player.Message(b.GetType(), "OnGUI") != null).ToList();
            if (click.HasValue) {
                Vector2 at = click.Value;
                click = null;
                Pass(gui, new Event { type = EventType.MouseUp, mousePosition = at });
            }
            drawing = new List<Control>();
            Pass(gui, new Event { type = EventType.Repaint });
            Drawn = drawing;
        }

        private static void Pass(List<MonoBehaviour> gui, Event e)
        {
            foreach (MonoBehaviour behaviour in gui) {
                if (!behaviour.isActiveAndEnabled) continue;
                Event.current = e;
                offset = Vector2.zero;
                offsets.Clear();
                enabled = true;
                Player.Send(behaviour, "OnGUI");
            }
            // Outside a pass Event.current is a default Repaint event here, whereas Unity gives
            // null outside OnGUI.
            Event.current = new Event();
        }

        internal static Rect Absolute(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);

        internal static void Record(string kind, Rect rect, string text, bool value = false)
        {
            if (Event.current.type == EventType.Repaint)
                drawing.Add(new Control { Kind = kind, Rect = Absolute(rect), Text = text, Enabled = enabled, Value = value });
        }

        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseUp || !enabled || !Absolute(rect).Contains(e.mousePosition)) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static void Label(Rect position, string text) => Record("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Label(Rect position, GUIContent content) => Record("Label", position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text);
        public static void Box(Rect position, string text) => Record("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content?.text);
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content?.text);
            return Clicked(position);
        }
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            Record("Toggle", position, content?.text, value);
            return Clicked(position) ? !value : value;
        }
        /// <summary>
        /// Always returns the text unchanged, since no keyboard input reaches it, unlike Unity's
        /// editable field.
        /// </summary>
        public static string TextField(Rect position, string text) { Record("TextField", position, text); return text; }
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("Texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("Texture", position, image?.name);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record("Texture", position, image?.name);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Record("Texture", position, image?.name);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        /// <summary>
        /// Returns clientRect unchanged and DragWindow does nothing here, so windows never move,
        /// unlike Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record("Window", clientRect, content?.text);
            Push(Absolute(clientRect).position - offset);
            try { func(id); } finally { Pop(); }
            return clientRect;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, skin.horizontalScrollbar, skin.verticalScrollbar);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            BeginScrollView(position, scrollPosition, viewRect);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, horizontalScrollbar, verticalScrollbar);
        /// <summary>
        /// Scroll position and scrollbars never change and content is not clipped, unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Record("ScrollView", position, null);
            Push(position.position - scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();
        public static void EndScrollView(bool handleScrollWheel) => Pop();
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue)
        {
            Record("Scrollbar", position, null);
            return value;
        }
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) =>
            VerticalScrollbar(position, value, size, topValue, bottomValue);
        public static void BeginGroup(Rect position) => Push(position.position);
        public static void EndGroup() => Pop();

        private static void Push(Vector2 delta) { offsets.Push(offset); offset += delta; }
        private static void Pop() { if (offsets.Count > 0) offset = offsets.Pop(); }
    }
}
