using UnityEngine;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Player-facing feedback for spell code. Only the local player is told; for anyone
    /// else, or on a server, the call stays silent.
    /// </summary>
    public static class SpellMessages
    {
        public static void Tell(Character who, string token)
        {
            // Compared by reference with Player.m_localPlayer, so remote characters stay silent,
            // and so does a dedicated server, which has no local player.
            if (who == null || string.IsNullOrEmpty(token) || who != Player.m_localPlayer) return;
            who.Message(MessageHud.MessageType.Center, token);
        }

        public static void Tell(Character who, params string[] lines)
        {
            // An empty array would otherwise join to an empty token, which the other overload
            // drops anyway.
            if (lines == null || lines.Length == 0) return;
            Tell(who, string.Join("\n", lines));
        }
    }
}
