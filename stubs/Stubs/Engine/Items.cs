// Stand-in for the Unity engine: what the item and station looks use (sprites and their atlas data, PNG decoding, blits and read-backs, texture copies, meshes, LOD groups, mesh colliders).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Texels are kept in managed arrays, so blits, read-backs and copies run on the CPU, and a
    /// render texture is a plain pixel buffer; meshes and LOD groups only hold the data set on
    /// them.
    /// </summary>
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine.Sprites
{
    public static partial class DataUtility
    {
        // The sprite's rect on its texture, as UVs (xMin, yMin, xMax, yMax).
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Rect r = sprite.textureRect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.x / w, r.y / h, (r.x + r.width) / w, (r.y + r.height) / h);
        }

        // Transparent space around the packed rect: left, bottom, right, top (none: sprites are not packed here).
        public static Vector4 GetPadding(Sprite sprite) => new Vector4(0f, 0f, 0f, 0f);
    }
}

namespace UnityEngine
{
    public enum SpritePackingRotation { None = 0 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);

        // The pivot comes normalized and is kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public partial class Texture
    {
        internal int mips = 1;
        public int mipmapCount => mips;
        // The texel nearest to (u, v), repeating; rows run bottom-up as in Unity.
        internal virtual Color32 Sample(float u, float v) => default;
        internal static int Wrap(float uv, int size) { int i = (int)Math.Floor(uv * size); return ((i % size) + size) % size; }
    }

    public partial class Texture2D
    {
        GraphicsFormat gfx = GraphicsFormat.R8G8B8A8_SRGB;
        public GraphicsFormat graphicsFormat => gfx;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain)
        {
            if (mipChain) mips = 1 + (int)Math.Log2(Math.Max(width, height));
            if (linear) gfx = GraphicsFormat.R8G8B8A8_UNorm;
        }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags) : this(width, height, TextureFormat.RGBA32, false)
        {
            gfx = format;
            mips = (flags & TextureCreationFlags.MipChain) != 0 ? mipCount : 1;
        }

        internal override Color32 Sample(float u, float v) => pixels[Wrap(v, h) * w + Wrap(u, w)];

        internal void Resize(int width, int height, Color32[] px) { w = width; h = height; pixels = px; }

        // Copies a rect of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * w + destX + x] = rt.px[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        // Block compression changes how the texels are stored, not their values here.
        public void Compress(bool highQuality) { }
    }

    public partial class RenderTexture : Texture
    {
        internal readonly Color32[] px;
        public static RenderTexture active;
        RenderTexture(int width, int height) { w = width; h = height; px = new Color32[width * height]; }

        /// <summary>
        /// Depth, format and read/write mode are ignored, and each call makes a new texture where
        /// Unity hands out pooled ones; ReleaseTemporary destroys it rather than returning it to a
        /// pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
        internal override Color32 Sample(float u, float v) => px[Wrap(v, h) * w + Wrap(u, w)];
    }

    public static partial class Graphics
    {
        // Draws the source over the whole target, reading it at uv * scale + offset (nearest texel).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // RenderTexture.active is left as it was, whereas Unity's Blit leaves dest as the
            // active render target, so a ReadPixels after a Blit here reads whatever was active
            // before.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.px[y * dest.width + x] = source.Sample(offset.x + scale.x * (x + 0.5f) / dest.width, offset.y + scale.y * (y + 0.5f) / dest.height);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            // Only two Texture2Ds of equal size are copied; a RenderTexture on either side throws
            // here, though Unity's CopyTexture accepts render textures.
            if (src.width != dst.width || src.height != dst.height || !(src is Texture2D s) || !(dst is Texture2D d))
                throw new ArgumentException("CopyTexture: textures differ in size or kind");
            d.SetPixels32(s.GetPixels32());
        }
    }

    // Decodes PNG files (8-bit grey, grey+alpha, RGB or RGBA, not interlaced) into a texture.
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is read, so JPEG data returns false where Unity's LoadImage decodes it;
            // markNonReadable is ignored and the texture stays readable.
            try
            {
                int w = 0, h = 0, type = 0;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= data.Length;)
                {
                    int len = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = data[p + 8] << 24 | data[p + 9] << 16 | data[p + 10] << 8 | data[p + 11];
                        h = data[p + 12] << 24 | data[p + 13] << 16 | data[p + 14] << 8 | data[p + 15];
                        type = data[p + 17];
                        if (data[p + 16] != 8 || data[p + 20] != 0 || type == 3) return false;
                    }
                    else if (kind == "IDAT") idat.Write(data, p + 8, len);
                    p += 12 + len;
                }
                int bpp = type == 6 ? 4 : type == 2 ? 3 : type == 4 ? 2 : 1, stride = w * bpp;
                byte[] raw = new byte[h * (stride + 1)];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
                var px = new Color32[w * h];
                byte[] prev = new byte[stride], row = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    int f = raw[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = raw[y * (stride + 1) + 1 + i];
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        row[i] = (byte)(x + (f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0));
                    }
                    for (int i = 0; i < w; i++)
                    {
                        int o = i * bpp;
                        byte g = row[o];
                        px[(h - 1 - y) * w + i] = bpp >= 3 ? new Color32(row[o], row[o + 1], row[o + 2], bpp == 4 ? row[o + 3] : (byte)255)
                            : new Color32(g, g, g, bpp == 2 ? row[o + 1] : (byte)255);
                    }
                    (prev, row) = (row, prev);
                }
                tex.Resize(w, h, px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public partial struct Color
    {
        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            float max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b)), min = Math.Min(rgb.r, Math.Min(rgb.g, rgb.b)), d = max - min;
            V = max;
            S = max > 0f ? d / max : 0f;
            if (d <= 0f) { H = 0f; return; }
            float h = max == rgb.r ? (rgb.g - rgb.b) / d : max == rgb.g ? 2f + (rgb.b - rgb.r) / d : 4f + (rgb.r - rgb.g) / d;
            H = (h / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = H * 6f, f = h - (float)Math.Floor(h), p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch ((int)Math.Floor(h) % 6)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }
    }

    public partial class Shader
    {
        static readonly List<string> ids = new List<string>();
        public static int PropertyToID(string name) { int i = ids.IndexOf(name); if (i < 0) { ids.Add(name); i = ids.Count - 1; } return i; }
        internal static string NameOf(int id) => ids[id];
    }

    public partial class Material
    {
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        // Vectors and colours are the same four floats.
        public void SetVector(string name, Vector4 value) => values[name] = new Color(value.x, value.y, value.z, value.w);
        public Vector4 GetVector(string name) { Color c = GetColor(name); return new Vector4(c.r, c.g, c.b, c.a); }
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public Vector2 GetTextureScale(string name) => values.TryGetValue(name + "_ST.scale", out var v) ? (Vector2)v : Vector2.one;
        public Vector2 GetTextureOffset(string name) => values.TryGetValue(name + "_ST.offset", out var v) ? (Vector2)v : Vector2.zero;
        /// <summary>
        /// Only names that currently hold a texture are listed, while Unity lists every texture
        /// property the shader declares, set or not.
        /// </summary>
        public string[] GetTexturePropertyNames() => values.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray();
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Always reports Basic and DifferentTypes, whereas Unity's value depends on the graphics
        /// device.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes;
    }

    public static partial class QualitySettings
    {
        // Colours are stored as set (no gamma-to-linear conversion here).
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }

    public partial class Mesh
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        internal List<int[]> submeshes = new List<int[]>();
        public bool isReadable = true;
        public int vertexCount => vertices.Length;
        public int subMeshCount => submeshes.Count;
        public int[] GetTriangles(int submesh) => submeshes[submesh];
    }

    // Collides as the box of its mesh's bounds.
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        Bounds B => sharedMesh != null ? sharedMesh.bounds : default;
        internal override float Distance(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - B.center, e = B.extents;
            Vector3 q = new Vector3(Math.Abs(l.x) - e.x, Math.Abs(l.y) - e.y, Math.Abs(l.z) - e.z);
            return new Vector3(Math.Max(q.x, 0), Math.Max(q.y, 0), Math.Max(q.z, 0)).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
        internal override (Vector3, float) BoundingSphere => (transform.TransformPoint(B.center), B.extents.magnitude * MaxScale);
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public partial class LODGroup : Component
    {
        public Vector3 localReferencePoint;
        public float size = 1f;
        public LOD[] lods = new LOD[0];
        public void SetLODs(LOD[] scenes) => lods = scenes;
    }
}
