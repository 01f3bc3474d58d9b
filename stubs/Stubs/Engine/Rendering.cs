// Stand-in for the Unity engine: materials, shaders, textures, meshes, renderers, lights, sprites; they hold values and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds material, texture and renderer state in plain fields and dictionaries for game code to
    /// read back, and nothing reaches a GPU. Materials keep property values by name and keywords in
    /// a set, both copied when a material is cloned, and Renderer.material swaps in such a copy
    /// once.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public static partial class SystemInfo
    {
        // Host-facing: the stand-in plays a client with a graphics device; set Null to play a headless server.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    // Host-facing: shaders exist once the host creates them (with the properties they declare); Find looks them up by name.
    public partial class Shader : Object
    {
        internal readonly HashSet<string> properties;
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        public static Shader Find(string name) => Live<Shader>().FirstOrDefault(s => s.name == name);
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        int? _renderQueue;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; _renderQueue = source._renderQueue;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        /// <summary>
        /// Unless a value is set, this is always 2000, whereas Unity reports the shader's own
        /// queue.
        /// </summary>
        public int renderQueue { get => _renderQueue ?? 2000; set => _renderQueue = value; }
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.properties.Contains(name));
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => values.TryGetValue("_MainTex_ST.scale", out var v) ? (Vector2)v : Vector2.one; set => values["_MainTex_ST.scale"] = value; }
        public Vector2 mainTextureOffset { get => values.TryGetValue("_MainTex_ST.offset", out var v) ? (Vector2)v : Vector2.zero; set => values["_MainTex_ST.offset"] = value; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        [SerializeField] internal int w, h;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public virtual int width => w;
        public virtual int height => h;
    }

    public partial class Texture2D : Texture
    {
        [SerializeField] Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat; pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here and ignores makeNoLongerReadable, so GetPixels32 keeps working
        /// afterwards, whereas Unity throws when reading such a texture; the constructor's mipChain
        /// is ignored too.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class Sprite : Object { }

    public partial class Mesh : Object
    {
        public Bounds bounds;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        [SerializeField] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        bool instanced;
        // Unity gives each renderer its own copy of the material on first read.
        public Material material
        {
            get
            {
                if (mats.Length == 0 || !mats[0]) return null;
                if (!instanced) { mats[0] = new Material(mats[0]) { name = mats[0].name + " (Instance)" }; instanced = true; }
                return mats[0];
            }
            set { sharedMaterial = value; instanced = true; }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public partial class AudioSource : Behaviour { }
}
