// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, styles, Event): draws text lines into Engine.Screen; controls answer the host's clicks and typing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// These rich-text tags are stripped from every drawn text whatever a style's richText
        /// says, unlike Unity, which shows the tags literally when rich text is off.
        /// </summary>
        private static readonly Regex Tags = new Regex("</?(b|i|u|s|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private static List<string> _lines = new List<string>();
        private static List<string> _drawing = new List<string>();
        private static readonly Stack<List<string>> _groups = new Stack<List<string>>();
        private static string _lastLabel;
        private static string _lastRectText;
        private static Rect _lastRect;
        private static List<(string Label, int Nth)> _clicks = new List<(string, int)>(), _clicksNow = new List<(string, int)>();
        private static Dictionary<string, int> _matches = new Dictionary<string, int>();
        private static (string Label, string Text)? _type, _typeNow;
        private static int _fields;

        public static bool enabled { get; set; } = true;
        /// <summary>
        /// Stored only: nothing drawn here is tinted by it, unlike Unity.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static IReadOnlyList<string> Lines => _lines;

        internal static void QueueClick(string label, int nth) => _clicks.Add((Plain(label), Math.Max(1, nth)));

        internal static bool Drawn(string label) => _matches.ContainsKey(Plain(label));

        internal static void QueueType(string label, string text) => _type = (Plain(label).TrimEnd(':').Trim(), text ?? "");

        internal static void Clear()
        {
            _lines = new List<string>();
            _clicks.Clear();
            _type = null;
        }

        internal static void BeginPass()
        {
            _drawing = new List<string>();
            _groups.Clear();
            _lastLabel = null;
            _lastRectText = null;
            _clicksNow = _clicks;
            _clicks = new List<(string, int)>();
            _typeNow = _type;
            _type = null;
            _matches.Clear();
            _fields = 0;
            enabled = true;
            // Each pass is one Repaint event, with no Layout or input events, unlike Unity, which
            // calls OnGUI once for each event.
            Event.current = new Event { type = EventType.Repaint };
        }

        internal static void EndPass()
        {
            _lines = _drawing;
            Event.current = null;
            if (_typeNow != null && _fields == 1 && _typeNow.Value.Label != "")
            {
                _type ??= ("", _typeNow.Value.Text);
            }
        }

        internal static string Plain(string s) => Tags.Replace(s ?? "", "").Trim();

        internal static void Emit(string text)
        {
            _lastLabel = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            if (_groups.Count > 0 && _groups.Peek() != null)
            {
                _groups.Peek().Add(text.Replace('\n', ' ').Trim());
                return;
            }
            foreach (string line in text.Split('\n'))
            {
                _drawing.Add(line.TrimEnd());
            }
        }

        internal static void Label(string text)
        {
            string plain = Plain(text);
            Emit(plain);
            if (plain != "")
            {
                _lastLabel = plain;
            }
        }

        /// <summary>Whether this clickable control is the one the host clicked (and is enabled).</summary>
        internal static bool Clicked(string label)
        {
            string plain = Plain(label);
            _matches[plain] = _matches.GetValueOrDefault(plain) + 1;
            return _clicksNow.Remove((plain, _matches[plain])) && enabled;
        }

        internal static bool Button(string text)
        {
            Emit("[" + Plain(text) + "]" + (enabled ? "" : " (disabled)"));
            return Clicked(text);
        }

        internal static bool Toggle(bool value, string text)
        {
            bool now = Clicked(text) ? !value : value;
            Emit((now ? "[x] " : "[ ] ") + Plain(text));
            return now;
        }

        internal static string TextField(string text, int maxLength)
        {
            _fields++;
            string label = _lastLabel;
            if (label != null)
            {
                List<string> into = _groups.Count > 0 && _groups.Peek() != null ? _groups.Peek() : _drawing;
                if (into.Count > 0 && into[into.Count - 1] == label)
                {
                    into.RemoveAt(into.Count - 1);
                }
            }
            if (_typeNow != null && enabled && (_typeNow.Value.Label == "" || _typeNow.Value.Label == label?.TrimEnd(':').Trim()))
            {
                text = _typeNow.Value.Text;
                _typeNow = null;
                if (maxLength > 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
            }
            Emit((label ?? "field").TrimEnd(':') + ": [" + text + "]");
            return text;
        }

        internal static int Toolbar(int selected, string[] texts)
        {
            int result = selected;
            var parts = new List<string>();
            for (int i = 0; i < texts.Length; i++)
            {
                if (Clicked(texts[i]))
                {
                    result = i;
                }
            }
            for (int i = 0; i < texts.Length; i++)
            {
                parts.Add("[" + Plain(texts[i]) + "]" + (i == result ? "*" : ""));
            }
            Emit(string.Join(" ", parts));
            return result;
        }

        /// <summary>A horizontal group: its controls go on one line.</summary>
        internal static void BeginRow()
        {
            _lastLabel = null;
            _groups.Push(new List<string>());
        }

        /// <summary>A vertical group (or scroll view): a row it sits in is cut there, and its controls go on lines of their own.</summary>
        internal static void BeginColumn()
        {
            _lastLabel = null;
            if (_groups.Count > 0 && _groups.Peek() != null)
            {
                List<string> row = _groups.Pop();
                Emit(string.Join("  ", row));
                row.Clear();
                _groups.Push(row);
            }
            _groups.Push(null);
        }

        internal static void EndGroup()
        {
            _lastLabel = null;
            if (_groups.Count > 0)
            {
                List<string> row = _groups.Pop();
                if (row != null)
                {
                    Emit(string.Join("  ", row));
                }
            }
        }

        public static void Label(Rect position, string text) => Label(position, text, null);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // A copy of the same text drawn a pixel or two away is a drop shadow: one line on screen.
            if (text == _lastRectText && Mathf.Abs(position.x - _lastRect.x) <= 2f && Mathf.Abs(position.y - _lastRect.y) <= 2f)
            {
                return;
            }
            _lastRectText = text;
            _lastRect = position;
            Label(text);
        }
        /// <summary>
        /// Only the content's text is drawn and the style is ignored, where Unity draws a box in
        /// that style.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Label(content.text);
        /// <summary>
        /// Draws nothing, unlike Unity, which draws the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Does nothing, so a window is never dragged, unlike Unity.
        /// </summary>
        public static void DragWindow(Rect position) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Emit(Plain(text));
            func(id);
            while (_groups.Count > 0)
            {
                EndGroup();
            }
            // The rect comes back unchanged, unlike Unity, which returns where the window now is
            // after any dragging.
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(value, text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(text, maxLength);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Toolbar(selected, texts);
        /// <summary>
        /// Space and FlexibleSpace add no gap, unlike Unity's layout.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUI.BeginColumn();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginColumn();
        public static void EndVertical() => GUI.EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.BeginColumn();
            // Scrolling never changes the position here, unlike Unity, where the user's scrolling
            // does.
            return scrollPosition;
        }

        public static void EndScrollView() => GUI.EndGroup();
        /// <summary>
        /// These options are empty, so any width or height asked for is dropped, unlike Unity.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public sealed class GUILayoutOption { }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            onNormal = Copy(other.onNormal);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        /// <summary>Size of the text: half the font size per character, 1.3 font sizes per line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // This estimate replaces Unity's measurement in the style's font: for "ab\ncde" with
            // fontSize 0 it gives 3 × 13 × 0.5 = 19.5 wide and 2 × 13 × 1.3 = 33.8 tall, plus
            // padding.
            string[] lines = GUI.Plain(content.text).Split('\n');
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(lines.Max(l => l.Length) * size * 0.5f + padding.horizontal, lines.Length * size * 1.3f + padding.vertical);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseMove,
        MouseDrag,
        KeyDown,
        KeyUp,
        ScrollWheel,
        Repaint,
        Layout
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }
}
