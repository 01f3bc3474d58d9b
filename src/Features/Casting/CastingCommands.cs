/*
 * The runic_* console commands are registered once, after the terminal initialises. The
 * runic_learn, runic_forget and runic_cdreset aliases rewrite what the user typed into a
 * runic_grant, runic_revoke or runic_resetcd command and run it through the same terminal.
 * runic_slot writes one rune id into a slot of the equipped spellbook's loadout. runic_status
 * prints the learned runes, aett skill levels, loadout, cooldowns and how many catalog runes have
 * a registered spell. Every handler first gets the local player and stops with a message when
 * there is none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.Casting
{
    [HarmonyLib.HarmonyPatch]
    public static class CastingCommands
    {
        private static bool _registered;

        [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyLib.HarmonyPostfix]
        private static void Terminal_InitTerminal_Postfix()
        {
            // InitTerminal can run more than once. The flag is set before Register runs, so a
            // registration that throws is logged and not tried again.
            if (_registered)
            {
                return;
            }
            _registered = true;
            try
            {
                Register();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: registering runic_* console commands failed: " + ex);
            }
        }

        /// <summary>
        /// Argument options are "all" followed by every catalog rune id, in catalog order.
        /// </summary>
        private static List<string> RuneOptions() => new List<string> { "all" }
            .Concat(RuneCatalog.All.Select(r => r.Id)).ToList();

        private static void Register()
        {
            // args[0] is the command name, so an argument is present only when Length is at least
            // 2. For example, "runic_learn X" runs "runic_grant me X". Without an argument the
            // lambda returns null, which prints the usage line.
            Alias("runic_learn", "[RuneId|all] - your character learns a rune (alias of: runic_grant me, admin)",
                a => a.Length >= 2 ? "runic_grant me " + a[1] : null, RuneOptions);
            Alias("runic_forget", "[RuneId|all] - your character forgets a rune (alias of: runic_revoke me, admin)",
                a => a.Length >= 2 ? "runic_revoke me " + a[1] : null, RuneOptions);
            // This target ignores its arguments and never returns null, so it always runs.
            Alias("runic_cdreset", "- clear your spell cooldowns (alias of: runic_resetcd me, admin)",
                a => "runic_resetcd me", null);

            // Unlike the aliases, this command and runic_status are registered with isCheat set.
            new Terminal.ConsoleCommand("runic_slot", "[1-4] [RuneId|none] - set a slot of the equipped spellbook",
                (Terminal.ConsoleEvent)Slot, isCheat: true, optionsFetcher: () => new List<string> { "none" }
                    .Concat(RuneCatalog.All.Select(r => r.Id)).ToList());

            new Terminal.ConsoleCommand("runic_status", "- learned runes, aett skills, loadout and cooldowns",
                (Terminal.ConsoleEvent)Status, isCheat: true);
        }

        private static void Alias(string name, string description, Func<Terminal.ConsoleEventArgs, string> target,
            Terminal.ConsoleOptionsFetcher options)
        {
            // Another mod may have registered the name first; commands are global.
            if (Terminal.commands.ContainsKey(name))
            {
                return;
            }
            // The rewritten text is run through the terminal as if it had been typed, so the
            // target command parses it and applies its own checks.
            new Terminal.ConsoleCommand(name, description, args =>
            {
                string command = target(args);
                if (command == null)
                {
                    args.Context.AddString("Usage: " + name + " " + description);
                    return;
                }
                args.Context.TryRunCommand(command);
            }, optionsFetcher: options);
        }

        private static Player Local(Terminal.ConsoleEventArgs args)
        {
            // A message is printed when there is no local player. Callers must stop when this
            // returns null.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("Runic: no local player (load into a world first).");
            }
            return player;
        }

        private static RuneDef FindRune(string id) =>
            RuneCatalog.All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

        private static void Slot(Terminal.ConsoleEventArgs args)
        {
            Player player = Local(args);
            if (player == null)
            {
                return;
            }
            // Both arguments are required. The slot must parse with the invariant culture and be
            // between 1 and LoadoutSlots, so "runic_slot 0 X" only prints the usage line.
            if (args.Length < 3 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                || slot < 1 || slot > ItemRunes.LoadoutSlots)
            {
                args.Context.AddString(string.Format("Usage: runic_slot <1-{0}> <RuneId|none>", ItemRunes.LoadoutSlots));
                return;
            }

            ItemDrop.ItemData book = ItemRunes.EquippedSpellbook(player);
            if (book == null)
            {
                args.Context.AddString("Runic: no spellbook equipped (trinket slot).");
                return;
            }

            // An empty id stores an empty slot. "none" is matched case-insensitively.
            string runeId = "";
            if (!args[2].Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                RuneDef rune = FindRune(args[2]);
                if (rune == null)
                {
                    args.Context.AddString("Runic: unknown rune '" + args[2] + "'.");
                    return;
                }
                // The catalog's own id is stored rather than the typed text, because FindRune
                // ignores case.
                runeId = rune.Id;
            }

            // The 1-based slot from the command becomes a 0-based loadout index, so "runic_slot 2
            // none" clears index 1.
            ItemRunes.SetLoadoutSlot(book, slot - 1, runeId);
            args.Context.AddString("Runic: loadout = " + LoadoutText(book));
        }

        private static void Status(Terminal.ConsoleEventArgs args)
        {
            Player player = Local(args);
            if (player == null)
            {
                return;
            }

            if (!RunicAuthority.HasState)
            {
                // The status lines are still printed after this warning.
                args.Context.AddString("Runic: no state from the server yet; the values below are empty.");
            }

            HashSet<string> learned = PlayerRunes.GetLearned(player);
            // Learned ids are listed in catalog order, not in the set's order.
            args.Context.AddString(string.Format("Runic: learned {0}/{1}: ", learned.Count, RuneCatalog.All.Length)
                + (learned.Count == 0 ? "(none)" : string.Join(", ", RuneCatalog.All.Where(r => learned.Contains(r.Id)).Select(r => r.Id))));

            System.Text.StringBuilder skills = new System.Text.StringBuilder("Runic: skills: ");
            foreach (Aett aett in new[] { Aett.Freyr, Aett.Heimdall, Aett.Tyr })
            {
                // SkillKey is indexed by the aett's integer value. Each entry is followed by two
                // spaces.
                skills.Append(string.Format("{0} {1}  ", RunicIds.SkillKey[(int)aett], AettSkills.Level(player, aett)));
            }
            // TrimEnd removes the two spaces left after the last skill.
            args.Context.AddString(skills.ToString().TrimEnd());

            ItemDrop.ItemData book = ItemRunes.EquippedSpellbook(player);
            args.Context.AddString("Runic: loadout = " + (book == null ? "(no spellbook equipped)" : LoadoutText(book)));

            var cooling = new List<string>();
            foreach (RuneDef rune in RuneCatalog.All)
            {
                float remaining = SpellCooldowns.Get(rune.Id);
                // Only runes with time left are listed. The format "0.#" keeps one decimal at
                // most, so 12.34 prints "12.3" and 5 prints "5".
                if (remaining > 0f)
                {
                    cooling.Add(rune.Id + " " + remaining.ToString("0.#", CultureInfo.InvariantCulture) + "s");
                }
            }
            args.Context.AddString("Runic: cooldowns: " + (cooling.Count == 0 ? "(none)" : string.Join(", ", cooling)));

            // A rune counts as implemented when SpellRegistry returns a spell for its id.
            int implemented = RuneCatalog.All.Count(r => SpellRegistry.Get(r.Id) != null);
            args.Context.AddString(string.Format("Runic: {0}/{1} spells implemented.", implemented, RuneCatalog.All.Length));
        }

        private static string LoadoutText(ItemDrop.ItemData book)
        {
            // A sample result is "1: -  2: X [no spell]". Empty slots show "-", and slot numbers
            // are 1-based.
            string[] loadout = ItemRunes.GetLoadout(book);
            var parts = new string[loadout.Length];
            for (int i = 0; i < loadout.Length; i++)
            {
                string runeId = loadout[i];
                if (string.IsNullOrEmpty(runeId))
                {
                    parts[i] = (i + 1) + ": -";
                    continue;
                }
                RuneDef rune = RuneCatalog.Get(runeId);
                // The skill tag is checked against the local player, not against whoever holds the
                // book. It shows the level required for the rune's tier.
                string tag = (SpellRegistry.Get(runeId) == null ? " [no spell]" : "")
                    + (rune != null && !AettSkills.CanUse(Player.m_localPlayer, rune)
                        ? " [skill " + AettSkills.RequiredLevel(rune.Tier) + "]" : "");
                parts[i] = (i + 1) + ": " + runeId + tag;
            }
            return string.Join("  ", parts);
        }
    }
}
