/*
 * Plenty is a party-wide status effect, and Plenty's Echo is a short personal copy used by Burst.
 * ItemStage builds both as scaled status effects and keeps them in fields. SceneStage then
 * attaches networked potion visuals to them, so it only has an effect once ItemStage has run. Cast
 * applies Plenty, with spell power as its magnitude, to every ally in radius including the caster.
 * Burst applies the echo to its owner, with the burst heal amount as its magnitude.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>Fehu: Freyr's plenty spread among the nearby allies as a healing-over-time
    /// plus health/stamina regeneration. Pack-wide.</summary>
    internal sealed class FehuSpell : FreyrSpellBase
    {
        public const string EffectName = "Runic_SE_Fehu";

        public const string BurstEffectName = "Runic_SE_FehuBurst";

        public override string RuneId { get { return "Fehu"; } }

        private ConfigEntry<float> _radius, _duration, _heal, _healthRegen, _staminaRegen, _burstDuration, _burstShare;
        /// <summary>
        /// These are set only by ItemStage. Until then they stay null, which SceneStage guards
        /// against.
        /// </summary>
        private ScaledStats _se, _burstSe;

        protected override void Bind()
        {
            _radius = Cfg("Radius", 15f, "Players within this many metres receive Plenty (Paladin set: x1.5).");
            _duration = Cfg("Duration", 30f, "Seconds Plenty lasts.");
            _heal = Cfg("Heal Over Duration", 40f, "Health restored over the whole duration, before skill and Mage scaling.");
            _healthRegen = Cfg("Health Regen Bonus", 0.5f, "Extra health regeneration, 0.5 = +50%, before scaling.");
            _staminaRegen = Cfg("Stamina Regen Bonus", 0.5f, "Extra stamina regeneration, 0.5 = +50%, before scaling.");
            _burstDuration = Cfg("Burst Duration", 6f, "Seconds the burst's self-regeneration lasts.");
            _burstShare = Cfg("Burst Share", 0.15f, "Burst healing over its duration as a share of the inscribed item's power.");
            RunicWords.Add(Tok + "_se", "Plenty");
            RunicWords.Add(Tok + "_se_tip", "Freyr's plenty: health and stamina flow back faster.");
            RunicWords.Add(Tok + "_burst_se", "Plenty's Echo");
            RunicWords.Add(Tok + "_burst_se_tip", "A brief surge of Freyr's plenty.");
        }

        public override void ItemStage()
        {
            _se = SpellEffects.Ensure<ScaledStats>(EffectName, se =>
            {
                se.m_name = Tok + "_se";
                se.m_tooltip = Tok + "_se_tip";
                // The lifetime is floored at 1 s. Cast floors its aura duration the same way, so
                // the sigil and the effect last equally long.
                se.m_ttl = Mathf.Max(1f, _duration.Value);
                // Plenty heals in 2-second steps, while the echo below uses 1-second steps.
                se.m_healthOverTimeInterval = 2f;
                se.BaseHealthOverTimeDuration = 0f;
                se.BaseHealthOverTime = Mathf.Max(0f, _heal.Value);
                se.BaseHealthRegenBonus = Mathf.Max(0f, _healthRegen.Value);
                se.BaseStaminaRegenBonus = Mathf.Max(0f, _staminaRegen.Value);
                // The magnitude cap is 3, which bounds how far spell power can scale Plenty.
                se.MaxMagnitude = 3f;
                SpellEffects.BorrowIcon(se, "MeadHealthMinor", "Raspberry");
            });
            _burstSe = SpellEffects.Ensure<ScaledStats>(BurstEffectName, se =>
            {
                se.m_name = Tok + "_burst_se";
                se.m_tooltip = Tok + "_burst_se_tip";
                se.m_ttl = Mathf.Max(1f, _burstDuration.Value);
                se.m_healthOverTimeInterval = 1f;
                se.BaseHealthOverTimeDuration = 0f;
                // With a base of 1, the heal amount that Burst passes as magnitude becomes the
                // healing itself, up to MaxBurstHeal.
                se.BaseHealthOverTime = 1f;
                se.BaseStaminaRegenBonus = 0f;
                // The cap is a const declared further down. Declaration order does not matter for
                // consts.
                se.MaxMagnitude = MaxBurstHeal;
                SpellEffects.BorrowIcon(se, "MeadHealthMinor", "Raspberry");
            });
        }

        public override void SceneStage()
        {
            // The guards cover a scene stage that runs before ItemStage has created the effects.
            if (_se != null) _se.m_startEffects = SpellEffects.NetworkedEffects("vfx_Potion_health_medium");
            if (_burstSe != null) _burstSe.m_startEffects = SpellEffects.NetworkedEffects("vfx_Potion_health_medium");
        }

        // Cap on the magnitude the burst's healing can be scaled to.
        private const float MaxBurstHeal = 2000f;

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null) return false;

            float power = SpellScaling.SpellPower(ctx);
            int hash = SpellEffects.Hash(EffectName);
            // The radius goes through AllyRadius rather than straight from the config value.
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            // This duration only sets how long the aura sigil shows. The effect's own lifetime
            // comes from m_ttl.
            float duration = Mathf.Max(1f, _duration.Value);
            foreach (Player ally in SpellTargets.AlliesInRange(caster, caster.transform.position, radius, includeCaster: true))
            {
                // Spell power is passed as the magnitude, so a stronger caster gives stronger
                // Plenty within MaxMagnitude.
                SpellStatus.ApplyBaseDuration(ally, hash, power);
                // Fehu is plenty: every recipient gets the aura, so the whole party reads the sigil.
                SpellRunes.Aura(ally, RuneId, duration);
            }
            SpellRunes.CastGlyph(caster, RuneId, 0.8f, ctx.AimDirection);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            SpellFx.Play(caster.transform.position, Quaternion.identity, "vfx_HealthUpgrade", "vfx_offering");
            SpellFx.Play(caster.transform.position, Quaternion.identity, "sfx_Potion_health_medium");
            return true;
        }

        /// <summary>Burst: a personal surge of the same plenty for a moment.</summary>
        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null) return;

            float heal = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A zero or negative burst amount applies nothing and fires no proc.
            if (heal <= 0f) return;

            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstEffectName), heal);
            // An armor burst anchors the proc on the owner. Any other burst passes no target.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }
}
