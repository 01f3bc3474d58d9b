/*
 * Defines the Sowilo spell of the Heimdall group. Init registers four synced settings and the
 * spell's display name. Cast hits every foe near the caster with spirit damage scaled by spell
 * power, with undead foes taking more. Burst deals a share of item power to one struck foe. The
 * rune visuals for each foe, and the proc, play only where SpellHits.Deal reports a landed hit.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Sowilo: the sun.
    ///   Cast - a nova of spirit damage on every foe around you, more against the undead; refused with no foe near.
    ///   Burst - a spirit hit on the struck foe.
    /// </summary>
    internal sealed class SowiloSpell : HeimdallSpell
    {
        private ConfigEntry<float> _spirit;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _undeadBonus;
        private ConfigEntry<float> _burstShare;

        public override string RuneId => "Sowilo";

        public override void Init()
        {
            _spirit = RunicConfig.Synced(Section, "Spirit Damage", 60f, "Spirit damage to each foe before skill/class scaling.");
            _radius = RunicConfig.Synced(Section, "Radius", 10f, "Nova radius around the caster.");
            _undeadBonus = RunicConfig.Synced(Section, "Undead Bonus", 1f, "Extra damage against the undead (1 = double).");
            _burstShare = RunicConfig.Synced(Section, "Burst Spirit Share", 0.3f, "Burst: spirit damage = item power × this × skill/class.");

            RunicWords.Add("$runic_spell_sowilo", "Sunburst");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            // The radius is floored at 1 metre, so a zero or negative setting still reaches foes
            // right next to the caster.
            float radius = Mathf.Max(1f, _radius.Value);
            List<Character> foes = SpellTargets.FoesInRange(caster, caster.transform.position, radius);
            if (foes.Count == 0)
            {
                SpellMessages.Tell(caster, "$runic_heimdall_nofoes");
                // Returning false refuses the cast after the caster has been told why; no damage
                // or effects are played.
                return false;
            }

            // For example, 60 spirit at power 1.5 is 90, and 180 on an undead foe.
            float spirit = Mathf.Max(0f, _spirit.Value) * SpellScaling.SpellPower(ctx);
            foreach (Character foe in foes)
            {
                // The multiplier is 1 plus the bonus, with the bonus floored at 0. The default
                // bonus of 1 gives ×2, and a negative setting gives ×1, never less.
                float undead = foe.m_faction == Character.Faction.Undead ? 1f + Mathf.Max(0f, _undeadBonus.Value) : 1f;
                if (SpellHits.Deal(caster, foe, Aett.Heimdall, new HitData.DamageTypes { m_spirit = spirit * undead }))
                    SpellRunes.Burst(foe.GetCenterPoint(), RuneId, 0.7f);
            }

            SpellFx.Play(caster.GetCenterPoint(), "vfx_GodExplosion");
            SpellRunes.CastGlyph(caster, RuneId, 1.2f);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
                return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A zero or negative amount skips the hit entirely; the proc plays only when the hit
            // lands.
            if (amount <= 0f || !SpellHits.Deal(ctx.Owner, ctx.Target, Aett.Heimdall, new HitData.DamageTypes { m_spirit = amount }))
                return;
            SpellRunes.Proc(ctx, RuneId);
        }
    }
}
