/*
 * Display text is registered under localization tokens. The entries are the three aett skill names
 * and descriptions, the engine skill names for those skills, each catalog rune's name, spell text
 * and burst text, and the fixed UI and message strings.
 */
namespace CalneVio.Features.Casting
{
    using CalneVio.Core;

    internal static class CastingWords
    {
        /// <summary>
        /// Both arrays are indexed by the aett's integer value. Freyr, Heimdall and Tyr must
        /// therefore be 0, 1 and 2, in the same order as the arrays.
        /// </summary>
        internal static readonly string[] SkillNames = { "Freyr's Aett", "Heimdall's Aett", "Tyr's Aett" };
        private static readonly string[] SkillDescriptions =
        {
            "Mastery of Freyr's runes: storm, fire and the gifts of plenty. Raised by casting, learning and bursts of Freyr's runes.",
            "Mastery of Heimdall's runes: ice, hail, wards and need-fire. Raised by casting, learning and bursts of Heimdall's runes.",
            "Mastery of Tyr's runes: marks, kinship, the undertow and the road home. Raised by casting, learning and bursts of Tyr's runes."
        };

        /// <summary>
        /// The description token is the skill token with "_desc" added.
        /// </summary>
        internal static string SkillDescToken(Aett aett) => RunicIds.SkillToken(aett) + "_desc";

        internal static void Add()
        {
            foreach (Aett aett in new[] { Aett.Freyr, Aett.Heimdall, Aett.Tyr })
            {
                RunicWords.Add(RunicIds.SkillToken(aett), SkillNames[(int)aett]);
                RunicWords.Add(SkillDescToken(aett), SkillDescriptions[(int)aett]);
                // The engine's own names for the three aett skills resolve to the Runic names.
                RunicWords.Add("skill_" + (int)AettSkills.For(aett), SkillNames[(int)aett]);
            }

            foreach (RuneDef rune in RuneCatalog.All)
            {
                RunicWords.Add(rune.NameToken, rune.SpellName);
                RunicWords.Add(rune.SpellTextToken, rune.SpellText);
                RunicWords.Add(rune.BurstTextToken, rune.BurstText);
            }

            RunicWords.Add("$runic_ui_wastes", "The Wastes");
            RunicWords.Add("$runic_msg_no_book", "Equip a spellbook to cast spells");
            RunicWords.Add("$runic_msg_empty_slot", "No rune in spell slot");
            RunicWords.Add("$runic_msg_not_learned", "You have not learned this rune");
            // The texts from "needs" through "fizzles" are partial phrases, not full sentences.
            RunicWords.Add("$runic_msg_skill_low", "needs");
            RunicWords.Add("$runic_msg_cooldown", "is ready in");
            RunicWords.Add("$runic_msg_no_spell", "has no spell yet");
            RunicWords.Add("$runic_msg_cannot_cast", "You can't cast a spell right now");
            RunicWords.Add("$runic_msg_fizzled", "fizzles");
        }
    }
}
