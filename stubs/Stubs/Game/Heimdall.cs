// Stand-in for the game's own code as Heimdall's aett reads it: absorb shields, the level and attacker of the status
// effect a hit carries, projectiles, the weather.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatusEffect
{
    public virtual void SetAttacker(Character attacker) { }
}

public partial class SE_Stats
{
    public float m_staggerModifier;
}

// An absorb shield: takes the damage of hits until its total is spent, then breaks.
public partial class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public float m_ttlPerItemLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    float m_totalAbsorbDamage;
    float m_damage;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
        m_ttl += m_ttlPerItemLevel * itemLevel;
        m_damage = 0f;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float absorbed = Mathf.Min(total, m_totalAbsorbDamage - m_damage);
        m_damage += absorbed;
        hit.ApplyModifier((total - absorbed) / total);
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        HostLog.Print("[status] " + m_character.GetHoverName() + " shield absorbs " + absorbed.ToString("0.#", CultureInfo.InvariantCulture) + " (" + (m_totalAbsorbDamage - m_damage).ToString("0.#", CultureInfo.InvariantCulture) + " left)");
    }

    public override bool IsDone()
    {
        if (m_damage < m_totalAbsorbDamage) return base.IsDone();
        m_breakEffects.Create(m_character.GetCenterPoint(), Quaternion.identity);
        return true;
    }
}

public partial class Character
{
    public Vector3 GetHeadPoint() => GetEyePoint();
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
}

public partial class HitData
{
    public short m_itemLevel;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;

    public HitData Clone() => (HitData)MemberwiseClone();
}

public partial class BaseAI
{
    // The stand-in's creatures never sleep.
    public bool IsSleeping() => false;
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies at its velocity, falling by its gravity; the first thing in its path ends it: the character struck and (with a splash) every character
// near the point take the hit; past its ttl it is gone.
public partial class Projectile : IProjectile
{
    public float m_aoe;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_doOwnerRaytest;
    public float m_adrenaline;
    public float m_ttl = 4f;
    public string m_statusEffect = "";
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTtl;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_divideDamageBetweenProjectiles;
    public bool m_projectilesInheritHitData;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    Vector3 m_vel;
    HitData m_hitData;
    float m_time;
    readonly RaycastHit[] m_hits = new RaycastHit[16];

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        m_vel = velocity;
        m_hitData = hitData;
        // The hitNoise and ammo arguments are ignored in this stub. Only the owner, weapon,
        // velocity and hit data are kept, and the status effect named on the projectile is written
        // into the hit by its stable hash.
        if (!string.IsNullOrEmpty(m_statusEffect)) m_hitData.m_statusEffectHash = m_statusEffect.GetStableHashCode();
    }

    public void Update()
    {
        if (m_hitData == null) return;
        if ((m_time += Time.deltaTime) > m_ttl) { Remove(); return; }
        m_vel += Vector3.down * (m_gravity * Time.deltaTime);
        Vector3 step = m_vel * Time.deltaTime;
        int n = Physics.RaycastNonAlloc(transform.position, step, m_hits, step.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        System.Array.Sort(m_hits, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
        for (int i = 0; i < n; i++)
        {
            Character c = m_hits[i].collider != null ? m_hits[i].collider.GetComponentInParent<Character>() : null;
            if (c != null && !CanHit(c)) continue;
            OnHit(c, m_hits[i].point);
            return;
        }
        transform.position += step;
    }

    bool CanHit(Character c) => !c.IsDead() && (c != m_owner || m_hitOwner) && (m_hitFriendly || BaseAI.IsEnemy(m_owner, c));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Character struck, Vector3 point)
    {
        var victims = new List<Character>();
        if (struck != null) victims.Add(struck);
        if (m_aoe > 0f)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(point, m_aoe, near);
            foreach (Character c in near) if (!victims.Contains(c) && CanHit(c)) victims.Add(c);
        }
        foreach (Character c in victims)
        {
            HitData hit = m_hitData.Clone();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = m_vel.normalized;
            c.Damage(hit);
        }
        m_spawnOnHitEffects.Create(point, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, point, Quaternion.identity);
        Remove();
    }

    void Remove()
    {
        m_hitData = null;
        ZNetScene.instance.Destroy(gameObject);
    }
}

// The weather: the environment now running.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv;

    public void Awake() => instance = this;
    public bool IsEnvironment(string name) => m_currentEnv != null && m_currentEnv.m_name == name;
}

public partial class EnvSetup
{
    public string m_name = "";
}
