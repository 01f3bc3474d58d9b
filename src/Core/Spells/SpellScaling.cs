using UnityEngine;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Cast power, item power and build scaling as one formula for every spell.
    /// </summary>
    public static class SpellScaling
    {
        /// <summary>
        /// Spell power from a cast's <c>SkillFactor</c>: <c>1 + sf</c>, times the build's spell power
        /// (<c>ClassBonuses</c>). A null context is x1.
        /// </summary>
        public static float SpellPower(SpellContext ctx)
        {
            // SkillFactor is clamped to 0–1, so the base is 1–2. For example, a factor of 0.5 with
            // a build multiplier of 1.2 gives 1.8.
            return ctx == null ? 1f : (1f + Mathf.Clamp01(ctx.SkillFactor)) * ClassBonuses.SpellPowerMultiplier(ctx.Caster);
        }

        /// <summary>
        /// Burst scale from a context's <c>SkillFactor</c>: <c>1 + sf</c>; 1 for a null context.
        /// </summary>
        public static float BurstScale(BurstContext ctx)
        {
            return ctx == null ? 1f : 1f + Mathf.Clamp01(ctx.SkillFactor);
        }

        /// <summary>
        /// <see cref="BurstContext.ItemPower"/> times <paramref name="share"/>, scaled by <see cref="BurstScale"/>.
        /// Zero for a null context.
        /// </summary>
        public static float BurstAmount(BurstContext ctx, float share)
        {
            // Negative power or share counts as 0. For example, power 40, share 0.25 and skill
            // factor 0.5 give 40 × 0.25 × 1.5 = 15.
            return ctx == null ? 0f : Mathf.Max(0f, ctx.ItemPower) * Mathf.Max(0f, share) * BurstScale(ctx);
        }

        /// <summary>
        /// Scale an ally-targeted cast radius by the caster's build, mirroring spell power.
        /// </summary>
        public static float AllyRadius(Humanoid caster, float radius)
        {
            // A negative radius becomes 0 before the build multiplier is applied.
            return Mathf.Max(0f, radius) * ClassBonuses.AllyRadiusMultiplier(caster);
        }
    }
}
