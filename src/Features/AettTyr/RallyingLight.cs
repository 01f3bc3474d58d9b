/*
 * Heals every ally around the caster, strips a configured list of status effects from them and
 * gives them a short damage-reduction shield. BuildEffects registers three status effects under
 * fixed names, with values read from config inside the Ensure callbacks; Cast and Burst then apply
 * them only by the hash of those same names. Cast heals each ally from the AlliesInRange query,
 * applies the purge and then the shield, and finishes with effects at the caster. Burst runs only
 * for armor procs: it heals allies near the wearer and gives the shorter burst reduction to the
 * wearer alone. SE_RallyingPurge does its work in SetLevel: it turns the comma-separated names
 * into hashes, removes each matching effect and shows a notice if anything was removed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// Every ally in reach is mended at once, a fixed list of effects is stripped from them, and for a moment
    /// a screen of light cuts the damage they take.
    ///
    /// "Cleansing some status effects" is deliberate: the heal is the part that scales, and something has to be the part that does
    /// not. The cleanse removes a fixed list of effects by name, from every ally, whether or not they were sick.
    /// </summary>
    public sealed class RallyingLight : TyrSpell
    {
        /// <summary>
        /// Each name is used once when BuildEffects registers the effect and again when Cast or
        /// Burst hashes it to apply that effect.
        /// </summary>
        public const string PurgeName = "Runic_SE_RallyingPurge";
        public const string ShieldName = "Runic_SE_RallyingShield";
        public const string BurstName = "Runic_SE_RallyingBurst";

        // What is removed by default.
        private const string DefaultCleanse = "Burning,Frost,Lightning,Poison,Spirit,Smoked,Tared,Wet,Harpooned,Immobilized,Slimed";

        /// <summary>
        /// Base radius in metres. Cast passes it through SpellScaling.AllyRadius before querying
        /// allies.
        /// </summary>
        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _flat;
        private readonly ConfigEntry<float> _percent;
        /// <summary>
        /// BuildEffects and Cast both read this value and both floor it at 0.5 s. The shield and
        /// the aura started in Cast therefore get the same length.
        /// </summary>
        private readonly ConfigEntry<float> _shieldSeconds;
        private readonly ConfigEntry<float> _shieldReduction;
        private readonly ConfigEntry<string> _cleanse;

        /// <summary>
        /// These four settings apply only to the armor burst. They are separate from the cast's
        /// heal and shield values.
        /// </summary>
        private readonly ConfigEntry<float> _burstShare;
        private readonly ConfigEntry<float> _burstRadius;
        private readonly ConfigEntry<float> _burstReduction;
        private readonly ConfigEntry<float> _burstSeconds;

        public RallyingLight() : base("RallyingLight")
        {
            _radius = Cfg("Radius", 20f, "Rally radius in metres (x Paladin ally radius).");
            _flat = Cfg("Heal Flat", 60f, "Flat health restored to every ally, before skill/class scaling.");
            _percent = Cfg("Heal Percent Of Max", 0.30f, "Extra heal as a fraction of each ally's maximum health, before skill/class scaling.");
            _shieldSeconds = Cfg("Reduction Seconds", 3f, "Seconds of heavy damage reduction after the heal.");
            _shieldReduction = Cfg("Damage Reduction", 0.90f, "Fraction of incoming damage removed during that time (0.9 = 90%). Fixed: it does not scale with skill.");
            // The string is copied into the purge effect's Names inside the Ensure callback, not
            // at each cast. SE_RallyingPurge.Parse skips entries that are empty after trimming.
            _cleanse = RunicConfig.Synced(Section, "Cleansed Effects", DefaultCleanse,
                "Comma-separated status effect names (the effect's .name) the rally removes. Unknown names are ignored.");
            _burstShare = Cfg("Armor Burst Heal Share", 0.1f, "Armor burst: heal as a share of the armor piece's value.");
            _burstRadius = Cfg("Armor Burst Radius", 8f, "Armor burst: allies this close to the wearer share the heal, in metres.");
            _burstReduction = Cfg("Armor Burst Damage Reduction", 0.40f, "Armor burst: fraction of incoming damage removed for its short duration.");
            _burstSeconds = Cfg("Armor Burst Seconds", 2f, "Armor burst: seconds the reduction lasts.");
        }

        internal override void BuildEffects()
        {
            SpellEffects.Ensure<SE_RallyingPurge>(PurgeName, se =>
            {
                se.m_name = "$runic_se_rallyingpurge"; se.m_tooltip = "";
                // The lifetime is short because the purge does all its work in SetLevel on
                // application, and nothing is left to run afterwards.
                se.m_ttl = 0.6f; se.Names = _cleanse.Value;
                se.Notice = "$runic_msg_rallying_cleansed";
            });

            // Floor of 0.5 s, so a setting of 0 or a negative value still gives a 0.5 s shield.
            float seconds = Mathf.Max(0.5f, _shieldSeconds.Value);
            SpellEffects.Ensure<ScaledStats>(ShieldName, se =>
            {
                se.m_name = "$runic_se_rallyingshield"; se.m_tooltip = "$runic_se_rallyingshield_tip";
                se.m_ttl = seconds;
                se.BaseDuration = seconds; se.MaxDuration = seconds; se.MaxMagnitude = 1f;
                // The reduction is clamped to 0–0.95, so a setting of 1.2 becomes 0.95 and a
                // setting of -0.1 becomes 0. Base and max get the same clamped value.
                se.BaseTakenReduction = Mathf.Clamp(_shieldReduction.Value, 0f, 0.95f);
                se.MaxTakenReduction = Mathf.Clamp(_shieldReduction.Value, 0f, 0.95f);
                SpellEffects.BorrowIcon(se, "ShieldIron", "SpearBronze", "GP_Moder");
            });

            float burstSeconds = Mathf.Max(0.5f, _burstSeconds.Value);
            SpellEffects.Ensure<ScaledStats>(BurstName, se =>
            {
                se.m_name = "$runic_se_rallyingburst"; se.m_tooltip = "$runic_se_rallyingburst_tip";
                se.m_ttl = burstSeconds;
                se.BaseDuration = burstSeconds; se.MaxDuration = burstSeconds; se.MaxMagnitude = 1f;
                // The burst reduction has a lower ceiling than the cast shield: it is clamped to
                // 0–0.6. The default of 0.40 passes through unchanged.
                se.BaseTakenReduction = Mathf.Clamp(_burstReduction.Value, 0f, 0.6f);
                se.MaxTakenReduction = Mathf.Clamp(_burstReduction.Value, 0f, 0.6f);
                SpellEffects.BorrowIcon(se, "ShieldIron", "SpearBronze", "GP_Moder");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            float power = SpellScaling.SpellPower(ctx);
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            float seconds = Mathf.Max(0.5f, _shieldSeconds.Value);

            // Both hashes are computed once, before the loop, and reused for every ally.
            int purge = SpellEffects.Hash(PurgeName), shield = SpellEffects.Hash(ShieldName);
            foreach (var ally in SpellTargets.AlliesInRange(caster, caster.transform.position, radius, true))
            {
                // Negative settings count as 0, and power scales both parts of the heal. Example:
                // flat 60, percent 0.30, max health 200 and power 1.5 give (60 + 60) × 1.5 = 180.
                float amount = (Mathf.Max(0f, _flat.Value) + Mathf.Max(0f, _percent.Value) * ally.GetMaxHealth()) * power;
                ally.Heal(amount, true);
                // The purge first, then the shield.
                SpellStatus.ApplyBaseDuration(ally, purge, 1f);
                SpellStatus.ApplyBaseDuration(ally, shield, 1f);
                SpellFx.Play(ally.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
                // A field for as long as the blessing lasts.
                SpellRunes.Aura(ally, RuneId, seconds, 1f);
            }

            // The caster-side effects play even when no ally was found in range.
            SpellFx.PlayTinted(caster.transform.position, Aett.Tyr, "fx_GP_Activation", "fx_GP_Player");
            SpellFx.Play(caster.transform.position, Quaternion.identity, "fx_guardstone_activate", "vfx_odin_despawn");
            SpellFx.Play(caster.transform.position, "sfx_Potion_health_large", "sfx_Potion_health_medium");
            SpellRunes.CastGlyph(caster, RuneId, 1.3f, ctx.AimDirection);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);
            SpellRunes.Burst(caster.GetCenterPoint(), RuneId, 1.6f);
            // Cast has no failing path: it returns true even if the radius held no allies.
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character owner = ctx.Owner;
            // Burst works only for armor procs, and only while the wearer exists and is alive.
            if (!ctx.FromArmor || owner == null || owner.IsDead()) return;

            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // Allies are healed only when the amount is positive. The wearer's reduction below is
            // applied either way.
            if (amount > 0f)
                foreach (var ally in SpellTargets.AlliesInRange(owner, owner.transform.position, Mathf.Max(1f, _burstRadius.Value), true))
                {
                    ally.Heal(amount, true);
                    SpellFx.Play(ally.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
                }

            // Only the wearer gets the burst reduction. Allies healed by the burst get the heal
            // alone.
            SpellStatus.ApplyBaseDuration(owner, SpellEffects.Hash(BurstName), 1f);
            SpellRunes.Proc(ctx, RuneId, owner);
        }
    }

    /// <summary>Strips the named effects and, if any were removed, shows the notice.</summary>
    public class SE_RallyingPurge : StatusEffect
    {
        /// <summary>
        /// Names holds the raw comma-separated list. An empty string parses to no hashes, so
        /// nothing is removed and no notice is shown.
        /// </summary>
        public string Names = "";
        public string Notice = "";

        // Memoised once per config value, so a rally that fires repeatedly does not re-split the CSV each time.
        private static readonly Dictionary<string, List<int>> Parsed = new Dictionary<string, List<int>>();

        /// <summary>
        /// All of the purge happens here; this class overrides no per-frame method.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (m_character == null) return;
            SEMan man = m_character.GetSEMan();
            if (man == null) return;

            // any becomes true only when a removal actually succeeded. Allies who had none of the
            // listed effects therefore get no notice.
            bool any = false;
            foreach (int hash in Parse(Names))
            {
                if (hash == NameHash()) continue; // never the purge itself
                if (man.RemoveStatusEffect(hash, true)) any = true;
            }
            if (any && !string.IsNullOrEmpty(Notice))
                m_character.Message(MessageHud.MessageType.TopLeft, Notice);
        }

        /// <summary>
        /// The cache key is the raw string, with null treated as empty. Example: "Wet, ,Frost"
        /// trims to two names and yields two hashes. Duplicate names are kept and simply attempted
        /// twice.
        /// </summary>
        private static List<int> Parse(string raw)
        {
            raw = raw ?? "";
            if (Parsed.TryGetValue(raw, out var hashes)) return hashes;
            hashes = new List<int>();
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) hashes.Add(name.GetStableHashCode());
            }
            // The static cache gains one entry per distinct string and is never cleared.
            Parsed[raw] = hashes;
            return hashes;
        }
    }
}
