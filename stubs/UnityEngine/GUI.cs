// Stand-in for the game engine's immediate-mode GUI: events, styles, buttons, text fields, the
// automatic layout and scroll views. Text drawn on Repaint is recorded with its rectangle in
// screen pixels (GUI.Drawn), and textures are counted (GUI.TexturesDrawn): that is what the
// example host shows as the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        private EventType m_type;
        /// <summary>The pointer in screen pixels from the top left; mousePosition maps it into the current GUI space.</summary>
        public Vector2 screenMousePosition;
        public EventType rawType { get; private set; }
        public EventType type { get => m_type; set { m_type = value; if (value != EventType.Used) rawType = value; } }
        public Vector2 delta;
        public int button;
        public KeyCode keyCode;
        public char character;
        public Event() { }
        public Event(Event other)
        {
            screenMousePosition = other.screenMousePosition; m_type = other.m_type; rawType = other.rawType;
            delta = other.delta; button = other.button; keyCode = other.keyCode; character = other.character;
        }
        public static Event current { get; set; }
        public Vector2 mousePosition { get => GUI.ToLocal(screenMousePosition); set => screenMousePosition = GUI.ToScreen(value); }
        public bool isMouse => rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseMove || rawType == EventType.MouseDrag;
        /// <summary>
        /// Always false in this stub, so nothing can depend on Shift; Unity reports whether a Shift
        /// key is held during the event.
        /// </summary>
        public bool shift => false;
        public void Use() { if (m_type != EventType.Repaint && m_type != EventType.Layout) m_type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        /// <summary>
        /// Each read builds a new empty content in this stub, whereas Unity's GUIContent.none is
        /// one shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public float fixedWidth, fixedHeight;
        public string name = "";

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            name = other.name;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// A string here gives a new blank style that carries only the name, while Unity looks the
        /// name up in the current skin and uses the style it finds there.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };

        // One plain rule measures text: each character is half the font size wide, a line is 1.25
        // times the font size high. Rich-text tags take no room.
        internal float Size => fontSize > 0 ? fontSize : 13f;
        internal float LineHeight => Mathf.Ceil(Size * 1.25f);
        internal float TextWidth(string text) => GUI.Plain(text, richText).Length * Size * 0.5f;

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            float w = TextWidth(text) + padding.horizontal;
            float h = (text.Length > 0 ? LineHeight : 0f) + padding.vertical;
            if (content?.image != null) { w += content.image.width; h = Mathf.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string text = content?.text ?? "";
            if (!wordWrap || text.Length == 0) return CalcSize(content).y;
            float room = Mathf.Max(1f, width - padding.horizontal);
            int lines = Mathf.Max(1, Mathf.CeilToInt(TextWidth(text) / room));
            return lines * LineHeight + padding.vertical;
        }

        /// <summary>
        /// Only the text is recorded, and only on Repaint; the state flags, background, colours and
        /// image are ignored, whereas Unity draws the styled box and its content.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, content?.text);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which paints the style's background for the
        /// given state.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle { margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(2, 2, 1, 2), wordWrap = true, name = "label" };
        public GUIStyle button = new GUIStyle { margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter, name = "button" };
        public GUIStyle textField = new GUIStyle { margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(3, 3, 1, 2), clipping = TextClipping.Clip, name = "textfield" };
        public GUIStyle box = new GUIStyle { margin = new RectOffset(4, 4, 4, 4), padding = new RectOffset(4, 4, 4, 4), name = "box" };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15f, name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb = new GUIStyle { fixedWidth = 15f, name = "verticalscrollbarthumb" };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        private static readonly Stack<(Vector2 offset, Rect clip)> Groups = new Stack<(Vector2, Rect)>();
        private static Vector2 s_offset;
        private static Rect s_clip;
        private static Rect? s_pressed;
        private static string s_nextName;
        private static bool s_allSelected;
        private static readonly Dictionary<string, int> Named = new Dictionary<string, int>();
        private static int s_autoId;
        private static List<(string text, Rect rect)> s_drawing = new List<(string, Rect)>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;

        /// <summary>Each text drawn on the last Repaint, with its rectangle in screen pixels.</summary>
        public static IReadOnlyList<(string text, Rect rect)> Drawn { get; private set; } = new List<(string, Rect)>();

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x, p.y) - s_offset;
        }

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector3 p = matrix.MultiplyPoint(new Vector3(local.x + s_offset.x, local.y + s_offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.position), b = ToScreen(new Vector2(r.xMax, r.yMax));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        /// <summary>Whether a local point is inside the visible (clip) area.</summary>
        internal static bool Visible(Vector2 local) => s_clip.Contains(ToScreen(local));

        internal static string Plain(string text, bool rich) => rich ? Regex.Replace(text ?? "", "<[^>]+>", "") : text ?? "";

        /// <summary>How many textures the last Repaint drew with DrawTexture(rect, texture).</summary>
        public static int TexturesDrawn { get; private set; }
        private static int s_textures;

        internal static void BeginFrame()
        {
            s_drawing = new List<(string, Rect)>();
            s_textures = 0;
        }

        internal static void RunPass(Action onGui, Event e, object owner)
        {
            Event.current = e;
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            Groups.Clear();
            ResetIds();
            s_offset = Vector2.zero;
            s_clip = new Rect(0, 0, Screen.width, Screen.height);
            GUILayoutUtility.BeginPass(e.type == EventType.Layout, owner);
            onGui();
            if (e.type == EventType.Repaint) { Drawn = s_drawing; TexturesDrawn = s_textures; }
        }

        internal static void Record(Rect local, string text)
        {
            if (Event.current?.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect r = ToScreen(local);
            if (!r.Overlaps(s_clip) && r.width > 0f) return;
            s_drawing.Add((text, r));
        }

        internal static void BeginGroup(Rect position, Vector2 contentOffset)
        {
            Groups.Push((s_offset, s_clip));
            Rect screen = ToScreen(position);
            float x = Mathf.Max(screen.x, s_clip.x), y = Mathf.Max(screen.y, s_clip.y);
            s_clip = new Rect(x, y, Mathf.Max(0f, Mathf.Min(screen.xMax, s_clip.xMax) - x), Mathf.Max(0f, Mathf.Min(screen.yMax, s_clip.yMax) - y));
            s_offset += position.position + contentOffset;
        }

        internal static void EndGroup()
        {
            if (Groups.Count > 0) (s_offset, s_clip) = Groups.Pop();
        }

        private static int IdFor()
        {
            string name = s_nextName;
            s_nextName = null;
            if (name == null) return -(++s_autoId);
            if (!Named.TryGetValue(name, out int id)) Named[name] = id = Named.Count + 1;
            return id;
        }
        internal static void ResetIds() => s_autoId = 0;

        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() =>
            Named.FirstOrDefault(kv => kv.Value == GUIUtility.keyboardControl && kv.Value != 0).Key ?? "";
        /// <summary>Focuses the named control; a text field focused so has all its text selected.</summary>
        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = name != null && Named.TryGetValue(name, out int id) ? id : 0;
            s_allSelected = true;
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The style is ignored and only the text and rectangle are recorded, while Unity draws the
        /// label with the style's font, colour, alignment and background.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>
        /// True on a mouse-up inside the rectangle when the mouse-down before it landed inside the
        /// same rectangle and nobody had used it; both events are used.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // GUI.enabled is not checked, so a button still reacts while it is false, unlike
            // Unity, where controls ignore input when GUI.enabled is false.
            Event e = Event.current;
            Rect screen = ToScreen(position);
            bool inside = position.Contains(e.mousePosition) && Visible(e.mousePosition);
            switch (e.type)
            {
                case EventType.MouseDown when inside:
                    s_pressed = screen;
                    e.Use();
                    break;
                case EventType.MouseUp when s_pressed.HasValue && s_pressed.Value == screen:
                    s_pressed = null;
                    if (!inside) break;
                    e.Use();
                    return true;
                case EventType.Repaint:
                    Record(position, content?.text);
                    break;
            }
            return false;
        }

        /// <summary>
        /// A one-line text field: a mouse-down inside (or FocusControl) focuses it; while focused,
        /// typed characters are added and Backspace deletes, up to maxLength; a key while the text
        /// is all selected (after FocusControl) replaces it.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = IdFor();
            Event e = Event.current;
            text = text ?? "";
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition) && Visible(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                s_allSelected = false;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Text is only appended or trimmed at its end: with no caret, arrow keys, Delete
                // and clicks inside the text move nothing, unlike Unity's editable field.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = s_allSelected ? "" : text.Substring(0, text.Length - 1);
                    s_allSelected = false;
                    changed = true;
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (s_allSelected) text = "";
                    s_allSelected = false;
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    changed = true;
                    e.Use();
                }
            }
            else if (e.type == EventType.Repaint)
            {
                Record(position, text);
            }
            return text;
        }
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        /// <summary>A texture drawn on Repaint inside the clip is counted in TexturesDrawn.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null && Event.current?.type == EventType.Repaint && ToScreen(position).Overlaps(s_clip)) s_textures++;
        }
        /// <summary>
        /// The scale mode here, and alpha blending and aspect in the overloads below, are ignored;
        /// Unity uses them to fit the image into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(position, image);
        /// <summary>
        /// Both of these draw nothing and are not counted in TexturesDrawn, whereas Unity draws the
        /// given part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        /// <summary>The stand-in draws nothing rotated, so the matrix keeps its scale only.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }
}
