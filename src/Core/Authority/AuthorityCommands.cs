/*
 * Registers five admin console commands that all share one entry point, Run, which dispatches on
 * the typed command name. On a client the whole line is forwarded to the server. On the server, a
 * Harmony prefix and finalizer around ZNet.InternalCommand hold the rpc of the remote peer for the
 * length of the command, so replies go back to that peer, or to the local console when the command
 * was typed on the server. Execute resolves the target player through FindTarget, loads or creates
 * that player's record in RunicStore and applies the change through RunicServer, logging who
 * invoked it; Describe formats a record for runic_who.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Admin console commands for the Runic authority. A client forwards the command to
    /// the server; the server runs it and prints the answer back to the invoking peer,
    /// identified by the rpc the command arrived on.
    /// </summary>
    [HarmonyPatch]
    public static class AuthorityCommands
    {
        /// <summary>
        /// Guards against a second Register call adding every command again.
        /// </summary>
        private static bool _registered;

        // The rpc of the command ZNet.InternalCommand is currently running; null for a
        // command typed on the server itself.
        private static ZRpc _caller;

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            // Every command hands its arguments to Run; the first argument is the command name
            // itself, which Execute switches on. RuneOptions is passed as the command's suggestion
            // list.
            new Terminal.ConsoleCommand("runic_grant", "<player|me> <RuneId|all> - teach runes (server record, admin)",
                (args) => Run(args), false, false, false, false, false, false,
                RuneOptions, false, false, false);
            new Terminal.ConsoleCommand("runic_revoke", "<player|me> <RuneId|all> - forget runes (server record, admin)",
                (args) => Run(args), false, false, false, false, false, false,
                RuneOptions, false, false, false);
            // The suggestions are the aett skill keys plus "all"; Execute indexes SkillKey 0..2
            // and casts each index to Aett, so the key order must match the enum.
            new Terminal.ConsoleCommand("runic_setskill", "<player|me> <FreyrsAett|HeimdallsAett|TyrsAett|all> <0-100> - set an aett skill (admin)",
                (args) => Run(args), false, false, false, false, false, false,
                () => new List<string>(RunicIds.SkillKey) { "all" }, false, false, false);
            new Terminal.ConsoleCommand("runic_resetcd", "<player|me> - clear every spell cooldown (admin)",
                (args) => Run(args), false, false, false, false, false, false,
                null, false, false, false);
            new Terminal.ConsoleCommand("runic_who", "[player] - show Runic records (admin)",
                (args) => Run(args), false, false, false, false, false, false,
                null, false, false, false);
        }

        /// <summary>
        /// Builds "all" followed by every catalog rune id, rebuilt on each call so it reflects the
        /// catalog at that moment.
        /// </summary>
        private static List<string> RuneOptions()
        {
            var options = new List<string> { "all" };
            options.AddRange(RuneCatalog.All.Select(r => r.Id));
            return options;
        }

        // Remembers which rpc the command being executed came from, so the answer can be
        // printed back to that peer.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.InternalCommand))]
        [HarmonyPrefix]
        private static void ZNet_InternalCommand_Prefix(ZRpc rpc)
        {
            // The prefix runs before the command body, and Run reads _caller synchronously inside
            // that same call, so the value is valid only during this command.
            _caller = rpc;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.InternalCommand))]
        [HarmonyFinalizer]
        private static Exception ZNet_InternalCommand_Finalizer(Exception __exception)
        {
            // Cleanup is unconditional. A throw anywhere in the command must not leak
            // this caller into the next command.
            _caller = null;
            // Returning the exception unchanged rethrows it, so this finalizer only clears state
            // and never swallows errors.
            return __exception;
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                args.Context.AddString("Runic: load into a world first.");
                return;
            }

            // A client never touches records itself; the server runs the forwarded line and its
            // answer comes back through RemotePrint.
            if (!net.IsServer())
            {
                // The client forwards the command to the server.
                net.RemoteCommand(args.FullLine);
                args.Context.AddString("Runic: sent to the server. The answer prints here if you are an admin.");
                return;
            }

            // Copied into a local so the say closure keeps this command's caller.
            ZRpc caller = _caller;
            Action<string> say = (line) =>
            {
                if (caller != null) net.RemotePrint(caller, line);
                else args.Context.AddString(line);
            };

            // Without a loaded store there is nothing to read or change, so every command stops
            // here.
            if (!RunicServer.Active)
            {
                say("Runic: the server's progression store is not loaded.");
                return;
            }

            // Any exception from Execute is shown to the invoker as its message and logged in
            // full, so a bad argument cannot escape into the console.
            try
            {
                Execute(args.Args, caller, say);
            }
            catch (Exception e)
            {
                say("Runic: command failed: " + e.Message);
                Plugin.Log.LogError("Runic: admin command failed: " + e);
            }
        }

        private static void Execute(string[] a, ZRpc caller, Action<string> say)
        {
            // Lowercased so that a command typed in any case still matches the switch cases.
            string verb = a[0].ToLowerInvariant();

            // runic_who with no player prints one summary per online player, then the number of
            // saved records.
            if (verb == "runic_who" && a.Length < 2)
            {
                foreach (var p in RunicServer.Online()) say(Describe(p.Key, p.Name));
                say(string.Format("Runic: {0} saved record(s).", RunicStore.All.Count()));
                return;
            }
            if (a.Length < 2) { say("Runic: usage: " + verb + " <player|me> ..."); return; }

            string key, name;
            // FindTarget has already told the invoker why a lookup failed.
            if (!FindTarget(a[1], caller, out key, out name, say)) return;

            // A resolved key with no record yet gets a new one named after the target, so grant,
            // revoke, setskill and resetcd work on players who have never cast.
            RunicRecord r = RunicStore.Get(key) ?? RunicStore.GetOrCreate(key, name);
            string who = name + " (" + key + ")";

            // Only a remote caller has a peer; a command typed on the server is logged as "host".
            ZNetPeer peer = caller != null ? ZNet.instance.GetPeer(caller) : null;
            string invoker = peer != null
                ? peer.m_playerName + " (" + RunicRpc.NormalisePlatformId(peer.m_socket?.GetHostName()) + ")"
                : "host";

            switch (verb)
            {
                case "runic_grant":
                case "runic_revoke":
                {
                    if (a.Length < 3) { say("Runic: usage: " + verb + " <player|me> <RuneId|all>"); return; }
                    // "all" covers the whole catalog; otherwise the id is matched
                    // case-insensitively, which can yield no rune at all.
                    IEnumerable<RuneDef> targets = a[2].Equals("all", StringComparison.OrdinalIgnoreCase)
                        ? RuneCatalog.All
                        : RuneCatalog.All.Where(x => string.Equals(x.Id, a[2], StringComparison.OrdinalIgnoreCase));

                    // named counts runes matched and changed counts only those where LearnInto
                    // returned Learned or Forget returned true, so the reply reports real changes.
                    int changed = 0, named = 0;
                    foreach (RuneDef d in targets)
                    {
                        named++;
                        if (verb == "runic_grant")
                        {
                            if (RunicServer.LearnInto(r, key, d.Id, "admin " + invoker, who) == LearnOutcome.Learned)
                                changed++;
                        }
                        else if (RunicServer.Forget(r, key, d.Id))
                        {
                            changed++;
                        }
                    }
                    // named stays 0 only when a specific id matched nothing in the catalog.
                    if (named == 0) { say("Runic: unknown rune '" + a[2] + "'."); return; }
                    say(string.Format("Runic: {0} {1} rune(s) for {2}.",
                        verb == "runic_grant" ? "taught" : "removed", changed, who));
                    Plugin.Log.LogInfo(string.Format("Runic: admin {0}: {1} -> {2} changed.",
                        invoker, string.Join(" ", a), changed));
                    return;
                }
                case "runic_setskill":
                {
                    float to;
                    // Parsed with the invariant culture, so "12.5" reads the same on every locale.
                    if (a.Length < 4 || !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out to))
                    { say("Runic: usage: runic_setskill <player|me> <FreyrsAett|HeimdallsAett|TyrsAett|all> <0-100>"); return; }
                    List<Aett> aetts = new List<Aett>();
                    // "all" selects all three aetts; otherwise a case-insensitive match against
                    // SkillKey selects one, e.g. "tyrsaett" selects the TyrsAett entry.
                    for (int i = 0; i < 3; i++)
                        if (a[2].Equals("all", StringComparison.OrdinalIgnoreCase)
                            || a[2].Equals(RunicIds.SkillKey[i], StringComparison.OrdinalIgnoreCase))
                            aetts.Add((Aett)i);
                    if (aetts.Count == 0) { say("Runic: unknown skill '" + a[2] + "'."); return; }
                    foreach (var aett in aetts) RunicServer.SetLevel(r, key, aett, to);
                    // The 0.# format prints 37.25 as 37.3 and 40 as 40.
                    say(string.Format("Runic: {0}: {1} = {2:0.#}.", who,
                        string.Join(", ", aetts.Select(x => RunicIds.SkillKey[(int)x])), to));
                    Plugin.Log.LogInfo(string.Format("Runic: admin {0}: {1}.", invoker, string.Join(" ", a)));
                    return;
                }
                case "runic_resetcd":
                    RunicServer.ResetCooldowns(r, key);
                    say("Runic: cleared every cooldown for " + who + ".");
                    Plugin.Log.LogInfo(string.Format("Runic: admin {0}: {1}.", invoker, string.Join(" ", a)));
                    return;
                case "runic_who":
                    say(Describe(key, name));
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Remaining cooldowns above 0.05 s are listed and rounded to whole seconds, e.g. an end of
        /// 105.6 with now at 100 prints "6s"; Level[0..2] are printed as F, H and T.
        /// </summary>
        private static string Describe(string key, string name)
        {
            RunicRecord r = RunicStore.Get(key);
            // An online player without a key reaches here with a null key and is shown as
            // "unresolved".
            if (r == null) return "Runic: " + name + " (" + (key ?? "unresolved") + "): no record yet.";
            double now = RunicServer.Now;
            string cds = string.Join(", ", r.CooldownEnd
                .Where(kv => kv.Value - now > 0.05)
                .Select(kv => kv.Key + " " + (kv.Value - now).ToString("0", CultureInfo.InvariantCulture) + "s"));
            string body = string.Format("Runic: {0} ({1}): learned {2} [{3}]; ",
                name, key, r.Learned.Count, string.Join(",", r.Learned));
            body += string.Format("skills F {0:0.#} H {1:0.#} T {2:0.#}; cooldowns [{3}]",
                r.Level[0], r.Level[1], r.Level[2], cds);
            return body;
        }

        /// <summary>Resolves "me", an exact online name, a unique name PREFIX, or a unique saved record name;
        /// refuses an ambiguous or keyless match.</summary>
        private static bool FindTarget(string query, ZRpc caller, out string key, out string name,
            Action<string> say)
        {
            key = name = null;
            var online = RunicServer.Online();

            // From the server console "me" is the local player; from a remote peer it is the
            // online entry whose peer rpc is the caller.
            if (query.Equals("me", StringComparison.OrdinalIgnoreCase))
            {
                RunicSender s = caller == null
                    ? online.FirstOrDefault(o => o.IsLocal)
                    : online.FirstOrDefault(o => o.Peer != null && o.Peer.m_rpc == caller);
                if (s == null || s.Key == null) { say("Runic: 'me' needs your character in the world."); return false; }
                key = s.Key;
                name = s.Name;
                return true;
            }

            // Exact first, then a case-insensitive PREFIX; unique match only.
            var exact = online.Where(o => o.Key != null && string.Equals(o.Name, query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count == 0)
                exact = online.Where(o => o.Key != null && o.Name != null && o.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
            // E.g. "ar" with no exact name and online "Arne" and "Arvid" gives two prefix matches
            // and is refused with both names listed.
            if (exact.Count == 1) { key = exact[0].Key; name = exact[0].Name; return true; }
            if (exact.Count > 1)
            {
                say(string.Format("Runic: '{0}' matches {1} players: {2}.", query, exact.Count,
                    string.Join(", ", exact.Select(h => h.Name))));
                return false;
            }

            // An offline player still has a saved record.
            var saved = RunicStore.All
                .Where(kv => string.Equals(kv.Value.Name, query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (saved.Count == 1) { key = saved[0].Key; name = saved[0].Value.Name; return true; }
            if (saved.Count > 1)
            {
                say(string.Format("Runic: '{0}' matches {1} saved records; ask them to log in.",
                    query, saved.Count));
                return false;
            }

            say("Runic: no player or saved record named '" + query + "'.");
            return false;
        }
    }
}
