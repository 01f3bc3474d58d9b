/*
 * Creates the settings for rune stones, chests, drops and compatibility in the config file through
 * RunicConfig.Synced, when Bind runs. The fields stay null until then, which is why NinefallLinkOn
 * treats a missing entry as on. Other World code reads the .Value of these entries, for example
 * DuplicateShards as the shard count when a stone breaks.
 */
using BepInEx.Configuration;
using CalneVio.Core;

namespace CalneVio.Features.World
{
    /// <summary>Runic.cfg World sections: stones per dungeon/camp, (dungeon) chest loot, boss drop behaviour and drop rates.</summary>
    internal static class WorldConfig
    {
        /// <summary>
        /// Section and key strings identify entries in the file, so renaming either puts the
        /// setting under a new entry and leaves the old value unread.
        /// </summary>
        private const string StonesSection = "World - Rune Stones";
        private const string ChestsSection = "World - Chests";
        private const string DropsSection = "World - Drops";
        private const string CompatSection = "World - Compatibility";

        /// <summary>
        /// 0 turns off stones in new dungeons; the range caps it at 10.
        /// </summary>
        internal static ConfigEntry<int> StonesPerDungeon;
        internal static ConfigEntry<int> StonesPerCamp;
        /// <summary>
        /// One string of comma-separated location prefab names, not a list entry; the default joins
        /// them with no spaces.
        /// </summary>
        internal static ConfigEntry<string> CampLocations;
        /// <summary>
        /// The amount passed to DropShards when a stone breaks; 0 still breaks the stone but drops
        /// no shards.
        /// </summary>
        internal static ConfigEntry<int> DuplicateShards;
        /// <summary>
        /// A per-roll probability from 0 to 1, rolled ChestTabletRolls times (1 to 5).
        /// </summary>
        internal static ConfigEntry<float> ChestTabletChance;
        internal static ConfigEntry<int> ChestTabletRolls;
        internal static ConfigEntry<float> ChestShardChance;
        /// <summary>
        /// Both bounds range from 1 to 20 and are set independently, so Max can be set below Min.
        /// </summary>
        internal static ConfigEntry<int> ChestShardMin;
        internal static ConfigEntry<int> ChestShardMax;
        /// <summary>
        /// A ratio from 1 to 10 between the chance of the area's own tier and of each lower tier; 1
        /// makes every tier that qualifies equally likely.
        /// </summary>
        internal static ConfigEntry<int> ChestOwnTierWeight;
        /// <summary>
        /// How many times each listed spell is entered into the rune pool, from 1 to 50.
        /// </summary>
        internal static ConfigEntry<int> WastesSpellWeight;
        internal static ConfigEntry<bool> BossOnePerPlayer;
        internal static ConfigEntry<float> ShardChanceOneStar;
        internal static ConfigEntry<float> ShardChanceTwoStar;
        /// <summary>
        /// Read through NinefallLinkOn, which is true both when the entry is on and when Bind has
        /// not run yet.
        /// </summary>
        internal static ConfigEntry<bool> NinefallLink;

        /// <summary>False only when the file opted out: Ninefall-only features stand down.</summary>
        internal static bool NinefallLinkOn => NinefallLink == null || NinefallLink.Value;

        /// <summary>
        /// Entries created with a ConfigDescription carry an AcceptableValueRange; CampLocations,
        /// BossOnePerPlayer and NinefallLink use the overload with a plain description and no
        /// range.
        /// </summary>
        internal static void Bind()
        {
            StonesPerDungeon = RunicConfig.Synced(RunicConfig.File, StonesSection, "Stones Per Dungeon", 1,
                new ConfigDescription("Rune stones placed on the room floors of each NEWLY generated dungeon. "
                                      + "Dungeons that already exist get none.", new AcceptableValueRange<int>(0, 10)));
            StonesPerCamp = RunicConfig.Synced(RunicConfig.File, StonesSection, "Stones Per Camp", 1,
                new ConfigDescription("Rune stones placed on the ground near the centre of each NEWLY generated camp "
                                      + "(see Camp Locations).", new AcceptableValueRange<int>(0, 5)));
            CampLocations = RunicConfig.Synced(StonesSection, "Camp Locations",
                "WoodVillage1,WoodFarm1,Greydwarf_camp1,GoblinCamp2,StoneTower1,StoneTower3,"
                + "Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3,CharredFortress,"
                + "NorthVillage,LumberCamp",
                "Comma-separated location prefab names that count as camps and get rune stones when first generated.");
            DuplicateShards = RunicConfig.Synced(RunicConfig.File, StonesSection, "Duplicate Stone Shards", 2,
                new ConfigDescription("Rune Shards (of the rune's tier) dropped where the stone stood when a player "
                                      + "breaks a stone whose rune they already know.", new AcceptableValueRange<int>(0, 20)));

            ChestTabletChance = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Tablet Chance", 0.25f,
                new ConfigDescription("Chance of each tablet roll (see Tablet Rolls) that a dungeon/camp chest gets a "
                                      + "rune tablet of the area's tier or lower. Rolled with the chest's own loot: "
                                      + "when it fills, in every personal share of a per-player loot mod such as "
                                      + "HearthShare, and once as the one-time top-up for chests that existed before "
                                      + "the mod.", new AcceptableValueRange<float>(0f, 1f)));
            ChestTabletRolls = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Tablet Rolls", 1,
                new ConfigDescription("How many times a chest rolls Tablet Chance (with its loot, and once for the "
                                      + "top-up). Each success adds a DIFFERENT rune; a full chest takes nothing more.",
                                      new AcceptableValueRange<int>(1, 5)));
            ChestShardChance = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Shard Chance", 0.35f,
                new ConfigDescription("Chance that a dungeon/camp chest also holds Rune Shards of the area's tier "
                                      + "(Wastes Rune Shards in The Wastes), rolled with the chest's own loot like "
                                      + "Tablet Chance: when it fills, in every personal share of a per-player loot "
                                      + "mod such as HearthShare, and once as the top-up for chests that filled "
                                      + "before Runic 0.2.1.", new AcceptableValueRange<float>(0f, 1f)));
            ChestShardMin = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Shard Min", 1,
                new ConfigDescription("Fewest Rune Shards a chest holds when its Shard Chance succeeds.", new AcceptableValueRange<int>(1, 20)));
            ChestShardMax = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Shard Max", 2,
                new ConfigDescription("Most Rune Shards a chest holds when its Shard Chance succeeds (below Shard Min "
                                      + "counts as Shard Min).", new AcceptableValueRange<int>(1, 20)));
            ChestOwnTierWeight = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Own Tier Weight", 3,
                new ConfigDescription("How many times more likely a chest tablet or a NEW rune stone is to be a rune "
                                      + "of the area's OWN tier than of any lower tier. 1 = every rune of the area's "
                                      + "tier or lower equally likely.", new AcceptableValueRange<int>(1, 10)));
            WastesSpellWeight = RunicConfig.Synced(RunicConfig.File, ChestsSection, "Wastes Spell Weight", 5,
                new ConfigDescription("In The Wastes only (and only with The Wastes installed): how many times each "
                                      + "Wastes spell (Oasis Bloom, Sirocco, Sunforge Brand) is entered into the rune "
                                      + "pool of a NEW stone or a chest tablet, next to the normal tier 7 pool. "
                                      + "Higher = the Wastes spells come up more often. Ignored everywhere else.",
                                      new AcceptableValueRange<int>(1, 50)));
            // Off by default, so a boss drops one tablet set per kill.
            BossOnePerPlayer = RunicConfig.Synced(DropsSection, "Boss Tablets One Per Player", false,
                "When on, a boss drops one full set of its tablets for every player within 64 m of the body (at least one set); off = one set per kill.");
            // Stars are split into exactly one and two or more, each with its own 0 to 1 chance of
            // one shard.
            ShardChanceOneStar = RunicConfig.Synced(RunicConfig.File, DropsSection, "Shard Chance 1 Star", 0.15f,
                new ConfigDescription("Chance a 1-star monster drops one Rune Shard of the tier of the biome it died in.",
                                      new AcceptableValueRange<float>(0f, 1f)));
            ShardChanceTwoStar = RunicConfig.Synced(RunicConfig.File, DropsSection, "Shard Chance 2 Star", 0.35f,
                new ConfigDescription("Chance a 2-star (or higher) monster drops one Rune Shard of the tier of the biome it died in.",
                                      new AcceptableValueRange<float>(0f, 1f)));
            // On by default; with it off, a partner realm's biome counts as tier 1 and its realm
            // bosses drop no tablets.
            NinefallLink = RunicConfig.Synced(CompatSection, "Ninefall Link", true,
                "Only matters with Ninefall installed. On: a partner realm's own biome rolls the runes of its Ninefall "
                + "tier in stones, chests and shards, and Ninefall's realm bosses drop their tier's tablets. Off: those "
                + "realms count as tier 1 and those bosses drop no tablets, as without Ninefall.");
        }
    }
}
