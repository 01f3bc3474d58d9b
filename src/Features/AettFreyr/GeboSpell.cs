/*
 * Gebo moves health from the caster to another player. Cast uses the aimed player if they are a
 * wounded ally within range. Otherwise it picks the in-range ally with the lowest health fraction.
 * It then takes a share of the caster's current health, trimmed so the caster keeps the configured
 * floor, and sets the caster's health directly. The recipient is healed by that amount times the
 * multiplier and spell power. Burst costs no health: it heals the nearest wounded ally, or the
 * owner when it comes from armor and no such ally is near.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>Gebo: a voluntary, alliance-gated health gift — lose some of your
    /// own current health, your ally gains it times an efficiency. Refuses to drop the caster
    /// below a floor.</summary>
    internal sealed class GeboSpell : FreyrSpellBase
    {
        public override string RuneId { get { return "Gebo"; } }

        private ConfigEntry<float> _range, _costFraction, _minHealthLeft, _efficiency, _burstRange, _burstShare;

        protected override void Bind()
        {
            _range = Cfg("Range", 25f, "Farthest ally the gift can reach, in metres (Paladin set: x1.5).");
            _costFraction = Cfg("Health Given", 0.3f, "Share of your CURRENT health you give away.");
            _minHealthLeft = Cfg("Minimum Health Kept", 15f, "You never drop below this much health; the gift fails if it would.");
            _efficiency = Cfg("Gift Multiplier", 1.5f, "The ally receives the health you gave x this, before skill and Mage scaling.");
            _burstRange = Cfg("Burst Range", 15f, "Farthest ally the burst can heal, in metres.");
            _burstShare = Cfg("Burst Share", 0.2f, "Burst healing as a share of the inscribed item's power.");
            RunicWords.Add(Tok + "_noally", "No wounded ally to receive your gift.");
            RunicWords.Add(Tok + "_tooweak", "You have too little life to give.");
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || caster.IsDead()) return false;

            float range = SpellScaling.AllyRadius(caster, _range.Value);
            Player target = ctx.AimTarget as Player;
            // `IsWoundedAlly` is evaluated first and rejects null. That keeps the position access
            // after `||` from running on a null target.
            if (!IsWoundedAlly(caster, target) || (target.transform.position - caster.transform.position).sqrMagnitude > range * range)
                target = MostWoundedAlly(caster, caster.transform.position, range);
            if (target == null)
            {
                SpellMessages.Tell(caster, Tok + "_noally");
                return false;
            }

            float health = caster.GetHealth();
            // Worked case: at 100 health with the defaults, 30 is offered. 70 stays above the 15
            // floor, so all 30 is given.
            float given = health * Mathf.Clamp01(_costFraction.Value);
            float keep = Mathf.Max(1f, _minHealthLeft.Value);
            // If the cost would cross the floor, it is cut back to exactly the floor. At 20
            // health, 6 is offered and 14 would be left, so only 5 is given. If health is already
            // at or below the floor, the result is zero or negative and fails below.
            if (health - given < keep) given = health - keep;
            // A gift under 1 health is refused. For example, at 15.5 health only 0.5 could be
            // given.
            if (given < 1f)
            {
                SpellMessages.Tell(caster, Tok + "_tooweak");
                return false;
            }

            // Health is set directly rather than dealt as damage, and only after every refusal
            // check has passed.
            caster.SetHealth(health - given);
            // With the defaults, the 30 given becomes 45 times the spell power for the ally.
            target.Heal(given * Mathf.Max(0f, _efficiency.Value) * SpellScaling.SpellPower(ctx), true);
            SpellFx.Play(caster.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_start", "vfx_offering");
            SpellFx.Play(target.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
            SpellFx.Play(target.transform.position, Quaternion.identity, "sfx_dverger_heal_finish", "sfx_greydwarf_shaman_heal");
            Vector3 aim = target.transform.position - caster.transform.position;
            // If the ally stands on the caster's spot, the glyph faces the aim direction instead
            // of a near-zero vector.
            SpellRunes.CastGlyph(caster, RuneId, 0.8f, aim.sqrMagnitude > 0.01f ? aim : ctx.AimDirection);
            SpellRunes.Burst(caster.GetCenterPoint(), RuneId, 0.5f);
            SpellRunes.Burst(target.GetCenterPoint(), RuneId, 1f);
            return true;
        }

        /// <summary>Burst: the nearest wounded ally — or you, from armor, if no such ally is
        /// near.</summary>
        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null) return;

            float heal = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (heal <= 0f) return;

            // Burst ranks allies by distance, not by need, and the range is floored at 1 m.
            Player target = MostWoundedAlly(ctx.Owner, ctx.Owner.transform.position, Mathf.Max(1f, _burstRange.Value), nearestFirst: true);
            // The owner can only become the target through this armor fallback, because
            // IsWoundedAlly excludes the caster.
            if (target == null && ctx.FromArmor && ctx.Owner is Player self && !self.IsDead()) target = self;
            if (target == null) return;

            target.Heal(heal, true);
            SpellFx.Play(target.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
            SpellRunes.Proc(ctx, RuneId, target);
        }

        private static bool IsWoundedAlly(Character caster, Player p)
        {
            // The 0.5 margin keeps an ally who is only fractionally below max health from counting
            // as wounded. The caster is never counted.
            return p != null && p != caster && !p.IsDead() && p.GetHealth() < p.GetMaxHealth() - 0.5f;
        }

        /// <summary>The ally who needs it most — or, with nearestFirst, the one closest (burst).</summary>
        private static Player MostWoundedAlly(Character caster, Vector3 center, float range, bool nearestFirst = false)
        {
            Player best = null;
            float bestScore = float.MaxValue;
            foreach (Player p in SpellTargets.AlliesInRange(caster, center, range))
            {
                if (!IsWoundedAlly(caster, p)) continue;
                // A lower score wins in both modes. For need, 30/100 = 0.3 beats 80/200 = 0.4. The
                // Max(1) guards against a zero max health in the division.
                float score = nearestFirst
                    ? (p.transform.position - center).sqrMagnitude
                    : p.GetHealth() / Mathf.Max(1f, p.GetMaxHealth());
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }
    }
}
