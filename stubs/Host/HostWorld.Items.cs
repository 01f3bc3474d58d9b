// Stand-in for the player's hands on items: giving, listing, equipping and using items, building with the Hammer, crafting at the station in reach.
using System;
using System.Linq;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddItemsCommands()
        {
            AddCommand("give", a => Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1));
            AddCommand("inv", a =>
            {
                foreach (ItemDrop.ItemData i in Player.GetInventory().GetAllItems())
                    HostLog.Print("[inv] " + Name(i) + " x" + i.m_stack + (Player.IsItemEquiped(i) ? " (equipped)" : ""));
            });
            AddCommand("equip", a =>
            {
                ItemDrop.ItemData i = Held(a[1]);
                if (i != null) HostLog.Print(Player.EquipItem(i) ? "[inv] equipped " + Name(i) : "[host] " + a[1] + " is not worn");
                Tick(1);
            });
            AddCommand("use", a => { ItemDrop.ItemData i = Held(a[1]); if (i != null) Player.UseItem(Player.GetInventory(), i, true); Tick(1); });
            AddCommand("items", a =>
            {
                foreach (GameObject go in ObjectDB.instance.m_items.Where(g => g.name.StartsWith(a.Length > 1 ? a[1] : "", StringComparison.OrdinalIgnoreCase)))
                {
                    ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                    Recipe r = ObjectDB.instance.m_recipes.Find(x => x.m_enabled && x.m_item != null && x.m_item.gameObject == go);
                    HostLog.Print("[item] " + go.name + " \"" + Localization.instance.Localize(s.m_name) + "\" " + s.m_itemType
                        + (s.m_armor > 0f ? " armour " + s.m_armor.ToString("0.#") : "") + (s.m_setName != "" ? " set " + s.m_setName : "")
                        + (r != null ? " | " + Localization.instance.Localize(r.m_craftingStation != null ? r.m_craftingStation.m_name : "hand")
                            + " lv" + r.m_minStationLevel + ": " + Costs(r.m_resources) : ""));
                }
            });
            AddCommand("pieces", a =>
            {
                foreach (Piece p in HammerTable().m_pieces.Select(go => go.GetComponent<Piece>()))
                    HostLog.Print("[piece] " + p.name + " \"" + Localization.instance.Localize(p.m_name) + "\" at "
                        + (p.m_craftingStation != null ? Localization.instance.Localize(p.m_craftingStation.m_name) : "hand") + ": " + Costs(p.m_resources));
            });
            AddCommand("place", a =>
            {
                GameObject piece = HammerTable().m_pieces.Find(go => go.name.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                if (piece == null) { HostLog.Print("[host] the Hammer has no piece " + a[1]); return; }
                Vector3 at = a.Length > 3 ? new Vector3(F(a[2]), 0f, F(a[3])) : Player.transform.position + Player.transform.forward * 2f;
                Player.PlacePiece(piece.GetComponent<Piece>(), at, Quaternion.identity);
                Tick(1);
            });
            AddCommand("craft", a =>
            {
                CraftingStation station = CraftingStation.GetAllStations().Where(s => Vector3.Distance(s.transform.position, Player.transform.position) < Reach)
                    .OrderBy(s => Vector3.Distance(s.transform.position, Player.transform.position)).FirstOrDefault();
                if (station == null) { HostLog.Print("[host] no crafting station in reach"); return; }
                Player.SetCraftingStation(station);
                Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_enabled && r.m_item != null && r.m_item.gameObject.name.Equals(a[1], StringComparison.OrdinalIgnoreCase)
                    && r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name);
                HostLog.Print("[host] at " + Localization.instance.Localize(station.m_name) + " level " + station.GetLevel());
                if (recipe == null) { HostLog.Print("[host] no recipe for " + a[1] + " here"); return; }
                if (InventoryGui.instance == null) new GameObject("InventoryGui").AddComponent<InventoryGui>();
                InventoryGui.instance.m_craftRecipe = recipe;
                InventoryGui.instance.DoCrafting(Player);
                Tick(1);
            });
        }

        // How far the player reaches to use a station.
        const float Reach = 5f;

        void Give(string item, int amount)
        {
            ItemDrop.ItemData added = Player.GetInventory().AddItem(item, amount);
            HostLog.Print(added != null ? "[inv] +" + amount + " " + Name(added) : "[host] cannot give " + item);
        }

        // An inventory item by its prefab name.
        ItemDrop.ItemData Held(string name)
        {
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item == null) HostLog.Print("[host] no " + name + " in the inventory");
            return item;
        }

        static string Name(ItemDrop.ItemData i) => i.m_dropPrefab.name + " \"" + Localization.instance.Localize(i.m_shared.m_name) + "\"";

        static string Costs(Piece.Requirement[] reqs) =>
            string.Join(", ", reqs.Select(r => r.m_resItem.name + " " + r.m_amount));

        static PieceTable HammerTable() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    }
}
