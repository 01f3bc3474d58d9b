/*
 * Drives the shared host with console commands and "!" commands, then checks the server-side rune
 * records through its text output and through RunicStore. It covers record creation on join, learn
 * xp and level-up messages, saving the records with the world, the admin command answers,
 * admin-only client commands, skill loss on death and which config entries are synced. Every class
 * in the "host" collection shares one host, so each test first restarts it or resets what it
 * relies on, such as known runes or skill levels.
 */
using System.IO;
using System.Linq;
using CalneVio;
using CalneVio.Core;
using CalneVio.Core.Authority;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class AuthorityTests
    {
        /// <summary>
        /// Record key of the host's own player, used to read that player's saved record straight
        /// from RunicStore.
        /// </summary>
        private const string Key = "Steam_76561190000000001:4711";
        private readonly HostFixture _host;
        public AuthorityTests(HostFixture host) { _host = host; }

        [Fact]
        public void TheJoiningPlayerGetsARecordUnderPlatformAndPlayerIdAndItsState()
        {
            // Restarts the host and ticks three frames so the join completes before the record and
            // the mirrored state are checked.
            _host.Restart();
            _host.Run("!tick 3");
            Assert.NotNull(RunicStore.Get(Key));
            Assert.True(RunicMirror.HasState);
            _host.Run("runic_grant me Isa", "runic_setskill me HeimdallsAett 25", "!tick 3");
            Assert.Contains("Isa", RunicMirror.Learned);
            // A skill level set through the server appears in the local game skill for Heimdall's
            // Aett after a few ticks.
            Assert.Equal(25f, _host.World.Player.GetSkills().GetSkill(AettSkills.For(Aett.Heimdall)).m_level);
        }

        [Fact]
        public void LearningPaysTheLearnXpThroughTheServerAndALevelUpShowsTheGamesMessage()
        {
            // Starts from no runes and every aett at 0, so granting Fehu pays just enough learn xp
            // to show level 1 of Freyr's Aett.
            _host.Run("runic_revoke me all", "runic_setskill me all 0");
            Assert.Contains("[topleft] Skill improved Freyr's Aett: 1", _host.Run("runic_grant me Fehu", "!tick 3"));
            Assert.Equal(1f, RunicStore.Get(Key).Level[(int)Aett.Freyr]);
        }

        [Fact]
        public void RecordsAreSavedWithTheWorldAndLoadedAtTheNextStart()
        {
            // The clock is kept with the world, so a cooldown reads what was left of it.
            CastingTests.Ready(_host, true, 0, "Tiwaz");
            // The Tiwaz cast starts a cooldown, and four seconds of it pass before the restart.
            // The reloaded record must still list what remained (6s).
            _host.Run("!spawn Greyling 0 5", "!aim Greyling", "!press LeftAlt+Alpha1", "!wait 4");
            _host.Restart();
            Assert.Matches(@"learned 1 \[Tiwaz\]; .*; cooldowns \[Tiwaz 6s\]", _host.Run("runic_who Ymir"));
        }

        [Fact]
        public void AdminCommandsAnswerOnTheConsole()
        {
            _host.Run("runic_revoke me all");
            Assert.Contains("taught 1 rune(s)", _host.Run("runic_grant me Kenaz"));
            // Granting a rune that is already known teaches nothing and reports 0 rather than an
            // error.
            Assert.Contains("taught 0 rune(s)", _host.Run("runic_grant me Kenaz"));
            Assert.Contains("unknown rune 'Nope'", _host.Run("runic_grant me Nope"));
            Assert.Contains("usage: runic_grant", _host.Run("runic_grant"));
            Assert.Contains("saved record(s)", _host.Run("runic_who"));
            Assert.Contains("cleared every cooldown", _host.Run("runic_resetcd me"));
        }

        [Fact]
        public void AClientsCommandReachesTheServerOnlyFromAnAdmin()
        {
            _host.Run("!join Sigrid admin", "!join Ulf");
            Assert.Contains("taught 1 rune(s) for Sigrid", _host.Run("!as Sigrid runic_grant me Laguz"));
            // A command from a non-admin client gets no console answer at all.
            Assert.DoesNotContain("[console]", _host.Run("!as Ulf runic_grant me Laguz"));
        }

        [Fact]
        public void DeathLowersTheAettsOnceWithinTheHardDeathCooldownAndHardcoreResetsThem()
        {
            // Skills at 40 drop to 30 on the first death. A second death right after leaves them
            // at 30 because the hard-death cooldown is still running. Once the DeathSkillsReset
            // world key is set, a death puts them at 0.
            _host.Run("runic_setskill me all 40", "!kill me", "!tick 40");
            Assert.Contains("skills F 30 H 30 T 30", _host.Run("runic_who Ymir"));
            _host.Run("!respawn", "!kill me", "!tick 40");
            Assert.Contains("skills F 30 H 30 T 30", _host.Run("runic_who Ymir"));
            _host.Run("!respawn", "!globalkey DeathSkillsReset", "!kill me", "!tick 40");
            Assert.Contains("skills F 0 H 0 T 0", _host.Run("runic_who Ymir"));
            _host.Restart();
        }

        [Fact]
        public void SyncedSettingsAreMarkedInTheFileAndRegisteredWithServerSync()
        {
            string cfg = File.ReadAllText(Path.Combine(_host.SaveDir, "BepInEx", "config", "weldevex.Runic.cfg"));
            Assert.Contains("## Scales every spell cooldown. 0.5 = half as long. [Synced with server]", cfg);
            // Local-only entries carry no sync marker, and the newline pins the end of the
            // description line.
            Assert.Contains("## Extra log lines for troubleshooting. Local only.\n", cfg);
            Assert.Contains(RunicConfig.CastVoidWindow, RunicConfig.Sync.SyncedEntries);
        }
    }
}
