/*
 * The casting feature is set up here in order. Config is bound first, so the XP callbacks given to
 * ServerRules read entries that already exist. Then the words and skills are registered, and the
 * rune-cast handler is routed to CastPipeline. PatchTypes names the three Harmony patch classes.
 */
namespace CalneVio.Features.Casting
{
    using System;
    using UnityEngine;
    using CalneVio.Core;
    using CalneVio.Core.Authority;

    public sealed class CastingFeature : IRunicFeature
    {
        public string Name => "Casting";

        public Type[] PatchTypes => new[] { typeof(AettSkillRegistration), typeof(CastingPlayerHooks), typeof(CastingCommands) };

        public void Init()
        {
            CastingConfig.Bind();
            CastingWords.Add();
            AettSkillRegistration.Init();

            RunicCasting.CastRuneHandler = CastPipeline.TryCastRune;

            ServerRules.CastXp = CastingConfig.CastXp;
            ServerRules.LearnXp = rune => rune == null ? 0f : Mathf.Max(0f, CastingConfig.XpPerRuneLearned.Value);
        }
    }
}
