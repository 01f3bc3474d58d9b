using UnityEngine;

namespace CalneVio.Core
{
    // A cast path that does not need a held staff. Core holds a delegate that other code wires up
    // at load, and callers go through TryCastRune.
    public static class RunicCasting
    {
        /// <summary>
        /// A single delegate that is null until wired. Assigning replaces any earlier handler.
        /// </summary>
        public static System.Func<Player, string, bool> CastRuneHandler;

        // True if the rune cast fired. False = no handler wired, no player, no rune id, or the
        // handler declined the cast.
        public static bool TryCastRune(Player player, string runeId)
        {
            // Because of the short-circuit order, the handler never sees a null player or an empty
            // rune id.
            return CastRuneHandler != null
                && player != null
                && !string.IsNullOrEmpty(runeId)
                && CastRuneHandler(player, runeId);
        }
    }
}
