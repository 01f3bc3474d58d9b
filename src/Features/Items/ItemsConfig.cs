using BepInEx.Configuration;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    /// <summary>All Items balance, bound from Plugin.Awake.</summary>
    internal static class ItemsConfig
    {
        /// <summary>
        /// Every entry is null until Bind runs. ItemsFeature.Init binds before registering any
        /// stage.
        /// </summary>
        internal static ConfigEntry<int> DuplicateTabletShards;

        // Armor: each class scales the armor value its pieces take from their donor.
        internal static ConfigEntry<float> ArmorMultiplierMage;
        internal static ConfigEntry<float> ArmorMultiplierSpellSword;
        internal static ConfigEntry<float> ArmorMultiplierPaladin;
        internal static ConfigEntry<float> MageEitrRegenBonus;
        // Armor material: shards of the tier's biome.
        internal static ConfigEntry<int> ArmorShardsPerPiece;
        internal static ConfigEntry<int> ArmorShardsPerUpgrade;

        /// <summary>Raised whenever a bound value changes, locally or from the server,
        /// so the armor and station recipes can be re-applied.</summary>
        internal static event System.Action Changed;

        /// <summary>Binds every value as a server-synced entry on Runic's config file.</summary>
        internal static void Bind()
        {
            DuplicateTabletShards = Synced("Items - Tablets", "Duplicate Tablet Shards", 2,
                "Rune Shards of the rune's tier given when you use a tablet of a rune you already know.",
                new AcceptableValueRange<int>(0, 50));

            ArmorMultiplierMage = Synced("Items - Armor", "Mage Armor Multiplier", 1f,
                "Scales the armor value Mage pieces take from their vanilla donor.",
                new AcceptableValueRange<float>(0.1f, 5f));
            ArmorMultiplierSpellSword = Synced("Items - Armor", "SpellSword Armor Multiplier", 1f,
                "Scales the armor value SpellSword pieces take from their vanilla donor.",
                new AcceptableValueRange<float>(0.1f, 5f));
            ArmorMultiplierPaladin = Synced("Items - Armor", "Paladin Armor Multiplier", 1f,
                "Scales the armor value Paladin pieces take from their vanilla donor.",
                new AcceptableValueRange<float>(0.1f, 5f));
            MageEitrRegenBonus = Synced("Items - Armor", "Mage Eitr Regen Bonus", 0.05f,
                "Eitr regen added to each Mage piece on top of its donor's (0.05 = +5%).",
                new AcceptableValueRange<float>(0f, 1f));
            ArmorShardsPerPiece = Synced("Items - Armor", "Shards Per Piece", 3,
                "Rune Shards (of the armor tier's biome) each class armor piece costs to craft.",
                new AcceptableValueRange<int>(0, 50));
            ArmorShardsPerUpgrade = Synced("Items - Armor", "Shards Per Upgrade", 1,
                "Rune Shards each quality upgrade of a class armor piece costs.",
                new AcceptableValueRange<int>(0, 50));
        }

        // Every value here is server-synced, so every client agrees on it.
        private static ConfigEntry<T> Synced<T>(string section, string key, T value,
                                                string description, AcceptableValueBase range)
        {
            // The AcceptableValueRange makes BepInEx clamp out-of-range values, so a multiplier of
            // 9 is held to 5.
            ConfigEntry<T> e = RunicConfig.Synced(RunicConfig.File, section, key, value,
                new ConfigDescription(description, range));
            // A value changing after the item stages ran re-applies them.
            e.SettingChanged += delegate { RaiseChanged(); };
            return e;
        }

        private static void RaiseChanged()
        {
            // Caught so that a failing handler is logged instead of escaping into the setting
            // change. A throw still skips any later subscribers.
            try { Changed?.Invoke(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Runic: re-applying Items config failed: " + e);
            }
        }

        internal static float ArmorMultiplier(RunicClass c)
        {
            switch (c)
            {
                case RunicClass.Mage:      return ArmorMultiplierMage.Value;
                case RunicClass.SpellSword: return ArmorMultiplierSpellSword.Value;
                case RunicClass.Paladin:   return ArmorMultiplierPaladin.Value;
                // Any other class keeps its donor's armor unchanged, with a multiplier of 1.
                default:                   return 1f;
            }
        }
    }
}
