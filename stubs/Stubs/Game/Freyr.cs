// Stand-in for the game's own code as Freyr's aett reads it: the heat and air height a body keeps, the levels a hit
// gives its status effect, status effects that steer the walk or learn their attacker, projectiles and area hits.
using System.Collections.Generic;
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

public partial class HitData
{
    public short m_itemLevel;
    public float m_skillLevel;
    public float m_skillRaiseAmount;
}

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
    public virtual void SetAttacker(Character attacker) { }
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

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies with its velocity and gravity; hits the first character in its way (not its owner, not a friend unless
// allowed) or the ground, deals its hit to that character or to every foe in its splash, and ends.
public partial class Projectile : IProjectile
{
    public float m_aoe;
    public float m_gravity;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public float m_ttl = 4f;
    public string m_statusEffect = "";
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTtl;
    public bool m_respawnItemOnHit;
    public bool m_onlySpawnedProjectilesDealDamage;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    Character m_owner;
    HitData m_hitData;
    Vector3 m_vel;
    float m_time;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    public void Update()
    {
        if (m_hitData == null) return;
        float dt = Time.deltaTime;
        if ((m_time += dt) > m_ttl) { End(); return; }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position + m_vel * dt;
        transform.position = pos;
        Character struck = null;
        foreach (Character c in Character.GetAllCharacters())
            if (CanHit(c) && Vector3.Distance(c.GetCenterPoint(), pos) < c.GetRadius() + 0.5f) { struck = c; break; }
        bool ground = Physics.groundHeight != null && pos.y <= Physics.groundHeight(pos.x, pos.z);
        if (struck == null && !ground) return;
        if (m_aoe > 0f)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (CanHit(c) && Vector3.Distance(c.GetCenterPoint(), pos) < m_aoe + c.GetRadius()) Hit(c, pos);
        }
        else if (struck != null) Hit(struck, pos);
        End();
    }

    bool CanHit(Character c) => !c.IsDead() && (c != m_owner ? m_hitFriendly || BaseAI.IsEnemy(m_owner, c) : m_hitOwner);

    void Hit(Character c, Vector3 at)
    {
        HitData hit = m_hitData.Clone();
        hit.m_point = at;
        hit.m_dir = m_vel.normalized;
        c.Damage(hit);
        if (m_owner is Player p && hit.m_skillRaiseAmount > 0f) p.GetSkills()?.RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount);
    }

    void End()
    {
        m_hitData = null;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class HitData
{
    public HitData Clone() => (HitData)MemberwiseClone();
}
