using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.World;

/// <summary>World tablet and shard loot in vanilla chests. Player-built chests get nothing.
/// A chest's loot table is registered per prefab and per spawned instance, and every roll of a registered
/// table adds Runic's tablets and shards for the chest's position.</summary>
[HarmonyPatch]
internal static class ChestLoot
{
    internal const int RollVersion = 2;

    private sealed class TableInfo { public string Chest; public Container Instance; /* the spawned instance when registered from Awake (null for a prefab) */ }

    /// <summary>
    /// Keys are compared by list reference, and an entry does not keep its list alive, so a
    /// collected table drops out by itself.
    /// </summary>
    private static readonly ConditionalWeakTable<List<DropTable.DropData>, TableInfo> Tables = new();

    // A chest rolled with no position cannot get a Runic table or shards; each chest type says so once per session.
    private static readonly HashSet<string> WarnedNoPosition = new();

    // Where the loot being rolled is. A roll states its position itself (a HearthShare personal share);
    // the GetDropListItems postfix reads the chest's own position when none is pushed.
    private struct RollContext { public Vector3 At; public bool PlayerBuilt; }
    private static readonly Stack<RollContext> RollAt = new();

    private static void Register(DropTable table, string chest, Container instance)
    {
        // With no drop list there is nothing to key the entry on.
        if (table is null || table.m_drops is null) return;
        // A spawned chest's Awake runs per instance, so a re-register replaces its entry with the latest spawn.
        Tables.Remove(table.m_drops);
        Tables.Add(table.m_drops, new TableInfo { Chest = chest, Instance = instance });
    }

    /// <summary>Eager pass: every loot chest PREFAB's table is recorded from the prefab itself
    /// (not a spawned instance). Awake registration still runs after it and re-registers an instance.</summary>
    internal static void RegisterPrefabs()
    {
        if (ZNetScene.instance == null) return;
        var n = 0;
        foreach (var go in ZNetScene.instance.m_namedPrefabs.Values)
        {
            var c = go != null ? go.GetComponent<Container>() : null;
            if (!ChestTablets.IsLootChest(c)) continue;
            // IsLootChest rejected a null container, so c and go are both non-null here.
            Register(c!.m_defaultItems, go!.name, null);
            n++;
        }
        RunicConfig.LogDebug($"World: {n} loot chest prefabs carry Runic's chest roll.");
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPrefix]
    private static void Container_Awake_Prefix(Container __instance)
    {
        try
        {
            if (ChestTablets.IsLootChest(__instance))
                Register(__instance.m_defaultItems, Utils.GetPrefabName(__instance.gameObject), __instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Runic: registering a chest's loot table failed: " + e.Message);
        }
    }

    /// <summary>Pushes the position of the loot about to be rolled; EndRollAt pops it after the roll.</summary>
    internal static void BeginRollAt(Vector3 at, bool playerBuilt = false) => RollAt.Push(new RollContext { At = at, PlayerBuilt = playerBuilt });
    internal static void EndRollAt() { if (RollAt.Count > 0) RollAt.Pop(); }

    /// <summary>Begin/EndFill bracket a Container.AddDefaultItems call, which rolls the chest's table through
    /// GetDropListItems; that fill is topped up separately.</summary>
    private static Container? _filling;
    internal static void BeginFill(Container c) => _filling = c;
    internal static void EndFill(Container c) => _filling = null;

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems)), HarmonyPostfix]
    private static void GetDropListItems_Postfix(DropTable __instance, List<ItemDrop.ItemData> __result)
    {
        try
        {
            if (__instance is null || __instance.m_drops is null || __result is null) return;
            if (!Tables.TryGetValue(__instance.m_drops, out var info)) return;

            Vector3 at;
            string why;
            // A pushed roll position wins over the instance's own position. The stack lets rolls
            // nest, and the innermost one is read.
            if (RollAt.Count > 0)
            {
                var ctx = RollAt.Peek();
                if (ctx.PlayerBuilt)
                {
                    // A roll for a player-built chest gets nothing.
                    WorldChests.SaySkipped(info.Chest, ctx.At, "roll");
                    return;
                }
                at = ctx.At;
                why = "roll";
            }
            else if (info.Instance != null)
            {
                // The object cast compares references and skips Unity's overloaded ==. Adding here
                // during the fill would double the loot that the top-up also adds.
                if (_filling != null && (object)info.Instance == _filling) return; // the fill bracket: the chest's top-up handles it
                if (WorldChests.IsPlayerBuilt(info.Instance)) { WorldChests.SaySkipped(info.Instance, "re-roll"); return; }
                at = info.Instance.transform.position;
                why = "re-roll";
            }
            else
            {
                // A prefab table rolled with no position. Said once per chest type.
                if (WarnedNoPosition.Add(info.Chest))
                    Plugin.Log.LogInfo($"Runic: a mod rolled the loot table of '{info.Chest}' with no chest position; that roll gets no Runic tablet or shards (said once per chest type).");
                return;
            }
            // at is the pushed position or the instance's transform; a prefab table with nothing
            // pushed has already returned.
            __result.AddRange(Roll(at, tablets: true, shards: true, info.Chest, why));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Runic: adding Runic loot to a chest roll failed: " + e.Message);
        }
    }

    /// <summary>Rolls the Runic loot pieces for one chest roll: distinct tablets first, then a shard
    /// stack. Both rolls are independent.</summary>
    internal static List<ItemDrop.ItemData> Roll(Vector3 at, bool tablets, bool shards, string chest, string why)
    {
        var drops = new List<ItemDrop.ItemData>();
        // With no tablet prefab registered yet, the roll gives nothing at all, shards included.
        if (!ChestTablets.TabletsReady()) return drops;

        var tier = WorldTiers.TierAt(at);
        var wastes = WorldTiers.IsWastesSpot(at);

        if (tablets)
        {
            var chance = WorldConfig.ChestTabletChance.Value;
            var count = 0;
            // At least one roll, each passing on its own; chance 0.25 with 4 rolls gives 0 to 4
            // tablets, 1 on average.
            var rolls = Math.Max(1, WorldConfig.ChestTabletRolls.Value);
            if (chance > 0f)
                for (var i = 0; i < rolls; i++)
                    if (UnityEngine.Random.value <= chance) count++;
            if (count > 0)
            {
                foreach (var rune in WorldTiers.PickDistinct(WorldTiers.TabletPool(tier, WorldConfig.ChestOwnTierWeight.Value, wastes), count, null))
                {
                    var tablet = WorldTiers.MakeItem(WorldTiers.ItemPrefab(RunicIds.Tablet(rune.Id)), 1);
                    // A tablet whose prefab is missing is skipped, so fewer than count may be
                    // added.
                    if (tablet is null) continue;
                    drops.Add(tablet);
                    RunicConfig.LogDebug($"World: chest {chest} ({why}, tier {tier}) got tablet {rune.Id}.");
                }
            }
        }

        if (shards)
        {
            var chance = WorldConfig.ChestShardChance.Value;
            if (chance > 0f && UnityEngine.Random.value <= chance)
            {
                var min = Math.Max(1, WorldConfig.ChestShardMin.Value);
                // min is at least 1 and max never below min, so a swapped config gives a fixed
                // min.
                var max = Math.Max(min, WorldConfig.ChestShardMax.Value);
                // The int Range excludes its upper bound, so +1 makes max reachable: min 2, max 5
                // gives 2 to 5.
                var count = UnityEngine.Random.Range(min, max + 1);
                var id = wastes ? "Runic_Shard_Wastes" : RunicIds.Shard(tier);
                var drop = WorldTiers.MakeItem(WorldTiers.ItemPrefab(id), 1);
                if (drop is not null)
                {
                    // The stack is capped at the item's max stack: 8 rolled with a max of 5 gives
                    // 5.
                    drop.m_stack = Mathf.Clamp(count, 1, Math.Max(1, drop.m_shared.m_maxStackSize));
                    drops.Add(drop);
                    RunicConfig.LogDebug($"World: chest {chest} ({why}, tier {tier}) got {drop.m_stack} x {id}.");
                }
            }
        }

        return drops;
    }
}

/// <summary>Tablet and shard top-up of vanilla chests. The chest's flag (calnevio_chest_topup):
///   0 = nothing given, 1 = tablets given, shards pending, 2 = done. The vanilla fill resets it to 0,
/// and the first check after the fill rolls what is still missing.</summary>
[HarmonyPatch]
internal static class ChestTablets
{
    internal static bool IsLootChest(Container? c) =>
        c != null && !c.m_autoDestroyEmpty // auto-destroy-empty containers are not loot chests
        && c.m_defaultItems is not null && c.m_defaultItems.m_drops is { Count: > 0 }; // no default loot table - nothing to add

    /// <summary>
    /// Readiness is judged by the first catalog rune's tablet prefab alone; RuneCatalog.All must
    /// not be empty.
    /// </summary>
    internal static bool TabletsReady() => WorldTiers.ItemPrefab(RunicIds.Tablet(RuneCatalog.All[0].Id)) != null;

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems)), HarmonyPrefix]
    private static void AddDefaultItems_Prefix(Container __instance) => ChestLoot.BeginFill(__instance);
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems)), HarmonyPostfix]
    private static void AddDefaultItems_Postfix(Container __instance)
    {
        try
        {
            ChestLoot.EndFill(__instance);
            if (!IsLootChest(__instance)) return;
            var nv = __instance.m_nview;
            // Only the ZDO owner writes the flag.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            // A fresh fill: the next check tops it up again.
            if (zdo.GetInt("calnevio_chest_topup", 0) != 0) zdo.Set("calnevio_chest_topup", 0);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Runic: chest loot at fill failed: " + e.Message);
        }
    }

    /// <summary>Tops up a filled chest once: tablets when none were given yet, then shards.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges)), HarmonyPostfix]
    private static void CheckForChanges_Postfix(Container __instance)
    {
        try
        {
            if (!IsLootChest(__instance)) return;
            var nv = __instance.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // not yet deserialised, or not ours
            var zdo = nv.GetZDO();
            var flag = zdo.GetInt("calnevio_chest_topup", 0);
            if (flag >= 2) return;
            if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) return; // the vanilla fill has not happened yet
            if (WorldChests.IsPlayerBuilt(zdo)) { WorldChests.SaySkipped(__instance, flag == 0 ? "top-up" : "top-up (shards)"); return; }
            // A chest in use is left alone and tried again on a later check.
            if (__instance.IsInUse()) return;
            if (!TabletsReady()) return;
            // A stale inventory is reloaded from the ZDO. If it is still stale, adding items would
            // write over newer contents, so the top-up waits.
            if (__instance.m_lastRevision != zdo.DataRevision && !__instance.Load()) return;
            if (__instance.m_lastRevision != zdo.DataRevision) return;
            // Marked done before any item is added. A chest that is full or throws midway is not
            // topped up again.
            zdo.Set("calnevio_chest_topup", 2);
            var why = flag == 0 ? "top-up" : "top-up (shards)";
            // Tablets only from flag 0; shards are rolled for flag 0 and 1.
            foreach (var item in ChestLoot.Roll(__instance.transform.position, flag < 1, true, __instance.name, why))
                if (!AddOne(__instance, item)) break;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Runic: chest loot top-up failed: " + e.Message);
        }
    }

    /// <summary>Puts an item into a chest; a cheated chest gives out cheated items.</summary>
    private static bool AddOne(Container c, ItemDrop.ItemData item)
    {
        var inv = c.GetInventory();
        if (inv is null || item is null) return false;
        // A cheated chest passes that mark on to what is added to it, unless cheat checks are
        // bypassed.
        if (CheatUtils.IsCheated(c.m_nview.GetZDO()) && !PlayerProfile.s_bypassCheatChecks) item.m_cheated = true;
        var what = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        if (!inv.CanAddItem(item))
        {
            Plugin.Log.LogInfo($"Runic: chest {c.name} at {c.transform.position:F0} is full ({inv.GetEmptySlots()} free of " +
                $"{inv.GetWidth() * inv.GetHeight()}); its {what} x{item.m_stack} was not added.");
            return false;
        }
        if (!inv.AddItem(item))
        {
            Plugin.Log.LogWarning($"Runic: chest {c.name} refused {what} although CanAddItem said it fits.");
            return false;
        }
        return true;
    }
}
