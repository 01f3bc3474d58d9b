/*
 * Builds the Runic station's recipes: one for the spellbook and one for each armor definition in
 * ArmorSets.All. Ensure stops early until ObjectDB is ready and StationPieces.Station returns a
 * station, so the station prefab must be built before any recipe appears. Each item keeps a single
 * Recipe in a static cache keyed by prefab name. Every pass rewrites its fields and adds it to
 * ObjectDB.m_recipes only if absent, so repeated passes refresh recipes without duplicating them.
 * Armor costs are the donor item's recipe requirements plus rune shards of the piece's tier.
 */
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Features.Inscriptions;

namespace CalneVio.Features.Items
{
    /// <summary>
    /// The recipes for everything the Runic station crafts: the spellbook and
    /// every rune armor piece. Each item has one standing Recipe, refreshed
    /// and published to ObjectDB on every pass.
    /// </summary>
    internal static class StationRecipes
    {
        internal static void Ensure()
        {
            if (!PrefabCloner.IsObjectDbReady())
            {
                return;
            }
            CraftingStation station = StationPieces.Station;
            if (station == null)
            {
                // Withhold every recipe until the station prefab exists.
                RunicConfig.LogDebug("Items: Runic station not built yet - station recipes withheld this pass.");
                return;
            }
            EnsureSpellbook(station);
            foreach (ArmorSets.ArmorDef d in ArmorSets.All)
            {
                EnsureArmor(d, station);
            }
        }

        private static readonly Dictionary<string, Recipe> Recipes = new Dictionary<string, Recipe>();

        /// <summary>The recipe for <paramref name="itemPrefab"/>, one standing
        /// instance per item, created again only if it was destroyed.</summary>
        private static Recipe GetOrCreate(string itemPrefab)
        {
            // The cached recipe is reused only while ItemKit.IsAlive accepts it; otherwise a new
            // instance replaces the dictionary entry under the same key.
            if (Recipes.TryGetValue(itemPrefab, out Recipe recipe) && ItemKit.IsAlive(recipe))
            {
                return recipe;
            }
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + itemPrefab;
            // HideAndDontSave keeps this runtime-created asset out of the hierarchy, out of saved
            // scenes and out of unused-asset unloading, so the cached reference outlives scene
            // changes.
            recipe.hideFlags = HideFlags.HideAndDontSave;
            Recipes[itemPrefab] = recipe;
            return recipe;
        }

        /// <summary>Adds the recipe to ObjectDB's recipe list once.</summary>
        private static void Publish(Recipe r)
        {
            List<Recipe> all = ObjectDB.instance.m_recipes;
            // The list holds the same instance across passes, so this reference check is what
            // keeps publishing from adding duplicates.
            if (!all.Contains(r))
            {
                all.Add(r);
            }
        }

        private static void EnsureSpellbook(CraftingStation station)
        {
            GameObject itemGo = PrefabCloner.Get("Runic_Spellbook");
            ItemDrop item = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
            // Without a spellbook prefab carrying an ItemDrop, no recipe is created or published
            // on this pass.
            if (item == null)
            {
                return;
            }
            Recipe r = GetOrCreate("Runic_Spellbook");
            r.m_item = item;
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station;
            r.m_repairStation = null;
            r.m_minStationLevel = 1;
            r.m_requireOnlyOneIngredient = false;
            r.m_listSortWeight = 10;
            r.m_resources = ItemKit.Reqs(
                ItemKit.Req("DeerHide", 4),
                ItemKit.Req("LeatherScraps", 6),
                ItemKit.Req("Resin", 5),
                ItemKit.Req("HardAntler", 1)
            );
            Publish(r);
        }

        private static void EnsureArmor(ArmorSets.ArmorDef d, CraftingStation station)
        {
            GameObject itemGo = PrefabCloner.Get(d.Prefab);
            ItemDrop item = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return;
            }
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();

            // The donor armor's own cost, plus rune shards below.
            Recipe donor = ItemKit.FindRecipeFor(d.Donor);
            if (donor != null && donor.m_resources != null)
            {
                foreach (Piece.Requirement req in donor.m_resources)
                {
                    // Donor requirements whose resource item is not alive are skipped. Each one
                    // kept is added as a copy made by ItemKit.Copy.
                    if (req != null && ItemKit.IsAlive(req.m_resItem))
                    {
                        reqs.Add(ItemKit.Copy(req));
                    }
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"Runic: no vanilla recipe found for donor '{d.Donor}' - '{d.Prefab}' costs only Rune Shards.");
            }

            Piece.Requirement shards =
                ItemKit.Req(RunicIds.Shard(d.ShardTier),
                    ItemsConfig.ArmorShardsPerPiece.Value,
                    ItemsConfig.ArmorShardsPerUpgrade.Value);
            // If Req yields null, the piece costs only the donor's items.
            if (shards != null)
            {
                reqs.Add(shards);
            }
            // With neither donor items nor shards, no recipe is created for this piece.
            if (reqs.Count == 0)
            {
                return;
            }

            Recipe r = GetOrCreate(d.Prefab);
            r.m_item = item;
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station;
            r.m_repairStation = null;
            r.m_minStationLevel = d.MinStationLevel;
            r.m_requireOnlyOneIngredient = false;
            // Armor sorts after the spellbook's weight of 10, grouped by tier, then class, then
            // slot; for example, tier 2, class 1, slot 2 gives 100 + 40 + 3 + 2 = 145.
            r.m_listSortWeight = 100 + d.Tier * 20 + (int)d.Class * 3 + (int)d.Slot;
            r.m_resources = reqs.ToArray();
            Publish(r);
        }
    }
}
