// Stand-in for the game's prefabs Freyr's aett reads: the lightning strike's rings of area hits, the fire staff's bolt
// (Kenaz's donor) with its cinders, the afflictions Wunjo and Mending Light clear, the mead whose icon Wunjo's effect
// borrows, and the effects the spells play (blank; the potions' are networked, as status start effects).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddFreyrPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject strike = scene.m_prefabs.Find(p => p.name == "lightningAOE");
            strike.GetComponentInChildren<Aoe>(true).m_radius = 2f;
            GameObject outer = Object("AOE_outer");
            outer.transform.SetParent(strike.transform, false);
            Aoe ring = outer.AddComponent<Aoe>();
            ring.m_radius = 4f;
            ring.m_activationDelay = 0.5f;

            GameObject bolt = Object("staff_fireball_projectile");
            bolt.AddComponent<ZNetView>();
            bolt.AddComponent<Projectile>();
            GameObject cinders = Object("cinders");
            cinders.transform.SetParent(bolt.transform, false);
            cinders.AddComponent<CinderSpawner>();
            scene.m_prefabs.Add(bolt);

            foreach (string name in new[] { "Poison", "Burning" })
            {
                StatusEffect se = Effect<StatusEffect>(name);
                se.m_icon = new Sprite { name = name };
                db.m_StatusEffects.Add(se);
            }
            GameObject mead = Item("MeadTasty", "$item_meadtasty", ItemDrop.ItemData.ItemType.None);
            mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = "MeadTasty" } };
            db.m_items.Add(mead);
            foreach (string fx in ("fx_DvergerMage_Support_start fx_Fader_Roar fx_chainlightning_hit fx_chainlightning_spread fx_greenroots_projectile_hit "
                + "sfx_dverger_heal_finish sfx_imp_fireball_launch sfx_staff_elder_root_swing vfx_HealthUpgrade vfx_lox_groundslam vfx_poisonarrow_hit").Split(' '))
                scene.m_prefabs.Add(Object(fx));
            foreach (string potion in new[] { "vfx_Potion_eitr_minor", "vfx_Potion_stamina_medium" }) scene.m_prefabs.Add(Object(potion));
            foreach (string potion in new[] { "vfx_Potion_eitr_minor", "vfx_Potion_stamina_medium", "vfx_Potion_health_medium" })
                scene.m_prefabs.Find(p => p.name == potion).AddComponent<ZNetView>();
        }
    }
}
