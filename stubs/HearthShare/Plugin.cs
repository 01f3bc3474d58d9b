// Stand-in for the HearthShare mod: each player who opens a loot chest gets a personal share of it, rolled once from
// HearthShare's own DropTable over the chest's loot list, kept in the chest's ZDO and shown beside the common loot.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HearthShare
{
    [BepInPlugin("example.hearthshare", "HearthShare", "0.9.2")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("example.hearthshare").Patch(AccessTools.Method(typeof(Container), nameof(Container.Interact)),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(Opened)));

        static void Opened(Container __instance, Humanoid character, bool __result)
        {
            if (!__result || !(character is Player player) || __instance.m_defaultItems.m_drops.Count == 0) return;
            ZDO zdo = __instance.m_nview.GetZDO();
            int key = ("HearthShare_" + player.GetPlayerID()).GetStableHashCode();
            var share = new Inventory("Share", null, 4, 2);
            string saved = zdo.GetString(key);
            if (saved.Length > 0) share.Load(new ZPackage(Convert.FromBase64String(saved)));
            else
            {
                foreach (ItemDrop.ItemData item in Roll(__instance, __instance.transform.position)) share.AddItem(item);
                var pkg = new ZPackage();
                share.Save(pkg);
                zdo.Set(key, Convert.ToBase64String(pkg.GetArray()));
            }
            HostLog.Print("[container] " + Localization.instance.Localize(__instance.m_name) + " (" + player.GetPlayerName() + "'s share): " + share);
        }

        /// <summary>One player's share of the chest at that position: one or two of its loot entries.</summary>
        public static List<ItemDrop.ItemData> Roll(Container chest, Vector3 position) =>
            new DropTable { m_drops = chest.m_defaultItems.m_drops, m_dropMin = 1, m_dropMax = 2, m_oneOfEach = true }.GetDropListItems();
    }
}
