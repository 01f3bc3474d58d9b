/*
 * Clones donor items into Runic items: one socket tablet per catalog rune, shards for tiers 1 to
 * 8, a wastes shard and a spellbook. Each clone is renamed through ItemKit.PrepareItem, gets its
 * shared data overridden and an icon, and is then registered. Ensure() builds the spellbook first,
 * then the tablets, then the shards. BuildLookup() separately fills TabletRunes, which maps each
 * tablet prefab name back to its rune. Name tokens come from fixed patterns, so the builder and
 * ShardNameTokenFor produce the same strings.
 */
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    // Builds the Runic-owned basic item prefabs: socket tablets, shards and the spellbook,
    // each cloned from a donor item and registered in the object DB (tablets and shards in
    // ZNetScene too, once it is up).
    internal static class BasicItems
    {
        // --- Runtime lists ----------------------------------------------------------
        // Tablet prefab name -> rune; BuildLookup() empties and refills it in catalog order.
        internal static readonly Dictionary<string, RuneDef> TabletRunes = new Dictionary<string, RuneDef>();
        internal const string SpellbookDonor = "TrinketBronzeHealth";
        internal const string ShardWastesNameToken = "$runic_shard_wastes";

        /// <summary>
        /// Tried in this order through ItemKit.PickItemDonor. The pick made on the first rune is
        /// kept for the rest; while none is found, it is tried again for each rune.
        /// </summary>
        static readonly string[] TabletDonors = { "LastBossGate_RuneTile", "SharpeningStone" };
        const string ShardDonor = "Crystal";

        // Keyed by the tablet's prefab name.
        internal static void BuildLookup()
        {
            // Cleared first so runes gone from the catalog drop out. Two runes with the same
            // tablet name leave the later one.
            TabletRunes.Clear();
            foreach (RuneDef d in RuneCatalog.All)
                TabletRunes[RunicIds.Tablet(d.Id)] = d;
        }

        /// <summary>
        /// For a rune Id "Fire" this gives "$runic_tablet_fire".
        /// </summary>
        internal static string TabletNameToken(RuneDef r) { return "$runic_tablet_" + r.Id.ToLowerInvariant(); }
        /// <summary>
        /// Tier 3 gives "$runic_shard_t3".
        /// </summary>
        internal static string ShardNameToken(int tier) { return "$runic_shard_t" + tier; }
        // Wastes-only runes use the wastes shard's name; all others the shard of their tier.
        internal static string ShardNameTokenFor(RuneDef r)
        {
            // A null rune falls back to the tier-1 token. A non-wastes tier-4 rune gives
            // "$runic_shard_t4", and a wastes-only rune gets the wastes token whatever its tier.
            return r == null || !r.WastesOnly ? ShardNameToken(r != null ? r.Tier : 1) : ShardWastesNameToken;
        }

        // --- Builder ----------------------------------------------------------------

        internal static void Ensure()
        {
            EnsureSpellbook();

            // One socket tablet per rune, cloned from the first available tablet donor.
            string donor = null;
            foreach (RuneDef r in RuneCatalog.All)
            {
                if (donor == null) donor = ItemKit.PickItemDonor(TabletDonors);
                GameObject tab = PrefabCloner.CloneItem(donor, RunicIds.Tablet(r.Id));
                // A failed clone skips only this rune.
                if (tab == null) continue;
                ItemDrop.ItemData.SharedData sd = ItemKit.PrepareItem(tab, TabletNameToken(r),
                    TabletNameToken(r) + "_desc");
                // Without shared data the clone is still registered, just without these overrides.
                if (sd != null)
                {
                    sd.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    // Tablets stack to 20 at 0.5 weight each and have a single quality level.
                    sd.m_maxStackSize = 20;
                    sd.m_maxQuality = 1;
                    sd.m_weight = 0.5f;
                    sd.m_value = 0;
                    // Removes any equip effect carried over from the donor.
                    sd.m_equipStatusEffect = null;
                    ItemIcons.ApplyTablet(sd, r);
                }
                PrefabCloner.RegisterInObjectDb(tab);
                PrefabCloner.RegisterInZNetScene(tab);
            }

            // Tiers 1 to 8 inclusive; the icon file follows the tier, e.g. t = 3 uses
            // "shard_T3.png".
            for (int t = 1; t <= 8; t++)
            {
                GameObject shard = PrefabCloner.CloneItem(ShardDonor, RunicIds.Shard(t));
                if (shard == null) continue;
                ItemDrop.ItemData.SharedData sd = ItemKit.PrepareItem(shard, ShardNameToken(t),
                    ShardNameToken(t) + "_desc");
                if (sd != null)
                {
                    sd.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    sd.m_maxStackSize = 50;
                    sd.m_maxQuality = 1;
                    sd.m_weight = 0.2f;
                    sd.m_value = 0;
                    sd.m_equipStatusEffect = null;
                    ItemIcons.Apply(sd, "shard_T" + t + ".png");
                }
                PrefabCloner.RegisterInObjectDb(shard);
                PrefabCloner.RegisterInZNetScene(shard);
            }

            // Wastes-only shard.
            GameObject wasteShard = PrefabCloner.CloneItem(ShardDonor, "Runic_Shard_Wastes");
            if (wasteShard != null)
            {
                ItemDrop.ItemData.SharedData sd = ItemKit.PrepareItem(wasteShard, ShardWastesNameToken,
                    "$runic_shard_wastes_desc");
                if (sd != null)
                {
                    sd.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    sd.m_maxStackSize = 50;
                    sd.m_maxQuality = 1;
                    sd.m_weight = 0.2f;
                    sd.m_value = 0;
                    sd.m_equipStatusEffect = null;
                    ItemIcons.Apply(sd, ItemIcons.WastesShard());
                }
                PrefabCloner.RegisterInObjectDb(wasteShard);
                PrefabCloner.RegisterInZNetScene(wasteShard);
            }
        }

        static void EnsureSpellbook()
        {
            GameObject sb = PrefabCloner.CloneItem(SpellbookDonor, "Runic_Spellbook");
            // Without the donor, no spellbook is built or registered.
            if (sb == null) return;
            ItemDrop.ItemData.SharedData sd = ItemKit.PrepareItem(sb, "$runic_spellbook", "$runic_spellbook_desc");
            if (sd != null)
            {
                // As a trinket, every stat modifier below is zeroed, so the spellbook carries none
                // of the donor's bonuses.
                sd.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
                ItemIcons.Apply(sd, "spellbook.png");
                sd.m_maxStackSize = 1;
                sd.m_maxQuality = 1;
                sd.m_weight = 1f;
                sd.m_value = 0;
                sd.m_useDurability = false;
                // Clears the donor's adrenaline effect and capacity.
                sd.m_fullAdrenalineSE = null;
                sd.m_maxAdrenaline = 0f;
                sd.m_equipStatusEffect = null;
                sd.m_movementModifier = 0f;
                sd.m_homeItemsStaminaModifier = 0f;
                sd.m_heatResistanceModifier = 0f;
                sd.m_jumpStaminaModifier = 0f;
                sd.m_attackStaminaModifier = 0f;
                sd.m_blockStaminaModifier = 0f;
                sd.m_dodgeStaminaModifier = 0f;
                sd.m_swimStaminaModifier = 0f;
                sd.m_sneakStaminaModifier = 0f;
                sd.m_runStaminaModifier = 0f;
                sd.m_eitrRegenModifier = 0f;
                sd.m_armor = 0f;
                sd.m_armorPerLevel = 0f;
                sd.m_damageModifiers = new List<HitData.DamageModPair>(); // strip the donor's resistances
            }
            // The spellbook is registered in the object DB only.
            PrefabCloner.RegisterInObjectDb(sb);
        }
    }
}
