using System;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// The bolt strikes where you are looking, and it pays in full exposure: a foe that is Wet takes double
    /// lightning and a short, meaningful stun.
    ///
    /// The bonus is computed on the foe's own machine, because that is where its Wet is actually known. The base hit is dealt
    /// by the caster; the foe works out whether it is Wet and applies the bonus, stun included, on its own side.
    /// </summary>
    public sealed class StormSurge : TyrSpell
    {
        public const string ShockName = "Runic_SE_StormShock";

        private const string StrikePrefab = "lightningAOE";

        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _damage;
        private readonly ConfigEntry<float> _wetMultiplier;
        private readonly ConfigEntry<float> _stun;
        private readonly ConfigEntry<float> _push;
        private readonly ConfigEntry<float> _burstShare;
        private readonly ConfigEntry<float> _burstWetMultiplier;
        private readonly ConfigEntry<float> _maxBonus;

        public StormSurge() : base("StormSurge")
        {
            _range = Cfg("Max Range", 35f, "Farthest foe the bolt can strike, in metres.");
            _damage = Cfg("Lightning Damage", 46f, "Lightning damage of the bolt, before skill/class scaling.");
            _wetMultiplier = Cfg("Wet Damage Multiplier", 2f, "Total damage multiplier against a Wet foe (2 = double). The bonus lands on the foe's own machine, where its Wet is known.");
            _stun = Cfg("Wet Stun Seconds", 2f, "Seconds a Wet foe is stunned (rooted and staggered), before skill/class scaling. Bosses are never stunned.");
            _push = Cfg("Push Force", 10f, "Knockback of the bolt.");
            _burstShare = Cfg("Burst Share", 0.25f, "Burst lightning damage as a share of the item's power.");
            _burstWetMultiplier = Cfg("Burst Wet Damage Multiplier", 1.6f, "Burst damage multiplier against a Wet foe.");
            _maxBonus = Cfg("Max Wet Bonus Damage", 400f, "Most bonus damage a Wet foe takes from one bolt. Also the cap every machine applies to a bonus received over the network.");
        }

        internal override void BuildEffects()
        {
            SpellEffects.Ensure<SE_StormShock>(ShockName, se =>
            {
                se.m_name = "$runic_se_stormsurge"; se.m_tooltip = "$runic_se_stormsurge_tip";
                se.m_ttl = 0.5f;
                // The stun ceiling is 2.5 x the base stun: 2 s gives a 5 s maximum, leaving room
                // for skill scaling.
                se.MaxStunSeconds = Mathf.Max(0.5f, _stun.Value) * 2.5f;
                se.MaxBonus = Mathf.Max(1f, _maxBonus.Value);
                SpellEffects.BorrowIcon(se, "Lightning", "Wet", "Frost");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            Character target = ctx.AimTarget;
            // When the aim isn't on a live foe, the nearest foe within 4 m of the aim point is
            // struck instead.
            if (!SpellTargets.IsLiveFoe(caster, target))
                target = SpellTargets.NearestFoe(caster, ctx.AimPoint, 4f);

            // Squared distances, so a 35 m range compares against 1225.
            if (target == null || (target.transform.position - caster.transform.position).sqrMagnitude > _range.Value * _range.Value)
            {
                SpellMessages.Tell(caster, "$runic_msg_tyr_notarget");
                return false;
            }

            float power = SpellScaling.SpellPower(ctx);
            float damage = Mathf.Max(0f, _damage.Value) * power;

            Vector3 impact = target.GetCenterPoint();
            // The multiplier is floored at 1, so the Wet bonus is never negative. The stun scales
            // with the same power as the damage.
            Strike(caster, target, damage, Mathf.Max(1f, _wetMultiplier.Value),
                Mathf.Max(0f, _stun.Value) * power, _push.Value);

            // The blast is visual only: its own Aoe is removed.
            var fx = SpellFx.Spawn(target.transform.position, SpellFx.RandomYaw(), 8f, 1f, StrikePrefab);
            // The prefab is only for looks; its Aoe components, inactive ones included, are
            // destroyed so it deals no damage of its own.
            if (fx != null) foreach (var aoe in fx.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(aoe);
            SpellFx.Play(impact, Quaternion.identity, "fx_lightningweapon_hit", "fx_lightningstaffprojectile_hit");
            SpellFx.Play(caster.GetEyePoint(), Quaternion.identity, "sfx_staff_lightning_fire", "sfx_StaffLightning_fire");
            SpellRunes.CastGlyph(caster, RuneId, 0.8f, ctx.AimDirection);
            SpellRunes.Burst(impact, RuneId, 1f);
            return true;
        }

        /// <summary>
        /// One lightning hit, usable by both the cast and the burst. Returns false if the blow was not dealt.
        /// </summary>
        private bool Strike(Character attacker, Character target, float damage, float wetMultiplier, float stunSeconds, float push)
        {
            Vector3 dir = target.transform.position - attacker.transform.position;
            // No bonus and no stun unless the base hit landed.
            if (!SpellHits.Deal(attacker, target, Aett.Tyr, new HitData.DamageTypes { m_lightning = damage }, push, dir))
                return false;

            // Only the extra share is the bonus: 69 damage at x2 gives 69 bonus, capped at Max Wet
            // Bonus Damage.
            float bonus = Mathf.Min(damage * Mathf.Max(0f, wetMultiplier - 1f), Mathf.Max(1f, _maxBonus.Value));
            if (bonus > 0f || stunSeconds > 0f)
                SpellStatus.Apply(target, SpellEffects.Hash(ShockName), stunSeconds, Mathf.Max(0.01f, bonus));
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;

            float damage = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (damage <= 0f) return;

            // Stun seconds are 0 here, so a burst never stuns, only adds the Wet bonus.
            if (!Strike(ctx.Owner, target, damage, Mathf.Max(1f, _burstWetMultiplier.Value), 0f, 3f)) return;

            SpellFx.Play(target.GetCenterPoint(), Quaternion.identity, "fx_lightningweapon_hit", "fx_chainlightning_hit");
            SpellRunes.Proc(ctx, RuneId, target);
        }
    }

    /// <summary>
    /// The Wet bonus and the stun, decided on the foe's own machine. The networked value is checked against the local Wet on
    /// arrival and clamped to its owner's ceiling.
    /// </summary>
    public class SE_StormShock : StatusEffect
    {
        /// <summary>
        /// Both defaults are overwritten by StormSurge.BuildEffects.
        /// </summary>
        public float MaxBonus = 400f;
        public float MaxStunSeconds = 5f;

        private bool _stunned;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Reset on every application, so a later non-Wet application can't leave the foe
            // rooted from an earlier one.
            _stunned = false;
            m_ttl = 0.3f; // gone by the time any re-application could stack it

            if (m_character == null || m_character.IsDead()) return;
            SEMan man = m_character.GetSEMan();
            // Not Wet here means no bonus and no stun, whatever the caster sent.
            if (man == null || !man.HaveStatusEffect(SEMan.s_statusEffectWet)) return;

            // The received magnitude is capped by this machine's MaxBonus.
            float bonus = SpellStatus.MagnitudeOf(skillLevel, MaxBonus);
            var hit = new HitData
            {
                m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Undefined,
                m_blockable = false, m_dodgeable = false
            };
            hit.m_damage.m_lightning = bonus;
            // Unblockable and undodgeable, with no attacker on the hit.
            m_character.Damage(hit);
            SpellFx.Play(m_character.GetCenterPoint(), Quaternion.identity, "fx_redlightning_burst", "fx_lightningweapon_hit");

            // A zero stun length from the sender means no stun.
            float stun = itemLevel > 0 ? SpellStatus.DurationOf(itemLevel, 0f, MaxStunSeconds) : 0f;
            // Bosses still take the bonus damage; they are only spared the stun.
            if (stun > 0f && !m_character.IsBoss() && !m_character.IsDead())
            {
                // Rooted through ModifySpeed for the stun's duration, and staggered once.
                _stunned = true;
                // Extending the ttl to the stun length is what keeps ModifySpeed zeroing speed for
                // the full stun.
                m_ttl = stun;
                m_character.Stagger(Vector3.zero);
            }
        }

        // Holds the foe still while stunned.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (_stunned) speed = 0f;
        }
    }
}
