/*
 * Calls down a delayed fire-and-spirit pillar at a ground point, then burns that spot with fire
 * every second. Cast clamps the aim point to range and moves it with SpellTargets.GroundPoint. It
 * then fixes the damage from spell power and a Wastes daytime multiplier, draws the warning mark
 * and starts the Pillar coroutine on Plugin.Instance. Pillar waits, hits each foe in the ring
 * once, then ticks fire damage each second using the values captured at cast. Burst is a separate
 * single-target fire hit on the burst target.
 */
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// The marquee clear: a pillar of godfire called down where you point, burning a ring on the ground,
    /// and a few seconds later nothing that was in the ring is still in it.
    ///
    /// The burning ground deals its damage every second, so a foe that enters the ring after the pillar still burns.
    ///
    /// The Wastes' day flare is a soft dependency, read through WastesCompat: present and it is day there, the pillar is
    /// stronger; absent or night, nothing changes.
    /// </summary>
    public sealed class SunforgeBrand : TyrSpell
    {
        /// <summary>
        /// This colour tints every tinted effect the spell plays: the mark, the pillar, the ground
        /// flames and the burst hit.
        /// </summary>
        private static readonly Color Sun = new Color(1f, 0.72f, 0.22f);

        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _delay;
        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _fire;
        private readonly ConfigEntry<float> _spirit;
        private readonly ConfigEntry<float> _push;
        private readonly ConfigEntry<float> _groundSeconds;
        private readonly ConfigEntry<float> _groundShare;
        private readonly ConfigEntry<float> _dayBonus;
        private readonly ConfigEntry<float> _burstShare;

        public SunforgeBrand() : base("SunforgeBrand")
        {
            _range = Cfg("Max Range", 35f, "Farthest point the pillar can be called down, in metres.");
            _delay = Cfg("Delay", 1f, "Seconds between marking the ground and the pillar.");
            _radius = Cfg("Radius", 4f, "Radius of the pillar and of the burning ground, in metres.");
            _fire = Cfg("Fire Damage", 55f, "Fire damage per foe in the pillar, before skill/class scaling.");
            _spirit = Cfg("Spirit Damage", 35f, "Spirit damage per foe in the pillar, before skill/class scaling.");
            _push = Cfg("Knockback", 20f, "Push force of the pillar.");
            _groundSeconds = Cfg("Burning Ground Seconds", 6f, "Seconds the ground burns after the pillar.");
            _groundShare = Cfg("Burning Ground Share", 0.12f, "Fire damage per second to foes on the burning ground, as a share of the pillar's fire damage.");
            _dayBonus = Cfg("Wastes Day Bonus", 0.5f, "Extra damage by day in The Wastes (0.5 = +50%). Does nothing anywhere else, or without The Wastes.");
            _burstShare = Cfg("Burst Fire Share", 0.3f, "Burst fire damage as a share of the item's power.");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            // The coroutine needs Plugin.Instance as its host. Without it Cast returns false
            // before any effect is played.
            if (caster == null || Plugin.Instance == null) return false;

            Vector3 aimFrom = caster.GetEyePoint();
            Vector3 point = ctx.AimPoint;
            float maxRange = Mathf.Max(2f, _range.Value);
            // Only the distance to the point is checked. When it is too far, the point is rebuilt
            // along AimDirection from the eye. Example: with a 35 m range, a point 50 m away is
            // moved to 35 m out.
            if ((point - aimFrom).sqrMagnitude > maxRange * maxRange)
                point = aimFrom + ctx.AimDirection.normalized * maxRange;
            point = SpellTargets.GroundPoint(point, 1.5f, 60f);

            float radius = Mathf.Max(1f, _radius.Value);
            float power = SpellScaling.SpellPower(ctx);
            // Negative bonuses count as 0. The default of 0.5 gives a 1.5 multiplier, and outside
            // a Wastes day it is 1.
            float day = WastesCompat.IsWastesDay(point) ? 1f + Mathf.Max(0f, _dayBonus.Value) : 1f;
            // Example: fire 55, power 1.2 and day 1.5 give 55 × 1.2 × 1.5 = 99.
            float fire = Mathf.Max(0f, _fire.Value) * power * day;
            float spirit = Mathf.Max(0f, _spirit.Value) * power * day;

            // The mark first, so the warning is where the pillar lands.
            SpellRunes.Glyph(point + Vector3.up * 1.2f, RuneId, 1.2f);
            SpellRunes.Ring(point, RuneId, radius);
            SpellFx.PlayTinted(point, Quaternion.identity, Sun, 2f, 0.8f,
                "fx_guardstone_activate", "vfx_GodExplosion");
            SpellRunes.CastGlyph(caster, RuneId, 1f, point - caster.transform.position);

            // The delay is floored at 0.1 s. Fire and spirit are passed as numbers, so the pillar
            // uses the power from the moment of the cast.
            Plugin.Instance.StartCoroutine(Pillar(caster, point, radius, Mathf.Max(0.1f, _delay.Value), fire, spirit));
            return true;
        }

        /// <summary>
        /// This runs after Cast has returned. After every wait it stops if the caster is gone or
        /// ZNetScene.instance is null.
        /// </summary>
        private IEnumerator Pillar(Character caster, Vector3 point, float radius, float delay, float fire, float spirit)
        {
            yield return new WaitForSeconds(delay);
            if (caster == null || ZNetScene.instance == null) yield break;

            // Bigger on the pillar than anything else in the aett.
            SpellFx.PlayTinted(point, Quaternion.identity, Sun, 5f, 0.85f,
                "vfx_GodExplosion", "fx_fireball_staff_explosion", "fx_redlightning_burst");
            SpellFx.Play(point, Quaternion.identity, "fx_fireball_staff_explosion", "fx_dynamite_explosion");
            SpellFx.Play(point, Quaternion.identity, "sfx_staff_lightning_fire", "sfx_imp_fireball_explode");
            SpellRunes.Burst(point + Vector3.up * 0.8f, RuneId, 2f);

            var pillar = new HitData.DamageTypes { m_fire = fire, m_spirit = spirit };
            // The query is padded by 2 m, then filtered by horizontal distance against radius plus
            // body radius. Example: radius 4 and body radius 1 hit a foe whose centre is 4.8 m
            // away and skip one at 5.2 m.
            foreach (var target in SpellTargets.FoesInRange(caster, point, radius + 2f))
            {
                var gap = target.transform.position - point;
                // Height is removed, so foes above or below the point still count. The flattened
                // gap is also the push direction.
                gap.y = 0f;
                if (gap.magnitude > radius + target.GetRadius()) continue;
                SpellHits.Deal(caster, target, Aett.Tyr, pillar, _push.Value, gap);
            }

            // The ground: tick by tick, so a foe walking in late still gets it.
            float seconds = Mathf.Max(0f, _groundSeconds.Value);
            // The tick is a share of the already scaled fire. Example: 99 × 0.12 = 11.88 per
            // second.
            float tickDamage = fire * Mathf.Max(0f, _groundShare.Value);
            // The first tick comes one second after the pillar. Example: 6 seconds gives 6 ticks,
            // 5.5 gives 5, and 0 gives none.
            for (float elapsed = 1f; elapsed <= seconds; elapsed += 1f)
            {
                yield return new WaitForSeconds(1f);
                if (caster == null || ZNetScene.instance == null) yield break;

                var spot = Random.insideUnitCircle * radius * 0.8f;
                SpellFx.PlayTinted(point + new Vector3(spot.x, 0f, spot.y), SpellFx.RandomYaw(), Sun, 3f, 0.7f,
                    "fx_fenring_flames", "vfx_FireballHit", "vfx_Burning");
                // The ring is redrawn only at even elapsed seconds: 2, 4 and 6.
                if (elapsed % 2f < 1f) SpellRunes.Ring(point, RuneId, radius);
                // With zero tick damage, the flames and rings still play for the full duration.
                if (tickDamage <= 0f) continue;

                foreach (var target in SpellTargets.FoesInRange(caster, point, radius + 2f))
                {
                    var gap = target.transform.position - point;
                    gap.y = 0f;
                    if (gap.magnitude > radius + target.GetRadius()) continue;
                    // Ticks push with zero force, so only the pillar knocks foes back.
                    SpellHits.Deal(caster, target, Aett.Tyr, new HitData.DamageTypes { m_fire = tickDamage }, 0f, gap);
                }
            }
        }

        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;

            float fire = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (fire <= 0f) return;

            Vector3 point = target.GetCenterPoint();
            // If the hit was not dealt, Burst returns before any effect or proc.
            if (!SpellHits.Deal(ctx.Owner, target, Aett.Tyr, new HitData.DamageTypes { m_fire = fire }, 0f,
                point - ctx.Owner.transform.position)) return;

            SpellFx.PlayTinted(point, Quaternion.identity, Sun, 3f, 0.8f, "vfx_FireballHit", "fx_fireball_staff_explosion");
            SpellRunes.Proc(ctx, RuneId, target);
        }
    }
}
