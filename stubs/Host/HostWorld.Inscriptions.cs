// Stand-in for the player's part in the inscription jobs: seeing and clicking what the IMGUI drew, closing the inventory,
// upgrading an item at the open station, attacking with the held item, raising the guard, looking at items and gear.
using System;
using System.Linq;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddInscriptionsCommands()
        {
            AddCommand("gui", a =>
            {
                foreach (GUIControl c in IMGUI.Drawn.Where(c => c.Kind != "fill"))
                    HostLog.Print("[gui] " + c.Kind + " \"" + c.Text + "\"" + (c.Enabled ? "" : " (off)") + (c.Visible ? "" : " (scrolled away)"));
            });
            AddCommand("click", a => Click(string.Join(" ", a, 1, a.Length - 1)));
            AddCommand("close", a => { InventoryGui.instance.Hide(); Tick(1); });
            AddCommand("upgrade", a => Upgrade(a[1]));
            AddCommand("attack", a => Attack(a[1]));
            AddCommand("block", a => { Player.m_blocking = a.Length < 2 || a[1] != "off"; Tick(1); });
            AddCommand("tooltip", a =>
            {
                ItemDrop.ItemData i = Held(a[1]);
                if (i != null) HostLog.Print("[tooltip] " + Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(i, i.m_quality, false, Game.m_worldLevel)));
            });
            AddCommand("slots", a => Slots());
            AddCommand("gear", a => Gear());
        }

        /// <summary>Clicks the first control drawn last frame whose text holds the words (buttons before labels).</summary>
        public void Click(string text)
        {
            GUIControl hit = IMGUI.Drawn.Where(c => c.Visible && c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Kind == "button" ? 0 : 1).FirstOrDefault();
            if (hit == null) { HostLog.Print("[gui] nothing drawn reads \"" + text + "\""); return; }
            IMGUI.Click(hit.Rect.center);
            Tick(2);
        }

        static readonly string ChargeKey = "calnevio_charge", ArmorChargeKey = "calnevio_armor_charge";

        /// <summary>In the open station's upgrade list: the item, then the craft button.</summary>
        public void Upgrade(string item)
        {
            CraftingStation station = InventoryGui.IsVisible() ? Player.GetCurrentCraftingStation() : null;
            ItemDrop.ItemData held = Held(item);
            if (station == null || held == null) { if (station == null) HostLog.Print("[host] no station open"); return; }
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.gameObject == held.m_dropPrefab && r.m_craftingStation != null
                && r.m_craftingStation.m_name == station.m_name);
            if (recipe == null) { HostLog.Print("[host] " + item + " is not upgraded here"); return; }
            InventoryGui.instance.m_craftRecipe = recipe;
            InventoryGui.instance.m_craftUpgradeItem = held;
            InventoryGui.instance.DoCrafting(Player);
            InventoryGui.instance.m_craftUpgradeItem = null;
            Tick(1);
        }

        /// <summary>The player turns to the character, walks up to it for a melee weapon, and attacks with what is held.</summary>
        public void Attack(string name)
        {
            global::Character target = FindCharacter(name);
            if (target == null) { HostLog.Print("[host] no " + name); return; }
            Vector3 to = target.transform.position - Player.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f) Player.transform.rotation = Quaternion.LookRotation(to.normalized);
            ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
            if (weapon != null && weapon.m_shared.m_attack.m_attackType != global::Attack.AttackType.Projectile && to.magnitude > weapon.m_shared.m_attack.m_attackRange)
                Player.transform.position = target.transform.position - to.normalized * weapon.m_shared.m_attack.m_attackRange * 0.8f;
            if (!Player.StartAttack(target, false)) { HostLog.Print("[host] cannot attack now"); return; }
            Tick(60);
        }

        /// <summary>The inventory grid (while open) and the hotbar: each filled slot, with the badge on it.</summary>
        void Slots()
        {
            Inventory inv = Player.GetInventory();
            if (InventoryGui.IsVisible())
                foreach (InventoryGrid.Element e in InventoryGui.instance.m_playerGrid.m_elements)
                    Slot("inventory " + e.m_pos.x + "," + e.m_pos.y, e.m_go, inv.GetItemAt(e.m_pos.x, e.m_pos.y));
            foreach (HotkeyBar bar in Hud.instance.GetComponentsInChildren<HotkeyBar>())
                for (int i = 0; i < bar.m_elements.Count; i++) Slot("hotbar " + (i + 1), bar.m_elements[i].m_go, inv.GetItemAt(i, 0));
        }

        static void Slot(string where, GameObject cell, ItemDrop.ItemData item)
        {
            if (item == null) return;
            var badge = cell.GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(i => i.name != "icon" && i.enabled);
            HostLog.Print("[slot] " + where + " " + item.m_dropPrefab.name + (badge != null ? " badge #" + ColorUtility.ToHtmlStringRGB(badge.color) : ""));
        }

        /// <summary>What others see of the player's gear: the charges on its network object, the models in hand and worn
        /// and what dresses them, and the rune sprays and sparks about it.</summary>
        void Gear()
        {
            ZDO zdo = Player.m_nview.GetZDO();
            HostLog.Print("[gear] " + Player.GetPlayerName() + " charge " + zdo.GetInt(ChargeKey.GetStableHashCode()) + ", armour charge " + zdo.GetInt(ArmorChargeKey.GetStableHashCode()));
            VisEquipment vis = Player.GetComponent<VisEquipment>();
            var worn = new[] { ("right", vis.m_rightItemInstance), ("left", vis.m_leftItemInstance), ("helmet", vis.m_helmetItemInstance) }
                .Concat(vis.m_chestItemInstances.Select(g => ("chest", g))).Concat(vis.m_legItemInstances.Select(g => ("legs", g)));
            foreach ((string slot, GameObject go) in worn.Where(w => w.Item2 != null))
                HostLog.Print("[gear] " + slot + " " + go.name + ": " + Dress(go));
            foreach (GameObject go in Live("Runic_GearSpray").Concat(Live("Runic_ArmorSparks")))
                HostLog.Print("[gear] " + go.name + (go.GetComponent<ParticleSystem>().emission.enabled ? " emitting" : " stopped") + " near " + Player.GetPlayerName());
        }

        static GameObject[] Live(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == name && Vector3.Distance(t.position, Player.m_localPlayer.transform.position) < 10f).Select(t => t.gameObject).ToArray();

        static string Dress(GameObject go)
        {
            var parts = go.GetComponents<MonoBehaviour>().Select(b => b.GetType().Name).Where(n => n.StartsWith("Rune")).ToList();
            parts.AddRange(go.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("Runic_"))
                .Select(p => p.name + (p.isPlaying ? " playing" : " stopped")));
            parts.AddRange(go.GetComponentsInChildren<Light>(true).Select(l => "light #" + ColorUtility.ToHtmlStringRGB(l.color)));
            parts.AddRange(go.GetComponentsInChildren<MeleeWeaponTrail>(true).Where(t => t._colors.Length > 0).Select(t => "trail #" + ColorUtility.ToHtmlStringRGB(t._colors[0])));
            return parts.Count > 0 ? string.Join(", ", parts) : "plain";
        }
    }
}
