/*
 * Checks every spell and burst of Heimdall's Aett at skill 70, in the same theory form as the
 * Freyr tests. The rune is slotted first, setup and follow-up commands are joined by '|', and
 * regexes are matched with Singleline so .* spans lines and ^(?!...) asserts that something never
 * appears.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class HeimdallTests
    {
        private readonly HostFixture _host;
        public HeimdallTests(HostFixture host) { _host = host; }

        /// <summary>
        /// An empty string runs nothing and yields empty output.
        /// </summary>
        private string Lines(string lines) => lines.Length == 0 ? "" : _host.Run(lines.Split('|'));

        private static void Expect(string output, params string[] expected)
        {
            // Singleline lets .* cross line breaks, so a pattern can require one output line to
            // come before another.
            foreach (string e in expected) Assert.Matches(new Regex(e, RegexOptions.Singleline), output);
        }

        /// <summary>Only these runes learned and slotted, Heimdall's Aett at 70 (every spell in reach, power 1.7), no stagger left.</summary>
        private void Ready(params string[] runes)
        {
            CastingTests.Ready(_host, true, 0, runes);
            // Setting Heimdall's Aett after the shared Ready leaves Tyr's Aett at 0, and the
            // one-second wait is what leaves no stagger from earlier casts.
            _host.Run("runic_setskill me HeimdallsAett 70", "!wait 1");
        }

        /// <summary>
        /// Isa locks a greyling for 6.7 s but Eikthyr only 1.9 s, and a greyling 40 m out is beyond
        /// reach. Algiz's shield holds 136: it absorbs all of a first 100 hit, then 36 of the
        /// second, letting 64 through. Warden's Aegis holds 68, so a 100 hit lets 32 through.
        /// Sowilo deals a skeleton 204, twice the troll's 102. Frost Lance hits the second troll
        /// for 61.2, three quarters of the first 81.6, and chills only two trolls. Sirocco leaves
        /// the troll at 600 - 61.2 = 538.8 and later pulls it to 1.5 m.
        /// </summary>
        [Theory]
        [InlineData("Isa", "!spawn Greyling 0 5|!aim Greyling", "!tick 5|!status Greyling", @"\[status\] Greyling \+Ice Lock", @"Ice Lock 6\.7s")]
        [InlineData("Isa", "!spawn Eikthyr 0 5|!aim Eikthyr", "!tick 5|!status Eikthyr", @"Ice Lock 1\.9s")]
        [InlineData("Isa", "!spawn Greyling 0 40|!aim Greyling", "!tick 5", @"\[center\] No target for that spell")]
        [InlineData("Eihwaz", "", "!tick 5|!hit me 40", @"\[status\] Ymir \+Yew Bark", @"\[hit\] Ymir takes 23 ")]
        [InlineData("Nauthiz", "", "!tick 5", @"\[center\] You are already at full health")]
        [InlineData("Nauthiz", "!hit me 75|!wait 1.1", "!tick 5", @"\[hit\] Ymir heals 75 \(100/100\)")]
        [InlineData("Hagalaz", "!spawn Greyling 0 40|!spawn Greyling 2.5 40|!spawn Greyling -2.5 40|!spawn Greyling 0 42.5|!spawn Greyling 0 37.5|!aim 0 40",
            "!wait 4", @"\[hit\] Greyling takes 30\.6 from Ymir", @"^(?!.*(\[hit\] Ymir|Greyling \+Frost))")]
        [InlineData("Jera", "", "!tick 5", @"\[center\] No foes in range")]
        [InlineData("Jera", "!hit me 40|!spawn Greyling 2 0|!spawn Greyling -2 0", "!tick 5",
            @"\[hit\] Greyling takes 34 from Ymir.*\[hit\] Greyling takes 34 from Ymir", @"\[hit\] Ymir heals 34")]
        [InlineData("Perthro", "", "!tick 5", @"\[center\] Lot of", @"\[status\] Ymir \+Lot of")]
        [InlineData("Algiz", "", "!tick 5|!hit me 100|!hit me 100", @"\[status\] Ymir \+Elk-Ward", @"shield absorbs 100 \(36 left\)",
            @"shield absorbs 36 \(0 left\)\n\[hit\] Ymir takes 64 ", @"\[status\] Ymir -Elk-Ward")]
        [InlineData("Sowilo", "", "!tick 5", @"\[center\] No foes in range")]
        [InlineData("Sowilo", "!spawn Troll 3 0|!spawn Skeleton -3 0", "!tick 5", @"\[hit\] Troll takes 102 from Ymir", @"\[hit\] Skeleton takes 204 from Ymir")]
        [InlineData("GjallarCall", "!spawn Skeleton 10 0|!spawn Greyling 11 0|!wait 1", "!tick 5|!status Skeleton|!wait 3|!chars",
            @"\[status\] Skeleton \+Taunted", @"Taunted 10\.1s", @"\[status\] Ymir \+Gjallar Call", @"Skeleton hp 60/60 at \(1\.5, 0\)")]
        [InlineData("FrostLance", "!spawn Troll 0 5|!spawn Troll 0 8|!spawn Troll 0 11|!aim Troll", "!wait 1",
            @"\[hit\] Troll takes 81\.6 from Ymir.*\[hit\] Troll takes 61\.2 from Ymir", @"(Troll \+Lance-Chilled.*){2}", @"^(?!.*(Troll \+Lance-Chilled.*){3})")]
        [InlineData("WardensAegis", "", "!tick 5|!hit me 100", @"\[status\] Ymir \+Warden's Aegis", @"shield absorbs 68 \(0 left\)\n\[hit\] Ymir takes 32 ",
            @"\[status\] Ymir -Warden's Aegis")]
        // Sirocco belongs to the Wastes (loaded here as a partner); an admin's grant teaches it either way.
        [InlineData("Sirocco", "!spawn Troll 0 -5", "!tick 5", @"\[center\] No foes in range")]
        [InlineData("Sirocco", "!spawn Troll 0 6|!aim Troll", "!wait 1.5|!chars|!wait 2|!chars", @"\[hit\] Troll takes 61\.2 from Ymir",
            @"\[status\] Troll \+Sand-Blind", @"Troll hp 538\.8/600 at \(0, 5\.\d\).*-Sand-Blind.*Troll hp 538\.8/600 at \(0, 1\.5\)")]
        // A Wastes sandstorm doubles its reach (8 m) to strike a foe 13 m ahead; under a clear sky it does not reach.
        [InlineData("Sirocco", "!realm Wastes 9400 0 100|!goto 9400 0|!weather SandStorm|!spawn Troll 9400 13|!aim Troll",
            "!wait 1.5|!weather Clear|runic_cdreset|!press LeftAlt+Alpha1|!tick 5", @"\[hit\] Troll takes 61\.2 from Ymir.*\[center\] No foes in range")]
        public void EachSpellCastsFromTheBookAsItsFileSays(string rune, string before, string after, params string[] expected)
        {
            Ready(rune);
            // Setup runs before the press, and its own output is not checked.
            Lines(before);
            // Alt+1 casts the rune under test, and the press output and the follow-up output are
            // checked together.
            Expect(_host.Run("!press LeftAlt+Alpha1") + Lines(after), expected);
        }

        /// <summary>
        /// Warden's Guard from the Warden's Aegis burst absorbs 51 of a 60 hit. The Jera burst both
        /// hits the troll and heals the caster for the same 20.4.
        /// </summary>
        [Theory]
        [InlineData("!burst Isa Troll 100", @"\[status\] Troll \+Rime")]
        [InlineData("!burst Eihwaz me 100", @"\[status\] Ymir \+Barkskin")]
        [InlineData("!hit me 60|!burst Nauthiz me 100", @"\[hit\] Ymir heals 20\.4")]
        [InlineData("!burst Hagalaz Troll 100", @"\[hit\] Troll takes 42\.5 from Ymir")]
        [InlineData("!hit me 50|!burst Jera Troll 100", @"\[hit\] Troll takes 20\.4 from Ymir", @"\[hit\] Ymir heals 20\.4")]
        [InlineData("!burst Perthro me 100", @"\[status\] Ymir \+Lesser Lot of")]
        [InlineData("!burst Algiz me 100|!status me", @"\[status\] Ymir \+Elk-Horn")]
        [InlineData("!burst Sowilo Troll 100", @"\[hit\] Troll takes 51 from Ymir")]
        [InlineData("!burst GjallarCall me 100", @"\[status\] Ymir \+Horn-Note")]
        [InlineData("!burst FrostLance Troll 100", @"\[hit\] Troll takes 42\.5 from Ymir")]
        [InlineData("!burst WardensAegis me 100|!hit me 60", @"\[status\] Ymir \+Warden's Guard", @"shield absorbs 51 \(0 left\)")]
        [InlineData("!burst Sirocco Troll 100", @"\[hit\] Troll takes 42\.5 from Ymir")]
        public void EachBurstRunsWhenCalledWithABurstContext(string lines, params string[] expected)
        {
            // No runes are slotted, because each burst is called by name through !burst.
            Ready();
            // Each case gets a fresh troll 3 m ahead as the target of the foe bursts.
            _host.Run("!spawn Troll 0 3");
            Expect(Lines(lines), expected);
        }
    }
}
