/*
 * Buffs damage dealt. Cast applies one status to every ally returned within a radius of the
 * caster, with the radius adjusted through AllyRadius. Burst applies a separate, shorter status to
 * the owner alone. BuildEffects registers both templates with BaseDamageDealt 1 and their own
 * durations, and the actual bonus fraction is passed in each time SpellStatus.Apply is called.
 */
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// ᛗ — Mannaz, Man. A war cry that buffs you and every ally in range with
    /// increased damage dealt. A burst grants a shorter, smaller personal buff.
    /// </summary>
    public sealed class Mannaz : TyrSpell
    {
        /// <summary>Status applied by the war cry.</summary>
        public const string CryName = "Runic_SE_Mannaz";

        /// <summary>Burst buff status, kept separate so each has its own duration.</summary>
        public const string BurstName = "Runic_SE_Mannaz_Burst";

        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _bonus;
        private readonly ConfigEntry<float> _duration;
        private readonly ConfigEntry<float> _burstBonus;
        private readonly ConfigEntry<float> _burstDuration;

        public Mannaz() : base("Mannaz")
        {
            _radius = Cfg("Radius", 15f, "War cry radius in metres (x Paladin ally radius).");
            _bonus = Cfg("Damage Bonus", 0.12f, "Damage bonus as a fraction (0.12 = +12%), before skill/class scaling.");
            _duration = Cfg("Duration", 30f, "Seconds the war cry lasts.");
            _burstBonus = Cfg("Burst Damage Bonus", 0.06f, "Burst self damage bonus as a fraction, before skill/class scaling.");
            _burstDuration = Cfg("Burst Duration", 8f, "Seconds the burst buff lasts.");
        }

        internal override void BuildEffects()
        {
            SpellEffects.Ensure<ScaledStats>(CryName, se => Configure(se, _duration.Value));
            SpellEffects.Ensure<ScaledStats>(BurstName, se => Configure(se, _burstDuration.Value));
        }

        private static void Configure(ScaledStats se, float seconds)
        {
            se.m_name = "$runic_se_mannaz";
            se.m_tooltip = "$runic_se_mannaz_tip";
            se.m_ttl = seconds;
            se.BaseDuration = seconds;
            se.BaseDamageDealt = 1f;
            SpellEffects.BorrowIcon(se, "GP_Moder", "MeadStrength", "Rested");
        }

        public override bool Cast(SpellContext ctx)
        {
            var p = ctx.Caster;
            // The bonus is computed once and shared by every ally. With power 1.5 it comes to 0.12
            // × 1.5 = 0.18.
            var bonus = _bonus.Value * SpellScaling.SpellPower(ctx);
            var radius = SpellScaling.AllyRadius(p, _radius.Value);
            int eff = SpellEffects.Hash(CryName);
            // The status hash is computed before the loop, and every ally gets the same duration
            // and bonus. The ally != p check keeps the per-ally strength effect off the caster,
            // who gets the activation effects after the loop instead.
            foreach (var ally in SpellTargets.AlliesInRange(p, p.transform.position, radius, true))
            {
                SpellStatus.Apply(ally, eff, _duration.Value, bonus, true);
                if (ally != p) SpellFx.Play(ally.transform.position, "vfx_MeadStrength", "fx_GP_Player");
                SpellRunes.Aura(ally, RuneId, _duration.Value, 0.8f);
            }
            SpellFx.PlayTinted(p.transform.position, CalneVio.Core.Aett.Tyr, "fx_GP_Activation", "fx_GP_Player");
            SpellRunes.CastGlyph(p, RuneId);
            SpellRunes.Ring(p.transform.position, RuneId, radius);
            SpellFx.Play(p.transform.position, "sfx_lox_shout", "sfx_eikthyr_alert");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            var p = ctx.Owner;
            if (p == null || p.IsDead()) return;
            SpellStatus.Apply(p, SpellEffects.Hash(BurstName), _burstDuration.Value,
                _burstBonus.Value * SpellScaling.BurstScale(ctx), true);
            SpellFx.Play(p.transform.position, "vfx_MeadStrength", "fx_GP_Player");
            SpellRunes.Proc(ctx, RuneId, null);
        }
    }
}
