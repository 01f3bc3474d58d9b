using System;
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.World;

/// <summary>Content-tier lookups plus shared world-gen helpers.</summary>
internal static class WorldTiers
{
    /// <summary>Locations that count as a camp when slain.</summary>
    internal const string DefaultCampLocations =
        "WoodVillage1,WoodFarm1,Greydwarf_camp1,GoblinCamp2,StoneTower1,StoneTower3,"
        + "Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3,CharredFortress,NorthVillage,LumberCamp";

    /// <summary>
    /// Last config string the camp set was built from. It is compared by reference, so any new
    /// string instance rebuilds the set.
    /// </summary>
    private static string _campRaw;
    private static HashSet<string> _camps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Content tier 1–8 at a world point; ocean spots take the tier of the nearest land found in widening rings.</summary>
    internal static int TierAt(Vector3 point)
    {
        var wg = WorldGenerator.instance;
        // With no world generator yet, every spot reads as tier 1.
        if (wg == null) return 1;
        var biome = wg.GetBiome(point);
        if (biome == Heightmap.Biome.Ocean)
        {
            // Thirty rings from 100 to 3000 units out. The nearest ring holding land wins.
            for (float r = 100f; r <= 3000f; r += 100f)
            {
                // Samples per ring are r/25, clamped to 8..96. For example r=100 gives 8, r=1000
                // gives 40, and r=2400 or more gives 96.
                var n = Mathf.Clamp(Mathf.RoundToInt(r / 25f), 8, 96);
                for (var i = 0; i < n; i++)
                {
                    var a = i * Mathf.PI * 2f / n;
                    var b = wg.GetBiome(point.x + Mathf.Cos(a) * r, point.z + Mathf.Sin(a) * r, 0.02f, false);
                    // None is skipped as well as Ocean, so a sample outside the map never sets the
                    // tier.
                    if (b != Heightmap.Biome.Ocean && b != Heightmap.Biome.None)
                        return TierOf(b);
                }
            }
            // Open ocean with no land within 3000 units reads as tier 4.
            return 4;
        }
        return TierOf(biome);
    }

    /// <summary>Content tier of a biome: the Forgotten Wastes reads as tier 7, Ninefall lands use their own mapped realm tiers.</summary>
    internal static int TierOf(Heightmap.Biome biome)
    {
        // The Wastes check runs before the Ninefall lookup, so a Wastes biome is tier 7 either
        // way.
        if (WastesCompat.IsWastes(biome)) return RuneCatalog.WastesTier;
        // Ninefall link off -> the realm biomes read as their scaled vanilla ring instead (0 = not a mapped realm biome).
        var nf = WorldConfig.NinefallLinkOn ? NinefallCompat.RealmTier(biome) : 0;
        if (nf > 0) return nf;
        return biome switch
        {
            Heightmap.Biome.Meadows => 1,
            Heightmap.Biome.BlackForest => 2,
            Heightmap.Biome.Swamp => 3,
            Heightmap.Biome.Mountain => 4,
            Heightmap.Biome.Plains => 5,
            Heightmap.Biome.Mistlands => 6,
            Heightmap.Biome.AshLands => 7,
            Heightmap.Biome.DeepNorth => 8,
            _ => 1,
        };
    }

    /// <summary>Inside the Forgotten Wastes (the WastesCore compat spot).</summary>
    internal static bool IsWastesSpot(Vector3 point) => WastesCompat.IsWastesAt(point);

    /// <summary>Prefab for a catalog drop/reward: ObjectDB first, then ZNetScene; only prefabs with an ItemDrop.</summary>
    internal static GameObject ItemPrefab(string name)
    {
        GameObject prefab = null;
        if (ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
        return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
    }

    /// <summary>Is this vanilla location one of the slain-camp triggers? (Config entry CampLocations.)</summary>
    internal static bool IsCamp(string locationName)
    {
        if (string.IsNullOrEmpty(locationName) || WorldConfig.CampLocations == null) return false;
        var raw = WorldConfig.CampLocations.Value ?? "";
        if (!ReferenceEquals(raw, _campRaw))
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in raw.Split(','))
            {
                var t = part.Trim();
                if (t.Length > 0) set.Add(t);
            }
            // The set is filled in a local and swapped in whole. Empty or blank entries are
            // dropped.
            _camps = set; _campRaw = raw;
        }
        return _camps.Contains(locationName);
    }

    /// <summary>A proper world item for a prefab + stack (worldlevel stamped like a drop).</summary>
    internal static ItemDrop.ItemData MakeItem(GameObject prefab, int stack)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        // Cloned so the prefab's template item data is not changed by the stack and level set
        // below.
        var it = drop.m_itemData.Clone();
        it.m_dropPrefab = prefab;
        it.m_stack = Math.Max(1, stack);
        it.m_worldLevel = (byte)Game.m_worldLevel;
        return it;
    }

    /// <summary>Give a prefab to the player's INVENTORY in max-stack chunks (ground fallback if it won't fit).</summary>
    internal static void GiveOrDrop(Player player, GameObject prefab, int amount)
    {
        if (player == null || prefab == null || amount <= 0) return;
        var probe = MakeItem(prefab, 1);
        if (probe == null) return;
        var inv = player.GetInventory();
        // The maximum is at least 1, so the loop always shrinks. For example 120 items at max 50
        // go out as 50, 50, then 20.
        var max = Math.Max(1, probe.m_shared.m_maxStackSize);
        var left = amount;
        while (left > 0)
        {
            var chunk = Math.Min(left, max);
            left -= chunk;
            var it = MakeItem(prefab, chunk);
            // A chunk that can't be added goes to the ground as a freshly made item of the same
            // size.
            if (inv == null || !inv.CanAddItem(it, -1) || !inv.AddItem(it))
            {
                // Dropped 1 unit above the player, scattered within 0.3 units, at a random yaw.
                var spot = player.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(MakeItem(prefab, chunk), chunk, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }
        }
    }

    /// <summary>Weighted pool of catalog runes for a tower chest of a tier (own tier overweighted, Wastes runes added when asked).</summary>
    internal static List<RuneDef> TabletPool(int tier, int ownTierWeight, bool wastes = false)
    {
        tier = Mathf.Clamp(tier, 1, 8);
        var pool = new List<RuneDef>();
        foreach (var r in RuneCatalog.AtOrBelowTier(tier))
        {
            // Own-tier runes go in max(1, weight) times and lower tiers once. For example weight 4
            // with two own-tier runes and five lower ones gives 13 entries, 8 of them own-tier.
            var w = r.Tier == tier ? Math.Max(1, ownTierWeight) : 1;
            for (var i = 0; i < w; i++) pool.Add(r);
        }
        if (wastes)
        {
            // Without the config entry the Wastes weight is 5. A set value below 1 counts as 1.
            var w = WorldConfig.WastesSpellWeight != null ? Math.Max(1, WorldConfig.WastesSpellWeight.Value) : 5;
            foreach (var r in RuneCatalog.WastesRunes())
                for (var i = 0; i < w; i++) pool.Add(r);
        }
        return pool;
    }

    /// <summary>Take up to N distinct runes from a weighted pool (distinct by id, not by copy).</summary>
    internal static List<RuneDef> PickDistinct(List<RuneDef> pool, int count, System.Random rng = null)
    {
        var picked = new List<RuneDef>();
        if (pool == null || pool.Count == 0) return picked;
        var taken = new HashSet<string>();
        for (var i = 0; i < count; i++)
        {
            // Eight draws per slot. If all eight hit ids already taken, the slot stays empty, so
            // the result can be shorter than count.
            for (var tries = 0; tries < 8; tries++)
            {
                var r = pool[Next(rng, pool.Count)];
                if (taken.Add(r.Id)) { picked.Add(r); break; }
            }
        }
        return picked;
    }

    /// <summary>
    /// With no rng given, Unity's global random is used.
    /// </summary>
    private static int Next(System.Random rng, int max) => rng != null ? rng.Next(max) : UnityEngine.Random.Range(0, max);

    /// <summary>Stone chest contents: N distinct catalog runes at/below the runestone tier (own-tier-overweighted weighted pool).</summary>
    internal static List<RuneDef> StoneRunes(int tier, int count, System.Random rng, bool wastes = false)
    {
        var pool = TabletPool(tier, WorldConfig.ChestOwnTierWeight != null ? WorldConfig.ChestOwnTierWeight.Value : 1, wastes);
        var picked = PickDistinct(pool, count, rng);
        while (pool.Count > 0 && picked.Count < count) picked.Add(pool[Next(rng, pool.Count)]); // tiny pool: duplicates beat empty
        return picked;
    }
}
