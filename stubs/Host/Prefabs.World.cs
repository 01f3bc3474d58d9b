// Stand-in for the game's world prefabs: the boss stone the rune stone is cloned from, camp and dungeon locations
// with their rooms, a loot chest with its table, the bosses and a creature that drops its loot.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddWorldPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject stone = Object("BossStone_TheElder");
            stone.layer = LayerMask.NameToLayer("static_solid");
            stone.AddComponent<ZNetView>();
            stone.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Rock", "_Color", "_MainTex", "_EmissionColor")) { name = "rock_elder" };
            stone.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 1f);
            BossStone boss = stone.AddComponent<BossStone>();
            boss.m_itemStand = Child(stone, "itemstand").AddComponent<ItemStand>();
            boss.m_activeEffect = Child(stone, "active_effect");
            boss.m_activeEffect.AddComponent<Light>();
            scene.m_prefabs.Add(stone);
            GameObject crumble = Object("fx_stone_L_destroyed");
            crumble.AddComponent<TimedDestruction>().m_triggerOnAwake = true;
            scene.m_prefabs.Add(crumble);

            foreach (var (name, radius) in new[] { ("Greydwarf_camp1", 12f), ("GoblinCamp2", 25f), ("WoodVillage1", 30f), ("StoneCircle", 10f) })
                scene.m_prefabs.Add(Location(name, radius));
            GameObject crypt = Location("Crypt2", 10f);
            GameObject dungeon = Child(crypt, "DG_ForestCrypt");
            dungeon.AddComponent<ZNetView>();
            DungeonGenerator generator = dungeon.AddComponent<DungeonGenerator>();
            generator.m_maxRooms = 5;
            generator.m_rooms.Add(Room("forestcrypt_entrance", new Vector3(6f, 5f, 6f), true));
            generator.m_rooms.Add(Room("forestcrypt_hall", new Vector3(12f, 6f, 12f), false));
            generator.m_rooms.Add(Room("forestcrypt_room", new Vector3(8f, 5f, 8f), false));
            scene.m_prefabs.Add(crypt);

            GameObject coins = Item("Coins", "Coins", ItemDrop.ItemData.ItemType.Material);
            coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 999;
            GameObject amber = Item("Amber", "Amber", ItemDrop.ItemData.ItemType.Material);
            amber.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 20;
            db.m_items.Add(coins);
            db.m_items.Add(amber);
            GameObject leather = db.m_items.Find(i => i.name == "LeatherScraps");
            foreach (GameObject item in new[] { coins, amber, leather }) scene.m_prefabs.Add(item);

            GameObject chest = Object("TreasureChest_meadows");
            chest.AddComponent<ZNetView>();
            Container container = chest.AddComponent<Container>();
            container.m_name = "Treasure chest";
            container.m_defaultItems.m_dropMin = 2;
            container.m_defaultItems.m_dropMax = 3;
            container.m_defaultItems.m_oneOfEach = true;
            container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = coins, m_stackMin = 5, m_stackMax = 15, m_weight = 1f });
            container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = amber, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
            container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = leather, m_stackMin = 2, m_stackMax = 4, m_weight = 1f });
            scene.m_prefabs.Add(chest);

            GameObject boar = Character<global::Character>("Boar", "Boar", global::Character.Faction.AnimalsVeg, 10f);
            boar.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = leather });
            scene.m_prefabs.Add(boar);
            foreach (var (name, shown) in new[] { ("Eikthyr", "Eikthyr"), ("gd_king", "The Elder"), ("Bonemass", "Bonemass"), ("Dragon", "Moder"),
                ("GoblinKing", "Yagluth"), ("SeekerQueen", "The Queen"), ("Fader", "Fader"), ("FrozenKing", "The Frozen King") })
            {
                // Every boss here gets the same 500 health and no model, unlike the game, whose
                // bosses each have their own health and art.
                GameObject go = Character<global::Character>(name, shown, global::Character.Faction.Boss, 500f);
                go.GetComponent<global::Character>().m_boss = true;
                scene.m_prefabs.Add(go);
            }
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static GameObject Location(string name, float exteriorRadius)
        {
            GameObject go = Object(name);
            go.AddComponent<Location>().m_exteriorRadius = exteriorRadius;
            return go;
        }

        // A room with its floor: the room's origin is its centre, the floor's top at half its height below.
        static GameObject Room(string name, Vector3 size, bool entrance)
        {
            GameObject go = Object(name);
            Room room = go.AddComponent<Room>();
            room.m_size = size;
            room.m_entrance = entrance;
            BoxCollider floor = Child(go, "floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -size.y / 2f - 0.1f, 0f);
            floor.size = new Vector3(size.x, 0.2f, size.z);
            return go;
        }
    }
}
