/*
 * Bind reads the range, heal and cleanse list, and ItemStage registers the purge status effect
 * using the cleanse list as it stands at that moment. Cast picks a target, heals it, then applies
 * the purge, and SE_MendingPurge strips the listed effects when the purge lands. HasAffliction and
 * Burst read the same list through SE_MendingPurge.Parse, so all three agree on what counts as an
 * affliction.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    // Mending Light: heals the aimed-at ally in range, else the most wounded ally
    // in range, else the caster, and applies a purge that removes the configured
    // afflictions. Its burst removes one such affliction from the local wielder.
    internal sealed class MendingLightSpell : FreyrSpellBase
    {
        public const string PurgeName = "Runic_SE_MendingPurge";
        private const string DefaultCleanse = "Burning,Poison";

        private ConfigEntry<float> _range;
        private ConfigEntry<float> _flat;
        private ConfigEntry<float> _percent;
        private ConfigEntry<string> _cleanse;

        public override string RuneId { get { return "MendingLight"; } }

        protected override void Bind()
        {
            _range = Cfg("Range", 30f, "Farthest ally the heal can reach, in metres (Paladin set: x1.5).");
            _flat = Cfg("Heal Flat", 70f, "Flat health restored, before skill and Mage scaling.");
            _percent = Cfg("Heal Percent Of Max", 0.25f, "Extra heal as a fraction of the ally's maximum health, before skill and Mage scaling.");
            _cleanse = Cfg("Cleansed Effects", DefaultCleanse, "Comma-separated status effect names (the effect's .name) the spell and its burst remove. Unknown names are ignored.");

            RunicWords.Add(Tok + "_allyfull", "Nobody here needs mending.");
            RunicWords.Add(Tok + "_purge", "Mending Light");
            RunicWords.Add(Tok + "_cleansed", "Mending Light clears the affliction.");
        }

        // Registers the purge status effect the heal applies.
        public override void ItemStage()
        {
            // The purge needs only a short life, because SE_MendingPurge removes the listed
            // effects as it lands in SetLevel.
            SpellEffects.Ensure<SE_MendingPurge>(PurgeName, se =>
            {
                se.m_name = Tok + "_purge";
                se.m_tooltip = "";
                se.m_ttl = 0.6f;
                se.Names = _cleanse.Value;
                se.Notice = Tok + "_cleansed";
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || caster.IsDead()) return false;

            float range = SpellScaling.AllyRadius(caster, _range.Value);
            Player ally = ctx.AimTarget as Player;
            // The aimed target is kept only if it is a living Player within range; squared
            // distances are compared, so a 30 m range tests against 900.
            if (ally == null || ally.IsDead() || (ally.transform.position - caster.transform.position).sqrMagnitude > range * range)
                ally = MostWounded(caster, range);
            // MostWounded returns null when nobody in range is hurt, so the caster becomes the
            // fallback target.
            if (ally == null) ally = caster;

            // A 0.5 health tolerance counts the caster as full. The cast is refused only when the
            // target is the caster, who is full and has no listed affliction.
            if (ally == caster && caster.GetHealth() >= caster.GetMaxHealth() - 0.5f && !HasAffliction(caster))
            {
                SpellMessages.Tell(caster, Tok + "_allyfull");
                return false;
            }

            // For example, 70 flat plus 0.25 × 200 max health gives 120, and at spell power 1.0
            // the heal is 120.
            float amount = (Mathf.Max(0f, _flat.Value) + Mathf.Max(0f, _percent.Value) * ally.GetMaxHealth())
                * SpellScaling.SpellPower(ctx);
            ally.Heal(amount, true);
            // The purge is applied even to a full-health ally, so a poisoned but healthy target is
            // still cleansed.
            SpellStatus.ApplyBaseDuration(ally, SpellEffects.Hash(PurgeName), 1f, true);

            SpellFx.Play(caster.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_start", "vfx_offering");
            SpellFx.Play(ally.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
            SpellFx.Play(ally.transform.position, Quaternion.identity, "sfx_dverger_heal_finish", "sfx_greydwarf_shaman_heal");
            Vector3 toAlly = ally.transform.position - caster.transform.position;
            // When the target is the caster, the vector to them is nearly zero, so the glyph uses
            // the aim direction instead.
            SpellRunes.CastGlyph(caster, RuneId, 0.8f, toAlly.sqrMagnitude > 0.01f ? toAlly : ctx.AimDirection);
            SpellRunes.Burst(ally.GetCenterPoint(), RuneId, 1.1f);
            SpellRunes.Aura(ally, RuneId, 4f, SpellRunes.AuraScaleFor(ally));
            return true;
        }

        // The most-hurt ally in range, or null if nobody in range is missing health.
        private static Player MostWounded(Player caster, float range)
        {
            Player best = null;
            float bestRatio = 0.999f; // only someone actually missing health qualifies
            foreach (Player p in SpellTargets.AlliesInRange(caster, caster.transform.position, range, false))
            {
                // Max health is floored at 1 so the ratio never divides by zero.
                float ratio = p.GetHealth() / Mathf.Max(1f, p.GetMaxHealth());
                // The comparison is strict, so among equally hurt allies the first one listed
                // wins.
                if (ratio < bestRatio) { bestRatio = ratio; best = p; }
            }
            return best;
        }

        // Whether the caster carries an affliction worth mending, so a cast where
        // they are full but poisoned still goes through.
        private bool HasAffliction(Character c)
        {
            SEMan se = c.GetSEMan();
            if (se == null) return false;
            foreach (int hash in SE_MendingPurge.Parse(_cleanse.Value))
                if (se.HaveStatusEffect(hash)) return true;
            return false;
        }

        // Item burst: removes the first configured affliction found on the local
        // wielder. It does not heal.
        public override void Burst(BurstContext ctx)
        {
            Player caster = ctx.Owner;
            // Only the local player's own burst runs this, so remote owners' bursts do nothing
            // here.
            if (caster == null || caster != Player.m_localPlayer || caster.IsDead()) return;

            SEMan se = caster.GetSEMan();
            if (se == null) return;
            foreach (int hash in SE_MendingPurge.Parse(_cleanse.Value))
            {
                // Removal stops at the first listed effect that was actually removed, so list
                // order sets priority: with "Burning,Poison", Burning is cleared before Poison.
                if (!se.RemoveStatusEffect(hash, true)) continue;
                SpellFx.Play(caster.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
                SpellRunes.Proc(ctx, RuneId, caster);
                break;
            }
        }
    }
}
