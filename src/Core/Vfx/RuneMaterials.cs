using System;
using System.Collections.Generic;
using CalneVio.Core;
using UnityEngine;

namespace CalneVio.Core.Vfx
{
    /// <summary>
    /// Runtime-built rune materials on a particle shader found at runtime, a
    /// shared 6x6 glyph atlas, and additive blending. No shader bundle or
    /// texture asset ships: if no usable shader is found, rune visuals are
    /// disabled instead of throwing inside a rune ability.
    /// </summary>
    public static class RuneMaterials
    {
        /// <summary>
        /// With a 6x6 grid, this gives a 384x384 atlas.
        /// </summary>
        public const int CellPx = 64;

        private static Texture2D _atlas;
        private static Shader _fallbackShader;
        private static bool _fallbackFailed;

        /// <summary>
        /// Unity's == reports destroyed objects as null. The reference check covers true null, and
        /// the overloaded check covers destroyed objects.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o) { return (object)o != null && o != null; }

        /// <summary>The shared glyph atlas: white carrier, geometric coverage = alpha.</summary>
        public static Texture2D Atlas
        {
            get
            {
                // The atlas is built on first use and rebuilt if the texture was destroyed.
                if (IsAlive(_atlas)) return _atlas;
                int w, h;
                byte[] rgba = RuneRaster.RenderAtlas(CellPx, out w, out h);
                Color32[] c = new Color32[w * h];
                // Unity's pixel row 0 is the bottom row; the grid is authored with
                // row 0 on top, so rows flip here and nowhere else.
                for (int y = 0; y < h; y++)
                {
                    int src = (h - 1 - y) * w * 4;
                    for (int x = 0; x < w; x++, src += 4)
                        c[y * w + x] = new Color32(rgba[src], rgba[src + 1], rgba[src + 2], rgba[src + 3]);
                }
                // Mipmaps are enabled, and Apply(true, false) regenerates them, so trilinear
                // filtering and Clamp keep edges from sampling across the opposite side.
                _atlas = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Runic_RuneAtlas", hideFlags = HideFlags.HideAndDontSave };
                _atlas.wrapMode = TextureWrapMode.Clamp;
                _atlas.filterMode = FilterMode.Trilinear;
                _atlas.anisoLevel = 4;
                _atlas.SetPixels32(c);
                _atlas.Apply(true, false);
                return _atlas;
            }
        }

        private static readonly Dictionary<int, Material> Cache = new Dictionary<int, Material>();

        private static readonly string[] PreferredShaders =
        {
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Alpha Blended",
            "Particles/Additive",
        };

        /// <summary>Shared material for a tint, cached per color.</summary>
        public static Material Get(Color color)
        {
            // Keying on Color32 quantizes each channel to 8 bits, so near-identical tints share
            // one material.
            int key = ((Color32)color).GetHashCode();
            Material m;
            if (Cache.TryGetValue(key, out m) && IsAlive(m)) return m;

            Shader shader = FallbackShader();
            // Null means rune visuals are off; callers must handle a null material.
            if (!IsAlive(shader)) return null;
            m = new Material(shader) { name = "Runic_RuneMat", hideFlags = HideFlags.HideAndDontSave };
            // Additive blending without depth writes.
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000; // Transparent

            Texture2D atlas = Atlas;
            // The texture is set under both common names because the chosen shader is not known
            // ahead of time.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", atlas);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", atlas);
            m.mainTexture = atlas;
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", color * 1.5f);

            // Entries are never evicted: one material per distinct tint for the session.
            Cache[key] = m;
            return m;
        }

        private static Shader FallbackShader()
        {
            if (IsAlive(_fallbackShader)) return _fallbackShader;
            // Failure is sticky, so the scan and warning happen once rather than on every effect.
            if (_fallbackFailed) return null;

            foreach (string name in PreferredShaders)
            {
                Shader found = Shader.Find(name);
                if (IsAlive(found)) return _fallbackShader = found;
            }

            // No known shader by name: pick the most particle-like shader among
            // the loaded materials that take a tint.
            Shader best = null;
            float bestScore = float.MinValue;
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (!IsAlive(mat) || !IsAlive(mat.shader)) continue;
                if (!mat.HasProperty("_Color") && !mat.HasProperty("_TintColor")) continue;
                string shaderName = mat.shader.name.ToLowerInvariant();
                // A shader named "particles/additive" scores 6 and "unlit/color" scores 2. On ties
                // the first one found is kept.
                float score = (shaderName.Contains("particle") ? 3f : 0f)
                    + (shaderName.Contains("add") ? 3f : 0f)
                    + (shaderName.Contains("unlit") ? 2f : 0f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = mat.shader;
                }
            }
            // A score of 0 means no keyword matched, and such a shader is not used.
            if (IsAlive(best) && bestScore > 0f) return _fallbackShader = best;

            _fallbackFailed = true;
            Plugin.Log.LogWarning("Runic: no usable particle shader found; rune visuals are disabled. Gameplay is unaffected.");
            return null;
        }
    }
}
