// Stand-in for Unity's IMGUI (UnityEngine): GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event; the Repaint pass records what it draws.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextClipping { Overflow }

    public sealed class Event
    {
        public Event(EventType type) { this.type = type; }
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public bool control => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // The mouse in the current GUI space (through the inverse GUI.matrix and the open groups).
        public Vector2 mousePosition => GUI.ToLocal(Input.GuiMouse);
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text ?? ""; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();

        // The deterministic text metric: each character is half the font size wide (bold a tenth more),
        // a line is 1.2 font sizes tall.
        private float Size => fontSize > 0 ? fontSize : 13f;
        private float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f);
        public float lineHeight => Mathf.Ceil(Size * 1.2f);
        internal string Plain(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        public Vector2 CalcSize(GUIContent content)
        {
            float w = 0f;
            string[] lines = Plain(content.text).Split('\n');
            foreach (string line in lines) w = Mathf.Max(w, line.Length * CharWidth);
            float h = content.text.Length > 0 ? lines.Length * lineHeight : 0f;
            if (content.image != null)
            {
                w += content.image.width;
                h = Mathf.Max(h, content.image.height);
            }
            return new Vector2(w + padding.horizontal, h + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (string para in Plain(content.text).Split('\n'))
            {
                int len = 0;
                lines++;
                foreach (string word in para.Split(' '))
                {
                    int add = len == 0 ? word.Length : word.Length + 1;
                    if (len > 0 && len + add > perLine) { lines++; len = word.Length; }
                    else len += add;
                    while (len > perLine) { lines++; len -= perLine; }
                }
            }
            return lines * lineHeight + padding.vertical;
        }

        /// <summary>
        /// This always records one Box with the normal background, whatever isHover, isActive, on
        /// and hasKeyboardFocus say, unlike Unity, which picks the style state from those flags.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUI.Record("Box", position, null, normal.background);
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle
        {
            wordWrap = true, padding = new RectOffset(2, 2, 1, 2), normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }
        };
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        internal static void Clear() => hotControl = 0;
    }

    public static class GUI
    {
        // An open group or scroll view: content offset and visible area, both in matrix space.
        private struct Clip
        {
            public Vector2 offset;
            public Rect area;
        }

        private static readonly Stack<Clip> Clips = new Stack<Clip>();
        private static List<ScreenItem> _record;
        private static GUISkin _skin;
        private static Matrix4x4 _matrix = Matrix4x4.identity, _inverse = Matrix4x4.identity;

        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin
        {
            get
            {
                if (_skin == null) _skin = ScriptableObject.CreateInstance<GUISkin>();
                return _skin;
            }
            set => _skin = value;
        }
        public static Matrix4x4 matrix
        {
            get => _matrix;
            // Any matrix is accepted here and inverted for ToLocal, even a singular one, unlike
            // Unity, which ignores a GUI.matrix that cannot be inverted and logs an error.
            set { _matrix = value; _inverse = value.inverse; }
        }

        private static Clip Top => Clips.Count > 0 ? Clips.Peek() : new Clip { area = new Rect(-1e6f, -1e6f, 2e6f, 2e6f) };

        internal static void BeginCall(Event e, List<ScreenItem> record, int depthNow, object owner)
        {
            Event.current = e;
            _owner = owner;
            _nextId = 0;
            _record = e.type == EventType.Repaint ? record : null;
            depth = depthNow;
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            Clips.Clear();
        }
        internal static void EndCall()
        {
            Event.current = null;
            _record = null;
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)_inverse.MultiplyPoint3x4(screen) - Top.offset;

        private static bool MouseIn(Rect position)
        {
            Vector2 m = ToLocal(Input.GuiMouse);
            return position.Contains(m) && Top.area.Contains(m + Top.offset);
        }

        // Appends a drawn control (Repaint pass only) with its rect in screen pixels.
        internal static void Record(string kind, Rect position, string text, Texture texture)
        {
            if (_record == null) return;
            Clip c = Top;
            var local = new Rect(position.x + c.offset.x, position.y + c.offset.y, position.width, position.height);
            if (!local.Overlaps(c.area) && position.width > 0f && position.height > 0f) return;
            Vector3 a = _matrix.MultiplyPoint3x4(new Vector3(local.xMin, local.yMin, 0f));
            Vector3 b = _matrix.MultiplyPoint3x4(new Vector3(local.xMax, local.yMin, 0f));
            Vector3 d = _matrix.MultiplyPoint3x4(new Vector3(local.xMin, local.yMax, 0f));
            Vector3 e = _matrix.MultiplyPoint3x4(new Vector3(local.xMax, local.yMax, 0f));
            Rect r = Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(d.x, e.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(d.y, e.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(d.x, e.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(d.y, e.y)));
            _record.Add(new ScreenItem { Kind = kind, Rect = r, Text = text, Texture = texture?.name });
        }

        // Pressed = the MouseUp inside the rect of the control that took the MouseDown (its hot
        // control); controls are numbered in call order within one behaviour's OnGUI.
        private static object _owner, _hotOwner;
        private static int _nextId;
        private static bool Clicked(Rect position)
        {
            int id = ++_nextId;
            Event e = Event.current;
            if (!enabled || e == null) return false;
            if (e.type == EventType.MouseDown && MouseIn(position))
            {
                GUIUtility.hotControl = id;
                _hotOwner = _owner;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id && _hotOwner == _owner)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return MouseIn(position);
            }
            return false;
        }

        private static void Text(string kind, Rect position, GUIContent content, GUIStyle style)
            => Record(kind, position, style.Plain(content.text), content.image);

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content.text) || content.image != null) Text("Label", position, content, style);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Text("Button", position, content, style);
            return Clicked(position);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f)
        {
            // alphaBlend and GUI.color have no effect in this stub, because only the rect and the
            // texture name are recorded, while Unity tints the drawn texture by GUI.color.
            if (image == null || Event.current?.type != EventType.Repaint) return;
            if (scaleMode == ScaleMode.ScaleToFit && image.height > 0 && position.height > 0f)
            {
                // The image keeps its aspect inside the rect.
                float aspect = imageAspect > 0f ? imageAspect : (float)image.width / image.height;
                Vector2 size = aspect > position.width / position.height
                    ? new Vector2(position.width, position.width / aspect) : new Vector2(position.height * aspect, position.height);
                Vector2 c = position.center;
                position = new Rect(c.x - size.x / 2f, c.y - size.y / 2f, size.x, size.y);
            }
            Record("Texture", position, null, image);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true)
        {
            // texCoords and alphaBlend are ignored in this stub, which records the whole rect with
            // the texture's name, unlike Unity, which draws only the given part of the texture.
            if (image != null) Record("Texture", position, null, image);
        }

        public static void BeginGroup(Rect position)
        {
            Clip p = Top;
            var area = new Rect(position.x + p.offset.x, position.y + p.offset.y, position.width, position.height);
            Clips.Push(new Clip { offset = area.position, area = Intersect(area, p.area) });
        }
        public static void EndGroup()
        {
            // An EndGroup with no open group is silently ignored here, unlike Unity, which reports
            // an error for unbalanced group calls.
            if (Clips.Count > 0) Clips.Pop();
        }

        private static Rect Intersect(Rect a, Rect b)
            => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)),
                Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));
    }
}
