// Stand-in for the Unity engine's uGUI and TextMeshPro as the spell bar uses them: images with their fills, canvases with
// their sorting, rect offsets and screen-point tests, texts holding their words, sizes and colours; the cursor and animator flags.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    // Holds the parameters its controller would read; nothing is animated.
    public partial class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public partial class Canvas
    {
        public bool overrideSorting;
        public int sortingOrder;
    }

    public partial class RectTransform
    {
        // Lays this rect and the ones above it out again, so a root canvas sits on the screen before its points are read.
        internal void PlaceChain()
        {
            for (RectTransform t = this; t != null; t = t.parent as RectTransform) t.Place();
        }

        // The lower-left and upper-right corners, each from its anchor; setting one keeps the other corner in place.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta = sizeDelta - d; anchoredPosition = anchoredPosition + Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta = sizeDelta + d; anchoredPosition = anchoredPosition + Vector2.Scale(d, pivot); }
        }
    }

    public static partial class RectTransformUtility
    {
        // Overlay canvases lay out in screen pixels, so a screen point is a world point.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.PlaceChain();
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }

    public partial struct Vector2
    {
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    }

    public partial class Sprite
    {
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType);
            s.border = border;
            return s;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        // The nearest canvas up the hierarchy, which draws it.
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public partial class Image
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true, preserveAspect;
        float _fill = 1f;
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
    }

    // Lets the canvas it sits on take pointer events.
    public partial class GraphicRaycaster : MonoBehaviour { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Center, Bottom }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
