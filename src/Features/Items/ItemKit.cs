using System;
using System.Linq;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    /// <summary>Shared helpers for Runic's items: donor lookups, recipe requirements and
    /// item preparation - always looked up from ObjectDB at apply time.</summary>
    internal static class ItemKit
    {
        // Biome name per tier, indexing the tier directly (tier 1 .. 8).
        internal static readonly string[] TierBiomeName =
            { "", "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

        /// <summary>True when a Unity object is neither null nor destroyed.</summary>
        internal static bool IsAlive(UnityEngine.Object o) { return o != null; }

        /// <summary>The in-game name of a rune's biome: its tier's biome, or "The
        /// Wastes" for the Wastes-only runes - whose tablet and shard say so in words
        /// rather than pretending a tier number.</summary>
        internal static string BiomeNameOf(RuneDef r)
        {
            // Index 0 is a placeholder, so a tier number indexes the array directly. A tier
            // outside 0..8 throws, and a null rune reads as tier 1.
            return r != null && r.WastesOnly ? "The Wastes" : TierBiomeName[r != null ? r.Tier : 1];
        }

        /// <summary>A rune's shard kind: the tier's shard, or the Wastes shard.</summary>
        internal static string ShardBiomeOf(RuneDef r)
        {
            // This is the same lookup, but it gives "Wastes" rather than "The Wastes" because it
            // is worded into "... Rune Shards".
            return r != null && r.WastesOnly ? "Wastes" : TierBiomeName[r != null ? r.Tier : 1];
        }

        /// <summary>"Freyr's" / "Heimdall's" / "Tyr's", for an aett's name in flavour text.</summary>
        internal static string AettName(Aett a)
        {
            // Any other value, including an undefined one, reads as Tyr's.
            return a == Aett.Freyr ? "Freyr's" : a == Aett.Heimdall ? "Heimdall's" : "Tyr's";
        }

        /// <summary>First name in the fallback list that resolves to a prefab with a
        /// readable icon; the last name if none do, the first if ObjectDB is not up yet.</summary>
        internal static string PickItemDonor(params string[] names)
        {
            ObjectDB db = ObjectDB.instance;
            // names must hold at least one entry, because both fallbacks index into it.
            if (db == null) return names[0];
            foreach (string name in names)
            {
                UnityEngine.GameObject go = db.GetItemPrefab(name);
                ItemDrop drop = IsAlive(go) ? go.GetComponent<ItemDrop>() : null;
                var icons = drop?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null) return name;
            }
            // The last name is returned even when it did not resolve either.
            return names[names.Length - 1];
        }

        /// <summary>A live prefab's shared data, or null if ObjectDB has already let it go.</summary>
        internal static ItemDrop.ItemData.SharedData DonorShared(string donorName)
        {
            // A destroyed prefab counts as missing, just like an unknown name.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(donorName) : null;
            if (!IsAlive(go)) return null;
            return go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }

        /// <summary>One real Recipe requirement, looked up from ObjectDB at apply time;
        /// null when both amounts are zero or the material is missing.</summary>
        internal static Piece.Requirement Req(string itemName, int amount, int perLevel = 0, bool recover = true)
        {
            // A zero base amount with a positive per-level amount still yields an upgrade-only
            // cost.
            if (amount <= 0 && perLevel <= 0) return null;
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            ItemDrop drop = IsAlive(go) ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning("Runic: material '" + itemName +
                    "' not found in ObjectDB - dropped from a cost.");
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = amount,
                m_amountPerLevel = perLevel,
                m_recover = recover
            };
        }

        /// <summary>Requirement lists may contain dropped (null) entries; this removes them.</summary>
        internal static Piece.Requirement[] Reqs(params Piece.Requirement[] reqs)
        {
            // The remaining entries keep their order.
            return reqs.Where(r => r != null).ToArray();
        }

        /// <summary>A field-for-field copy of a requirement.</summary>
        internal static Piece.Requirement Copy(Piece.Requirement r)
        {
            // This is a new instance, so edits to the copy leave the source requirement alone.
            return new Piece.Requirement
            {
                m_resItem = r.m_resItem,
                m_amount = r.m_amount,
                m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
                m_amountPerLevel = r.m_amountPerLevel,
                m_upgraderResource = r.m_upgraderResource,
                m_recover = r.m_recover
            };
        }

        /// <summary>First enabled recipe producing the given item prefab, from the live
        /// ObjectDB list, preferring an enabled one. Returns a disabled match only if no
        /// enabled match exists. Null item entries are skipped.</summary>
        internal static Recipe FindRecipeFor(string itemPrefabName)
        {
            var recipes = ObjectDB.instance?.m_recipes;
            if (recipes == null) return null;
            Recipe disabledMatch = null;
            foreach (var r in recipes)
            {
                // Matched on the exact prefab name. The first enabled match in list order wins.
                if (r == null || !IsAlive(r.m_item) || r.m_item.gameObject.name != itemPrefabName) continue;
                if (r.m_enabled) return r;
                if (disabledMatch == null) disabledMatch = r;
            }
            return disabledMatch;
        }

        /// <summary>Clone bookkeeping shared by the crafted items: point the drop at the
        /// clone, swap in the name and description tokens, and clear the DLC/quest/set
        /// links that would hide or tag the clone.</summary>
        internal static ItemDrop.ItemData.SharedData PrepareItem(UnityEngine.GameObject clone,
                                                                 string nameToken, string descToken)
        {
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData?.m_shared == null) return null;                     // Unity bool: null or destroyed

            // The drop prefab is pointed at the clone rather than at the donor it was copied from.
            drop.m_itemData.m_dropPrefab = clone;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = nameToken;
            shared.m_description = descToken;
            shared.m_dlc = "";
            shared.m_questItem = false;
            // Clones are always teleportable, whatever the donor allowed.
            shared.m_teleportable = true;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;   // a donor may name another set's effect; clear it
            return shared;
        }
    }
}
