/*
 * Sets up the authority and ties it to the world lifecycle. Init registers the server and mirror
 * rpcs, the rune effects, the admin commands and the refusal texts, then attaches one ticker that
 * each frame pumps local rpcs and ticks the server and the mirror. ZNet.Awake subscribes
 * progression saving to the world save once and starts the server for the new world; ZNet's
 * destroy ends it and clears the mirror and local rpc state. For the local player, spawning sends
 * a hello to the authority, and aett skill raises are turned into queued xp instead of vanilla
 * raises.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core.Spells;
using CalneVio.Core.Vfx;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// The Runic authority: registers the server and mirror rpcs, the admin commands and
    /// the refusal texts, and ticks the authority every frame.
    /// </summary>
    public sealed class AuthorityFeature : IRunicFeature
    {
        public string Name => "Authority";

        /// <summary>
        /// The three types whose Harmony patches this feature contributes.
        /// </summary>
        public System.Type[] PatchTypes => new[]
        {
            typeof(RunicRpc), typeof(AuthorityHooks), typeof(AuthorityCommands),
        };

        public void Init()
        {
            RunicServer.RegisterRpcs();
            RunicMirror.RegisterRpcs();
            RuneFx.EnsureRegistered();
            AuthorityCommands.Register();
            AddWords();

            // The component check keeps a repeated Init from adding a second ticker that would
            // tick everything twice per frame.
            if (Plugin.Instance != null && Plugin.Instance.gameObject.GetComponent<AuthorityTicker>() == null)
                Plugin.Instance.gameObject.AddComponent<AuthorityTicker>();
        }

        private static void AddWords()
        {
            // Each "$" token is paired with the English text shown when the authority refuses for
            // that reason.
            RunicWords.Add("$runic_refuse_not_ready", "The runes are still waking. Try again in a moment");
            RunicWords.Add("$runic_refuse_timeout", "The runes did not answer (no reply from the server)");
            RunicWords.Add("$runic_refuse_offline", "Not in a world");
            RunicWords.Add("$runic_refuse_unknown_rune", "Unknown rune");
            RunicWords.Add("$runic_refuse_no_spell", "This rune has no spell yet");
            RunicWords.Add("$runic_refuse_not_learned", "You have not learned this rune");
            RunicWords.Add("$runic_refuse_skill_low", "Your aett skill is too low for this rune");
            RunicWords.Add("$runic_refuse_cooldown", "This rune is not ready yet");
            RunicWords.Add("$runic_refuse_no_book", "Equip a spellbook to cast spells");
            RunicWords.Add("$runic_refuse_dead", "You are dead");
            RunicWords.Add("$runic_refuse_busy", "Too fast");
            RunicWords.Add("$runic_refuse_rate_limited", "Too many at once. Wait a moment");
            RunicWords.Add("$runic_refuse_already_known", "You already know this rune");
            RunicWords.Add("$runic_refuse_no_station", "You need to stand at a Runic station");
        }
    }

    internal sealed class AuthorityTicker : MonoBehaviour
    {
        private void Update()
        {
            // The three steps run in this order each frame; an exception skips the remaining steps
            // for that frame only, is logged, and the next frame tries again.
            try
            {
                RunicRpc.PumpLocal();
                RunicServer.Tick();
                RunicMirror.Tick();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Runic: authority tick failed: " + e); }
        }
    }

    // --------------- world lifecycle ---------------
    [HarmonyPatch]
    public static class AuthorityHooks
    {
        /// <summary>
        /// WorldSaveStarted is a static event that outlives each ZNet, so this flag stops every
        /// later Awake from subscribing again and saving twice.
        /// </summary>
        private static bool _saveHooked;

        internal static void OnWorldSaveStarted()
        {
            // A failed save is logged and does not interrupt the world save.
            try { RunicServer.OnWorldSave(); }
            catch (System.Exception e) { Plugin.Log.LogError("Runic: saving progression with the world failed: " + e); }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
        private static void ZNet_Awake_Postfix()
        {
            try
            {
                // Progression is saved whenever the world saves.
                if (!_saveHooked)
                {
                    ZNet.WorldSaveStarted += OnWorldSaveStarted;
                    _saveHooked = true;
                }
                // The mirror is cleared before the server starts, so nothing carries over from a
                // previous world.
                RunicMirror.Reset();
                RunicServer.OnWorldStart();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Runic: Feature Lost - loading Runic progression. Reason: " + e); }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
        private static void ZNet_OnDestroy_Prefix()
        {
            try
            {
                // The server ends first so progression is saved before the mirror and local rpc
                // state are cleared.
                RunicServer.OnWorldEnd();
                RunicMirror.Reset();
                RunicRpc.ClearLocal();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Runic: saving Runic progression on shutdown failed: " + e); }
        }

        /// <summary>
        /// Sends the local player's hello to the authority and, once the mirror holds state,
        /// applies it to the vanilla skills.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
        private static void Player_OnSpawned_Postfix(Player __instance)
        {
            try
            {
                // Spawns of other players are ignored; only the local player talks to the
                // authority.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                RunicMirror.SendHello(__instance);
                // Before the mirror has state nothing is applied here.
                if (RunicMirror.HasState) AettSkills.ApplyMirrorToVanilla(__instance);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Runic: authority hello on spawn failed: " + e); }
        }

        /// <summary>
        /// Aett skills are raised by the authority: the local player's raise is queued as xp
        /// for the server and the vanilla raise is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Skills_RaiseSkill_Prefix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            try
            {
                // Only aett skills are diverted; every other skill keeps the vanilla raise.
                if (!AettSkills.IsAettSkill(skillType)) return true;
                // Aett raises of any other player's Skills are dropped, since false is returned
                // for every aett skill.
                if (AettSkills.Registered && __instance != null && __instance.m_player != null
                    && __instance.m_player == Player.m_localPlayer)
                    RunicMirror.QueueXp(AettSkills.AettOf(skillType), factor);
                return false;
            }
            catch (System.Exception)
            {
                // Fail toward the loss of progression rather than doubling it.
                return !AettSkills.IsAettSkill(skillType);
            }
        }

        /// <summary>An aett skill without a registered definition gets a fresh skill
        /// instead of running the original.</summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkill))]
        [HarmonyPrefix]
        private static bool Skills_GetSkill_Prefix(Skills __instance, Skills.SkillType skillType,
            ref Skills.Skill __result)
        {
            if (!AettSkills.IsAettSkill(skillType)) return true;
            // A registered definition means vanilla can handle the lookup.
            if (AettSkills.Registered && __instance.GetSkillDef(skillType) != null) return true;
            // Otherwise a throwaway skill at the default level is returned, and the original
            // method is skipped.
            __result = new Skills.Skill(new Skills.SkillDef { m_skill = skillType });
            return false;
        }
    }
}
