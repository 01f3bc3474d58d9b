/*
 * Builds the rune glyph table and rasterizes it into a texture atlas. RuneGlyphs keeps a name list
 * (Order) and a stroke list (Strokes) matched by index. The 24 hand-drawn base runes come first,
 * then each bound rune in Binds, which BindStrokes composes from two base runes.
 * RuneRaster.RenderAtlas walks Strokes in the same index order and draws glyph i into grid cell (i
 * % 6, i / 6) as white pixels whose alpha is distance-based coverage. Because both sides use the
 * same index, an IndexOf result is also the glyph's atlas cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalneVio.Core.Vfx
{
    /// <summary>
    /// Geometric glyph paths in a normalized 0..1 cell (y=0 top, y=1 bottom). Fixed
    /// ids, not localized. Each glyph is a list of strokes; each stroke is a
    /// polyline of (x, y) pairs. The 24 base runes come first, followed by the
    /// bound runes, each composed from two base runes.
    /// </summary>
    public static class RuneGlyphs
    {
        /// <summary>
        /// Count must equal BaseCount plus the number of Binds entries (24 + 12 = 36); the builders
        /// size their arrays by Count and write bind i at BaseCount + i, so adding a bind without
        /// raising Count throws during initialization.
        /// </summary>
        public const int BaseCount = 24;
        public const int Count = 36;

        /// <summary>Bound runes: id, first rune, mirrored second rune, optional downward shift of the second rune.</summary>
        public static readonly string[][] Binds =
        {
            new[] { "BrambleBlight", "Thurisaz", "Fehu" },
            new[] { "ChainLightning", "Thurisaz", "Raidho" },
            new[] { "OasisBloom", "Fehu", "Gebo" },
            new[] { "MendingLight", "Gebo", "Wunjo" },
            new[] { "GjallarCall", "Algiz", "Nauthiz" },
            new[] { "FrostLance", "Isa", "Hagalaz" },
            new[] { "WardensAegis", "Algiz", "Eihwaz" },
            new[] { "Sirocco", "Hagalaz", "Perthro" },
            new[] { "StormSurge", "Tiwaz", "Laguz", "0.42" },
            new[] { "TyrsOath", "Tiwaz", "Mannaz" },
            new[] { "SunforgeBrand", "Ingwaz", "Dagaz" },
            new[] { "RallyingLight", "Berkano", "Dagaz" },
        };

        /// <summary>
        /// Entry i holds the strokes of BaseOrder[i], as the name comments mark. Base glyphs go
        /// into Strokes by reference, so these arrays must not be modified in place.
        /// </summary>
        private static readonly float[][][] BaseStrokes =
        {
            // Fehu
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0.36f, 0.78f, 0.04f }, new[] { 0.3f, 0.62f, 0.78f, 0.3f } },
            // Uruz
            new float[][] { new[] { 0.3f, 1f, 0.3f, 0f, 0.72f, 0.34f, 0.72f, 1f } },
            // Thurisaz
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0.26f, 0.74f, 0.5f, 0.3f, 0.74f } },
            // Ansuz
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0.04f, 0.74f, 0.34f }, new[] { 0.3f, 0.3f, 0.74f, 0.6f } },
            // Raidho
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0f, 0.72f, 0.24f, 0.3f, 0.48f, 0.74f, 1f } },
            // Kenaz
            new float[][] { new[] { 0.72f, 0.12f, 0.3f, 0.5f, 0.72f, 0.88f } },
            // Gebo
            new float[][] { new[] { 0.2f, 0.04f, 0.8f, 0.96f }, new[] { 0.8f, 0.04f, 0.2f, 0.96f } },
            // Wunjo
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0f, 0.72f, 0.26f, 0.3f, 0.52f } },
            // Hagalaz
            new float[][] { new[] { 0.25f, 0f, 0.25f, 1f }, new[] { 0.75f, 0f, 0.75f, 1f }, new[] { 0.25f, 0.32f, 0.75f, 0.62f } },
            // Nauthiz
            new float[][] { new[] { 0.5f, 0f, 0.5f, 1f }, new[] { 0.28f, 0.34f, 0.72f, 0.62f } },
            // Isa
            new float[][] { new[] { 0.5f, 0f, 0.5f, 1f } },
            // Jera
            new float[][] { new[] { 0.46f, 0.14f, 0.2f, 0.42f, 0.46f, 0.7f }, new[] { 0.54f, 0.3f, 0.8f, 0.58f, 0.54f, 0.86f } },
            // Eihwaz
            new float[][] { new[] { 0.5f, 0f, 0.5f, 1f }, new[] { 0.5f, 0f, 0.78f, 0.22f }, new[] { 0.5f, 1f, 0.22f, 0.78f } },
            // Perthro
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0f, 0.72f, 0.26f, 0.72f, 0.02f }, new[] { 0.3f, 1f, 0.72f, 0.74f, 0.72f, 0.98f } },
            // Algiz
            new float[][] { new[] { 0.5f, 0f, 0.5f, 1f }, new[] { 0.5f, 0.46f, 0.18f, 0.06f }, new[] { 0.5f, 0.46f, 0.82f, 0.06f } },
            // Sowilo
            new float[][] { new[] { 0.66f, 0f, 0.3f, 0.42f, 0.7f, 0.58f, 0.34f, 1f } },
            // Tiwaz
            new float[][] { new[] { 0.5f, 0f, 0.5f, 1f }, new[] { 0.18f, 0.32f, 0.5f, 0f, 0.82f, 0.32f } },
            // Berkano
            new float[][] { new[] { 0.3f, 0f, 0.3f, 1f }, new[] { 0.3f, 0f, 0.72f, 0.25f, 0.3f, 0.5f, 0.72f, 0.75f, 0.3f, 1f } },
            // Ehwaz
            new float[][] { new[] { 0.22f, 0f, 0.22f, 1f }, new[] { 0.78f, 0f, 0.78f, 1f }, new[] { 0.22f, 0f, 0.5f, 0.36f, 0.78f, 0f } },
            // Mannaz
            new float[][] { new[] { 0.22f, 0f, 0.22f, 1f }, new[] { 0.78f, 0f, 0.78f, 1f }, new[] { 0.22f, 0f, 0.78f, 0.42f }, new[] { 0.78f, 0f, 0.22f, 0.42f } },
            // Laguz
            new float[][] { new[] { 0.35f, 0f, 0.35f, 1f }, new[] { 0.35f, 0f, 0.72f, 0.32f } },
            // Ingwaz
            new float[][] { new[] { 0.5f, 0.14f, 0.82f, 0.5f, 0.5f, 0.86f, 0.18f, 0.5f, 0.5f, 0.14f } },
            // Dagaz
            new float[][] { new[] { 0.2f, 0f, 0.2f, 1f, 0.8f, 0f, 0.8f, 1f, 0.2f, 0f } },
            // Othala
            new float[][] { new[] { 0.5f, 0f, 0.82f, 0.36f, 0.2f, 1f }, new[] { 0.5f, 0f, 0.18f, 0.36f, 0.8f, 1f } },
        };

        private static readonly string[] BaseOrder =
        {
            "Fehu", "Uruz", "Thurisaz", "Ansuz", "Raidho", "Kenaz", "Gebo", "Wunjo",
            "Hagalaz", "Nauthiz", "Isa", "Jera", "Eihwaz", "Perthro", "Algiz", "Sowilo",
            "Tiwaz", "Berkano", "Ehwaz", "Mannaz", "Laguz", "Ingwaz", "Dagaz", "Othala",
        };

        /// <summary>
        /// These initializers sit below Binds, BaseStrokes and BaseOrder because static fields
        /// initialize in textual order; placed above them, the builders would read null arrays.
        /// </summary>
        public static readonly string[] Order = BuildOrder();
        public static readonly float[][][] Strokes = BuildStrokes();

        private static string[] BuildOrder()
        {
            string[] order = new string[Count];
            for (int i = 0; i < BaseCount; i++) order[i] = BaseOrder[i];
            // Bound rune ids follow the base ids in Binds order, so StormSurge (Binds[8]) lands at
            // index 32.
            for (int i = 0; i < Binds.Length; i++) order[BaseCount + i] = Binds[i][0];
            return order;
        }

        private static float[][][] BuildStrokes()
        {
            float[][][] strokes = new float[Count][][];
            for (int i = 0; i < BaseCount; i++) strokes[i] = BaseStrokes[i];
            for (int i = 0; i < Binds.Length; i++)
            {
                // The optional fourth field is parsed with the invariant culture, so "0.42" reads
                // the same under a locale with a decimal comma; binds without it get no drop.
                float drop = Binds[i].Length > 3 ? float.Parse(Binds[i][3], CultureInfo.InvariantCulture) : 0f;
                strokes[BaseCount + i] = BindStrokes(BaseStrokes[BaseIndex(Binds[i][1])], BaseStrokes[BaseIndex(Binds[i][2])], drop);
            }
            return strokes;
        }

        private static int BaseIndex(string id)
        {
            for (int i = 0; i < BaseCount; i++)
                if (BaseOrder[i] == id) return i;
            // An unknown id falls back to index 0, so a misspelled name in Binds composes with
            // Fehu instead of throwing.
            return 0;
        }

        /// <summary>
        /// Composes a bound rune: the first rune as drawn, the second mirrored so
        /// both share one stave, then the whole centred and fitted horizontally.
        /// </summary>
        private static float[][] BindStrokes(float[][] first, float[][] second, float drop)
        {
            float firstStave = StaveX(first);
            float secondStave = StaveX(second);
            // Shifting by firstStave - (1 - secondStave) lands the mirrored second stave exactly
            // on the first: for BrambleBlight both staves are at 0.3, so shift = 0.3 - 0.7 = -0.4,
            // and the mirrored stave sits at 1 - 0.3 - 0.4 = 0.3. If either rune lacks a single
            // stave, shift stays 0 and the second rune is simply mirrored about 0.5.
            float shift = 0f;
            if (!float.IsNaN(firstStave) && !float.IsNaN(secondStave))
                shift = firstStave - (1f - secondStave);

            List<float[]> result = new List<float[]>();
            // The first rune's strokes are cloned because the fitting pass below rewrites x values
            // in place, which would otherwise alter BaseStrokes and every glyph sharing them.
            foreach (float[] line in first) result.Add((float[])line.Clone());
            foreach (float[] line in second)
            {
                float[] mirrored = new float[line.Length];
                for (int i = 0; i + 1 < line.Length; i += 2)
                {
                    // Mirror x about 0.5, then shift; y is kept. In BrambleBlight, Fehu's branch
                    // tip at x 0.78 becomes 1 - 0.78 - 0.4 = -0.18, so its branches point left off
                    // the shared stave.
                    mirrored[i] = 1f - line[i] + shift;
                    mirrored[i + 1] = line[i + 1];
                }
                // The shared stave is drawn once.
                if (float.IsNaN(firstStave) || float.IsNaN(secondStave) || !IsStave(mirrored, firstStave))
                {
                    // The drop moves only the second rune's kept strokes down, capped at the
                    // bottom edge 1. In StormSurge the Laguz branch, spanning y 0 to 0.32, moves
                    // to span 0.42 to 0.74.
                    if (drop > 0f)
                    {
                        for (int i = 1; i < mirrored.Length; i += 2)
                            mirrored[i] = Math.Min(1f, mirrored[i] + drop);
                    }
                    result.Add(mirrored);
                }
            }

            // The x bounding box covers every kept stroke; mirrored branches can fall below 0, as
            // with the -0.18 above.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            foreach (float[] line in result)
            {
                for (int i = 0; i + 1 < line.Length; i += 2)
                {
                    if (line[i] < minX) minX = line[i];
                    if (line[i] > maxX) maxX = line[i];
                }
            }
            // The floor keeps a glyph whose points all share one x from dividing by zero; that
            // case gives fit 1.
            float span = Math.Max(0.0001f, maxX - minX);
            // fit never exceeds 1, so glyphs only shrink, to at most 0.76 wide, and are then
            // recentred on 0.5 while y is left alone. BrambleBlight spans -0.18 to 0.74 (0.92),
            // giving fit ≈ 0.826 and mid 0.28, which maps the extremes to 0.12 and 0.88.
            float fit = Math.Min(1f, 0.76f / span);
            float mid = (minX + maxX) * 0.5f;
            foreach (float[] line in result)
            {
                for (int i = 0; i + 1 < line.Length; i += 2)
                    line[i] = 0.5f + (line[i] - mid) * fit;
            }
            return result.ToArray();
        }

        /// <summary>The x of the rune's single full-height vertical stave, or NaN if it has none or several.</summary>
        private static float StaveX(float[][] strokes)
        {
            float x = float.NaN;
            int found = 0;
            foreach (float[] line in strokes)
            {
                // Every segment of every polyline is checked: a segment counts when its x barely
                // changes and it runs more than 0.95 of the cell height.
                for (int i = 0; i + 3 < line.Length; i += 2)
                {
                    if (Math.Abs(line[i] - line[i + 2]) < 0.001f && Math.Abs(line[i + 1] - line[i + 3]) > 0.95f)
                    {
                        x = line[i];
                        found++;
                    }
                }
            }
            // Hagalaz and Dagaz each have two such segments and Gebo has none, so all three give
            // NaN.
            return found == 1 ? x : float.NaN;
        }

        private static bool IsStave(float[] line, float x)
        {
            // Only a standalone two-point stroke matches, so a stave that is part of a longer
            // polyline is never dropped as a duplicate.
            return line.Length == 4 && Math.Abs(line[0] - x) < 0.001f && Math.Abs(line[2] - x) < 0.001f
                && Math.Abs(line[1] - line[3]) > 0.95f;
        }

        public static int IndexOf(string runeId)
        {
            // Linear search over Order; null or unknown ids give -1.
            if (runeId == null) return -1;
            for (int i = 0; i < Order.Length; i++)
                if (Order[i] == runeId) return i;
            return -1;
        }
    }

    /// <summary>Rasterizes glyph coverage into an RGBA atlas.</summary>
    public static class RuneRaster
    {
        public const int Columns = 6;
        public const int Rows = 6;

        /// <summary>Renders every glyph into a Columns x Rows grid of cells, row 0 on top.</summary>
        public static byte[] RenderAtlas(int cellPx, out int width, out int height)
        {
            width = Columns * cellPx;
            height = Rows * cellPx;
            // The buffer starts all zero, so pixels beyond every stroke's reach stay transparent
            // black; buffer row 0 is the top of the image.
            byte[] rgba = new byte[width * height * 4];
            for (int i = 0; i < RuneGlyphs.Count; i++)
            {
                // Index 32 (StormSurge) lands in column 2, row 5; Columns * Rows gives exactly
                // RuneGlyphs.Count cells.
                int col = i % Columns, row = i / Columns;
                RenderCell(rgba, width, col * cellPx, row * cellPx, cellPx, RuneGlyphs.Strokes[i]);
            }
            return rgba;
        }

        private static void RenderCell(byte[] buf, int stride, int ox, int oy, int cell, float[][] strokes)
        {
            // Sizes scale with the cell: at 64 px the margin is 12.8 px per side, the glyph box
            // 38.4 px, the stroke half-width max(1.2, 2.88) = 2.88 px and the halo ramp 6.4 px.
            float margin = cell * 0.2f;
            float size = cell - 2f * margin;
            float half = Math.Max(1.2f, cell * 0.045f);
            float ramp = cell * 0.1f;

            for (int py = 0; py < cell; py++)
            {
                for (int px = 0; px < cell; px++)
                {
                    float fx = px + 0.5f, fy = py + 0.5f;
                    // best ends as the pixel centre's distance to the nearest segment of any
                    // stroke; a stroke with fewer than two points contributes no segment.
                    float best = float.MaxValue;
                    foreach (float[] stroke in strokes)
                    {
                        for (int s = 0; s + 3 < stroke.Length; s += 2)
                        {
                            float x0 = margin + stroke[s] * size;
                            float y0 = margin + stroke[s + 1] * size;
                            float x1 = margin + stroke[s + 2] * size;
                            float y1 = margin + stroke[s + 3] * size;
                            float d = SegDist(fx, fy, x0, y0, x1, y1);
                            if (d < best) best = d;
                        }
                    }
                    // core is 1 within half - 0.5 of a stroke and falls linearly to 0 at half +
                    // 0.5, giving a one-pixel antialiased edge.
                    float core = Clamp01(half + 0.5f - best);
                    // Soft falloff halo around each stroke.
                    float halo = Clamp01(1f - (best - half) / ramp);
                    // The squared halo, scaled to at most 0.45, stays fainter than the core. At 64
                    // px, a pixel 5 px from a stroke has core 0 and halo 0.669, so its coverage is
                    // 0.201 and its alpha is 51.
                    float coverage = Math.Max(core, halo * halo * 0.45f);
                    if (coverage <= 0f) continue;
                    int o = ((oy + py) * stride + (ox + px)) * 4;
                    // White carrier; the material tint supplies the rune's hue.
                    buf[o] = buf[o + 1] = buf[o + 2] = 255;
                    // Adding 0.5 before the byte cast rounds to nearest instead of truncating.
                    buf[o + 3] = (byte)(coverage * 255f + 0.5f);
                }
            }
        }

        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float L2 = dx * dx + dy * dy;
            // t projects the point onto the segment, clamped to 0..1 so points past either end
            // measure to that endpoint; a near-zero-length segment is treated as its start point.
            float t = L2 > 1e-6f ? Clamp01(((px - ax) * dx + (py - ay) * dy) / L2) : 0f;
            float ex = px - (ax + t * dx), ey = py - (ay + t * dy);
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
