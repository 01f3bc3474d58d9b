// Stand-in for the Items issue's '!' commands the inscription jobs need (give, equip, place), held here until that
// issue lands; then its own file takes their place.
using System;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddItemsCommands()
        {
            AddCommand("give", a => Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1));
            AddCommand("equip", a => { ItemDrop.ItemData i = Held(a[1]); if (i != null && Player.EquipItem(i)) HostLog.Print("[inv] equipped " + a[1]); Tick(1); });
            AddCommand("place", a => { UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(a[1]), Player.transform.position + Player.transform.forward * 2f, Quaternion.identity); Tick(1); });
        }

        public void Give(string item, int amount)
        {
            ItemDrop.ItemData added = Player.GetInventory().AddItem(item, amount, 1, 0L, "");
            HostLog.Print(added != null ? "[inv] +" + amount + " " + item : "[host] cannot give " + item);
        }

        ItemDrop.ItemData Held(string name)
        {
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item == null) HostLog.Print("[host] no " + name + " in the inventory");
            return item;
        }
    }
}
