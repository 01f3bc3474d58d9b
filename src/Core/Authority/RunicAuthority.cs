using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace CalneVio.Core.Authority
{
    /// <summary>Server-side rules: the cancel windows runes declare, and the XP a cast or a learning is worth.</summary>
    public static class ServerRules
    {
        /// <summary>Cancel rules, by the id of the rune which declared them.</summary>
        static readonly Dictionary<string, CancelRule> Cancels = new Dictionary<string, CancelRule>();

        /// <summary>How much casting a rune is worth towards raising its layer. Longer cooldowns are worth
        /// more. Replace this to rate runes individually.</summary>
        public static Func<RuneDef, float> CastXp = rune => rune == null ? 0f : rune.Cooldown == CooldownClass.Long ? 4f
                                          : rune.Cooldown == CooldownClass.Medium ? 2f : 1f;

        /// <summary>How much a single stone teaches towards raising its layer.</summary>
        public static Func<RuneDef, float> LearnXp = rune => 5f;

        /// <summary>
        /// Unknown runes and null providers are ignored without a word. Declaring again for the
        /// same rune replaces the earlier rule. Both providers are called on every query, so their
        /// values may change at run time.
        /// </summary>
        public static void DeclareCancelCooldown(string runeId, Func<float> cancelSeconds, Func<float> windowSeconds)
        {
            if (RuneCatalog.Get(runeId) == null || cancelSeconds == null || windowSeconds == null) return;
            Cancels[runeId] = new CancelRule { CancelSeconds = cancelSeconds, WindowSeconds = windowSeconds };
        }

        internal static bool TryGetCancel(string runeId, out float cancelSeconds, out float windowSeconds)
        {
            // Callers get zeros whenever the answer is false.
            cancelSeconds = windowSeconds = 0f;
            if (runeId == null || !Cancels.TryGetValue(runeId, out var rule)) return false;
            try
            {
                // Floors so a provider which returns nonsense cannot collapse either window to nothing.
                cancelSeconds = Math.Max(0.1f, rule.CancelSeconds());
                // Example: a provider returning 0 gives a 0.1 s cancel and a 0.5 s window.
                windowSeconds = Math.Max(0.5f, rule.WindowSeconds());
                return true;
            }
            catch (Exception ex)
            {
                // A throwing provider is logged and treated as if no rule were declared.
                Plugin.Log.LogError("Runic: cancel rule for " + runeId + " threw: " + ex.Message);
                return false;
            }
        }

        internal static float SafeCastXp(RuneDef rune)
        {
            // A null delegate, a negative rate or a throw all give 0. With the default rate a Long
            // cooldown is worth 4, Medium 2 and anything else 1.
            try { return Math.Max(0f, CastXp?.Invoke(rune) ?? 0f); }
            catch (Exception) { return 0f; }
        }

        internal static float SafeLearnXp(RuneDef rune)
        {
            try { return Math.Max(0f, LearnXp?.Invoke(rune) ?? 0f); }
            catch (Exception) { return 0f; }
        }

        sealed class CancelRule
        {
            public Func<float> CancelSeconds, WindowSeconds;
        }
    }

    /// <summary>
    /// The one place Runic talks about the authority, so the rest of it never sees whether the server code
    /// sits on this machine or behind a connection.
    ///
    /// <para>Player-side calls go to the server and are answered there; each request carries a sequence
    /// number, and one left unanswered past the reply timeout fails. Server-side calls read and change the
    /// records the server holds.</para>
    /// </summary>
    public static class RunicAuthority
    {
        /// <summary>True once this client has been told its state by the server.</summary>
        public static bool HasState => RunicMirror.HasState;

        /// <summary>
        /// Subscribers are held by the mirror, so they fire on every state received from the
        /// server.
        /// </summary>
        public static event Action StateChanged
        {
            add => RunicMirror.StateChanged += value;
            remove => RunicMirror.StateChanged -= value;
        }

        #region Player side -- identical calls wherever the server code happens to be

        /// <summary>
        /// Ask the authority whether <paramref name="runeId"/> may be cast now. The verdict carries the skill
        /// factor, the cooldown and the level the authority decided on.
        /// </summary>
        public static void RequestCast(string runeId, Action<CastVerdict> onReply)
            => RunicMirror.RequestCast(runeId, onReply);

        /// <summary>The mechanic refused its own target: the cast with this sequence number is voided.</summary>
        public static void VoidCast(int seq) => RunicMirror.VoidCast(seq);

        /// <summary>The charge was backed out of; the authority decides whether the cooldown is refunded.</summary>
        public static void RequestCancelRefund(string runeId) => RunicMirror.RequestCancelRefund(runeId);

        /// <summary>A stone offering <paramref name="runeId"/>; the authority decides whether it is learned.</summary>
        public static void RequestLearnFromTablet(string runeId, Action<LearnVerdict> onReply)
            => RunicMirror.RequestLearn(runeId, onReply);

        /// <summary>Whether an Inscribe box may be opened, decided by the authority.</summary>
        public static void RequestInscribe(string runeId, Action<InscribeVerdict> onReply)
            => RunicMirror.RequestInscribe(runeId, onReply);

        /// <summary>Queue XP for an aett; it is sent to the authority in batches.</summary>
        public static void ReportXp(Aett aett, float amount) => RunicMirror.QueueXp(aett, amount);

        #endregion

        // --- server side: the authoritative seams -----------------------------------------------

        /// <summary>True while the server side of Runic is active.</summary>
        public static bool IsServerReady => RunicServer.Active;

        /// <summary>Learn <paramref name="runeId"/> into the peer's record. <paramref name="source"/> names
        /// where the rune came from.</summary>
        public static LearnOutcome ServerLearn(long peerUid, string runeId, string source = "stone")
        {
            // The lookup also yields the storage key. A null record means the server cannot answer
            // for this uid yet.
            var record = RunicServer.RecordForUid(peerUid, out var key);
            if (record == null) return LearnOutcome.NotReady;
            // An explicit null source becomes "server", not the "stone" default. The last argument
            // describes the sender, or falls back to the bare key while the peer is unresolved.
            return RunicServer.LearnInto(record, key, runeId, source ?? "server",
                                         RunicRpc.ResolveUid(peerUid)?.ToString() ?? key);
        }

        /// <summary>Whether <paramref name="peerUid"/> cast <paramref name="runeId"/> within
        /// <paramref name="withinSeconds"/>.</summary>
        public static bool ServerConsumeRecentCast(long peerUid, string runeId, float withinSeconds = 5f)
            => RunicServer.ConsumeRecentCast(peerUid, runeId, withinSeconds);

        public static bool ServerIsLearned(long peerUid, string runeId)
        {
            var record = RunicServer.RecordForUid(peerUid, out _);
            return record != null && record.IsLearned(runeId);
        }

        public static HashSet<string> ServerLearned(long peerUid)
        {
            var record = RunicServer.RecordForUid(peerUid, out _);
            // A copy, so callers can change it without touching the record. A peer with no record
            // gets an empty set.
            return record == null ? new HashSet<string>() : new HashSet<string>(record.Learned);
        }

        public static int ServerLevel(long peerUid, Aett aett)
        {
            var record = RunicServer.RecordForUid(peerUid, out _);
            // -1 means there is no record. The 0.001 keeps a level stored as 2.9995 from
            // truncating to 2; it gives 3.
            return record == null ? -1 : (int)(record.Level[(int)aett] + 0.001f);
        }

        /// <summary>Add XP to <paramref name="peerUid"/>'s aett and push the new state to it.</summary>
        public static void ServerRaiseXp(long peerUid, Aett aett, float amount)
        {
            // Zero or negative amounts change nothing and push nothing.
            if (amount <= 0f) return;
            var record = RunicServer.RecordForUid(peerUid, out var key);
            if (record == null) return;
            RunicServer.RaiseXp(record, aett, amount);
            // Mark the store changed before pushing, so the pushed state is also the state that
            // gets saved.
            RunicStore.MarkDirty();
            RunicServer.PushKey(key);
        }

        /// <summary>The stored key of a connected peer, or null while it is unresolved.</summary>
        public static string ServerKey(long peerUid) => RunicRpc.ResolveUid(peerUid)?.Key;
    }
}
