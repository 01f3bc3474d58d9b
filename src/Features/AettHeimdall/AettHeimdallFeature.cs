/*
 * Sets up the Heimdall group of spells. Init prepares the shared spell core, adds three message
 * tokens, then builds each spell, runs its Init and registers it; a spell that throws is reported
 * and the loop moves on to the next. Each spell's Init creates synced config entries and display
 * words and queues an item-stage callback that builds its status effects later. Cast and Burst
 * then apply those effects by name hash, passing a strength value that the effect scales: Algiz as
 * an absorb shield capped by its own limit, Eihwaz as damage reduction and armor.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Heimdall aett: shared spell setup. Each spell is initialised and registered; one that
    /// fails is logged and skipped.
    /// </summary>
    public sealed class AettHeimdallFeature : IRunicFeature
    {
        public string Name => "AettHeimdall";
        public Type[] PatchTypes => Type.EmptyTypes;

        public void Init()
        {
            SpellCore.Init();

            RunicWords.Add("$runic_heimdall_notarget", "No target for that spell");
            RunicWords.Add("$runic_heimdall_fullhealth", "You are already at full health");
            RunicWords.Add("$runic_heimdall_nofoes", "No foes in range");

            // The list order is the order in which spells are initialised and registered.
            foreach (HeimdallSpell spell in new List<HeimdallSpell>
            {
                new IsaSpell(), new EihwazSpell(), new NauthizSpell(), new HagalazSpell(),
                new JeraSpell(), new PerthroSpell(), new AlgizSpell(), new SowiloSpell(),
                new GjallarCallSpell(), new FrostLanceSpell(), new WardensAegisSpell(), new SiroccoSpell()
            })
            {
                // Init and Register share one try, so a spell whose Init throws is never
                // registered, while one whose Register throws has already created its config
                // entries and words.
                try
                {
                    spell.Init();
                    SpellRegistry.Register(spell);
                }
                catch (Exception ex)
                {
                    // Interpolating the exception writes its full text, including the stack trace,
                    // into the log.
                    Plugin.Log.LogError($"Runic: Feature Lost - Heimdall spell '{spell.RuneId}' failed to initialise. Reason: {ex}");
                }
            }
        }
    }

    internal abstract class HeimdallSpell : ISpell
    {
        /// <summary>
        /// Config sections read, for example, "AettHeimdall - Algiz".
        /// </summary>
        internal const string SectionPrefix = "AettHeimdall - ";
        /// <summary>
        /// Used by Eihwaz as the magnitude cap of its cast effect.
        /// </summary>
        internal const float MaxCastPower = 2.5f;
        internal const float MaxBurstScale = 2.0f;

        public abstract string RuneId { get; }

        protected string Section => SectionPrefix + RuneId;

        /// <summary>
        /// A rune missing from the catalog gets a flat 60 seconds; otherwise the rune's cooldown
        /// value is mapped through SpellRegistry.DefaultCooldown.
        /// </summary>
        public virtual float BaseCooldown
        {
            get
            {
                RuneDef rune = RuneCatalog.Get(RuneId);
                return rune == null ? 60f : SpellRegistry.DefaultCooldown(rune.Cooldown);
            }
        }

        public abstract void Init();

        public abstract bool Cast(SpellContext ctx);

        public abstract void Burst(BurstContext ctx);
    }

    // ------------------------------------------------------------------ Algiz

    /// <summary>
    /// Algiz: an absorb ward on an aimed ally within range, otherwise on the caster.
    /// The burst gives the owner a short absorb shield.
    /// </summary>
    internal sealed class AlgizSpell : HeimdallSpell
    {
        internal const string WardName = "Runic_SE_Algiz";
        internal const string BurstName = "Runic_SE_AlgizBurst";

        private ConfigEntry<float> _absorb;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstSeconds;
        /// <summary>
        /// One cap serves the cast ward and the burst shield, and is copied into
        /// AlgizShield.MaxAbsorb when the effects are built.
        /// </summary>
        private ConfigEntry<float> _maxAbsorb;

        /// <summary>
        /// Floored at 1, so a config of 0 or below still gives a cap of 1 and the clamp in Cast
        /// keeps a valid range.
        /// </summary>
        private float MaxAbsorb => Mathf.Max(1f, _maxAbsorb.Value);

        public override string RuneId => "Algiz";

        public override void Init()
        {
            _absorb = RunicConfig.Synced(Section, "Absorb", 80f,
                "Damage the ward absorbs before skill/class scaling.");
            _seconds = RunicConfig.Synced(Section, "Seconds", 30f,
                "Ward duration (it also ends when broken).");
            _range = RunicConfig.Synced(Section, "Ally Range", 25f,
                "Max distance to an aimed ally (× Paladin ally radius bonus). Otherwise the caster is warded.");
            _burstShare = RunicConfig.Synced(Section, "Burst Absorb Share", 0.5f,
                "Burst: absorb = item power × this × skill/class.");
            _burstSeconds = RunicConfig.Synced(Section, "Burst Seconds", 8f,
                "Burst shield duration.");
            _maxAbsorb = RunicConfig.Synced(Section, "Max Absorb", 400f,
                "Most damage one ward or burst shield can absorb. Also the cap every machine applies to an absorb amount received over the network.");

            RunicWords.Add("$runic_spell_algiz", "Elk-Ward");
            RunicWords.Add("$runic_se_algiz", "Elk-Ward");
            RunicWords.Add("$runic_se_algiz_tt", "The elk's horns turn blows aside.");
            RunicWords.Add("$runic_se_algizburst", "Elk-Horn");
            RunicWords.Add("$runic_se_algizburst_tt", "A brief ward from your rune.");

            // Effects are not built here; the registered stage callback builds them later and
            // reads the config values at that time.
            RunicRegistry.AddItemStage("Heimdall Algiz effects", ItemStage);
        }

        private void ItemStage()
        {
            // Both effects get the same cap, so ward and burst strengths are scaled against one
            // limit.
            Configure(WardName, "$runic_se_algiz", "$runic_se_algiz_tt", _seconds.Value, MaxAbsorb);
            Configure(BurstName, "$runic_se_algizburst", "$runic_se_algizburst_tt", _burstSeconds.Value, MaxAbsorb);
        }

        internal static void Configure(string assetName, string nameTok, string ttTok, float seconds,
            float maxAbsorb)
        {
            SpellEffects.Ensure<AlgizShield>(assetName, se =>
            {
                se.m_name = nameTok;
                se.m_tooltip = ttTok;
                // Durations under one second are raised to one.
                se.m_ttl = Mathf.Max(1f, seconds);
                se.m_ttlPerItemLevel = 0;
                // A base absorb of zero and one per skill level leave the absorb amount to the
                // level value, which AlgizShield.SetLevel replaces with a magnitude.
                se.m_absorbDamage = 0f;
                se.m_absorbDamagePerSkillLevel = 1f;
                se.m_absorbDamageWorldLevel = 0f;
                // Breaking the shield levels no skill.
                se.m_levelUpSkillOnBreak = Skills.SkillType.None;
                se.MaxAbsorb = maxAbsorb;
                BorrowFromVanillaShield(se);
            });
        }

        /// <summary>Borrow presentation from a vanilla absorb shield.</summary>
        internal static void BorrowFromVanillaShield(SE_Shield se)
        {
            // Returns early when an icon is already set, so presentation is borrowed once, or when
            // ObjectDB is not loaded yet.
            if (se.m_icon != null || ObjectDB.instance == null) return;

            SE_Shield fallback = null;
            foreach (var status in ObjectDB.instance.m_StatusEffects)
            {
                var shield = status as SE_Shield;
                // Skips other status types, this effect itself, other Algiz shields and any asset
                // named with the "Runic_" prefix, leaving only vanilla shields as donors.
                if (shield == null || shield == se || shield is AlgizShield) continue;
                string assetName = shield.name;
                if (assetName.StartsWith("Runic_")) continue;
                // The first donor is kept unless a later one has "staff" in its name (any case);
                // each such match replaces it, so with [A, StaffX, B] StaffX wins, and with
                // [StaffX, StaffY] StaffY wins.
                if (fallback == null || assetName.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = shield;
            }
            // With no vanilla shield loaded, the effect keeps no icon or effects, and a later call
            // may try again.
            if (fallback == null) return;

            se.m_icon = fallback.m_icon;
            se.m_startEffects = fallback.m_startEffects;
            se.m_stopEffects = fallback.m_stopEffects;
            se.m_breakEffects = fallback.m_breakEffects;
            se.m_hitEffects = fallback.m_hitEffects;
        }

        public override bool Cast(SpellContext ctx)
        {
            var caster = ctx.Caster;
            Character target = caster;
            // The configured range is floored at 1 metre before the Paladin ally radius bonus
            // widens it.
            float range = SpellScaling.AllyRadius(caster, Mathf.Max(1f, _range.Value));
            // The ward goes to the aimed target only if it is a living Player other than the
            // caster and within range; otherwise it falls back to the caster, so this cast never
            // fails.
            if (ctx.AimTarget is Player ally && ally != caster && !ally.IsDead()
                && Vector3.Distance(caster.transform.position, ally.transform.position) <= range)
            {
                target = ally;
            }

            // Config times spell power, clamped to between 1 and the cap: 80 × 1.5 gives 120,
            // while 80 × 6 = 480 becomes 400 with the default cap.
            float absorb = Mathf.Clamp(_absorb.Value * SpellScaling.SpellPower(ctx), 1f, MaxAbsorb);
            // The absorb amount travels as the effect's strength and is scaled against MaxAbsorb
            // in AlgizShield.SetLevel; the duration is the effect's own.
            SpellStatus.ApplyBaseDuration(target, SpellEffects.Hash(WardName), absorb);

            SpellFx.Play(target.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(caster, RuneId);
            // The aura uses the same floored seconds as the ward's ttl, so both end together
            // unless the ward breaks.
            SpellRunes.Aura(target, RuneId, Mathf.Max(1f, _seconds.Value), 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            // A missing or dead owner gets nothing.
            if (ctx.Owner == null || ctx.Owner.IsDead()) return;
            // The burst amount is capped, and a result under 1 (say 0.8) applies nothing.
            float absorb = Mathf.Min(SpellScaling.BurstAmount(ctx, _burstShare.Value), MaxAbsorb);
            if (absorb < 1f) return;
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstName), absorb);
            // The owner is passed to Proc only when the burst came from armor.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }

    /// <summary>
    /// Absorb shield whose level is passed on as a magnitude scaled against MaxAbsorb.
    /// </summary>
    public class AlgizShield : SE_Shield
    {
        /// <summary>
        /// The default matches the config default; Configure overwrites it with the configured cap.
        /// </summary>
        public float MaxAbsorb = 400f;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Before the base class sees it, the incoming level is turned into a magnitude by
            // SpellStatus.MagnitudeOf against the cap, floored at 1. With one absorb per skill
            // level set in Configure, that value drives the absorb amount.
            base.SetLevel(itemLevel, SpellStatus.MagnitudeOf(skillLevel, Mathf.Max(1f, MaxAbsorb)));
        }
    }

    // ------------------------------------------------------------------ Eihwaz

    /// <summary>
    /// Eihwaz: reduces the damage the caster takes for a while. The burst adds a short armor bonus.
    /// </summary>
    internal sealed class EihwazSpell : HeimdallSpell
    {
        internal const string BarkName = "Runic_SE_Eihwaz";
        internal const string BurstName = "Runic_SE_EihwazBurst";

        private ConfigEntry<float> _reduction;
        private ConfigEntry<float> _maxReduction;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstSeconds;
        private ConfigEntry<float> _burstMaxArmor;

        public override string RuneId => "Eihwaz";
        /// <summary>
        /// Used for the ttl, base and maximum duration alike, so the bark lasts a fixed time
        /// whatever the magnitude.
        /// </summary>
        private float Seconds => Mathf.Max(1f, _seconds.Value);
        private float BurstMaxArmor => Mathf.Max(1f, _burstMaxArmor.Value);

        public override void Init()
        {
            _reduction = RunicConfig.Synced(Section, "Damage Reduction", 0.25f,
                "Fraction of incoming damage removed, before skill/class scaling.");
            _maxReduction = RunicConfig.Synced(Section, "Max Damage Reduction", 0.6f,
                "Cap on the scaled reduction.");
            _seconds = RunicConfig.Synced(Section, "Seconds", 15f, "Duration.");
            _burstShare = RunicConfig.Synced(Section, "Burst Armor Share", 0.15f,
                "Burst: armor added = item power × this × skill/class.");
            _burstSeconds = RunicConfig.Synced(Section, "Burst Seconds", 6f, "Burst: armor duration.");
            _burstMaxArmor = RunicConfig.Synced(Section, "Burst Max Armor", 100f,
                "Burst: most armor one burst can add. Also the cap every machine applies to an armor amount received over the network.");

            RunicWords.Add("$runic_spell_eihwaz", "Yew Bark");
            RunicWords.Add("$runic_se_eihwaz", "Yew Bark");
            RunicWords.Add("$runic_se_eihwaz_tt", "Skin hard as yew. Incoming damage is reduced.");
            RunicWords.Add("$runic_se_eihwazburst", "Barkskin");
            RunicWords.Add("$runic_se_eihwazburst_tt", "A brief layer of bark armor.");

            RunicRegistry.AddItemStage("Heimdall Eihwaz effects", ItemStage);
        }

        private void ItemStage()
        {
            SpellEffects.Ensure<ScaledStats>(BarkName, bark =>
            {
                bark.m_name = "$runic_se_eihwaz";
                bark.m_tooltip = "$runic_se_eihwaz_tt";
                bark.m_ttl = Seconds;
                bark.BaseDuration = Seconds;
                bark.MaxDuration = Seconds;
                // Caps the spell power that Cast passes as magnitude.
                bark.MaxMagnitude = MaxCastPower;
                // The base reduction is kept within 0–1 and its cap within 0–0.95.
                bark.BaseTakenReduction = Mathf.Clamp01(_reduction.Value);
                bark.MaxTakenReduction = Mathf.Clamp(_maxReduction.Value, 0f, 0.95f);
                SpellEffects.BorrowIcon(bark, "FineWood", "RoundLog", "Wood");
            });

            SpellEffects.Ensure<ScaledStats>(BurstName, burst =>
            {
                burst.m_name = "$runic_se_eihwazburst";
                burst.m_tooltip = "$runic_se_eihwazburst_tt";
                burst.m_ttl = Mathf.Max(1f, _burstSeconds.Value);
                burst.BaseDuration = burst.m_ttl;
                burst.MaxDuration = burst.m_ttl;
                // With one armor per unit, the armor granted follows the magnitude that Burst
                // passes in, and MaxMagnitude caps it at BurstMaxArmor.
                burst.BaseAddArmor = 1f;
                burst.MaxMagnitude = BurstMaxArmor;
                SpellEffects.BorrowIcon(burst, "ShieldWood", "FineWood", "Wood");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            // Only raw spell power is passed; the reduction fraction and its cap live on the
            // effect built in ItemStage.
            SpellStatus.ApplyBaseDuration(ctx.Caster, SpellEffects.Hash(BarkName),
                SpellScaling.SpellPower(ctx));
            SpellFx.Play(ctx.Caster.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(ctx.Caster, RuneId);
            SpellRunes.Aura(ctx.Caster, RuneId, Seconds, 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (ctx.Owner == null) return;
            // Same cap-then-threshold rule as Algiz: a scaled amount over the cap is cut to it,
            // and one under 1 applies nothing.
            float armor = Mathf.Min(SpellScaling.BurstAmount(ctx, _burstShare.Value), BurstMaxArmor);
            if (armor < 1f) return;
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstName), armor);
            SpellFx.Play(ctx.Owner.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }
}
