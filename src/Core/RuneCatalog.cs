/*
 * Holds the fixed table of every rune and synthesis, built at type load from the builder helpers R
 * and B, with A and W setting the armor and Wastes-only flags on the same object they return.
 * RuneDef carries the stored fields and derives its label, localization tokens and biome token
 * from them on each read. Lookups by id go through a dictionary built lazily from All on first
 * use. The list queries filter All by aett, tier or the Wastes flag, and whether Wastes-only runes
 * appear depends on WastesCompat.Installed at the moment a query is enumerated.
 */
using System.Collections.Generic;

namespace CalneVio.Core
{
    // One rune: its aett, tier, and the spell it casts. Everything else is derived.
    public sealed class RuneDef
    {
        /// <summary>
        /// Id is the key Get looks up and, lower-cased, the stem of every localization token, so a
        /// duplicate Id would leave Get returning only the later entry in All.
        /// </summary>
        public string Id;            // rune name, or the synthesis name for a fused rune
        public Aett Aett;
        public int Tier;             // game biome tier 1..8
        public string SpellName;
        public CooldownClass Cooldown;
        public string SpellText;
        public string BurstText;

        // Synthesis parents; null for a base rune.
        public string[] BindOf;
        /// <summary>
        /// A synthesis needs exactly two parents; a BindOf of any other length makes the rune
        /// behave as a base rune for Label.
        /// </summary>
        public bool IsBind { get { return BindOf != null && BindOf.Length == 2; } }

        // Set for runes and syntheses that armor may carry.
        public bool ArmorOk;

        public string Label
        {
            // For example, GjallarCall reads "Algiz+Nauthiz", in the parent order passed to B,
            // while Thurisaz reads just "Thurisaz".
            get { return IsBind ? BindOf[0] + "+" + BindOf[1] : Id; }
        }

        // Localization tokens for the parts of a spell a player sees.
        public string NameToken
        {
            // Tokens always use Id, even for a synthesis: ChainLightning gives
            // "$runic_spell_chainlightning", with "_desc" and "_burst" appended for the two text
            // tokens.
            get { return "$runic_spell_" + Id.ToLowerInvariant(); }
        }
        public string SpellTextToken
        {
            get { return NameToken + "_desc"; }
        }
        public string BurstTextToken
        {
            get { return NameToken + "_burst"; }
        }

        // Index 0 is unused; 1 Meadows .. 8 DeepNorth.
        private static readonly Heightmap.Biome[] TierBiomeEnum =
        {
            Heightmap.Biome.None, Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        // Localized biome display name token. WastesOnly runes read as the Wastes instead of a biome.
        public bool WastesOnly;
        /// <summary>
        /// WastesOnly wins over Tier, so a Wastes-only rune never shows its tier's biome.
        /// </summary>
        public string BiomeToken
        {
            // Tier is clamped into 1..8 before indexing, so Tier 0 reads as Meadows and Tier 9 as
            // DeepNorth; the token is the lower-cased enum member name, so Tier 4 gives
            // "$biome_mountain".
            get { return WastesOnly ? "$runic_ui_wastes" : "$biome_" + TierBiomeEnum[Tier < 1 ? 1 : Tier > 8 ? 8 : Tier].ToString().ToLowerInvariant(); }
        }
    }


    public static class RuneCatalog
    {
        /// <summary>
        /// Every Wastes-only entry in All carries this tier.
        /// </summary>
        public const int WastesTier = 7;
        private static Dictionary<string, RuneDef> _byId;
        public static RuneDef Get(string id)
        {
            // Null and empty ids are answered before the dictionary is touched, since a null key
            // would make TryGetValue throw.
            if (string.IsNullOrEmpty(id)) return null;
            // The dictionary is filled from All on the first call and never rebuilt; it includes
            // Wastes-only runes regardless of the add-on, so callers must still check Available.
            if (_byId == null)
            {
                _byId = new Dictionary<string, RuneDef>();
                // The indexer overwrites rather than throwing, so a repeated Id keeps the later
                // entry.
                foreach (RuneDef r in All) _byId[r.Id] = r;
            }
            RuneDef found;
            return _byId.TryGetValue(id, out found) ? found : null;
        }

        // WastesOnly runes are only available while the Wastes add-on is installed.
        public static bool Available(RuneDef r)
        {
            // A null rune is unavailable; a normal rune is always available, and a Wastes-only one
            // only while the add-on is installed.
            return r != null && (!r.WastesOnly || WastesCompat.Installed);
        }


        public static IEnumerable<RuneDef> OfAett(Aett aett)
        {
            // As an iterator, the Available test runs when the sequence is enumerated, not when
            // OfAett is called, so a cached query reflects the install state at enumeration time.
            foreach (RuneDef r in All) if (r.Aett == aett && Available(r)) yield return r;
        }

        // Game tiers 1..8; WastesOnly runes are never included.
        public static IEnumerable<RuneDef> AtOrBelowTier(int tier)
        {
            // Unlike OfAett, this skips Wastes-only runes even when the add-on is installed, and
            // it includes syntheses: tier 2 yields Thurisaz, Fehu, Kenaz, Isa, Eihwaz, Nauthiz,
            // Tiwaz, Berkano, Laguz and GjallarCall. A tier below 1 yields nothing, since every
            // entry has tier 1 or higher.
            foreach (RuneDef r in All) if (r.Tier <= tier && !r.WastesOnly) yield return r;
        }

        // WastesOnly runes, only while the Wastes add-on is installed.
        public static IEnumerable<RuneDef> WastesRunes()
        {
            // The install check runs on first enumeration; when the add-on is absent the sequence
            // is empty rather than null.
            if (!WastesCompat.Installed) yield break;
            foreach (RuneDef r in All) if (r.WastesOnly) yield return r;
        }


        // A base rune.
        private static RuneDef R(string id, Aett aett, int tier, string spell, CooldownClass cd, string spellText, string burstText)
        {
            // ArmorOk, WastesOnly and BindOf stay at their defaults here, so a plain R entry is a
            // base, non-armor rune available everywhere.
            return new RuneDef { Id = id, Aett = aett, Tier = tier, SpellName = spell, Cooldown = cd, SpellText = spellText, BurstText = burstText };
        }

        // A synthesis: a rune fused from two parent runes of the same aett.
        private static RuneDef B(string id, Aett aett, int tier, string spell, CooldownClass cd, string spellText, string burstText, string parentA, string parentB)
        {
            // A synthesis reuses R for every shared field and only adds its parents.
            RuneDef b = R(id, aett, tier, spell, cd, spellText, burstText);
            // Parents are stored as rune ids; their order sets the order shown by Label.
            b.BindOf = new[] { parentA, parentB };
            return b;
        }

        // Marks a rune that armor may carry.
        private static RuneDef A(RuneDef r) { r.ArmorOk = true; return r; }
        // Marks a Wastes-only rune.
        private static RuneDef W(RuneDef r) { r.WastesOnly = true; return r; }

        /// <summary>
        /// The array order is the order every query here yields runes in. Nested wrappers such as
        /// W(A(B(...))) set both flags on one object, so OasisBloom is a synthesis that armor may
        /// carry and that appears only with the Wastes add-on.
        /// </summary>
        public static readonly RuneDef[] All = new[]
        {
            // ---- Freyr's Aett ----
            R("Thurisaz", Aett.Freyr, 1,  "Thurs-Thorn",    CooldownClass.Short,  "Lightning strike at the crosshair",        "Small lightning hit"),
            A(R("Fehu", Aett.Freyr, 1, "Plenty", CooldownClass.Medium, "Group health + stamina regen", "Brief self regen")),
            R("Kenaz",     Aett.Freyr, 2,  "Torch",         CooldownClass.Short,  "Fire bolt that burns",                     "Burn on target"),
            R("Uruz",      Aett.Freyr, 3,  "Aurochs Rush",  CooldownClass.Medium, "Forward charge with knockback",            "Knockback on hit"),
            R("Raidho",    Aett.Freyr, 4,  "Swift Road",    CooldownClass.Medium, "Group move speed, less stamina drain",     "Self speed"),
            R("Ansuz",     Aett.Freyr, 5,  "Odin's Word",   CooldownClass.Medium, "Cone shout: stagger/fear",                 "Stagger"),
            A(R("Gebo", Aett.Freyr, 6, "Gift", CooldownClass.Medium, "Heal an ally with your own health", "Heal nearest ally")),
            A(R("Wunjo", Aett.Freyr, 7, "Joy", CooldownClass.Long, "Group cleanse + big buff", "Self cleanse")),

            // ---- Heimdall's Aett ----
            R("Isa",       Aett.Heimdall, 1, "Ice Lock",    CooldownClass.Medium, "Freeze/root target",                       "Short slow"),
            A(R("Eihwaz", Aett.Heimdall, 2, "Yew Bark", CooldownClass.Medium, "Self damage reduction", "Brief armor buff")),
            A(R("Nauthiz", Aett.Heimdall, 2, "Need-fire", CooldownClass.Medium, "Self heal, bigger at low health", "Small heal at low health")),
            R("Hagalaz",   Aett.Heimdall, 3, "Hailstorm",   CooldownClass.Short,  "Ground-target hail area",                  "Frost hit"),
            R("Jera",      Aett.Heimdall, 4, "Harvest",     CooldownClass.Medium, "Drain nearby foes, heal self",             "Small life drain"),
            R("Perthro",   Aett.Heimdall, 5, "Lot-cup",     CooldownClass.Medium, "Random boon (gamble)",                     "Random small boon"),
            A(R("Algiz", Aett.Heimdall, 6, "Elk-Ward", CooldownClass.Medium, "Ward on an ally that absorbs damage", "Small self shield")),
            R("Sowilo",    Aett.Heimdall, 8, "Sunburst",    CooldownClass.Long,   "Spirit nova, extra against undead",        "Spirit damage hit"),

            // ---- Tyr's Aett ----
            R("Tiwaz",     Aett.Tyr, 1, "Tyr's Mark",    CooldownClass.Short,  "Mark a target: it takes more damage",      "Short mark"),
            A(R("Berkano", Aett.Tyr, 2, "Birch Bloom", CooldownClass.Medium, "Burst heal on self or ally", "Small self heal")),
            R("Laguz",     Aett.Tyr, 2, "Undertow",      CooldownClass.Short,  "Water wave: knockback + Wet",              "Applies Wet"),
            R("Ehwaz",     Aett.Tyr, 3, "Sleipnir's Stride", CooldownClass.Medium, "Short blink/leap",                     "Brief speed"),
            R("Mannaz",    Aett.Tyr, 4, "Kinship",       CooldownClass.Medium, "Group damage buff (war cry)",              "Self damage buff"),
            R("Ingwaz",    Aett.Tyr, 5, "Seed of Ing",   CooldownClass.Short,  "Planted delayed explosion",                "Delayed small blast"),
            A(R("Dagaz", Aett.Tyr, 6, "Dawnbreak", CooldownClass.Medium, "Blinding flash: foes lose their target", "Stagger")),
            R("Othala",    Aett.Tyr, 8, "Homecoming",    CooldownClass.Long,   "Channel, then recall to bed (no ore)",     "None (utility)"),

            // ===================================================================
            // ---- SYNTHESES: one rune fused from two runes of the SAME aett.
            // ===================================================================
            B("BrambleBlight", Aett.Freyr, 3, "Bramble Blight", CooldownClass.Short, "Thorn patch at the aimed point: poison over time + slow", "Poison on target", "Thurisaz", "Fehu"),
            B("ChainLightning", Aett.Freyr, 5, "Chain Lightning", CooldownClass.Short, "Bolt that jumps to 3 more foes, weaker each jump", "Arc to one nearby foe", "Thurisaz", "Raidho"),
            W(A(B("OasisBloom", Aett.Freyr, 7, "Oasis Bloom", CooldownClass.Medium, "Spring ring for 10 s: allies inside heal over time; in the Wastes it cools the heat meter and leaving grants heat resistance", "Heal pulse (on armor: slows heat build-up)", "Fehu", "Gebo"))),
            A(B("MendingLight", Aett.Freyr, 7, "Mending Light", CooldownClass.Medium, "Big heal on one ally, clears burning and poison", "Clear one damage-over-time effect from self", "Gebo", "Wunjo")),

            A(B("GjallarCall", Aett.Heimdall, 2, "Gjallar Call", CooldownClass.Medium, "Taunt: nearby foes turn on you; you gain armor + stagger resist", "Brief armor buff", "Algiz", "Nauthiz")),
            B("FrostLance", Aett.Heimdall, 4, "Frost Lance", CooldownClass.Short, "Ice spear through 2 foes, slows", "Frost hit", "Isa", "Hagalaz"),
            A(B("WardensAegis", Aett.Heimdall, 5, "Warden's Aegis", CooldownClass.Medium, "Smaller absorb shield on every ally in range", "Small absorb shield", "Algiz", "Eihwaz")),
            W(B("Sirocco", Aett.Heimdall, 7, "Sirocco", CooldownClass.Short, "Cone of scorching sand: fire + slash, foes lose their target 2 s; double reach in a Wastes sandstorm", "Sand-burn hit", "Hagalaz", "Perthro")),

            B("StormSurge", Aett.Tyr, 5, "Storm Surge", CooldownClass.Short, "Lightning bolt; double damage + stun on Wet foes", "Lightning hit, more on Wet foes", "Laguz", "Tiwaz"),
            A(B("TyrsOath", Aett.Tyr, 6, "Tyr's Oath", CooldownClass.Medium, "Allies in range take 20% less damage; you gain armor", "Brief damage reduction", "Tiwaz", "Mannaz")),
            W(B("SunforgeBrand", Aett.Tyr, 7, "Sunforge Brand", CooldownClass.Short, "Sun-fire pillar on the aimed point after 1 s: fire + spirit, burning ground; +50% by day in the Wastes", "Fire hit", "Ingwaz", "Dagaz")),
            A(B("RallyingLight", Aett.Tyr, 8, "Rallying Light", CooldownClass.Long, "Group heal + cleanse, then 3 s of 90% damage reduction", "None on weapons; on armor: small heal pulse + 2 s of 40% damage reduction", "Berkano", "Dagaz")),
        };


        // Index = game tier; index 0 is unused.
        public static readonly string[] TierBiome =
        {
            "", "Meadows", "BlackForest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "DeepNorth"
        };
    }
}
