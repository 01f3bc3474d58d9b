// Stand-in for the Unity engine's IMGUI as the spellbook window uses it: the pointer and the mouse buttons, drags, keys typed
// into a named text field with keyboard focus, styles drawing a box, and texture regions.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }

    public partial class Font : Object { }

    public partial class Event
    {
        public int button;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
    }

    public partial class GUIStyle
    {
        public Font font;
        public FontStyle fontStyle;
        public TextClipping clipping;

        // A box with its content (the hover and pressed looks draw nothing different here).
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            IMGUI.Record("box", position, Plain(content.text));
    }

    public static partial class IMGUI
    {
        // Host-facing: where the pointer rests; every event of a frame, the repaint too, sees it there.
        public static Vector2 Pointer;
        internal static readonly List<Event> queued = new List<Event>();
        internal static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        internal static string nextControlName;

        // Host-facing: a mouse event at a screen point (button 0 left, 1 right) for the next frame; the pointer moves there.
        public static void Mouse(EventType type, Vector2 at, int button = 0)
        {
            queued.Add(new Event { type = type, screenMouse = at, button = button, delta = at - Pointer });
            Pointer = at;
        }

        // Host-facing: a key pressed for the next frame, with the character it types ('\0' for none).
        public static void Key(KeyCode key, char character) =>
            queued.Add(new Event { type = EventType.KeyDown, screenMouse = Pointer, keyCode = key, character = character });
    }

    public static partial class GUIUtility
    {
        // The id of the control that takes the keys; 0 for none.
        public static int keyboardControl;
    }

    public static partial class GUI
    {
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content.text, style);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => IMGUI.Record("fill", position, "");

        public static void SetNextControlName(string name) => IMGUI.nextControlName = name;

        public static string GetNameOfFocusedControl() =>
            IMGUI.controlNames.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";

        // A press inside gives it the keys; while it has them, a typed character is added (up to maxLength) and Backspace
        // takes the last one off.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ++IMGUI.controlId;
            if (IMGUI.nextControlName != null) { IMGUI.controlNames[id] = IMGUI.nextControlName; IMGUI.nextControlName = null; }
            IMGUI.Record("field", position, text);
            Event e = Event.current;
            if (e == null || !enabled) return text;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.character != '\0' && text.Length < maxLength) text += e.character;
                e.Use();
            }
            return text;
        }
    }
}
