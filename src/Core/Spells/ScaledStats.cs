/*
 * Turns a spell status effect's per-unit base values into the game's stat fields, scaled by a
 * magnitude taken from the skill level and a duration taken from the item level. SetLevel latches
 * the template duration once, works out the new ttl and Magnitude through SpellStatus, then calls
 * ApplyMagnitude, which writes each clamped modifier. Damage-taken changes are not game fields:
 * ApplyMagnitude stores them in TakenBonus and TakenReduction, and OnDamaged folds them into one
 * multiplier on each hit. GetTooltipString reports those two and the dealt-damage modifier, so all
 * three stay at their defaults until SetLevel has run.
 */
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace CalneVio.Core.Spells;

// Status effects whose values are multiples of the cast's magnitude.

public class ScaledStats : SE_Stats
{
    [Header("__Runic ScaledStats__")]
    // All effect values are read as if these magnitudes were 1.
    public float BaseDuration;              // seconds
    public float MaxDuration;               // longest the scaled duration may become
    public float MaxMagnitude;              // largest magnitude honoured
    /// <summary>
    /// Total health over the heal-over-time duration, split evenly across its ticks in
    /// ApplyMagnitude.
    /// </summary>
    public float BaseHealthOverTime;
    public float BaseHealthOverTimeDuration; // 0 = effect duration
    public float BaseHealthPerTick;
    public float BaseStaminaOverTime;
    /// <summary>
    /// Zero or less falls back to the effect's ttl.
    /// </summary>
    public float BaseStaminaOverTimeDuration;
    public float BaseHealthRegenBonus;
    public float BaseStaminaRegenBonus;
    public float BaseEitrRegenBonus;
    public float BaseSpeed;
    public float BaseJump;
    public float BaseRunStaminaDrain;
    public float BaseJumpStamina;
    public float BaseAddArmor;
    public float BaseArmorMultiplier;
    public float BaseDamageDealt;           // rides SE's own damage modifier (m_modifyAttackSkill = All)
    public float BaseDamageTaken;           // extra share of damage taken from attackers
    public float BaseTakenReduction;        // share of damage taken that is removed
    public float MaxTakenReduction = 0.75f; // upper bound for the reduction

    // Damage taken this effect adds.
    public float TakenBonus { get; private set; }
    /// <summary>
    /// Share removed from every hit, capped by MaxTakenReduction clamped to 0..1.
    /// </summary>
    public float TakenReduction { get; private set; }
    /// <summary>
    /// Stays 1 until the first SetLevel.
    /// </summary>
    public float Magnitude { get; private set; } = 1f;

    // Latched on first SetLevel: the ttl at that moment is the template's base duration.
    private bool _ttlCaptured;
    /// <summary>
    /// Only meaningful once _ttlCaptured is set.
    /// </summary>
    private float _templateTtl;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        if (!_ttlCaptured)
        {
            _templateTtl = m_ttl;
            _ttlCaptured = true;
        }

        // A positive BaseDuration wins; otherwise the duration the template carried before the
        // first SetLevel is used.
        float baseD = BaseDuration > 0f ? BaseDuration : _templateTtl;
        m_ttl = itemLevel > 0 || baseD > 0f
            ? SpellStatus.DurationOf(itemLevel, baseD, MaxDuration)
            : 0f;  // permanent until explicitly removed
        Magnitude = SpellStatus.MagnitudeOf(skillLevel, MaxMagnitude);
        ApplyMagnitude(Magnitude);
    }

    /// <summary>
    /// Runs after m_ttl is set, because the over-time durations below fall back to m_ttl. Example:
    /// BaseHealthRegenBonus -0.5 at m = 3 gives 1 - 1.5 = -0.5, floored to 0.
    /// </summary>
    protected virtual void ApplyMagnitude(float m)
    {
        m_healthRegenMultiplier = Mathf.Max(0f, 1f + BaseHealthRegenBonus * m);
        m_staminaRegenMultiplier = Mathf.Max(0f, 1f + BaseStaminaRegenBonus * m);
        m_eitrRegenMultiplier = Mathf.Max(0f, 1f + BaseEitrRegenBonus * m);
        // Example: BaseSpeed 0.4 at m = 5 gives 2.0, clamped to 1.5.
        m_speedModifier = Mathf.Clamp(BaseSpeed * m, -1f, 1.5f);
        m_jumpModifier = new Vector3(0f, Mathf.Clamp(BaseJump * m, -1f, 2f), 0f);
        m_runStaminaDrainModifier = Mathf.Clamp(BaseRunStaminaDrain * m, -0.95f, 2f);
        m_jumpStaminaUseModifier = Mathf.Clamp(BaseJumpStamina * m, -0.95f, 2f);
        m_addArmor = BaseAddArmor * m;
        m_armorMultiplier = Mathf.Clamp(BaseArmorMultiplier * m, -0.9f, 3f);
        // Left untouched when zero, so a template's own damage modifier is kept. Example: 0.2 at m
        // = 2 gives a modifier of 1.4.
        if (BaseDamageDealt != 0f)
        {
            m_modifyAttackSkill = Skills.SkillType.All;
            m_damageModifier = 1f + Mathf.Clamp(BaseDamageDealt * m, -0.9f, 3f);
        }
        TakenBonus = Mathf.Clamp(BaseDamageTaken * m, 0f, 3f);
        // Example: BaseTakenReduction 0.3 at m = 3 gives 0.9, capped to the default 0.75.
        TakenReduction = Mathf.Clamp(BaseTakenReduction * m, 0f, Mathf.Clamp01(MaxTakenReduction));
        // Only overwritten when a base is set, so the template's own per-tick value survives
        // otherwise.
        if (BaseHealthPerTick != 0f)
            m_healthPerTick = BaseHealthPerTick * m;
        m_staminaOverTime = BaseStaminaOverTime * m;
        m_staminaOverTimeDuration = BaseStaminaOverTimeDuration > 0f ? BaseStaminaOverTimeDuration : m_ttl;

        m_healthOverTime = BaseHealthOverTime * m;
        // A positive interval is required because it is the divisor below. Example: duration 10,
        // interval 2 gives 5 ticks, and 50 HP gives 10 HP each; a duration of 1 still gives one
        // tick.
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            m_healthOverTimeDuration = BaseHealthOverTimeDuration > 0f ? BaseHealthOverTimeDuration : m_ttl;
            m_healthOverTimeTicks = Mathf.Max(1f, m_healthOverTimeDuration / m_healthOverTimeInterval);
            m_healthOverTimeTickHP = m_healthOverTime / m_healthOverTimeTicks;
            m_healthOverTimeTimer = 0f;
        }
        else
        {
            // Zero ticks means no heal-over-time is paid out.
            m_healthOverTimeTicks = 0f;
        }
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        base.OnDamaged(hit, attacker);
        if (hit == null)
            return;
        // Bonus and reduction multiply together. Example: bonus 0.5 and reduction 0.2 give 1.5 ×
        // 0.8 = 1.2.
        float total = 1f;
        // The bonus needs an attacker and positive damage; the reduction applies to any hit.
        if (TakenBonus > 0f && hit.HaveAttacker() && hit.GetTotalDamage() > 0f)
            total *= 1f + TakenBonus;
        if (TakenReduction > 0f)
            total *= 1f - TakenReduction;
        // Leaves the hit untouched when the factors cancel out or are both off.
        if (!Mathf.Approximately(total, 1f))
            hit.ApplyModifier(total);
    }

    public override string GetTooltipString()
    {
        var sb = new StringBuilder(base.GetTooltipString());
        if (TakenBonus > 0f)
            sb.Append('\n').Append(TokenTaken).Append(": <color=orange>+").Append(Mathf.RoundToInt(TakenBonus * 100f)).Append("%</color>");
        if (TakenReduction > 0f)
            sb.Append('\n').Append(TokenReduction).Append(": <color=orange>").Append(Mathf.RoundToInt(TakenReduction * 100f)).Append("%</color>");
        if (BaseDamageDealt != 0f && !Mathf.Approximately(m_damageModifier, 1f))
            sb.Append('\n').Append(TokenDealt).Append(": <color=orange>").Append(((m_damageModifier - 1f) * 100f).ToString("+0;-0")).Append("%</color>");
        return sb.ToString();
    }

    // Tooltip label tokens.
    public const string TokenTaken = "$runic_spell_tt_taken";
    public const string TokenReduction = "$runic_spell_tt_reduction";
    public const string TokenDealt = "$runic_spell_tt_dealt";
}
