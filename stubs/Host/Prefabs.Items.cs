// Stand-in for the game's prefabs the Items feature clones and costs: materials, donors, armour with its recipes, the Hammer's table, stations and extensions (plain names: the stand-in has no game words).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static readonly string[] Materials =
        {
            "Wood", "Stone", "HardAntler", "DeerHide", "LeatherScraps", "Resin", "Crystal", "SharpeningStone", "FineWood", "Bronze",
            "GreydwarfEye", "ElderBark", "Iron", "Guck", "Silver", "Obsidian", "FreezeGland", "BlackMetal", "LinenThread", "Needle",
            "YggdrasilWood", "BlackMarble", "Eitr", "FlametalNew", "Blackwood", "SulfurStone", "Gold", "MooseHide", "SealHide",
        };

        // [class][tier][helmet, chest, legs], then the tier-4 look donors; a vanilla recipe costs its tier's material.
        static readonly string[][] ArmourDonors =
        {
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" },
            new[] { "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs",
                "ArmorMageChest", "ArmorMageLegs", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
        };
        static readonly string[] TierMaterial = { "DeerHide", "Silver", "FlametalNew", "Eitr" };

        static partial void AddItemsPrefabs(ObjectDB db, ZNetScene scene)
        {
            foreach (string name in Materials)
            {
                GameObject m = Item(name, name, ItemDrop.ItemData.ItemType.Material);
                m.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
                db.m_items.Add(m);
            }

            var creature = new Shader("Custom/Creature", "_Color", "_MainTex", "_ChestTex", "_LegsTex", "_EmissionColor");
            GameObject workbench = Station(db, scene, "piece_workbench", "Workbench", null, "Wood", 10);
            for (int tier = 0; tier < ArmourDonors.Length; tier++)
                for (int i = 0; i < ArmourDonors[tier].Length; i++)
                {
                    string name = ArmourDonors[tier][i];
                    var type = name.StartsWith("Helmet") ? ItemDrop.ItemData.ItemType.Helmet : name.Contains("Chest") || name.Contains("Cuirass")
                        ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs;
                    GameObject go = Item(name, name, type);
                    ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                    s.m_armor = 6f * (tier + 1);
                    s.m_armorPerLevel = 2f;
                    s.m_maxQuality = 4;
                    s.m_icons = new[] { Icon(name + "_icon", new Color32(150, 120, 90, 255)) };
                    // The worn look: the chest or legs texture on the body's armour material.
                    if (type != ItemDrop.ItemData.ItemType.Helmet)
                    {
                        s.m_armorMaterial = new Material(creature) { name = name + "_mat" };
                        s.m_armorMaterial.SetTexture(type == ItemDrop.ItemData.ItemType.Chest ? "_ChestTex" : "_LegsTex", Icon(name + "_d", new Color32(120, 110, 100, 255)).texture);
                    }
                    db.m_items.Add(go);
                    Recipe r = ScriptableObject.CreateInstance<Recipe>();
                    r.name = "Recipe_" + name;
                    r.m_item = go.GetComponent<ItemDrop>();
                    r.m_craftingStation = workbench.GetComponent<CraftingStation>();
                    // Every armour recipe here is made at the Workbench for ten of a single
                    // material. In the game, armour recipes ask for several materials, and many
                    // are made at other stations such as the Forge.
                    r.m_resources = new[] { Cost(db, TierMaterial[tier], 10) };
                    db.m_recipes.Add(r);
                }

            GameObject magetable = Station(db, scene, "piece_magetable", "Galdr table", workbench, "FineWood", 10);
            var model = Object("model").transform;
            model.SetParent(magetable.transform, false);
            model.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Piece", "_Color", "_MainTex")) { name = "magetable_wood" };
            for (int i = 1; i <= 4; i++) Extension(scene, "piece_workbench_ext" + i, workbench);
            foreach (string ext in new[] { "piece_magetable_ext", "piece_magetable_ext3", "piece_magetable_ext4" }) Extension(scene, ext, magetable);

            PieceTable table = Object("_HammerPieceTable").AddComponent<PieceTable>();
            // The Hammer's table holds only the Workbench in this stub, unlike the game's Hammer,
            // which builds many pieces.
            table.m_pieces.Add(workbench);
            GameObject hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.None);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            db.m_items.Add(hammer);
        }

        static Piece.Requirement Cost(ObjectDB db, string item, int amount) =>
            new Piece.Requirement { m_resItem = db.m_items.Find(i => i.name == item).GetComponent<ItemDrop>(), m_amount = amount };

        static GameObject PiecePrefab(ZNetScene scene, string name, string displayName)
        {
            GameObject go = Object(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = displayName;
            go.AddComponent<WearNTear>();
            scene.m_prefabs.Add(go);
            return go;
        }

        static GameObject Station(ObjectDB db, ZNetScene scene, string name, string displayName, GameObject builtAt, string material, int amount)
        {
            GameObject go = PiecePrefab(scene, name, displayName);
            go.AddComponent<CraftingStation>().m_name = displayName;
            Piece piece = go.GetComponent<Piece>();
            piece.m_craftingStation = builtAt != null ? builtAt.GetComponent<CraftingStation>() : null;
            piece.m_resources = new[] { Cost(db, material, amount) };
            return go;
        }

        static void Extension(ZNetScene scene, string name, GameObject station)
        {
            GameObject go = PiecePrefab(scene, name, name);
            go.AddComponent<StationExtension>().m_craftingStation = station.GetComponent<CraftingStation>();
            go.GetComponent<Piece>().m_craftingStation = station.GetComponent<CraftingStation>();
        }

        // An icon: a small sprite of one colour.
        static Sprite Icon(string name, Color32 colour)
        {
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name };
            var px = new Color32[64];
            for (int i = 0; i < px.Length; i++) px[i] = colour;
            tex.SetPixels32(px);
            return Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
