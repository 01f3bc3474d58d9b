/*
 * Sets up the inscriptions feature. It lists the patch classes to apply, and Init binds the
 * server-synced cost and charge settings and the local look settings. Init also spawns a hidden,
 * persistent host whose Update and OnGUI drive the inscribe panel. Static helpers map each aett to
 * a paint colour, an accent colour and a localized name. TierMaterial entries are null until Init
 * has bound them.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Inscriptions
{
    /// <summary>
    /// The inscriptions feature: its settings, the rune colours and the host that runs the inscribe panel.
    /// </summary>
    public sealed class InscriptionsFeature : IRunicFeature
    {
        public string Name => "Inscriptions";

        public Type[] PatchTypes => new Type[] {
            typeof(CalneVio.Features.Inscriptions.RunicCharge),
            typeof(CalneVio.Features.Inscriptions.ArmorCharge),
            typeof(CalneVio.Features.Inscriptions.InscriptionSync),
            typeof(CalneVio.Features.Inscriptions.InscriptionUi),
            typeof(CalneVio.Features.Inscriptions.UpgradeCarry),
        };

        internal static ConfigEntry<int> ShardCount, MaterialCount, ParryChargeHits, ArmorHitsToBurst;
        internal static ConfigEntry<float> ArmorBurstPerUpgrade;
        internal static ConfigEntry<string> WastesMaterial;
        internal static ConfigEntry<float> BurstSkillXp;

        // Client-side look of inscribed items: the item glow, its brightness and the rune particles.
        internal static ConfigEntry<bool> ItemGlow, RuneParticles;
        internal static ConfigEntry<float> GlowIntensity;

        /// <summary>True while the Item Glow setting is on.</summary>
        internal static bool ItemGlowOn => ItemGlow != null && ItemGlow.Value;

        /// <summary>
        /// Unlike ItemGlowOn, this reads as on while the entry is still unbound, so particles
        /// default to shown before Init runs.
        /// </summary>
        internal static bool RuneParticlesOn => RuneParticles == null || RuneParticles.Value;

        public void Init()
        {
            ShardCount = RunicConfig.Synced<int>("Inscriptions", "Shard Cost", 3,
                "Rune Shards of the rune's tier spent per inscription.");
            MaterialCount = RunicConfig.Synced<int>("Inscriptions", "Material Cost", 3,
                "Vanilla biome material spent per inscription (the material is set per tier below).");
            // Tiers 1 to 8 bind one entry each from the matching DefaultMaterial slot, so tier 3
            // defaults to "Guck". Index 0 of both arrays is never bound or read here.
            for (int tier = 1; tier <= 8; tier++)
                TierMaterial[tier] = RunicConfig.Synced("Inscriptions", $"Tier {tier} Material", DefaultMaterial[tier],
                    $"Vanilla item prefab spent to inscribe a tier {tier} ({RuneCatalog.TierBiome[tier]}) rune. Empty = none.");
            WastesMaterial = RunicConfig.Synced<string>("Inscriptions", "Wastes Material", "OrichalcumScrap",
                "Vanilla item prefab spent (with the Wastes Rune Shard) to inscribe a Wastes spell. Empty = none.");
            // This entry and the next pass an AcceptableValueRange, so out-of-range values are
            // clamped: 1 to 50 hits here, 0 to 2 per upgrade below. The other synced numbers here
            // carry no range.
            ArmorHitsToBurst = RunicConfig.Synced<int>(RunicConfig.File, "Inscriptions", "Armor Hits To Burst", 5,
                new ConfigDescription("Hits TAKEN while wearing inscribed armor needed to fill the armor charge. When it fills, each different rune on the worn armor bursts once and the charge resets. Separate from the weapon charge.",
                    new AcceptableValueRange<int>(1, 50)));
            ArmorBurstPerUpgrade = RunicConfig.Synced<float>(RunicConfig.File, "Inscriptions", "Armor Burst Per Upgrade", 0.25f,
                new ConfigDescription("Extra armor-burst strength per upgrade level of the inscribed piece (owner 2026-11-27: keep the base values, grow with upgrades). 0.25 = +25% per star above quality 1, so quality 4 bursts at x1.75. Quality 1 is unchanged.",
                    new AcceptableValueRange<float>(0f, 2f)));
            ParryChargeHits = RunicConfig.Synced<int>("Inscriptions", "Charge Per Parry", 1,
                "Runic Charge gained by a parry (perfect block) with an inscribed shield. A plain block gives 1.");
            BurstSkillXp = RunicConfig.Synced<float>("Inscriptions", "Burst Skill XP", 0.1f,
                "Aett skill experience gained each time an inscription bursts (a trickle; casting is the main source).");
            // Local entries stay per client and are not synced, so each player picks their own
            // look for every wearer they see.
            ItemGlow = RunicConfig.Local<bool>("Inscriptions - Client", "Item Glow", false,
                "Off (default since 0.2.2): an inscribed weapon, shield, bow or armor piece keeps its own look, and its rune shows as rune particles, the swing-trail colour, the burst spray and the class-set sparks. " +
                "On: the old glow, which lights and tints the item's own surface (yours and other players'); on most items that washes the whole model out.");
            GlowIntensity = RunicConfig.Local<float>("Inscriptions - Client", "Glow Intensity", 1f,
                "Brightness of the item glow while Item Glow is on. 0 also switches off the burst spray and the class-set sparks. The colour is the wearer's own " +
                "pick in the spellbook.");
            RuneParticles = RunicConfig.Local<bool>("Inscriptions - Client", "Rune Particles", true,
                "Runes dripping, swirling or flying off inscribed weapons, shields and bows in hand (yours and other players'). Each rune moves its own way " +
                "and grows busier as Runic Charge fills.");

            // Runs before the host exists, so the words are registered before the first panel
            // tick.
            InscriptionWords.Register();

            // Each call to Init adds another host, and each host ticks and draws the panel on its
            // own, so Init is meant to run once.
            var host = new GameObject("Runic_InscriptionsHost");
            // Keeps the host alive across scene loads, so the panel keeps ticking after a world
            // load or logout.
            UnityEngine.Object.DontDestroyOnLoad(host);
            // HideAndDontSave keeps the host out of the hierarchy view and out of saved scenes.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<InscriptionsHost>();
        }

        /// <summary>
        /// One rune colour per aett.
        /// </summary>
        internal static Color AettColor(Aett aett)
        {
            // Any aett other than Freyr or Heimdall falls to the default red paint.
            switch (aett)
            {
                case Aett.Freyr:   return new Color(0.86f, 0.80f, 0.36f, 1f);
                case Aett.Heimdall:return new Color(0.66f, 0.86f, 1.00f, 1f);
                default:           return new Color(0.86f, 0.28f, 0.22f, 1f);
            }
        }

        /// <summary>The rune accent colour per aett, separate from the paint.</summary>
        internal static Color AettAccent(Aett aett)
        {
            // Any aett other than Freyr or Heimdall falls to the default grey accent.
            switch (aett)
            {
                case Aett.Freyr:    return new Color(0.55f, 0.85f, 0.35f, 1f);
                case Aett.Heimdall: return new Color(0.95f, 0.98f, 1.00f, 1f);
                default:            return new Color(0.62f, 0.62f, 0.66f, 1f);
            }
        }

        internal static string AettName(Aett aett)
        {
            // Localization.instance must already exist, so call this only once the game's
            // localization is loaded.
            return Localization.instance.Localize(RunicIds.SkillToken(aett));
        }

        /// <summary>Vanilla material a rune needs beyond the shard, per tier 1..8.</summary>
        private static readonly string[] DefaultMaterial = { "", "Resin", "GreydwarfEye", "Guck", "FreezeGland", "Needle", "Eitr", "CharredBone", "NornThread" };
        /// <summary>
        /// Nine slots let a tier number from 1 to 8 index the array directly.
        /// </summary>
        internal static readonly ConfigEntry<string>[] TierMaterial = new ConfigEntry<string>[9];
    }

    /// <summary>Drives the inscribe panel every frame; a failing panel is logged and closed.</summary>
    internal sealed class InscriptionsHost : MonoBehaviour
    {
        /// <summary>
        /// Ticks the panel once per frame. Any exception is logged in full and the panel is closed,
        /// so a broken panel does not stay open.
        /// </summary>
        private void Update()
        {
            try { InscribePanel.Tick(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic Inscriptions: panel tick failed: " + ex);
                InscribePanel.Close();
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, once per GUI event, so InscribePanel.OnGUI
        /// should only draw and handle input. Per-frame logic belongs in Tick.
        /// </summary>
        private void OnGUI()
        {
            try { InscribePanel.OnGUI(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic Inscriptions: panel draw failed: " + ex);
                // Closing here shares the same recovery as a failed tick, so a draw failure also
                // shuts the panel.
                InscribePanel.Close();
            }
        }
    }
}
