using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    // Oasis Bloom: a spring called up where the caster stands. For its duration it
    // heals every ally in the ring each tick and applies a cooling effect that, in
    // the Wastes, lowers the heat meter and grants heat resistance on leaving.
    internal sealed class OasisBloomSpell : FreyrSpellBase
    {
        public const string CoolName = "Runic_SE_OasisCool";
        public const string CoolBurstName = "Runic_SE_OasisCoolBurst";

        private const float Tick = 1f;
        // A tick or two over, so the ring fades rather than winking out.
        private const float Linger = 2.5f;

        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _duration;
        private ConfigEntry<float> _healPerSecond;
        private ConfigEntry<float> _cooling;
        private ConfigEntry<float> _resistSeconds;
        private ConfigEntry<float> _burstShare;
        private ConfigEntry<float> _burstRadius;
        private ConfigEntry<float> _burstCooling;
        private ConfigEntry<float> _burstCoolSeconds;

        public override string RuneId { get { return "OasisBloom"; } }

        protected override void Bind()
        {
            _radius = Cfg("Radius", 8f, "Radius of the spring ring in metres (Paladin set: x1.5).");
            _duration = Cfg("Duration", 10f, "Seconds the ring lasts.");
            _healPerSecond = Cfg("Heal Per Second", 6f, "Health each player in the ring regains per second, before skill and Mage scaling.");
            _cooling = Cfg("Heat Cooling Per Second", 0.15f, "Wastes only: how much of the heat meter (0 to 1; it burns above 0.7) the ring cools per second.");
            _resistSeconds = Cfg("Heat Resistance Seconds", 180f, "Wastes only: seconds of The Wastes' heat resistance a player gets on leaving the ring (0 = none).");
            _burstShare = Cfg("Burst Heal Share", 0.12f, "Burst heal as a share of the inscribed item's power.");
            _burstRadius = Cfg("Burst Radius", 6f, "Allies this close to the wearer share the burst heal, in metres.");
            _burstCooling = Cfg("Burst Heat Cooling Per Second", 0.04f, "Wastes only: how much the burst cools the heat meter per second (it only slows the build-up).");
            _burstCoolSeconds = Cfg("Burst Cooling Seconds", 8f, "Wastes only: how long the burst's cooling lasts.");

            RunicWords.Add(Tok + "_se", "Oasis");
            RunicWords.Add(Tok + "_se_tip", "A cool spring's breath: the heat of the Wastes loosens its hold.");
            RunicWords.Add(Tok + "_burst_se", "Oasis Breeze");
            RunicWords.Add(Tok + "_burst_se_tip", "A faint coolness slows the heat.");
        }

        // Registers the ring's cooling effect and the burst's milder one.
        public override void ItemStage()
        {
            SpellEffects.Ensure<SE_OasisCool>(CoolName, se =>
            {
                se.m_name = Tok + "_se";
                se.m_tooltip = Tok + "_se_tip";
                // The ring re-applies this every 1 s tick, so it ends about 2.5 s after the player
                // leaves the ring or the last tick passes.
                se.m_ttl = Linger;
                se.MaxSeconds = 30f;
                se.CoolPerSecond = Mathf.Max(0f, _cooling.Value);
                se.ResistSeconds = Mathf.Max(0f, _resistSeconds.Value);
                SpellEffects.BorrowIcon(se, "Wet", "Rested", "Frost");
            });
            SpellEffects.Ensure<SE_OasisCool>(CoolBurstName, se =>
            {
                se.m_name = Tok + "_burst_se";
                se.m_tooltip = Tok + "_burst_se_tip";
                // The burst's cooling always lasts at least one second.
                se.m_ttl = Mathf.Max(1f, _burstCoolSeconds.Value);
                se.MaxSeconds = Mathf.Max(1f, _burstCoolSeconds.Value);
                se.CoolPerSecond = Mathf.Max(0f, _burstCooling.Value);
                se.ResistSeconds = 0f; // the burst is modest relief, no resistance
                SpellEffects.BorrowIcon(se, "Wet", "Rested", "Frost");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null || Plugin.Instance == null) return false;

            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            // The tick count is round(duration / Tick), with a minimum of 1. The default 10 s
            // gives 10 ticks, and 2.4 s gives 2.
            float duration = Mathf.Max(1f, _duration.Value);
            Vector3 center = caster.transform.position;
            // Heal per tick equals heal per second only because Tick is 1 second. A different Tick
            // would need this scaled.
            float healPerTick = Mathf.Max(0f, _healPerSecond.Value) * SpellScaling.SpellPower(ctx);

            SpellFx.Play(center, Quaternion.identity, "vfx_MeadSplash", "fx_WaterImpact_Big");
            SpellFx.Play(center, Quaternion.identity, "sfx_land_water", "sfx_dverger_heal_start");
            SpellRunes.CastGlyph(caster, RuneId, 0.9f, ctx.AimDirection);
            SpellRunes.Ring(center, RuneId, radius);

            // The spring runs as a coroutine on the plugin, so it outlives this call. That is why
            // Plugin.Instance must exist.
            Plugin.Instance.StartCoroutine(Spring(caster, center, radius, Mathf.Max(1, Mathf.RoundToInt(duration / Tick)), healPerTick));
            return true;
        }

        private IEnumerator Spring(Player caster, Vector3 center, float radius, int ticks, float healPerTick)
        {
            int cool = SpellEffects.Hash(CoolName);
            for (int i = 0; i < ticks; i++)
            {
                // The spring stops early once the caster object is gone or no scene is loaded.
                if (caster == null || ZNetScene.instance == null) yield break;
                // The centre stays at the cast point, so the ring does not follow the caster.
                foreach (Player p in SpellTargets.AlliesInRange(caster, center, radius, true))
                {
                    if (healPerTick > 0f) p.Heal(healPerTick, true);
                    SpellStatus.Apply(p, cool, Linger, 1f, true);
                    SpellRunes.Aura(p, RuneId, Linger, 0.7f);
                }
                // Every third tick (i = 2, 5, 8) redraws the ring, so the default 10 ticks give
                // three redraws.
                if (i % 3 == 2)
                {
                    SpellRunes.Ring(center, RuneId, radius);
                    SpellFx.Play(center, Quaternion.identity, "vfx_MeadSplash");
                }
                // The first tick heals at once on cast, and the wait comes after each tick.
                yield return new WaitForSeconds(Tick);
            }
        }

        // Item burst: heals the wearer and allies close by; from armour it also
        // applies the burst's cooling effect to the wearer.
        public override void Burst(BurstContext ctx)
        {
            Character caster = ctx.Owner;
            if (caster == null || caster.IsDead()) return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // With no heal amount, the cooling and the proc still happen.
            if (amount > 0f)
            {
                foreach (Player p in SpellTargets.AlliesInRange(caster, caster.transform.position, Mathf.Max(1f, _burstRadius.Value), true))
                {
                    p.Heal(amount, true);
                    SpellFx.Play(p.GetCenterPoint(), Quaternion.identity, "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
                }
            }
            // Only a burst from armour cools. The proc gets the wearer as its target only in that
            // case.
            if (ctx.FromArmor)
                SpellStatus.Apply(caster, SpellEffects.Hash(CoolBurstName), Mathf.Max(1f, _burstCoolSeconds.Value), 1f, true);
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? caster : null);
        }
    }

    // A spring's cooling: while the local wearer stands in the Wastes it lowers
    // their heat meter each frame, and when it ends after having cooled them it
    // grants the Wastes heat resistance.
    public class SE_OasisCool : StatusEffect
    {
        // How much of the heat meter (0..1, 0.7 is where it starts to burn) is
        // cooled per second, and how long the heat resistance lasts on leaving.
        public float CoolPerSecond = 0.15f;
        public float ResistSeconds = 180f;

        // Upper bound for the effect's duration, applied at SetLevel.
        public float MaxSeconds = 30f;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // The ttl is set before the base call. DurationOf takes the configured ttl together
            // with MaxSeconds as the cap.
            m_ttl = SpellStatus.DurationOf(itemLevel, m_ttl, MaxSeconds);
            base.SetLevel(itemLevel, skillLevel);
        }

        private bool _cooled;
        private float _checkTimer;
        private bool _inWastes;

        // Only the local player's own heat meter is cooled; the biome is checked
        // every half second.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Remote carriers and zero cooling never set _cooled, so they never earn resistance in
            // Stop.
            if (m_character == null || m_character != Player.m_localPlayer || CoolPerSecond <= 0f) return;

            _checkTimer -= dt;
            if (_checkTimer <= 0f)
            {
                // The biome lookup runs at most every 0.5 s. The timer starts at zero, so the
                // first frame checks at once.
                _checkTimer = 0.5f;
                _inWastes = WastesCompat.IsWastesAt(m_character.transform.position);
            }
            if (!_inWastes) return;

            // For example, 0.15 per second takes the meter from 0.7 down to 0.4 in 2 s. It never
            // drops below 0.
            m_character.m_lavaHeatLevel = Mathf.Max(0f, m_character.m_lavaHeatLevel - CoolPerSecond * dt);
            _cooled = true;
        }

        // A spring that actually cooled the living local wearer leaves heat
        // resistance behind, lasting ResistSeconds.
        public override void Stop()
        {
            base.Stop();
            try
            {
                // A wearer who never stood in the Wastes while carrying the effect gets no
                // resistance.
                if (!_cooled || ResistSeconds <= 0f) return;
                if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead()) return;
                SEMan sem = m_character.GetSEMan();
                if (sem == null) return;
                // The resistance's ttl is overwritten after it is added, so ResistSeconds decides
                // how long it lasts.
                StatusEffect resist = sem.AddStatusEffect(WastesCompat.HeatResistHash, true, 0, 0f);
                if (resist != null) resist.m_ttl = ResistSeconds;
            }
            catch (System.Exception e)
            {
                // A failure here is only logged, so Stop never throws out to its caller.
                RunicConfig.LogDebug("Runic Freyr: Oasis Bloom's heat resistance was not granted: " + e.Message);
            }
        }
    }
}
