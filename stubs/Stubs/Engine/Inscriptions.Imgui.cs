// Stand-in for the Unity engine's IMGUI (GUI, GUILayout, GUIStyle, Event): the controls drawn in a frame are recorded,
// and clicks the host queued are answered; GUILayout places controls one after another, text measured in a fixed font.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Event
    {
        public static Event current;
        public EventType type;
        internal Vector2 screenMouse;
        public Vector2 mousePosition => screenMouse - IMGUI.origin;
        public void Use() => type = EventType.Used;
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public partial class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0f, 0f, 0f, 1f);
    }

    public partial class GUIContent
    {
        public string text = "";
        public Texture image;
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public float fixedHeight;
        public int fontSize;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            padding = Copy(other.padding); margin = Copy(other.margin);
            alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight; fontSize = other.fontSize;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // The fixed font: a character is half the font size wide, a line 1.25 times its height.
        float Size => fontSize > 0 ? fontSize : 13;
        float LineHeight => Mathf.Ceil(Size * 1.25f);
        internal string Plain(string text) => richText ? Regex.Replace(text ?? "", "<[^>]+>", "") : text ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            if (content.image != null) return new Vector2(content.image.width + padding.horizontal, content.image.height + padding.vertical);
            string[] lines = Plain(content.text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.5f + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            if (content.image != null) return content.image.height + padding.vertical;
            float room = Math.Max(1f, width - padding.horizontal);
            int rows = 0;
            foreach (string l in Plain(content.text).Split('\n'))
                rows += wordWrap ? Math.Max(1, Mathf.CeilToInt(l.Length * Size * 0.5f / room)) : 1;
            return rows * LineHeight + padding.vertical;
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly bool height;
        internal readonly float value;
        internal GUILayoutOption(bool height, float value) { this.height = height; this.value = value; }
    }

    // Host-facing: one control as it was drawn, its rect in screen pixels.
    public sealed partial class GUIControl
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled, Visible;
    }

    // Host-facing: what the last frame drew, and the clicks to answer in the next one.
    public static partial class IMGUI
    {
        public static IReadOnlyList<GUIControl> Drawn { get; private set; } = new List<GUIControl>();
        static List<GUIControl> recording;
        static readonly List<Vector2> clicks = new List<Vector2>();
        internal static Vector2 origin;
        internal static Rect clip;
        internal static int controlId, hotControl;
        static readonly Stack<(Vector2 origin, Rect clip)> spaces = new Stack<(Vector2, Rect)>();

        // A click (press and release) at a screen point, answered in the next frame's OnGUI.
        public static void Click(Vector2 screenPoint) => clicks.Add(screenPoint);

        // Each OnGUI pass follows a Layout pass: first the queued mouse events, then the Repaint that is recorded.
        internal static void Frame(Action onGui)
        {
            var events = new List<Event>();
            foreach (Vector2 at in clicks)
            {
                events.Add(new Event { type = EventType.MouseDown, screenMouse = at });
                events.Add(new Event { type = EventType.MouseUp, screenMouse = at });
            }
            clicks.Clear();
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                Pass(new Event { type = EventType.Layout, screenMouse = e.screenMouse }, onGui);
                Pass(e, onGui);
            }
            Event.current = null;
        }

        static void Pass(Event e, Action onGui)
        {
            Event.current = e;
            origin = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            controlId = 0;
            spaces.Clear();
            GUILayout.groups.Clear();
            GUI.enabled = true;
            GUI.color = Color.white;
            bool repaint = e.type == EventType.Repaint;
            if (repaint) recording = new List<GUIControl>();
            onGui();
            if (repaint) { Drawn = recording; recording = null; }
        }

        internal static void PushSpace(Vector2 newOrigin, Rect newClip) { spaces.Push((origin, clip)); origin = newOrigin; clip = newClip; }
        internal static void PopSpace() { if (spaces.Count > 0) (origin, clip) = spaces.Pop(); }

        internal static Rect ToScreen(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);

        internal static void Record(string kind, Rect local, string text)
        {
            if (recording == null) return;
            Rect s = ToScreen(local);
            recording.Add(new GUIControl { Kind = kind, Rect = s, Text = text, Enabled = GUI.enabled, Visible = clip.Contains(s.center) });
        }
    }

    public static partial class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Record("label", position, style.Plain(text));
        public static void Label(Rect position, Texture image) => IMGUI.Record("image", position, image != null ? image.name : "");
        public static void DrawTexture(Rect position, Texture image) => IMGUI.Record("fill", position, "");

        // Pressed on MouseDown inside, clicked on MouseUp inside the same control, as IMGUI's buttons are.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = ++IMGUI.controlId;
            IMGUI.Record("button", position, style.Plain(text));
            Event e = Event.current;
            bool inside = e != null && position.Contains(e.mousePosition) && IMGUI.clip.Contains(e.screenMouse);
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && inside) { IMGUI.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && IMGUI.hotControl == id) { IMGUI.hotControl = 0; e.Use(); return inside; }
            return false;
        }
    }

    // Controls placed one after another in the current group: down a vertical group, across a horizontal one.
    public static partial class GUILayout
    {
        internal sealed class Group { public Rect area; public bool horizontal; public float cursor, extent; public Vector2 scroll; public bool isScroll, isArea; }
        internal static readonly Stack<Group> groups = new Stack<Group>();

        public static GUILayoutOption Height(float height) => new GUILayoutOption(true, height);
        public static GUILayoutOption Width(float width) => new GUILayoutOption(false, width);

        static float? Option(GUILayoutOption[] options, bool height)
        {
            if (options != null) foreach (GUILayoutOption o in options) if (o.height == height) return o.value;
            return null;
        }

        static Group Top => groups.Count > 0 ? groups.Peek() : Root();
        static Group Root() { var g = new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) }; groups.Push(g); return g; }

        // The next rect of the current group for a control of this style and content.
        static Rect Place(GUIStyle style, GUIContent content, GUILayoutOption[] options)
        {
            Group g = Top;
            RectOffset m = style.margin;
            float w = Option(options, false) ?? (g.horizontal ? Mathf.Min(style.CalcSize(content).x, Mathf.Max(0f, g.area.xMax - g.cursor - m.horizontal))
                : g.area.width - m.horizontal);
            float h = Option(options, true) ?? style.CalcHeight(content, w);
            return Advance(g, w + m.horizontal, h + m.vertical, m.left, m.top, w, h);
        }

        static Rect Advance(Group g, float outerW, float outerH, float left, float top, float w, float h)
        {
            Rect r;
            if (g.horizontal) { r = new Rect(g.cursor + left, g.area.y + top, w, h); g.cursor += outerW; g.extent = Mathf.Max(g.extent, outerH); }
            else { r = new Rect(g.area.x + left, g.cursor + top, w, h); g.cursor += outerH; }
            return r;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Place(style, new GUIContent(text), options), text, style);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Label(Place(new GUIStyle(), new GUIContent(image), options), image);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Place(style, new GUIContent(text), options), text, style);

        public static void Space(float pixels) => Top.cursor += pixels;

        // Nothing is stretched here: the space takes no room.
        public static void FlexibleSpace() { }

        public static void BeginArea(Rect screenRect)
        {
            IMGUI.PushSpace(IMGUI.origin + new Vector2(screenRect.x, screenRect.y), Intersect(IMGUI.clip, IMGUI.ToScreen(screenRect)));
            groups.Push(new Group { area = new Rect(0f, 0f, screenRect.width, screenRect.height), isArea = true });
        }

        public static void EndArea()
        {
            while (groups.Count > 0 && !groups.Pop().isArea) { }
            IMGUI.PopSpace();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Group p = Top;
            float x = p.horizontal ? p.cursor : p.area.x, y = p.horizontal ? p.area.y : p.cursor;
            groups.Push(new Group { area = new Rect(x, y, p.horizontal ? p.area.xMax - x : p.area.width, 0f), horizontal = true, cursor = x });
        }

        public static void EndHorizontal()
        {
            Group g = groups.Pop();
            Advance(Top, g.cursor - g.area.x, g.extent, 0f, 0f, 0f, 0f);
        }

        // The view takes the rect the options give; its content is shifted by the scroll position and clipped to the view.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Group p = Top;
            float h = Option(options, true) ?? Mathf.Max(0f, p.area.yMax - p.cursor);
            Rect view = Advance(p, p.area.width, h, 0f, 0f, p.area.width, h);
            IMGUI.PushSpace(IMGUI.origin + new Vector2(view.x, view.y) - scrollPosition, Intersect(IMGUI.clip, IMGUI.ToScreen(view)));
            groups.Push(new Group { area = new Rect(0f, 0f, view.width, float.MaxValue), isScroll = true, scroll = scrollPosition });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            while (groups.Count > 0 && !groups.Pop().isScroll) { }
            IMGUI.PopSpace();
        }

        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
            Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)), Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));
    }

    public static partial class Screen
    {
        // Host-facing: the stand-in's screen is 1920 x 1080.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial struct Rect
    {
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public Vector2 size => new Vector2(width, height);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
    }
}
