/*
 * Holds the localization tokens used by the World feature and registers an English text for each
 * through RunicWords, including one token per listed Aett.
 */
using CalneVio.Core;

namespace CalneVio.Features.World
{
    /// <summary>$runic_world_* lines for placed and dropped things.</summary>
    internal static class WorldWords
    {
        internal const string Stone = "$runic_world_stone";
        internal const string Read = "$runic_world_read";
        internal const string Break = "$runic_world_break";
        internal const string Known = "$runic_world_known";
        internal const string KnownHint = "$runic_world_known_hint";
        internal const string Learned = "$runic_world_learned";
        internal const string Broke = "$runic_world_broke";
        internal const string Gone = "$runic_world_gone";
        internal const string TooFar = "$runic_world_toofar";
        internal const string Tier = "$runic_world_tier";
        internal const string Wastes = "$runic_world_wastes";

        /// <summary>
        /// Must run before these tokens are shown, or Localize has no text for them;
        /// WorldFeature.Init calls it.
        /// </summary>
        internal static void Add()
        {
            RunicWords.Add(Stone, "Rune Stone");
            RunicWords.Add(Read, "Read the rune");
            RunicWords.Add(Break, "Break into shards");
            RunicWords.Add(Known, "You already know this rune");
            RunicWords.Add(KnownHint, "Use the stone again to break it into Rune Shards.");
            RunicWords.Add(Learned, "You learned the rune");
            RunicWords.Add(Broke, "The stone breaks into Rune Shards");
            RunicWords.Add(Gone, "The stone has already crumbled");
            RunicWords.Add(TooFar, "You are too far from the stone");
            RunicWords.Add(Tier, "Tier");
            RunicWords.Add(Wastes, "The Wastes");
            RunicWords.Add(AettToken(Aett.Freyr), "Freyr's Aett");
            RunicWords.Add(AettToken(Aett.Heimdall), "Heimdall's Aett");
            RunicWords.Add(AettToken(Aett.Tyr), "Tyr's Aett");
        }

        /// <summary>
        /// Builds the token from the enum name in lower case, so Aett.Freyr gives
        /// "$runic_world_aett_freyr".
        /// </summary>
        internal static string AettToken(Aett aett) => "$runic_world_aett_" + aett.ToString().ToLowerInvariant();
    }
}
