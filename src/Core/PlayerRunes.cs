using System;
using System.Collections.Generic;
using CalneVio.Core.Authority;

namespace CalneVio.Core
{
    /// <summary>
    /// Rune knowledge as a per-player authority. The source of truth is the server: only the server's answer is
    /// mirrored here (RunicMirror), and the local player reads that mirror. Queries about any other player
    /// answer nothing.
    /// </summary>
    public static class PlayerRunes
    {
        public static event Action<Player, RuneDef> Learned;

        // A copy of the local player's mirrored runes; empty for anyone else.
        public static HashSet<string> GetLearned(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                // A fresh set on every call, so a caller's edits never reach the mirror.
                return new HashSet<string>();
            }

            return new HashSet<string>(RunicMirror.Learned);
        }

        // Only the local player's mirrored runes answer; an empty mirror has no learned rune.
        public static bool IsLearned(Player player, string runeId)
        {
            return player != null && player == Player.m_localPlayer && runeId != null && RunicMirror.Learned.Contains(runeId);
        }

        // Learn a valid rune for a player on the server's own authority. False unless this process is serving
        // the game. raiseEvent is kept for compatibility and is not read.
        public static bool Learn(Player player, string runeId, bool raiseEvent = true)
        {
            if (player == null || RuneCatalog.Get(runeId) == null || !RunicAuthority.IsServerReady)
            {
                return false;
            }

            // With no uid the server has no record to write to, so the call fails.
            long uid = UidOf(player);
            if (uid == 0L)
            {
                return false;
            }

            // Any outcome other than Learned returns false.
            return RunicAuthority.ServerLearn(uid, runeId, "server") == LearnOutcome.Learned;
        }

        // Server-side, like Learn: forgets a rune from the player's persisted record.
        public static bool Forget(Player player, string runeId)
        {
            if (player == null || !RunicAuthority.IsServerReady)
            {
                return false;
            }

            long uid = UidOf(player);
            if (uid == 0L)
            {
                return false;
            }

            RunicRecord rec = RunicServer.RecordForUid(uid, out string name);
            return rec != null && RunicServer.Forget(rec, name, runeId);
        }

        private static long UidOf(Player player)
        {
            // On a hosting client the local player's uid is this process's own.
            if (player == Player.m_localPlayer)
            {
                return ZNet.GetUID();
            }

            ZNet zn = ZNet.instance;
            if (ZNet.instance == null)
            {
                return 0L;
            }

            ZDOID zid = player.GetZDOID();
            // Other players are matched by their character id in the peer list. A player with no
            // matching peer gets 0.
            foreach (ZNetPeer peer in zn.GetPeers())
            {
                if (peer != null && peer.m_characterID == zid)
                {
                    return peer.m_uid;
                }
            }

            return 0L;
        }

        // Raises Learned; a throwing handler is logged, not passed on.
        internal static void RaiseLearned(Player player, RuneDef rune)
        {
            if (rune == null)
            {
                return;
            }

            try
            {
                Learned?.Invoke(player, rune);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: a Learned handler threw: " + ex);
            }
        }
    }
}
