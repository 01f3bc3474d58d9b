/*
 * Keeps runic custom data on an item through a workbench upgrade. The DoCrafting prefix copies the
 * carried keys from the item being upgraded into a Stash, which Harmony hands to the postfix as
 * __state. The postfix finds the item at the same grid slot, copies back only the keys it lacks,
 * and republishes the player's inscriptions. Nothing is stashed when the craft is not an upgrade
 * or the item holds none of the keys with a non-empty value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalneVio.Features.Inscriptions
{
    // Snapshot the runic custom-data entries before a workbench upgrade and put them back
    // on the item that comes out at the same slot, in case the upgrade left them behind.
    [HarmonyPatch]
    public static class UpgradeCarry
    {
        // The runic custom-data keys carried across an upgrade.
        private static readonly string[] CarriedKeys = { "calnevio.inscription", "calnevio.loadout" };

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPrefix]
        private static void DoCrafting_Prefix(InventoryGui __instance, out object __state)
        {
            __state = null;
            try
            {
                // Null for a plain craft, which leaves __state null so the postfix returns at
                // once.
                var item = __instance.m_craftUpgradeItem;
                if (item?.m_customData == null) return;
                Dictionary<string, string> data = null;
                foreach (var key in CarriedKeys)
                {
                    if (item.m_customData.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                    {
                        if (data == null) data = new Dictionary<string, string>();
                        data[key] = value;
                    }
                }
                if (data == null) return;
                // Slot, shared name and quality are kept so the postfix can find the result, check
                // that it is the same kind of item, and compare levels.
                __state = new Stash { Data = data, GridPos = item.m_gridPos, SharedName = item.m_shared.m_name, Quality = item.m_quality };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Runic: inscription upgrade stash failed (the rune may be lost on this upgrade): " + e);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPostfix]
        private static void DoCrafting_Postfix(Player player, object __state)
        {
            if (!(__state is Stash stash) || player == null) return;
            try
            {
                // Looks up the result by its old slot; an empty slot or a different item there
                // ends the carry-over with a log entry.
                var item = player.GetInventory().GetItemAt(stash.GridPos.x, stash.GridPos.y);
                if (item == null || item.m_shared.m_name != stash.SharedName)
                {
                    Plugin.Log.LogInfo("Runic: '" + stash.SharedName + "' did not come back from the upgrade; its inscription went with it.");
                    return;
                }
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                bool carried = false;
                foreach (var kv in stash.Data)
                {
                    // Values already on the result are kept, and only missing keys are copied.
                    if (item.m_customData.ContainsKey(kv.Key)) continue;
                    item.m_customData[kv.Key] = kv.Value;
                    carried = true;
                }
                if (!carried) return;
                // The quality comparison only affects the log line: for example, 2 to 3 is
                // "upgraded" and 3 to 3 is "unchanged".
                string outcome = item.m_quality > stash.Quality ? "upgraded"
                    : item.m_quality < stash.Quality ? "level lost" : "unchanged";
                Plugin.Log.LogInfo(string.Format("Runic: carried runes across '{0}' {1} -> {2} ({3}).",
                    item.m_shared.m_name, stash.Quality, item.m_quality, outcome));
                InscriptionSync.Publish(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Runic: inscription upgrade carry-over failed (the rune may be lost): " + e);
            }
        }

        /// <summary>
        /// Carries the stashed values and the item's identity from the prefix to the postfix.
        /// </summary>
        private sealed class Stash
        {
            public Dictionary<string, string> Data;
            public Vector2i GridPos;
            public string SharedName;
            public int Quality;
        }
    }
}
