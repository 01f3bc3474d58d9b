/*
 * Runs command scripts on a shared test host and checks the text it returns against regular
 * expressions. Each test first readies the host through CastingTests.Ready. It then sends
 * commands, either as '|'-separated strings through Lines or directly through HostFixture.Run, and
 * asserts on what comes back. One theory casts each rune from the book with a key press, one
 * triggers each burst by command, and the last fact follows Othala from a refused cast, to arrival
 * at a bed, to a channel broken by moving.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CalneVio;
using Xunit;

namespace Runic.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, so no other test
    /// changes the shared host while a script runs.
    /// </summary>
    [Collection("host")]
    public sealed class AettTyrTests
    {
        private readonly HostFixture _host;
        public AettTyrTests(HostFixture host) { _host = host; }

        /// <summary>
        /// An empty string skips the host: "".Split('|') would give one empty element, and that
        /// would be sent as a blank command.
        /// </summary>
        private string Lines(string lines) => lines.Length == 0 ? "" : _host.Run(lines.Split('|'));

        // Tyr's Aett at 70: every spell is in reach and casts at power 1.7.
        [Theory]
        [InlineData("Tiwaz", "!spawn Troll 0 5|!aim Troll", "!tick 5|!hit Troll 10 me|!status Troll",
            @"\[status\] Troll \+Tyr's Mark", @"\[hit\] Troll takes 13\.4 from Ymir", @"Tyr's Mark 9\.9s \(.*Damage taken: \+34%\)")]
        [InlineData("Tiwaz", "!aim 0 30", "!tick 5", @"\[center\] No foe in sight")]
        [InlineData("Berkano", "!hit me 60|!wait 1.1", "!tick 5", @"\[hit\] Ymir heals 60 \(100/100\)")]
        [InlineData("Berkano", "", "!tick 5", @"\[center\] You are already whole")]
        [InlineData("Laguz", "!spawn Troll 0 3|!aim Troll", "!tick 30|!chars",
            @"\[hit\] Troll takes 30\.6 from Ymir", @"\[status\] Troll \+Wet", @"Troll hp 569\.4/600 at \(0, ([6-9]|1\d)")]
        [InlineData("Ehwaz", "", "!tick 30|!chars|!status me",
            @"\[status\] Ymir \+Sleipnir's Stride", @"Ymir hp 100/100 at \(0, ([5-9]|1\d)", @"Sleipnir's Stride 4\.\ds")]
        [InlineData("Mannaz", "", "!tick 5|!status me", @"\[status\] Ymir \+Kinship", @"Kinship 29\.9s \(.*Damage dealt: \+20%\)")]
        [InlineData("Ingwaz", "!spawn Troll 0 1.5|!aim Troll", "!tick 60", @"^(?!.*Troll takes)")]
        [InlineData("Ingwaz", "!spawn Troll 0 1.5|!aim Troll", "!wait 3", @"\[hit\] Troll takes 85 from Ymir")]
        [InlineData("Ingwaz", "!aim 0 40", "!tick 5", @"\[center\] Too far away")]
        [InlineData("Dagaz", "!spawn Troll 0 5|!aim Troll", "!tick 5|!status Troll|!wait 2|!chars",
            @"\[hit\] Troll staggers", @"Blinded 8\.4s", @"Troll hp 600/600 at \(0, [45]")]
        [InlineData("StormSurge", "!spawn Troll 0 5|!aim Troll|!hit Troll 1 - Wet", "!tick 5|!status Troll",
            @"\[hit\] Troll takes 78\.2 from Ymir", @"\[hit\] Troll takes 78\.2 \(", @"\[hit\] Troll staggers", @"Shocked 3\.\ds")]
        [InlineData("StormSurge", "!aim 0 30", "!tick 5", @"\[center\] No foe in sight")]
        [InlineData("TyrsOath", "", "!tick 5|!status me|!hit me 10",
            @"\[status\] Ymir \+Tyr's Oath", @"\[status\] Ymir \+Oathkeeper", @"Damage reduction: 34%", @"\[hit\] Ymir takes 6\.6")]
        [InlineData("SunforgeBrand", "!spawn Troll 0 1.5|!aim Troll", "!wait 2.5",
            @"\[hit\] Troll takes 153 from Ymir", @"\[hit\] Troll takes 11\.2 from Ymir")]
        [InlineData("RallyingLight", "!hit me 30 - Wet|!wait 1.1", "!tick 5|!hit me 10",
            @"\[hit\] Ymir heals 30", @"\[status\] Ymir -Wet", @"\[topleft\] Rallying Light washes your afflictions away\.",
            @"\[status\] Ymir \+Rallied", @"\[hit\] Ymir takes 1 \(")]
        public void EachSpellCastsFromTheBookAsItsFileSays(string rune, string before, string after, params string[] expected)
        {
            CastingTests.Ready(_host, true, 70, rune);
            // The setup output is thrown away, so text from spawns, aims or hits made here can
            // never satisfy an expected pattern.
            Lines(before);
            // The output of the key press and of the after lines is joined into one string, so
            // each pattern can match text from either part.
            string output = _host.Run("!press LeftAlt+Alpha1") + Lines(after);
            // Singleline lets '.' cross line breaks, so "\(.*Damage taken" can span status lines.
            // Each pattern needs one match anywhere, so the order of patterns is not checked. In
            // the Ingwaz row, "^(?!.*Troll takes)" is anchored at the start and its lookahead
            // scans all the output, so it passes only when "Troll takes" appears nowhere.
            foreach (string e in expected) Assert.Matches(new Regex(e, RegexOptions.Singleline), output);
        }

        /// <summary>
        /// These rows trigger bursts by command instead of casting, and expect smaller figures than
        /// the cast rows: Tyr's Mark lasts 4.0s at +17% here, against 9.9s at +34% from a cast.
        /// </summary>
        [Theory]
        [InlineData("!burst Tiwaz Troll 100|!status Troll", @"Tyr's Mark 4\.0s \(.*Damage taken: \+17%\)")]
        [InlineData("!hit me 50|!burst Berkano me 100", @"\[hit\] Ymir heals 25\.5")]
        [InlineData("!burst Laguz Troll 100", @"\[hit\] Troll takes 17 from Ymir", @"\[status\] Troll \+Wet")]
        [InlineData("!burst Ehwaz me 100|!status me", @"Sleipnir's Stride 3\.0s")]
        [InlineData("!burst Mannaz me 100|!status me", @"Kinship 8\.0s \(.*Damage dealt: \+10%\)")]
        [InlineData("!burst Ingwaz Troll 100|!wait 2", @"\[hit\] Troll takes 59\.5 from Ymir")]
        [InlineData("!burst Dagaz Troll 100", @"\[hit\] Troll staggers")]
        [InlineData("!burst StormSurge Troll 100", @"\[hit\] Troll takes 42\.5 from Ymir")]
        [InlineData("!burst TyrsOath me 100|!status me", @"Oath's Echo 6\.0s \(.*Damage reduction: 2[56]%\)")]
        [InlineData("!burst SunforgeBrand Troll 100", @"\[hit\] Troll takes 51 from Ymir")]
        [InlineData("!hit me 50|!burst RallyingLight me 100 armor|!status me", @"\[hit\] Ymir heals 17", @"Rally's Echo 2\.0s \(.*Damage reduction: 40%\)")]
        [InlineData("!burst Othala me 100", @"^$")]
        public void EachBurstRunsWhenCalledWithABurstContext(string lines, params string[] expected)
        {
            CastingTests.Ready(_host, true, 70);
            // One Troll is spawned for every row, so the burst lines can target it without
            // spawning their own; the spawn output is discarded.
            _host.Run("!spawn Troll 0 3");
            string output = Lines(lines);
            // Without the Multiline option, the Othala row's "^$" matches only output that is
            // empty or a single newline.
            foreach (string e in expected) Assert.Matches(new Regex(e, RegexOptions.Singleline), output);
        }

        [Fact]
        public void OthalaChannelsHomeToTheBedAndAMoveBreaksItForTheShorterCooldown()
        {
            CastingTests.Ready(_host, true, 70, "Othala");
            // The first press comes before any bed exists, so the cast must be refused.
            Assert.Contains("[center] You have no bed to return to", _host.Run("!press LeftAlt+Alpha1", "!tick 5"));
            _host.Run("!bed 30 0", "!wait 0.3");
            // After the bed is placed, the same press must start the Homecoming channel.
            Assert.Contains("[status] Ymir +Homecoming", _host.Run("!press LeftAlt+Alpha1", "!tick 5"));
            // The arrival and the removal of Homecoming are both checked on the output of this
            // wait.
            string home = _host.Run("!wait 5");
            Assert.Contains("[teleport] Ymir arrives at (30, 1)", home);
            Assert.Contains("[status] Ymir -Homecoming", home);
            // The second channel starts at (0, 0) after runic_cdreset, so the move to (5, 0) below
            // happens while it is running.
            _host.Run("runic_cdreset", "!goto 0 0", "!wait 0.3", "!press LeftAlt+Alpha1", "!tick 5");
            Assert.Contains("[center] Homecoming broken: you moved", _host.Run("!goto 5 0", "!tick 1"));
            string status = _host.Run("!tick 5", "runic_status");
            // If runic_status lists no Othala cooldown, the group value is "" and float.Parse
            // throws, which fails the test. InvariantCulture makes "19.8" parse the same in every
            // locale.
            float left = float.Parse(Regex.Match(status, @"cooldowns: Othala ([\d.]+)s").Groups[1].Value, CultureInfo.InvariantCulture);
            // With a multiplier of 1, the remaining cooldown must fall between 19.5 and 20
            // seconds. The 0.5 s slack allows for time passing in the ticks before the status is
            // read.
            Assert.InRange(left, 20f * RunicConfig.CooldownMultiplier.Value - 0.5f, 20f * RunicConfig.CooldownMultiplier.Value);
        }
    }
}
