// Stand-in for the game's prefabs Heimdall's aett reads: an undead creature, the ice staff's shard projectile (the
// hail's donor), the effect prefabs the spells play, a vanilla absorb shield, the Frost effect and the items whose icons
// the spells' effects borrow (art is blank).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static readonly string[] HeimdallEffects =
        {
            "fx_fenring_frost_hand_aoestart", "fx_gjall_taunt", "fx_iceshard_hit", "fx_iceshard_launch", "fx_shield_start_frost",
            "sfx_goblinking_taunt", "vfx_blob_frost_hit", "vfx_ice_hit",
        };

        static partial void AddHeimdallPrefabs(ObjectDB db, ZNetScene scene)
        {
            foreach (string name in HeimdallEffects) scene.m_prefabs.Add(Object(name));
            GameObject skeleton = Character<Humanoid>("Skeleton", "Skeleton", global::Character.Faction.Undead, 60f);
            skeleton.AddComponent<MonsterAI>();
            GameObject shard = Object("staff_iceshard_projectile");
            shard.AddComponent<ZNetView>();
            Projectile projectile = shard.AddComponent<Projectile>();
            projectile.m_statusEffect = "Frost";
            projectile.m_ttl = 2f;
            scene.m_prefabs.AddRange(new[] { skeleton, shard });
            foreach (StatusEffect se in new StatusEffect[] { Effect<SE_Shield>("Staff_shield"), Effect<StatusEffect>("Frost") })
            {
                se.m_icon = new Sprite { name = se.name };
                db.m_StatusEffects.Add(se);
            }
            foreach (string name in new[] { "MeadHasty", "MeadStrength", "MeadHealthMinor", "ShieldIron" })
                db.m_items.Add(Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.None));
            foreach (GameObject item in db.m_items)
                if (item.name is "MeadHasty" or "MeadStrength" or "MeadHealthMinor" or "ShieldIron" or "FineWood" or "Stone" or "Crystal")
                    item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = item.name } };
        }
    }
}
