// Stand-in for the partner mods' prefabs, built only when the mod is loaded: each Ninefall realm's boss, and the
// Wastes' heat resistance status effect and its boss.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddPartnerPrefabs(ObjectDB db, ZNetScene scene)
        {
            if (HostWorld.Loaded("ninefall"))
                foreach (var realm in Ninefall.Core.NinefallApi.Realms)
                {
                    GameObject boss = Character<global::Character>(realm.Boss, realm.Boss, global::Character.Faction.Boss, 500f);
                    boss.GetComponent<global::Character>().m_boss = true;
                    scene.m_prefabs.Add(boss);
                }
            if (HostWorld.Loaded("wastes"))
            {
                StatusEffect resist = Effect<StatusEffect>(Wastes.WastesApi.HeatResist);
                resist.m_name = "Heat Resistance";
                db.m_StatusEffects.Add(resist);
                GameObject boss = Character<global::Character>("Wastes_colossus", "Colossus of the Wastes", global::Character.Faction.Boss, 500f);
                boss.GetComponent<global::Character>().m_boss = true;
                scene.m_prefabs.Add(boss);
            }
        }
    }
}
