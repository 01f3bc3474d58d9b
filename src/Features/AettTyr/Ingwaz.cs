/*
 * Plants a delayed area blast at the aimed point or at the burst's target. Cast and Burst both
 * call Plant, each with its own delay, radius, damage and push. Plant plays the planting effects
 * and starts Ripen on the plugin instance; Ripen waits out the delay, pulses sparks once per whole
 * second, then strikes each foe returned within the radius with split fire and blunt damage.
 * Damage and push are fixed when the seed is planted, but the fire fraction is read only when the
 * blast goes off.
 */
using System.Collections;
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// ᛜ — Ingwaz. An aimed seed that ripens, then bursts in a blast of fire and
    /// blunt force that knocks foes back. The burst plants a smaller, quicker seed
    /// at the struck target or point.
    /// </summary>
    public sealed class Ingwaz : TyrSpell
    {
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _delay;
        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _damage;
        private readonly ConfigEntry<float> _fireFraction;
        private readonly ConfigEntry<float> _push;
        private readonly ConfigEntry<float> _burstDelay;
        private readonly ConfigEntry<float> _burstRadius;
        private readonly ConfigEntry<float> _burstShare;

        public Ingwaz() : base("Ingwaz")
        {
            _range = Cfg("Range", 30f, "Maximum distance from the caster to the planted seed.");
            _delay = Cfg("Delay", 2.5f, "Seconds between planting and the blast.");
            _radius = Cfg("Radius", 5f, "Blast radius in metres.");
            _damage = Cfg("Damage", 50f, "Blast damage per foe, before skill/class scaling.");
            _fireFraction = Cfg("Fire Fraction", 0.3f, "Share of the blast damage dealt as fire (the rest is blunt).");
            _push = Cfg("Knockback", 60f, "Blast push force, before skill/class scaling.");
            _burstDelay = Cfg("Burst Delay", 1.5f, "Seconds before the burst seed bursts.");
            _burstRadius = Cfg("Burst Radius", 3f, "Burst blast radius in metres.");
            _burstShare = Cfg("Burst Damage Share", 0.35f, "Burst blast damage as a share of the item's power.");
        }

        public override bool Cast(SpellContext ctx)
        {
            var p = ctx.Caster;
            var point = ctx.AimPoint;
            // Distance is measured in 3D from the caster to the aim point. Beyond the range the
            // cast fails with a message and no seed is planted.
            if (Vector3.Distance(p.transform.position, point) > _range.Value)
            {
                SpellMessages.Tell(p, "$runic_msg_tyr_toofar");
                return false;
            }
            var power = SpellScaling.SpellPower(ctx);
            // Damage and push both scale linearly with power. With power 1.5 the seed deals 50 ×
            // 1.5 = 75 damage with 60 × 1.5 = 90 push.
            Plant(p, point, _delay.Value, _radius.Value, _damage.Value * power, _push.Value * power, false);
            SpellRunes.CastGlyph(p, RuneId, 1f, point - p.transform.position);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null) return;
            // The seed is planted at the struck target's position if there is one, otherwise at
            // the burst point.
            var point = ctx.Target != null ? ctx.Target.transform.position : ctx.Point;
            var dmg = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A non-positive burst amount plants nothing and skips the proc effect too.
            if (dmg <= 0f) return;
            Plant(ctx.Owner, point, _burstDelay.Value, _burstRadius.Value, dmg,
                _push.Value * 0.5f * SpellScaling.BurstScale(ctx), true);
            SpellRunes.Proc(ctx, RuneId, null);
        }

        /// <summary>
        /// Plant a seed, then ripen it into an explosion of fire and blunt damage
        /// with knockback and rune bursts.
        /// </summary>
        private void Plant(Character owner, Vector3 point, float delay, float radius, float damage, float push, bool small)
        {
            // Planting: ground rupture at the spot, inscribed with the seed's rune,
            // then sparks while it ripens.
            SpellFx.PlayTinted(point, CalneVio.Core.Aett.Tyr,
                "fx_gdking_rootspawn", "vfx_greydwarf_root_destroyed", "vfx_HitSparks");
            // Small seeds from the burst skip the floating glyph and the radius ring.
            if (!small)
            {
                SpellRunes.Glyph(point + Vector3.up * 1.0f, RuneId, 1.1f);
                SpellRunes.Ring(point, RuneId, radius);
            }
            // The delay is floored at 0.1 s. Without a plugin instance only the planting effects
            // play and no blast follows.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Ripen(owner, point, Mathf.Max(0.1f, delay), radius, damage, push, small));
        }

        private IEnumerator Ripen(Character owner, Vector3 point, float delay, float radius, float damage, float push, bool small)
        {
            float t = 0f;
            // nextPulse starts at 1 and rises by one after each pulse, so sparks fire near each
            // whole second before the blast. With a 2.5 s delay they fire at 1 and 2; with 1.5 s,
            // only at 1.
            float nextPulse = 1f;
            while (t < delay)
            {
                yield return null;
                t += Time.deltaTime;
                if (t >= nextPulse && t < delay)
                {
                    nextPulse++;
                    SpellFx.Play(point, "vfx_HitSparks", "fx_bloodweapon_hit");
                }
            }
            // If the owner is gone or there is no scene when the timer ends, the blast is dropped.
            if (owner == null || ZNetScene.instance == null) yield break;

            // The burst: fire and force.
            SpellFx.Play(point, "fx_dynamite_explosion", "fx_fireball_staff_explosion", "fx_redlightning_burst");
            SpellFx.Play(point, "sfx_bombdynamite_explosion", "sfx_imp_fireball_explode");
            // Small seeds use a fixed rune size of 1. Full seeds use radius × 0.4 clamped to
            // 1.2–2.2, so radius 5 gives 2.0 and radius 10 gives 2.2.
            SpellRunes.Burst(point + Vector3.up * 0.6f, RuneId, small ? 1f : Mathf.Clamp(radius * 0.4f, 1.2f, 2.2f));
            // The fraction is clamped to 0–1 so the total damage is preserved. With the defaults,
            // 50 damage at 0.3 becomes 15 fire and 35 blunt.
            var fire = Mathf.Clamp01(_fireFraction.Value);
            var dmg = new HitData.DamageTypes { m_blunt = damage * (1f - fire), m_fire = damage * fire };
            // Each foe is pushed along the line from the blast centre to that foe.
            foreach (var foe in SpellTargets.FoesInRange(owner, point, radius, 0))
                SpellHits.Deal(owner, foe, CalneVio.Core.Aett.Tyr, dmg, push,
                    foe.transform.position - point);
        }
    }
}
