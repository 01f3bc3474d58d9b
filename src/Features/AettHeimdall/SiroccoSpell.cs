using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Sirocco (Hagalaz + Perthro, Wastes only): a cone of scorching sand.
    ///   Cast - fire and slash on every foe in the cone in front of you; creatures lose their target for a
    ///          while. The cone reaches twice as far in a Wastes sandstorm. Refused with no foe in the cone.
    ///   Burst - a sand-burn hit (fire + slash) on the struck foe.
    /// </summary>
    internal sealed class SiroccoSpell : HeimdallSpell
    {
        internal const string BlindName = "Runic_SE_Sirocco";
        /// <summary>The weather the Wastes call a sandstorm.</summary>
        internal const string SandstormEnv = "SandStorm";

        private ConfigEntry<float> _range;
        private ConfigEntry<float> _halfAngle;
        private ConfigEntry<float> _fire;
        private ConfigEntry<float> _slash;
        private ConfigEntry<float> _blindSeconds;
        private ConfigEntry<float> _burstShare;

        public override string RuneId => "Sirocco";

        public override void Init()
        {
            _range = RunicConfig.Synced(Section, "Range", 8f, "Length of the cone in metres (doubled in a Wastes sandstorm).");
            _halfAngle = RunicConfig.Synced(Section, "Cone Half Angle", 35f, "Half-width of the cone in degrees.");
            _fire = RunicConfig.Synced(Section, "Fire Damage", 22f, "Fire damage per foe before skill/class scaling.");
            _slash = RunicConfig.Synced(Section, "Slash Damage", 14f, "Slash damage per foe before skill/class scaling.");
            _blindSeconds = RunicConfig.Synced(Section, "Lose Target Seconds", 2f, "Seconds a struck creature loses its target.");
            _burstShare = RunicConfig.Synced(Section, "Burst Share", 0.25f, "Burst: fire + slash = item power × this × skill/class, half each.");

            RunicWords.Add("$runic_spell_sirocco", "Sirocco");
            RunicWords.Add("$runic_se_sirocco", "Sand-Blind");
            RunicWords.Add("$runic_se_sirocco_tt", "Burning sand in the eyes: no foe can be found.");

            RunicRegistry.AddItemStage("Heimdall Sirocco effects", ItemStage);
        }

        private void ItemStage()
        {
            SpellEffects.Ensure<SE_SandBlind>(BlindName, se =>
            {
                se.m_name = "$runic_se_sirocco";
                se.m_tooltip = "$runic_se_sirocco_tt";
                se.m_ttl = Mathf.Max(0.5f, _blindSeconds.Value);
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            Vector3 origin = caster.transform.position;
            bool storm = WastesCompat.IsWastesAt(origin) && EnvMan.instance != null && EnvMan.instance.IsEnvironment(SandstormEnv);
            float range = Mathf.Max(1f, _range.Value) * (storm ? 2f : 1f);
            List<Character> foes = SpellTargets.FoesInCone(caster, origin, ctx.AimDirection, range, Mathf.Clamp(_halfAngle.Value, 5f, 180f));
            if (foes.Count == 0)
            {
                SpellMessages.Tell(caster, "$runic_heimdall_nofoes");
                return false;
            }

            float power = SpellScaling.SpellPower(ctx);
            var sand = new HitData.DamageTypes { m_fire = Mathf.Max(0f, _fire.Value) * power, m_slash = Mathf.Max(0f, _slash.Value) * power };
            int blind = SpellEffects.Hash(BlindName);
            foreach (Character foe in foes)
            {
                if (!SpellHits.Deal(caster, foe, Aett.Heimdall, sand, 0f, foe.transform.position - origin)) continue;
                // Players keep their sight; only creatures lose their target.
                if (!(foe is Player))
                    SpellStatus.Apply(foe, blind, Mathf.Max(0.5f, _blindSeconds.Value), 1f);
                SpellFx.Play(foe.GetCenterPoint(), "vfx_FireballHit");
            }

            SpellRunes.CastGlyph(caster, RuneId, 1f, ctx.AimDirection);
            SpellFx.Play(origin, "fx_fenring_flames");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
                return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (amount <= 0f || !SpellHits.Deal(ctx.Owner, ctx.Target, Aett.Heimdall,
                    new HitData.DamageTypes { m_fire = amount * 0.5f, m_slash = amount * 0.5f }))
                return;
            SpellFx.Play(ctx.Target.GetCenterPoint(), "vfx_FireballHit");
            SpellRunes.Proc(ctx, RuneId);
        }
    }

    /// <summary>
    /// Sand in a creature's eyes: while it lasts, a creature with a MonsterAI has no target and
    /// looks for none.
    /// </summary>
    public class SE_SandBlind : StatusEffect
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            m_ttl = SpellStatus.DurationOf(itemLevel, m_ttl);
            base.SetLevel(itemLevel, skillLevel);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the machine that owns the creature steers its AI.
            if (m_character == null || m_character.m_nview == null || !m_character.m_nview.IsOwner())
                return;
            MonsterAI ai = m_character.GetBaseAI() as MonsterAI;
            if (ai == null)
                return;
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            ai.m_updateTargetTimer = Mathf.Max(ai.m_updateTargetTimer, GetRemaningTime() + 0.1f);
        }
    }
}
