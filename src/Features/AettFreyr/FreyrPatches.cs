using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>Harmony patches for the Freyr spells (Ansuz fear).</summary>
    [HarmonyPatch]
    internal static class FreyrPatches
    {
        /// <summary>
        /// Warns once only. This postfix runs on every creature's AI frame, so repeated failures
        /// would flood the log.
        /// </summary>
        private static bool _fearWarned;

        /// <summary>Runs after the AI's own update and drives fear only on frames where UpdateAI
        /// returned true.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // late — after other mods have done their own move
        private static void MonsterAI_UpdateAI_Postfix(MonsterAI __instance, float dt, bool __result)
        {
            // Frames where the AI's own update returned false are left alone.
            if (!__result) return;
            // Catching here keeps one failing creature from breaking the patched UpdateAI.
            try
            {
                AnsuzSpell.DriveFear(__instance, dt);
            }
            catch (System.Exception e)
            {
                if (_fearWarned) return;
                _fearWarned = true;
                Plugin.Log.LogWarning("Runic: Ansuz fear failed on a creature (stagger still works). Reason: " + e);
            }
        }
    }
}
