namespace CalneVio.Core
{
    // Every identifier Runic stamps onto game data: prefab names, ZDO keys, player custom-data
    // keys, and item custom-data keys. The ZDO and custom-data keys are persisted in world and
    // character saves, so their values must not change.
    public static class RunicIds
    {
        /// <summary>
        /// Prefab names built here follow PrefabCloner's rule: no '(' and no space.
        /// </summary>
        public const string Spellbook = "Runic_Spellbook";
        public const string ShardWastes = "Runic_Shard_Wastes";
        public const string RuneStone = "Runic_RuneStone";
        public const string Station = "Runic_Station";

        // ---- Player custom data keys -------------------------------------------------------------
        public const string PlayerLearned = "calnevio.learned";
        public const string PlayerCooldowns = "calnevio.cooldowns";
        public const string PlayerGlowColor = "calnevio.glowcolor";       // hex RRGGBB: the caster's armor-rune glow color

        // ---- Item custom data keys ---------------------------------------------------------------
        public const string ItemInscription = "calnevio.inscription";
        public const string ItemLoadout = "calnevio.loadout";

        // ---- ZDO keys ------------------------------------------------------------------------------
        public const string ZdoCharge = "calnevio_charge";
        public const string ZdoInscribed = "calnevio_inscribed";
        public const string ZdoInscribed2 = "calnevio_inscribed2";
        public const string ZdoArmorInscribed = "calnevio_armor_inscribed";
        public const string ZdoArmorCharge = "calnevio_armor_charge";
        /// <summary>
        /// Must stay equal to the literal RunicGlowColor hashes for its ZDO key.
        /// </summary>
        public const string ZdoGlowColor = "calnevio_glow_color";        // armor-rune glow tint on the player's ZDO
        public const string ZdoStoneRune = "calnevio_stone_rune";
        public const string ZdoChestToppedUp = "calnevio_chest_topup";
        public const string ZdoStoneSnap = "calnevio_stone_snap";
        public const string ZdoDungeonSeeded = "calnevio_dungeon_seeded";

        // ---- Tablet prefab names: "Runic_Tablet_" + the rune id --
        // (never contains '(' or a space - PrefabCloner refuses such names).
        public static string Tablet(string runeId) { return "Runic_Tablet_" + runeId; }

        /// <summary>
        /// Example: Shard(3) gives "Runic_Shard_T3".
        /// </summary>
        public static string Shard(int tier) { return "Runic_Shard_T" + tier; }

        // The shard for a rune: the Wastes shard for a WastesOnly rune, otherwise its tier's shard.
        public static string ShardFor(RuneDef rune)
        {
            // A null rune falls back to the tier 1 shard, "Runic_Shard_T1".
            return rune != null && rune.WastesOnly ? ShardWastes : Shard(rune != null ? rune.Tier : 1);
        }

        // ---- Armor piece prefab names -----
        public static string Armor(RunicClass cls, int tier, string slot) { return string.Format("Runic_Armor_{0}_T{1}_{2}", cls, tier, slot); }

        // StatusEffect name for the set bonus per class.
        public static string SetEffect(RunicClass cls) { return "Runic_SE_Set_" + cls; }

        // The station extension prefab name per tier.
        public static string StationExtension(int tier) { return "Runic_Station_Ext" + tier; }

        // The skill display name token, from the lower-cased skill key.
        public static string SkillToken(Aett aett) { return "$runic_skill_" + SkillKey[(int)aett].ToLowerInvariant(); }

        /// <summary>
        /// The order must follow Aett's numeric values, and SkillToken throws for any value outside
        /// 0..2. Example: index 0 gives "$runic_skill_freyrsaett".
        /// </summary>
        public static readonly string[] SkillKey = { "FreyrsAett", "HeimdallsAett", "TyrsAett" }; // indexed by (int)Aett
    }
}
