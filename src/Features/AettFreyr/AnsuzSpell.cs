using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    // Ansuz, Odin's Word: a shout in a cone before the caster. Each foe in it takes a staggering hit that carries
    // the fear; a feared creature drops its target and runs from the caster until the fear ends. The burst staggers.
    internal sealed class AnsuzSpell : FreyrSpellBase
    {
        public const string FearName = "Runic_SE_AnsuzFear";
        public override string RuneId { get { return "Ansuz"; } }

        private ConfigEntry<float> _range, _angle, _fear;

        protected override void Bind()
        {
            _range = Cfg("Range", 10f, "How far the shout carries, in metres.");
            _angle = Cfg("Cone Angle", 90f, "Width of the cone in front of the caster, in degrees.");
            _fear = Cfg("Fear Duration", 4f, "Seconds a foe flees, before skill and Mage scaling.");
            RunicWords.Add(Tok + "_fear", "Odin's Dread");
            RunicWords.Add(Tok + "_fear_tip", "The All-Father has spoken: run.");
        }

        public override void ItemStage()
        {
            SpellEffects.Ensure<SE_AnsuzFear>(FearName, se =>
            {
                se.m_name = Tok + "_fear";
                se.m_tooltip = Tok + "_fear_tip";
                se.m_ttl = Mathf.Max(1f, _fear.Value);
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null) return false;

            Vector3 at = caster.transform.position;
            // The fear's duration rides the hit's item level in tenths; 4 s at power 1.5 gives 6 s.
            short tenths = (short)Mathf.Clamp(SpellStatus.EncodeDuration(Mathf.Max(1f, _fear.Value) * SpellScaling.SpellPower(ctx)), 1, short.MaxValue);
            foreach (Character foe in SpellTargets.FoesInCone(caster, at, ctx.AimDirection, Mathf.Max(1f, _range.Value), _angle.Value / 2f))
            {
                HitData hit = SpellHits.Make(caster, foe, Aett.Freyr, foe.transform.position - at);
                hit.m_staggerMultiplier = SpellHits.ForcedStagger;
                hit.m_statusEffectHash = SpellEffects.Hash(FearName);
                hit.m_itemLevel = tenths;
                hit.m_skillLevel = 1f;
                SpellHits.Send(caster, foe, hit);
            }

            SpellFx.Play(caster.GetCenterPoint(), Quaternion.identity, "fx_Fader_Roar", "fx_eikthyr_stomp");
            SpellRunes.CastGlyph(caster, RuneId, 1f, ctx.AimDirection);
            // The shout is given even with no foe before the caster, so the cooldown is kept.
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;
            if (!SpellHits.Stagger(ctx.Owner, target, Aett.Freyr, ctx.Owner.transform.position)) return;
            SpellFx.Play(target.GetCenterPoint(), Quaternion.identity, "vfx_HitSparks");
            SpellRunes.Proc(ctx, RuneId, target);
        }

        // After the AI's own update, on the machine that owns the creature: a feared creature forgets its target
        // and runs straight away from whoever frightened it.
        internal static void DriveFear(MonsterAI ai, float dt)
        {
            Character self = ai.GetComponent<Character>();
            if (self == null || self.m_nview == null || !self.m_nview.IsOwner()) return;
            SE_AnsuzFear fear = self.GetSEMan().GetStatusEffect(SpellEffects.Hash(FearName)) as SE_AnsuzFear;
            if (fear == null || fear.From == null) return;

            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            // The AI looks for a new target only once the fear is over.
            ai.m_updateTargetTimer = Mathf.Max(ai.m_updateTargetTimer, fear.GetRemaningTime() + 0.1f);
            Vector3 away = self.transform.position - fear.From.transform.position;
            away.y = 0f;
            ai.MoveTowards(away.sqrMagnitude > 0.01f ? away.normalized : -self.transform.forward);
        }
    }

    // Fear from Ansuz: remembers who shouted; its duration comes from the hit's item level.
    public class SE_AnsuzFear : StatusEffect
    {
        public Character From;

        public override void SetAttacker(Character attacker) { From = attacker; }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            m_ttl = SpellStatus.DurationOf(itemLevel, m_ttl);
            base.SetLevel(itemLevel, skillLevel);
        }
    }
}
