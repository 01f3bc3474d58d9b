/*
 * Nauthiz heals its caster on cast and its owner on a burst, and deals no damage. Cast refuses
 * when health is effectively full. Otherwise it scales the base heal up linearly with missing
 * health and then by spell power. Burst heals only while the owner is alive and below the
 * configured health fraction.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Nauthiz: need-fire.
    ///   Cast - heal, more the lower your health (linear to double at the brink); refused at full health.
    ///   Burst - small heal when your own health falls below a threshold (struck, or the armor pulse).
    /// </summary>
    internal sealed class NauthizSpell : HeimdallSpell
    {
        /// <summary>
        /// Every config entry is assigned in Init and stays null until then.
        /// </summary>
        private ConfigEntry<float> _baseHeal;
        private ConfigEntry<float> _lowBonus;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstThreshold;

        public override string RuneId => "Nauthiz";

        public override void Init()
        {
            _baseHeal = RunicConfig.Synced(Section, "Base Heal", 30f, "Heal at full health missing nothing, before skill/class scaling.");
            _lowBonus = RunicConfig.Synced(Section, "Low Health Bonus", 2f, "Extra heal multiplier at 0% health (linear): 2 = up to 3× at the brink.");
            _burstShare = RunicConfig.Synced(Section, "Burst Heal Share", 0.12f, "Burst: heal = item power × this × skill/class.");
            _burstThreshold = RunicConfig.Synced(Section, "Burst Health Threshold", 0.5f, "Burst only heals while the owner's health is below this fraction.");

            RunicWords.Add("$runic_spell_nauthiz", "Need-fire");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            float pct = caster.GetHealthPercentage();
            // A value of 0.999 or more counts as full, so a caster a sliver short of full is still
            // refused. The cast returns false.
            if (pct >= 0.999f)
            {
                SpellMessages.Tell(caster, "$runic_heimdall_fullhealth");
                return false;
            }

            // Linear: 1x at full health, 1+lowBonus at 0%.
            float missing = Mathf.Clamp01(1f - pct);
            // For example, a base heal of 30, a bonus of 2 and 25% health give missing = 0.75, so
            // 30 × (1 + 1.5) = 75 before spell power. Negative base or bonus settings are treated
            // as 0.
            float heal = Mathf.Max(0f, _baseHeal.Value) * (1f + Mathf.Max(0f, _lowBonus.Value) * missing) * SpellScaling.SpellPower(ctx);
            caster.Heal(heal, true);
            SpellFx.Play(caster.transform.position, "vfx_Potion_health_medium");
            SpellFx.Play(caster.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(caster, RuneId, 1f);
            SpellRunes.Burst(caster.GetCenterPoint(), RuneId, 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character owner = ctx.Owner;
            // The threshold is clamped to 0..1. A threshold of 0 means a burst never heals, and 1
            // means it heals at any health below full.
            if (owner == null || owner.IsDead() || owner.GetHealthPercentage() >= Mathf.Clamp01(_burstThreshold.Value))
            {
                return;
            }
            float heal = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A non-positive burst amount ends the burst without any effect or proc.
            if (heal <= 0f)
            {
                return;
            }
            owner.Heal(heal, true);
            SpellFx.Play(owner.transform.position, "vfx_Potion_health_medium");
            // Proc receives the owner as its extra argument only for bursts from armor, and null
            // otherwise.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }
}
