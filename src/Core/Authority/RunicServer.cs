/*
 * Runs the server side of Runic: casts, voids, cancel refunds, tablet learns, inscriptions,
 * reported XP and deaths. Each RPC handler resolves its sender to a transient Session (keyed by
 * peer uid) and a persistent RunicRecord (keyed by identity, held by RunicStore), checks the
 * request, edits the record and calls RunicStore.MarkDirty. The handler then either pushes state
 * at once or sets Session.PushDue. Tick, run each server frame, pays out casts whose void window
 * has passed, scans for deaths, prunes sessions and sends one push per flagged session. Cooldowns
 * run on the replicated clock Now, while rate limits use Unity real time.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Server side of Runic's network.
    ///
    /// The server holds the per-character record. A client sends what the player
    /// did; the server decides whether it happened, writes what resulted and pushes
    /// the resulting state back to the character's sessions.
    /// </summary>
    internal static class RunicServer
    {
        /// <summary>
        /// RPC names registered in RegisterRpcs; a sender must use exactly these strings.
        /// </summary>
        internal const string Hello = "Runic_Auth_Hello";
        internal const string Cast = "Runic_Auth_Cast";
        internal const string Void = "Runic_Auth_Void";
        internal const string CancelRefund = "Runic_Auth_Cancel";
        internal const string Learn = "Runic_Auth_Learn";
        internal const string Inscribe = "Runic_Auth_Inscribe";
        internal const string Xp = "Runic_Auth_Xp";
        /// <summary>
        /// Sent by PushState, either straight from a handler or in a batch at the end of Tick.
        /// </summary>
        internal const string State = "Runic_Auth_State";           // server to owner

        /// <summary>
        /// Replies go only to the requesting uid and echo its sequence number.
        /// </summary>
        internal const string CastReply = "Runic_Auth_CastReply";   // server to owner
        internal const string LearnReply = "Runic_Auth_LearnReply";
        internal const string InscribeReply = "Runic_Auth_InscribeReply";

        /// <summary>Wire protocol version, written at the head of a state push.</summary>
        internal const int Protocol = 1;

        /// <summary>Floor between approved casts from one character, real seconds.</summary>
        private const float MinCastInterval = 0.2f;

        /// <summary>Ceiling on one reported XP amount.</summary>
        private const float MaxXpPerReport = 5f;

        /// <summary>
        /// Keyed by peer uid, the host's own uid included. Several sessions may share one Key, and
        /// PushKey and ResetCooldowns reach all of them.
        /// </summary>
        private static readonly Dictionary<long, Session> Sessions = new Dictionary<long, Session>();
        /// <summary>
        /// -1 means not yet read from the player prefab. Until ReadDeathRules fills them, the
        /// properties fall back to 600 and 0.25.
        /// </summary>
        private static float _hardDeathCooldown = -1f;
        private static float _deathLowerFactor = -1f;

        /// <summary>True while there is a record to write to.</summary>
        internal static bool Active
        {
            // Listen hosts count as server too. Until RunicStore.Load has run, RecordFor returns
            // null and every handler stops early.
            get { return ZNet.instance != null && ZNet.instance.IsServer() && RunicStore.Loaded; }
        }

        /// <summary>
        /// The replicated clock of the running world; the cooldowns run against this.
        /// </summary>
        internal static double Now
        {
            // Falls back to 0 with no network object.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
        }

        // ------------------------------------------------------------------
        // Wiring
        // ------------------------------------------------------------------

        internal static void RegisterRpcs()
        {
            // Each handler reads its package in a fixed order, which must match the order the
            // sender wrote it.
            RunicRpc.RegisterToServer(Hello, OnHello);
            RunicRpc.RegisterToServer(Cast, OnCast);
            RunicRpc.RegisterToServer(Void, OnVoid);
            RunicRpc.RegisterToServer(CancelRefund, OnCancelRefund);
            RunicRpc.RegisterToServer(Learn, OnLearn);
            RunicRpc.RegisterToServer(Inscribe, OnInscribe);
            RunicRpc.RegisterToServer(Xp, OnXp);
        }

        internal static void OnWorldStart()
        {
            // Clearing sessions and the cached death rules keeps values from a previous world out
            // of this one.
            Sessions.Clear();
            _hardDeathCooldown = _deathLowerFactor = -1f;
            // Only the server loads records, so on a client Active stays false.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }

            RunicStore.Load();
        }

        internal static void OnWorldSave()
        {
            // Only the server has a store to save.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            RunicStore.Save(false);
        }

        internal static void OnWorldEnd()
        {
            // Saves before unloading so dirty changes are written. The unload and the session
            // clear run on clients as well.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { RunicStore.Save(false); }
            RunicStore.Unload();
            Sessions.Clear();
        }

        // ------------------------------------------------------------------
        // Per frame
        // ------------------------------------------------------------------

        /// <summary>Runs every server frame, dedicated or listen.</summary>
        internal static void Tick()
        {
            // Does nothing until a record store is loaded.
            if (!Active) { return; }

            double now = Now;
            float real = Time.realtimeSinceStartup;

            // Approved casts that were not voided within the window pay out their XP.
            float window = RunicConfig.CastVoidWindow.Value;
            // Pending holds approved casts keyed by the client's sequence number; OnVoid removes
            // them, this loop pays them out.
            foreach (Session s in Sessions.Values)
            {
                if (s.Pending.Count == 0) { continue; }

                List<int> due = null;
                foreach (KeyValuePair<int, PendingCast> p in s.Pending)
                {
                    // Keys are collected first because removing from Pending while enumerating it
                    // would throw. Example: window 2, approved at 100.0, paid on the first tick
                    // after 102.0.
                    if (now - p.Value.ApprovedAt > window) { (due ??= new List<int>()).Add(p.Key); }
                }
                if (due == null) { continue; }

                // The store may hold no record for this key, so rec is checked before each use.
                RunicRecord rec = RunicStore.Get(s.Key);
                foreach (int seq in due)
                {
                    PendingCast pc = s.Pending[seq];
                    s.Pending.Remove(seq);
                    // XP is granted only here, after the window, so a cast voided in time never
                    // pays. A level-up also flags a push.
                    if (rec != null && pc.Xp > 0f && RaiseXp(rec, pc.Aett, pc.Xp))
                    {
                        s.PushDue = true;
                    }

                    // Accum may have changed even without a level-up, so the record is marked
                    // dirty and pushed regardless.
                    if (rec != null)
                    {
                        RunicStore.MarkDirty();
                        s.PushDue = true;
                    }
                }
            }

            // Both timers start at 0, so the first active tick scans and prunes at once, then
            // every 0.5 and 5 real seconds.
            if (real >= _nextDeathScan) { _nextDeathScan = real + 0.5f; ScanDeaths(); }

            if (real >= _nextPrune) { _nextPrune = real + 5f; Prune(); }

            // Pushes requested during the frame are merged into one state message per session.
            foreach (Session s in Sessions.Values)
            {
                if (!s.PushDue) { continue; }
                s.PushDue = false;
                PushState(s.Uid, RunicStore.Get(s.Key));
            }
        }
        private static float _nextDeathScan;
        private static float _nextPrune;

        /// <summary>
        /// Creates a session on first contact and starts its XP window then. Key is refreshed on
        /// every call, so a session first seen without a key gets one later.
        /// </summary>
        private static Session SessionFor(RunicSender who)
        {
            Session s;
            if (!Sessions.TryGetValue(who.Uid, out s))
            {
                s = new Session { Uid = who.Uid, XpWindowStart = Time.realtimeSinceStartup };
                Sessions[who.Uid] = s;
            }
            if (who.Key != null) { s.Key = who.Key; }
            return s;
        }

        /// <summary>
        /// The record for a sender, or null if there is none to be had. A sender
        /// that has never been seen gets a new record.
        /// </summary>
        private static RunicRecord RecordFor(RunicSender who, out Session session)
        {
            session = null;
            // Returns null with a null session when inactive or the sender has no key. Callers
            // test rec before touching the session.
            if (!Active || who == null || who.Key == null) { return null; }
            session = SessionFor(who);
            // A sender seen for the first time gets a new record under its key.
            return RunicStore.GetOrCreate(who.Key, who.Name);
        }

        /// <summary>Drops sessions whose peer has gone.</summary>
        private static void Prune()
        {
            // Runs every 5 real seconds from Tick.
            ZNet net = ZNet.instance;
            if (net == null) { return; }
            List<long> gone = null;
            foreach (long uid in Sessions.Keys)
            {
                // The host's own uid has no peer entry, so it is never dropped.
                if (uid != ZNet.GetUID() && net.GetPeer(uid) == null) { (gone ??= new List<long>()).Add(uid); }
            }
            // Removal waits until enumeration of Keys is done.
            if (gone != null) { foreach (long uid in gone) { Sessions.Remove(uid); } }
        }

        // ------------------------------------------------------------------
        // Outbound: what a character knows and where its cooldowns stand
        // ------------------------------------------------------------------

        /// <summary>
        /// The full state the owner keeps: learned runes, aett levels and progress,
        /// and the cooldowns still running.
        /// </summary>
        internal static void PushState(long uid, RunicRecord rec)
        {
            // Nothing is sent for a missing record.
            if (rec == null) { return; }

            double now = Now;
            ZPackage pkg = new ZPackage();
            // Wire order: protocol, rune count and ids, three level/progress pairs, cooldown count
            // and id/seconds pairs.
            pkg.Write(Protocol);
            pkg.Write(rec.Learned.Count);
            foreach (string id in rec.Learned) { pkg.Write(id); }
            // Writes exactly three pairs, which assumes the arrays hold three entries, as Sanitise
            // enforces.
            for (int i = 0; i < 3; i++) { pkg.Write(rec.Level[i]); pkg.Write(rec.Accum[i]); }

            List<KeyValuePair<string, float>> live = new List<KeyValuePair<string, float>>();
            foreach (KeyValuePair<string, double> cd in rec.CooldownEnd)
            {
                // Sends seconds remaining rather than the absolute end, so the receiver needs no
                // shared clock. Entries with 0.05 s or less left are omitted but stay in the
                // record.
                float left = (float)(cd.Value - now);
                if (left > 0.05f) { live.Add(new KeyValuePair<string, float>(cd.Key, left)); }
            }
            pkg.Write(live.Count);
            foreach (KeyValuePair<string, float> kv in live) { pkg.Write(kv.Key); pkg.Write(kv.Value); }

            RunicRpc.SendToClient(uid, State, pkg);
        }

        /// <summary>Pushes to every session keyed to `key`.</summary>
        internal static void PushKey(string key)
        {
            // Does nothing for an unknown key.
            RunicRecord rec = RunicStore.Get(key);
            if (rec == null) { return; }
            foreach (Session s in Sessions.Values)
            {
                // Clears PushDue, since this push already carries the latest state and Tick need
                // not send it again.
                if (s.Key == key) { s.PushDue = false; PushState(s.Uid, rec); }
            }
        }

        // ------------------------------------------------------------------
        // Inbound: Hello
        // ------------------------------------------------------------------

        private static void OnHello(RunicSender who, ZPackage pkg)
        {
            // Creates the session and record if needed, then sends the full state.
            RunicRecord rec = RecordFor(who, out _);
            if (rec == null) { return; }
            RunicConfig.LogDebug("Runic: hello from " + who + ".");
            PushState(who.Uid, rec);
        }

        // ------------------------------------------------------------------
        // Inbound: Cast
        // ------------------------------------------------------------------

        private static void OnCast(RunicSender who, ZPackage pkg)
        {
            // Sequence number first, then the rune id as sent.
            int seq = pkg.ReadInt();
            string raw = pkg.ReadString();
            CastVerdict v = new CastVerdict { Seq = seq, RuneId = raw };
            // s is null only when rec is null, and Decide returns on a null record before touching
            // s.
            RunicRecord rec = RecordFor(who, out Session s);
            Decide(who, rec, s, v);
            if (v.Approved) { RunicConfig.LogDebug("Runic: approved " + raw + " for " + who + ", cooldown " + v.Cooldown.ToString("0.#") + "s."); }

            // A reply goes out even on refusal. Level and SkillFactor are filled only once the
            // rune has been found.
            ZPackage reply = new ZPackage();
            reply.Write(v.Seq);
            reply.Write(v.RuneId ?? "");
            reply.Write(v.Approved);
            reply.Write(v.Reason ?? "");
            reply.Write(v.SkillFactor);
            reply.Write(v.Cooldown);
            reply.Write(v.Level);
            RunicRpc.SendToClient(who.Uid, CastReply, reply);
        }

        /// <summary>
        /// Checks run in order. The first failure sets Reason and returns, leaving Approved false.
        /// </summary>
        private static void Decide(RunicSender who, RunicRecord rec, Session s, CastVerdict v)
        {
            if (rec == null) { v.Reason = "not_ready"; return; }

            float real = Time.realtimeSinceStartup;
            // The timestamp moves on as soon as this check passes, so a request later refused for
            // any reason still uses the slot. Example: casts at 10.00 and 10.15 real seconds; the
            // second is busy.
            if (real - s.LastCastReal < MinCastInterval) { v.Reason = "busy"; return; }
            s.LastCastReal = real;

            RuneDef rune = RuneCatalog.Get(v.RuneId);
            if (rune == null) { v.Reason = "unknown_rune"; return; }

            // The 0.001 absorbs float error. Example: 24.9995 + 0.001 floors to 25, not 24.
            int level = Mathf.FloorToInt(rec.Level[(int)rune.Aett] + 0.001f);
            v.Level = level;
            // Example: level 50 gives 0.5; level 100 and above give 1.
            v.SkillFactor = Mathf.Clamp01(level / 100f);

            ISpell spell = SpellRegistry.Get(rune.Id);
            // The rune must have a registered spell implementation as well as a catalog entry.
            if (spell == null) { v.Reason = "no_spell"; return; }

            if (!rec.IsLearned(rune.Id)) { v.Reason = "not_learned"; return; }
            if (level < AettSkills.RequiredLevel(rune.Tier)) { v.Reason = "skill_low"; return; }

            // The dead and spellbook checks apply only when the character ZDO is known and valid.
            ZDO zdo = who.Character;
            if (zdo != null && zdo.IsValid())
            {
                if (zdo.GetBool(ZDOVars.s_dead, false)) { v.Reason = "dead"; return; }
                // Compares the equipped trinket's hash with the spellbook prefab hash.
                if (zdo.GetInt(ZDOVars.s_trinketItem, 0) != RunicHash.Of("Runic_Spellbook")) { v.Reason = "no_book"; return; }
            }

            double now = Now;
            // A missing entry counts as end 0, that is, ready.
            double end = rec.CooldownEnd.TryGetValue(rune.Id, out double ce) ? ce : 0d;
            // Uses the same 0.05 s tolerance that PushState uses to omit entries; the time left is
            // returned.
            if (end - now > 0.05) { v.Reason = "cooldown"; v.Cooldown = (float)(end - now); return; }

            // Example: base 10, config 0.8, class 0.9 gives 7.2 s; a negative product clamps to 0.
            float cooldown = Mathf.Max(
                0f,
                spell.BaseCooldown
                    * RunicConfig.CooldownMultiplier.Value
                    * ClassBonuses.CooldownMultiplier(ClassBonuses.WornFromZdo(zdo)));

            // A zero cooldown removes the entry instead of storing an end equal to now.
            if (cooldown > 0f) { rec.CooldownEnd[rune.Id] = now + cooldown; }
            else { rec.CooldownEnd.Remove(rune.Id); }
            // The cooldown is written before the reply, so a second request for the rune is
            // already refused.
            RunicStore.MarkDirty();

            // PrevEnd is the end before this approval, capped at the approval time, for OnVoid to
            // restore. Xp waits here until Tick pays it.
            s.Pending[v.Seq] = new PendingCast
            {
                RuneId = rune.Id,
                Aett = rune.Aett,
                ApprovedAt = now,
                PrevEnd = Math.Min(end, now),
                Xp = ServerRules.SafeCastXp(rune)
            };
            // Read and removed by ConsumeRecentCast.
            s.LastApproved[rune.Id] = now;

            // A refund window opens only for runes with cancel rules. Otherwise any window left
            // from an earlier approval is closed.
            if (ServerRules.TryGetCancel(rune.Id, out float refund, out float refundWindow))
            {
                s.CancelUntil[rune.Id] = now + refundWindow;
            }
            else
            {
                s.CancelUntil.Remove(rune.Id);
            }

            v.Approved = true;
            v.Cooldown = cooldown;
        }

        /// <summary>
        /// Consumes the record of the last approved cast of a rune by a peer.
        /// </summary>
        /// <param name="withinSeconds">How far back counts; negative is taken as zero.</param>
        internal static bool ConsumeRecentCast(long peerUid, string runeId, float withinSeconds)
        {
            // Unknown peers and runes never approved give false.
            if (runeId == null || !Sessions.TryGetValue(peerUid, out Session s)) { return false; }
            if (!s.LastApproved.TryGetValue(runeId, out double at)) { return false; }

            // Removed whatever its age, so one approval satisfies at most one check. Example:
            // approved at 50, asked at 51.5 within 1: false, and the entry is gone.
            s.LastApproved.Remove(runeId);
            return Now - at <= Math.Max(0f, withinSeconds);
        }

        // ------------------------------------------------------------------
        // Inbound: Void
        // ------------------------------------------------------------------

        private static void OnVoid(RunicSender who, ZPackage pkg)
        {
            int seq = pkg.ReadInt();
            RunicRecord rec = RecordFor(who, out Session s);
            // Unknown or already paid sequence numbers are ignored. Removal stops Tick from paying
            // XP for this cast.
            if (rec == null || !s.Pending.TryGetValue(seq, out PendingCast pc)) { return; }
            s.Pending.Remove(seq);

            /* Out-of-window voids are accepted and ignored. */
            if (Now - pc.ApprovedAt > RunicConfig.CastVoidWindow.Value) { return; }

            // Restores the earlier cooldown end if it is still in the future, otherwise clears the
            // rune's cooldown.
            if (pc.PrevEnd > Now) { rec.CooldownEnd[pc.RuneId] = pc.PrevEnd; }
            else { rec.CooldownEnd.Remove(pc.RuneId); }

            // Also closes the refund window and the recent-cast record of this approval.
            s.CancelUntil.Remove(pc.RuneId);
            s.LastApproved.Remove(pc.RuneId);
            RunicStore.MarkDirty();
            s.PushDue = true;
            RunicConfig.LogDebug("Runic: " + who + " voided cast #" + seq + " (" + pc.RuneId + "); cooldown refunded, no XP.");
        }

        private static void OnCancelRefund(RunicSender who, ZPackage pkg)
        {
            string runeId = pkg.ReadString();
            RunicRecord rec = RecordFor(who, out Session s);
            if (rec == null) { return; }
            // Flagged before the checks, so even a refused cancel gets a fresh state from the
            // server.
            s.PushDue = true;

            /* The refund is granted only within the window the server opened when
             * it approved the cast. */
            double now = Now;
            if (!s.CancelUntil.TryGetValue(runeId, out double until) || now > until) { return; }
            // Removing the window allows one refund per approval.
            s.CancelUntil.Remove(runeId);

            /* A cancel shortens the cooldown to the rune's refund value but still
             * leaves a partial one. */
            if (!ServerRules.TryGetCancel(runeId, out float refund, out _)) { return; }
            // No cooldown entry means nothing to shorten.
            if (!rec.CooldownEnd.TryGetValue(runeId, out double end)) { return; }

            // Example: refund 3 and multipliers 1 give full 3. With 7 s left the cooldown becomes
            // 3; with 1.5 s it stays 1.5; if expired it is set to 3. The minimum is always 0.1 s.
            float full = refund * RunicConfig.CooldownMultiplier.Value * ClassBonuses.CooldownMultiplier(ClassBonuses.WornFromZdo(who.Character));
            double left = end - now;
            double next = Math.Max(0.1, left > 0 ? Math.Min(left, full) : full);
            rec.CooldownEnd[runeId] = now + next;
            RunicStore.MarkDirty();
            RunicConfig.LogDebug("Runic: " + who + " cancelled " + runeId + "; cooldown now " + next.ToString("0.#") + "s.");
        }

        // ------------------------------------------------------------------
        // Inbound: Learn / Inscribe / Xp
        // ------------------------------------------------------------------

        private static void OnLearn(RunicSender who, ZPackage pkg)
        {
            int seq = pkg.ReadInt();
            string raw = pkg.ReadString();
            RunicRecord rec = RecordFor(who, out Session s);
            LearnOutcome o;
            if (rec == null) { o = LearnOutcome.NotReady; }
            else
            {
                /* Tablet learns are rate limited per minute. */
                float real = Time.realtimeSinceStartup;
                // A sliding 60-second window of learn timestamps; entries older than 60 s fall off
                // the front.
                while (s.LearnTimes.Count > 0 && real - s.LearnTimes.Peek() > 60f) { s.LearnTimes.Dequeue(); }
                // A refused attempt is not queued, so it does not extend the limit.
                if (s.LearnTimes.Count >= RunicConfig.TabletLearnsPerMinute.Value) { o = LearnOutcome.RateLimited; Plugin.Log.LogWarning("Runic: tablet learn of " + raw + " by " + who + " refused (rate limit)."); }
                else
                {
                    // Queued before LearnInto, so unknown or already known runes still count
                    // against the limit.
                    s.LearnTimes.Enqueue(real);
                    o = LearnInto(rec, who.Key, raw, "tablet", who.ToString());
                    if (o == LearnOutcome.AlreadyKnown) { Plugin.Log.LogInfo("Runic: " + who + " used a tablet of " + raw + ", already known."); }
                }
            }

            // The outcome goes back as its int value with the echoed sequence number.
            ZPackage reply = new ZPackage();
            reply.Write(seq);
            reply.Write(raw ?? "");
            reply.Write((int)o);
            RunicRpc.SendToClient(who.Uid, LearnReply, reply);
        }

        /// <summary>
        /// Adds a rune to a record, grants its learning XP and pushes the new state.
        /// The caller looks the character up.
        /// </summary>
        internal static LearnOutcome LearnInto(RunicRecord rec, string key, string runeId, string source, string who)
        {
            // Unknown runes are rejected before the record is touched.
            RuneDef rune = RuneCatalog.Get(runeId);
            if (rune == null) { return LearnOutcome.UnknownRune; }
            if (rec.IsLearned(rune.Id)) { return LearnOutcome.AlreadyKnown; }

            // Stores the catalog's rune.Id.
            rec.Learned.Add(rune.Id);
            float xp = ServerRules.SafeLearnXp(rune);
            // RaiseXp adds at most one level per call, whatever the XP amount.
            if (xp > 0f) { RaiseXp(rec, rune.Aett, xp); }
            RunicStore.MarkDirty();
            // Pushes at once to every session of the key rather than waiting for Tick.
            PushKey(key);
            Plugin.Log.LogInfo("Runic: " + who + " learned " + rune.Id + " (" + source + ")." );
            return LearnOutcome.Learned;
        }

        private static void OnInscribe(RunicSender who, ZPackage pkg)
        {
            int seq = pkg.ReadInt();
            string raw = pkg.ReadString();
            // Inscription only checks; the record is not changed.
            RunicRecord rec = RecordFor(who, out _);
            InscribeVerdict v = new InscribeVerdict { RuneId = raw };
            // The first failing check sets the reason: no record, unknown rune, not learned, then
            // no position or no station in range.
            if (rec == null) { v.Reason = "not_ready"; }
            else if (RuneCatalog.Get(raw) == null) { v.Reason = "unknown_rune"; }
            else if (!rec.IsLearned(raw)) { v.Reason = "not_learned"; }
            else if (!who.TryGetPosition(out Vector3 at) || !StationNear(at, RunicConfig.InscribeStationRange.Value)) { v.Reason = "no_station"; }
            else { v.Approved = true; }

            // Logged only through the debug logger.
            RunicConfig.LogDebug("Runic: inscribe " + raw + " by " + who + ": " + (v.Approved ? "approved" : v.Reason) + ".");

            ZPackage reply = new ZPackage();
            reply.Write(seq);
            reply.Write(raw ?? "");
            reply.Write(v.Approved);
            reply.Write(v.Reason ?? "");
            RunicRpc.SendToClient(who.Uid, InscribeReply, reply);
        }

        // Scratch for the station search - cleared, never reallocated, per call.
        private static readonly List<ZDO> NearBuffer = new List<ZDO>();
        /// <summary>
        /// Passed to FindObjects with NearBuffer. Both are static and cleared per call, so the
        /// search is not reentrant.
        /// </summary>
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>True when a ZDO of the station prefab lies within `range` of `at`.</summary>
        internal static bool StationNear(Vector3 at, float range)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) { return false; }

            // Stations are found by prefab hash.
            int prefab = RunicHash.Of("Runic_Station");
            Vector2s zone = ZoneSystem.GetZone(at);

            /* Searches the zone of `at` and the eight around it. */
            NearBuffer.Clear();
            Visited.Clear();
            // Covers the 3x3 block of zones centred on the zone of at, so a station just across a
            // zone border is found.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    man.FindObjects(new Vector2s(zone.x + dx, zone.y + dz), NearBuffer, Visited);
                }
            }

            // Compares squared distances to avoid a square root. Example: range 5 gives 25.
            float r2 = range * range;
            bool found = false;
            foreach (ZDO z in NearBuffer)
            {
                if (z == null) { continue; }
                if (z.GetPrefab() != prefab) { continue; }
                if ((z.GetPosition() - at).sqrMagnitude <= r2) { found = true; break; }
            }
            // Cleared again afterwards so the buffer holds no ZDOs between calls.
            NearBuffer.Clear();
            return found;
        }

        private static void OnXp(RunicSender who, ZPackage pkg)
        {
            // A count, then that many (int aett, float amount) pairs.
            int n = pkg.ReadInt();
            RunicRecord rec = RecordFor(who, out Session s);
            // Counts outside 1..3 drop the whole report before any pair is read.
            if (rec == null || n <= 0 || n > 3) { return; }

            float real = Time.realtimeSinceStartup;
            // A fixed window, not a sliding one: 60 real seconds after it opened, all three
            // counters reset together.
            if (real - s.XpWindowStart > 60f) { s.XpWindowStart = real; for (int i = 0; i < 3; i++) { s.XpUsed[i] = 0f; } }
            float cap = RunicConfig.ReportedXpPerMinute.Value;
            bool grew = false;

            for (int i = 0; i < n; i++)
            {
                int aett = pkg.ReadInt();
                float amount = pkg.ReadSingle();
                // Both values are read before this check, so a bad entry is skipped and the
                // package stays aligned.
                if (aett < 0 || aett > 2 || float.IsNaN(amount) || amount <= 0f) { continue; }

                // Example: cap 20, used 18, amount 4 gives min(4, 5, 2) = 2. A full budget yields
                // 0 or less and the entry is skipped.
                amount = Mathf.Min(amount, MaxXpPerReport, cap - s.XpUsed[aett]);
                if (amount <= 0f) { continue; }

                s.XpUsed[aett] += amount;
                RaiseXp(rec, (Aett)aett, amount);
                grew = true;
            }

            // Marks dirty and pushes only when some amount was granted.
            if (!grew) { return; }
            RunicStore.MarkDirty();
            s.PushDue = true;
        }

        // ------------------------------------------------------------------
        // Skill gain
        // ------------------------------------------------------------------

        /// <summary>
        /// Adds `factor` x the world's skill gain rate to the aett's progress. The
        /// threshold for the next level is `floor(level + 1) ^ 1.5 x 0.5 + 0.5`; on
        /// reaching it the level rises by one, clamped at 100, and progress resets
        /// to zero. True when a level was gained.
        /// </summary>
        internal static bool RaiseXp(RunicRecord rec, Aett aett, float factor)
        {
            // No XP is granted until the aett skills are registered.
            if (!AettSkills.Registered) { return false; }
            int index = (int)aett;
            // Progress stops accumulating at level 100.
            if (rec.Level[index] >= 100f) { return false; }

            // Example: level 9, Accum 15, factor 1, gain rate 1 gives 16. The threshold is
            // floor(10)^1.5 x 0.5 + 0.5 = 16.31, so no level yet; at 17 the level becomes 10.
            rec.Accum[index] += 1.0f * factor * Game.m_skillGainRate;
            float next = Mathf.Pow(Mathf.Floor(rec.Level[index] + 1f), 1.5f) * 0.5f + 0.5f;
            if (rec.Accum[index] < next) { return false; }

            rec.Level[index] = Mathf.Clamp(rec.Level[index] + 1f, 0f, 100f);
            // Any surplus past the threshold is discarded, not carried over.
            rec.Accum[index] = 0f;
            return true;
        }

        // ------------------------------------------------------------------
        // Deaths
        // ------------------------------------------------------------------

        /// <summary>
        /// Polls `ZDOVars.s_dead` on every peer's character and on the host's own
        /// player, and charges each death once per character.
        /// </summary>
        private static void ScanDeaths()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZDOMan.instance == null) { return; }

            // Runs from Tick every 0.5 real seconds.
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone()) { continue; }
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null || !zdo.GetBool(ZDOVars.s_dead, false)) { continue; }
                // LastDeadCharacter stops the same dead character id from being charged on every
                // scan. Only a different character id is charged again.
                if (Sessions.TryGetValue(peer.m_uid, out Session s) && s.LastDeadCharacter == peer.m_characterID) { continue; }
                OnDeath(RunicRpc.ResolvePeer(peer), peer.m_characterID);
            }

            /* The host is not in `peers`. */
            Player local = Player.m_localPlayer;
            // The host's player is checked through its own object, since it has no peer entry.
            if (local != null && local.m_nview != null && local.m_nview.GetZDO() != null && local.IsDead())
            {
                ZDOID id = local.GetZDOID();
                if (!Sessions.TryGetValue(ZNet.GetUID(), out Session s) || s.LastDeadCharacter != id)
                {
                    OnDeath(RunicRpc.ResolveLocal(), id);
                }
            }
        }

        private static void OnDeath(RunicSender who, ZDOID character)
        {
            // Creates the session and record if missing, so a death is charged even before a
            // Hello.
            RunicRecord rec = RecordFor(who, out Session s);
            if (rec == null) { return; }
            s.LastDeadCharacter = character;

            double now = Now;
            ReadDeathRules();

            // With the death-skills-reset global key set, every aett level and progress drops to
            // zero.
            bool hardcore = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset);
            // Levels are lowered only if more than HardDeathCooldown seconds have passed since the
            // last recorded death. Example with 600: deaths at 1000 and 1300 make the second one
            // soft.
            bool lose = now - rec.LastDeath > HardDeathCooldown;
            if (hardcore)
            {
                for (int i = 0; i < 3; i++) { rec.Level[i] = 0f; rec.Accum[i] = 0f; }
            }
            else if (lose)
            {
                /* Each aett loses the death factor times the world's skill
                 * reduction rate of its level. */
                float total = DeathLowerFactor * Game.m_skillReductionRate;
                for (int i = 0; i < 3; i++)
                {
                    // Example: factor 0.25, reduction rate 1, level 40 gives 30.
                    rec.Level[i] = Mathf.Max(0f, rec.Level[i] - rec.Level[i] * total);
                    rec.Accum[i] = 0f;
                }
            }

            // Updated on soft deaths too, so each death restarts the interval. Example with 600:
            // deaths at 1000, 1300 and 1700 are all soft after the first.
            rec.LastDeath = now;
            RunicStore.MarkDirty();
            s.PushDue = true;
            Plugin.Log.LogInfo("Runic: " + who + " died (" + (hardcore ? "skills reset" : lose ? "aett skills lowered" : "soft death, no loss") + ").");
        }

        /// <summary>Reads the hard-death cooldown and death skill factor from the player prefab, once.</summary>
        private static void ReadDeathRules()
        {
            // Cached once read. While the prefab is unavailable, this retries at each death and
            // the defaults apply.
            if (_hardDeathCooldown >= 0f) { return; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Player p = prefab != null ? prefab.GetComponent<Player>() : null;
            Skills skills = prefab != null ? prefab.GetComponent<Skills>() : null;
            if (p != null && skills != null) { _hardDeathCooldown = p.m_hardDeathCooldown; _deathLowerFactor = skills.m_DeathLowerFactor; }
        }

        /// <summary>
        /// Defaults used until the prefab values are read.
        /// </summary>
        private static float HardDeathCooldown { get { return _hardDeathCooldown >= 0f ? _hardDeathCooldown : 600f; } }
        private static float DeathLowerFactor { get { return _deathLowerFactor >= 0f ? _deathLowerFactor : 0.25f; } }

        // ------------------------------------------------------------------
        // Direct record edits
        // ------------------------------------------------------------------

        /// <summary>The record behind a peer uid. No reply is sent.</summary>
        internal static RunicRecord RecordForUid(long uid, out string key)
        {
            key = null;
            if (!Active) { return null; }
            // Resolves any uid, including one that has never sent an RPC, and gives it a session
            // so PushKey reaches it.
            RunicSender who = RunicRpc.ResolveUid(uid);
            if (who == null || who.Key == null) { return null; }
            key = who.Key;
            SessionFor(who);
            return RunicStore.GetOrCreate(who.Key, who.Name);
        }

        /// <summary>Sets one aett's level, and pushes.</summary>
        internal static void SetLevel(RunicRecord rec, string key, Aett aett, float level)
        {
            // Progress is reset along with the level.
            rec.Level[(int)aett] = Mathf.Clamp(level, 0f, 100f);
            rec.Accum[(int)aett] = 0f;
            RunicStore.MarkDirty();
            PushKey(key);
        }

        /// <summary>Forgets one rune. False when it was never learned.</summary>
        internal static bool Forget(RunicRecord rec, string key, string runeId)
        {
            // Removes only the first matching entry; the rune's cooldown entry is kept.
            if (!rec.Learned.Remove(runeId)) { return false; }
            RunicStore.MarkDirty();
            PushKey(key);
            return true;
        }

        /// <summary>Clears every cooldown, and the pending casts and refund windows of the character's sessions.</summary>
        internal static void ResetCooldowns(RunicRecord rec, string key)
        {
            // Clearing Pending drops those casts' unpaid XP and makes them impossible to void.
            rec.CooldownEnd.Clear();
            foreach (Session s in Sessions.Values)
            {
                if (s.Key != key) { continue; }
                s.Pending.Clear();
                s.CancelUntil.Clear();
            }
            RunicStore.MarkDirty();
            PushKey(key);
        }

        /// <summary>
        /// Every player character on the host and its connected peers; each one
        /// with a key gets a session.
        /// </summary>
        internal static List<RunicSender> Online()
        {
            List<RunicSender> list = new List<RunicSender>();
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) { return list; }

            // The host's own player is listed first when present.
            if (Player.m_localPlayer != null) { list.Add(RunicRpc.ResolveLocal()); }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                RunicSender who = RunicRpc.ResolvePeer(peer);
                if (who != null) { list.Add(who); }
            }

            // Sessions are opened so later pushes by key reach these characters.
            foreach (RunicSender who in list) { if (who.Key != null) { SessionFor(who); } }
            return list;
        }

        // ------------------------------------------------------------------
        // Session state
        // ------------------------------------------------------------------

        private sealed class PendingCast
        {
            /// <summary>
            /// The catalog id of the approved rune.
            /// </summary>
            public string RuneId;
            public Aett Aett;
            /// <summary>
            /// Replicated clock time of approval; the void window and the Tick payout are measured
            /// from it.
            /// </summary>
            public double ApprovedAt;
            /// <summary>
            /// Cooldown end to restore if the cast is voided.
            /// </summary>
            public double PrevEnd;
            /// <summary>
            /// XP paid by Tick after the void window, unless the cast is voided first.
            /// </summary>
            public float Xp;
        }

        private sealed class Session
        {
            /// <summary>
            /// Peer uid the replies and pushes go to.
            /// </summary>
            public long Uid;
            /// <summary>
            /// Persistent identity of the record; null until a sender with a key is seen.
            /// </summary>
            public string Key;
            /// <summary>
            /// Real time at which the current reported-XP minute started.
            /// </summary>
            public float XpWindowStart;
            public bool PushDue;
            /// <summary>
            /// Last character id charged with a death, so one death is charged once.
            /// </summary>
            public ZDOID LastDeadCharacter = ZDOID.None;
            /// <summary>
            /// Starts far in the past so the first cast is never busy.
            /// </summary>
            public float LastCastReal = -999f;
            public readonly Dictionary<int, PendingCast> Pending = new Dictionary<int, PendingCast>();
            public readonly Dictionary<string, double> CancelUntil = new Dictionary<string, double>();
            public readonly Dictionary<string, double> LastApproved = new Dictionary<string, double>();
            public readonly Queue<float> LearnTimes = new Queue<float>();
            /// <summary>
            /// Reported XP used in the current minute, indexed by aett.
            /// </summary>
            public readonly float[] XpUsed = new float[3];
        }
    }
}
