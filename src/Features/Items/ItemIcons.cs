using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    // The rune tablets and the Wastes shard carry icons built from CalneVio's own
    // embedded art, loaded or derived once and cached.
    internal static class ItemIcons
    {
        /// <summary>
        /// Keyed by file name for loaded art and by "derived:" names for built icons; a null value
        /// records a failure so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private const float WastesHue = 0.09f;

        /// <summary>
        /// Whichever LoadImage overload the running Unity exposes, the three-argument one first.
        /// When neither exists this is null and LoadImage reports failure.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImageMethod =
            typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
                new System.Type[] { typeof(UnityEngine.Texture2D), typeof(byte[]), typeof(bool) })
            ?? typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
                new System.Type[] { typeof(UnityEngine.Texture2D), typeof(byte[]) });

        internal static Sprite Get(string file)
        {
            Sprite cached;
            // A destroyed sprite fails both tests and is loaded again, while a memoised null is
            // returned without a retry.
            if (Cache.TryGetValue(file, out cached) && ((object)cached == null || cached != null)) return cached;   // a memoised null, or a live sprite

            Sprite sprite = null;
            try { sprite = Load(file); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Runic: icon '" + file + "' failed to load (" + e.Message + "); keeping the donor icon."); }

            Cache[file] = sprite;   // memoise a null too, so a missing art file is not re-read on every frame
            return sprite;
        }

        private static Sprite Load(string file)
        {
            // The art must be embedded under "Runic.Icons." followed by the file name.
            using (Stream s = typeof(ItemIcons).Assembly.GetManifestResourceStream("Runic.Icons." + file))
            {
                if (s == null)
                {
                    Plugin.Log.LogWarning("Runic: no embedded icon '" + file + "'; keeping the donor icon.");
                    return null;
                }

                // Read loops because Stream.Read may return fewer bytes than asked. The buffer is
                // sized from Length, so the stream must support it.
                byte[] bytes = new byte[s.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = s.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }

                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image's
                // size.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Runic_Icon_" + file,
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };

                if (!LoadImage(tex, bytes))
                {
                    Plugin.Log.LogWarning("Runic: icon '" + file + "' could not be decoded; keeping the donor icon.");
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = tex.name;
                // HideAndDontSave keeps scene changes and unused-asset unloading from freeing the
                // sprite under the cache.
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
        }
        internal static bool LoadImage(UnityEngine.Texture2D tex, byte[] bytes)
        {
            if (LoadImageMethod == null) return false;
            // markNonReadable is passed as false so the pixels stay readable, because Derive calls
            // GetPixels32 on these textures.
            object[] args = LoadImageMethod.GetParameters().Length == 3
                ? new object[] { tex, bytes, false }
                : new object[] { tex, bytes };
            return (bool)LoadImageMethod.Invoke(null, args);
        }

        /// <summary>The tablet icon for a rune: a bind-rune chords the icons of the two
        /// runes it fuses - derived and cached like the Wastes shard. Everything else gets
        /// its rune's own tablet art.</summary>
        internal static Sprite BindTablet(RuneDef rune)
        {
            if (rune == null || !rune.IsBind) return null;
            // The "derived:" prefix keeps built icons apart from the file keys in the shared
            // cache.
            string key = "derived:tablet_" + rune.Id;

            Sprite cached;
            if (TryCached(key, out cached)) return cached;

            Sprite sprite = null;
            try
            {
                Sprite a = Get("tablet_" + rune.BindOf[0] + ".png");
                Sprite b = Get("tablet_" + rune.BindOf[1] + ".png");
                // When both are missing this stays null, and ApplyTablet then keeps the donor
                // icon.
                sprite = a != null && b != null ? Derive(key, a, b) : (a ?? b);   // one component missing: show the other
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Runic: the " + rune.Id + " tablet icon could not be built (" + e.Message + "); keeping the donor icon."); }

            Cache[key] = sprite;
            return sprite;
        }

        /// <summary>The Wastes shard: the T7 shard's geometry, retinted sun-amber. Derived
        /// once and cached so the same prefab keeps one sprite.</summary>
        internal static Sprite WastesShard()
        {
            Sprite cached;
            if (TryCached("derived:shard_Wastes", out cached)) return cached;

            Sprite sprite = null;
            try
            {
                Sprite ashlands = Get("shard_T7.png");   // the T7 shard's glass
                if (ashlands != null) sprite = Derive("derived:shard_Wastes", ashlands, null);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Runic: the Wastes shard icon could not be built (" + e.Message + "); keeping the donor icon."); }

            Cache["derived:shard_Wastes"] = sprite;   // memoise a null too, so a failure is not reborn every call
            return sprite;
        }

        private static bool TryCached(string key, out Sprite sprite)
        {
            if (Cache.TryGetValue(key, out sprite) && ((object)sprite == null || sprite != null)) return true;
            sprite = null;
            return false;
        }

        /// <summary>Derive a sprite from the donor's own: either the per-pixel maximum of
        /// two equal-sized icons (a bind-rune's components chorded) or one whose most
        /// saturated pixels are retinted toward a target hue.</summary>
        private static Sprite Derive(string name, Sprite a, Sprite b)
        {
            Texture2D donorTex = a.texture;
            Color32[] pA = donorTex.GetPixels32();
            Color32[] pB = b != null ? b.texture.GetPixels32() : null;
            // Only the pixel count is compared. On a mismatch the first component is shown
            // unchorded.
            if (pB != null && pB.Length != pA.Length) return a;   // different geometry: never guess

            Color32[] pixels = new Color32[pA.Length];
            for (int i = 0; i < pA.Length; i++)
            {
                if (pB != null)
                {
                    // Chord: keep the brighter fill at each pixel, on whichever icon it comes from.
                    pixels[i] = new Color32(
                        System.Math.Max(pA[i].r, pB[i].r),
                        System.Math.Max(pA[i].g, pB[i].g),
                        System.Math.Max(pA[i].b, pB[i].b),
                        System.Math.Max(pA[i].a, pB[i].a));
                    continue;
                }

                Color.RGBToHSV(pA[i], out float h, out float s, out float v);
                // Only pixels with saturation above 0.3 are retinted, so near-grey pixels keep
                // their colour. For example, a pixel at s 0.8 becomes hue 0.09 (about 32 degrees)
                // at s 0.72, with v and alpha unchanged.
                if (s > 0.3f)
                {
                    Color re = Color.HSVToRGB(WastesHue, s * 0.9f, v);
                    // Adding 0.5 rounds to the nearest value, so a channel of 0.5 gives 128.
                    pixels[i] = new Color32((byte)(re.r * 255f + 0.5f), (byte)(re.g * 255f + 0.5f), (byte)(re.b * 255f + 0.5f), pA[i].a);
                }
                else pixels[i] = pA[i];
            }

            // Sized from the first sprite, whose pixel count the buffer matches.
            Texture2D tex = new Texture2D(donorTex.width, donorTex.height, TextureFormat.RGBA32, false)
            {
                name = "Runic_Icon_" + name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels32(pixels);
            // No mipmaps, and the pixels stay readable.
            tex.Apply(false, false);

            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        internal static void ApplyTablet(ItemDrop.ItemData.SharedData shared, RuneDef rune)
        {
            // A bind rune goes through the Sprite overload, which ignores a null and so keeps the
            // donor icon.
            if (rune != null && rune.IsBind) Apply(shared, BindTablet(rune));
            else Apply(shared, "tablet_" + (rune != null ? rune.Id : null) + ".png");
        }

        /// <summary>Idempotently put a sprite in the shared data's single-icon form.</summary>
        internal static void Apply(ItemDrop.ItemData.SharedData shared, Sprite icon)
        {
            if (shared == null || icon == null) return;
            // The array is replaced only when it differs, so repeated applies leave it alone.
            // m_variants is zeroed to match the single-entry array.
            if (shared.m_icons == null || shared.m_icons.Length != 1 || shared.m_icons[0] != icon)
                shared.m_icons = new Sprite[] { icon };
            shared.m_variants = 0;
        }

        internal static void Apply(ItemDrop.ItemData.SharedData shared, string file)
        {
            if (shared == null) return;

            // A failed load keeps the donor icon - and, crucially, leaves m_variants alone,
            // so a transient load failure cannot strip the donor's colour variants.
            Sprite icon = Get(file);
            if (icon == null) return;

            if (shared.m_icons == null || shared.m_icons.Length != 1 || shared.m_icons[0] != icon)
                shared.m_icons = new Sprite[] { icon };
            shared.m_variants = 0;
        }
    }
}
