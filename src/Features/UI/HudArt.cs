/*
 * Builds the HUD sprites at runtime from small pixel rasters, and cuts glyph sprites out of the
 * rune atlas. Procedural sprites go through Cached, which is keyed by name and calls the builder
 * only when the entry is missing or destroyed. Glyphs are cached separately, by rune index, in a
 * fixed array. Raster stores rows with y = 0 as the top row; ToSprite flips them into texture
 * order, uploads them and wraps the texture in a nine-sliced sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.UI;

/// <summary>
/// Code-generated HUD artwork: an iron socket ring, a plain white panel, a thin tint-able rim,
/// and a rune glyph per rune (from the shipped atlas). Every sprite is a cached shared asset
/// (HideAndDontSave).
/// </summary>
internal static class HudArt
{
    public static readonly Color Iron = new Color32(0x7D, 0x81, 0x89, 0xFF);
    public static readonly Color IronDark = new Color32(0x3B, 0x3E, 0x44, 0xFF);
    public static readonly Color IronLight = new Color32(0xB4, 0xB8, 0xBF, 0xFF);
    public static readonly Color Gold = new Color32(0xD9, 0xA4, 0x41, 0xFF);
    public static readonly Color GoldDeep = new Color32(0x7C, 0x5A, 0x22, 0xFF);
    public static readonly Color Bone = new Color32(0xEB, 0xE3, 0xD1, 0xFF);

    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
    private static readonly Sprite[] Glyphs = new Sprite[RuneGlyphs.Count];

    /// <summary>Beveled iron ring around a dark radial core, nine-sliced so the
    /// panel stays crisp at any size.</summary>
    public static Sprite Socket()
    {
        return Cached("socket", () =>
        {
            var r = new Raster(64, 64);
            r.Fill((x, y) =>
            {
                var u = (x - 32f) / 32f; var v = (y - 25.6f) / 32f;
                var d = Mathf.Sqrt(u * u + v * v);
                return Color.Lerp(new Color(0.17f, 0.18f, 0.19f, 1f), new Color(0.06f, 0.06f, 0.07f, 1f), Mathf.Clamp01(d * 0.8f));
            });
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                // Distance to the nearest edge. For example, pixel (2, 30) gives 2, so it lies in
                // the 4-px ring, and 0 is the outermost dark outline.
                var inRing = Math.Min(Math.Min(x, y), Math.Min(63 - x, 63 - y));
                if (inRing >= 4) continue;
                // The diagonals split the ring into four sides, and after the flip in ToSprite the
                // left and top sides are lit. For example, (1, 30) has x < y and 1 < 33, so it is
                // on the left side and lit.
                var lit = x < y ? x < 63 - y : y < 63 - x; // bevel test
                r.Set(x, y, inRing == 0 ? IronDark : lit ? Shade(IronLight, 0.85f) : Shade(Iron, 0.8f));
            }
            // The 6-px border keeps the 4-px ring unstretched when the sprite is nine-sliced.
            return r.ToSprite("Runic hud socket", new Vector4(6f, 6f, 6f, 6f));
        });
    }

    /// <summary>A plain white panel sprite, tinted by its users.</summary>
    public static Sprite White()
    {
        return Cached("white", () =>
        {
            var r = new Raster(4, 4);
            r.Fill((x, y) => Color.white);
            return r.ToSprite("Runic hud white", new Vector4(1f, 1f, 1f, 1f));
        });
    }

    /// <summary>A thin rim: 2 px shell just inside the ring (tinted per state, not a flat
    /// constant gold).</summary>
    public static Sprite Rim()
    {
        return Cached("rim", () =>
        {
            var r = new Raster(64, 64);
            r.Fill((x, y) =>
            {
                var inRing = Math.Min(Math.Min(x, y), Math.Min(63 - x, 63 - y));
                // Keeps only distances 4 and 5, the 2-px band just inside the socket's ring.
                // Everything else is transparent, so the rim overlays the socket.
                if (inRing < 4 || inRing >= 6) return Color.clear;
                return new Color(1f, 1f, 1f, 1f); // tint white = any state color
            });
            return r.ToSprite("Runic hud rim", new Vector4(7f, 7f, 7f, 7f));
        });
    }

    /// <summary>Rune glyph from shipped atlas.</summary>
    public static Sprite Glyph(string runeId)
    {
        // An unknown rune id yields null rather than a sprite.
        var idx = RuneGlyphs.IndexOf(runeId);
        if (idx < 0) return null;
        if (Glyphs[idx] != null) return Glyphs[idx];
        var tex = RuneMaterials.Atlas;
        var w = RuneMaterials.CellPx;
        var col = idx % RuneRaster.Columns;
        var row = idx / RuneRaster.Columns;
        // Atlas rows are counted from the top, but texture rects start at the bottom. Row 0
        // therefore maps to y = height - w, the top strip.
        var rect = new Rect(col * w, tex.height - (row + 1) * w, w, w);
        var s = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        s.name = "Runic hud glyph " + runeId;
        s.hideFlags = HideFlags.HideAndDontSave;
        Glyphs[idx] = s;
        return s;
    }

    /// <summary>
    /// Scales only RGB and leaves alpha alone; clamping keeps factors above 1 inside the valid
    /// range.
    /// </summary>
    private static Color Shade(Color c, float k) =>
        new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);

    private static Sprite Cached(string key, Func<Sprite> make)
    {
        // A destroyed Unity object compares equal to null, so a destroyed cached sprite is rebuilt
        // instead of being returned.
        if (Cache.TryGetValue(key, out var s) && s != null) return s;
        s = make();
        Cache[key] = s;
        return s;
    }

    /// <summary>Tiny procedural-texture helper.</summary>
    private sealed class Raster
    {
        private readonly int _w, _h;
        private readonly Color[] _px;

        public Raster(int w, int h)
        {
            _w = w;
            _h = h;
            _px = new Color[w * h];
        }

        public void Fill(Func<int, int, Color> shader)
        {
            for (var y = 0; y < _h; y++) for (var x = 0; x < _w; x++) _px[y * _w + x] = shader(x, y);
        }

        public void Set(int x, int y, Color c)
        {
            // Out-of-range coordinates are ignored silently.
            if (x < 0 || y < 0 || x >= _w || y >= _h) return;
            _px[y * _w + x] = c;
        }

        public Sprite ToSprite(string name, Vector4 border)
        {
            var tex = new Texture2D(_w, _h, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var flipped = new Color[_px.Length];
            // SetPixels fills from the bottom row, so raster row y goes to texture row h-1-y to
            // put raster row 0 on top.
            for (var y = 0; y < _h; y++) Array.Copy(_px, y * _w, flipped, (_h - 1 - y) * _w, _w);
            tex.SetPixels(flipped);
            // Uploads without generating mipmaps and releases the CPU-side pixel copy, so the
            // texture can't be read back afterwards.
            tex.Apply(false, true); // no mip blur on the sockets
            var s = Sprite.Create(tex, new Rect(0, 0, _w, _h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            s.name = name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}
