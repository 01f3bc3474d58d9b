using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CalneVio.Core
{
    // The colour armor runes glow in. The caster's choice is stored in the player's custom data and
    // published on an int ZDO value so every peer can read it.
    public static class RunicGlowColor
    {
        public static readonly Color Default = new Color(1f, 0.78f, 0.3f); // gold
        /// <summary>
        /// Hashes the same literal as RunicIds.ZdoGlowColor. Both must stay equal or peers read a
        /// different key.
        /// </summary>
        private static readonly int ZdoHash = "calnevio_glow_color".GetStableHashCode();
        /// <summary>
        /// Bit 24 sits above the 24 RGB bits, so a chosen black (0x1000000) differs from an unset
        /// value, which GetInt reads as 0. Example: white is stored as 0x1FFFFFF.
        /// </summary>
        private const int SetFlag = 1 << 24; // "the caster set a glow color" - absent means 'use the gold'
        // The swatch order offered to the player.
        public static readonly Color[] Swatches =
        {
            Default,                       // Gold
            new Color(0.8f, 0.86f, 0.32f), // Acid
            new Color(0.55f, 0.85f, 1f),   // Ice
            new Color(0.95f, 0.25f, 0.3f), // Blood
            new Color(1f, 1f, 1f),         // White
            new Color(0.7f, 0.45f, 1f),    // Violet
            new Color(1f, 0.5f, 0.15f),    // Flame
            new Color(0.35f, 1f, 0.45f),   // Emerald
            new Color(0.2f, 0.55f, 1f),    // Cobalt
            new Color(1f, 0.45f, 0.8f),    // Rose
            new Color(0.3f, 0.95f, 0.9f),  // Teal
            new Color(0.75f, 0.75f, 0.8f)  // Steel
        };

        // The wearer's color, read off the replicated ZDO: every peer, no custom data needed.
        public static Color For(Character c)
        {
            ZDO z = (c != null && c.m_nview != null && c.m_nview.IsValid()) ? c.m_nview.GetZDO() : null;
            if (z == null) return Default;
            int rgb = z.GetInt(ZdoHash);
            // Also falls back to the gold when there is no valid view or ZDO.
            if ((rgb & SetFlag) == 0) return Default;
            // The mask drops the flag bit and leaves RRGGBB.
            return FromRgb(rgb & 0xFFFFFF);
        }

        // The caster's OWN saved choice, read from custom data rather than the ZDO.
        public static Color Saved(Player p)
        {
            string hex;
            Color c;
            // A saved value that does not parse also gives the gold.
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(RunicIds.PlayerGlowColor, out hex) && TryParseHex(hex, out c)) return c;
            return Default;
        }

        public static void Set(Player p, Color c)
        {
            if (p == null || p.m_customData == null) return;
            // Alpha is not stored.
            p.m_customData[RunicIds.PlayerGlowColor] = ColorUtility.ToHtmlStringRGB(c); // RRGGBB, no '#'
            Publish(p);
        }

        // BACK to the gold: drop the custom data AND the ZDO value.
        public static void Reset(Player p)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData.Remove(RunicIds.PlayerGlowColor);
            // With the key gone, Publish writes 0, so peers fall back to the gold as well.
            Publish(p);
        }

        // Owner-only ZDO write, change-gated: every other peer reads it from their replicated ZDO copy.
        public static void Publish(Player p)
        {
            // Only the owner writes. Other peers, and calls before the view is valid, do nothing.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            int want = 0;
            string hex;
            Color c;
            // A missing or unparsable hex publishes 0, the same as no choice.
            if (p.m_customData != null && p.m_customData.TryGetValue(RunicIds.PlayerGlowColor, out hex) && TryParseHex(hex, out c)) want = SetFlag | ToRgb(c);
            ZDO z = p.m_nview.GetZDO();
            // Skips the write when the value has not changed.
            if (z.GetInt(ZdoHash) != want) z.Set(ZdoHash, want, false);
        }

        // Hex format: RRGGBB, with an optional leading '#'.
        public static bool TryParseHex(string hex, out Color c)
        {
            // c stays Default when parsing fails.
            c = Default;
            if (string.IsNullOrEmpty(hex)) return false;
            hex = hex.Trim().TrimStart('#');
            int rgb;
            // Exactly six hex digits after trimming: "#FF8000" parses, while "FFF" and "0xFF8000"
            // do not.
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) return false;
            c = FromRgb(rgb);
            return true;
        }

        private static int ToRgb(Color c)
        {
            // Each channel is rounded and clamped to 0..255, so a component above 1 is written as
            // 255.
            return (Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255) << 16)
                 | (Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255) << 8)
                 | Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
        }
        private static Color FromRgb(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }
    }
}
