using CalneVio.Core;
using UnityEngine;
using Xunit;

namespace Runic.Tests
{
    /// <summary>Heimdall's spells cast (and burst) on characters the host spawned, each test at its own spot.</summary>
    [Collection("host")]
    public sealed class HeimdallTests
    {
        private readonly HostFixture _host;
        public HeimdallTests(HostFixture host) { _host = host; }

        private Player Me => _host.World.Player;

        /// <summary>A fresh player (full health, no effects) at x, facing +z.</summary>
        private void Fresh(float x) => _host.Run("!goto " + x + " 0", "!respawn");

        private Character Spawn(string prefab, float x, float z) => _host.World.Spawn(prefab, new Vector3(x, 0f, z));

        /// <summary>Casts as the cast pipeline does: the registered spell, aimed at a character or a point.</summary>
        private bool Cast(string rune, Character aim = null, Vector3? point = null)
        {
            Vector3 at = point ?? (aim != null ? aim.GetCenterPoint() : Me.GetEyePoint() + Vector3.forward * 10f);
            return SpellRegistry.Get(rune).Cast(new SpellContext
            {
                Caster = Me, Rune = RuneCatalog.Get(rune), AimPoint = at, AimDirection = (at - Me.GetEyePoint()).normalized, AimTarget = aim
            });
        }

        private void Burst(string rune, Character target) => SpellRegistry.Get(rune).Burst(new BurstContext
        {
            Owner = Me, Target = target, Rune = RuneCatalog.Get(rune), ItemPower = 100f
        });

        private string Run(System.Action act, params string[] lines)
        {
            int from = _host.Output.Length;
            act();
            _host.Run(lines);
            return _host.Output.Substring(from);
        }

        private static float Ttl(Character c, string effect) => c.GetSEMan().GetStatusEffect(effect.GetStableHashCode()).m_ttl;

        [Fact]
        public void IsaRootsTheAimedFoeShorterOnABossRefusesWithoutOneAndItsBurstSlows()
        {
            Fresh(1000);
            Character grey = Spawn("Greyling", 1000, 5), boss = Spawn("Eikthyr", 1003, 5);
            Assert.Contains("[status] Greyling +Ice Lock", Run(() => Assert.True(Cast("Isa", grey)), "!tick"));
            Assert.Equal(4f, Ttl(grey, "Runic_SE_Isa"), 2);
            Assert.True(Cast("Isa", boss));
            Assert.Equal(1.2f, Ttl(boss, "Runic_SE_Isa"), 2);
            Assert.Contains("[center] No target for that spell", Run(() => Assert.False(Cast("Isa"))));
            Assert.Contains("[status] Greyling +Rime", Run(() => Burst("Isa", grey)));
        }

        [Fact]
        public void EihwazTakesAQuarterOffEveryBlowAndItsBurstAddsBark()
        {
            Fresh(1200);
            string printed = Run(() => Assert.True(Cast("Eihwaz")), "!hit me 40");
            Assert.Contains("[status] Ymir +Yew Bark", printed);
            Assert.Contains("[hit] Ymir takes 30", printed);
            Assert.Contains("[status] Ymir +Barkskin", Run(() => Burst("Eihwaz", null)));
        }

        [Fact]
        public void NauthizIsRefusedAtFullHealthAndHealsMoreTheLowerHealthIs()
        {
            Fresh(1400);
            Assert.Contains("[center] You are already at full health", Run(() => Assert.False(Cast("Nauthiz"))));
            _host.Run("!hit me 75");
            // 25% health: 30 x (1 + 2 x 0.75) = 75.
            Assert.Contains("[hit] Ymir heals 75 (100/100)", Run(() => Assert.True(Cast("Nauthiz"))));
            _host.Run("!hit me 60");
            Assert.Contains("[hit] Ymir heals 12", Run(() => Burst("Nauthiz", null)));
        }

        [Fact]
        public void HagalazDropsItsHailOnTheFoesAroundTheAimPointAndNotOnTheCaster()
        {
            Fresh(1600);
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    Spawn("Greyling", 1600 + i * 2.5f, 12 + j * 2.5f);
            string printed = Run(() => Assert.True(Cast("Hagalaz", null, new Vector3(1600, 0, 12))), "!wait 4");
            Assert.Contains("[hit] Greyling takes 18 from Ymir", printed);
            Assert.DoesNotContain("[hit] Ymir", printed);
        }

        [Fact]
        public void JeraDrainsTheFoesNearAndHealsAShareAndIsRefusedWithNone()
        {
            Assert.Contains("[center] No foes in range", Run(() => { Fresh(1800); Assert.False(Cast("Jera")); }));
            _host.Run("!hit me 50");
            Spawn("Greyling", 1802, 0); Spawn("Greyling", 1798, 0);
            string printed = Run(() => Assert.True(Cast("Jera")));
            Assert.Contains("[hit] Greyling takes 20 from Ymir", printed);
            Assert.Contains("[hit] Ymir heals 20", printed);
        }

        [Fact]
        public void PerthroGrantsARandomBoonAndItsBurstALesserOneOfAnotherKind()
        {
            Fresh(2000);
            Assert.Matches(@"\[status\] Ymir \+Lot of", Run(() => Assert.True(Cast("Perthro"))));
            Assert.Matches(@"\[status\] Ymir \+Lesser Lot of", Run(() => Burst("Perthro", null)));
        }

        [Fact]
        public void AlgizWardsTheCasterAndTheWardBreaksWhenItsAbsorbIsSpent()
        {
            Fresh(2200);
            string printed = Run(() => Assert.True(Cast("Algiz")), "!hit me 50", "!hit me 50");
            Assert.Contains("[status] Ymir +Elk-Ward", printed);
            Assert.Contains("[status] Ymir shield absorbs 50 (30 left)", printed);
            Assert.Contains("[hit] Ymir takes 20", printed);
            Assert.Contains("[status] Ymir -Elk-Ward", printed);
            Assert.Contains("[status] Ymir +Elk-Horn", Run(() => Burst("Algiz", null)));
        }

        [Fact]
        public void SowiloBurnsEveryFoeAroundWithSpiritAndTheUndeadDouble()
        {
            Fresh(2400);
            Assert.Contains("[center] No foes in range", Run(() => Assert.False(Cast("Sowilo"))));
            Character boss = Spawn("Eikthyr", 2403, 0);
            Spawn("Skeleton", 2397, 0);
            string printed = Run(() => Assert.True(Cast("Sowilo")));
            Assert.Contains("[hit] Eikthyr takes 60 from Ymir", printed);
            Assert.Contains("[hit] Skeleton takes 120 from Ymir (0/60)", printed);
            Assert.Contains("[hit] Eikthyr takes 30 from Ymir", Run(() => Burst("Sowilo", boss)));
        }

        [Fact]
        public void GjallarCallTurnsTheCreaturesNearOnTheCasterAndSteelsHim()
        {
            Fresh(2600);
            var brain = (MonsterAI)Spawn("Skeleton", 2610, 0).GetBaseAI();
            Spawn("Greyling", 2611, 0);
            Assert.Contains("[ai] Skeleton targets Greyling", _host.Run("!tick 2"));
            string printed = Run(() => Assert.True(Cast("GjallarCall")), "!tick 2");
            Assert.Contains("[status] Skeleton +Taunted", printed);
            Assert.Contains("[ai] Skeleton targets Ymir", printed);
            Assert.Contains("[status] Ymir +Gjallar Call", printed);
            _host.Run("!wait 5");
            Assert.Same(Me, brain.m_targetCreature);
            Assert.Contains("[status] Ymir +Horn-Note", Run(() => Burst("GjallarCall", null)));
        }

        [Fact]
        public void FrostLancePiercesTwoFoesInLineWeakerTheSecondAndSlowsThem()
        {
            Fresh(2800);
            Spawn("Greyling", 2800, 5);
            Character second = Spawn("Greyling", 2800, 8);
            Spawn("Greyling", 2800, 11);
            string printed = Run(() => Assert.True(Cast("FrostLance", null, new Vector3(2800, 1.35f, 20))), "!wait 1");
            Assert.Contains("[hit] Greyling takes 48 from Ymir", printed);
            Assert.Contains("[hit] Greyling takes 36 from Ymir", printed);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(printed, @"\+Lance-Chilled").Count);
            Assert.Contains("[hit] Greyling takes 25 from Ymir", Run(() => Burst("FrostLance", second)));
        }

        [Fact]
        public void WardensAegisWardsEveryoneInRangeWithTheSmallerWard()
        {
            Fresh(3000);
            string printed = Run(() => Assert.True(Cast("WardensAegis")), "!hit me 50");
            Assert.Contains("[status] Ymir +Warden's Aegis", printed);
            Assert.Contains("[status] Ymir shield absorbs 40 (0 left)", printed);
            Assert.Contains("[status] Ymir -Warden's Aegis", printed);
            Assert.Contains("[status] Ymir +Warden's Guard", Run(() => Burst("WardensAegis", null)));
        }

        [Fact]
        public void SiroccoScorchesTheConeInFrontAndTheCreaturesThereLoseTheirTarget()
        {
            Fresh(3200);
            Spawn("Skeleton", 3200, -5);
            Assert.Contains("[center] No foes in range", Run(() => Assert.False(Cast("Sirocco"))));
            Character skel = Spawn("Skeleton", 3200, 5);
            Spawn("Greyling", 3201, 6);
            _host.Run("!tick 2");
            string printed = Run(() => Assert.True(Cast("Sirocco")), "!tick 2");
            Assert.Contains("[hit] Skeleton takes 36 from Ymir", printed);
            Assert.Contains("[status] Skeleton +Sand-Blind", printed);
            Assert.Contains("[ai] Skeleton loses its target", printed);
            Assert.Contains("[ai] Skeleton targets", _host.Run("!wait 3"));
            Assert.Contains("[hit] Skeleton takes 25 from Ymir", Run(() => Burst("Sirocco", skel)));
        }
    }
}
