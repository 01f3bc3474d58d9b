/*
 * Builds a piercing frost spell that runs through foes lying close to a line from just below the
 * caster's eye toward the aim point, and slows each one it strikes. Cast does all the targeting up
 * front. It measures the range against walls, collects live foes near the line, sorts them by
 * distance along it, keeps the nearest few and fixes the first foe's damage. It then hands that
 * list to the Fly coroutine, which moves an invisible head forward frame by frame and strikes each
 * listed foe once the head passes that foe's distance. Each strike deals a shrinking share of the
 * damage. Init must run first: it reads the config and registers ItemStage, which builds the slow
 * effect that Fly applies by hashed name.
 */
using System.Collections.Generic;
using System.Collections;
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Frost Lance: a spear of frost flies out along the aim ray to max range (it
    /// stops short against walls) and strikes the foes within reach of its line,
    /// closest first, up to the configured count. Each later foe takes the configured
    /// share of the damage the one before it took, and every struck foe is slowed.
    /// Burst: the struck foe takes a short frost bite.
    /// </summary>
    internal sealed class FrostLanceSpell : HeimdallSpell
    {
        /// <summary>
        /// The same name is passed to SpellEffects.Ensure in ItemStage and hashed in Fly to apply
        /// the slow, so both uses stay tied to this one constant.
        /// </summary>
        internal const string SlowName = "Runic_SE_FrostLanceSlow";
        /// <summary>
        /// Metres per second of the lance head; a full 30 m flight takes about 0.43 s.
        /// </summary>
        private const float HeadSpeed = 70f;

        private ConfigEntry<float> _range, _frost, _pierce, _second, _push;
        private ConfigEntry<float> _slow, _slowSeconds;
        private ConfigEntry<float> _width, _burstShare;
        private ConfigEntry<int> _maxFoes;

        public override string RuneId
        {
            get { return "FrostLance"; }
        }

        public override void Init()
        {
            _range = RunicConfig.Synced(Section, "Max Range", 30f,
                "How far the lance flies, in metres (it stops at walls).");
            _frost = RunicConfig.Synced(Section, "Frost Damage", 34f,
                "Frost damage to the first foe before skill/class scaling.");
            _pierce = RunicConfig.Synced(Section, "Pierce Damage", 14f,
                "Pierce damage to the first foe before skill/class scaling.");
            _second = RunicConfig.Synced(Section, "Second Foe Share", 0.75f,
                "The second foe takes this share of the first foe's damage.");
            _maxFoes = RunicConfig.Synced(Section, "Foes Pierced", 2,
                "How many foes one lance runs through.");
            _push = RunicConfig.Synced(Section, "Push Force", 12f, "Knockback of each strike.");
            _width = RunicConfig.Synced(Section, "Width", 0.7f,
                "How far off the line (plus the foe's own size) a foe can be and still be hit, in " +
                "metres.");
            _slow = RunicConfig.Synced(Section, "Slow", 0.4f,
                "Movement slow of a struck foe (0.4 = 40% slower), capped at 80%.");
            _slowSeconds = RunicConfig.Synced(Section, "Slow Seconds", 4f,
                "How long the slow lasts.");
            _burstShare = RunicConfig.Synced(Section, "Burst Frost Share", 0.25f,
                "Burst: frost damage = item power x this x skill/class.");

            RunicWords.Add("$runic_se_frostlanceslow", "Lance-Chilled");
            RunicWords.Add("$runic_se_frostlanceslow_tt",
                "An ice spear's cold slows every step.");

            RunicRegistry.AddItemStage("Heimdall FrostLance effects", ItemStage);
        }

        private float SlowSeconds
        {
            // Floored at 0.5 s so the slow never has a zero or negative length; ItemStage and Fly
            // both read this value.
            get { return Mathf.Max(0.5f, _slowSeconds.Value); }
        }

        private void ItemStage()
        {
            SpellEffects.Ensure<ScaledStats>(SlowName, se =>
            {
                se.m_name = "$runic_se_frostlanceslow";
                se.m_tooltip = "$runic_se_frostlanceslow_tt";
                // The duration may grow up to MaxCastPower times the base, while magnitude is
                // fixed at 1, so cast power lengthens the slow without deepening it.
                se.m_ttl = SlowSeconds;
                se.BaseDuration = SlowSeconds;
                se.MaxDuration = SlowSeconds * MaxCastPower;
                se.MaxMagnitude = 1f;
                // Negative speed is a slow; the clamp caps it at 80%, so a configured 1.2 becomes
                // -0.8 and a negative setting becomes 0.
                se.BaseSpeed = -Mathf.Clamp(_slow.Value, 0f, 0.8f);
                SpellEffects.BorrowIcon(se, "Frost");
                SpellEffects.BorrowEffects(se, "Frost");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || Plugin.Instance == null)
                return false;

            Vector3 origin = caster.GetEyePoint() + Vector3.down * 0.25f;
            Vector3 dir = ctx.AimPoint - origin;
            // If the aim point is within 0.1 m of the origin (squared length 0.01), the aim
            // direction is used instead, so normalizing never works on a near-zero vector.
            if (dir.sqrMagnitude < 0.01f)
                dir = ctx.AimDirection;
            dir = dir.normalized;

            // The range is floored at 2 m, and a solid hit shortens it to the wall distance, so
            // foes past the wall fall outside the along-range check.
            float range = Mathf.Max(2f, _range.Value);
            if (Physics.Raycast(origin, dir, out RaycastHit wall, range, SpellTargets.SolidMask))
                range = wall.distance;

            List<Pick> hits = new List<Pick>();
            float width = Mathf.Max(0.1f, _width.Value);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!SpellTargets.IsLiveFoe(caster, c))
                    continue;
                Vector3 delta = c.GetCenterPoint() - origin;
                // Along is the foe's distance projected onto the flight line; a negative value is
                // behind the caster. The foe's radius extends the far end so a foe straddling the
                // end point still counts.
                float along = Vector3.Dot(delta, dir);
                if (along < 0f || along > range + c.GetRadius())
                    continue;
                Vector3 off = delta - dir * along;
                // Off is the sideways distance from the line. For example, a foe 1 m off with
                // radius 0.5 and width 0.7 is hit because 1 is not greater than 1.2.
                if (off.magnitude > width + c.GetRadius())
                    continue;
                hits.Add(new Pick { Foe = c, Along = along });
            }
            // The list is sorted nearest first because Fly walks it with a single index as the
            // head advances.
            hits.Sort((a, b) => a.Along.CompareTo(b.Along));
            int maxFoes = Mathf.Max(1, _maxFoes.Value);
            // Only the nearest maxFoes are kept; the count is floored at 1.
            if (hits.Count > maxFoes)
                hits.RemoveRange(maxFoes, hits.Count - maxFoes);

            float power = SpellScaling.SpellPower(ctx);
            // This is the first foe's damage, fixed at cast time. Negative config values count as
            // zero, and Fly scales copies of it per foe.
            HitData.DamageTypes first = new HitData.DamageTypes
            {
                m_frost = Mathf.Max(0f, _frost.Value) * power,
                m_pierce = Mathf.Max(0f, _pierce.Value) * power
            };

            SpellFx.Play(origin + dir * 0.8f, Quaternion.LookRotation(dir),
                "fx_iceshard_launch", "sfx_icestaff_start");
            SpellRunes.CastGlyph(caster, RuneId, 0.7f, dir);
            // The coroutine runs on the plugin instance, which is why Cast returns false when it
            // is null. The cast still succeeds when no foe is on the line.
            Plugin.Instance.StartCoroutine(Fly(caster, origin, dir, range, hits, first));
            return true;
        }

        /// <summary>
        /// The lance: the head moves out at <see cref="HeadSpeed"/>; each foe is struck,
        /// and slowed, the moment the head reaches it, and a trail of rune bursts and
        /// ice hits runs behind the head.
        /// </summary>
        private IEnumerator Fly(Player caster, Vector3 origin, Vector3 dir, float range,
            List<Pick> hits, HitData.DamageTypes first)
        {
            float travelled = 0f, nextTrail = 0f;
            int next = 0;
            int hash = SpellEffects.Hash(SlowName);
            // Share is multiplied once per listed foe even if that foe has died or vanished, so
            // the next foe still takes the reduced amount. At 0.75 the shares run 1, 0.75, 0.5625.
            float share = 1f;
            while (travelled < range)
            {
                yield return null;
                // Once the caster or scene is gone, the flight stops: the remaining foes go
                // unstruck and the end effect is skipped.
                if (caster == null || ZNetScene.instance == null)
                    yield break;
                // Clamping to range makes the last step land exactly on the end point and ends the
                // loop.
                travelled = Mathf.Min(range, travelled + HeadSpeed * Time.deltaTime);

                // A long frame can carry the head past several foes; all of them are struck in
                // that same frame.
                while (next < hits.Count && hits[next].Along <= travelled)
                {
                    Character foe = hits[next].Foe;
                    if (foe != null && !foe.IsDead())
                    {
                        // DamageTypes is a struct, so part is a copy and first keeps the
                        // undiminished amounts.
                        HitData.DamageTypes part = first;
                        part.m_frost *= share;
                        part.m_pierce *= share;
                        SpellHits.Deal(caster, foe, Aett.Heimdall, part, _push.Value, dir);
                        SpellStatus.Apply(foe, hash, SlowSeconds, 1f);
                        SpellFx.Play(foe.GetCenterPoint(), Quaternion.identity, "fx_iceshard_hit", "vfx_ice_hit");
                        SpellRunes.Burst(foe.GetCenterPoint(), RuneId, 0.7f);
                    }
                    share *= Mathf.Clamp01(_second.Value);
                    next++;
                }

                while (nextTrail <= travelled)
                {
                    Vector3 point = origin + dir * nextTrail;
                    SpellRunes.Burst(point, RuneId, 0.4f);
                    // Trail points fall every 4 m. The ice effect plays only on even-numbered
                    // points, at 0, 8, 16 m and so on.
                    if (((int)(nextTrail / 4f)) % 2 == 0)
                        SpellFx.Play(point, Quaternion.LookRotation(dir), "vfx_ice_hit", "fx_iceshard_hit");
                    nextTrail += 4f;
                }
            }
            // The end effect marks the full range, which is the wall point when the raycast hit
            // one.
            SpellFx.Play(origin + dir * range, Quaternion.identity, "fx_iceshard_hit", "vfx_ice_hit");
        }

        /// <summary>One spear, once: a little frost on the struck foe.</summary>
        public override void Burst(BurstContext ctx)
        {
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
                return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A zero or negative burst amount does nothing.
            if (amount <= 0f)
                return;
            if (!SpellHits.Deal(ctx.Owner, ctx.Target, Aett.Heimdall, new HitData.DamageTypes { m_frost = amount }))
                return;
            SpellFx.Play(ctx.Target.GetCenterPoint(), "fx_iceshard_hit");
            SpellRunes.Proc(ctx, RuneId);
        }

        private struct Pick
        {
            public Character Foe;
            public float Along;
        }
    }
}
