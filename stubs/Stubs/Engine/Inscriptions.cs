// Stand-in for the Unity engine parts the inscriptions use: uGUI (RectTransform, Canvas, Graphic, Image) holding their
// rects, colours and active state; lights, material properties by id, textures and sprites holding their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public partial class GameObject
    {
        // A RectTransform among the types takes the place of the plain Transform, as in Unity.
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                if (t == typeof(RectTransform)) { transform = new RectTransform { gameObject = this }; this.components[0] = transform; }
                else if (t != typeof(Transform)) AddComponent(t);
            }
        }
    }

    // Its rect follows its anchors in the parent's rect; a root overlay canvas covers the screen.
    public partial class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _anchored, _size = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Place(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Place(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Place(); } }
        public Vector2 anchoredPosition { get => _anchored; set { _anchored = value; Place(); } }
        public Vector2 sizeDelta { get => _size; set { _size = value; Place(); } }

        bool ScreenCanvas { get { var c = gameObject.GetComponent<Canvas>(); return c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace; } }

        public Rect rect
        {
            get
            {
                Vector2 size = ScreenCanvas ? new Vector2(Screen.width, Screen.height) : _size + Vector2.Scale(_anchorMax - _anchorMin, ParentRect.size);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : default(Rect);

        void Place()
        {
            if (ScreenCanvas) { localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); return; }
            Rect p = ParentRect;
            Vector2 at = new Vector2(p.x, p.y) + Vector2.Scale(_anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot), p.size) + _anchored;
            localPosition = new Vector3(at.x, at.y, localPosition.z);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Place();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public partial class Camera : Behaviour { }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool isRootCanvas => Root == this;
        public Canvas rootCanvas => Root;
        Canvas Root
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }
    }

    public static partial class RectTransformUtility
    {
        // Overlay canvases are laid out in screen pixels already; the stand-in has no camera that projects.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public partial class CanvasRenderer : Component
    {
        public bool cull;
        // No canvas group fades anything here: what is drawn keeps its own alpha.
        public float GetInheritedAlpha() => 1f;
    }

    public static partial class Mathf
    {
        public static float Ceil(float v) => (float)Math.Ceiling(v);
    }

    public static partial class Time
    {
        public static float unscaledTime => time;
    }

    public partial class Transform
    {
        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public partial class Renderer
    {
        // The world box of the mesh it draws (none: a point at its place).
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale));
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }

    public partial struct Vector2
    {
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public partial struct Color
    {
        // The stand-in's colours are gamma; linear is the sRGB curve undone.
        public Color linear => new Color(Lin(r), Lin(g), Lin(b), a);
        static float Lin(float c) => c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
    }

    public partial struct Bounds
    {
        public void Encapsulate(Bounds b)
        {
            Vector3 min = Vector3.Min(center - extents, b.center - b.extents), max = Vector3.Max(center + extents, b.center + b.extents);
            center = (min + max) * 0.5f; extents = (max - min) * 0.5f;
        }
    }

    public partial struct Vector3
    {
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public partial class Light
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public partial class Material
    {
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));
    }

    public partial class Texture2D
    {
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
    }

}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public partial class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
    }
}
