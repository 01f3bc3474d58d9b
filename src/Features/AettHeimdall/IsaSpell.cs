/*
 * Isa builds two status effects at item stage, a root that sets speed and jump to -1 and a
 * movement slow, and then applies them in combat. Init must run first, because it creates the
 * config entries that ItemStage, Cast and Burst read, and it registers ItemStage. Cast checks the
 * aimed target, scales the root's duration by spell power and, for bosses, by the boss factor.
 * Burst gives the struck foe the slow at a capped magnitude and its base duration.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Isa: ice that binds.
    ///   Cast - root the aimed foe in place; bosses are held for a shorter time, or not at all.
    ///   Burst - slow the struck foe.
    /// </summary>
    internal sealed class IsaSpell : HeimdallSpell
    {
        /// <summary>
        /// ItemStage creates the effects under these asset names, and Cast and Burst find them
        /// through SpellEffects.Hash, so both sides must use the same string.
        /// </summary>
        internal const string RootName = "Runic_SE_Isa";
        internal const string SlowName = "Runic_SE_IsaSlow";

        /// <summary>
        /// Every config entry is assigned in Init and stays null until then.
        /// </summary>
        private ConfigEntry<float> _rootSeconds;
        private ConfigEntry<float> _bossFactor;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _slowAmount;
        private ConfigEntry<float> _slowSeconds;

        public override string RuneId => "Isa";

        public override void Init()
        {
            _rootSeconds = RunicConfig.Synced(Section, "Root Seconds", 4f, "Base root duration before skill/class scaling.");
            _bossFactor = RunicConfig.Synced(Section, "Boss Duration Factor", 0.3f, "Root duration multiplier against bosses (0 = bosses immune).");
            _range = RunicConfig.Synced(Section, "Range", 30f, "Maximum distance to the aimed target.");
            _slowAmount = RunicConfig.Synced(Section, "Burst Slow", 0.4f, "Burst: movement slow fraction (0.4 = 40% slower), scaled by skill/class, capped at 80%.");
            _slowSeconds = RunicConfig.Synced(Section, "Burst Slow Seconds", 3f, "Burst: slow duration.");

            RunicWords.Add("$runic_spell_isa", "Ice Lock");
            RunicWords.Add("$runic_se_isa", "Ice Lock");
            RunicWords.Add("$runic_se_isa_tt", "Frozen in place.");
            RunicWords.Add("$runic_se_isaslow", "Rime");
            RunicWords.Add("$runic_se_isaslow_tt", "Slowed by creeping ice.");

            RunicRegistry.AddItemStage("Heimdall Isa effects", ItemStage);
        }

        /// <summary>
        /// The 0.5 floor keeps a zero or negative setting from giving a root with no duration. The
        /// same value sets the effect's ttl and the duration that Cast computes.
        /// </summary>
        private float RootSeconds => Mathf.Max(0.5f, _rootSeconds.Value);
        private float SlowFraction => Mathf.Clamp01(_slowAmount.Value);
        /// <summary>
        /// This is the magnitude at which the slow fraction reaches the 80% cap named in the config
        /// text. For example, a fraction of 0.4 gives 0.8 / 0.4 = 2, and 0.4 × 2 = 0.8. The 0.05
        /// floor stops a division by zero when the fraction is 0, which gives 16.
        /// </summary>
        private float MaxSlowMagnitude => 0.8f / Mathf.Max(0.05f, SlowFraction);

        private void ItemStage()
        {
            SpellEffects.Ensure<ScaledStats>(RootName, r =>
            {
                r.m_name = "$runic_se_isa";
                r.m_tooltip = "$runic_se_isa_tt";
                r.m_ttl = RootSeconds;
                r.BaseDuration = RootSeconds;
                // The cap leaves room for the longest root Cast can ask for. A boss factor above 1
                // lengthens boss roots, so it is part of the cap, but a factor below 1 never
                // shrinks it.
                r.MaxDuration = RootSeconds * MaxCastPower * Mathf.Max(1f, _bossFactor.Value);
                // Cast always applies magnitude 1, so the full -1 speed and jump is the whole
                // root.
                r.MaxMagnitude = 1f;
                r.BaseSpeed = -1f;
                r.BaseJump = -1f;
                SpellEffects.BorrowIcon(r, "Frost");
                SpellEffects.BorrowEffects(r, "Frost");
            });

            SpellEffects.Ensure<ScaledStats>(SlowName, sl =>
            {
                sl.m_name = "$runic_se_isaslow";
                sl.m_tooltip = "$runic_se_isaslow_tt";
                sl.m_ttl = Mathf.Max(0.5f, _slowSeconds.Value);
                sl.BaseDuration = sl.m_ttl;
                // Base and max duration are the same, so only the magnitude of a burst slow
                // changes, never its length.
                sl.MaxDuration = sl.m_ttl;
                sl.MaxMagnitude = MaxSlowMagnitude;
                sl.BaseSpeed = -SlowFraction;
                SpellEffects.BorrowIcon(sl, "Frost");
                SpellEffects.BorrowEffects(sl, "Frost");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Character aimTarget = ctx.AimTarget;
            // This refuses a target that is not a live foe, or whose transform is more than Range
            // from the caster's.
            if (!SpellTargets.IsLiveFoe(ctx.Caster, aimTarget) ||
                Vector3.Distance(ctx.Caster.transform.position, aimTarget.transform.position) > _range.Value)
            {
                SpellMessages.Tell(ctx.Caster, "$runic_heimdall_notarget");
                return false;
            }

            float scale = SpellScaling.SpellPower(ctx);
            if (aimTarget.IsBoss())
            {
                // A negative boss factor counts as 0. For example, spell power 1.5 and factor 0.3
                // give a scale of 0.45, so the root lasts 4 × 0.45 = 1.8 s.
                scale *= Mathf.Max(0f, _bossFactor.Value);
            }
            // A boss factor of 0 makes bosses immune. Such a cast is reported as having no target
            // and returns false, so nothing is applied or shown.
            if (scale <= 0.01f)
            {
                SpellMessages.Tell(ctx.Caster, "$runic_heimdall_notarget");
                return false;
            }

            // Only the duration scales here. The magnitude stays at 1, matching MaxMagnitude in
            // ItemStage.
            SpellStatus.Apply(aimTarget, SpellEffects.Hash(RootName), RootSeconds * scale, 1f);
            SpellFx.Play(aimTarget.GetCenterPoint(), "fx_iceshard_hit");
            SpellFx.Play(aimTarget.transform.position, "vfx_ice_hit");
            SpellRunes.CastGlyph(ctx.Caster, RuneId, 1f);
            SpellRunes.Burst(aimTarget.GetCenterPoint(), RuneId, 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            // A burst on anything that is not a live foe does nothing, not even play an effect.
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
            {
                return;
            }
            float magnitude = Mathf.Min(SpellScaling.BurstScale(ctx), MaxSlowMagnitude);
            // Unlike Cast, this passes no duration. The burst's scale only sets the slow's
            // strength.
            SpellStatus.ApplyBaseDuration(ctx.Target, SpellEffects.Hash(SlowName), magnitude);
            SpellFx.Play(ctx.Target.GetCenterPoint(), "fx_iceshard_hit");
            SpellRunes.Proc(ctx, RuneId);
        }
    }
}
