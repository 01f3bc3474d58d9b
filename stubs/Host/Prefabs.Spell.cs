// Stand-in for the game's prefabs the aett spells look up: the effect prefabs they play, the donors of their status
// effect icons, the bed Othala carries the player home to, a creature strong enough to take them, and the creatures' AI
// (art is blank).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        // Effect prefabs by name: each aett's spells play the first of their lists that exists.
        static readonly string[] SpellEffects =
        {
            "fx_DvergerMage_Support_hit", "fx_GP_Activation", "fx_GP_Player", "fx_WaterImpact_Big", "fx_bloodweapon_hit",
            "fx_dynamite_explosion", "fx_fenring_flames", "fx_fireball_staff_explosion", "fx_gdking_rootspawn",
            "fx_guardstone_activate", "fx_lightningweapon_hit", "fx_redlightning_burst", "sfx_Potion_health_large",
            "sfx_Potion_health_medium", "sfx_bombdynamite_explosion", "sfx_land_water", "sfx_lox_shout", "sfx_metalbars_hit",
            "sfx_staff_lightning_fire", "vfx_FireballHit", "vfx_GodExplosion", "vfx_HitSparks", "vfx_MeadSplash",
            "vfx_MeadStrength", "vfx_Potion_health_medium", "vfx_odin_despawn",
        };

        static partial void AddSpellPrefabs(ObjectDB db, ZNetScene scene)
        {
            foreach (string name in SpellEffects) scene.m_prefabs.Add(Object(name));
            // A networked strike whose area damage the spell strips before it can hurt.
            GameObject strike = Object("lightningAOE");
            strike.AddComponent<ZNetView>();
            GameObject aoe = Object("AOE");
            aoe.transform.SetParent(strike.transform, false);
            aoe.AddComponent<Aoe>();
            scene.m_prefabs.Add(strike);

            GameObject spear = Item("SpearBronze", "$item_spear_bronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
            spear.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = "SpearBronze" } };
            db.m_items.Add(spear);
            var rested = Effect<StatusEffect>("Rested");
            rested.m_icon = new Sprite { name = "Rested" };
            db.m_StatusEffects.Add(rested);
            db.m_StatusEffects.Find(se => se.name == "Wet").m_icon = new Sprite { name = "Wet" };

            GameObject bed = Object("bed");
            bed.AddComponent<ZNetView>();
            GameObject spawn = Object("spawnpoint");
            spawn.transform.SetParent(bed.transform, false);
            spawn.transform.localPosition = new Vector3(0f, 0.5f, 1f);
            bed.AddComponent<Bed>().m_spawnPoint = spawn.transform;
            scene.m_prefabs.Add(bed);

            scene.m_prefabs.Add(Character<Humanoid>("Troll", "Troll", global::Character.Faction.ForestMonsters, 600f));
            foreach (GameObject prefab in scene.m_prefabs)
                if (prefab.GetComponent<global::Character>() != null && !(prefab.GetComponent<global::Character>() is Player)) prefab.AddComponent<MonsterAI>();
        }
    }
}
