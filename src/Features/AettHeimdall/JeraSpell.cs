/*
 * Jera drains health from foes and heals from what lands. Cast asks SpellTargets for foes around
 * the caster within a floored radius and target count. It deals the same scaled damage to each foe
 * and counts only the hits SpellHits.Deal reports as landed. It then heals the caster a share of
 * the landed total. Burst deals a small drain to the struck foe and heals the owner only if that
 * hit lands.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Jera: harvest life.
    ///   Cast - drain every foe near you and heal a share of what was taken.
    ///   Burst - small drain on the struck foe, owner heals most of it.
    /// </summary>
    internal sealed class JeraSpell : HeimdallSpell
    {
        /// <summary>
        /// Every config entry is assigned in Init and stays null until then.
        /// </summary>
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _healShare;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstHealShare;
        private ConfigEntry<int> _maxTargets;

        public override string RuneId => "Jera";

        public override void Init()
        {
            _damage = RunicConfig.Synced(Section, "Drain Damage", 20f, "Damage to each foe before skill/class scaling.");
            _radius = RunicConfig.Synced(Section, "Radius", 8f, "Drain radius around the caster.");
            _maxTargets = RunicConfig.Synced(Section, "Max Targets", 6, "Most foes drained per cast (nearest first).");
            _healShare = RunicConfig.Synced(Section, "Heal Share", 0.5f, "Caster heals this fraction of the total drained.");
            _burstShare = RunicConfig.Synced(Section, "Burst Drain Share", 0.12f, "Burst: drain = item power × this × skill/class.");
            _burstHealShare = RunicConfig.Synced(Section, "Burst Heal Share", 1f, "Burst: owner heals this fraction of the drain.");

            RunicWords.Add("$runic_spell_jera", "Harvest");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            // The radius is floored at 1 and the target count at 1. A zero or negative setting
            // still searches a small area for at least one foe.
            List<Character> foes = SpellTargets.FoesInRange(caster, caster.transform.position, Mathf.Max(1f, _radius.Value), Mathf.Max(1, _maxTargets.Value));
            // With no foes, the cast is refused and returns false, and no glyph or ring is shown.
            if (foes.Count == 0)
            {
                SpellMessages.Tell(caster, "$runic_heimdall_nofoes");
                return false;
            }

            // Each foe takes this same damage, for example 20 × spell power 1.5 = 30.
            float drain = Mathf.Max(0f, _damage.Value) * SpellScaling.SpellPower(ctx);
            // This counts only landed hits, so a foe whose Deal fails adds nothing to the heal and
            // shows no effect.
            int drained = 0;
            foreach (Character foe in foes)
            {
                if (SpellHits.Deal(caster, foe, Aett.Heimdall, new HitData.DamageTypes { m_damage = drain }))
                {
                    drained++;
                    SpellFx.Play(foe.GetCenterPoint(), "vfx_blob_frost_hit");
                    SpellRunes.Burst(foe.GetCenterPoint(), RuneId, 0.7f);
                }
            }

            // For example, a drain of 30 with 3 hits landed and a share of 0.5 heals 45. If no hit
            // lands, the heal is 0, but the cast still plays its effects and returns true.
            caster.Heal(drain * drained * Mathf.Max(0f, _healShare.Value), true);
            SpellFx.Play(caster.transform.position, "vfx_Potion_health_medium");
            SpellRunes.CastGlyph(caster, RuneId, 1f);
            // The ring uses the same floored radius as the search.
            SpellRunes.Ring(caster.transform.position, RuneId, Mathf.Max(1f, _radius.Value));
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
            {
                return;
            }
            float drain = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // Deal runs only when the drain is positive, because of the short circuit. A failed
            // hit ends the burst before any heal.
            if (drain <= 0f || !SpellHits.Deal(ctx.Owner, ctx.Target, Aett.Heimdall, new HitData.DamageTypes { m_damage = drain }))
            {
                return;
            }
            // With the default share of 1, the owner heals the full drain, so a drain of 6 heals
            // 6.
            ctx.Owner.Heal(drain * Mathf.Max(0f, _burstHealShare.Value), true);
            SpellFx.Play(ctx.Target.GetCenterPoint(), "vfx_blob_frost_hit");
            SpellRunes.Proc(ctx, RuneId);
        }
    }
}
