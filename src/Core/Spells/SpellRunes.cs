using UnityEngine;
using CalneVio.Core.Vfx;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// The rune legibility layer over the spell effects: glyphs, bursts, rings and auras drawn through
    /// <see cref="RuneFx"/>, so a seer sees which rune a cast drew.
    /// </summary>
    public static class SpellRunes
    {
        /// <summary>Scale of a proc burst; also how far ahead of the caster a cast glyph is drawn.</summary>
        public const float ProcScale = 0.6f;

        /// <summary>A glyph in front of <paramref name="caster"/> along <paramref name="facing"/> (or the caster's own forward), raised to chest height.</summary>
        public static void CastGlyph(Character caster, string runeId, float scale = 1f,
            Vector3 facing = default(Vector3))
        {
            if (caster == null) return;
            facing.y = 0f;
            // A facing shorter than 0.1 falls back to the caster's forward. It is flattened again
            // afterwards, because that forward can tilt.
            if (facing.sqrMagnitude < 0.01f) facing = caster.transform.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;   // always finite
            // The glyph sits 0.6 m ahead of the centre point and 0.8 m above it.
            Vector3 at = caster.GetCenterPoint() + facing * ProcScale + Vector3.up * 0.8f;
            RuneFx.Play(RuneFxKind.Glyph, at, runeId, scale, null, 4f);
        }

        /// <summary>The proc as a still glyph at a point.</summary>
        public static void Glyph(Vector3 pos, string runeId, float scale = 1f)
        {
            RuneFx.Play(RuneFxKind.Glyph, pos, runeId, scale, null, 4f);
        }

        /// <summary>The proc as a soft burst at <paramref name="pos"/>.</summary>
        public static void Burst(Vector3 pos, string runeId, float scale = 1f)
        {
            RuneFx.Play(RuneFxKind.Burst, pos, runeId, scale, null, 4f);
        }

        /// <summary>A soft disc on the ground out to <paramref name="radius"/>, so the area a ground spell lands on is readable.</summary>
        public static void Ring(Vector3 ground, string runeId, float radius)
        {
            // The radius is clamped to 0.5–6; for example, 10 draws at 6.
            RuneFx.Play(RuneFxKind.Ring, ground, runeId, Mathf.Clamp(radius, 0.5f, 6f), null, 4f);
        }

        /// <summary>A rune aura following <paramref name="who"/> for the whole of a buff.</summary>
        public static void Aura(Character who, string runeId, float seconds, float scale = 1f)
        {
            if (who == null) return;
            // The aura lasts at least half a second, whatever seconds is passed.
            RuneFx.Play(RuneFxKind.Aura, who.transform.position, runeId, scale, who, Mathf.Max(0.5f, seconds));
        }

        /// <summary>How big a torso aura should be on this character, so one catches the eye on a hare and is not lost on a troll.</summary>
        public static float AuraScaleFor(Character who)
        {
            // The aura scale is radius / 0.5, clamped to 0.8–2.2. A radius of 0.5 gives 1, 0.3
            // gives 0.8, and 1.5 gives 2.2.
            return who == null ? 1f : Mathf.Clamp(who.GetRadius() / 0.5f, 0.8f, 2.2f);
        }

        /// <summary>
        /// A proc burst for a <see cref="BurstContext"/>, positioned at <paramref name="at"/>, else the context's point,
        /// its target or its owner. Safe with a null or position-less context: it draws nothing rather than throwing.
        /// </summary>
        public static void Proc(BurstContext ctx, string runeId, Character at = null)
        {
            if (ctx == null) return;
            Vector3 pos;
            // A point within 0.1 of the world origin is treated as unset and falls through to the
            // target, then to the owner.
            if (at != null) pos = at.GetCenterPoint();
            else if (ctx.Point.sqrMagnitude > 0.01f) pos = ctx.Point;
            else if (ctx.Target != null) pos = ctx.Target.GetCenterPoint();
            else if (ctx.Owner != null) pos = ctx.Owner.GetCenterPoint();
            else return;  // nothing to draw at
            RuneFx.Play(RuneFxKind.Burst, pos, runeId, ProcScale, null, 4f);
        }
    }
}
