/*
 * Sweeps a horizontal cone from the caster along the flattened aim. Each foe the cone query
 * returns is sent a blunt hit that carries the wet status and pushes it away from the caster, and
 * splash effects play along the aim line. Burst sends a single wet blunt hit to the struck target,
 * but only if it passes the live-foe check.
 */
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// ᛚ — Laguz, water. Sweeps a cone of blunt force and spray that soaks the
    /// foes it hits. The burst strikes and soaks the struck foe.
    /// </summary>
    public sealed class Laguz : TyrSpell
    {
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _halfAngle;
        private readonly ConfigEntry<float> _damage;
        private readonly ConfigEntry<float> _push;
        private readonly ConfigEntry<float> _burstShare;
        private readonly ConfigEntry<float> _burstPush;

        public Laguz() : base("Laguz")
        {
            _range = Cfg("Range", 9f, "Length of the wave cone in metres.");
            _halfAngle = Cfg("Cone Half Angle", 50f, "Half-width of the cone in degrees.");
            _damage = Cfg("Damage", 18f, "Blunt damage per foe, before skill/class scaling.");
            _push = Cfg("Knockback", 90f, "Push force per foe, before skill/class scaling.");
            _burstShare = Cfg("Burst Damage Share", 0.1f, "Burst blunt damage as a share of the item's power.");
            _burstPush = Cfg("Burst Knockback", 30f, "Burst push force, before skill/class scaling.");
        }

        public override bool Cast(SpellContext ctx)
        {
            var p = ctx.Caster;
            var origin = p.transform.position;
            var dir = ctx.AimDirection;
            dir.y = 0f;
            // Same fallback as other aimed spells: an aim that flattens to near zero is replaced
            // by the caster's facing.
            if (dir.sqrMagnitude < 0.001f) dir = p.transform.forward;
            dir.Normalize();

            var power = SpellScaling.SpellPower(ctx);
            var range = _range.Value;
            // The half angle is clamped to 5–180 degrees. At 180 the cone covers every direction.
            foreach (var foe in SpellTargets.FoesInCone(p, origin, dir, range,
                         Mathf.Clamp(_halfAngle.Value, 5f, 180f), 1.5f))
            {
                // Foes at or beyond range + 1 m are skipped even when the cone query returned
                // them. With the default 9 m range, the cutoff is 10 m.
                if (Vector3.Distance(foe.transform.position, origin) >= range + 1f) continue;
                var away = foe.transform.position - origin;
                away.y = 0f;
                var dmg = new HitData.DamageTypes { m_blunt = _damage.Value * power };
                // The push runs horizontally from the caster to the foe. A foe standing on the
                // caster's spot, with sqrMagnitude of 0.0001 or less, is pushed along the aim
                // instead, so the direction is never zero.
                var hit = SpellHits.Make(p, foe, CalneVio.Core.Aett.Tyr, away.sqrMagnitude > 0.0001f ? away : dir, dmg, _push.Value * power);
                // Setting the wet status hash on the hit makes the hit apply the soak.
                hit.m_statusEffectHash = SEMan.s_statusEffectWet;
                SpellHits.Send(p, foe, hit);
            }

            // The water travels: splash rows along the sweep, then the cast settles.
            var rot = Quaternion.LookRotation(dir);
            // Splash rows are spaced 3 m apart starting at 2 m. For the default 9 m range they
            // land at 2, 5 and 8 m. A range below 2 produces no rows.
            for (float d = 2f; d <= range; d += 3f)
            {
                SpellFx.Play(origin + dir * d, rot, "fx_WaterImpact_Big", "vfx_WaterImpact_VikingShip", "vfx_MeadSplash");
                SpellRunes.Burst(origin + dir * d + Vector3.up * 0.5f, RuneId, 0.7f);
            }
            SpellRunes.CastGlyph(p, RuneId, 1f, dir);
            SpellFx.Play(origin, rot, "sfx_land_water");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            var foe = ctx.Target;
            if (!SpellTargets.IsLiveFoe(ctx.Owner, foe)) return;
            var dmg = new HitData.DamageTypes { m_blunt = SpellScaling.BurstAmount(ctx, _burstShare.Value) };
            // The burst hit uses a zero direction vector instead of an aimed one.
            var hit = SpellHits.Make(ctx.Owner, foe, CalneVio.Core.Aett.Tyr, Vector3.zero, dmg,
                _burstPush.Value * SpellScaling.BurstScale(ctx));
            hit.m_statusEffectHash = SEMan.s_statusEffectWet;
            SpellHits.Send(ctx.Owner, foe, hit);
            SpellFx.Play(foe.transform.position, "vfx_MeadSplash", "fx_WaterImpact_Big");
            SpellRunes.Proc(ctx, RuneId, null);
        }
    }
}
