/*
 * Checks every spell and burst of Freyr's Aett at skill 70 against the numbers in its definition.
 * The theories take a rune, setup commands joined by '|', follow-up commands and regexes matched
 * with Singleline, so .* can span output lines and ^(?!...) asserts that something never appears.
 * The other tests read buff values straight from the status effects and show that a charge is
 * refused in the air. They also check that the Wunjo cleanse message only counts after a recent
 * cast and within range, and follow a feared creature's distance over time.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CalneVio.Core;
using CalneVio.Core.Spells;
using CalneVio.Features.AettFreyr;
using UnityEngine;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class FreyrTests
    {
        private readonly HostFixture _host;
        public FreyrTests(HostFixture host) { _host = host; }

        private Player Me => _host.World.Player;

        /// <summary>
        /// Runs commands joined by '|' in one call. An empty string runs nothing, so cases without
        /// setup or follow-up return empty output.
        /// </summary>
        private string Lines(string lines) => lines.Length == 0 ? "" : _host.Run(lines.Split('|'));

        // Freyr's Aett at 70: every spell is in reach and casts at power 1.7; the runes slotted in order in a worn book.
        private void Ready(params string[] runes)
        {
            CastingTests.Ready(_host, true, 0, runes);
            // The shared Ready leaves Tyr's Aett at 0, and then Freyr's Aett is raised to 70.
            _host.Run("runic_setskill me FreyrsAett 70", "!wait 0.3");
        }

        /// <summary>
        /// Thurisaz hits three times for 34 over two trolls, one of them twice, leaving it at 600 -
        /// 68 = 532. Chain lightning falls off by about 0.7 per jump: 71.4, 50, 35. Gebo heals the
        /// ally 60 while the caster drops to 70/100. The Gebo refusal case leaves the caster at 100
        /// - 42 - 42.5 = 15.5.
        /// </summary>
        [Theory]
        [InlineData("Thurisaz", "!spawn Troll 0 8|!spawn Troll 3 8|!aim 0 8", "!wait 1",
            @"(Troll takes 34 from Ymir.*){3}", @"Troll takes 34 from Ymir \(532/600\)")]
        [InlineData("ChainLightning", "!spawn Troll 0 8|!spawn Troll 4 8|!spawn Troll 8 8|!aim Troll", "!wait 1",
            @"Troll takes 71\.4 from Ymir", @"Troll takes 50 from Ymir", @"Troll takes 35 from Ymir")]
        [InlineData("ChainLightning", "!aim 0 30", "!tick 5", @"\[center\] No foe for the lightning to find\.")]
        [InlineData("Kenaz", "!spawn Troll 0 8|!aim Troll", "!wait 1", @"Troll takes 76\.5 from Ymir", @"^(?!.*Ymir takes)")]
        [InlineData("BrambleBlight", "!spawn Troll 0 5|!aim 0 3", "!wait 3.1", @"(Troll takes 17 from Ymir.*){3}", @"\[status\] Troll \+Bramble-Snared")]
        [InlineData("Uruz", "!spawn Troll 0 6|!aim 0 20", "!wait 1.5|!chars", @"Troll takes 25\.5 from Ymir", @"Ymir hp 100/100 at \(0, 1\d")]
        [InlineData("Fehu", "!hit me 30", "!wait 2.5", @"\[status\] Ymir \+Plenty", @"\[hit\] Ymir heals 4\.5")]
        [InlineData("Wunjo", "!hit me 1 - Poison", "!tick 5|!status me",
            @"\[status\] Ymir -Poison", @"\[topleft\] Joy washes your afflictions away\.", @"Joy 59\.\ds \(.*Damage dealt: \+2[56]%\)")]
        [InlineData("Gebo", "!goto 400 0|!join Eydis|!hit Eydis 60|!aim Eydis", "!tick 5|!chars", @"\[hit\] Eydis heals 60", @"Ymir hp 70/100")]
        [InlineData("Gebo", "", "!tick 5", @"\[center\] No wounded ally to receive your gift\.")]
        [InlineData("Gebo", "!goto 400 0|!join Bera|!hit Bera 50|!aim Bera|!hit me 42|!hit me 42.5", "!tick 5", @"\[center\] You have too little life to give\.")]
        [InlineData("MendingLight", "!goto 400 0|!join Gyda|!hit Gyda 60|!aim Gyda", "!tick 5", @"\[hit\] Gyda heals 60")]
        [InlineData("MendingLight", "!hit me 1 - Poison", "!tick 5", @"\[status\] Ymir -Poison", @"\[topleft\] Mending Light clears the affliction\.")]
        [InlineData("MendingLight", "", "!tick 5", @"\[center\] Nobody here needs mending\.")]
        [InlineData("OasisBloom", "!goto 400 0|!join Liv|!hit Liv 50", "!wait 2.1", @"(\[hit\] Liv heals 10\.2.*){3}", @"\[status\] Ymir \+Oasis")]
        public void EachSpellCastsFromTheBookAsItsFileSays(string rune, string before, string after, params string[] expected)
        {
            Ready(rune);
            Lines(before);
            // Slot 1 holds the rune under test, and the press output and the follow-up output are
            // matched together.
            string output = _host.Run("!press LeftAlt+Alpha1") + Lines(after);
            // Singleline lets .* span lines, so the {3} repeats count hits across the whole
            // output.
            foreach (string e in expected) Assert.Matches(new Regex(e, RegexOptions.Singleline), output);
        }

        [Fact]
        public void TheGroupBuffsCarryTheirStatsAndUruzWillNotChargeInTheAir()
        {
            // The feature's name in the load banner shows the Freyr spells were loaded at all.
            Assert.Matches(@"loaded \(\d+ features: .*AettFreyr", _host.Output);
            Ready("Raidho", "Fehu", "Wunjo", "Uruz");
            // Casts Raidho, Fehu and Wunjo 0.3 s apart so none is refused as too fast.
            _host.Run("!press LeftAlt+Alpha1", "!wait 0.3", "!press LeftAlt+Alpha2", "!wait 0.3", "!press LeftAlt+Alpha3", "!tick 5");
            SE_Stats Effect(string name) => (SE_Stats)Me.GetSEMan().GetStatusEffect(SpellEffects.Hash(name));
            SE_Stats raidho = Effect(RaidhoSpell.EffectName), fehu = Effect(FehuSpell.EffectName), wunjo = Effect(WunjoSpell.EffectName);
            float[] stats = { raidho.m_speedModifier, raidho.m_runStaminaDrainModifier, raidho.m_jumpStaminaUseModifier, fehu.m_healthRegenMultiplier,
                fehu.m_staminaRegenMultiplier, fehu.m_healthOverTime, wunjo.m_damageModifier, wunjo.m_staminaRegenMultiplier, wunjo.m_speedModifier };
            // Values are rounded to three decimals so float results compare exactly.
            Assert.Equal(new[] { 0.204f, -0.51f, -0.34f, 1.85f, 1.85f, 68f, 1.255f, 2.7f, 0.085f }, stats.Select(v => (float)System.Math.Round(v, 3)));

            _host.Run("!wait 0.3", "!press LeftAlt+Alpha4");
            // After Uruz in slot 4 is pressed, ticks until the player leaves the ground, at most
            // ten times.
            for (int i = 0; i < 10 && Me.IsOnGround(); i++) _host.Run("!tick");
            // Marks the current end of the output so only the refusal printed by the direct Cast
            // is searched.
            int mark = _host.Output.Length;
            // Casts Uruz through the registry with a hand-built context, bypassing the slot keys.
            // In the air it returns false.
            Assert.False(SpellRegistry.Get("Uruz").Cast(new SpellContext { Caster = Me, Rune = RuneCatalog.Get("Uruz"), AimDirection = Vector3.forward }));
            Assert.Contains("[center] No room to charge.", _host.Output.Substring(mark));
            _host.Run("!wait 2.5");
        }

        /// <summary>
        /// Each case calls a rune's burst through !burst and checks its effect. Uruz's burst deals
        /// 0 but moves the troll, which keeps full health and ends up 4 m or more ahead.
        /// </summary>
        [Theory]
        [InlineData("!spawn Troll 0 3|!burst Thurisaz Troll 100", @"Troll takes 42\.5 from Ymir")]
        [InlineData("!spawn Troll 0 3|!burst Uruz Troll 100|!tick 12|!chars", @"Troll takes 0 from Ymir", @"Troll hp 600/600 at \(0, [4-9]")]
        [InlineData("!spawn Troll 0 3|!burst Kenaz Troll 100", @"Troll takes 51 from Ymir")]
        [InlineData("!spawn Troll 0 3|!burst BrambleBlight Troll 100", @"Troll takes 42\.5 from Ymir")]
        [InlineData("!spawn Troll 0 3|!spawn Troll 3 3|!burst ChainLightning Troll 100", @"Troll takes 42\.5 from Ymir", @"Troll takes 25\.5 from Ymir")]
        [InlineData("!spawn Troll 0 3|!burst Ansuz Troll 100", @"\[hit\] Troll staggers")]
        [InlineData("!burst Fehu me 100 armor|!status me", @"Plenty's Echo 6\.0s")]
        [InlineData("!burst Raidho me 100|!status me", @"Swift Step 5\.0s")]
        [InlineData("!hit me 40|!burst Gebo me 100 armor", @"\[hit\] Ymir heals 34")]
        [InlineData("!hit me 40|!burst OasisBloom me 100 armor", @"\[hit\] Ymir heals 20\.4", @"\[status\] Ymir \+Oasis Breeze")]
        [InlineData("!hit me 1 - Poison|!burst Wunjo me 100", @"\[status\] Ymir -Poison")]
        [InlineData("!hit me 1 - Poison|!hit me 1 - Burning|!burst MendingLight me 100|!status me", @"\[status\] Ymir -Burning", @"\[status\] Ymir: Poison")]
        public void EachBurstRuns(string lines, params string[] expected)
        {
            // No runes are slotted, because the bursts are called by name rather than cast from
            // the book.
            Ready();
            string output = Lines(lines);
            foreach (string e in expected) Assert.Matches(new Regex(e, RegexOptions.Singleline), output);
        }

        [Fact]
        public void WunjosCleanseCrossesTheNetworkOnlyAfterARecentCastAndInRange()
        {
            Ready();
            // Sets up a second player who knows Wunjo and wears a book, and poisons the local
            // player.
            _host.Run("!goto 400 0", "!join Sigrun", "!wear Sigrun Runic_Spellbook", "runic_grant Sigrun Wunjo", "runic_setskill Sigrun all 60", "!hit me 1 - Poison");
            // A cleanse message with no cast before it is ignored.
            Assert.DoesNotContain("-Poison", _host.Run("!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me"));
            // Once the peer's authority cast of Wunjo has been sent, the same cleanse message
            // removes the poison.
            string cleansed = _host.Run("!send Sigrun Runic_Auth_Cast 1 Wunjo", "!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me");
            Assert.Contains("[status] Ymir -Poison", cleansed);
            Assert.Contains("[topleft] Joy washes your afflictions away.", cleansed);

            // Re-poisons the local player, moves it 40 m away and clears the peer's cooldown, so
            // the second cast is accepted and only the distance differs from the accepted case.
            _host.Run("!hit me 1 - Poison", "runic_resetcd Sigrun", "!goto 440 0", "!tick");
            Assert.DoesNotContain("-Poison", _host.Run("!send Sigrun Runic_Auth_Cast 2 Wunjo", "!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me"));
        }

        [Fact]
        public void AFrightenedCreatureRunsFromTheCasterWhileItsFearLasts()
        {
            Ready("Ansuz");
            _host.Run("!spawn Troll 0 8", "!wait 0.5", "!aim Troll");
            Character troll = _host.World.FindCharacter("Troll");
            // Measures the troll's distance from the caster fresh on each call.
            float Distance() => Vector3.Distance(troll.transform.position, Me.transform.position);
            float near = Distance();
            string shout = _host.Run("!press LeftAlt+Alpha1", "!tick 5");
            Assert.Contains("[hit] Troll staggers", shout);
            Assert.Contains("[status] Troll +Odin's Dread", shout);
            _host.Run("!wait 4");
            // While feared, the troll runs more than 10 m farther away.
            Assert.True(Distance() > near + 10f);
            Assert.Contains("[status] Troll -Odin's Dread", _host.Run("!wait 3"));
            float far = Distance();
            _host.Run("!wait 1");
            // Once the fear has ended, the troll closes in again by more than 3 m within a second.
            Assert.True(Distance() < far - 3f);
        }
    }
}
