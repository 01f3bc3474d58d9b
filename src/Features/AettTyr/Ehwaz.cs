/*
 * Launches the caster forward and upward along a flattened aim, then gives them a move speed
 * status scaled by spell power. The burst path gives the owner a second, separate speed status
 * scaled by burst scale. BuildEffects registers both status templates by name, and Cast and Burst
 * hash those same names to apply them. After a leap succeeds, a coroutine on the plugin instance
 * watches for touchdown so it can play a rune burst where the caster lands.
 */
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// ᛖ — Ehwaz, the Horse. A leap forward along the aim, followed by a move
    /// speed bonus. The burst grants a shorter speed bonus.
    /// </summary>
    public sealed class Ehwaz : TyrSpell
    {
        /// <summary>Self status: the leap's move speed buff.</summary>
        public const string StrideName = "Runic_SE_Ehwaz";

        /// <summary>Self status: the burst speed buff.</summary>
        public const string StrideBurstName = "Runic_SE_Ehwaz_Burst";

        /// <summary>
        /// Take-off speeds for the leap. In Cast, the forward speed is multiplied by the square
        /// root of power, while the upward speed is used unscaled.
        /// </summary>
        private readonly ConfigEntry<float> _forward;
        private readonly ConfigEntry<float> _up;
        private readonly ConfigEntry<float> _speed;
        private readonly ConfigEntry<float> _speedDuration;
        private readonly ConfigEntry<float> _burstSpeed;
        private readonly ConfigEntry<float> _burstDuration;

        public Ehwaz() : base("Ehwaz")
        {
            _forward = Cfg("Leap Forward Speed", 15f, "Horizontal take-off speed in m/s (scaled by the square root of skill/class power).");
            _up = Cfg("Leap Up Speed", 7f, "Vertical take-off speed in m/s. Keep the arc under ~4 m or landings deal fall damage.");
            _speed = Cfg("Stride Speed Bonus", 0.25f, "Move speed bonus after the leap, as a fraction, before skill/class scaling.");
            _speedDuration = Cfg("Stride Duration", 5f, "Seconds the speed bonus lasts after the leap.");
            _burstSpeed = Cfg("Burst Speed Bonus", 0.15f, "Burst move speed bonus as a fraction, before skill/class scaling.");
            _burstDuration = Cfg("Burst Duration", 3f, "Seconds the burst speed bonus lasts.");
        }

        internal override void BuildEffects()
        {
            // Both templates share Configure with BaseSpeed 1 and differ only in duration. The
            // bonus fraction itself is passed in each time SpellStatus.Apply is called in Cast and
            // Burst.
            SpellEffects.Ensure<ScaledStats>(StrideName, se => Configure(se, _speedDuration.Value));
            SpellEffects.Ensure<ScaledStats>(StrideBurstName, se => Configure(se, _burstDuration.Value));
        }

        private static void Configure(ScaledStats se, float seconds)
        {
            se.m_name = "$runic_se_ehwaz";
            se.m_tooltip = "$runic_se_ehwaz_tip";
            se.m_ttl = seconds;
            se.BaseDuration = seconds;
            se.BaseSpeed = 1f;
            SpellEffects.BorrowIcon(se, "GP_Eikthyr", "MeadHasty", "Wet");
        }

        public override bool Cast(SpellContext ctx)
        {
            var p = ctx.Caster;
            // The leap is refused if the caster is dead, attached, standing on a ship,
            // teleporting, swimming or off the ground. Returning false reports to the caller that
            // nothing was cast.
            if (p.IsDead() || p.IsAttached() || p.GetStandingOnShip() != null || p.IsTeleporting() || p.IsSwimming() || !p.IsOnGround())
            {
                SpellMessages.Tell(p, "$runic_msg_ehwaz_blocked");
                return false;
            }

            // The aim is flattened to the horizontal. Aiming straight up, (0,1,0), flattens to
            // (0,0,0) with sqrMagnitude 0, which is below 0.001, so the caster's facing is used
            // instead.
            var dir = ctx.AimDirection;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) dir = p.transform.forward;
            dir.Normalize();

            var power = SpellScaling.SpellPower(ctx);
            SpellFx.PlayTinted(p.transform.position, CalneVio.Core.Aett.Tyr, "vfx_odin_despawn", "fx_GP_Activation");
            SpellRunes.CastGlyph(p, RuneId, 1f, dir);
            SpellRunes.Burst(p.transform.position + Vector3.up * 0.3f, RuneId, 1f);
            // With power 4, the forward speed is 15 × √4 = 30 m/s and the upward speed stays 7
            // m/s. The stride bonus on the next line scales linearly, giving 0.25 × 4 = 1.0.
            p.ForceJump(dir * (_forward.Value * Mathf.Sqrt(power)) + Vector3.up * _up.Value, true);
            SpellStatus.Apply(p, SpellEffects.Hash(StrideName), _speedDuration.Value, _speed.Value * power, true);
            // Without a plugin instance the leap still succeeds and returns true; only the landing
            // burst is lost.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(WatchLanding(p));
            return true;
        }

        /// <summary>Brief rune burst on touchdown after the leap.</summary>
        private System.Collections.IEnumerator WatchLanding(Player p)
        {
            // Polls once per frame for up to 4 seconds. The player starts out grounded, so a
            // grounded frame only counts as a landing after at least one airborne frame has been
            // seen. If the player is still grounded after 0.6 s the watch ends with no burst.
            float t = 0f;
            bool airborne = false;
            while (t < 4f)
            {
                yield return null;
                t += Time.deltaTime;
                if (p == null || p.IsDead() || p.IsSwimming() || p.IsTeleporting()) yield break;
                if (!p.IsOnGround()) { airborne = true; continue; }
                if (airborne)
                {
                    SpellRunes.Burst(p.transform.position + Vector3.up * 0.3f, RuneId, 0.9f);
                    yield break;
                }
                if (t > 0.6f) yield break;
            }
        }

        public override void Burst(BurstContext ctx)
        {
            // A missing or dead owner gets no buff and no proc effect.
            if (ctx.Owner == null || ctx.Owner.IsDead()) return;
            SpellStatus.Apply(ctx.Owner, SpellEffects.Hash(StrideBurstName), _burstDuration.Value,
                _burstSpeed.Value * SpellScaling.BurstScale(ctx), true);
            SpellRunes.Proc(ctx, RuneId, null);
        }
    }
}
