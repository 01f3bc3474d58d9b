/*
 * Each frame, the local player's input is checked against the configured spell-slot shortcuts, and
 * a cast is started for the first slot whose shortcut went down on that frame. The same matching
 * logic also tells the hotbar hook whether a slot shortcut is being held, and it turns shortcuts
 * into short labels for display. Shift, Ctrl and Alt must match the shortcut exactly, so
 * Ctrl+Alt+1 does not trigger an Alt+1 slot.
 */
using BepInEx.Configuration;
using System.Globalization;
using System.Text;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Casting
{
    internal static class CastInput
    {
        internal static void Poll(Player player)
        {
            // Nothing is polled before CastingConfig.Bind has filled SlotKeys. Nothing is polled
            // while an earlier cast request is still pending, or while the player can't take
            // input.
            if (CastingConfig.SlotKeys == null || CastPipeline.RequestInFlight || !AcceptsInput(player))
            {
                return;
            }
            for (int i = 0; i < CastingConfig.SlotKeys.Length; i++)
            {
                if (IsDown(CastingConfig.SlotKeys[i].Value))
                {
                    CastPipeline.TryCast(player, i);
                    // At most one cast happens per frame. If two slot shortcuts go down on the
                    // same frame, the lower slot index wins.
                    break;
                }
            }
        }

        // Used by the Player.UseHotbarItem prefix: while the user holds a configured slot shortcut, that
        // hotbar item must not fire. The caller checks the equipped spellbook.
        internal static bool SlotShortcutHeld(int hotbarIndex)
        {
            ConfigEntry<KeyboardShortcut>[] entries = CastingConfig.SlotKeys;
            // The hotbar index is treated as 1-based, so hotbar index 1 checks entries[0]. Index
            // 0, negative indexes and indexes past the configured slots return false.
            if (entries == null || hotbarIndex < 1 || hotbarIndex > entries.Length)
            {
                return false;
            }
            return IsHeld(entries[hotbarIndex - 1].Value);
        }

        internal static bool AcceptsInput(Player player)
        {
            return player != null && player.TakeInput() && !Hud.InRadial();
        }

        // Either side of Shift, Ctrl or Alt counts; each of these must be held exactly when the shortcut names it.
        internal static bool IsDown(KeyboardShortcut shortcut)
        {
            // GetKeyDown is true only on the frame the key goes down, so holding the shortcut does
            // not cast again. A MainKey of None means the slot is unbound and never fires.
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && ModifiersMatch(shortcut);
        }

        internal static bool IsHeld(KeyboardShortcut shortcut)
        {
            // GetKey stays true for every frame the key is held, which is what the hotbar
            // suppression needs.
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && ModifiersMatch(shortcut);
        }

        // Other modifier keys must simply be held.
        private static bool ModifiersMatch(KeyboardShortcut shortcut)
        {
            // For an Alt+1 shortcut with Modifiers {LeftAlt}, anyAlt becomes true. The match then
            // needs either Alt key held and neither Shift nor Ctrl held.
            bool anyCtrl = false, anyShift = false, anyAlt = false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                switch (modifier)
                {
                    case KeyCode.LeftShift:   case KeyCode.RightShift:   anyShift = true; break;
                    case KeyCode.LeftControl: case KeyCode.RightControl: anyCtrl = true;  break;
                    case KeyCode.LeftAlt:     case KeyCode.RightAlt:     anyAlt = true;   break;
                    default: if (!Input.GetKey(modifier)) { return false; } break;
                }
            }
            return Held(KeyCode.LeftShift, KeyCode.RightShift) == anyShift
                && Held(KeyCode.LeftControl, KeyCode.RightControl) == anyCtrl
                && Held(KeyCode.LeftAlt, KeyCode.RightAlt) == anyAlt;
        }

        private static bool Held(KeyCode left, KeyCode right) => Input.GetKey(left) || Input.GetKey(right);

        // Short label for a slot key, e.g. "Alt+1".
        internal static string Describe(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                // An unbound slot gets an empty label.
                return "";
            }
            var label = new StringBuilder();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                switch (modifier)
                {
                    case KeyCode.LeftShift: case KeyCode.RightShift:     label.Append("Shift+"); break;
                    case KeyCode.LeftControl: case KeyCode.RightControl: label.Append("Ctrl+"); break;
                    case KeyCode.LeftAlt: case KeyCode.RightAlt:         label.Append("Alt+"); break;
                    default: label.Append(KeyName(modifier)).Append('+'); break;
                }
            }
            label.Append(KeyName(shortcut.MainKey));
            return label.ToString();
        }

        private static string KeyName(KeyCode key)
        {
            // Number-row keys become their digit, so Alpha3 gives "3". Keypad keys get a "Num"
            // prefix, so Keypad7 gives "Num7". Any other key uses its KeyCode enum name.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return "Num" + ((int)key - (int)KeyCode.Keypad0).ToString(CultureInfo.InvariantCulture);
            }
            return key.ToString();
        }
    }
}
