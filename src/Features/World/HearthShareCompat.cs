using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CalneVio.Features.World;

// HearthShare adds a personal loot table to every chest, rolled with its own DropTable instance.
// The hook patches its Roll(Container, Vector3): the prefix pushes the roll's position (and whether the
// chest is player-built) so Runic's GetDropListItems postfix can add tablets and shards to the share,
// and the finalizer pops it again whether the roll completed or threw.
internal static class HearthShareCompat
{
    internal const string PluginGuid = "example.hearthshare";
    private static bool _tried;

    internal static void TryHook()
    {
        // _tried is set only once HearthShare is found, so a call made before it loads still
        // retries later.
        if (_tried) return;
        if (Chainloader.PluginInfos is null || !Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info)) return; // not loaded
        _tried = true;

        try
        {
            var type = info.Instance != null ? info.Instance.GetType() : AccessTools.TypeByName("HearthShare.Plugin");
            // Matched by exact parameter types; an overload with other parameters is not hooked.
            var roll = type is not null ? AccessTools.Method(type, "Roll", [typeof(Container), typeof(Vector3)]) : null;
            if (roll is null)
            {
                Plugin.Log.LogWarning($"Runic: HearthShare {info.Metadata.Version} is loaded but its Roll(Container, Vector3) was not " +
                    $"found; its personal chest shares get no Runic tablets or shards.");
                return;
            }

            // Patched at runtime only when HearthShare is present, through its own Harmony id.
            new Harmony("weldevex.Runic.HearthShare").Patch(roll,
                prefix: new HarmonyMethod(typeof(HearthShareCompat), nameof(Roll_Prefix)),
                finalizer: new HarmonyMethod(typeof(HearthShareCompat), nameof(Roll_Finalizer)));
            Plugin.Log.LogInfo($"Runic: HearthShare {info.Metadata.Version} found: each personal chest share includes Runic's " +
                $"tablet and shard rolls.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Runic: could not link to HearthShare's chest roll: " + e.Message);
        }
    }

    /// <summary>
    /// __0 binds Roll's first parameter by position, while position binds by name and must match
    /// Roll's parameter name.
    /// </summary>
    private static void Roll_Prefix(Container __0, Vector3 position)
    {
        var built = false;
        // A failed check counts the chest as not player-built, so the share still gets loot.
        try { built = WorldChests.IsPlayerBuiltAt(__0, position); }
        catch (Exception e) { Plugin.Log.LogWarning($"Runic: could not check who built a HearthShare chest: {e.Message}"); }
        // The push always happens, even after a failed check, so the finalizer's pop has a match.
        ChestLoot.BeginRollAt(position, built);
    }

    // The prefix holds a begin, so the finalizer always pairs one end: from Roll's own completion, or from an
    // exception in it - Harmony carries the original exception past the finalizer (it is not swallowed here).
    private static Exception? Roll_Finalizer(Exception __exception)
    {
        ChestLoot.EndRollAt();
        return __exception;
    }
}
