using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>Bramble Blight (Thurisaz): thorns roots a patch at the aim point; foes standing in
    /// it take poison and are held to a slower pace. A poison DoT that slows — a different offence
    /// from every Skadi spell, and a repositioning tool too (step out of the thorns).</summary>
    internal sealed class BrambleBlightSpell : FreyrSpellBase
    {
        /// <summary>
        /// The same name is registered in ItemStage and hashed in Patch, so both must keep using
        /// this constant.
        /// </summary>
        public const string SlowName = "Runic_SE_BrambleSlow";

        private static readonly Color Thorn = new Color(0.45f, 0.82f, 0.22f);

        public override string RuneId { get { return "BrambleBlight"; } }

        // How often the patch pulses damage onto those standing in it. The whole duration is split
        // into pulses this long and the configured totals are spread across them, so a foe that
        // stays for the full patch takes what you configured. One second is the readable cadence.
        private const float Tick = 1f;

        private ConfigEntry<float> _range, _radius, _duration, _poison, _slow, _burstShare;

        protected override void Bind()
        {
            _range = Cfg("Max Range", 30f, "Farthest point the patch can be planted, in metres.");
            _radius = Cfg("Radius", 3.5f, "Radius of the thorn patch in metres.");
            _duration = Cfg("Duration", 6f, "Seconds the patch lasts.");
            _poison = Cfg("Poison Damage", 60f, "Total poison damage a foe takes if it stays in the patch for its whole duration, "
                + "before skill and Mage scaling.");
            _slow = Cfg("Slow", 0.35f, "Movement slow inside the patch (0.35 = 35% slower), capped at 80%.");
            _burstShare = Cfg("Burst Poison Share", 0.25f, "Burst poison damage as a share of the inscribed item's power.");
            RunicWords.Add(Tok + "_notarget", "The thorns will not take root here.");
            RunicWords.Add(Tok + "_slow", "Bramble-Snared");
            RunicWords.Add(Tok + "_slow_tip", "Thorns tangle your feet.");
        }

        /// <summary>Item stage: the slow refreshed each tick while standing in the patch — a glance
        /// is not enough to be snared, same rule as Cold Snap.</summary>
        public override void ItemStage()
        {
            SpellEffects.Ensure<ScaledStats>(SlowName, se =>
            {
                // The slow lasts 2.5 s, longer than the 1 s pulse, so it never lapses between
                // pulses while a foe stays inside. It also lingers up to 2.5 s after the foe steps
                // out. Keep this in step with the 2.5f passed in Patch.
                float life = 2.5f;
                se.m_name = Tok + "_slow";
                se.m_tooltip = Tok + "_slow_tip";
                se.m_ttl = life;
                se.BaseDuration = life;
                se.MaxDuration = life;
                se.MaxMagnitude = 1f;
                // The slow is stored as a negative speed change. 0.35 gives -0.35, and 1.2 is
                // clamped to -0.8, so foes are never fully halted.
                se.BaseSpeed = -Mathf.Clamp(_slow.Value, 0f, 0.8f);
                SpellEffects.BorrowIcon(se, "Poison", "Slimed", "Frost");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || Plugin.Instance == null) return false;

            Vector3 eye = caster.GetEyePoint();
            Vector3 point = ctx.AimPoint;
            float maxRange = Mathf.Max(2f, _range.Value);
            // An aim point beyond range is pulled back along the aim ray to exactly maxRange.
            // Squared lengths avoid a square root.
            if ((point - eye).sqrMagnitude > maxRange * maxRange) point = eye + ctx.AimDirection.normalized * maxRange;
            point = SpellTargets.GroundPoint(point);

            float radius = Mathf.Max(1f, _radius.Value);
            // Duration 6 gives 6 pulses and 2.4 gives 2. Durations under 1 s still get one pulse,
            // because the duration is floored at 1 s.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1f, _duration.Value) / Tick));
            // Whole-patch totals spread evenly over the patch's life, with the slow carrying
            // itself between pulses.
            float perTick = Mathf.Max(0f, _poison.Value) * SpellScaling.SpellPower(ctx) / ticks;

            SpellFx.PlayTinted(point, SpellFx.RandomYaw(), Thorn, 4f, 0.8f,
                "fx_gdking_rootspawn", "vfx_greydwarf_root_destroyed");
            SpellFx.Play(point, Quaternion.identity, "sfx_staff_elder_root_swing", "sfx_weapons_nature_root");
            SpellRunes.CastGlyph(caster, RuneId, 0.8f, ctx.AimDirection);
            SpellRunes.Ring(point, RuneId, radius);
            Plugin.Instance.StartCoroutine(Patch(caster, point, radius, ticks, perTick));
            return true;
        }

        private IEnumerator Patch(Player caster, Vector3 point, float radius, int ticks, float poisonPerTick)
        {
            int hash = SpellEffects.Hash(SlowName);
            for (int i = 0; i < ticks; i++)
            {
                // The wait comes before the hit, so the first pulse lands 1 s after casting and
                // the last at `ticks` seconds.
                yield return new WaitForSeconds(Tick);
                // If the caster is gone or the scene is torn down, the patch ends early and its
                // remaining pulses are lost.
                if (caster == null || ZNetScene.instance == null) yield break;

                // Stems keep breaking up through the patch's life, scattered across it rather
                // than raining in one place.
                Vector2 off = Random.insideUnitCircle * radius * 0.8f;
                Vector3 spot = point + new Vector3(off.x, 0f, off.y);
                SpellFx.PlayTinted(spot, SpellFx.RandomYaw(), Thorn, 3f, 0.8f,
                    "fx_greenroots_projectile_hit", "fx_gdking_rootspawn");
                // Renew the ring every other pulse rather than every second the patch lasts.
                if (i % 2 == 1) SpellRunes.Ring(point, RuneId, radius);

                // The query is widened by 2 m, then narrowed below by horizontal distance plus the
                // foe's own radius. Large creatures whose edge is inside the patch still count.
                foreach (Character foe in SpellTargets.FoesInRange(caster, point, radius + 2f))
                {
                    Vector3 off2 = foe.transform.position - point;
                    off2.y = 0f;
                    if (off2.magnitude > radius + foe.GetRadius()) continue;

                    // With poison at zero, foes are still slowed but take no damage.
                    if (poisonPerTick > 0f)
                        SpellHits.Deal(caster, foe, Aett.Freyr, new HitData.DamageTypes { m_poison = poisonPerTick }, 0f, off2);
                    // Each pulse renews the slow, so standing in the patch is what holds it on.
                    SpellStatus.Apply(foe, hash, 2.5f, 1f);
                }
            }
        }

        /// <summary>Burst: a puff of poison where you look — the thorns' kiss, not a rooting.</summary>
        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;

            float damage = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A zero or negative share gives no burst at all.
            if (damage <= 0f) return;

            Vector3 at = target.GetCenterPoint();
            // Effects and the proc only play if the hit actually landed.
            if (!SpellHits.Deal(ctx.Owner, target, Aett.Freyr,
                new HitData.DamageTypes { m_poison = damage }, 0f, at - ctx.Owner.transform.position)) return;

            SpellFx.Play(at, Quaternion.identity, "vfx_poisonarrow_hit", "vfx_Poison");
            SpellRunes.Proc(ctx, RuneId, target);
        }
    }
}
