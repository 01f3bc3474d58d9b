/*
 * Perthro grants random stat boons. Each boon has a cast tier and a lesser burst tier, both built
 * as ScaledStats effects at item stage. Init must run first, because it fills _boons, which
 * ItemStage, Cast and Burst all iterate or index, and only then registers ItemStage. Cast picks
 * any boon at random and scales it by spell power. Burst picks only among boons the owner carries
 * in neither tier and scales by burst scale, so it never lands on a boon that is already active.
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
    /// Perthro: fortune.
    ///   Cast - a random boon: swift, might, stone-skin, vigor, or ward.
    ///   Burst - a lesser random boon the caster does not already carry (both tiers count).
    /// </summary>
    internal sealed class PerthroSpell : HeimdallSpell
    {
        /// <summary>
        /// Key forms both the asset names and the word tokens. Configure writes the boon's stat
        /// fields for a given strength.
        /// </summary>
        private sealed class Boon
        {
            public string Key;
            public string English;
            public string Tooltip;
            public string[] Icons;
            public Action<ScaledStats, float> Configure; // stats at construction, strength 1
        }

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _burstSeconds;
        private ConfigEntry<float> _burstPower;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _regen;
        private ConfigEntry<float> _ward;

        /// <summary>
        /// This list stays null until Init. Random picks index into it, so every entry is equally
        /// likely.
        /// </summary>
        private List<Boon> _boons;

        public override string RuneId => "Perthro";

        /// <summary>
        /// For a Key of "Swift", this gives "Runic_SE_PerthroSwift", and BurstName gives
        /// "Runic_SE_PerthroSwiftLesser". Build and every HaveStatusEffect and Apply lookup must
        /// use these same names.
        /// </summary>
        private static string CastName(Boon b) => "Runic_SE_Perthro" + b.Key;
        private static string BurstName(Boon b) => "Runic_SE_Perthro" + b.Key + "Lesser";

        public override void Init()
        {
            _seconds = RunicConfig.Synced(Section, "Seconds", 45f, "Duration of a cast boon.");
            _burstSeconds = RunicConfig.Synced(Section, "Burst Seconds", 10f, "Duration of a burst boon.");
            _burstPower = RunicConfig.Synced(Section, "Burst Strength", 0.5f, "Burst boons are this fraction of a cast boon, before skill/class scaling.");
            _speed = RunicConfig.Synced(Section, "Swift Speed", 0.2f, "Swift: movement speed bonus (0.2 = +20%).");
            _damage = RunicConfig.Synced(Section, "Might Damage", 0.15f, "Might: outgoing damage bonus (0.15 = +15%).");
            _armor = RunicConfig.Synced(Section, "Stone Armor", 15f, "Stone-skin: flat armor bonus.");
            _regen = RunicConfig.Synced(Section, "Vigor Regen", 0.6f, "Vigor: health and stamina regen bonus (0.6 = +60%).");
            _ward = RunicConfig.Synced(Section, "Ward Reduction", 0.15f, "Warding: fraction of incoming damage removed.");

            _boons = new List<Boon>
            {
                new Boon
                {
                    // The Configure lambdas read the config values when Build calls them at item
                    // stage, not when the list is created.
                    Key = "Swift", English = "Lot of the Swift", Tooltip = "Fortune favours quick feet.",
                    Icons = new[] { "MeadHasty", "Feathers" },
                    Configure = (se, s) => se.BaseSpeed = s * _speed.Value
                },
                new Boon
                {
                    Key = "Might", English = "Lot of Might", Tooltip = "Fortune favours the strong arm.",
                    Icons = new[] { "MeadStrength", "TrophyDraugr" },
                    Configure = (se, s) => se.BaseDamageDealt = s * _damage.Value
                },
                new Boon
                {
                    Key = "Stone", English = "Lot of Stone", Tooltip = "Fortune hardens your hide.",
                    Icons = new[] { "Stone", "ShieldWood" },
                    Configure = (se, s) => se.BaseAddArmor = s * _armor.Value
                },
                new Boon
                {
                    Key = "Vigor", English = "Lot of Vigor", Tooltip = "Fortune quickens your breath and blood.",
                    Icons = new[] { "MeadHealthMinor", "Honey" },
                    Configure = (se, s) => { se.BaseHealthRegenBonus = s * _regen.Value; se.BaseStaminaRegenBonus = s * _regen.Value; }
                },
                new Boon
                {
                    Key = "Ward", English = "Lot of the Ward", Tooltip = "Fortune turns blows aside.",
                    Icons = new[] { "Crystal", "Resin" },
                    Configure = (se, s) => { se.BaseTakenReduction = s * _ward.Value; se.MaxTakenReduction = 0.5f; }
                }
            };

            RunicWords.Add("$runic_spell_perthro", "Lot-cup");
            foreach (Boon b in _boons)
            {
                // A Key of "Swift" gives "runic_se_perthro_swift", plus the "_lesser" and "_tt"
                // variants.
                string token = "runic_se_perthro_" + b.Key.ToLowerInvariant();
                RunicWords.Add(token, b.English);
                RunicWords.Add(token + "_lesser", "Lesser " + b.English);
                RunicWords.Add(token + "_tt", b.Tooltip);
            }

            RunicRegistry.AddItemStage("Heimdall Perthro effects", ItemStage);
        }

        private void ItemStage()
        {
            foreach (Boon b in _boons)
            {
                string token = "$runic_se_perthro_" + b.Key.ToLowerInvariant();
                // The cast tier uses strength 1 and the cast duration, and its magnitude is capped
                // at MaxCastPower.
                Build(CastName(b), token, token + "_tt", b, 1f, _seconds.Value, MaxCastPower);
                // The burst strength is clamped to 0..1. For example, 0.5 with Swift Speed 0.2
                // gives a lesser BaseSpeed of 0.1, before magnitude scaling up to MaxBurstScale.
                Build(BurstName(b), token + "_lesser", token + "_tt", b, Mathf.Clamp(_burstPower.Value, 0f, 1f), _burstSeconds.Value, MaxBurstScale);
            }
        }

        private static void Build(string assetName, string nameTok, string ttTok, Boon b, float strength, float seconds, float maxMagnitude)
        {
            SpellEffects.Ensure<ScaledStats>(assetName, se =>
            {
                se.m_name = nameTok;
                se.m_tooltip = ttTok;
                // The ttl is floored at 1 s, and base and max duration match it, so only the
                // magnitude scales.
                se.m_ttl = Mathf.Max(1f, seconds);
                se.BaseDuration = se.m_ttl;
                se.MaxDuration = se.m_ttl;
                se.MaxMagnitude = maxMagnitude;
                // When the effect starts, the boon's name token is shown as a centred message.
                se.m_startMessage = nameTok;
                se.m_startMessageType = MessageHud.MessageType.Center;
                // Configure runs after the shared fields are set. The Ward boon also sets its own
                // MaxTakenReduction of 0.5 here.
                b.Configure(se, strength);
                SpellEffects.BorrowIcon(se, b.Icons);
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            // The integer Random.Range excludes the upper bound, so each of the boons can be
            // chosen, including one that is already active.
            Boon boon = _boons[UnityEngine.Random.Range(0, _boons.Count)];
            SpellStatus.ApplyBaseDuration(ctx.Caster, SpellEffects.Hash(CastName(boon)), SpellScaling.SpellPower(ctx));
            SpellFx.Play(ctx.Caster.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(ctx.Caster, RuneId, 1f);
            // The aura's length uses the same 1-second floor as the effect's ttl.
            SpellRunes.Aura(ctx.Caster, RuneId, Mathf.Max(1f, _seconds.Value), 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character owner = ctx.Owner;
            if (owner == null || owner.IsDead() || owner.GetSEMan() == null)
            {
                return;
            }

            // A boon qualifies only if neither its cast tier nor its lesser tier is active.
            var available = new List<Boon>();
            foreach (Boon b in _boons)
            {
                if (!owner.GetSEMan().HaveStatusEffect(SpellEffects.Hash(CastName(b))) &&
                    !owner.GetSEMan().HaveStatusEffect(SpellEffects.Hash(BurstName(b))))
                {
                    available.Add(b);
                }
            }
            // When every boon is already active, the burst does nothing and shows no proc.
            if (available.Count == 0)
            {
                return;
            }

            Boon pick = available[UnityEngine.Random.Range(0, available.Count)];
            SpellStatus.ApplyBaseDuration(owner, SpellEffects.Hash(BurstName(pick)), SpellScaling.BurstScale(ctx));
            SpellRunes.Proc(ctx, RuneId);
        }
    }
}
