/*
 * Adds the aett skills to the game's skill system and routes the raiseskill and resetskill console
 * cheats for them to a server command. Init builds one SkillDef per aett and enables every patch
 * here. The Skills.Awake postfix puts those defs, with icons resolved lazily, into each
 * character's list, and the IsSkillValid postfix makes the game accept them. A single aett name
 * replaces vanilla's handling of raiseskill or resetskill, while "all" runs vanilla and then also
 * sets every aett, each through runic_setskill. Tab completion for both commands is extended once
 * with the aett keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.Casting
{
    // Aett skills are extra Skills.SkillType values: a Harmony postfix on Skills.Awake appends one
    // SkillDef per aett to each character's skill list. Init refuses any aett value that falls
    // inside vanilla's skill range.
    [HarmonyPatch]
    public static class AettSkillRegistration
    {
        /// <summary>
        /// Arrays here are indexed by (int)aett, so each holds one entry per aett at that aett's
        /// position, and Defs and IconFromItem are sized for three.
        /// </summary>
        private static readonly Aett[] AllAetts = { Aett.Freyr, Aett.Heimdall, Aett.Tyr };

        // Icons come from a donor item's sprite; when the item cannot be resolved, the icon of a
        // vanilla donor skill is used instead.
        private static readonly string[] IconDonorItems = { "StaffLightning", "StaffIceShards", "StaffShield" };
        /// <summary>
        /// Entry i is the vanilla skill whose icon aett i borrows when donor item i cannot be
        /// resolved.
        /// </summary>
        private static readonly Skills.SkillType[] IconDonorSkills =
            { Skills.SkillType.ElementalMagic, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic };

        /// <summary>
        /// Filled by Init; the same def object is added to every character's list, so an icon set
        /// by ResolveIcon shows for all of them.
        /// </summary>
        private static readonly Skills.SkillDef[] Defs = new Skills.SkillDef[3];
        /// <summary>
        /// Becomes true once aett i has its item sprite, after which ResolveIcon skips any further
        /// lookup for that aett.
        /// </summary>
        private static readonly bool[] IconFromItem = new bool[3];

        /// <summary>
        /// Set only at the end of a successful Init; every patch and TryParse do nothing while it
        /// is false.
        /// </summary>
        private static bool _available;
        /// <summary>
        /// Keeps the tab fetchers from being wrapped a second time on later InitTerminal calls.
        /// </summary>
        private static bool _tabOptionsAdded;

        internal static void Init()
        {
            foreach (Aett aett in AllAetts)
            {
                Skills.SkillType skill = AettSkills.For(aett);
                // A value of 999 or below, or one already named in the vanilla enum, throws; Init
                // then stops with _available still false, so no aett skill appears anywhere.
                if ((int)skill <= 999 || Enum.IsDefined(typeof(Skills.SkillType), skill))
                {
                    throw new InvalidOperationException(string.Format(
                        "aett skill {0} hashes to {1}, inside vanilla's skill range", RunicIds.SkillKey[(int)aett], (int)skill));
                }
                Defs[(int)aett] = new Skills.SkillDef { m_skill = skill, m_description = CastingWords.SkillDescToken(aett), m_increseStep = 1f };
            }
            _available = true;
            AettSkills.MarkRegistered();
            Plugin.Log.LogInfo(string.Format("Runic: aett skills registered as {0}, {1}, {2}.",
                (int)AettSkills.For(Aett.Freyr), (int)AettSkills.For(Aett.Heimdall), (int)AettSkills.For(Aett.Tyr)));
        }

        /// <summary>
        /// Matches a skill key case-insensitively or the exact decimal skill number. For example,
        /// if Tyr's skill value were 1500, both its key and "1500" give Tyr. On false, aett holds
        /// Freyr only as a placeholder.
        /// </summary>
        internal static bool TryParse(string name, out Aett aett)
        {
            aett = Aett.Freyr;
            if (!_available || string.IsNullOrEmpty(name)) return false;
            foreach (Aett a in AllAetts)
            {
                if (string.Equals(name, RunicIds.SkillKey[(int)a], StringComparison.OrdinalIgnoreCase)
                 || name == ((int)AettSkills.For(a)).ToString()) { aett = a; return true; }
            }
            return false;
        }

        /// <summary>
        /// Adds each def only when no entry with that skill type is present, so running again on
        /// the same character does not duplicate it. Errors are logged and swallowed, so character
        /// setup continues.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
        [HarmonyPostfix]
        private static void Skills_Awake_Postfix(Skills __instance)
        {
            try
            {
                if (!_available || __instance == null || __instance.m_skills == null) return;
                foreach (Aett aett in AllAetts)
                {
                    Skills.SkillDef def = Defs[(int)aett];
                    // Runs before the presence check, so a def already in the list still gets its
                    // icon retried on later Awake calls.
                    ResolveIcon(aett, def, __instance.m_skills);
                    bool present = false;
                    foreach (var s in __instance.m_skills)
                    {
                        if (s != null && s.m_skill == def.m_skill) { present = true; break; }
                    }
                    if (!present) __instance.m_skills.Add(def);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Runic: adding aett skills to a character failed: " + e); }
        }

        // Non-sticky: a later call retries until the donor item resolves.
        private static void ResolveIcon(Aett aett, Skills.SkillDef def, List<Skills.SkillDef> vanillaDefs)
        {
            int i = (int)aett;
            // Order: an item sprite always wins and is final. Otherwise any icon already set is
            // kept, and only a def with no icon searches the list. If ObjectDB is not yet loaded
            // on the first Awake, the vanilla icon is used, and a later Awake swaps in the item
            // sprite.
            if (IconFromItem[i]) return;
            GameObject donor = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(IconDonorItems[i]) : null;
            Sprite sprite = donor != null ? donor.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() : null;
            if (sprite != null) { def.m_icon = sprite; IconFromItem[i] = true; return; }
            if (def.m_icon != null) return;
            foreach (var vanilla in vanillaDefs)
            {
                // The fallback icon is taken from the calling character's own skill list.
                if (vanilla != null && vanilla.m_skill == IconDonorSkills[i] && vanilla.m_icon != null)
                {
                    def.m_icon = vanilla.m_icon;
                    return;
                }
            }
        }

        // Vanilla only accepts the skills it knows; report the aett skills as valid too.
        [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
        [HarmonyPostfix]
        private static void Skills_IsSkillValid_Postfix(Skills.SkillType type, ref bool __result)
        {
            // Only turns a vanilla false into true and leaves vanilla's true untouched.
            if (__result || !_available) return;
            if (AettSkills.IsAettSkill(type)) __result = true;
        }

        // ---- raiseskill / resetskill accept the aett skill names and forward them to runic_setskill.

        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
        [HarmonyPrefix]
        private static bool Skills_CheatRaiseSkill_Prefix(string name, float value)
        {
            // Returning false skips vanilla for an aett name, while other names fall through. The
            // raise adds to the base level: a server level of 20 raised by 15 sends 35.
            if (!TryParse(name, out Aett aett)) return true;
            SetOnServer(aett, ServerBaseLevel(aett) + value);
            return false;
        }

        /// <summary>
        /// TryParse fails on "all", so vanilla's raise-all runs first and this postfix then raises
        /// each aett by the same amount.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
        [HarmonyPostfix]
        private static void Skills_CheatRaiseSkill_Postfix(string name, float value)
        {
            // "all" also covers the aetts, which vanilla's raise-all does not see.
            if (!_available || name == null || name.ToLowerInvariant() != "all") return;
            foreach (Aett aett in AllAetts) SetOnServer(aett, ServerBaseLevel(aett) + value);
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
        [HarmonyPrefix]
        private static bool Skills_CheatResetSkill_Prefix(string name)
        {
            // Resets an aett to 0 and skips vanilla's reset.
            if (!TryParse(name, out Aett aett)) return true;
            SetOnServer(aett, 0f);
            return false;
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
        [HarmonyPostfix]
        private static void Skills_CheatResetSkill_Postfix(string name)
        {
            if (!_available || name == null || name.ToLowerInvariant() != "all") return;
            foreach (Aett aett in AllAetts) SetOnServer(aett, 0f);
        }

        /// <summary>
        /// Uses the server's record for this client's UID when authority is ready and the level is
        /// 0 or more; a negative result or an unready server falls back to the local player's
        /// level.
        /// </summary>
        private static float ServerBaseLevel(Aett aett)
        {
            if (RunicAuthority.IsServerReady && ZNet.instance != null)
            {
                int level = RunicAuthority.ServerLevel(ZNet.GetUID(), aett);
                if (level >= 0) return level;
            }
            return AettSkills.Level(Player.m_localPlayer, aett);
        }

        // The new level goes through the runic_setskill console command so it lands on the
        // authoritative character.
        private static void SetOnServer(Aett aett, float level)
        {
            // The level is clamped to 0..100 and written with at most two decimals and a dot
            // separator in any locale: 35 gives "35", 12.346 gives "12.35", and 140 gives "100".
            string line = "runic_setskill me " + RunicIds.SkillKey[(int)aett] + " "
                + Mathf.Clamp(level, 0f, 100f).ToString("0.##", CultureInfo.InvariantCulture);
            Terminal console = Console.instance;
            // Without a console the level stays unchanged and the warning shows the line that
            // would have run.
            if (console == null) { Plugin.Log.LogWarning("Runic: no console to forward '" + line + "' to; use runic_setskill."); return; }
            console.TryRunCommand(line, false, false);
        }

        // ---- tab completion for the aett skill names, added once.

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void Terminal_InitTerminal_Postfix()
        {
            // The flag is set only once _available is true, so a terminal initialised before Init
            // still gets the options on a later call.
            if (_tabOptionsAdded || !_available) return;
            _tabOptionsAdded = true;
            AddTabOptions("raiseskill");
            AddTabOptions("resetskill");
        }

        private static void AddTabOptions(string commandName)
        {
            try
            {
                // A missing command is left alone.
                if (!Terminal.commands.TryGetValue(commandName, out Terminal.ConsoleCommand cmd) || cmd == null) return;
                Terminal.ConsoleOptionsFetcher inner = cmd.m_tabOptionsFetcher;
                // The wrapper keeps the original options and appends each aett key that is not
                // already present.
                cmd.m_tabOptionsFetcher = () =>
                {
                    List<string> options = inner != null ? inner() : null;
                    if (options == null) options = new List<string>();
                    foreach (var key in RunicIds.SkillKey)
                    {
                        if (!options.Contains(key)) options.Add(key);
                    }
                    return options;
                };
                // Clears the cached option list so the next completion builds it from the new
                // fetcher.
                cmd.m_tabOptions = null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Runic: could not extend '" + commandName + "' tab completion: " + e.Message); }
        }
    }
}
