/*
 * Defines three Freyr spells (Raidho, Thurisaz, Uruz) and the status effect that drives Uruz's
 * charge. Each spell creates its config entries in Bind, and its later stages read them, so Bind
 * has to run first. ItemStage registers status effects by name, and SceneStage attaches effects to
 * one of them. Cast runs the spell from a SpellContext and returns whether it took effect, while
 * Burst applies a smaller proc for the owner from a BurstContext. Raidho spreads a scaled status
 * effect over allies. Thurisaz spawns a lightning prefab but deals its character damage itself,
 * ring by ring. Uruz adds UruzChargeEffect, which steers the caster each tick and knocks each foe
 * it reaches once.
 */
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    // Raidho: group speed and stamina relief, and a brief burst of speed for the owner.
    internal sealed class RaidhoSpell : FreyrSpellBase
    {
        /// <summary>
        /// Hashed in Cast to find the status effect that ItemStage registers under the same name,
        /// so both names must stay in step.
        /// </summary>
        public const string EffectName = "Runic_SE_Raidho";
        public const string BurstEffectName = "Runic_SE_RaidhoBurst";
        public override string RuneId { get { return "Raidho"; } }

        /// <summary>
        /// Kept from ItemStage so SceneStage can add start effects. It stays null if ItemStage has
        /// not run, which SceneStage checks for.
        /// </summary>
        private ScaledStats _se;
        private ConfigEntry<float> _radius, _duration, _speed, _runDrain, _jumpStamina,
            _burstSpeed, _burstDuration;

        protected override void Bind()
        {
            _radius = Cfg("Radius", 15f,
                "Players within this many metres receive Swift Road (Paladin set: x1.5).");
            _duration = Cfg("Duration", 45f, "Seconds Swift Road lasts.");
            _speed = Cfg("Move Speed Bonus", .12f,
                "Movement speed bonus, 0.12 = +12%, before skill and Mage scaling (capped at +150%).");
            _runDrain = Cfg("Run Stamina Drain", -.3f,
                "Change to running stamina drain, -0.3 = 30% less, before scaling (capped at -95%).");
            _jumpStamina = Cfg("Jump Stamina", -.2f,
                "Change to jump stamina cost, -0.2 = 20% less, before scaling.");
            _burstSpeed = Cfg("Burst Move Speed Bonus", .1f,
                "Burst speed bonus, scaled by aett skill (not by item damage).");
            _burstDuration = Cfg("Burst Duration", 5f, "Seconds the burst's speed lasts.");

            RunicWords.Add(Tok + "_se", "Swift Road");
            RunicWords.Add(Tok + "_se_tip", "Raidho speeds the road: faster feet, lighter breath.");
            RunicWords.Add(Tok + "_burst_se", "Swift Step");
            RunicWords.Add(Tok + "_burst_se_tip", "A brief burst of speed.");
        }

        public override void ItemStage()
        {
            // The callback reads config values when it runs. m_ttl is floored at 1 s, so a zero or
            // negative Duration still gives a one-second effect. The group effect caps magnitude
            // at 3 and the burst effect at 4.
            _se = SpellEffects.Ensure(EffectName, (ScaledStats se) =>
            {
                se.m_name = Tok + "_se";
                se.m_tooltip = Tok + "_se_tip";
                se.m_ttl = Mathf.Max(1f, _duration.Value);
                se.BaseSpeed = _speed.Value;
                se.BaseRunStaminaDrain = _runDrain.Value;
                se.BaseJumpStamina = _jumpStamina.Value;
                se.MaxMagnitude = 3f;
                SpellEffects.BorrowIcon(se, "MeadHasty", "MeadStaminaMedium", "Feathers");
            });
            SpellEffects.Ensure(BurstEffectName, (ScaledStats b) =>
            {
                b.m_name = Tok + "_burst_se";
                b.m_tooltip = Tok + "_burst_se_tip";
                b.m_ttl = Mathf.Max(1f, _burstDuration.Value);
                b.BaseSpeed = _burstSpeed.Value;
                b.MaxMagnitude = 4f;
                SpellEffects.BorrowIcon(b, "MeadHasty", "MeadStaminaMedium", "Feathers");
            });
        }

        /// <summary>
        /// Only the group effect gets networked start effects; the burst effect is left without
        /// them.
        /// </summary>
        public override void SceneStage()
        {
            if (_se != null)
                _se.m_startEffects = SpellEffects.NetworkedEffects("vfx_Potion_stamina_medium");
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            if (caster == null) return false;

            // Power, hash and scaled radius are worked out once, and every ally in range receives
            // the same values.
            float power = SpellScaling.SpellPower(ctx);
            int hash = SpellEffects.Hash(EffectName);
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            // Uses the same 1 s floor as m_ttl in ItemStage, so the rune aura lasts exactly as
            // long as the effect. For example, a Duration of 0.5 gives 1 s for both.
            float duration = Mathf.Max(1f, _duration.Value);

            // Allies, caster included.
            foreach (var p in SpellTargets.AlliesInRange(caster,
                caster.transform.position, radius, includeCaster: true))
            {
                SpellStatus.ApplyBaseDuration(p, hash, power, true);
                SpellRunes.Aura(p, RuneId, duration, 1f);
            }
            SpellRunes.CastGlyph(caster, RuneId, .8f, ctx.AimDirection);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            SpellFx.Play(caster.transform.position, Quaternion.identity,
                "fx_DvergerMage_Support_start", "vfx_offering");
            return true;
        }

        /// <summary>
        /// Affects only the owner, and its strength comes from SpellScaling.BurstScale rather than
        /// SpellPower.
        /// </summary>
        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null) return;
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstEffectName),
                SpellScaling.BurstScale(ctx), true);
            SpellRunes.Proc(ctx, RuneId);
        }
    }

    // Thurisaz: a lightning strike where the caster aims.
    internal sealed class ThurisazSpell : FreyrSpellBase
    {
        public override string RuneId { get { return "Thurisaz"; } }

        private const string StrikePrefab = "lightningAOE";
        private const float StrikeLifetime = 8f;
        private const float FallbackRadius = 4f;
        private ConfigEntry<float> _damage, _range, _push;
        private ConfigEntry<bool> _hitStructures;
        private ConfigEntry<float> _burstShare;
        /// <summary>
        /// Makes sure the missing-prefab warning is logged once per spell instance, while the
        /// caster is still told on every failed cast.
        /// </summary>
        private bool _missingWarned;

        protected override void Bind()
        {
            _damage = Cfg("Lightning Damage", 40f,
                "Lightning damage at the centre of the strike, before skill and Mage scaling.");
            _range = Cfg("Max Range", 40f,
                "Farthest point the strike can land, in metres.");
            _push = Cfg("Push Force", 15f, "Knockback of the strike.");
            _hitStructures = Cfg("Hits Structures", false,
                "When off, the strike only hits characters (no damage to buildings or trees).");
            _burstShare = Cfg("Burst Share", .25f,
                "Burst lightning damage as a share of the inscribed item's power.");

            RunicWords.Add(Tok + "_nostrike", "The thunder will not answer here.");
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            // Without a ZNetScene the cast fails before any prefab lookup or spawn.
            if (caster == null || ZNetScene.instance == null) return false;

            if (SpellFx.FindPrefab(StrikePrefab) == null)
            {
                if (!_missingWarned)
                    Plugin.Log.LogWarning("Runic: '" + StrikePrefab
                        + "' not found; Thurisaz cannot strike this session.");
                _missingWarned = true;
                SpellMessages.Tell(caster, Tok + "_nostrike");
                return false;
            }

            Vector3 eye = caster.GetEyePoint();
            Vector3 point = ctx.AimPoint;   // where the aim ray meets the world
            // The range is floored at 2 m. An aim point beyond it is pulled back along the aim
            // direction. For example, with a range of 40 a point 60 m from the eye becomes eye +
            // direction × 40, which is then snapped to the ground.
            float max = Mathf.Max(2f, _range.Value);
            if ((point - eye).sqrMagnitude > max * max)
                point = eye + ctx.AimDirection.normalized * max;
            point = SpellTargets.GroundPoint(point);

            var obj = SpellFx.Spawn(point, SpellFx.RandomYaw(), StrikeLifetime, 1f, StrikePrefab);
            SpellRunes.CastGlyph(caster, RuneId, .8f, ctx.AimDirection);
            SpellRunes.Burst(point + Vector3.up * .5f, RuneId, 1.2f);

            // The strike's own areas set its rings; without any, a fallback circle.
            float total = Mathf.Max(0f, _damage.Value) * SpellScaling.SpellPower(ctx);
            var bounds = new System.Collections.Generic.List<Ring>();
            // A failed spawn gives an empty array, which leads to the fallback circle. Each area's
            // radius is floored at 0.5 m and its delay at 0.
            var aoes = obj != null ? obj.GetComponentsInChildren<Aoe>(true) : new Aoe[0];
            foreach (var a in aoes)
            {
                bounds.Add(new Ring {
                    Radius = Mathf.Max(.5f, a.m_radius),
                    Delay = Mathf.Max(0f, a.m_activationDelay) });
            }
            if (bounds.Count == 0)
            {
                if (obj != null)
                    Plugin.Log.LogWarning("Runic: '" + StrikePrefab + "' has no Aoe children on this game version; Thurisaz strikes a "
                        + FallbackRadius + " m circle.");
                bounds.Add(new Ring { Radius = FallbackRadius, Delay = 0f });
            }
            // The total is split evenly across rings. For example, 40 damage with two areas gives
            // 20 per ring, and a foe standing inside both rings takes 40.
            float share = total / bounds.Count;
            // Runs before any ring strikes, so the prefab's own areas cannot also hit characters
            // on top of StrikeRing.
            DisarmOrStructureOnly(aoes, caster, share);
            // A delay of 0.01 s or less counts as instant. Delayed rings capture the strike point
            // and share at cast time.
            foreach (var ring in bounds)
            {
                // Delayed rings wait for their own delay; without a plugin host the
                // ring plays at once.
                if (ring.Delay <= .01f || Plugin.Instance == null)
                    StrikeRing(caster, point, ring.Radius, share);
                else
                    Plugin.Instance.StartCoroutine(StrikeLater(caster, point, ring, share));
            }
            return true;
        }

        /// <summary>
        /// When structures are off, each area is destroyed immediately, so the prefab deals no
        /// damage of its own. When they are on, each area is set to deal the ring share as
        /// lightning with no push, unblockable and undodgeable, and to hit neither its owner nor
        /// characters.
        /// </summary>
        private void DisarmOrStructureOnly(Aoe[] aoes, Character caster, float share)
        {
            bool structures = _hitStructures.Value;
            foreach (var a in aoes)
            {
                if (a == null) continue;
                if (!structures) { UnityEngine.Object.DestroyImmediate(a); continue; }

                // Structures only: the area deals the lightning to structures, characters
                // are hit by StrikeRing.
                var hit = new HitData {
                    m_pushForce = 0f, m_dodgeable = false, m_blockable = false,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = Skills.SkillType.None };
                hit.m_damage.m_lightning = share;
                a.m_useAttackSettings = true;
                a.Setup(caster, Vector3.zero, -1f, hit, null, null);
                a.m_hitOwner = false;
                a.m_hitCharacters = false;
            }
        }

        // One ring of the strike: an area's radius and activation delay.
        private struct Ring { public float Radius; public float Delay; }

        /// <summary>
        /// Runs on the plugin host. If the caster is destroyed during the wait, the ring is
        /// skipped.
        /// </summary>
        private IEnumerator StrikeLater(Character caster, Vector3 point, Ring ring, float share)
        {
            yield return new WaitForSeconds(ring.Delay);
            if (caster != null) StrikeRing(caster, point, ring.Radius, share);
        }

        /// <summary>
        /// Foes are gathered from a radius 2 m wider than the ring, then kept only if their
        /// horizontal distance is within the ring radius plus their own radius. For example, with a
        /// ring radius of 4 and a foe radius of 0.5, a foe at 4.3 m is hit and one at 4.6 m is not.
        /// </summary>
        private void StrikeRing(Character caster, Vector3 point, float radius, float share)
        {
            if (share <= 0f) return;
            var types = new HitData.DamageTypes { m_lightning = share };
            // Each foe inside the ring gets a blockable lightning hit.
            foreach (var ch in SpellTargets.FoesInRange(caster, point, radius + 2f))
            {
                // Zeroing the height means a foe standing above or below the strike point still
                // counts by ground distance.
                Vector3 d = ch.transform.position - point; d.y = 0f;
                if (d.magnitude > radius + ch.GetRadius()) continue;
                var hit = SpellHits.Make(caster, ch, Aett.Freyr, d, types, _push.Value);
                hit.m_blockable = true;
                SpellHits.Send(caster, ch, hit);
            }
        }

        /// <summary>
        /// Strikes a single target chosen by BurstTarget. The amount comes from BurstAmount with
        /// the configured share, and nothing happens when it is zero or less. The hit direction
        /// points from the owner to the target's centre.
        /// </summary>
        public override void Burst(BurstContext ctx)
        {
            Character tgt = SpellTargets.BurstTarget(ctx, 5f);
            if (tgt == null || ctx.Owner == null) return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (amount <= 0f) return;

            Vector3 point = tgt.GetCenterPoint();
            SpellHits.Deal(ctx.Owner, tgt, Aett.Freyr,
                new HitData.DamageTypes { m_lightning = amount }, 5f,
                point - ctx.Owner.transform.position);
            SpellFx.Play(point, Quaternion.identity, "fx_chainlightning_hit", "fx_lightningweapon_hit", "fx_lightningstaffprojectile_hit");
            SpellRunes.Proc(ctx, RuneId, tgt);
        }
    }

    // Uruz: the caster charges forward along the aim and knocks back the foes the
    // charge runs through.
    internal sealed class UruzSpell : FreyrSpellBase
    {
        public const string ChargeEffectName = "Runic_SE_UruzCharge";
        public override string RuneId { get { return "Uruz"; } }

        private ConfigEntry<float> _speed, _duration, _push, _damage, _hitRadius, _burstPush;

        protected override void Bind()
        {
            _speed = Cfg("Charge Speed", 16f, "Charge speed in metres per second (a run is about 7).");
            _duration = Cfg("Charge Duration", .6f, "Seconds the charge lasts.");
            _push = Cfg("Knockback Force", 70f,
                "Push given to each foe the charge runs through, before skill and Mage scaling.");
            _damage = Cfg("Impact Damage", 15f,
                "Blunt damage to each foe the charge runs through, before skill and Mage scaling.");
            _hitRadius = Cfg("Hit Radius", 1.6f,
                "How close (metres) a foe must be to the charging caster to be hit.");
            _burstPush = Cfg("Burst Knockback Force", 40f,
                "Push of the burst, scaled by aett skill (not by item damage).");

            RunicWords.Add(Tok + "_cant", "No room to charge.");
        }

        public override void ItemStage()
        {
            // The charge effect has no name or tooltip text. Its lifetime is clamped between 0.1
            // and 3 s, so a Charge Duration of 5 still lasts 3 s.
            SpellEffects.Ensure(ChargeEffectName, (UruzChargeEffect se) =>
            {
                se.m_name = "";
                se.m_tooltip = "";
                se.m_ttl = Mathf.Clamp(_duration.Value, .1f, 3f);
                se.MaxDuration = 3f;
            });
        }

        // A charge needs footing: not dead, attached, on a ship, teleporting, swimming,
        // airborne or encumbered.
        private static bool CanCharge(Player caster)
        {
            return !caster.IsDead()
                && !caster.IsAttached() && !caster.IsAttachedToShip()
                && caster.GetStandingOnShip() == null && !caster.IsTeleporting()
                && !caster.IsSwimming() && caster.IsOnGround() && !caster.IsEncumbered();
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            // If ItemStage has not registered the charge effect, the cast fails.
            if (caster == null || SpellEffects.Get(ChargeEffectName) == null) return false;
            if (!CanCharge(caster))
            {
                SpellMessages.Tell(caster, Tok + "_cant");
                return false;
            }

            // The aim is flattened to the ground plane. If it was nearly vertical (squared length
            // under 0.01), the caster's facing is used instead, which is flattened and normalised
            // as well.
            Vector3 dir = ctx.AimDirection; dir.y = 0f;
            if (dir.sqrMagnitude < .01f) dir = caster.transform.forward;
            dir.y = 0f; dir.Normalize();

            var seman = caster.GetSEMan();
            int hash = SpellEffects.Hash(ChargeEffectName);
            // Any charge already running is removed first, so the charge starts over from the
            // effect that Begin configures below.
            seman.RemoveStatusEffect(hash, true);
            // The cast fails if the added effect is missing or is not an UruzChargeEffect.
            var se = seman.AddStatusEffect(hash, true, 0, 0f, -1) as UruzChargeEffect;
            if (se == null) return false;

            float power = SpellScaling.SpellPower(ctx);
            // Speed is floored at 1, hit radius at 0.5 and damage at 0, and power scales both push
            // and damage. The current height is recorded for the fall-damage rule.
            se.Begin(dir, Mathf.Max(1f, _speed.Value), Mathf.Max(.5f, _hitRadius.Value),
                _push.Value * power, Mathf.Max(0f, _damage.Value) * power,
                caster.transform.position.y);

            // The launch uses the raw speed setting plus 2 upward. The tick velocity, by contrast,
            // uses the floored speed that Begin received.
            caster.ForceJump(dir * _speed.Value + Vector3.up * 2f, false);

            SpellFx.Play(caster.transform.position, Quaternion.LookRotation(dir),
                "vfx_lox_groundslam", "fx_eikthyr_stomp");
            SpellFx.Play(caster.transform.position, Quaternion.identity,
                "sfx_lox_shout", "sfx_lox_attack_stomp");
            SpellRunes.CastGlyph(caster, RuneId, .8f, dir);
            // The aura outlasts the charge by 0.3 s.
            SpellRunes.Aura(caster, RuneId, se.m_ttl + .3f, 1.2f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character tgt = SpellTargets.BurstTarget(ctx, 5f);
            if (tgt == null || ctx.Owner == null) return;

            // The push is floored at 0 and scaled by BurstScale. If the target stands on the
            // owner's position, the owner's facing is used as the direction. When the hit is not
            // sent, no effects play.
            float push = Mathf.Max(0f, _burstPush.Value) * SpellScaling.BurstScale(ctx);
            Vector3 dir = tgt.transform.position - ctx.Owner.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < .001f) dir = ctx.Owner.transform.forward;
            if (!Knock(ctx.Owner, tgt, dir.normalized, push, 0f)) return;

            SpellFx.Play(tgt.transform.position, Quaternion.identity, "vfx_HitSparks");
            SpellRunes.Proc(ctx, RuneId, tgt);
        }

        /// <summary>
        /// Shared by the burst and by the charge ticks. The return value is SpellHits.Send's
        /// result, which callers use to decide whether to play hit effects.
        /// </summary>
        internal static bool Knock(Character attacker, Character target, Vector3 dir, float push, float blunt)
        {
            // A dodgeable blunt hit carrying the push.
            var hit = SpellHits.Make(attacker, target, Aett.Freyr,
                dir, new HitData.DamageTypes { m_blunt = blunt }, push);
            hit.m_dodgeable = true;
            return SpellHits.Send(attacker, target, hit);
        }

    }

    // The charge: each tick the walk velocity is set along the charge line, keeping the
    // vertical speed but capping it at 4.
    public class UruzChargeEffect : ScaledStats
    {
        /// <summary>
        /// Set by Begin. Until Begin runs, _speed is 0, so every override below does nothing beyond
        /// its base call.
        /// </summary>
        private Vector3 _dir;
        private float _speed, _radius, _push, _damage, _startY;
        /// <summary>
        /// Foes already struck during this charge. Begin resets it, so each foe is knocked at most
        /// once per charge.
        /// </summary>
        private System.Collections.Generic.HashSet<Character> _hit;

        public void Begin(Vector3 dir, float speed, float radius, float push, float damage, float startY)
        {
            _dir = dir; _speed = speed; _radius = radius; _push = push; _damage = damage;
            _startY = startY;
            _hit = new System.Collections.Generic.HashSet<Character>();
        }

        public override void ModifyWalkVelocity(ref Vector3 vel)
        {
            base.ModifyWalkVelocity(ref vel);
            if (_speed <= 0f) return;
            // Upward speed is capped at 4 so the launch cannot carry the caster too high, while
            // falling speed is kept as it is.
            float lift = vel.y;
            vel = _dir * _speed;
            vel.y = Mathf.Min(lift, 4f);
        }

        // During the charge a fall from below the start height deals nothing for the
        // first 4 m and at most 100 at 20 m.
        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            base.ModifyFallDamage(baseDamage, ref damage);
            if (m_character == null || _speed <= 0f) return;
            float y = m_character.transform.position.y;
            // The drop is measured from the lower of the highest air altitude and the start
            // height. For example, a drop of 12 m caps damage at (8 / 16) × 100 = 50, a 3 m drop
            // caps it at 0, and any drop of 20 m or more caps it at 100. Damage is only ever
            // lowered.
            float peak = Mathf.Min(m_character.m_maxAirAltitude, _startY);
            float drop = peak - y;   // metres to forgive
            float cap = drop > 4f ? Mathf.Clamp01((drop - 4f) / 16f) * 100f : 0f;
            if (cap < damage) damage = cap;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_speed <= 0f || m_character == null || _hit == null) return;

            // The hit centre sits 0.6 m ahead of the caster.
            Vector3 center = m_character.transform.position + _dir * .6f;
            float r2 = _radius * _radius;
            foreach (var ch in SpellTargets.FoesInRange(m_character, center, _radius + 3f))
            {
                if (_hit.Contains(ch)) continue;
                // Halving the vertical offset lets foes above or below the caster be reached from
                // farther away than foes to the side. The test compares against r² plus the foe's
                // radius squared: with r = 1.6 and a foe radius of 0.5, the reach is about 1.68 m.
                Vector3 d = ch.transform.position - center; d.y *= .5f;
                if (d.sqrMagnitude > r2 + ch.GetRadius() * ch.GetRadius()) continue;
                // The foe is recorded before the hit is sent, so a hit that fails to send is not
                // retried later in the charge.
                _hit.Add(ch);
                Vector3 fromSelf = ch.transform.position - m_character.transform.position; fromSelf.y = 0f;
                // Blends the charge line (weight 0.7) with the direction outward from the caster
                // (weight 0.5), so foes off to one side are thrown forward and away. A foe dead
                // ahead is pushed straight along the charge.
                Vector3 knockDir = (_dir * .7f + fromSelf.normalized * .5f).normalized;
                if (UruzSpell.Knock(m_character, ch, knockDir, _push, _damage))
                {
                    SpellFx.Play(ch.GetCenterPoint(), Quaternion.identity, "vfx_HitSparks");
                    SpellRunes.Burst(ch.GetCenterPoint(), "Uruz", .8f);
                }
            }
        }
    }
}
