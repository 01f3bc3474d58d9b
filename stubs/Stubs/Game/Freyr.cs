// Stand-in for the game's own code as Freyr's aett reads it: the heat and air height a body keeps, status effects that
// steer the walk, area hits, and the pull of gravity on a projectile.
using UnityEngine;

public partial class Character
{
    public float m_maxAirAltitude;
    public float m_lavaHeatLevel;
}

public partial class Player
{
    // The stand-in's players carry no load and board no ships.
    public bool IsEncumbered() => false;
    public bool IsAttachedToShip() => false;
}

public partial class CinderSpawner : MonoBehaviour { }

public partial class SEMan
{
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, int level) =>
        AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyWalkVelocity(ref vel);
    }
}

public partial class StatusEffect
{
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
}

public partial class ZDO
{
    public long GetOwner() => m_owner;
}

public partial class Aoe
{
    public float m_radius = 4f;
    public float m_activationDelay;
    public bool m_useAttackSettings;
    public bool m_hitOwner;
    public bool m_hitCharacters = true;
    Character m_owner;
    HitData m_hitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
    }
}

public partial class Projectile
{
    public float m_gravity;
}
