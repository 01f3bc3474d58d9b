/*
 * Harmony hooks on Player connect casting to the game loop. The Update prefix, postfix and
 * finalizer bracket a flag that is true only while the local player's Update runs. After that
 * Update, the postfix polls the cast keys. The hotbar prefix uses the flag so it blocks only
 * hotbar use that happens during that Update, and only while a slot shortcut is held with a
 * spellbook equipped. The Load postfix removes an old cooldown entry from the loaded character's
 * custom data.
 */
using HarmonyLib;
using System;
using CalneVio.Core;

namespace CalneVio.Features.Casting
{
    [HarmonyPatch]
    public static class CastingPlayerHooks
    {
        private static bool _inLocalUpdate;

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPrefix]
        private static void Player_Update_Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // The flag is raised only for the local player, so Update calls on other players never
            // open the scope.
            _inLocalUpdate = true;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_Postfix(Player __instance)
        {
            // Always close the scope, even if the poll throws.
            _inLocalUpdate = false;
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                CastInput.Poll(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: casting update failed: " + ex);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyFinalizer]
        private static Exception Player_Update_Finalizer(Exception __exception)
        {
            // If Update throws, Harmony skips the postfix, and this finalizer lowers the flag
            // instead. Returning the exception passes it on unchanged.
            _inLocalUpdate = false;
            return __exception;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
        [HarmonyPrefix]
        private static bool Player_UseHotbarItem_Prefix(Player __instance, int index)
        {
            try
            {
                // Hotbar use that does not come from the local player's Update goes ahead
                // untouched.
                if (!_inLocalUpdate || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                if (!CastInput.SlotShortcutHeld(index))
                {
                    return true;
                }
                // With a spellbook equipped, the cast owns this hotbar item.
                return ItemRunes.EquippedSpellbook(__instance) == null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: hotbar suppression check failed: " + ex);
                // If the check fails, the item is used as normal rather than blocked.
                return true;
            }
        }

        // Drops the legacy cooldown key from the loaded character.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyPostfix]
        private static void Player_Load_Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null)
                {
                    return;
                }
                // Removing a key that is not there changes nothing.
                __instance.m_customData.Remove("calnevio.cooldowns");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: removing the legacy cooldown key failed: " + ex);
            }
        }
    }
}
