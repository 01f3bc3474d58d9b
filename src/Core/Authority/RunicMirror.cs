/*
 * Keeps the client's copy of what the server has decided: learned runes, the level and accumulated
 * XP of each of the three aettir, and running cooldowns. Each request gets a sequence number and a
 * pending entry in Waiting. The reply handlers registered in RegisterRpcs look that entry up,
 * remove it, and run its callback. Tick sends hellos until a state arrives, fails requests that
 * have gone unanswered too long, and flushes queued XP. OnState replaces the whole mirror at once,
 * then announces level-ups and new runes, except for the first state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Client-side mirror of what the server has answered: learned runes, aett levels and cooldowns. Each
    /// request carries a sequence number, and one left unanswered past the reply timeout fails.
    /// </summary>
    internal static class RunicMirror
    {
        /// <summary>
        /// Seconds, measured against Time.realtimeSinceStartup. A request sent at 10 fails on the
        /// first Tick after 16.
        /// </summary>
        const float ReplyTimeout = 6f, HelloRetry = 3f, XpFlushInterval = 2f;
        /// <summary>
        /// Written into every hello and checked against each incoming state. A state with any other
        /// version is ignored whole.
        /// </summary>
        const int ProtocolVersion = 1;

        internal static readonly HashSet<string> Learned = new HashSet<string>();
        /// <summary>
        /// Holds absolute Time.time end points, not remaining seconds. Twelve seconds left,
        /// received at Time.time 100, is stored as 112.
        /// </summary>
        static readonly Dictionary<string, float> CooldownEnd = new Dictionary<string, float>();
        /// <summary>
        /// Indexed by (int)Aett. The integer part of a Level entry is the level itself.
        /// </summary>
        internal static readonly float[] Level = new float[3], Accum = new float[3];
        /// <summary>
        /// An entry leaves this map either on its reply or on its timeout, so a callback runs at
        /// most once. Reset drops entries without calling them.
        /// </summary>
        static readonly Dictionary<int, Pending> Waiting = new Dictionary<int, Pending>();

        internal static bool HasState;
        static int _seq;
        /// <summary>
        /// Lets Tick send a new hello when the local Player object changes, even after a state has
        /// arrived.
        /// </summary>
        static Player _helloFor;
        /// <summary>
        /// Starting far in the past makes the first eligible Tick send a hello at once.
        /// </summary>
        static float _lastHello = -999f;

        /// <summary>Raised whenever a new state arrives from the server.</summary>
        internal static event Action StateChanged;

        internal static void RegisterRpcs()
        {
            RunicRpc.RegisterToClient("Runic_Auth_State", OnState);
            RunicRpc.RegisterToClient("Runic_Auth_CastReply", OnCastReply);
            RunicRpc.RegisterToClient("Runic_Auth_LearnReply", OnLearnReply);
            RunicRpc.RegisterToClient("Runic_Auth_InscribeReply", OnInscribeReply);
        }

        /// <summary>
        /// Pending callbacks are discarded here, never invoked. _nextXpFlush and _seq keep their
        /// values.
        /// </summary>
        internal static void Reset()
        {
            HasState = false;
            Learned.Clear(); CooldownEnd.Clear(); Waiting.Clear();
            Array.Clear(Level, 0, Level.Length); Array.Clear(Accum, 0, Accum.Length);
            Array.Clear(XpQueue, 0, XpQueue.Length);
            _helloFor = null; _lastHello = -999f;
        }

        /// <summary>
        /// Gives 0 for a null id, an unknown id, or a cooldown that has already run out.
        /// </summary>
        internal static float CooldownLeft(string runeId)
        {
            return runeId != null && CooldownEnd.TryGetValue(runeId, out var end) ? Math.Max(0f, end - Time.time) : 0f;
        }

        /// <summary>
        /// Zero or a negative number clears the cooldown instead of storing a past end time.
        /// </summary>
        internal static void SetCooldownLocal(string runeId, float seconds)
        {
            if (runeId == null) return;
            if (seconds > 0f) CooldownEnd[runeId] = Time.time + seconds;
            else CooldownEnd.Remove(runeId);
        }

        internal static void Tick()
        {
            if (ZNet.instance == null) return;
            var me = Player.m_localPlayer;
            // Hellos repeat every HelloRetry seconds until a state arrives. Once it has, they stop
            // until the local player changes.
            if (me != null && (_helloFor != me || !HasState) && Time.realtimeSinceStartup - _lastHello > HelloRetry)
                SendHello(me);

            // Requests left unanswered past the reply timeout fail with "timeout".
            if (Waiting.Count > 0)
            {
                // Expired keys are gathered first, because removing from a Dictionary while
                // enumerating it throws.
                List<int> expired = null;
                foreach (var kv in Waiting)
                    if (Time.realtimeSinceStartup - kv.Value.SentAt > ReplyTimeout)
                        (expired ?? (expired = new List<int>())).Add(kv.Key);
                if (expired != null)
                    foreach (var seq in expired)
                    {
                        var promise = Waiting[seq];
                        // Removed before Fail, so a reply that arrives late finds no entry and
                        // only updates the cooldown.
                        Waiting.Remove(seq);
                        Fail(promise, seq, "timeout");
                    }
            }

            // _nextXpFlush starts at 0, so the first Tick flushes right away.
            if (Time.realtimeSinceStartup >= _nextXpFlush)
            {
                _nextXpFlush = Time.realtimeSinceStartup + XpFlushInterval;
                FlushXp();
            }
        }

        internal static void SendHello(Player me)
        {
            _helloFor = me;
            _lastHello = Time.realtimeSinceStartup;
            var pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            RunicRpc.SendToServer("Runic_Auth_Hello", pkg);
        }

        // --- requests ----------------------------------------------------------------------

        static int NextSeq() => ++_seq == 0 ? ++_seq : _seq;

        internal static void RequestCast(string runeId, Action<CastVerdict> onReply)
        {
            int seq = NextSeq();
            // Offline, the callback runs synchronously before this returns, with Approved left
            // false. The sequence number is used up anyway.
            if (!InWorld()) { Invoke(onReply, new CastVerdict { Seq = seq, RuneId = runeId, Reason = "offline" }); return; }
            // Registered before sending, so the reply always has an entry to find.
            Waiting[seq] = new Pending { SentAt = Time.realtimeSinceStartup, RuneId = runeId, Cast = onReply };
            var pkg = new ZPackage();
            // A null id goes out as an empty string.
            pkg.Write(seq); pkg.Write(runeId ?? "");
            RunicRpc.SendToServer("Runic_Auth_Cast", pkg);
        }

        /// <summary>
        /// Fire-and-forget: nothing waits for an answer, and offline it does nothing.
        /// </summary>
        internal static void VoidCast(int seq)
        {
            if (!InWorld()) return;
            var pkg = new ZPackage();
            pkg.Write(seq);
            RunicRpc.SendToServer("Runic_Auth_Void", pkg);
        }

        internal static void RequestCancelRefund(string runeId)
        {
            if (!InWorld() || runeId == null) return;
            var pkg = new ZPackage();
            pkg.Write(runeId);
            RunicRpc.SendToServer("Runic_Auth_Cancel", pkg);
        }

        internal static void RequestLearn(string runeId, Action<LearnVerdict> onReply)
        {
            int seq = NextSeq();
            // An offline learn is reported as Timeout. LearnVerdict carries no sequence number.
            if (!InWorld()) { Invoke(onReply, new LearnVerdict { RuneId = runeId, Outcome = LearnOutcome.Timeout }); return; }
            Waiting[seq] = new Pending { SentAt = Time.realtimeSinceStartup, RuneId = runeId, Learn = onReply };
            var pkg = new ZPackage();
            pkg.Write(seq); pkg.Write(runeId ?? "");
            RunicRpc.SendToServer("Runic_Auth_Learn", pkg);
        }

        internal static void RequestInscribe(string runeId, Action<InscribeVerdict> onReply)
        {
            int seq = NextSeq();
            if (!InWorld()) { Invoke(onReply, new InscribeVerdict { RuneId = runeId, Reason = "offline" }); return; }
            Waiting[seq] = new Pending { SentAt = Time.realtimeSinceStartup, RuneId = runeId, Inscribe = onReply };
            var pkg = new ZPackage();
            pkg.Write(seq); pkg.Write(runeId ?? "");
            RunicRpc.SendToServer("Runic_Auth_Inscribe", pkg);
        }

        internal static void QueueXp(Aett aett, float amount)
        {
            // Amounts build up per aett until the next flush. Non-positive amounts and NaN are
            // dropped.
            if (amount <= 0f || float.IsNaN(amount)) return;
            XpQueue[(int)aett] += amount;
        }

        static void FlushXp()
        {
            // Offline, the queue is kept and goes out on a later flush.
            if (!InWorld()) return;
            int any = 0;
            for (int i = 0; i < 3; i++) if (XpQueue[i] > 0f) any++;
            if (any == 0) return;
            var pkg = new ZPackage();
            // Layout is a count, then (index, amount) pairs. A queue of {3, 0, 1.5} writes 2, 0,
            // 3, 2, 1.5.
            pkg.Write(any);
            for (int i = 0; i < 3; i++)
                if (XpQueue[i] > 0f)
                {
                    pkg.Write(i); pkg.Write(XpQueue[i]);
                    // Only entries that were written are cleared.
                    XpQueue[i] = 0f;
                }
            RunicRpc.SendToServer("Runic_Auth_Xp", pkg);
        }

        /// <summary>Requests only go out while the server can be reached.</summary>
        static bool InWorld() => RunicRpc.CanReachServer;

        static readonly float[] XpQueue = new float[3];
        static float _nextXpFlush;

        // --- replies ----------------------------------------------------------------------

        static void OnState(ZPackage pkg)
        {
            // Layout is the version, the learned count and ids, three level/accum pairs, then the
            // cooldown count and id/seconds pairs.
            int version = pkg.ReadInt();
            if (version != ProtocolVersion)
            {
                Plugin.Log.LogWarning(
                    $"Runic: the server speaks authority protocol {version}, this client {ProtocolVersion}; state ignored.");
                return;
            }
            var learned = new HashSet<string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string id = pkg.ReadString();
                // Ids the local catalog doesn't know are dropped, and so are their cooldowns
                // below.
                if (RuneCatalog.Get(id) != null) learned.Add(id);
            }
            var level = new float[3];
            var accum = new float[3];
            for (int i = 0; i < 3; i++)
            {
                level[i] = pkg.ReadSingle();
                accum[i] = pkg.ReadSingle();
            }
            var cds = new Dictionary<string, float>();
            int m = pkg.ReadInt();
            for (int i = 0; i < m; i++)
            {
                string id = pkg.ReadString();
                float left = pkg.ReadSingle();
                if (RuneCatalog.Get(id) != null && left > 0f) cds[id] = left;
            }

            // Worked out before the mirror is overwritten, so the comparison is against the old
            // state.
            bool first = !HasState;
            var newRunes = new List<string>();
            foreach (var id in learned) if (!Learned.Contains(id)) newRunes.Add(id);
            var leveledUp = new List<int>();
            // Compares whole levels. 2.9 to 3.1 counts as a level-up; 3.1 to 3.8 does not.
            for (int i = 0; i < 3; i++) if (Mathf.Floor(level[i]) > Mathf.Floor(Level[i])) leveledUp.Add(i);

            Learned.Clear();
            foreach (var id in learned) Learned.Add(id);
            Array.Copy(level, Level, 3);
            Array.Copy(accum, Accum, 3);
            CooldownEnd.Clear();
            // Remaining seconds from the server become local end points on Time.time.
            foreach (var kv in cds) CooldownEnd[kv.Key] = Time.time + kv.Value;

            HasState = true;
            var me = Player.m_localPlayer;
            // Level first, so anything which reacts to an offering sees the layer it raised; then the runes,
            // each run through the seam that already exists for a rune learnt on its own.
            AettSkills.ApplyMirrorToVanilla(me);
            // Skipped on the first state, so joining doesn't announce every rune and level already
            // held.
            if (!first && me != null)
            {
                foreach (var i in leveledUp) AnnounceLevelUp(me, (Aett)i);
                foreach (var id in newRunes) PlayerRunes.RaiseLearned(me, RuneCatalog.Get(id));
            }
            // A throwing handler is logged, and the mirror stays updated.
            try { StateChanged?.Invoke(); }
            catch (Exception ex) { Plugin.Log.LogError("Runic: a StateChanged handler threw: " + ex); }
        }

        static void AnnounceLevelUp(Player me, Aett aett)
        {
            // Read from Level, which OnState has already overwritten with the new value.
            int level = Mathf.FloorToInt(Level[(int)aett]);
            var skill = AettSkills.For(aett);
            Sprite icon = null;
            var skills = me.GetSkills();
            if (AettSkills.Registered && skills != null) icon = skills.GetSkillDef(skill)?.m_icon;
            // The skill token is built from the numeric skill id.
            me.Message(MessageHud.MessageType.TopLeft,
                       "$msg_skillup $skill_" + (int)skill + ": " + level, 0, icon);
        }

        static void OnCastReply(ZPackage pkg)
        {
            var v = new CastVerdict
            {
                Seq = pkg.ReadInt(), RuneId = pkg.ReadString(), Approved = pkg.ReadBool(),
                Reason = pkg.ReadString(), SkillFactor = pkg.ReadSingle(), Cooldown = pkg.ReadSingle(),
                Level = pkg.ReadInt()
            };
            // Applied even when no request is waiting for this reply, for example after a timeout.
            // The local timer still follows the server's cooldown.
            if (v.Approved || v.Reason == "cooldown") SetCooldownLocal(v.RuneId, v.Cooldown);
            // Replies with an unknown or already expired sequence number stop here.
            if (!Waiting.TryGetValue(v.Seq, out var p)) return;
            Waiting.Remove(v.Seq);
            Invoke(p.Cast, v);
        }

        static void OnLearnReply(ZPackage pkg)
        {
            int seq = pkg.ReadInt();
            // The outcome comes over the wire as an int and is cast without checking its range.
            var v = new LearnVerdict { RuneId = pkg.ReadString(), Outcome = (LearnOutcome)pkg.ReadInt() };
            if (!Waiting.TryGetValue(seq, out var p)) return;
            Waiting.Remove(seq);
            Invoke(p.Learn, v);
        }

        static void OnInscribeReply(ZPackage pkg)
        {
            int seq = pkg.ReadInt();
            var v = new InscribeVerdict { RuneId = pkg.ReadString(), Approved = pkg.ReadBool(), Reason = pkg.ReadString() };
            if (!Waiting.TryGetValue(seq, out var p)) return;
            Waiting.Remove(seq);
            Invoke(p.Inscribe, v);
        }

        /// <summary>
        /// Fires every callback that is set. A failed cast has Approved false and carries the
        /// reason, such as "timeout".
        /// </summary>
        static void Fail(Pending p, int seq, string reason)
        {
            if (p.Cast != null) Invoke(p.Cast, new CastVerdict { Seq = seq, RuneId = p.RuneId, Reason = reason });
            if (p.Learn != null) Invoke(p.Learn, new LearnVerdict { RuneId = p.RuneId, Outcome = LearnOutcome.Timeout });
            if (p.Inscribe != null) Invoke(p.Inscribe, new InscribeVerdict { RuneId = p.RuneId, Reason = reason });
        }

        /// <summary>
        /// Catches and logs callback exceptions. One throwing callback can't interrupt the expiry
        /// loop in Tick or a reply handler.
        /// </summary>
        static void Invoke<T>(Action<T> cb, T arg)
        {
            if (cb == null) return;
            try { cb(arg); }
            catch (Exception ex) { Plugin.Log.LogError("Runic: an authority reply callback threw: " + ex); }
        }

        /// <summary>
        /// A request fills in exactly one of the three callbacks.
        /// </summary>
        sealed class Pending
        {
            public float SentAt;
            public string RuneId;
            public Action<CastVerdict> Cast;
            public Action<LearnVerdict> Learn;
            public Action<InscribeVerdict> Inscribe;
        }
    }
}
