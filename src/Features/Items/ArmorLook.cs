using System;
using System.Collections.Generic;
using HarmonyLib;
using CalneVio.Core;
using UnityEngine;
using UnityEngine.Sprites;

namespace CalneVio.Features.Items
{
    /// <summary>
    /// Class look of the armor pieces. The equipped (body) texture is repainted for the
    /// wearer's class, or tinted when no repaint is available. Extra meshes on a dressed
    /// clone get repainted or tinted material copies. Inventory icons are tinted copies
    /// of the donor icons.
    /// </summary>
    internal static class ArmorLook
    {
        private static readonly int ChestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int LegsTex = Shader.PropertyToID("_LegsTex");
        private static readonly Dictionary<string, Material> BodyMaterials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> BodyTextures = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> BodySkipped = new HashSet<string>();
        private static readonly HashSet<string> BodyRepainted = new HashSet<string>();
        private static readonly Dictionary<string, Material> ExtraMaterials = new Dictionary<string, Material>();
        internal static readonly Dictionary<string, string> ExtrasReport = new Dictionary<string, string>();
        private static readonly Dictionary<string, Sprite[]> IconSets = new Dictionary<string, Sprite[]>();
        private static readonly HashSet<string> IconSkipped = new HashSet<string>();

        /// <summary>The class-repainted equipped (body) texture — null while not built or when
        /// no repaint could compose.</summary>
        internal static Texture BodyTextureFor(string prefab, bool chest)
        {
            // A cached material that has since been destroyed reads as not built.
            if (!BodyMaterials.TryGetValue(prefab, out Material m) || !ItemKit.IsAlive(m))
                return null;
            return m.GetTexture(chest ? ChestTex : LegsTex);
        }

        internal static bool IsRepainted(string prefab) => BodyRepainted.Contains(prefab);

        // The device type is Null for -batchmode/-nographics.
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>Repaint one item. Idempotent, safe to call where shared data is absent.
        /// Skipped for batchmode/-nographics, where no shader/texture work is possible.</summary>
        internal static void Apply(ArmorSets.ArmorDef d, GameObject clone, Color tint)
        {
            if (Headless || clone == null) return;
            var shared = clone.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var donor = ItemKit.DonorShared(d.Donor);
            if (shared == null || donor == null) return;

            // Body first, then icons. Each step keeps its own cache and skip set, so one failing
            // does not block the other.
            ApplyBody(d, shared, donor, tint);
            ApplyIcons(d, shared, donor, tint);
        }

        /// <summary>The class-tinted icon for this armor, or null.</summary>
        internal static Sprite IconFor(string armorPrefab)
        {
            // Only the first sprite of the set is returned. A destroyed one gives null instead of
            // a dead object.
            if (!IconSets.TryGetValue(armorPrefab, out Sprite[] set) || set.Length == 0 ||
                !ItemKit.IsAlive(set[0])) return null;
            return set[0];
        }

        // ---- equipped (body) textures ----

        private static void ApplyBody(ArmorSets.ArmorDef d,
            ItemDrop.ItemData.SharedData s, ItemDrop.ItemData.SharedData donor, Color tint)
        {
            // A back-slot piece has no body texture, so nothing is added to the body caches.
            if (d.Slot == ArmorSets.Slot.Back) return; // a cape has no body.

            // The cached material is checked before the skip set. A live material is re-applied
            // even after the item's shared data was reset.
            if (BodyMaterials.TryGetValue(d.Prefab, out Material built) && ItemKit.IsAlive(built))
            {
                if (s.m_armorMaterial != built) s.m_armorMaterial = built; // re-apply after a config change / clone reset
                return;
            }
            if (BodySkipped.Contains(d.Prefab)) return; // donor showed no equipped texture.

            var src = donor.m_armorMaterial;
            var texProp = d.Slot == ArmorSets.Slot.Chest ? ChestTex : LegsTex;
            Texture srcTex = ItemKit.IsAlive(src) && src.HasProperty(texProp)
                ? src.GetTexture(texProp) : null;
            // Without a texture in the slot's property there is nothing to repaint or tint. The
            // prefab is skipped from then on.
            if (!ItemKit.IsAlive(srcTex)) { BodySkipped.Add(d.Prefab); return; }

            try
            {
                var tex = ArmorRepaint.Body(d.Class, d.Tier, d.Slot == ArmorSets.Slot.Chest, srcTex, out string err);
                if (tex != null) BodyRepainted.Add(d.Prefab);
                else
                {
                    // The warning is logged each time a repaint fails. The tinted fallback is
                    // cached, the failed repaint is not.
                    Plugin.Log.LogWarning($"Runic: class repaint of '{d.Prefab}' unavailable ({err}): its worn base layer keeps the tinted vanilla look.");
                    tex = TintedBodyTexture(srcTex, d.Class, tint); // no repaint: tint the vanilla base
                }
                if (tex == null) { BodySkipped.Add(d.Prefab); return; }

                // HideAndDontSave also keeps the copy from being unloaded as an unused asset while
                // it is cached.
                var m = new Material(src) { name = src.name + "_runic_" + d.Class, hideFlags = HideFlags.HideAndDontSave };
                m.SetTexture(texProp, tex);
                BodyMaterials[d.Prefab] = m;
                s.m_armorMaterial = m;
            }
            catch (Exception e)
            {
                // A failure is recorded as a skip, so the throwing step is not retried on every
                // call.
                BodySkipped.Add(d.Prefab);
                Plugin.Log.LogWarning($"Runic: worn tint for '{d.Prefab}' failed (cosmetic; the body keeps the donor look). Reason: {e.Message}");
            }
        }

        /// <summary>A copy of <paramref name="src"/> with the class tint baked in, cached per
        /// source texture and class.</summary>
        private static Texture2D TintedBodyTexture(Texture src, RunicClass c, Color tint)
        {
            // The key is the source instance plus the class. Two sources with the same name still
            // get separate copies.
            string key = src.GetInstanceID() + ":" + c;
            if (BodyTextures.TryGetValue(key, out Texture2D cached))
            {
                // A stored null means an earlier build failed, so it is not retried. A destroyed
                // texture compares equal to null but is not a null reference, so it falls through
                // and is rebuilt.
                if (ReferenceEquals(cached, null)) return null; // negatively cached failure
                if (cached != null) return cached;
            }

            Texture2D tex = null;
            try
            {
                int w = src.width, h = src.height;
                var px = ReadBack(src, Vector2.one, Vector2.zero, w, h);
                Multiply(px, tint);
                tex = new Texture2D(w, h, TextureFormat.RGBA32, src.mipmapCount > 1, false)
                {
                    name = src.name + "_runic_" + c, hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = src.wrapMode, filterMode = src.filterMode, anisoLevel = src.anisoLevel
                };
                tex.SetPixels32(px);
                // Mipmaps are built from the tinted pixels before compression.
                tex.Apply(true, false);
                // Block compression needs both sides to be multiples of 4. Other sizes stay
                // uncompressed RGBA32.
                if (w % 4 == 0 && h % 4 == 0) tex.Compress(false);
                // This drops the CPU-side pixel copy and leaves the texture read-only, so no later
                // step may read its pixels.
                tex.Apply(false, true);
            }
            catch (Exception e)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                tex = null;
                Plugin.Log.LogWarning($"Runic: could not copy armor texture '{src.name}' (cosmetic). Reason: {e.Message}");
            }
            // Nothing in this class removes entries, so a failure stays cached for the session.
            BodyTextures[key] = tex; // null is a stored null: negatively cached like the skip sets
            return tex;
        }

        /// <summary>Swaps every material on the clone's renderers (particle renderers excepted)
        /// for a class-repainted copy where one can be built, else for a tinted copy when the
        /// material has a _Color. Records a per-prefab report of what was done.</summary>
        internal static void DressExtras(ArmorSets.ArmorDef d, GameObject clone, Color tint)
        {
            if (Headless || clone == null) return;
            int repainted = 0, tinted = 0;
            var repaintedNames = new List<string>();

            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials is a copy. Changes only take effect through the assignment after
                // the loop.
                if (r is ParticleSystemRenderer) continue; // its sharedMaterial is the particle SHADER

                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var src = mats[i];
                    if (src == null) continue;

                    // A class-mask repaint is tried before a body-texture repaint. The second call
                    // overwrites isRepaint, so the flag always describes the material actually
                    // used.
                    var rep = ExtraMaterial(d, src, out bool isRepaint) ?? BodyTexturedExtra(d, src, out isRepaint);
                    if (rep == null)
                    {
                        // A material that has neither a repaint nor a _Color is left as the
                        // donor's.
                        if (!src.HasProperty("_Color")) continue;
                        rep = TintMaterial(src, tint);
                        tinted++;
                        Plugin.Log.LogInfo($"Runic: {d.Prefab}: '{r.name}' material '{src.name}' ({src.shader?.name}) has no class repaint "
                            + $"(_MainTex {TexName(src, "_MainTex")}, _ChestTex {TexName(src, "_ChestTex")}, _LegsTex {TexName(src, "_LegsTex")}): tinted.");
                    }
                    else if (isRepaint) { repainted++; repaintedNames.Add(r.name + ":" + rep.GetTexture("_MainTex")?.name); }
                    mats[i] = rep; // per-material: every dressing of the same body shares the repainted copy
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats; // on the clone only
            }

            // The report is overwritten on each dressing, so it always describes the latest one.
            ExtrasReport[d.Prefab] = $"{repainted} repainted [{string.Join(", ", repaintedNames)}], {tinted} tinted";
            RunicConfig.LogDebug($"Items: {d.Prefab} extras: {ExtrasReport[d.Prefab]}");
        }

        /// <summary>Repainted copy of an extra whose _MainTex is a known class mask, or null.
        /// The emission is switched to the class accent where an emission map exists for it,
        /// otherwise turned off.</summary>
        private static Material ExtraMaterial(ArmorSets.ArmorDef d, Material src, out bool ok)
        {
            ok = false;
            var mask = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (!ItemKit.IsAlive(mask) || !ArmorRepaint.HasExtraMask(d.Class, mask.name))
                return null;

            // Keyed by the source mask's name, not its instance id.
            string key = $"{d.Class}_T{d.Tier}:{src.name}:{mask.name}"; // class AND tier
            if (ExtraMaterials.TryGetValue(key, out Material cached) && ItemKit.IsAlive(cached))
            {
                ok = true;
                return cached;
            }

            var tex = ArmorRepaint.Extra(d.Class, d.Tier, mask, out string err);
            // A failed repaint is not cached. Each dressing retries it and logs the warning again.
            if (tex == null)
            {
                Plugin.Log.LogWarning($"Runic: class repaint of '{mask.name}' ({d.Prefab}) unavailable ({err}): that mesh keeps the tinted vanilla look.");
                return null; // the caller tints
            }

            var m = new Material(src) { name = src.name + "_runic_" + d.Class + "_T" + d.Tier, hideFlags = HideFlags.HideAndDontSave };
            m.SetTexture("_MainTex", tex);
            // Both the float and the keyword are cleared, so the style path is off whichever one
            // the shader reads.
            if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
            m.DisableKeyword("_USESTYLES_ON");
            if (m.HasProperty("_EmissionColor"))
            {
                var glow = ArmorRepaint.ExtraEmission(d.Class, d.Tier, mask);
                var accent = ArmorRepaint.AccentEmissionColor(d.Class, d.Tier);
                if (glow != null && accent.HasValue)
                {
                    // The map, the colour, the keyword and the GI flag are set together. Setting
                    // only the colour does not switch emission on.
                    m.SetTexture("_EmissionMap", glow);
                    m.SetVector("_EmissionColor", accent.Value);
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else
                {
                    // No accent glow for this mask: cut the emission off.
                    m.SetVector("_EmissionColor", new Vector4(0f, 0f, 0f, 1f));
                    // A black colour plus EmissiveIsBlack removes the glow from both the material
                    // and global illumination.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
            }
            ExtraMaterials[key] = m;
            ok = true;
            return m;
        }

        /// <summary>Repainted copy of an extra that reads armor body textures (_ChestTex, _LegsTex,
        /// _MainTex) whose texture is the recorded base texture of the class body repaint, or
        /// null when none of its textures qualifies.</summary>
        private static Material BodyTexturedExtra(ArmorSets.ArmorDef d, Material src, out bool ok)
        {
            ok = false;
            // The key uses the material name with a body tag. It cannot collide with mask-keyed
            // entries for the same material.
            string key = $"{d.Class}_T{d.Tier}:body:{src.name}";
            if (ExtraMaterials.TryGetValue(key, out Material cached) && ItemKit.IsAlive(cached))
            { ok = true; return cached; }

            var found = new List<KeyValuePair<string, Texture2D>>();
            foreach (var prop in new[] { "_ChestTex", "_LegsTex", "_MainTex" })
            {
                var t = src.HasProperty(prop) ? src.GetTexture(prop) : null;
                if (!ItemKit.IsAlive(t)) continue;

                // Only the recorded base texture of the matching body pass is repainted;
                // _MainTex tries both passes.
                var chestPass = prop == "_ChestTex" ? (bool?)true : prop == "_LegsTex" ? (bool?)false : null;
                Texture2D rt = null;
                // An unnamed _MainTex is tried as chest first, then as legs. The first pass that
                // repaints wins.
                foreach (var pass in chestPass.HasValue ? new[] { chestPass.Value } : new[] { true, false })
                {
                    var repaint = ArmorSpec.Repaint;
                    if (repaint != null
                        && repaint.BodyBaseTexture.TryGetValue(ArmorRepaint.BodyKey(d.Class, d.Tier, pass), out string recorded)
                        && recorded == t.name)
                    {
                        rt = ArmorRepaint.Body(d.Class, d.Tier, pass, t, out _);
                        if (rt != null) break;
                    }
                }
                if (rt != null) found.Add(new KeyValuePair<string, Texture2D>(prop, rt));
            }
            // When no property qualifies, no material is created and the caller falls back to
            // tinting.
            if (found.Count == 0) return null;

            var mat = new Material(src) { name = src.name + "_runic_" + d.Class + "_T" + d.Tier, hideFlags = HideFlags.HideAndDontSave };
            foreach (var kv in found) mat.SetTexture(kv.Key, kv.Value);
            ExtraMaterials[key] = mat;
            ok = true;
            return mat;
        }

        /// <summary>Texture name of a property, "-" when the property is missing, "null" when
        /// it holds no texture — for the tint log.</summary>
        private static string TexName(Material m, string prop) =>
            m == null || !m.HasProperty(prop) ? "-" :
            m.GetTexture(prop) is Texture t && t != null ? t.name : "null";

        /// <summary>Copy with _Color multiplied by the tint (_EmissionColor too, while emission
        /// is enabled).</summary>
        private static Material TintMaterial(Material src, Color tint)
        {
            var m = new Material(src) { name = src.name + "_runic" };
            m.SetColor("_Color", src.GetColor("_Color") * tint);
            // Emission is tinted only while the keyword is on. An emission colour that is not
            // drawn is left unchanged.
            if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                m.SetColor("_EmissionColor", m.GetColor("_EmissionColor") * tint);
            return m;
        }

        // ---- icons: a tinted copy of the donor icons ----

        private static void ApplyIcons(ArmorSets.ArmorDef d,
            ItemDrop.ItemData.SharedData s, ItemDrop.ItemData.SharedData donor, Color tint)
        {
            // Prefab-keyed; a built set is re-applied while all its sprites are alive.
            if (IconSets.TryGetValue(d.Prefab, out var built) && AllAlive(built))
            {
                // The game gets its own array, so writes to s.m_icons never change the cached set.
                if (!SameIcons(s.m_icons, built)) s.m_icons = (Sprite[])built.Clone();
                return;
            }
            if (IconSkipped.Contains(d.Prefab)) return;

            var donorIcons = donor.m_icons;
            if (donorIcons == null || donorIcons.Length == 0) { IconSkipped.Add(d.Prefab); return; }

            // Icons take the luminance-normalised tint, not the raw tint. A dark class colour
            // therefore keeps the icon's brightness.
            var brightness = Brightness(tint);
            var set = new Sprite[donorIcons.Length];
            for (int i = 0; i < donorIcons.Length; i++)
            {
                set[i] = TintedSprite(donorIcons[i], brightness, d.Prefab + "_icon" + i);
                // Sprites built for earlier slots are destroyed together with their textures, and
                // the prefab is then skipped for good.
                if (set[i] == null) // all-or-nothing: one plain icon among tinted ones is worse than none
                {
                    for (int j = 0; j < i; j++) DestroySprite(set[j]);
                    IconSkipped.Add(d.Prefab);
                    return;
                }
            }

            IconSets[d.Prefab] = set;
            s.m_icons = (Sprite[])set.Clone();
        }

        /// <summary>A tinted copy of the donor icon: its atlas cell is read back through a
        /// temporary render target (works for non-readable textures), multiplied by the tint and
        /// placed inside the sprite's padding. Null for rotation-packed or oversized sprites and
        /// on failure — the donor icon is then kept.</summary>
        private static Sprite TintedSprite(Sprite src, Color tint, string name)
        {
            if (!ItemKit.IsAlive(src) || !ItemKit.IsAlive(src.texture)) return null;
            Texture2D built = null;
            try
            {
                if (src.packed && src.packingRotation != SpritePackingRotation.None)
                { RunicConfig.LogDebug("Items: icon '" + src.name + "' is rotation-packed; keeping the donor icon."); return null; }

                var atlas = src.texture;
                var uv = DataUtility.GetOuterUV(src);   // atlas UV rect
                var pad = DataUtility.GetPadding(src);  // padding around the sprite
                // The sizes are the atlas cell in pixels. For a UV width of 0.125 on a 512 atlas,
                // w is 64.
                int w = Mathf.RoundToInt((uv.z - uv.x) * atlas.width), hh = Mathf.RoundToInt((uv.w - uv.y) * atlas.height);
                int pl = Mathf.Max(0, Mathf.RoundToInt(pad.x)), pb = Mathf.Max(0, Mathf.RoundToInt(pad.y));
                // The padded size adds the donor padding back on every side. A 64x64 cell with 2
                // px of padding on each side becomes 68x68.
                int nw = w + pl + Mathf.Max(0, Mathf.RoundToInt(pad.z)), nh = hh + pb + Mathf.Max(0, Mathf.RoundToInt(pad.w));
                // The 1024 cap bounds the temporary render target and the allocation. A cell that
                // rounds to zero has nothing to read.
                if (w <= 0 || hh <= 0 || nw > 1024 || nh > 1024) return null;

                var px = ReadBack(atlas, new Vector2(uv.z - uv.x, uv.w - uv.y), new Vector2(uv.x, uv.y), w, hh);
                Multiply(px, tint);

                int y0 = pb, x0 = pl;
                var ext = new Color32[nw * nh]; // zeros: transparent padding
                // Each source row goes into the padded buffer shifted up by the bottom padding and
                // right by the left padding. Rows are stored bottom-up, the same as the read-back.
                for (int y = 0; y < hh; y++) Array.Copy(px, y * w, ext, (y + y0) * nw + x0, w);

                var tex = new Texture2D(nw, nh, TextureFormat.RGBA32, false, false)
                {
                    name = "Runic_" + name, hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                built = tex;
                tex.SetPixels32(ext);
                tex.Apply(false, true);

                // Pivot in the donor's normalized terms.
                var pivot = src.rect.width > 0f && src.rect.height > 0f
                    ? new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height)
                    : new Vector2(0.5f, 0.5f);
                var sp = Sprite.Create(tex, new Rect(0, 0, nw, nh), pivot, src.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                sp.name = tex.name;
                sp.hideFlags = HideFlags.HideAndDontSave;
                return sp;
            }
            catch (Exception e)
            {
                // Only the texture exists at this point. No sprite has been created yet.
                if (built != null) UnityEngine.Object.Destroy(built);
                Plugin.Log.LogWarning($"Runic: could not tint icon '{src.name}' (keeping the donor icon). Reason: {e.Message}");
                return null;
            }
        }

        /// <summary>Render a (possibly GPU-only) texture region into a readable Texture2D through a
        /// temporary render target and return its pixels. Throws on an all-zero read-back.</summary>
        internal static Color32[] ReadBack(Texture src, Vector2 scale, Vector2 offset, int w, int h)
        {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                Graphics.Blit(src, rt, scale, offset);
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                tex.Apply(false, false);
                var px = tex.GetPixels32();
                bool any = false; // an all-zero read-back means the blit failed, not that the icon is black
                // Only every 31st pixel is sampled, so a read-back counts as empty when all the
                // sampled pixels are zero. A 64x64 read is judged on 133 of its 4096 pixels.
                for (int i = 0; i < px.Length; i += 31) if (px[i].r != 0 || px[i].g != 0 || px[i].b != 0 || px[i].a != 0) { any = true; break; }
                if (!any) throw new InvalidOperationException("read-back returned only zeros");
                return px;
            }
            finally
            {
                // The previous active target is restored and the temporary released even when the
                // blit or read throws. Otherwise later rendering would keep drawing into a
                // released target.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        // Per-channel multiply by the tint, clamped; alpha is kept.
        private static void Multiply(Color32[] px, Color tint)
        {
            for (int i = 0; i < px.Length; ++i)
            {
                var p = px[i];
                // Adding 0.5 before the byte cast rounds to nearest: 101 * 0.5 + 0.5 = 51. A
                // factor above 1 can overflow, so it is clamped: 200 * 1.54 = 308 gives 255.
                p.r = (byte)Mathf.Min(255f, p.r * tint.r + 0.5f);
                p.g = (byte)Mathf.Min(255f, p.g * tint.g + 0.5f);
                p.b = (byte)Mathf.Min(255f, p.b * tint.b + 0.5f);
                px[i] = p;
            }
        }

        private static Color Brightness(Color tint)
        {
            // For a tint of (1, 0.5, 0.5), L is 0.6495, giving a multiplier of about (1.54, 0.77,
            // 0.77).
            float L = 0.299f * tint.r + 0.587f * tint.g + 0.114f * tint.b;
            return L > 0.01f
                ? new Color(tint.r / L, tint.g / L, tint.b / L, 1f)  // colour kept, luminance normalised
                : Color.white; // a near-black tint would black out the icon
        }

        private static bool AllAlive(Sprite[] set)
        {
            if (set == null || set.Length == 0) return false;
            foreach (var sp in set) if (!ItemKit.IsAlive(sp)) return false;
            return true;
        }

        private static bool SameIcons(Sprite[] a, Sprite[] b)
        {
            // The arrays are compared by sprite reference. The cached set is never null here,
            // because AllAlive has already accepted it.
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void DestroySprite(Sprite sp)
        {
            if (!ItemKit.IsAlive(sp)) return;
            var tex = sp.texture;
            // Each tinted sprite owns the texture TintedSprite made for it, so that texture goes
            // too.
            UnityEngine.Object.Destroy(sp);
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }
    }
}
