/*
 * Cast chooses a first foe and builds the whole chain of targets at once. It uses the foe under
 * your aim if that is a live foe, and otherwise the nearest foe within 4 m of the aim point. It
 * refuses if that foe is beyond Max Range. It then keeps adding the nearest not-yet-chained foe
 * within Jump Range of the last link. A coroutine started on the plugin instance walks that fixed
 * list. It strikes each foe still alive, shrinks the damage by the falloff after every link, and
 * waits Jump Delay between links. Burst reuses the same nearest-unstruck search to arc once to a
 * second foe.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>Chain Lightning (Kenaz): a bolt from you to the foe under your aim, then leaping to
    /// the nearest unstruck foe within reach of each, each jump a little weaker.</summary>
    internal sealed class ChainLightningSpell : FreyrSpellBase
    {
        public override string RuneId { get { return "ChainLightning"; } }

        private ConfigEntry<float> _range, _jumpRange, _damage, _falloff, _push, _delay, _burstShare, _burstArcRange;
        private ConfigEntry<int> _jumps;

        protected override void Bind()
        {
            _range = Cfg("Max Range", 35f, "Farthest foe the first bolt can strike, in metres.");
            _jumps = Cfg("Extra Jumps", 3, "How many MORE foes the bolt jumps to after the first.");
            _jumpRange = Cfg("Jump Range", 9f, "Farthest a bolt jumps from one foe to the next, in metres.");
            _damage = Cfg("Lightning Damage", 42f, "Lightning damage of the first strike, before skill and Mage scaling.");
            _falloff = Cfg("Jump Falloff", 0.7f, "Each jump deals this share of the previous strike (0.7 = 30% weaker each jump).");
            _push = Cfg("Push Force", 8f, "Knockback of each strike.");
            _delay = Cfg("Jump Delay", 0.12f, "Seconds between one strike and the next jump.");
            _burstShare = Cfg("Burst Share", 0.25f, "Burst lightning damage as a share of the inscribed item's power.");
            _burstArcRange = Cfg("Burst Arc Range", 8f, "How far the burst's arc reaches for a second foe, in metres.");
            RunicWords.Add(Tok + "_notarget", "No foe for the lightning to find.");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || Plugin.Instance == null) return false;

            // The range is floored at 2 m, so a zero or negative setting cannot make every target
            // fail the distance check.
            float range = Mathf.Max(2f, _range.Value);
            Character first = ctx.AimTarget;
            if (!SpellTargets.IsLiveFoe(caster, first)) first = SpellTargets.NearestFoe(caster, ctx.AimPoint, 4f);
            // The check compares squared distances between the caster's and the foe's transform
            // positions, which avoids a square root. Either a missing foe or one out of range
            // gives the same message and no cast.
            if (first == null || (first.transform.position - caster.transform.position).sqrMagnitude > range * range)
            {
                SpellMessages.Tell(caster, Tok + "_notarget");
                return false;
            }

            var chain = new List<Character> { first };
            // Extra Jumps is clamped to 0..8, so a chain holds at most nine foes. At 0 only the
            // first foe is struck.
            int jumps = Mathf.Clamp(_jumps.Value, 0, 8);
            float jumpRange = Mathf.Max(1f, _jumpRange.Value);
            for (int i = 0; i < jumps; i++)
            {
                // Each search starts from the newest link and passes the chain itself as the
                // exclusion list, so no foe appears twice. The loop stops early when no foe is
                // near enough. The list is fixed here, so foes that arrive during the strikes are
                // never added.
                Character next = NearestUnstruck(caster, chain[chain.Count - 1].transform.position, jumpRange, chain);
                if (next == null) break;
                chain.Add(next);
            }

            SpellFx.Play(caster.GetEyePoint(), Quaternion.identity, "sfx_staff_lightning_fire", "sfx_StaffLightning_fire");
            SpellRunes.CastGlyph(caster, RuneId, 0.7f, ctx.AimDirection);
            // Spell power is applied once at cast time. With the defaults of 42 damage, 3 jumps
            // and a 0.7 falloff, the links take 42, 29.4, 20.58 and about 14.41, each times the
            // spell power.
            Plugin.Instance.StartCoroutine(Strike(caster, chain, Mathf.Max(0f, _damage.Value) * SpellScaling.SpellPower(ctx)));
            return true;
        }

        private IEnumerator Strike(Player caster, List<Character> chain, float firstDamage)
        {
            // The falloff is clamped to 0.05..1, so later links never hit harder than earlier
            // ones.
            float falloff = Mathf.Clamp(_falloff.Value, 0.05f, 1f);
            float damage = firstDamage;
            Vector3 from = caster != null ? caster.GetEyePoint() : Vector3.zero;
            for (int i = 0; i < chain.Count; i++)
            {
                Character foe = chain[i];
                // This is re-checked at every link, because the coroutine resumes after delays in
                // which the caster or the scene can be gone.
                if (caster == null || ZNetScene.instance == null) yield break;
                if (foe != null && !foe.IsDead())
                {
                    Vector3 at = foe.GetCenterPoint();
                    // The spread effect is drawn only from the second link on, at the midpoint
                    // between the previous struck point and this foe.
                    if (i > 0) SpellFx.Play((from + at) * 0.5f, Quaternion.identity, "fx_chainlightning_spread", "fx_chainlightning_spread_red");

                    // The push direction runs from the previous struck point, or the caster's eye
                    // for the first link, to this foe.
                    SpellHits.Deal(caster, foe, Aett.Freyr,
                        new HitData.DamageTypes { m_lightning = damage }, _push.Value, at - from);
                    SpellFx.Play(at, Quaternion.identity, "fx_chainlightning_hit", "fx_lightningweapon_hit", "fx_lightningstaffprojectile_hit");
                    SpellRunes.Burst(at, RuneId, 0.6f);
                    from = at;
                }
                // The falloff is applied even when a foe was dead or missing and was skipped. That
                // link's share of damage is lost, and `from` stays at the last foe actually
                // struck.
                damage *= falloff;
                // There is no wait after the final link, so the coroutine ends right after the
                // last strike.
                if (i < chain.Count - 1) yield return new WaitForSeconds(Mathf.Max(0.02f, _delay.Value));
            }
        }

        /// <summary>Nearest foe to this point that has not already been struck this cast.</summary>
        private static Character NearestUnstruck(Character caster, Vector3 from, float range, List<Character> done)
        {
            Character best = null;
            float bestSqr = float.MaxValue;
            // This is a linear scan. `done.Contains` is a list lookup, which is cheap for chains
            // of at most nine. On equal distances the first foe found wins, and the result is null
            // when nothing qualifies.
            foreach (Character foe in SpellTargets.FoesInRange(caster, from, range))
            {
                if (done.Contains(foe)) continue;
                float sqr = (foe.transform.position - from).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = foe; }
            }
            return best;
        }

        /// <summary>Burst: strikes one foe, then arcs to the nearest other foe for less damage.
        /// Never a full chain.</summary>
        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;

            float damage = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (damage <= 0f) return;

            Vector3 at = target.GetCenterPoint();
            SpellHits.Deal(ctx.Owner, target, Aett.Freyr,
                new HitData.DamageTypes { m_lightning = damage }, 3f, at - ctx.Owner.transform.position);
            SpellFx.Play(at, Quaternion.identity, "fx_chainlightning_hit", "fx_lightningweapon_hit");

            // The burst target is the only exclusion, so the arc can only reach a different foe.
            Character next = NearestUnstruck(ctx.Owner, at, Mathf.Max(1f, _burstArcRange.Value), new List<Character> { target });
            if (next != null)
            {
                Vector3 nextAt = next.GetCenterPoint();
                // The arc deals a fixed 60% of the burst damage. Its push points from the first
                // foe toward the second.
                SpellHits.Deal(ctx.Owner, next, Aett.Freyr,
                    new HitData.DamageTypes { m_lightning = damage * 0.6f }, 3f, nextAt - at);
                SpellFx.Play((at + nextAt) * 0.5f, Quaternion.identity, "fx_chainlightning_spread", "fx_chainlightning_spread_red");
                SpellFx.Play(nextAt, Quaternion.identity, "fx_chainlightning_hit", "fx_lightningweapon_hit");
            }
            // The proc fires whether or not the arc found a second foe.
            SpellRunes.Proc(ctx, RuneId, target);
        }
    }
}
