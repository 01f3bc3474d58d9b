/*
 * Defines Warden's Aegis, a Heimdall spell that reuses Algiz absorb effects under two names of its
 * own: a ward for allies and a burst shield for the owner. Init registers the synced settings, the
 * display words and an item-stage callback. ItemStage passes each effect's name, words, duration
 * and absorb cap to AlgizSpell.Configure. Cast and Burst then apply those effects by hash, with
 * the absorb amount as the value.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Warden's Aegis (Algiz + Eihwaz): a smaller Algiz ward on every ally in range, the caster
    /// included. The burst gives the owner a small absorb shield.
    /// </summary>
    internal sealed class WardensAegisSpell : HeimdallSpell
    {
        internal const string WardName = "Runic_SE_WardensAegis";
        internal const string BurstName = "Runic_SE_WardensAegisBurst";

        private ConfigEntry<float> _absorb;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstSeconds;
        private ConfigEntry<float> _maxAbsorb;

        /// <summary>
        /// One cap is shared by the ward and the burst shield. It is floored at 1 so that the Clamp
        /// in Cast never gets a maximum below its minimum of 1.
        /// </summary>
        private float MaxAbsorb => Mathf.Max(1f, _maxAbsorb.Value);

        public override string RuneId => "WardensAegis";

        public override void Init()
        {
            _absorb = RunicConfig.Synced(Section, "Absorb", 40f, "Damage each ward absorbs before skill/class scaling.");
            _seconds = RunicConfig.Synced(Section, "Seconds", 20f, "Ward duration (it also ends when broken).");
            _radius = RunicConfig.Synced(Section, "Radius", 15f, "Allies within this many metres are warded (× Paladin ally radius bonus).");
            _burstShare = RunicConfig.Synced(Section, "Burst Absorb Share", 0.3f, "Burst: absorb = item power × this × skill/class.");
            _burstSeconds = RunicConfig.Synced(Section, "Burst Seconds", 6f, "Burst shield duration.");
            _maxAbsorb = RunicConfig.Synced(Section, "Max Absorb", 200f, "Most damage one ward or burst shield can absorb.");

            RunicWords.Add("$runic_spell_wardensaegis", "Warden's Aegis");
            RunicWords.Add("$runic_se_wardensaegis", "Warden's Aegis");
            RunicWords.Add("$runic_se_wardensaegis_tt", "Heimdall's watch turns blows from you and yours.");
            RunicWords.Add("$runic_se_wardensaegisburst", "Warden's Guard");
            RunicWords.Add("$runic_se_wardensaegisburst_tt", "A small ward from your rune.");

            // Durations and the cap are read when the item stage runs. A later change to Seconds,
            // Burst Seconds or Max Absorb reaches the effects only if that stage runs again.
            RunicRegistry.AddItemStage("Heimdall WardensAegis effects", ItemStage);
        }

        private void ItemStage()
        {
            AlgizSpell.Configure(WardName, "$runic_se_wardensaegis", "$runic_se_wardensaegis_tt", _seconds.Value, MaxAbsorb);
            AlgizSpell.Configure(BurstName, "$runic_se_wardensaegisburst", "$runic_se_wardensaegisburst_tt", _burstSeconds.Value, MaxAbsorb);
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            // The base radius is floored at 1 metre before AllyRadius adjusts it for the caster.
            float radius = SpellScaling.AllyRadius(caster, Mathf.Max(1f, _radius.Value));
            // For example, Absorb 40 at spell power 1.5 gives 60. At power 6 it would be 240,
            // which is cut to the default Max Absorb of 200. Any result below 1 is raised to 1.
            float absorb = Mathf.Clamp(_absorb.Value * SpellScaling.SpellPower(ctx), 1f, MaxAbsorb);
            // The caster is always in range, so the cast always succeeds.
            foreach (Player ally in SpellTargets.AlliesInRange(caster, caster.transform.position, radius))
            {
                SpellStatus.ApplyBaseDuration(ally, SpellEffects.Hash(WardName), absorb);
                // The aura's length uses Seconds floored at 1, while the ward's own duration is
                // the raw Seconds passed to Configure.
                SpellRunes.Aura(ally, RuneId, Mathf.Max(1f, _seconds.Value), 1f);
            }

            SpellFx.Play(caster.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(caster, RuneId);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null || ctx.Owner.IsDead()) return;
            // A burst worth less than 1 point of absorb is dropped.
            float absorb = Mathf.Min(SpellScaling.BurstAmount(ctx, _burstShare.Value), MaxAbsorb);
            if (absorb < 1f) return;
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstName), absorb);
            // For a burst that came from armour, the owner is passed as the extra argument to
            // Proc; for any other burst, null is passed.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }
}
