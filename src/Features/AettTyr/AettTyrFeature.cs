/*
 * Registers a group of twelve spells and their English words, and defines two of the spells and
 * the status effect one of them uses. Init must run first: it starts SpellCore, adds the words,
 * and builds and registers each spell. It also hands BuildEffects to RunicRegistry as an item
 * stage, so status effects are built only when that stage runs. Berkano heals an ally under the
 * crosshair or the caster. Dagaz staggers nearby foes and blinds the non-player ones with
 * SE_TyrBlind, which keeps a creature's AI from holding or finding a target.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>Aett Tyr: honourable aggression.</summary>
    public sealed class AettTyrFeature : IRunicFeature
    {
        /// <summary>
        /// Starts empty, so BuildEffects does nothing if the item stage runs before Init has filled
        /// the array.
        /// </summary>
        private TyrSpell[] _spells = new TyrSpell[0];

        public string Name { get { return "AettTyr"; } }
        /// No patches of its own.
        public Type[] PatchTypes { get { return Type.EmptyTypes; } }

        /// <summary>
        /// The order matters: spells must be registered before Othala declares its cancel rule, and
        /// effects are only queued here, not built.
        /// </summary>
        public void Init()
        {
            SpellCore.Init();

            AddWords();
            // Kept in a local so DeclareCancelRule can be called on the same instance once every
            // spell is registered.
            Othala othala = new Othala();
            _spells = new TyrSpell[]
            {
                new Tiwaz(), new Berkano(), new Laguz(), new Ehwaz(),
                new Mannaz(), new Ingwaz(), new Dagaz(),
                othala,
                new StormSurge(), new TyrsOath(), new SunforgeBrand(),
                new RallyingLight()
            };
            // Each spell is registered in array order; the same array is what BuildEffects later
            // walks.
            foreach (TyrSpell spell in _spells) SpellRegistry.Register(spell);

            othala.DeclareCancelRule();

            // Passes the method as a callback under this stage label; nothing is built until the
            // registry runs the stage.
            RunicRegistry.AddItemStage("AettTyr status effects", BuildEffects);
        }

        private void BuildEffects()
        {
            // A try per spell means one spell failing to build only loses that spell's effect, and
            // the loop goes on to the rest.
            foreach (TyrSpell spell in _spells)
                try { spell.BuildEffects(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Runic: Feature Lost - " + spell.RuneId + " status effect failed to build. Reason: " + ex);
                }
        }

        /// <summary>Every user facing word this feature shows, in English.</summary>
        private static void AddWords()
        {
            /// ---- spell names -------------------------------------------------
            RunicWords.Add("$runic_spell_tiwaz",      "Tyr's Mark");
            // Keys beginning with "$" are tokens; spell code and messages pass the key, and this
            // table supplies the English text.
            RunicWords.Add("$runic_spell_berkano",    "Birch Bloom");
            RunicWords.Add("$runic_spell_laguz",      "Undertow");
            RunicWords.Add("$runic_spell_ehwaz",      "Sleipnir's Stride");
            RunicWords.Add("$runic_spell_mannaz",     "Kinship");
            RunicWords.Add("$runic_spell_ingwaz",     "Seed of Ing");
            RunicWords.Add("$runic_spell_dagaz",      "Dawnbreak");
            RunicWords.Add("$runic_spell_othala",     "Homecoming");

            /// ---- messages ----------------------------------------------------
            RunicWords.Add("$runic_msg_tyr_notarget",      "No foe in sight");
            // Names ending in "_se_" label status effects, with "_tip" as their tooltip; names
            // with "_msg_" are centre-screen messages.
            RunicWords.Add("$runic_se_tiwaz",              "Tyr's Mark");
            RunicWords.Add("$runic_se_tiwaz_tip",          "Marked by Tyr: every blow lands harder.");
            RunicWords.Add("$runic_msg_berkano_full",      "You are already whole");
            RunicWords.Add("$runic_msg_berkano_allyfull",  "Your ally is already whole");
            RunicWords.Add("$runic_msg_ehwaz_blocked",     "No footing for the stride");
            RunicWords.Add("$runic_se_ehwaz",              "Sleipnir's Stride");
            RunicWords.Add("$runic_se_ehwaz_tip",          "Eight-legged speed carries you.");
            RunicWords.Add("$runic_se_mannaz",             "Kinship");
            RunicWords.Add("$runic_se_mannaz_tip",         "Your kin's war cry steels your arm.");
            RunicWords.Add("$runic_msg_tyr_toofar",        "Too far away");
            RunicWords.Add("$runic_se_dagaz",              "Blinded");
            RunicWords.Add("$runic_se_dagaz_tip",          "Dawn's glare: no foe can be found.");

            RunicWords.Add("$runic_se_stormsurge",      "Shocked");
            RunicWords.Add("$runic_se_stormsurge_tip",  "Lightning through wet skin: stunned and still.");

            RunicWords.Add("$runic_se_tyrsoath",         "Tyr's Oath");
            RunicWords.Add("$runic_se_tyrsoath_tip",     "You stand sworn beside your kin: blows land softer.");
            RunicWords.Add("$runic_se_tyrsoath_armor",   "Oathkeeper");
            RunicWords.Add("$runic_se_tyrsoath_armor_tip","The oath hardens your own hide.");
            RunicWords.Add("$runic_se_tyrsoath_burst",   "Oath's Echo");
            RunicWords.Add("$runic_se_tyrsoath_burst_tip","A brief echo of Tyr's oath: blows land softer.");

            RunicWords.Add("$runic_se_rallyingpurge",    "Rallying Light");
            RunicWords.Add("$runic_msg_rallying_cleansed","Rallying Light washes your afflictions away.");
            RunicWords.Add("$runic_se_rallyingshield",   "Rallied");
            RunicWords.Add("$runic_se_rallyingshield_tip","Tyr's light stands around you: almost nothing can hurt you.");
            RunicWords.Add("$runic_se_rallyingburst",    "Rally's Echo");
            RunicWords.Add("$runic_se_rallyingburst_tip","A brief flare of Tyr's light turns blows aside.");

            RunicWords.Add("$runic_se_othala",        "Homecoming");
            RunicWords.Add("$runic_se_othala_tip",    "Stand still. The hearth calls you home.");
            RunicWords.Add("$runic_msg_othala_noportals", "This world forbids such journeys");
            RunicWords.Add("$runic_msg_othala_items",     "You carry things that cannot travel home");
            RunicWords.Add("$runic_msg_othala_nobed",     "You have no bed to return to");
            RunicWords.Add("$runic_msg_othala_failed",    "The way home is closed for now");
            RunicWords.Add("$runic_msg_othala_hit",       "Homecoming broken by a blow");
            RunicWords.Add("$runic_msg_othala_attack",    "Homecoming broken by your attack");
            RunicWords.Add("$runic_msg_othala_moved",     "Homecoming broken: you moved");
        }
    }

    /// <summary>
    /// Berkano heals instead of damaging. Aimed at an ally it mends them,
    /// otherwise the caster.
    ///
    /// <para>A fraction of the target's max health plus a flat amount, so it
    /// is worth casting at every level.</para>
    ///
    /// <para>The burst heals its owner by a share of the item's power.</para>
    /// </summary>
    public sealed class Berkano : TyrSpell
    {
        /// <summary>
        /// Each field is read through .Value at cast time, so a changed config value takes effect
        /// on the next cast.
        /// </summary>
        private readonly ConfigEntry<float> _flat;
        private readonly ConfigEntry<float> _percent;
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _burstShare;

        /// <summary>
        /// The base constructor receives the rune id; Cfg creates each entry with its default and
        /// description.
        /// </summary>
        public Berkano()
            : base("Berkano")
        {
            _flat = Cfg("Heal Flat", 25f, "Flat health restored, before skill/class scaling.");
            _percent = Cfg("Heal Percent Of Max", 0.15f, "Extra heal as a fraction of the target's max health, before skill/class scaling.");
            _range = Cfg("Ally Range", 30f, "Maximum distance to an ally under the crosshair (x Paladin ally radius). Farther or no ally: heals the caster.");
            _burstShare = Cfg("Burst Heal Share", 0.15f, "Burst self heal as a share of the item's power (damage or block power).");
        }

        /// <summary>
        /// Returns false when the target is already full, so CastPipeline voids the server cooldown
        /// instead of charging it.
        /// </summary>
        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            Character subject = caster;

            // An ally is picked only if the aim target is another living player within AllyRadius
            // of the configured range; otherwise the caster is healed.
            Player ally = ctx.AimTarget as Player;
            if (ally != null && ally != caster && !ally.IsDead() &&
                Vector3.Distance(caster.transform.position, ally.transform.position) <= SpellScaling.AllyRadius(caster, _range.Value))
                subject = ally;

            /// A full target is refused with a reason rather than silently eating
            /// the mana and the cooldown.
            float max = subject.GetMaxHealth();
            // The 0.5 margin counts a target that is a fraction short of full as full; a max of
            // zero or less is refused the same way.
            if (max <= 0f || subject.GetHealth() >= max - 0.5f)
            {
                SpellMessages.Tell(caster,
                    subject == caster ? "$runic_msg_berkano_full" : "$runic_msg_berkano_allyfull");
                return false;
            }

            // Example: flat 25, percent 0.15, max health 200 and a spell power of 1 give (25 + 30)
            // × 1 = 55 health.
            float amount = (_flat.Value + _percent.Value * max) * SpellScaling.SpellPower(ctx);
            subject.Heal(amount, true);

            SpellFx.Play(subject.transform.position,
                "vfx_Potion_health_medium", "vfx_HealthUpgrade");
            SpellFx.Play(subject.transform.position,
                "sfx_Potion_health_medium", "sfx_Potion_health_Start");

            SpellRunes.CastGlyph(caster, RuneId);
            SpellRunes.Burst(subject.GetCenterPoint(), RuneId);
            return true;
        }

        /// <summary>
        /// The burst skips a missing or dead owner, and skips a zero or negative amount, so nothing
        /// plays.
        /// </summary>
        public override void Burst(BurstContext ctx)
        {
            Character owner = ctx.Owner;
            if (owner == null || owner.IsDead()) return;

            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (amount <= 0f) return;

            owner.Heal(amount, true);
            SpellFx.Play(owner.transform.position,
                "vfx_Potion_health_medium", "vfx_HealthUpgrade");
            // An armor-triggered burst shows its proc on the owner; otherwise no character is
            // passed.
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? owner : null);
        }
    }

    /// <summary>
    /// Dagaz: an opening flash. Staggers and blinds everything foe like in
    /// the radius.
    ///
    /// <para>The blind is a status effect that suppresses the target's AI
    /// for its lifetime and clears what it had already acquired.</para>
    /// </summary>
    public sealed class Dagaz : TyrSpell
    {
        /// <summary>
        /// The same name is used to build the effect and, hashed, to apply it, so both must match.
        /// </summary>
        public const string BlindName = "Runic_SE_Dagaz_Blind";

        private readonly ConfigEntry<float> _radius;
        private readonly ConfigEntry<float> _blind;
        private readonly ConfigEntry<bool> _bosses;

        public Dagaz()
            : base("Dagaz")
        {
            _radius = Cfg("Radius", 10f, "Flash radius in metres.");
            _blind = Cfg("Blind Duration", 5f, "Seconds a creature stays blind, before skill/class scaling.");
            _bosses = Cfg("Affect Bosses", false, "When off, bosses are neither staggered nor blinded (by the spell or the burst).");
        }

        internal override void BuildEffects()
        {
            // The built effect's duration is the unscaled config value; SE_TyrBlind.SetLevel and
            // the cast's scaled seconds adjust it later.
            SpellEffects.Ensure<SE_TyrBlind>(BlindName, se =>
            {
                se.m_name = "$runic_se_dagaz";
                se.m_tooltip = "$runic_se_dagaz_tip";
                se.m_ttl = _blind.Value;
            });
        }

        /// <summary>
        /// With "Affect Bosses" off, bosses are skipped by both Cast and Burst.
        /// </summary>
        private bool Allowed(Character c) { return _bosses.Value || !c.IsBoss(); }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            Vector3 at = caster.transform.position;
            // Example: 5 seconds at a spell power of 1.4 gives a 7 second blind.
            float seconds = _blind.Value * SpellScaling.SpellPower(ctx);
            int blind = SpellEffects.Hash(BlindName);

            /// Every foe is staggered; players are never blinded.
            List<Character> foes = SpellTargets.FoesInRange(caster, at, _radius.Value);
            // Foes refused by Allowed get neither the stagger nor the blind.
            for (int i = 0; i < foes.Count; i++)
            {
                Character foe = foes[i];
                if (!Allowed(foe)) continue;

                SpellHits.Stagger(caster, foe, Aett.Tyr, at);
                // Only non-player foes get the blind; its strength argument is fixed at 1.
                if (!(foe is Player))
                    SpellStatus.Apply(foe, blind, seconds, 1f);
            }

            SpellFx.PlayTinted(caster.GetCenterPoint(), Aett.Tyr,
                "vfx_GodExplosion", "fx_redlightning_burst", "fx_eikthyr_stomp");
            SpellRunes.CastGlyph(caster, RuneId, 1.2f);
            SpellRunes.Ring(at, RuneId, _radius.Value);
            SpellRunes.Burst(caster.GetCenterPoint(), RuneId, 1.6f);
            SpellFx.Play(caster.transform.position,
                "sfx_staff_lightning_fire", "sfx_StaffLightning_fire");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            // Falls back to a 5 metre search when the burst has no target of its own.
            Character target = SpellTargets.BurstTarget(ctx, fallbackRange: 5f);
            if (target == null || !Allowed(target))
            {
                // With no valid target, an armor burst still shows its proc on the owner, but
                // nothing is staggered.
                if (ctx.FromArmor && ctx.Owner != null) SpellRunes.Proc(ctx, RuneId, ctx.Owner);
                return;
            }

            // The stagger is pushed from the owner's position, not the target's.
            SpellHits.Stagger(ctx.Owner, target, Aett.Tyr, ctx.Owner.transform.position);
            SpellFx.Play(target.GetCenterPoint(), "fx_redlightning_burst", "vfx_HitSparks");
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? target : null);
        }
    }

    /// <summary>
    /// Forces a creature's AI to stand down for the duration.
    /// </summary>
    public class SE_TyrBlind : StatusEffect
    {
        /// <summary>
        /// Set after the first update so the alert is cleared once; SetLevel resets it for a new
        /// application.
        /// </summary>
        private bool _calmed;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // The duration is recomputed from the item level before the base call sees it.
            m_ttl = SpellStatus.DurationOf(itemLevel, m_ttl);
            _calmed = false;
            base.SetLevel(itemLevel, skillLevel);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            // Only the client that owns the character's network view changes its AI, so the
            // changes do not fight another client.
            if (m_character == null || m_character.m_nview == null || !m_character.m_nview.IsOwner()) return;

            // Creatures whose AI is not a MonsterAI are left untouched.
            MonsterAI ai = m_character.GetBaseAI() as MonsterAI;
            if (ai == null) return;

            /// Dropping the target is what actually stops a creature that is
            /// already charging, not merely preventing a new one being set.
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            // Together with the timer push below: with 3 seconds of blind left and a target timer
            // of 1, the timer becomes 3.1, so no new target is sought before the blind ends.
            ai.m_beenAtLastPos = true;

            /// The AI only scans for a target when this timer runs out.
            ai.m_updateTargetTimer = Mathf.Max(ai.m_updateTargetTimer, GetRemaningTime() + 0.1f);

            /// The alert is cleared once per application, not every frame.
            if (!_calmed)
            {
                _calmed = true;
                // Turning the alert off drops the creature out of its alerted state once the blind
                // begins.
                ai.SetAlerted(false);
            }
        }
    }
}
