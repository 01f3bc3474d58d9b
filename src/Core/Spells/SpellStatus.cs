using UnityEngine;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Spell-facing status-effect helpers over SpellKit.ApplyStatus.
    ///
    /// Duration travels as tenths of a second; 0 means infinite.
    /// </summary>
    public static class SpellStatus
    {
        // Durations in tenths of a second, capped at one hour.
        public const int MaxTenths = 36000;

        /// <summary>Timed effect. seconds &lt;= 0 is infinite (duration 0).</summary>
        public static void Apply(Character target, int hash, float seconds, float magnitude,
            bool resetTime = true)
        {
            if (target == null || hash == 0) return;
            SpellKit.ApplyStatus(target, hash, EncodeDuration(seconds),
                SanitiseMagnitude(magnitude), resetTime);
        }

        /// <summary>Effect without a duration of its own (duration 0).</summary>
        public static void ApplyBaseDuration(Character target, int hash, float magnitude = 1f,
            bool resetTime = true)
        {
            if (target == null || hash == 0) return;
            SpellKit.ApplyStatus(target, hash, 0, SanitiseMagnitude(magnitude), resetTime);
        }

        public static void Apply(Character target, StatusEffect effect, float seconds,
            float magnitude, bool resetTime = true)
        {
            if (effect != null) Apply(target, effect.NameHash(), seconds, magnitude, resetTime);
        }

        /// <summary>Seconds to tenths, clamped into 1..MaxTenths; non-positive is infinite.</summary>
        public static int EncodeDuration(float seconds)
        {
            // NaN fails every comparison, so it is checked by name; NaN, zero and negative seconds
            // all become 0, the infinite duration.
            if (float.IsNaN(seconds) || seconds <= 0f) return 0;
            // Positive input never becomes infinite: 0.01 s rounds to 0 and is raised to 1 tenth,
            // 2.34 s gives 23, and 5000 s gives the cap of 36000.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(seconds, 3600f) * 10f), 1, MaxTenths);
        }

        /// <summary>
        /// Item level -> seconds at 0.1 s resolution, falling back when the item carries none
        /// and capped at maxSeconds (or SpellCore.MaxDuration when none is given).
        /// </summary>
        public static float DurationOf(int itemLevel, float fallback, float maxSeconds = 0f)
        {
            float hardCap = maxSeconds > 0f ? maxSeconds : SpellCore.MaxDuration;
            // itemLevel is in tenths, so 125 gives 12.5 s and 1 gives 0.1 s. The fallback is
            // capped but has no lower bound.
            return itemLevel <= 0 ? Mathf.Min(fallback, hardCap) : Mathf.Clamp(itemLevel / 10f, 0.1f, hardCap);
        }

        /// <summary>Magnitude = the caster's applied skill level, clamped to the maximum.</summary>
        public static float MagnitudeOf(float skillLevel, float maxMagnitude = 0f)
        {
            float max = maxMagnitude > 0f ? maxMagnitude : SpellCore.MaxMagnitude;
            // Unusable or non-positive skill gives magnitude 1, or max when max is below 1.
            return float.IsNaN(skillLevel) || float.IsInfinity(skillLevel) || skillLevel <= 0f
                ? Mathf.Min(1f, max) : Mathf.Min(skillLevel, max);
        }

        private static float SanitiseMagnitude(float m)
        {
            // NaN, infinite and negative magnitudes become 0. Large finite values pass through
            // unchanged.
            return float.IsNaN(m) || float.IsInfinity(m) || m < 0f ? 0f : m;
        }
    }
}
