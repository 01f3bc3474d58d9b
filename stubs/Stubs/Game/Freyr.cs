// Stand-in for the game's own code as Freyr's aett reads it: a body that walks, jumps and falls, stagger and hits
// that carry a status effect, projectiles, area hits, and the monster AI that chases its foe.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public float m_maxAirAltitude;
    public float m_lavaHeatLevel;
    public float m_runSpeed = 7f;
    Vector3 m_velocity, m_moveDir;
    float m_staggerTimer;

    public Vector3 GetEyePoint() => m_collider != null ? transform.TransformPoint(m_collider.center + Vector3.up * (m_collider.height / 2f - 0.2f)) : transform.position;
    public bool IsStaggering() => m_staggerTimer > 0f;
    float GroundHeight => Physics.groundHeight != null ? Physics.groundHeight(transform.position.x, transform.position.z) : float.MinValue;
    public bool IsOnGround() => transform.position.y <= GroundHeight + 0.01f && m_velocity.y <= 0f;
    // Nothing in the stand-in's world can be sat on, boarded or swum in.
    public bool IsAttached() => false;
    public bool IsSwimming() => false;
    public Ship GetStandingOnShip() => null;

    /// <summary>Where the character's legs carry it (the AI's or the player's wish); zero stands still.</summary>
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void ForceJump(Vector3 jumpForce, bool effects = true) => m_velocity = jumpForce;

    // On the ground the legs set the speed; in the air the body keeps its own and falls. Status effects change the walk.
    // The owner writes where the character is to its ZDO, for the other machines.
    void UpdateMotion(float dt)
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        bool grounded = IsOnGround();
        Vector3 vel = grounded ? (IsStaggering() ? Vector3.zero : m_moveDir * m_runSpeed) : m_velocity + Vector3.down * (20f * dt);
        m_seman.ModifyWalkVelocity(ref vel);
        m_velocity = vel;
        Vector3 pos = transform.position + vel * dt;
        float ground = Physics.groundHeight != null ? Physics.groundHeight(pos.x, pos.z) : float.MinValue;
        if (pos.y <= ground) { pos.y = ground; m_velocity.y = 0f; }
        if (new Vector3(vel.x, 0f, vel.z).sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(new Vector3(vel.x, 0f, vel.z));
        m_maxAirAltitude = grounded ? pos.y : Mathf.Max(m_maxAirAltitude, pos.y);
        transform.position = pos;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(pos);
    }

    // What a hit does besides damage: its status effect (its duration in the item level), and a stagger when the
    // hit's stagger (its damage and push, times its multiplier) reaches half the character's health.
    void OnHitTaken(HitData hit, Character attacker, float damage)
    {
        if (hit.m_statusEffectHash != 0)
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel)?.SetAttacker(attacker);
        if (m_dead || (damage + hit.m_pushForce + 1f) * hit.m_staggerMultiplier < GetMaxHealth() * 0.5f) return;
        m_staggerTimer = 1f;
        HostLog.Print("[hit] " + GetHoverName() + " staggers");
    }
}

public partial class Player
{
    // The stand-in's players carry no load, take no portals and board no ships.
    public bool IsTeleporting() => false;
    public bool IsEncumbered() => false;
    public bool IsAttachedToShip() => false;
}

public partial class Ship : MonoBehaviour { }
public partial class StaticTarget : MonoBehaviour { }
public partial class CinderSpawner : MonoBehaviour { }

public partial class HitData
{
    public int m_statusEffectHash;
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
    public float GetRemaningTime() => m_ttl - m_time;
}

public partial class ZDO
{
    public long GetOwner() => m_owner;
}

public partial class BaseAI
{
    protected Character m_character;
    public void Awake() => m_character = GetComponent<Character>();
}

// Chases the nearest foe it sees until it stands next to it; the owner of the creature runs it each frame.
public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_beenAtLastPos;
    public float m_updateTargetTimer;
    public float m_viewRange = 30f;
    bool m_alerted;

    public void SetAlerted(bool alert) => m_alerted = alert;

    public void Update()
    {
        if (m_character.m_nview != null && m_character.m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character.IsDead() || m_character.IsStaggering()) { m_character.SetMoveDir(Vector3.zero); return false; }
        if ((m_updateTargetTimer -= dt) <= 0f)
        {
            m_updateTargetTimer = 1f;
            m_targetCreature = null;
            foreach (Character c in Character.GetAllCharacters())
                if (!c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) < m_viewRange
                    && (m_targetCreature == null || Vector3.Distance(c.transform.position, transform.position) < Vector3.Distance(m_targetCreature.transform.position, transform.position)))
                    m_targetCreature = c;
        }
        Vector3 to = m_targetCreature != null && !m_targetCreature.IsDead() ? m_targetCreature.transform.position - transform.position : Vector3.zero;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > 1.5f ? to.normalized : Vector3.zero);
        return true;
    }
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
