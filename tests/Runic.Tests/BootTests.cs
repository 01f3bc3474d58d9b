/*
 * Checks that the mod starts inside the host: the load banner lists its features, its console
 * command answers and its $runic tokens resolve through the game's localization. It also checks
 * that a config change reruns the registered item and scene stages on the next tick rather than at
 * once.
 */
using CalneVio;
using CalneVio.Core;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class BootTests
    {
        private readonly HostFixture _host;
        public BootTests(HostFixture host) { _host = host; }

        [Fact]
        public void ModLoadsWithItsFeaturesAndAnswersAtThePrompt()
        {
            Assert.Matches(@"Runic 0\.3\.0 loaded \(\d+ features: .*Authority", _host.Output);
            Assert.Contains("[console] Runic: Ymir (Steam_", _host.Run("runic_who"));
        }

        [Fact]
        public void RunicTokensResolveThroughTheGamesLocalization()
        {
            Assert.Equal("Equip a spellbook to cast spells", Localization.instance.Localize("$runic_refuse_no_book"));
        }

        [Fact]
        public void AConfigChangeRunsTheRegistrationStagesAgain()
        {
            int items = 0, scenes = 0;
            RunicRegistry.AddItemStage("test items", () => items++);
            RunicRegistry.AddSceneStage("test scene", () => scenes++);
            // Changing the value runs no stage by itself. The counts only move after a tick, and
            // restoring the value does not add a second run before the asserts.
            RunicConfig.CooldownMultiplier.Value = 1.5f;
            Assert.Equal(0, items);
            _host.Run("!tick");
            RunicConfig.CooldownMultiplier.Value = 1f;
            Assert.Equal(1, items);
            Assert.Equal(1, scenes);
        }
    }
}
