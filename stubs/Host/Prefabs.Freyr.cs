// Stand-in for the game's prefabs Freyr's aett reads: a greydwarf that hunts with a monster AI, the lightning strike
// with its rings of area hits, the fire staff's bolt (Kenaz's donor) with its cinders, the afflictions Wunjo and
// Mending Light clear, the meads and effects whose icons the spells' effects borrow, and the spells' effects (blank).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddFreyrPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject greydwarf = Character<Humanoid>("Greydwarf", "Greydwarf", global::Character.Faction.ForestMonsters, 40f);
            greydwarf.AddComponent<MonsterAI>();
            GameObject strike = Object("lightningAOE");
            strike.AddComponent<ZNetView>();
            foreach ((string name, float radius, float delay) in new[] { ("aoe_inner", 2f, 0f), ("aoe_outer", 4f, 0.5f) })
            {
                var ring = new GameObject(name);
                ring.transform.SetParent(strike.transform, false);
                Aoe aoe = ring.AddComponent<Aoe>();
                aoe.m_radius = radius;
                aoe.m_activationDelay = delay;
            }
            GameObject bolt = Object("staff_fireball_projectile");
            bolt.AddComponent<ZNetView>();
            bolt.AddComponent<Projectile>();
            var cinders = new GameObject("cinders");
            cinders.transform.SetParent(bolt.transform, false);
            cinders.AddComponent<CinderSpawner>();
            scene.m_prefabs.AddRange(new[] { greydwarf, strike, bolt });
            foreach (string name in new[] { "Poison", "Burning", "Rested" })
            {
                StatusEffect se = Effect<StatusEffect>(name);
                se.m_icon = new Sprite { name = name };
                db.m_StatusEffects.Add(se);
            }
            foreach (string mead in new[] { "MeadHasty", "MeadHealthMinor", "MeadTasty" })
            {
                GameObject go = Item(mead, "$item_" + mead.ToLowerInvariant(), ItemDrop.ItemData.ItemType.None);
                go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = mead } };
                db.m_items.Add(go);
            }
            foreach (string fx in ("fx_DvergerMage_Support_hit fx_DvergerMage_Support_start fx_Fader_Roar fx_chainlightning_hit fx_chainlightning_spread "
                + "fx_gdking_rootspawn fx_greenroots_projectile_hit fx_guardstone_activate sfx_Potion_health_medium sfx_dverger_heal_finish "
                + "sfx_imp_fireball_launch sfx_land_water sfx_lox_shout sfx_staff_elder_root_swing sfx_staff_lightning_fire vfx_FireballHit "
                + "vfx_HealthUpgrade vfx_HitSparks vfx_MeadSplash vfx_Potion_eitr_minor vfx_Potion_health_medium vfx_Potion_stamina_medium "
                + "vfx_lox_groundslam vfx_poisonarrow_hit").Split(' '))
            {
                GameObject go = Object(fx);
                go.AddComponent<ZNetView>();
                scene.m_prefabs.Add(go);
            }
        }
    }
}
