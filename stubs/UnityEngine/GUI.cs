// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent). Nothing is
// drawn: each Repaint pass keeps what was drawn (labels, boxes, buttons, fields with their
// rects) in GUI.Drawn, which the host prints; a button is clicked by a mouse press inside it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>One thing drawn in the last Repaint pass.</summary>
    public readonly struct GUIDrawn
    {
        public GUIDrawn(string kind, Rect rect, string text)
        {
            Kind = kind;
            Rect = rect;
            Text = text;
        }

        public string Kind { get; }

        public Rect Rect { get; }

        public string Text { get; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; }

        public TextAnchor alignment { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();

        public string text = string.Empty;
    }

    public sealed class GUILayoutOption
    {
        internal float Height;
    }

    public static class GUI
    {
        private static readonly List<GUIDrawn> Recording = new List<GUIDrawn>();
        private static List<GUIDrawn> _drawn = new List<GUIDrawn>();
        private static bool _repaint;

        public static GUISkin skin { get; } = new GUISkin();

        public static Color color { get; set; } = Color.white;

        /// <summary>What the last frame drew, in drawing order.</summary>
        public static IReadOnlyList<GUIDrawn> Drawn => _drawn;

        internal static void BeginPass(bool repaint)
        {
            if (_repaint && !repaint)
            {
                _drawn = new List<GUIDrawn>(Recording);
            }

            if (repaint) Recording.Clear();
            _repaint = repaint;
            GUILayout.Reset();
        }

        internal static void Record(string kind, Rect rect, string text)
        {
            if (_repaint) Recording.Add(new GUIDrawn(kind, GUILayout.ToScreen(rect), text ?? string.Empty));
        }

        public static void Label(Rect position, string text) => Record("label", position, text);

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        public static void Box(Rect position, GUIContent content) => Record("box", position, content.text);

        /// <summary>
        /// Draws and records nothing, unlike Unity, which draws the texture, so it never shows up
        /// in GUI.Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture texture)
        {
        }

        public static bool Button(Rect position, string text)
        {
            Record("button", position, text);
            return Clicked(position);
        }

        /// <summary>A press released inside the rect clicks it, as IMGUI buttons fire on mouse up.</summary>
        internal static bool Clicked(Rect position)
        {
            Event current = Event.current;
            position = GUILayout.ToScreen(position);
            // Any left-button release inside the rect counts, even with no press that began there,
            // unlike Unity, which fires only when the press started on the same button.
            if (current == null || current.type != EventType.MouseUp || current.button != 0 || !position.Contains(current.mousePosition)) return false;
            current.Use();
            return true;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("slider", position, value.ToString("0.###"));
            Event current = Event.current;
            if (current != null && (current.type == EventType.MouseDown || current.type == EventType.MouseDrag) && current.button == 0
                && position.Contains(current.mousePosition))
            {
                float t = Mathf.Clamp01((current.mousePosition.x - position.x) / position.width);
                value = Mathf.Lerp(leftValue, rightValue, t);
                current.Use();
            }

            return value;
        }

        /// <summary>
        /// viewRect is ignored and nothing is clipped, and the scroll position comes back
        /// unchanged, unlike Unity, where the scrollbars and wheel move it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            GUILayout.PushOffset(new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y));
            return scrollPosition;
        }

        public static void EndScrollView() => GUILayout.PopOffset();
    }

    /// <summary>Lays controls out top to bottom (or side by side in a horizontal group) inside an area.</summary>
    public static class GUILayout
    {
        private const float LineHeight = 22f;
        private static readonly Stack<Vector2> Offsets = new Stack<Vector2>();
        private static Rect _area = new Rect(0f, 0f, Screen.width, Screen.height);
        private static Vector2 _cursor;
        private static bool _horizontal;
        private static float _rowHeight;

        internal static void Reset()
        {
            Offsets.Clear();
            _area = new Rect(0f, 0f, Screen.width, Screen.height);
            _cursor = Vector2.zero;
            _horizontal = false;
        }

        internal static void PushOffset(Vector2 offset) => Offsets.Push(offset);

        internal static Rect ToScreen(Rect rect)
        {
            Vector2 offset = Offsets.Count > 0 ? Offsets.Peek() : Vector2.zero;
            return new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);
        }

        internal static void PopOffset()
        {
            if (Offsets.Count > 0) Offsets.Pop();
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption { Height = height };

        public static void BeginArea(Rect screenRect)
        {
            _area = screenRect;
            _cursor = new Vector2(screenRect.x, screenRect.y);
        }

        /// <summary>
        /// Resets layout to the whole screen instead of going back to an enclosing area, so nested
        /// areas don't restore as they do in Unity.
        /// </summary>
        public static void EndArea() => Reset();

        public static void BeginHorizontal()
        {
            _horizontal = true;
            _rowHeight = 0f;
        }

        public static void EndHorizontal()
        {
            _horizontal = false;
            _cursor = new Vector2(_area.x, _cursor.y + _rowHeight);
        }

        /// <summary>
        /// Returns the position unchanged and shifts nothing, unlike Unity, which scrolls the group
        /// and returns the new position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
            if (_horizontal) _cursor.x += pixels;
            else _cursor.y += pixels;
        }

        private static Rect Next(string text, GUILayoutOption[] options)
        {
            // Sizes come from fixed numbers, not from style and content as in Unity: 22 high
            // unless the first option sets a height, and full area width, or in a row 9 per
            // character with 60 at least, so "Save" is 60 wide and "Inventory" 81.
            float height = options != null && options.Length > 0 && options[0].Height > 0f ? options[0].Height : LineHeight;
            float width = _horizontal ? Mathf.Max(60f, 9f * (text?.Length ?? 0)) : _area.width;
            var rect = new Rect(_cursor.x, _cursor.y, width, height);
            if (_horizontal)
            {
                _cursor.x += width + 4f;
                _rowHeight = Mathf.Max(_rowHeight, height);
            }
            else
            {
                _cursor.y += height + 2f;
            }

            return rect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", Next(text, options), text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", Next(text, options), text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(text, options), text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Rect rect = Next(text, options);
            GUI.Record("toggle", rect, (value ? "[x]" : "[ ]") + text);
            return GUI.Clicked(rect) ? !value : value;
        }

        /// <summary>Characters typed this frame are added to the text; a backspace removes one.</summary>
        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            Rect rect = Next(text, options);
            Event current = Event.current;
            if (current != null && current.type == EventType.KeyDown && current.character != '\0')
            {
                text = current.character == '\b' ? text.Substring(0, System.Math.Max(0, text.Length - 1)) : text + current.character;
                current.Use();
            }

            GUI.Record("field", rect, text);
            return text;
        }
    }
}
