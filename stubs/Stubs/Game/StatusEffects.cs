// Stand-in for the game's own code: SEMan (a character's status effects), StatusEffect and SE_Stats with their lifecycle.
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = nameHash == 0 ? null : GetStatusEffect(nameHash) ?? ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    // An effect already running is only restarted (when resetTime); a new one runs on a copy of the template.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) { running.ResetTime(); running.SetLevel(itemLevel, skillLevel); }
            return null;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        Show("+", se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        Stop(se);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Contains(se)) Stop(se);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    void Stop(StatusEffect se)
    {
        m_statusEffects.Remove(se);
        se.Stop();
        Show("-", se);
    }

    void Show(string sign, StatusEffect se) =>
        HostLog.Print("[status] " + m_character.GetHoverName() + " " + sign + (string.IsNullOrEmpty(se.m_name) ? se.name : Localization.instance.Localize(se.m_name)));
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    protected float m_time;
    int m_nameHash;
    GameObject[] m_startEffectInstances;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public void ResetTime() => m_time = 0f;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual string GetTooltipString() => m_tooltip;

    public virtual void Stop()
    {
        foreach (GameObject go in m_startEffectInstances ?? new GameObject[0])
        {
            if (go == null) continue;
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            else Destroy(go);
        }
        m_startEffectInstances = null;
        if (m_character != null) m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthOverTimeTimer;
    public float m_healthOverTimeTicks;
    public float m_healthOverTimeTickHP;
    /// <summary>
    /// This stub never applies m_staminaOverTime or m_staminaOverTimeDuration; the game's SE_Stats
    /// adds that stamina bit by bit while the effect runs.
    /// </summary>
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_addArmor;
    public float m_armorMultiplier;
    float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime <= 0f || m_healthOverTimeInterval <= 0f) return;
        if (m_healthOverTimeDuration <= 0f) m_healthOverTimeDuration = m_ttl;
        m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
        m_healthOverTimeTickHP = m_healthOverTime / m_healthOverTimeTicks;
    }

    // Health per tick heals (or hurts, when negative); health over time heals in even ticks.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval > 0f && (m_tickTimer += dt) >= m_tickInterval)
        {
            m_tickTimer = 0f;
            if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick);
            else if (m_healthPerTick < 0f)
            {
                HitData hit = new HitData { m_point = m_character.GetCenterPoint() };
                hit.m_damage.m_damage = -m_healthPerTick;
                m_character.Damage(hit);
            }
        }
        if (m_healthOverTimeTicks > 0f && (m_healthOverTimeTimer += dt) > m_healthOverTimeInterval)
        {
            m_healthOverTimeTimer = 0f;
            m_healthOverTimeTicks -= 1f;
            m_character.Heal(m_healthOverTimeTickHP);
        }
    }
}
