/*
 * Lets a player use a rune stone once to learn its rune or, if the rune is already known, use it
 * again to break it into shards. The client sends the stone id and a mode to the server, and the
 * server checks the request, learns or destroys the stone and sends back a result code that the
 * client turns into a message and a crumble effect. The pending fields stop repeat sends to the
 * server, and the known fields arm the second use. The server-side Claimed set remembers consumed
 * stones, and the ZNet Awake postfix clears all of this for each new session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.World
{
    /// <summary>Using a stone: learn its rune, or the second use breaks it into shards; and the stone's own words.</summary>
    [HarmonyPatch]
    internal static class StoneReading
    {
        /// <summary>
        /// Both sides bind their handlers to these strings in Register, so client and server must
        /// agree on them exactly.
        /// </summary>
        internal const string RequestName = "Runic_World_StoneRead";
        internal const string ResultName = "Runic_World_StoneResult";

        /// <summary>
        /// Sent as an int after the stone id; OnRequest drops any other value without replying.
        /// </summary>
        private const int ModeLearn = 0, ModeBreak = 1;

        /// <summary>
        /// Written by Reply and switched on in OnResult, so the numbers must match on both sides; a
        /// code OnResult does not list falls to its default "gone" message.
        /// </summary>
        private const int CodeLearned = 0, CodeGone = 1, CodeTooFar = 2, CodeKnown = 3, CodeBroke = 4,
            CodeNotReady = 5, CodeRefused = 6;

        /// <summary>
        /// Straight-line metres between the player's server-side position and the stone, so a
        /// player 12.5 m away gets CodeTooFar.
        /// </summary>
        private const float MaxReadDistance = 12f;

        /// <summary>
        /// The stone last asked about and when; a repeat Use on it within 3 s is swallowed until
        /// OnResult clears it.
        /// </summary>
        private static ZDOID _pendingId = ZDOID.None;
        private static float _pendingAt;
        /// <summary>The client side remembers which stone it already asked about, so a second Use after the
        /// "known" message breaks it instead of being asked about again (which would only repeat that message).</summary>
        private static ZDOID _knownId = ZDOID.None;

        /// <summary>
        /// Compared with RuneStoneObject.DoubleUseSeconds to decide whether the next Use on
        /// _knownId is a break.
        /// </summary>
        private static float _knownAt;

        /// <summary>Stones already read or broken this session, so a later request for the same stone finds it gone.</summary>
        private static readonly HashSet<ZDOID> Claimed = new HashSet<ZDOID>();

        /// <summary>
        /// Until this runs, neither the server nor the client handles the two messages.
        /// </summary>
        internal static void Register()
        {
            RunicRpc.RegisterToServer(RequestName, OnRequest);
            RunicRpc.RegisterToClient(ResultName, OnResult);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void ZNet_Awake_Postfix()
        {
            // A stone id from an earlier session must not count as claimed or armed in the new
            // one; the timestamps need no reset because the id checks fail first.
            Claimed.Clear();
            _pendingId = ZDOID.None;
            _knownId = ZDOID.None;
        }

        // ---- Client ----------------------------------------------------------------

        internal static bool RequestFromClient(Player me, ZDOID stone, RuneDef rune)
        {
            // Returning true means the Use was handled (message shown, request sent or already
            // pending); false means nothing was sent.
            if (me == null || rune == null || stone.IsNone()) return false;
            if (me.IsDead() || me.IsTeleporting()) return false;
            if (!RunicRpc.CanReachServer) return false;

            // Debounce, for example: a request sent at t=10 makes a Use at t=11.5 return true
            // without sending, while one at t=13.1 sends again.
            if (_pendingId == stone && Time.time - _pendingAt < 3f) return true;

            // A second Use on the armed stone inside the window asks for a break; after the window
            // it starts over as a learn request.
            var confirmed = _knownId == stone && Time.time - _knownAt <= RuneStoneObject.DoubleUseSeconds;
            var mode = ModeLearn;
            if (confirmed)
            {
                mode = ModeBreak;
                // Disarming here means a third quick Use starts over instead of sending another
                // break.
                _knownId = ZDOID.None;
            }
            else if (PlayerRunes.IsLearned(me, rune.Id))
            {
                // Checking the rune locally saves a round trip, and arming the stone makes the
                // next Use within the window a break.
                Arm(stone);
                Say(me, WorldWords.Known + ": " + rune.Label + "\n" + WorldWords.KnownHint);
                return true;
            }

            // The write order (stone, then mode) is the read order in OnRequest.
            var pkg = new ZPackage();
            pkg.Write(stone);
            pkg.Write(mode);

            // Pending is set only after a successful send, so a failed send does not block the
            // next try.
            if (!RunicRpc.SendToServer(RequestName, pkg)) return false;
            _pendingId = stone;
            _pendingAt = Time.time;
            return true;
        }

        private static void Arm(ZDOID stone)
        {
            _knownId = stone;
            _knownAt = Time.time;
        }

        private static void OnRequest(RunicSender who, ZPackage pkg)
        {
            try
            {
                // Returns with no reply, so the client's pending entry only lapses after its 3 s.
                if (who == null || pkg == null || ZDOMan.instance == null) return;

                var id = pkg.ReadZDOID();
                var mode = pkg.ReadInt();
                if (mode != ModeLearn && mode != ModeBreak) return;

                // A dead player gets CodeRefused, which the client shows no message for.
                if (who.Character != null && who.Character.IsValid() && who.Character.GetBool(ZDOVars.s_dead))
                {
                    Reply(who.Uid, id, "", CodeRefused, Vector3.zero);
                    return;
                }

                // The player's position is needed for the distance check; without it the client is
                // told the server is not ready.
                if (!RunicAuthority.IsServerReady || who.Key == null || !who.TryGetPosition(out var mine))
                {
                    Reply(who.Uid, id, "", CodeNotReady, Vector3.zero);
                    return;
                }

                var zdo = ZDOMan.instance.GetZDO(id);
                // An id counts only if its ZDO is the rune stone prefab and its stored rune id is
                // in the catalog; anything else is treated like an already-claimed stone.
                var rune = zdo != null && zdo.IsValid() && zdo.GetPrefab() == RuneStonePrefab.Hash
                    ? RuneCatalog.Get(zdo.GetString("calnevio_stone_rune"))
                    : null;
                if (rune == null || Claimed.Contains(id))
                {
                    Reply(who.Uid, id, "", CodeGone, Vector3.zero);
                    return;
                }

                // The stone's position goes back in most replies so the client can play the
                // crumble effect there.
                var at = zdo.GetPosition();
                if (Vector3.Distance(mine, at) > MaxReadDistance)
                {
                    Reply(who.Uid, id, rune.Id, CodeTooFar, at);
                    return;
                }

                // Only a player who does not yet know the rune is taught by reading; a player who
                // knows it goes on to the known or break branch.
                if (!RunicAuthority.ServerIsLearned(who.Uid, rune.Id))
                {
                    switch (RunicAuthority.ServerLearn(who.Uid, rune.Id, "stone"))
                    {
                        case LearnOutcome.AlreadyKnown:
                            // AlreadyKnown only leaves the switch, so the request continues as for
                            // a known rune.
                            break;
                        case LearnOutcome.Learned:
                            Consume(id, zdo);
                            RunicConfig.LogDebug($"World: stone {id} ({rune.Id}) read by {who}.");
                            Reply(who.Uid, id, rune.Id, CodeLearned, at);
                            return;
                        case LearnOutcome.UnknownRune:
                            Reply(who.Uid, id, "", CodeGone, Vector3.zero);
                            return;
                        default:
                            // Any other outcome is reported as not ready, and the stone stays.
                            Reply(who.Uid, id, rune.Id, CodeNotReady, at);
                            return;
                    }
                }

                // A learn request for a rune already known only reports it, so the client can arm
                // a break.
                if (mode != ModeBreak)
                {
                    Reply(who.Uid, id, rune.Id, CodeKnown, at);
                    return;
                }

                // The stone is consumed before the shards drop, and the reply is CodeBroke even
                // when DropShards drops none.
                Consume(id, zdo);
                var dropped = DropShards(RunicIds.ShardFor(rune), WorldConfig.DuplicateShards.Value, at);
                RunicConfig.LogDebug($"World: stone {id} ({rune.Id}) broken by {who} into {dropped} shard stack(s).");
                Reply(who.Uid, id, rune.Id, CodeBroke, at);
            }
            catch (Exception ex)
            {
                // After an exception no reply is sent.
                Plugin.Log.LogError("Runic: a rune stone request failed on the server: " + ex);
            }
        }

        /// <summary>
        /// Adds the id to Claimed, makes this session the stone's owner and then destroys its ZDO.
        /// </summary>
        private static void Consume(ZDOID id, ZDO stone)
        {
            Claimed.Add(id);
            stone.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(stone);
        }

        /// <summary>Drops <paramref name="amount"/> shards of <paramref name="shardPrefab"/> where the stone
        /// stood, in stacks of the item's own stack size (so a max of one drops single shards). Returns the
        /// stack count; 0 when the prefab is unregistered (the break still works).</summary>
        private static int DropShards(string shardPrefab, int amount, Vector3 at)
        {
            // A zero or negative amount drops nothing and returns 0.
            if (amount <= 0 || ZNetScene.instance == null || ZNet.instance == null) return 0;

            var prefab = WorldTiers.ItemPrefab(shardPrefab);
            var hash = prefab != null ? RunicHash.Of(prefab.name) : 0;
            if (prefab == null || !ZNetScene.instance.HasPrefab(hash))
            {
                Plugin.Log.LogWarning($"Runic: shard prefab {shardPrefab} is not registered (Items feature off?): a broken stone gave no shards.");
                return 0;
            }

            var view = prefab.GetComponent<ZNetView>();
            // Stack size comes from a freshly made one-item drop and is at least 1.
            var stackSize = Math.Max(1, WorldTiers.MakeItem(prefab, 1).m_shared.m_maxStackSize);

            var remaining = amount;
            var stacks = 0;
            // Example: amount 5 with stack size 2 gives stacks of 2, 2 and 1, returning 3; the
            // default 2 with a larger stack size gives one stack.
            while (remaining > 0)
            {
                var here = Math.Min(remaining, stackSize);
                remaining -= here;

                // Each stack is raised 0.6 m and moved up to 0.4 m sideways, so stacks do not
                // spawn exactly on top of each other.
                var point = at + Vector3.up * 0.6f + new Vector3(
                    UnityEngine.Random.Range(-0.4f, 0.4f), 0f, UnityEngine.Random.Range(-0.4f, 0.4f));
                var zdo = ZDOMan.instance.CreateNewZDO(point, hash);
                zdo.SetPrefab(hash);
                zdo.SetPosition(point);
                zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // Persistence and object type follow the prefab's ZNetView; with no view, the
                // shard is persistent with the default type.
                zdo.Persistent = view == null || view.m_persistent;
                zdo.Distant = false;
                zdo.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
                // Stores the item with this stack's count `here`.
                ItemDrop.SaveToZDO(WorldTiers.MakeItem(prefab, here), zdo);
                zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
                ZDOMan.instance.SetDirtySector(zdo);
                stacks++;
            }

            return stacks;
        }

        /// <summary>
        /// The field order (id, rune id, code, position) matches the reads in OnResult, and a null
        /// rune id is written as an empty string.
        /// </summary>
        private static void Reply(long target, ZDOID id, string runeId, int code, Vector3 at)
        {
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(runeId ?? "");
            pkg.Write(code);
            pkg.Write(at);
            RunicRpc.SendToClient(target, ResultName, pkg);
        }

        // ---- Client ----------------------------------------------------------------

        private static void OnResult(ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                var id = pkg.ReadZDOID();
                var runeId = pkg.ReadString();
                var code = pkg.ReadInt();
                var at = pkg.ReadVector3();

                // Only a result for the pending stone clears the debounce.
                if (_pendingId == id) _pendingId = ZDOID.None;

                var me = Player.m_localPlayer;
                if (me == null) return;

                switch (code)
                {
                    case CodeLearned:
                        // Both learned and broke come after the server has destroyed the stone, so
                        // the effect plays at its returned position.
                        Crumble(at);
                        Say(me, WorldWords.Learned + ": " + Shown(runeId));
                        break;
                    case CodeBroke:
                        Crumble(at);
                        Say(me, WorldWords.Broke);
                        break;
                    case CodeKnown:
                        // Arming on the server's "known" reply lets the next Use within the window
                        // send a break.
                        Arm(id);
                        Say(me, WorldWords.Known + ": " + Shown(runeId) + "\n" + WorldWords.KnownHint);
                        break;
                    case CodeTooFar:
                        Say(me, WorldWords.TooFar);
                        break;
                    case CodeNotReady:
                        Say(me, "$runic_refuse_not_ready");
                        break;
                    case CodeRefused:
                        break;
                    // Covers CodeGone and any code this switch does not list.
                    default:
                        Say(me, WorldWords.Gone);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: showing a rune stone result failed: " + ex);
            }
        }

        private static string Shown(string runeId)
        {
            // Falls back to the raw rune id when the catalog has no entry for it.
            return RuneCatalog.Get(runeId)?.Label ?? runeId;
        }

        private static void Say(Player me, string text)
        {
            if (me == null) return;
            // Resolves the $ tokens when localization is loaded; otherwise shows the raw text.
            var label = Localization.instance != null ? Localization.instance.Localize(text) : text;
            me.Message(MessageHud.MessageType.Center, label);
        }

        private static void Crumble(Vector3 at)
        {
            // A zero position marks replies sent without one, so no effect plays; a stone standing
            // exactly at the origin also gets none.
            if (at == Vector3.zero || ZNetScene.instance == null) return;
            var fx = ZNetScene.instance.GetPrefab("fx_stone_L_destroyed");
            // The effect is instantiated only on this client, 0.8 m above the stone.
            if (fx != null) UnityEngine.Object.Instantiate(fx, at + Vector3.up * 0.8f, Quaternion.identity);
        }
    }
}
