// Stand-in for Unity's immediate-mode GUI: events, hit tests, scroll views, text fields and the
// clipboard work; textures are not drawn, and the texts of each Repaint are kept for the host.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }
        public Vector2 delta { get; set; }
        // Kept in screen pixels; read in the coordinates of the scroll view and matrix in force.
        internal Vector2 rawMouse;
        public Vector2 mousePosition => GUI.ToLocal(rawMouse);
        public void Use() => type = EventType.Used;
    }

    public sealed class ExitGUIException : System.Exception { }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public float fixedWidth;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            // Padding, margin, border and fixedWidth are not copied and keep their defaults;
            // Unity's copy constructor copies every setting of the style.
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        // A fixed-pitch estimate: each character 0.6 of the font size wide, lines 1.2 high.
        private float Size => fontSize > 0 ? fontSize : 13f;
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2(content.text.Split('\n').Max(l => l.Length) * Size * 0.6f, content.text.Split('\n').Length * Size * 1.2f);
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Mathf.Max(1, (int)(width / (Size * 0.6f)));
            return content.text.Split('\n').Sum(l => Mathf.Max(1, (l.Length + perLine - 1) / perLine)) * Size * 1.2f;
        }
    }

    public class GUISettings
    {
        public Color cursorColor, selectionColor;
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUISettings settings = new GUISettings();
    }

    public static class GUI
    {
        internal static readonly List<KeyValuePair<string, Rect>> drawn = new List<KeyValuePair<string, Rect>>();
        // An open scroll view: its content origin, visible area and rect on screen, its scroll and
        // how far its content lets it scroll.
        private sealed class View { internal Vector2 origin, scroll, max; internal Rect area, rect; }
        private static readonly Stack<View> views = new Stack<View>();
        // A wheel turn a view took, by the view's screen rect, given back when the view begins next.
        private static readonly Dictionary<Rect, Vector2> wheeled = new Dictionary<Rect, Vector2>();
        private static Rect? focused; // The text field with the keyboard, by its screen rect.

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame()
        {
            views.Clear();
            matrix = Matrix4x4.identity;
        }

        private static Vector2 Origin => views.Count > 0 ? views.Peek().origin : Vector2.zero;
        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint(p + Origin);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint(screen) - Origin;
        private static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.position), b = ToScreen(new Vector2(r.xMax, r.yMax));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }
        // Inside the innermost scroll view's visible area, or anywhere outside scroll views.
        private static bool Visible(Vector2 screen) => views.Count == 0 || views.Peek().area.Contains(screen);

        private static bool Pressed(Rect r, int button)
        {
            Event e = Event.current;
            return e.type == EventType.MouseDown && e.button == button && r.Contains(e.mousePosition) && Visible(e.rawMouse);
        }

        private static void Record(Rect r, string text)
        {
            Rect s = ToScreen(r);
            if (Event.current.type == EventType.Repaint && text.Length > 0 && Visible(s.center))
                drawn.Add(new KeyValuePair<string, Rect>(text, s));
        }

        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            Record(r, content.text);
            // The button fires on mouse down, and the style is ignored; Unity's GUI.Button returns
            // true on the mouse release that follows a press inside it.
            if (!Pressed(r, 0)) return false;
            Event.current.Use();
            return true;
        }

        public static void Label(Rect r, string text, GUIStyle style) => Record(r, text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(r, content.text);
        public static void DrawTexture(Rect r, Texture tex) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture tex, Rect uv) { }

        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, 0, style);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            Event e = Event.current;
            Rect s = ToScreen(r);
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (Pressed(r, 0)) { focused = s; e.Use(); }
                else if (focused.Equals(s)) focused = null;
            }
            else if (e.type == EventType.KeyDown && focused.Equals(s))
            {
                // Editing only ever works at the end of the text, with no caret, selection, arrow
                // keys or Delete; Unity's text field edits at a caret that can be moved.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.keyCode == KeyCode.Return) focused = null;
                else if (e.character >= ' ' && (maxLength <= 0 || text.Length < maxLength)) text += e.character;
                e.Use();
            }
            Record(r, text);
            return text;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) =>
            BeginScrollView(position, scroll, view, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysHorizontal, bool alwaysVertical)
        {
            // alwaysHorizontal and alwaysVertical are ignored here, and no scrollbars are drawn or
            // given any room, unlike Unity.
            Rect rect = ToScreen(position), area = rect;
            if (views.Count > 0)
            {
                // Only what is visible in the outer view too.
                Rect outer = views.Peek().area;
                float x0 = Mathf.Max(area.x, outer.x), y0 = Mathf.Max(area.y, outer.y);
                area = new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(area.xMax, outer.xMax) - x0), Mathf.Max(0f, Mathf.Min(area.yMax, outer.yMax) - y0));
            }
            if (wheeled.TryGetValue(rect, out Vector2 turned)) { scroll = turned; wheeled.Remove(rect); }
            // Held within the content, which may have shrunk since.
            var max = new Vector2(Mathf.Max(0f, view.width - position.width), Mathf.Max(0f, view.height - position.height));
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, max.x), Mathf.Clamp(scroll.y, 0f, max.y));
            views.Push(new View { origin = Origin + position.position - scroll, scroll = scroll, max = max, area = area, rect = rect });
            return scroll;
        }
        // The innermost view under the wheel takes the turn, held within its content, and shows it
        // from the next event on.
        public static void EndScrollView()
        {
            View v = views.Pop();
            Event e = Event.current;
            if (e.type != EventType.ScrollWheel || !v.area.Contains(e.rawMouse)) return;
            wheeled[v.rect] = new Vector2(Mathf.Clamp(v.scroll.x + e.delta.x, 0f, v.max.x), Mathf.Clamp(v.scroll.y + e.delta.y, 0f, v.max.y));
            e.Use();
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The buffer lives only in memory; Unity's systemCopyBuffer reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.ToScreen(p);
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            Vector3 p = GUI.ToScreen(pivot);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
