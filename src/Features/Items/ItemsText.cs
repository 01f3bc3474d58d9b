/*
 * Registers the display text for every item with RunicWords under $-keys. This covers the
 * spellbook, a tablet name and description for each rune in RuneCatalog.All, a shard for each tier
 * from 1 to 8 plus the Wastes shard, the messages shown when a tablet is used, and the station
 * with its extensions. It ends by letting ArmorSets add its own words. Tablet, shard and extension
 * keys come from BasicItems and StationPieces token helpers, and each description key is the name
 * key plus "_desc".
 */
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    /// <summary>Every item's hover text and the station's, as $-keys in RunicWords.</summary>
    internal static class ItemsText
    {
        internal static void AddAll()
        {
            RunicWords.Add("$runic_spellbook", "Runic Spellbook");
            RunicWords.Add("$runic_spellbook_desc",
                "A book bound in hide, its pages heavy with carved staves. Worn in the " +
                "trinket slot, it lets you cast the runes you have learned. Open it to " +
                "choose the four spells you carry.");

            foreach (RuneDef r in RuneCatalog.All)
            {
                string tok = BasicItems.TabletNameToken(r);
                string biome = ItemKit.BiomeNameOf(r);
                string shardBiome = ItemKit.ShardBiomeOf(r);
                // A bind-rune's tablet is named after its spell, and any other tablet after its
                // rune Id.
                RunicWords.Add(tok, r.IsBind ? "Rune Tablet: " + r.SpellName : "Rune Tablet: " + r.Id);
                string what = r.IsBind
                    ? "a bind-rune of " + r.Label + ", drawn as one glyph, of " + ItemKit.AettName(r.Aett) + " aett"
                    : r.Id + ", a rune of " + ItemKit.AettName(r.Aett) + " aett";
                // Wastes-only runes state their biome in words rather than a tier number. Other
                // runes read like "(tier 3, Swamp)".
                string where = r.WastesOnly
                    ? "(" + biome + ": found only there, and only with The Wastes installed)"
                    : string.Format("(tier {0}, {1})", r.Tier, biome);
                RunicWords.Add(tok + "_desc",
                    "A stone tablet carved with " + what + " " + where + ".\n" +
                    "Spell: " + r.SpellName + ". " + r.SpellText + ".\n" +
                    "Use it to learn the rune. If you already know it, the tablet breaks into " +
                    shardBiome + " Rune Shards.");
            }

            // Tiers 1 to 8 index TierBiomeName directly, so its empty slot 0 is never used.
            for (int tier = 1; tier <= 8; tier++)
            {
                string biome = ItemKit.TierBiomeName[tier];
                RunicWords.Add(BasicItems.ShardNameToken(tier), biome + " Rune Shard");
                RunicWords.Add(BasicItems.ShardNameToken(tier) + "_desc",
                    string.Format("A splinter of rune-stone from the {0}. " +
                                  "Used to inscribe tier {1} runes and to craft runic gear.", biome, tier));
            }

            RunicWords.Add("$runic_shard_wastes", "Wastes Rune Shard");
            RunicWords.Add("$runic_shard_wastes_desc",
                "A splinter of sun-baked rune-stone from the Wastes. Used to inscribe the " +
                "Wastes spells: Oasis Bloom, Sirocco and Sunforge Brand.");

            // $1, $2 and $3 are positional placeholders within these message strings.
            RunicWords.Add("$runic_msg_tablet_learned", "You learned $1: $2");
            RunicWords.Add("$runic_msg_tablet_known", "You already know $1. The tablet breaks into $2 $3.");
            RunicWords.Add("$runic_msg_tablet_known_nothing", "You already know $1. The tablet crumbles.");

            RunicWords.Add("$runic_station", "Runic Station");
            RunicWords.Add("$runic_station_desc",
                "A carving table for rune-craft. Spellbooks and runic armor are made here; each biome adds an extension that raises its level.");
            // Levels 2 to 8 map to Extensions[lv - 2], so that array needs at least seven entries.
            // For example, level 2 reads index 0 and takes the Black Forest name.
            for (int lv = 2; lv <= 8; lv++)
            {
                StationPieces.ExtDef d = StationPieces.Extensions[lv - 2];
                RunicWords.Add(StationPieces.ExtToken(lv), d.DisplayName);
                RunicWords.Add(StationPieces.ExtToken(lv) + "_desc",
                    "A " + ItemKit.TierBiomeName[lv] + " addition to the Runic Station. " +
                    "Build it near the station to raise its level.");
            }

            ArmorSets.AddWords();
        }
    }
}
