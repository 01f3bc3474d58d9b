/*
 * Two Tyr spells, each built on TyrSpell. Constructors create synced config entries through the
 * base helper. BuildEffects creates status-effect assets from the current config values. Cast and
 * Burst then apply those effects by name hash, with a magnitude taken from spell power or burst
 * scale. Tiwaz marks an aimed live foe so it takes extra damage. TyrsOath applies a reduction
 * effect to allies within a scaled radius and an armor effect to the caster.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// Tiwaz: the aimed foe in range takes extra damage for a while.
    /// The burst lays a shorter, weaker mark.
    /// </summary>
    public sealed class Tiwaz : TyrSpell
    {
        /// <summary>
        /// Entries are created in the constructor, which lets the fields be readonly.
        /// </summary>
        public Tiwaz() : base("Tiwaz")
        {
            _bonus = Cfg("Damage Taken Bonus", 0.2f,
                "Extra damage the marked target takes, as a fraction (0.2 = +20%), before skill/class scaling.");
            _duration = Cfg("Mark Duration", 10f, "Seconds the mark lasts.");
            _range = Cfg("Range", 40f, "Maximum distance to the marked target.");
            _burstBonus = Cfg("Burst Damage Taken Bonus", 0.1f,
                "Burst mark: extra damage taken as a fraction, before skill/class scaling.");
            _burstDuration = Cfg("Burst Mark Duration", 4f, "Seconds the burst mark lasts.");
        }

        public const string MarkName = "Runic_SE_Tiwaz";
        public const string BurstMarkName = "Runic_SE_Tiwaz_Burst";

        private readonly ConfigEntry<float> _bonus;
        private readonly ConfigEntry<float> _duration;
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _burstBonus;
        private readonly ConfigEntry<float> _burstDuration;

        internal override void BuildEffects()
        {
            // Both marks share name, tooltip and icon and differ only in duration; their strength
            // comes from the magnitude given when applied.
            SpellEffects.Ensure<ScaledStats>(MarkName, se => Configure(se, _duration.Value));
            SpellEffects.Ensure<ScaledStats>(BurstMarkName, se => Configure(se, _burstDuration.Value));
        }

        private static void Configure(ScaledStats se, float seconds)
        {
            se.m_name = "$runic_se_tiwaz";
            se.m_tooltip = "$runic_se_tiwaz_tip";
            se.m_ttl = seconds;
            se.BaseDuration = seconds;
            // A damage-taken value of 1 per unit lets the fraction passed as magnitude set the
            // bonus.
            se.BaseDamageTaken = 1f;
            SpellEffects.BorrowIcon(se, "SpearBronze", "Harpooned", "Burning");
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            var foe = ctx.AimTarget;
            // A foe that is not a live foe of the caster, or that stands beyond the unscaled
            // range, gets a message and the cast returns false.
            if (!SpellTargets.IsLiveFoe(caster, foe)
                || Vector3.Distance(caster.transform.position, foe.transform.position) > _range.Value)
            {
                SpellMessages.Tell(caster, "$runic_msg_tyr_notarget");
                return false;
            }

            // Config fraction times spell power: 0.2 × 1.5 gives 0.3, which is +30% damage taken.
            float magnitude = _bonus.Value * SpellScaling.SpellPower(ctx);
            // The duration is passed in explicitly here, unlike the base-duration calls used
            // elsewhere.
            SpellStatus.Apply(foe, SpellEffects.Hash(MarkName), _duration.Value, magnitude);

            SpellFx.Play(foe.GetCenterPoint(), "fx_bloodweapon_hit", "vfx_BloodHit");
            SpellFx.Play(caster.GetCenterPoint(), "sfx_metalbars_hit", "sfx_sword_hit");
            SpellRunes.CastGlyph(caster, RuneId);
            SpellRunes.Burst(foe.GetCenterPoint(), RuneId);
            // The aura lasts as long as the mark and is sized to the foe.
            SpellRunes.Aura(foe, RuneId, _duration.Value, SpellRunes.AuraScaleFor(foe));
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            var foe = ctx.Target;
            // The burst uses the hit target and does nothing when it is not a live foe of the
            // owner.
            if (!SpellTargets.IsLiveFoe(ctx.Owner, foe)) return;

            // Scaled by the burst scale rather than spell power, for example 0.1 × 1.2 = 0.12.
            float magnitude = _burstBonus.Value * SpellScaling.BurstScale(ctx);
            SpellStatus.Apply(foe, SpellEffects.Hash(BurstMarkName), _burstDuration.Value, magnitude);

            SpellFx.Play(foe.GetCenterPoint(), "fx_bloodweapon_hit", "vfx_BloodHit");
            SpellRunes.Proc(ctx, RuneId);
        }
    }

    /// <summary>
    /// Tyr's Oath: allies in range (caster included) take reduced damage, and the caster gains
    /// armor, for the oath's duration. The burst briefly reduces the damage the owner takes.
    /// </summary>
    public sealed class TyrsOath : TyrSpell
    {
        public TyrsOath() : base("TyrsOath")
        {
            _radius = Cfg("Radius", 15f, "Oath radius in metres (x Paladin ally radius).");
            _reduction = Cfg("Damage Reduction", 0.2f,
                "Fraction of incoming damage removed from every ally, before skill/class scaling (0.2 = 20%).");
            _maxReduction = Cfg("Max Damage Reduction", 0.4f,
                "Cap on the scaled reduction. Also the cap every machine applies to one received over the network.");
            _duration = Cfg("Duration", 20f, "Seconds the oath lasts.");
            _armor = Cfg("Caster Armor", 25f, "Flat armor the caster gains for the same time, before skill/class scaling.");
            _burstReduction = Cfg("Burst Damage Reduction", 0.15f, "Burst: fraction of incoming damage removed, before skill scaling.");
            _burstDuration = Cfg("Burst Duration", 6f, "Burst: seconds the reduction lasts.");
        }

        public const string OathName = "Runic_SE_TyrsOath";
        public const string ArmorName = "Runic_SE_TyrsOath_Armor";
        public const string BurstName = "Runic_SE_TyrsOath_Burst";

        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _reduction;
        private readonly ConfigEntry<float> _maxReduction;
        private readonly ConfigEntry<float> _duration;
        private readonly ConfigEntry<float> _armor;
        private readonly ConfigEntry<float> _burstReduction;
        private readonly ConfigEntry<float> _burstDuration;

        internal override void BuildEffects()
        {
            // Floored at 1 second and shared by the oath and armor effects, so both expire
            // together.
            float seconds = Mathf.Max(1f, _duration.Value);
            SpellEffects.Ensure<ScaledStats>(OathName, se =>
            {
                se.m_name = "$runic_se_tyrsoath";
                se.m_tooltip = "$runic_se_tyrsoath_tip";
                se.m_ttl = seconds;
                se.BaseDuration = seconds;
                se.MaxDuration = seconds;
                // Caps the spell power passed in as magnitude.
                se.MaxMagnitude = 2.5f;
                se.BaseTakenReduction = Mathf.Clamp01(_reduction.Value);
                // The reduction cap is clamped to 0–0.9.
                se.MaxTakenReduction = Mathf.Clamp(_maxReduction.Value, 0f, 0.9f);
                SpellEffects.BorrowIcon(se, "SpearBronze", "ShieldIron", "GP_Moder");
            });
            SpellEffects.Ensure<ScaledStats>(ArmorName, se =>
            {
                se.m_name = "$runic_se_tyrsoath_armor";
                se.m_tooltip = "$runic_se_tyrsoath_armor_tip";
                se.m_ttl = seconds;
                se.BaseDuration = seconds;
                se.MaxDuration = seconds;
                se.MaxMagnitude = 2.5f;
                // Negative armor config is treated as zero.
                se.BaseAddArmor = Mathf.Max(0f, _armor.Value);
                SpellEffects.BorrowIcon(se, "ShieldIron", "SpearBronze", "GP_Moder");
            });

            float burstSeconds = Mathf.Max(1f, _burstDuration.Value);
            SpellEffects.Ensure<ScaledStats>(BurstName, se =>
            {
                se.m_name = "$runic_se_tyrsoath_burst";
                se.m_tooltip = "$runic_se_tyrsoath_burst_tip";
                se.m_ttl = burstSeconds;
                se.BaseDuration = burstSeconds;
                se.MaxDuration = burstSeconds;
                // The burst magnitude is capped at 2 and its reduction at a fixed 0.3, whatever
                // the config says.
                se.MaxMagnitude = 2f;
                se.BaseTakenReduction = Mathf.Clamp01(_burstReduction.Value);
                se.MaxTakenReduction = 0.3f;
                SpellEffects.BorrowIcon(se, "SpearBronze", "ShieldIron", "GP_Moder");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            float magnitude = SpellScaling.SpellPower(ctx);
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            float seconds = Mathf.Max(1f, _duration.Value);
            int hash = SpellEffects.Hash(OathName);

            // The hash is computed once before the loop; each ally in the scaled radius gets the
            // oath and a smaller aura.
            foreach (var ally in SpellTargets.AlliesInRange(caster, caster.transform.position, radius))
            {
                SpellStatus.ApplyBaseDuration(ally, hash, magnitude);
                SpellRunes.Aura(ally, RuneId, seconds, 0.8f);
            }
            // Only the caster gets the armor effect, at the same magnitude as the oath.
            SpellStatus.ApplyBaseDuration(caster, SpellEffects.Hash(ArmorName), magnitude);

            SpellFx.PlayTinted(caster.transform.position, Core.Aett.Tyr, "fx_GP_Activation", "fx_GP_Player");
            SpellRunes.CastGlyph(caster, RuneId);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            SpellFx.Play(caster.transform.position, "sfx_lox_shout", "sfx_eikthyr_alert");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null || ctx.Owner.IsDead()) return;
            // The burst scale is passed as the magnitude, which the effect caps at 2.
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstName), SpellScaling.BurstScale(ctx));
            SpellFx.Play(ctx.Owner.transform.position, "fx_GP_Player", "vfx_MeadStrength");
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }
}
