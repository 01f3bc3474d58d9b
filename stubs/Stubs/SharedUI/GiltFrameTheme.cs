// Stand-in for the SharedUI theme library: the gilt-framed window theme (its styles, scale and frame drawing) over IMGUI.
using UnityEngine;

namespace SharedUI
{
    public enum FrameStyle { Gilt, Runic }

    public partial struct ThemeOptions
    {
        public FrameStyle Frame;
        public float Scale;
        public static ThemeOptions Default => new ThemeOptions { Frame = FrameStyle.Gilt, Scale = 1f };
    }

    public static partial class GiltFrameTheme
    {
        static ThemeOptions _built;
        static bool _ready;
        public static GUIStyle Header, Footer, Button, Primary, Value, Note, Field;
        public static readonly Color GoldBright = new Color(1f, 0.86f, 0.45f, 1f);
        static readonly Color Ink = new Color(0.93f, 0.89f, 0.80f, 1f);

        // The styles are made again only when the options change, so a caller can tell a new sheet by its Button.
        public static void EnsureBuilt(ThemeOptions options)
        {
            if (_ready && options.Frame == _built.Frame && options.Scale == _built.Scale) return;
            _built = options;
            _ready = true;
            Header = Style(17, TextAnchor.MiddleLeft, GoldBright, 4);
            Footer = Style(12, TextAnchor.MiddleCenter, Metal(0.7f), 2);
            Value = Style(14, TextAnchor.MiddleLeft, Ink, 4);
            Note = Style(13, TextAnchor.UpperLeft, Metal(0.75f), 4);
            Field = Style(14, TextAnchor.MiddleLeft, Ink, 6);
            Button = Style(14, TextAnchor.MiddleCenter, Ink, 8);
            Button.normal.background = Swatch(Metal(0.35f));
            Button.hover.background = Swatch(Metal(0.45f));
            Button.active.background = Swatch(Metal(0.25f));
            Primary = new GUIStyle(Button) { fontSize = Mathf.RoundToInt(S(15f)) };
            Primary.normal.textColor = GoldBright;
        }

        static GUIStyle Style(int size, TextAnchor anchor, Color text, int pad)
        {
            int p = Mathf.RoundToInt(S(pad));
            var s = new GUIStyle { fontSize = Mathf.RoundToInt(S(size)), alignment = anchor, richText = true, padding = new RectOffset(p, p, p / 2, p / 2) };
            s.normal.textColor = text;
            return s;
        }

        static Texture2D Swatch(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "SharedUI_Swatch", hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(new[] { c });
            t.Apply(false);
            return t;
        }

        /// <summary>A length in the theme's scale.</summary>
        public static float S(float px) => px * (_ready && _built.Scale > 0f ? _built.Scale : 1f);

        /// <summary>The metal of the frame, from dark (0) to bright (1).</summary>
        public static Color Metal(float shade) => Color.Lerp(new Color(0.16f, 0.12f, 0.08f, 1f), new Color(0.85f, 0.70f, 0.42f, 1f), shade);

        static float Border => S(18f);
        static float TitleHeight => S(44f);
        static float FooterHeight => S(28f);

        /// <summary>Inside the frame, below the title and above the footer line.</summary>
        public static Rect Body(Rect window) => new Rect(window.x + Border, window.y + TitleHeight, window.width - 2f * Border, window.height - TitleHeight - FooterHeight - Border);

        public static Rect FooterLine(Rect window) => new Rect(window.x + Border, window.yMax - Border - FooterHeight, window.width - 2f * Border, FooterHeight);

        /// <summary>The window's back, its frame and its title.</summary>
        public static void DrawWindow(Rect window, string title)
        {
            DrawFill(window, Metal(0.08f));
            DrawOutline(window, _built.Frame == FrameStyle.Runic ? Metal(0.9f) : GoldBright, S(2f));
            GUI.Label(new Rect(window.x + Border, window.y + S(8f), window.width - 2f * Border, TitleHeight - S(8f)), title, Header);
        }

        public static void DrawFill(Rect r, Color c)
        {
            Color before = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = before;
        }

        public static void DrawRule(Rect r) => DrawFill(r, Metal(0.6f));

        public static void DrawOutline(Rect r, Color c, float thickness)
        {
            DrawFill(new Rect(r.x, r.y, r.width, thickness), c);
            DrawFill(new Rect(r.x, r.yMax - thickness, r.width, thickness), c);
            DrawFill(new Rect(r.x, r.y, thickness, r.height), c);
            DrawFill(new Rect(r.xMax - thickness, r.y, thickness, r.height), c);
        }
    }
}
