/*
 * The casting settings are bound here. There are four local slot shortcuts that default to Alt
 * plus a number key, and three synced values: aim range, XP per cast and XP per rune learned. The
 * labels for the slot keys are kept current in RunicKeys.SlotLabels. CastXp turns a rune's
 * cooldown class into the XP the server grants for a cast.
 */
using BepInEx.Configuration;
using System;
using CalneVio.Core;

namespace CalneVio.Features.Casting
{
    using UnityEngine;

    // Input settings are local to each player. Power settings are supplied by the host.
    internal static class CastingConfig
    {
        internal const string KeysSection = "Casting - Keys";
        internal const string GameplaySection = "Casting - Gameplay";

        internal static ConfigEntry<KeyboardShortcut>[] SlotKeys;
        internal static ConfigEntry<float> MaxRange;
        internal static ConfigEntry<float> XpPerCast;
        internal static ConfigEntry<float> XpPerRuneLearned;

        internal static void Bind()
        {
            var defaultKeys = new[] { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4 };
            var names = new[] { "Spell Slot 1", "Spell Slot 2", "Spell Slot 3", "Spell Slot 4" };
            // The array has LoadoutSlots entries, but defaultKeys and names hold only four, so
            // LoadoutSlots must not exceed four.
            SlotKeys = new ConfigEntry<KeyboardShortcut>[ItemRunes.LoadoutSlots];
            for (int i = 0; i < SlotKeys.Length; i++)
            {
                SlotKeys[i] = RunicConfig.Local(KeysSection, names[i],
                    new KeyboardShortcut(defaultKeys[i], KeyCode.LeftAlt),
                    "Casts the rune in spellbook slot " + (i + 1) + ". Local only. While this key is pressed with a spellbook"
                    + " equipped, hotbar item " + (i + 1) + " does not fire.");
                // Rebinding any slot key rebuilds every label, so the displayed shortcuts follow
                // changes made while the game runs.
                SlotKeys[i].SettingChanged += (_, __) => UpdateKeyLabels();
            }
            // This initial call fills the labels before any setting changes.
            UpdateKeyLabels();

            MaxRange = RunicConfig.Synced(GameplaySection, "Max Range", 40f,
                "How far (metres) the crosshair aim reaches. Beyond it, spells aim at a point this far ahead.");
            XpPerCast = RunicConfig.Synced(GameplaySection, "XP Per Cast", 1f,
                "Aett skill XP the server grants for a successful cast of a Short-cooldown spell. Medium spells give 2x,"
                + " Long (ultimates) 4x.");
            XpPerRuneLearned = RunicConfig.Synced(GameplaySection, "XP Per Rune Learned", 5f,
                "Aett skill XP the server grants for learning a rune of that aett (stone or tablet).");
        }

        internal static void UpdateKeyLabels()
        {
            // The loop stops at the shorter of the two arrays, so a size mismatch leaves the extra
            // labels untouched.
            for (int i = 0; i < SlotKeys.Length && i < RunicKeys.SlotLabels.Length; i++)
            {
                RunicKeys.SlotLabels[i] = CastInput.Describe(SlotKeys[i].Value);
            }
        }

        internal static float CastXp(RuneDef rune)
        {
            if (rune == null)
            {
                return 0f;
            }
            // With XP Per Cast at 1.5, a Medium rune gives 3 and a Long rune gives 6. A negative
            // setting is clamped to 0, and a null rune gives 0.
            float factor = rune.Cooldown == CooldownClass.Long ? 4f
                : rune.Cooldown == CooldownClass.Medium ? 2f : 1f;
            return Mathf.Max(0f, XpPerCast.Value) * factor;
        }
    }
}
