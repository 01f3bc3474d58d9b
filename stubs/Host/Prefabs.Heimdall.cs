// Stand-in for the game's prefabs Heimdall's aett reads: an undead and a boss that fight with a monster AI, the ice
// staff's shard projectile (the hail's donor), a vanilla absorb shield and the Frost effect.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddHeimdallPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject skeleton = Character<Humanoid>("Skeleton", "Skeleton", global::Character.Faction.Undead, 60f);
            skeleton.AddComponent<MonsterAI>();
            GameObject eikthyr = Character<global::Character>("Eikthyr", "Eikthyr", global::Character.Faction.Boss, 500f);
            eikthyr.GetComponent<global::Character>().m_boss = true;
            eikthyr.AddComponent<MonsterAI>();
            GameObject shard = Object("staff_iceshard_projectile");
            shard.AddComponent<ZNetView>();
            Projectile projectile = shard.AddComponent<Projectile>();
            projectile.m_statusEffect = "Frost";
            projectile.m_ttl = 2f;
            scene.m_prefabs.AddRange(new[] { skeleton, eikthyr, shard });
            foreach (StatusEffect se in new StatusEffect[] { Effect<SE_Shield>("Staff_shield"), Effect<StatusEffect>("Frost") })
            {
                se.m_icon = new Sprite();
                db.m_StatusEffects.Add(se);
            }
        }
    }
}
