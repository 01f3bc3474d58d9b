using UnityEngine;
using CalneVio.Core.Authority;
using CalneVio.Core.Vfx;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Building and delivering the damage a cast does: a <see cref="HitData"/> on the caster's authority,
    /// then <c>Damage(hit)</c> on the target.
    /// </summary>
    public static class SpellHits
    {
        /// <summary>
        /// The stagger multiplier a forced stagger or a staggering knockback carries, high enough that the hit
        /// staggers its target whatever damage it deals.
        /// </summary>
        public const float ForcedStagger = 100f;

        /// <summary>
        /// Build the <see cref="HitData"/> for a cast of <paramref name="aett"/>. Block and dodge are both
        /// cleared, so the target cannot negate the hit that way.
        /// </summary>
        public static HitData Make(Character attacker, Character target, Aett aett,
            Vector3 dir, HitData.DamageTypes damage = default(HitData.DamageTypes), float push = 0f)
        {
            // Damage and push default to nothing. A negative push is raised to 0.
            var hit = new HitData
            {
                m_damage = damage,
                m_pushForce = Mathf.Max(0f, push),
                m_skill = AettSkills.For(aett)
            };
            // A player attacker lands a player hit; anything else an enemy hit.
            hit.m_hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            // Both flags are cleared, so neither a block nor a dodge can negate a spell hit.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_point = target != null ? target.GetCenterPoint() : Vector3.zero;

            // The direction is flattened, so push and hit direction stay horizontal.
            dir.y = 0f;
            // A direction shorter than 0.01 counts as none, and the attacker-to-target line is
            // used instead.
            if (dir.sqrMagnitude < 0.0001f && attacker != null && target != null)
            {
                dir = target.transform.position - attacker.transform.position;
                dir.y = 0f;
            }
            if (dir.sqrMagnitude < 0.0001f) dir = target != null ? -target.transform.forward : Vector3.forward;   // finite, so the hit direction is never NaN
            hit.m_dir = dir.normalized;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// The single place a cast pushes damage at a character. Every path that hurts something goes through
        /// here so the caster/target/hostility gate is not re-spelled, and an attacker-less or self-cast hit
        /// cannot leak through because <see cref="SpellTargets.IsLiveFoe"/> rejects it first. Returns whether
        /// damage was dealt.
        /// </summary>
        public static bool Send(Character attacker, Character target, HitData hit)
        {
            // This single gate covers every damaging path. When it refuses, the target is never
            // touched.
            if (hit == null || !SpellTargets.IsLiveFoe(attacker, target)) return false;
            target.Damage(hit);
            return true;
        }

        /// <summary>Build a hit for <paramref name="aett"/> per <see cref="Aett"/>'s damage mapping plus optional push, and <see cref="Send"/> it.</summary>
        public static bool Deal(Character attacker, Character target, Aett aett, HitData.DamageTypes damage, float push = 0f, Vector3 dir = default(Vector3))
        {
            return Send(attacker, target, Make(attacker, target, aett, dir, damage, push));
        }

        /// <summary>
        /// Stagger <paramref name="target"/> with a no-damage hit directed away from <paramref name="from"/>,
        /// carrying <see cref="ForcedStagger"/>.
        /// </summary>
        public static bool Stagger(Character attacker, Character target, Aett aett, Vector3 from)
        {
            if (target == null) return false;
            // The direction runs from `from` to the target, so the stagger points away from
            // `from`.
            var hit = Make(attacker, target, aett, target.transform.position - from, default(HitData.DamageTypes), 0f);
            hit.m_staggerMultiplier = ForcedStagger;
            return Send(attacker, target, hit);
        }

        /// <summary>
        /// A pure knockback: a no-damage hit whose only effect is <paramref name="push"/> along <paramref name="dir"/>.
        /// Nothing is sent for a non-positive push. With <paramref name="stagger"/> set the hit also carries
        /// <see cref="ForcedStagger"/>.
        /// </summary>
        public static bool Knockback(Character attacker, Character target, Aett aett, Vector3 dir, float push, bool stagger = false)
        {
            // A zero or negative push sends nothing at all, so the target's Damage is never
            // called.
            if (target == null || push <= 0f) return false;
            var hit = Make(attacker, target, aett, dir, default(HitData.DamageTypes), push);
            if (stagger) hit.m_staggerMultiplier = ForcedStagger;
            return Send(attacker, target, hit);
        }
    }
}
