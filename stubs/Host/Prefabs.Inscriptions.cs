// Stand-in for the game's prefabs the inscription jobs use: a sword, a shield and a bow with their held models (mesh,
// swing trail, upgrade glow), the bow's arrow, their workbench recipes and the workbench's extension on the Hammer, and
// the player's bare hands and visual equipment.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddInscriptionsPrefabs(ObjectDB db, ZNetScene scene)
        {
            if (Shader.Find("Particles/Standard Unlit") == null) new Shader("Particles/Standard Unlit", "_MainTex", "_Color", "_EmissionColor");
            var metal = new Material(new Shader("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap")) { name = "weapon_metal" };

            ItemDrop.ItemData.SharedData sword = Weapon(db, scene, "SwordBronze", "Bronze sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, metal, true);
            sword.m_damages.m_slash = 35f;
            sword.m_damagesPerLevel.m_slash = 6f;
            sword.m_blockPower = 10f;

            ItemDrop.ItemData.SharedData shield = Weapon(db, scene, "ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, metal, false);
            shield.m_blockPower = 10f;
            shield.m_blockPowerPerLevel = 5f;
            shield.m_timedBlockBonus = 2f;

            GameObject arrow = Object("bow_projectile");
            arrow.AddComponent<ZNetView>();
            arrow.AddComponent<Projectile>();
            scene.m_prefabs.Add(arrow);
            ItemDrop.ItemData.SharedData bow = Weapon(db, scene, "Bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow, metal, false);
            bow.m_damages.m_pierce = 22f;
            bow.m_attack.m_attackType = Attack.AttackType.Projectile;
            bow.m_attack.m_attackProjectile = arrow;

            // The Hammer builds the workbench's first extension too, so an item can be upgraded to quality 2 there.
            db.m_items.Find(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(scene.m_prefabs.Find(p => p.name == "piece_workbench_ext1"));
            GameObject player = scene.m_prefabs.Find(p => p.name == "Player");
            player.AddComponent<VisEquipment>().m_isPlayer = true;
            GameObject hands = Object("PlayerUnarmed");
            hands.transform.SetParent(player.transform, false);
            ItemDrop.ItemData fists = hands.AddComponent<ItemDrop>().m_itemData;
            fists.m_shared.m_name = "Unarmed";
            fists.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            fists.m_shared.m_damages.m_blunt = 5f;
            player.GetComponent<Player>().m_unarmedWeapon = hands.GetComponent<ItemDrop>();
        }

        // A weapon item with its held model ("attach": a mesh and, for a melee weapon, its swing trail and the
        // upgrade glow), and its recipe at the workbench (wood, more wood per quality).
        static ItemDrop.ItemData.SharedData Weapon(ObjectDB db, ZNetScene scene, string name, string displayName, ItemDrop.ItemData.ItemType type, Material metal, bool melee)
        {
            GameObject go = Item(name, displayName, type);
            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_maxQuality = 4;
            var model = new GameObject("attach");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_mesh", bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.08f, 1f, 0.02f)) };
            model.AddComponent<MeshRenderer>().sharedMaterial = metal;
            if (melee)
            {
                MeleeWeaponTrail trail = model.AddComponent<MeleeWeaponTrail>();
                trail._base = Child(model, "trail_base", Vector3.zero);
                trail._tip = Child(model, "trail_tip", new Vector3(0f, 1f, 0f));
                trail._colors = new[] { Color.white };
                Transform glow = Child(model, "UpgraderGlow", new Vector3(0f, 0.5f, 0f));
                glow.gameObject.AddComponent<ParticleIntensityScaler>();
                glow.gameObject.AddComponent<ParticleSystem>().main.playOnAwake = false;
            }
            db.m_items.Add(go);
            GameObject bench = scene.m_prefabs.Find(p => p.name == "piece_workbench");
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + name;
            r.m_item = go.GetComponent<ItemDrop>();
            r.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
            var wood = db.m_items.Find(i => i.name == "Wood").GetComponent<ItemDrop>();
            r.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10, m_amountPerLevel = 5 } };
            db.m_recipes.Add(r);
            return s;
        }

        static Transform Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go.transform;
        }
    }
}
