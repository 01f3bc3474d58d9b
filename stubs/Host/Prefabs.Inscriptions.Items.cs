// Stand-in for the Items issue's prefabs the inscription jobs need (materials, rune shards, the workbench, the
// Runic station, an armour set), held here until that issue lands; then its own file takes their place.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddItemsPrefabs(ObjectDB db, ZNetScene scene)
        {
            foreach (string name in new[] { "Wood", "Resin", "GreydwarfEye", "Runic_Shard_T1", "Runic_Shard_T2" })
            {
                GameObject m = Item(name, name, (ItemDrop.ItemData.ItemType)1);
                m.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
                db.m_items.Add(m);
            }
            foreach ((string name, string display) in new[] { ("piece_workbench", "Workbench"), ("Runic_Station", "$runic_station") })
            {
                GameObject go = Object(name);
                go.AddComponent<ZNetView>();
                go.AddComponent<CraftingStation>().m_name = display;
                scene.m_prefabs.Add(go);
            }
            foreach ((string name, ItemDrop.ItemData.ItemType type) in new[] { ("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet),
                ("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest), ("ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs) })
            {
                GameObject go = Item(name, name, type);
                go.GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 18f;
                db.m_items.Add(go);
            }
        }
    }
}
