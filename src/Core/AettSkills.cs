using System;
using CalneVio.Core.Authority;

namespace CalneVio.Core
{
    /// <summary>
    /// How to talk to the vanilla skill system without binding to its implementation. Our three skills are
    /// vanilla skill types derived from their keys. The skill lives in the authoritative save the server pushes,
    /// and every raise is a request the server validates. Mirroring that truth into local vanilla skills is
    /// display and compatibility only: a vanilla source raising the mirrored copy changes nothing.
    /// </summary>
    public static class AettSkills
    {
        private static bool _computed;
        private static readonly Skills.SkillType[] Types = new Skills.SkillType[3];

        public static bool Registered { get; private set; }

        // Called by the harmony patch once the three skills exist.
        public static void MarkRegistered() => Registered = true;

        public static Skills.SkillType For(Aett aett)
        {
            if (!_computed)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each skill type is the absolute stable hash of "Runic_" plus its key,
                    // computed once and cached.
                    Types[i] = (Skills.SkillType)Math.Abs(("Runic_" + RunicIds.SkillKey[i]).GetStableHashCode());
                }

                _computed = true;
            }

            // Aett values index the three slots directly, so they must stay 0, 1 and 2.
            return Types[(int)aett];
        }

        public static bool IsAettSkill(Skills.SkillType type)
        {
            return type == For(Aett.Freyr) || type == For(Aett.Heimdall) || type == For(Aett.Tyr);
        }

        public static Aett AettOf(Skills.SkillType type)
        {
            if (type == For(Aett.Heimdall))
            {
                return Aett.Heimdall;
            }

            if (type == For(Aett.Tyr))
            {
                return Aett.Tyr;
            }

            // Any type that is neither Heimdall nor Tyr reads as Freyr, including types that are
            // no Aett skill at all. Check IsAettSkill first.
            return Aett.Freyr;
        }

        // 0..1. The local player reads the server's truth, or the local vanilla skill until the mirror has state;
        // everyone else reads 0.
        public static float Factor(Character character, Aett aett)
        {
            if (!Registered || character == null)
            {
                return 0f;
            }

            if (character == Player.m_localPlayer)
            {
                // Whole level steps, deliberately: a fractional effect level changes numbers invisibly, and the
                // player cannot predict when the next one lands. 99.9 is still 99; 100 is the crossing.
                return RunicMirror.HasState
                    ? Math.Max(0f, Math.Min(1f, (float)Math.Floor(RunicMirror.Level[(int)aett] + 0.001f) / 100f))
                    : character.GetSkillFactor(For(aett));
            }

            return 0f;
        }

        // The number the player sees: 0-100.
        public static int Level(Character character, Aett aett)
        {
            // The +0.001 keeps a factor of 0.29 from reading as 28 when the product lands at
            // 28.999.
            return (int)(Factor(character, aett) * 100f + 0.001f);
        }

        // Progress towards the next point, 0..1, for a thin UI bar. Recomputed locally from the mirrored
        // level and accumulator; the server holds the only copy that matters.
        public static float LevelProgress(Aett aett)
        {
            float level = RunicMirror.Level[(int)aett];
            if (level >= 100f)
            {
                // At 100 there is no next point, so the bar stays empty.
                return 0f;
            }

            // Cost of the next point: level 0 needs 1, level 3.x needs 4^1.5 * 0.5 + 0.5 = 4.5,
            // and level 99 needs 500.5.
            float needed = (float)Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5f + 0.5f;
            return Math.Max(0f, Math.Min(1f, RunicMirror.Accum[(int)aett] / needed));
        }

        // Reports xp to the server, for the local player only.
        public static void Raise(Character character, Aett aett, float amount)
        {
            if (!Registered || character == null || amount <= 0f)
            {
                return;
            }

            // Only the local player's own tier can be claimed.
            if (character != Player.m_localPlayer)
            {
                return;
            }

            RunicAuthority.ReportXp(aett, amount);
        }

        // Each tier above the first needs ten more levels in its Aett.
        public static int RequiredLevel(int tier)
        {
            // Tier 1 and below need 0, tier 2 needs 10, and tier 3 needs 20.
            return Math.Max(0, (tier - 1) * 10);
        }

        // A rune is usable once the player holds the tier's level in its Aett.
        public static bool CanUse(Player player, RuneDef rune)
        {
            return player != null && rune != null && Level(player, rune.Aett) >= RequiredLevel(rune.Tier);
        }

        // Overwrites the local vanilla skills from the mirrored state WITHOUT firing Skills.OnSkillLevelup, which
        // would read as the player's own xp and feed the tree this client is not allowed to grow. The accumulator
        // is in the same copy or the UI's progress bar keeps asking whatever a stale ZDO left behind.
        internal static void ApplyMirrorToVanilla(Player player)
        {
            if (!Registered || player == null || !RunicMirror.HasState)
            {
                return;
            }

            Skills skills = player.GetSkills();
            if (skills == null)
            {
                return;
            }

            for (int i = 0; i < 3; i++)
            {
                Skills.SkillType type = For((Aett)i);
                if (skills.GetSkillDef(type) == null)
                {
                    continue;
                }

                Skills.Skill vanillaSkill = skills.GetSkill(type);
                if (vanillaSkill != null)
                {
                    // The fields are written directly, so no level-up event fires.
                    vanillaSkill.m_level = RunicMirror.Level[i];
                    vanillaSkill.m_accumulator = RunicMirror.Accum[i];
                }
            }
        }
    }
}
