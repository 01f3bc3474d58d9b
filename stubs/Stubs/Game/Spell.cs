// Stand-in for the game's own code as the aett spells read it: bodies that are pushed, leap and land, stagger; hits that
// carry a status effect; the monster AI; beds, the profile's spawn point and teleporting home.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public bool m_boss;
    Vector3 m_velocity;
    float m_staggerUntil;
    const float Gravity = 20f, Mass = 5f, Friction = 4f, StaggerSeconds = 1f;

    static float Ground(Vector3 p) => Physics.groundHeight != null ? Physics.groundHeight(p.x, p.z) : float.NegativeInfinity;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetCenterPoint();
    public bool IsStaggering() => Time.time < m_staggerUntil;
    // Nothing attacks in the stand-in but through the host's blows.
    public bool InAttack() => false;
    // The stand-in world has no ships.
    public Component GetStandingOnShip() => null;
    public bool IsOnGround() => m_velocity.y <= 0f && transform.position.y <= Ground(transform.position) + 0.05f;
    public void ForceJump(Vector3 vel, bool resetSpeed = true) => m_velocity = resetSpeed ? vel : m_velocity + vel;

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + StaggerSeconds;
        HostLog.Print("[hit] " + GetHoverName() + " staggers");
    }

    // What a hit does besides its damage: the push, the stagger (damage times the multiplier against half the health; a
    // multiplier of ten or more staggers whatever the damage) and the status effect it carries (at the hit's levels, from
    // its attacker).
    void OnHit(HitData hit, float damage)
    {
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        if (hit.m_pushForce > 0f) m_velocity += dir.normalized * (hit.m_pushForce / Mass);
        if (!m_dead && (damage * hit.m_staggerMultiplier >= GetMaxHealth() * 0.5f || hit.m_staggerMultiplier >= 10f)) Stagger(dir);
        if (!m_dead && hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel)?.SetAttacker(hit.GetAttacker());
    }

    // Falls under gravity, lands on the ground and slides to a stop there; status effects may drive the walk. The owner
    // keeps the character's ZDO where it stands, for the other machines.
    void UpdateMotion(float dt)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
        m_seman.ModifyWalkVelocity(ref m_velocity);
        if (m_velocity == Vector3.zero && IsOnGround()) return;
        Vector3 p = transform.position + m_velocity * dt;
        float ground = Ground(p);
        m_velocity.y -= Gravity * dt;
        if (p.y <= ground)
        {
            p.y = ground;
            m_velocity = new Vector3(m_velocity.x, 0f, m_velocity.z) * Mathf.Max(0f, 1f - Friction * dt);
            if (m_velocity.sqrMagnitude < 0.01f) m_velocity = Vector3.zero;
        }
        transform.position = p;
    }
}

public partial class HitData
{
    public int m_statusEffectHash;
}

public partial class SEMan
{
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}

public partial class StatusEffect
{
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

public partial class SE_Stats
{
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
}

public partial class BaseAI
{
    public bool m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

public static partial class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
}

public partial class StaticTarget : MonoBehaviour { }

// Looks for the nearest enemy in view when its timer runs out, is alerted by it and walks up to it.
public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_beenAtLastPos;
    public float m_updateTargetTimer;
    public float m_viewRange = 30f, m_speed = 4f;
    Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    public void Update()
    {
        if (m_character != null && m_character.m_nview != null && m_character.m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    // One frame of the AI on the machine that owns the creature; false when it cannot act (dead or staggering).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character.IsDead()) return false;
        if ((m_updateTargetTimer -= dt) <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character best = null;
            foreach (Character c in Character.GetAllCharacters())
                if (IsEnemy(m_character, c) && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange
                    && (best == null || Vector3.Distance(c.transform.position, transform.position) < Vector3.Distance(best.transform.position, transform.position)))
                    best = c;
            if (best != null && best != m_targetCreature) { m_targetCreature = best; SetAlerted(true); m_beenAtLastPos = false; }
        }
        if (m_character.IsStaggering()) return false;
        if (m_targetCreature == null) return true;
        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 1.5f) MoveTowards(to.normalized, to.magnitude - 1.5f);
        return true;
    }

    // Walks along the direction for this frame at its speed (as status effects change it), no farther than the distance.
    public void MoveTowards(Vector3 dir, float distance = float.MaxValue)
    {
        float speed = m_speed;
        m_character.GetSEMan().ModifySpeed(m_speed, ref speed, m_character, dir);
        transform.position += dir * Mathf.Min(speed * Time.deltaTime, distance);
    }
}

public partial class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;
    long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return IsMine() && profile != null && profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 1f;
    }

    // Claiming a bed makes it the player's and sets the spawn point there.
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (!(human is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
        return true;
    }
}

public partial class PlayerProfile
{
    Vector3? m_customSpawnPoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
}

public partial class ZNetScene
{
    // Every object of the stand-in world is instantiated: each area is ready.
    public bool IsAreaReady(Vector3 point) => true;
}

public partial class Player
{
    // Every item carried may be teleported.
    public bool IsTeleportable() => m_inventory.GetAllItems().TrueForAll(i => i.m_shared.m_teleportable);

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        HostLog.Print(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[teleport] {0} arrives at ({1:0.#}, {2:0.#})", GetHoverName(), pos.x, pos.z));
        return true;
    }
}
