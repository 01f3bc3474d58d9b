/*
 * Recolours armour textures per class and tier by decoding an embedded PNG mask, reading the
 * source texture's pixels back, and repainting each pixel by the zone its mask encodes. Body and
 * Extra are the entry points: they check the cache and the failure set, validate their input, then
 * hand off to Build, which does the recolour, creates the GPU texture and writes a report line.
 * Built, Emissions, Failed and Report are static dictionaries shared across all calls, and Extra
 * and ExtraEmission must build their keys the same way for an emission map to be found. The source
 * is resized to the mask's size by a fixed-point bilinear filter (PilBilinear with Pass), so the
 * mask and source pixels line up one to one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    // Recolours armour textures through embedded masks, one colour set per class.
    internal static class ArmorRepaint
    {
        /// <summary>
        /// Finished textures keyed "body:" plus BodyKey or "extra:" plus class, tier and source
        /// name; entries whose Unity object has been destroyed are treated as missing and rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Built = new Dictionary<string, Texture2D>();
        // Emission maps for the accent zones of some suits. Key matches Built.
        private static readonly Dictionary<string, Texture2D> Emissions = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keys that failed once; later calls return null at once with "failed before" instead of
        /// repeating the work, so the first reason is not given again.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// The latest summary line per key, overwritten on each successful build.
        /// </summary>
        internal static readonly Dictionary<string, string> Report = new Dictionary<string, string>();

        /// <summary>
        /// Unity's overloaded != reports a destroyed object as null, so a destroyed cached texture
        /// counts as absent; any exception from the comparison also yields false.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o) { try { return o != null; } catch { return false; } }

        /// <summary>
        /// For tier 2 and chest true this gives the class name followed by "_T2_chest"; the same
        /// string keys BodyBaseTexture and forms part of the mask resource name.
        /// </summary>
        internal static string BodyKey(RunicClass c, int tier, bool chest) { return c + "_T" + tier + "_" + (chest ? "chest" : "legs"); }

        /// <summary>True if this suit has a mask for this item's own texture, so it is recoloured the same way
        /// as the body.</summary>
        internal static bool HasExtraMask(RunicClass c, string textureName)
        {
            var r = ArmorSpec.Repaint;
            // The set holds "class|textureName" pairs, so a mask is per class and per texture
            // name, not per tier.
            return r != null && textureName != null && r.ExtraMasks.Contains(c + "|" + textureName);
        }

        /// <summary>Recolour the body texture through its mask.</summary>
        internal static Texture2D Body(RunicClass c, int tier, bool chest, Texture src, out string why)
        {
            why = null;
            var key = "body:" + BodyKey(c, tier, chest);
            // A cached texture is returned only while the Unity object is still alive.
            if (Built.TryGetValue(key, out var cached) && IsAlive(cached)) return cached;
            if (Failed.Contains(key)) { why = "failed before"; return null; }

            var r = ArmorSpec.Repaint;
            if (r == null) { why = "no repaint data"; return null; }
            // BodyBaseTexture names the texture the mask was drawn for; a missing entry is
            // recorded as a permanent failure for this key.
            if (!r.BodyBaseTexture.TryGetValue(BodyKey(c, tier, chest), out var expected))
            { why = "no body mask entry"; Failed.Add(key); return null; }
            // A source with a different name would not line up with the mask's zones, so it is
            // refused and the key is marked failed.
            if (!ItemKit.IsAlive(src) || src.name != expected)
            { why = "the base texture is '" + (src != null ? src.name : "none") + "', the mask was made for '" + expected + "'"; Failed.Add(key); return null; }

            var t = Build(key, "Runic.ArmorMask." + BodyKey(c, tier, chest) + "_mask.png", src, c, tier, body: true, out why);
            // Build reports its own reason in why; here the key is only marked so the failure is
            // not retried.
            if (t == null) Failed.Add(key);
            return t;
        }

        /// <summary>Recolour one of the item's own textures the same way, where the suit has a mask for it.</summary>
        internal static Texture2D Extra(RunicClass c, int tier, Texture src, out string why)
        {
            why = null;
            // A null source gives a key ending in ":", which then fails the mask check below and
            // is recorded in Failed.
            var key = "extra:" + c + "_T" + tier + ":" + (src != null ? src.name : "");
            if (Built.TryGetValue(key, out var cached) && IsAlive(cached)) return cached;
            if (Failed.Contains(key)) { why = "failed before"; return null; }
            if (!ItemKit.IsAlive(src) || !HasExtraMask(c, src.name)) { why = "no mask"; Failed.Add(key); return null; }
            var t = Build(key, "Runic.ArmorMask.extra_" + c + "_" + src.name + "_mask.png", src, c, tier, body: false, out why);
            if (t == null) Failed.Add(key);
            return t;
        }

        /// <summary>The emission map of an item's own recoloured texture, where the suit gave it one.</summary>
        internal static Texture2D ExtraEmission(RunicClass c, int tier, Texture src)
        {
            // Rebuilds exactly the key Extra passed to Build, since Build stores the emission map
            // under that key.
            return src != null && Emissions.TryGetValue("extra:" + c + "_T" + tier + ":" + src.name, out var t)
                && IsAlive(t) ? t : null;
        }

        /// <summary>A strong extra emission colour for a suit with an accent glow.
        /// Null for a suit without any.</summary>
        internal static Vector4? AccentEmissionColor(RunicClass c, int tier)
        {
            var r = ArmorSpec.Repaint;
            // The accent glow is looked up by ArmorSpec.Key, so only suits listed in AccentGlow
            // get a colour.
            if (r == null || !r.AccentGlow.TryGetValue(ArmorSpec.Key(c, tier), out var glow)) return null;
            float s = r.AccentEmissionStrength;
            // The glow is given in gamma space and converted to linear before scaling; for example
            // a channel of 0.5 becomes about 0.214, and with a strength of 4 the result is about
            // 0.86.
            return new Vector4(Mathf.GammaToLinearSpace(glow.x) * s, Mathf.GammaToLinearSpace(glow.y) * s,
                Mathf.GammaToLinearSpace(glow.z) * s, 1f);
        }

        // ---- the recolour ----

        private static Texture2D Build(string key, string maskResource, Texture src, RunicClass c, int tier,
            bool body, out string why)
        {
            why = null;
            var r = ArmorSpec.Repaint;

            // the mask

            int mw, mh;
            // Mask pixels come back as a flat Color32 array at the mask's own resolution.
            var rgba = DecodePng(maskResource, out mw, out mh);
            if (rgba == null) { why = "mask '" + maskResource + "' not embedded"; return null; }
            // Blur indexes rows and columns with one size, so the mask has to be square.
            if (mw != mh) { why = "mask not square"; return null; }

            // the source colours, read back

            int tw = src.width, th = src.height;
            Color32[] tex;
            // Any exception from the read-back is turned into a reason string and a null result
            // instead of being thrown.
            try { tex = ArmorLook.ReadBack(src, Vector2.one, Vector2.zero, tw, th); }
            catch (Exception e) { why = "read-back failed: " + e.Message; return null; }

            // resized to the mask's size the way PIL's bilinear resize does it

            if (tw != mw || th != mh) tex = PilBilinear(tex, tw, th, mw, mh);

            // Each mask channel carries one field: red selects a zone, green an outline kind, blue
            // a key flag and alpha a sleeve weight.
            int n = mw * mh;
            var band = new byte[n]; var outline = new byte[n]; var maskKey = new bool[n];
            var maskA = new float[n]; // the sleeve weight from the mask's alpha
            for (int i = 0; i < n; i++)
            {
                var px = rgba[i];
                // Red divided by 32 gives 0 to 7; only 1 to 5 are recoloured below, so 0, 6 and 7
                // keep the source colour.
                band[i] = (byte)(px.r / 32);
                // Green divided by 64 gives 0 to 3: 1 trim, 2 darker trim edge, 3 accent, 0
                // nothing.
                outline[i] = (byte)(px.g / 64);
                maskKey[i] = px.b > 127;
                // Alpha 100 gives a weight of 0.5; 255 gives 1.275, and the sleeve colour is then
                // clamped to 0..1 later.
                maskA[i] = px.a / 200f;
            }

            var val = new float[n];
            var srcCol = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                var p = tex[i];
                var col = new Vector3(p.r / 255f, p.g / 255f, p.b / 255f);
                srcCol[i] = col;
                // Brightness uses the 0.299/0.587/0.114 luma weights, so shading follows perceived
                // brightness rather than a plain average.
                val[i] = col.x * .299f + col.y * .587f + col.z * .114f;
            }

            var soft = Blur(val, mw, r.BlurLow);
            var fine = Blur(val, mw, r.BlurFine);
            var steelBlur = Blur(val, mw, r.BlurSteel);
            var residual = new float[n];
            // The residual is the fine detail that the fine blur removed, such as seams and
            // creases, and is added back later as grain.
            for (int i = 0; i < n; i++) residual[i] = val[i] - fine[i];

            // the reference value: the median of the soft blur over the key pixels
            var vals = new List<float>();
            for (int i = 0; i < n; i++) if (maskKey[i]) vals.Add(soft[i]);
            float refVal = vals.Count > 0 ? Median(vals) : r.RefDefault;
            // The floor keeps refVal away from zero, since it divides both the fold and the soft
            // term.
            refVal = Mathf.Max(refVal, r.RefFloor);

            string cls = c.ToString();
            var cols = r.ClassColours[cls];
            var fur = r.FurTone[cls];
            bool hasAccent = r.AccentGlow.TryGetValue(ArmorSpec.Key(c, tier), out var accentGlow);
            // Bounds the fold so that its term through r.Fine stays within GrainClamp.
            var liftAt = r.GrainClamp / r.Fine;

            var trimCol = cols["trim"];
            bool hasRim = cols.TryGetValue("accent", out var rimCol);
            // Each class may name which of its colours the sleeves use; otherwise they use the
            // cloth colour.
            var sleeveCol = cols[r.SleeveColour.TryGetValue(cls, out var sc) ? sc : "cloth"];
            var outC = new Color32[n];
            var cnt = new int[6];
            int sleeveDone = 0, trimDone = 0, accentDone = 0;
            for (int i = 0; i < n; i++)
            {
                var col = srcCol[i];
                int zone = band[i];
                if (zone > 0 && zone < 6)
                {
                    // the fine detail left over from the blur, clamped
                    float fold = Mathf.Clamp(residual[i] / refVal, -liftAt, liftAt);
                    // A pixel whose soft blur equals refVal and has no fine detail gets shade 1
                    // and so the exact class colour; with soft 0.6, refVal 0.5 and Soft 0.5 the
                    // term adds 0.1.
                    float shade = Mathf.Clamp(1f + r.Soft * (soft[i] / refVal - 1f) + r.Fine * fold,
                        r.ShadeMin, r.ShadeMax);
                    switch (zone)
                    {
                        case 1: col = cols["cloth"] * shade; break;
                        case 2: col = cols["leather"] * shade; break;
                        case 3: col = fur * shade; break;
                        case 4:
                            // Without an accent glow for this suit, zone 4 keeps its source colour
                            // but is still counted.
                            if (hasAccent) { col = accentGlow * Mathf.Clamp(shade, r.AccentShadeMin, r.AccentShadeMax); accentDone++; }
                            break;
                        // Steel ignores the class colours; it is the wider blur of brightness plus
                        // some grain, scaled by r.Steel.
                        case 5: col = (steelBlur[i] + r.SteelGrain * residual[i]) * r.Steel; break;
                    }
                    cnt[zone]++;
                }
                // The zone colour is clamped before the body overrides, and again after them.
                col = Clamp01(col);

                float alpha = tex[i].a / 255f;

                if (body)
                {
                    // the sleeves get one flat colour, weighted by the mask alpha
                    if (maskA[i] > 0f)
                    {
                        // The sleeve weight replaces the zone colour and forces full opacity, so a
                        // weight under 1 darkens the flat sleeve colour.
                        col = sleeveCol * maskA[i];
                        alpha = 1f; sleeveDone++;
                    }
                    // the outline: the class trim, a darker trim edge, or the class accent
                    switch (outline[i])
                    {
                        // The outline is applied after the sleeves, so trim wins where both are
                        // marked.
                        case 1: col = trimCol; trimDone++; break;
                        case 2: col = trimCol * r.EdgeFactor; trimDone++; break;
                        case 3: if (hasRim) { col = rimCol; trimDone++; } break;
                    }
                    col = Clamp01(col);
                }

                // Alpha comes from the source, except where a sleeve forced it to 1.
                outC[i] = new Color32(B(col.x), B(col.y), B(col.z), B(alpha));
            }

            // the texture - ours, on the source's wrapping and filtering

            Texture2D t = null;
            try
            {
                // The copy gets mipmaps only if the source had them.
                bool withMips = src.mipmapCount > 1;
                t = new Texture2D(mw, mh, TextureFormat.RGBA32, withMips, false);
                t.name = src.name + "_runic_" + c + "_T" + tier;
                // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads;
                // it lives as long as the cache entry refers to it.
                t.hideFlags = HideFlags.HideAndDontSave;
                t.wrapMode = src.wrapMode;
                t.filterMode = src.filterMode;
                t.anisoLevel = src.anisoLevel;
                t.SetPixels32(outC);
                // uploaded, then no longer readable
                t.Apply(withMips, makeNoLongerReadable: true);
                // Stored before the emission map is built, under the same key ExtraEmission looks
                // up.
                Built[key] = t;

                // ---- the emission map ----
                // white on the accent zone, black everywhere else
                if (!body && hasAccent && accentDone > 0)
                {
                    var eOut = new Color32[n];
                    for (int i = 0; i < n; i++)
                        eOut[i] = band[i] == 4
                            ? new Color32(255, 255, 255, B(255f))
                            : new Color32(0, 0, 0, B(255f));
                    var et = new Texture2D(mw, mh, TextureFormat.RGBA32, withMips, false);
                    et.name = src.name + "_runic_glow_" + c + "_T" + tier;
                    et.hideFlags = HideFlags.HideAndDontSave;
                    et.wrapMode = src.wrapMode;
                    et.filterMode = src.filterMode;
                    et.SetPixels32(eOut);
                    et.Apply(withMips, makeNoLongerReadable: true);
                    Emissions[key] = et;
                }
            }
            catch (Exception e)
            {
                // A partly made texture is destroyed so an exception here leaves no orphaned GPU
                // texture behind.
                if (t != null) try { UnityEngine.Object.Destroy(t); } catch { }
                why = "texture build failed: " + e.Message;
                return null;
            }

            // ---- the report ----

            string report = string.Format(
                "{0} {1} T{2} '{3}' {4}x{5} -> {6}x{7}: ref {8:0.####}, cloth {9} leather {10} " +
                "fur {11} accent {12} steel {13}, sleeves {14}, trim {15}",
                body ? "body" : "extra", c, tier, src.name, tw, th, mw, mh, refVal,
                cnt[1], cnt[2], cnt[3], cnt[4], cnt[5], sleeveDone, trimDone);
            // The report gives the source and mask sizes, refVal and the pixel count for each
            // zone, sleeves and trim.
            Report[key] = report;
            RunicConfig.LogDebug("Items: repaint " + report);
            return t;
        }

        /// <summary>
        /// Rounds to the nearest byte and clamps, so 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        private static byte B(float v) { return (byte)Mathf.Clamp((int)(v * 255f + .5f), 0, 255); }
        private static Vector3 Clamp01(Vector3 v) { return new Vector3(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), Mathf.Clamp01(v.z)); }

        // ---- small maths ----

        private static float[] Blur(float[] a, int size, int passes)
        {
            // Zero passes returns an unchanged copy; the input array is never written.
            var o = (float[])a.Clone();
            var b = new float[o.Length];
            for (int pass = 0; pass < passes; pass++)
            {
                for (int y = 0; y < size; y++)
                {
                    // Neighbours wrap around the edges, so the image is blurred as if tiled, and
                    // each pass averages a pixel with its four direct neighbours.
                    int ym = (y + size - 1) % size, yp = (y + 1) % size;
                    for (int x = 0; x < size; x++)
                    {
                        int xm = (x + size - 1) % size, xp = (x + 1) % size;
                        b[y * size + x] = (o[y * size + x] + o[ym * size + x] + o[yp * size + x]
                            + o[y * size + xm] + o[y * size + xp]) / 5.0f;
                    }
                }
                // swap
                var t = o; o = b; b = t;
            }
            // After the final swap o holds the newest pass.
            return o;
        }

        private static float Median(List<float> v)
        {
            // Sorts the caller's list in place; the caller only calls this with at least one
            // element.
            v.Sort();
            int mid = v.Count / 2;
            // An even count averages the two middle values, so for [1,2,3,4] the result is 2.5.
            if (v.Count % 2 != 1) return (v[mid - 1] + v[mid]) * 0.5f;
            return v[mid];
        }

        /// <summary>PNG decode through Unity.</summary>
        internal static Color32[] DecodePng(string resource, out int w, out int h)
        {
            w = h = 0;
            var bytes = ArmorSpec.Bytes(resource);
            if (bytes == null) return null;
            // The 2x2 size is replaced by LoadImage; the texture is created linear so mask values
            // are read without colour conversion.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try
            {
                if (!ItemIcons.LoadImage(t, bytes)) return null;
                w = t.width; h = t.height;
                // The pixel array is returned to the caller while the temporary texture is still
                // destroyed in finally.
                return t.GetPixels32();
            }
            finally { UnityEngine.Object.Destroy(t); }
        }

        /// <summary>PIL's bilinear resize on premultiplied RGBA, with its integer weights and rounding,
        /// un-premultiplied afterwards.</summary>
        internal static Color32[] PilBilinear(Color32[] src, int sw, int sh, int dw, int dh)
        {
            var rgba = new byte[sw * sh * 4];
            // Premultiplying first keeps transparent pixels from bleeding their colour into their
            // neighbours during the resize.
            for (int i = 0; i < src.Length; i++)
            {
                // premultiply
                int a = src[i].a;
                rgba[i * 4] = MulDiv255(src[i].r, a);
                rgba[i * 4 + 1] = MulDiv255(src[i].g, a);
                rgba[i * 4 + 2] = MulDiv255(src[i].b, a);
                rgba[i * 4 + 3] = (byte)a;
            }
            // Each axis is skipped when its size already matches; the vertical pass reads the
            // horizontal result, which is dw wide.
            var afterH = sw == dw ? rgba : Pass(rgba, sw, sh, dw, true);
            var afterV = sh == dh ? afterH : Pass(afterH, dw, sh, dh, false);
            var outC = new Color32[dw * dh];
            for (int i = 0; i < outC.Length; i++)
            {
                int a = afterV[i * 4 + 3];
                // un-premultiply, saturating at 255
                byte r, g, b;
                switch (a)
                {
                    case 0:
                    case 255:
                        r = (byte)afterV[i * 4];
                        g = (byte)afterV[i * 4 + 1];
                        b = (byte)afterV[i * 4 + 2];
                        break;
                    default:
                        // Divides by alpha to undo the premultiply; for example a premultiplied 64
                        // at alpha 128 becomes 127.
                        r = (byte)Mathf.Min(255, afterV[i * 4] * 255 / a);
                        g = (byte)Mathf.Min(255, afterV[i * 4 + 1] * 255 / a);
                        b = (byte)Mathf.Min(255, afterV[i * 4 + 2] * 255 / a);
                        break;
                }
                outC[i] = new Color32(r, g, b, (byte)a);
            }
            return outC;
        }

        /// <summary>MulDiv255 as PIL does it: multiply, round half up, then divide by 255 through two shifts.</summary>
        private static byte MulDiv255(int a, int b)
        {
            int t = a * b + 128;
            // The addition happens before the shift, so this is ((t>>8)+t)>>8: with 255 and 255, t
            // is 65153 and the result is 255; with 128 and 128, t is 16512 and the result is 64.
            return (byte)((t >> 8) + t >> 8);
        }

        // One filter pass over an RGBA byte image, after PIL's Resample.c with integer weights,
        // clipped back into a byte.

        private static byte[] Pass(byte[] src, int w, int h, int outLen, bool horizontal)
        {
            int inLen = horizontal ? w : h;
            double scale = inLen / (double)outLen;                   // Resample.c `ss`
            // When shrinking, the filter widens by the scale, so every source pixel contributes;
            // when enlarging, the support stays 1.
            double filterscale = Math.Max(scale, 1.0);
            double support = 1.0 * filterscale;
            int[] bounds = new int[outLen * 2];
            var table = new List<int[]>();

            for (int xx = 0; xx < outLen; xx++)
            {
                double center = (xx + 0.5) * scale;
                double ww = 1.0 / filterscale;

                // Worked example for shrinking 4 to 2 at xx 0: center 1, support 2, xmin 0, xmax
                // 3, xn 3; the weights 0.75, 0.75 and 0.25 normalise to about 0.43, 0.43 and 0.14.
                int xmin = Math.Max((int)(center - support + 0.5), 0);
                int xmax = Math.Min((int)(center + support + 0.5), inLen);
                int xn = xmax - xmin;

                // the triangle filter, normalised below
                var k = new double[xn];
                double ws = 0.0;
                for (int xi = 0; xi < xn; xi++)
                {
                    double x = (xi + xmin - center + 0.5) * ww;
                    double v = x < 0 ? -x : x;
                    v = v < 1.0 ? 1.0 - v : 0.0;
                    k[xi] = v;
                    ws += v;
                }

                var coeff = new int[xn];
                for (int xi = 0; xi < xn; xi++)
                {
                    double v = ws != 0 ? k[xi] / ws : 0.0;
                    // Weights are fixed point with 22 fractional bits and rounded away from zero.
                    coeff[xi] = (int)(v < 0 ? v * (1 << 22) - 0.5 : v * (1 << 22) + 0.5);   // PRECISION_BITS
                }

                bounds[xx * 2] = xmin;
                bounds[xx * 2 + 1] = xn;
                table.Add(coeff);
            }

            int outW = horizontal ? outLen : w;
            int outH = horizontal ? h : outLen;
            var dst = new byte[outW * outH * 4];

            for (int yy = 0; yy < outH; yy++)
            {
                for (int xx = 0; xx < outW; xx++)
                {
                    // one channel at a time
                    int i = horizontal ? xx : yy;                    // Resample.c: horizontal `xx`, vertical `yy`
                    int xmin = bounds[i * 2], xn = bounds[i * 2 + 1];
                    var ww = table[i];

                    for (int k = 0; k < 4; k++)
                    {
                        // Starting at half of one unit makes the later shift round to nearest
                        // instead of truncating.
                        long ss = 1 << 21;                           // Resample.c: (1 << (PRECISION_BITS - 1))
                        for (int xi = 0; xi < xn; xi++)
                        {
                            int px = horizontal ? (xmin + xi) : xx;
                            int py = horizontal ? yy : (xmin + xi);
                            // The horizontal pass walks along a row and the vertical pass along a
                            // column, both in an image that is w wide.
                            ss += (long)src[(py * w + px) * 4 + k] * ww[xi];
                        }
                        long v = ss >> 22;                           // Resample.c: ss >> PRECISION_BITS
                        // The sum is clamped into a byte, because fixed-point rounding can fall
                        // slightly outside 0..255.
                        dst[(yy * outW + xx) * 4 + k] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    }
                }
            }
            return dst;
        }
    }
}
