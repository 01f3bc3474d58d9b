/*
 * Makes creatures near the caster fight the caster and toughens the caster meanwhile. Cast sends
 * each eligible foe a damage-free hit that carries the taunt's hash, with the taunt length packed
 * into the hit's item level. The receiving SE_RunicTaunt turns that level back into its lifetime
 * in SetLevel. While it lasts, the machine that owns the creature forces its MonsterAI onto the
 * attacker. The caster gets GjallarStats scaled by spell power. Burst instead grants a ScaledStats
 * armor layer whose magnitude is the armor amount. ItemStage has to have built all three effects
 * under their names before the hashes used in Cast and Burst resolve.
 */
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Status effect on a taunted creature: while it lasts, a creature with a
    /// MonsterAI keeps the caster who sent it as its target.
    /// </summary>
    public class SE_RunicTaunt : StatusEffect
    {
        /// <summary>
        /// Cap on a decoded taunt length; ItemStage overwrites it with the configured seconds times
        /// MaxCastPower.
        /// </summary>
        public float MaxSeconds = 12f;
        public bool Bosses;
        private Character _taunter;

        public override void SetAttacker(Character attacker)
        {
            // Stores the character given as attacker; UpdateStatusEffect does nothing while it is
            // unset.
            _taunter = attacker;
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // m_ttl is set before base.SetLevel, so the decoded length is in place when the base
            // runs.
            m_ttl = SpellStatus.DurationOf(itemLevel, m_ttl, MaxSeconds);
            base.SetLevel(itemLevel, skillLevel);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the machine owning the creature's network view steers its AI; elsewhere the
            // effect just counts down.
            if (m_character == null || m_character.m_nview == null || !m_character.m_nview.IsOwner())
                return;
            // If the taunter has died or the creature has been tamed, the effect stays on but
            // stops steering.
            if (_taunter == null || _taunter.IsDead() || m_character.IsTamed())
                return;
            // Bosses comes from config at ItemStage; Cast filters bosses as well.
            if (m_character.IsBoss() && !Bosses)
                return;
            BaseAI baseAi = m_character.GetBaseAI();
            MonsterAI brain = baseAi as MonsterAI;
            // AnimalAI flees, MonsterAI fights; a sleeping creature is left asleep.
            if (brain == null || baseAi.IsSleeping())
                return;
            // The squared distance is compared against 3600, so a taunter past 60 m stops pulling
            // without a square root.
            if ((_taunter.transform.position - m_character.transform.position).sqrMagnitude > 60f*60f)
                return; // too far away to be drawn in
            brain.m_targetCreature = _taunter;
            // Clearing the static target and the last-position flag makes the AI chase the
            // creature target rather than a structure.
            brain.m_targetStatic = null;
            brain.m_beenAtLastPos = false;
            // Keep the target-update timer from running out while the taunt lasts,
            // and alert the creature.
            brain.m_updateTargetTimer = Mathf.Max(brain.m_updateTargetTimer, GetRemaningTime() + 0.1f);
            brain.SetAlerted(true);
        }
    }

    /// <summary>
    /// Gjallar's Call: a horn blast. Every nearby foe that is not a player, not
    /// tamed and (unless enabled) not a boss receives a damage-free hit carrying
    /// the taunt, whose duration rides the hit's item level. The caster gains
    /// scaled armor and stagger resistance for a while.
    /// Burst: a brief layer of armor for the rune's owner.
    /// </summary>
    internal sealed class GjallarCallSpell : HeimdallSpell
    {
        /// <summary>
        /// Each name is used both to build an effect in ItemStage and, hashed, to apply it in Cast
        /// or Burst.
        /// </summary>
        internal const string TauntName = "Runic_SE_GjallarTaunt";
        internal const string SelfName = "Runic_SE_Gjallar";
        internal const string BurstName = "Runic_SE_GjallarBurst";

        private ConfigEntry<float> _radius, _tauntSeconds, _armor, _stagger, _seconds;
        private ConfigEntry<float> _burstShare, _burstSeconds, _burstMaxArmor;
        private ConfigEntry<bool> _bosses;

        public override string RuneId
        {
            get { return "GjallarCall"; }
        }

        public override void Init()
        {
            _radius = RunicConfig.Synced(Section, "Radius", 14f,
                "Foes within this many metres are taunted (Paladin set: x1.5).");
            _tauntSeconds = RunicConfig.Synced(Section, "Taunt Seconds", 6f,
                "Seconds a taunted creature fights the caster, before skill/class scaling.");
            _armor = RunicConfig.Synced(Section, "Armor Bonus", 30f,
                "Flat armor the caster gains, before skill/class scaling.");
            _stagger = RunicConfig.Synced(Section, "Stagger Resistance", 0.5f,
                "Share of stagger the caster shrugs off (0.5 = half), before skill/class scaling, " +
                "capped at 90%.");
            _seconds = RunicConfig.Synced(Section, "Seconds", 12f,
                "How long the caster's armor and stagger resistance last.");
            _bosses = RunicConfig.Synced(Section, "Taunts Bosses", false,
                "When on, bosses are taunted too.");
            _burstShare = RunicConfig.Synced(Section, "Burst Armor Share", 0.12f,
                "Burst: armor added = item power x this x skill/class.");
            _burstSeconds = RunicConfig.Synced(Section, "Burst Seconds", 6f,
                "Burst: armor duration.");
            _burstMaxArmor = RunicConfig.Synced(Section, "Burst Max Armor", 80f,
                "Most armor one burst can add. Also the cap every machine applies to an armor " +
                "amount received over the network.");

            RunicWords.Add("$runic_heimdall_gjallarcall_taunt", "Taunted");
            RunicWords.Add("$runic_heimdall_gjallarcall_taunt_tt",
                "Heimdall's horn rings out: you cannot look away from its bearer.");
            RunicWords.Add("$runic_heimdall_gjallarcall_se", "Gjallar Call");
            RunicWords.Add("$runic_heimdall_gjallarcall_se_tt",
                "The horn's blast steels you: more armor, and blows barely move you.");
            RunicWords.Add("$runic_heimdall_gjallarcall_burst", "Horn-Note");
            RunicWords.Add("$runic_heimdall_gjallarcall_burst_tt", "A brief layer of armor from your rune.");

            RunicRegistry.AddItemStage("Heimdall GjallarCall effects", ItemStage);
        }

        private float Seconds
        {
            get { return Mathf.Max(1f, _seconds.Value); }
        }

        /// <summary>
        /// Floored at 1. This serves as the burst effect's magnitude cap and as the clamp in Burst.
        /// </summary>
        private float BurstMaxArmor
        {
            get { return Mathf.Max(1f, _burstMaxArmor.Value); }
        }

        private void ItemStage()
        {
            SpellEffects.Ensure<SE_RunicTaunt>(TauntName, se =>
            {
                se.m_name = "$runic_heimdall_gjallarcall_taunt";
                se.m_tooltip = "$runic_heimdall_gjallarcall_taunt_tt";
                float seconds = Mathf.Max(1f, _tauntSeconds.Value);
                se.m_ttl = seconds;
                // Item level carries the power-scaled length; the receiver caps it at MaxCastPower
                // times the base seconds, e.g. 6 s × MaxCastPower.
                se.MaxSeconds = seconds * MaxCastPower;
                se.Bosses = _bosses.Value;
                SpellEffects.BorrowIcon(se, "Harpooned", "Burning", "Frost");
            });
            SpellEffects.Ensure<GjallarStats>(SelfName, se =>
            {
                se.m_name = "$runic_heimdall_gjallarcall_se";
                se.m_tooltip = "$runic_heimdall_gjallarcall_se_tt";
                se.m_ttl = Seconds;
                se.BaseDuration = Seconds;
                // MaxDuration equals the base, so power does not lengthen the buff; magnitude up
                // to MaxCastPower scales its armor and stagger resistance instead.
                se.MaxDuration = Seconds;
                se.MaxMagnitude = MaxCastPower;
                se.BaseAddArmor = Mathf.Max(0f, _armor.Value);
                // Clamped to 0..1 here; GjallarStats caps the scaled resistance at 0.9.
                se.BaseStaggerResist = Mathf.Clamp01(_stagger.Value);
                SpellEffects.BorrowIcon(se, "ShieldIron", "ShieldWood", "FineWood");
            });
            SpellEffects.Ensure<ScaledStats>(BurstName, burst =>
            {
                burst.m_name = "$runic_heimdall_gjallarcall_burst";
                burst.m_tooltip = "$runic_heimdall_gjallarcall_burst_tt";
                burst.m_ttl = Mathf.Max(1f, _burstSeconds.Value);
                burst.BaseDuration = burst.m_ttl;
                burst.MaxDuration = burst.m_ttl;
                burst.BaseAddArmor = 1f; // just armor; the amount rides the magnitude
                // Magnitude caps at BurstMaxArmor, so the magnitude passed in Burst is the armor
                // amount itself.
                burst.MaxMagnitude = BurstMaxArmor;
                SpellEffects.BorrowIcon(burst, "ShieldIron", "ShieldWood", "FineWood");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null)
                return false;

            float power = SpellScaling.SpellPower(ctx);
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);

            Vector3 origin = caster.transform.position;
            int taunt = SpellEffects.Hash(TauntName);
            // The taunt length scales with power, for example 6 s at power 1.5 gives 9 s.
            float tauntSeconds = Mathf.Max(1f, _tauntSeconds.Value) * power;
            bool bosses = _bosses.Value;

            // The taunt rides a damage-free hit; its duration is encoded in the
            // hit's item level.
            int taunted = 0;
            foreach (Character foe in SpellTargets.FoesInRange(caster, origin, radius))
            {
                // Players and tamed creatures are never taunted; bosses are taunted only when the
                // setting is on.
                if (foe is Player || foe.IsTamed())
                    continue;
                if (foe.IsBoss() && !bosses)
                    continue;
                HitData hit = SpellHits.Make(caster, foe, Aett.Heimdall,
                    foe.transform.position - origin,
                    new HitData.DamageTypes { });
                hit.m_statusEffectHash = taunt;
                // Item level is a short, so the encoded length is clamped to 1..short.MaxValue.
                hit.m_itemLevel = (short)Mathf.Clamp(SpellStatus.EncodeDuration(tauntSeconds), 1, short.MaxValue);
                hit.m_skillLevel = 1f;
                // Only sends reported as successful are counted, and the count feeds just the
                // debug log.
                if (SpellHits.Send(caster, foe, hit))
                    taunted++;
            }

            // The caster's own armor and stagger buff.
            SpellStatus.ApplyBaseDuration(caster, SpellEffects.Hash(SelfName), power);

            SpellFx.Play(caster.GetHeadPoint(), Quaternion.identity, "sfx_goblinking_taunt", "sfx_fader_taunt");
            SpellFx.Play(origin, Quaternion.identity, "fx_gjall_taunt", "fx_Fader_Roar");
            SpellFx.Play(caster.GetCenterPoint(), "fx_shield_start_frost");
            SpellRunes.CastGlyph(caster, RuneId, 1.1f, ctx.AimDirection);
            // The rune ring is capped at 6 m across the visuals regardless of the taunt radius.
            SpellRunes.Ring(origin, RuneId, Mathf.Min(radius, 6f));
            // The aura matches the buff's unscaled Seconds.
            SpellRunes.Aura(caster, RuneId, Seconds, SpellRunes.AuraScaleFor(caster));

            RunicConfig.LogDebug("Heimdall: Gjallar Call taunted " + taunted + " foe(s).");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            // Burst needs only a living owner; it checks no target.
            if (ctx.Owner == null || ctx.Owner.IsDead())
                return;
            // The amount is capped at BurstMaxArmor, and anything under 1 armor is skipped.
            float amount = Mathf.Min(SpellScaling.BurstAmount(ctx, _burstShare.Value), BurstMaxArmor);
            if (amount < 1f)
                return;
            SpellStatus.ApplyBaseDuration(ctx.Owner, SpellEffects.Hash(BurstName), amount);
            // When the burst came from armor, the owner is passed to Proc; otherwise null.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? ctx.Owner : null);
        }
    }

    /// <summary>
    /// Self buff for Gjallar's Call: scaled additional armor plus a stagger
    /// resistance. A negative m_staggerModifier shrugs off a share of every
    /// stagger the caster takes.
    /// </summary>
    public class GjallarStats : ScaledStats
    {
        /// <summary>
        /// Base stagger share before magnitude scaling.
        /// </summary>
        public float BaseStaggerResist;

        protected override void ApplyMagnitude(float m)
        {
            base.ApplyMagnitude(m);
            // Scaled by magnitude and capped: 0.5 at magnitude 1.5 gives -0.75, and at magnitude 2
            // it would be 1.0, capped to -0.9.
            m_staggerModifier = -Mathf.Clamp(BaseStaggerResist*m, 0f, 0.9f);
        }
    }
}
