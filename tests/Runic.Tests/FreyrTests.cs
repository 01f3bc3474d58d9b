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

        // A fresh place for the test, the player whole, unafflicted and standing there.
        private void At(float x)
        {
            if (Me.IsDead()) _host.Run("!respawn");
            _host.Run("!goto " + x + " 0", "!tick");
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode());
        }

        // What was printed since the mark.
        private string Since(int mark) => _host.Output.Substring(mark);

        private Character Spawn(string prefab, float x, float z) => _host.World.Spawn(prefab, new Vector3(x, 0f, z));

        // As the cast pipeline calls a spell: the player aims at the character (or the point) and casts.
        private bool Cast(string rune, Character target = null, Vector3? point = null)
        {
            Vector3 at = point ?? target.GetCenterPoint();
            return SpellRegistry.Get(rune).Cast(new SpellContext { Caster = Me, Rune = RuneCatalog.Get(rune), AimPoint = at,
                AimDirection = (at - Me.GetEyePoint()).normalized, AimTarget = target });
        }

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void AllyBuffsCarryTheirStatsAndPlentyHealsOverTime()
        {
            At(1000);
            Assert.Matches(@"loaded \(\d+ features: .*AettFreyr", _host.Output);
            _host.Run("!hit me 30");
            Assert.True(Cast("Raidho", point: Me.transform.position) && Cast("Fehu", point: Me.transform.position) && Cast("Wunjo", point: Me.transform.position));
            var se = Me.GetSEMan();
            var raidho = (SE_Stats)se.GetStatusEffect(SpellEffects.Hash(RaidhoSpell.EffectName));
            var fehu = (SE_Stats)se.GetStatusEffect(SpellEffects.Hash(FehuSpell.EffectName));
            var wunjo = (SE_Stats)se.GetStatusEffect(SpellEffects.Hash(WunjoSpell.EffectName));
            float[] stats = { raidho.m_speedModifier, raidho.m_runStaminaDrainModifier, raidho.m_ttl, fehu.m_healthRegenMultiplier,
                fehu.m_staminaRegenMultiplier, fehu.m_healthOverTime, wunjo.m_damageModifier, wunjo.m_healthRegenMultiplier, wunjo.m_speedModifier };
            Assert.Equal(new[] { 0.12f, -0.3f, 45f, 1.5f, 1.5f, 40f, 1.15f, 2f, 0.05f }, stats.Select(v => (float)System.Math.Round(v, 2)));
            Assert.Contains("[hit] Ymir heals 2.7", _host.Run("!wait 3"));
        }

        [Fact]
        public void LightningStrikesInTheStrikesRingsAndTheChainJumpsWeakerEachTime()
        {
            At(1200);
            Spawn("Greyling", 1200, 8);
            Spawn("Greyling", 1203, 8);
            int mark = _host.Output.Length;
            Assert.True(Cast("Thurisaz", point: new Vector3(1200, 0, 8)));
            Assert.Equal(1, Count(Since(mark), "takes 20 from Ymir"));
            string outer = _host.Run("!wait 0.6");
            Assert.Contains("[hit] Greyling takes 20 from Ymir (0/40)", outer);
            Assert.Contains("[hit] Greyling takes 20 from Ymir (20/40)", outer);

            Character first = Spawn("Greyling", 1200, 30);
            Spawn("Greyling", 1204, 30);
            Spawn("Greyling", 1208, 30);
            mark = _host.Output.Length;
            Assert.True(Cast("ChainLightning", first));
            _host.Run("!wait 0.5");
            string chain = Since(mark);
            Assert.Contains("takes 42 from Ymir", chain);
            Assert.Contains("takes 29.4 from Ymir", chain);
            Assert.Contains("takes 20.6 from Ymir", chain);
        }

        [Fact]
        public void KenazFiresItsClonedBoltIntoTheFoe()
        {
            At(1400);
            GameObject bolt = PrefabCloner.Get(KenazSpell.BoltPrefab);
            Assert.Same(bolt, ZNetScene.instance.GetPrefab(KenazSpell.BoltPrefab));
            Assert.Empty(bolt.GetComponentsInChildren<CinderSpawner>(true));
            Character foe = Spawn("Greyling", 1400, 10);
            Assert.True(Cast("Kenaz", foe));
            string flight = _host.Run("!wait 1");
            Assert.Contains("[hit] Greyling takes 45 from Ymir (0/40)", flight);
            Assert.DoesNotContain("Ymir takes", flight);
        }

        [Fact]
        public void BrambleBlightPoisonsAndSlowsWhoStandsInThePatch()
        {
            At(1600);
            Spawn("Greyling", 1600, 8);
            Spawn("Greyling", 1610, 8);
            Assert.True(Cast("BrambleBlight", point: new Vector3(1600, 0, 8)));
            string patch = _host.Run("!wait 3.1");
            Assert.Equal(3, Count(patch, "takes 10 from Ymir"));
            Assert.Contains("[status] Greyling +Bramble-Snared", patch);
        }

        [Fact]
        public void UruzChargesAlongTheAimAndKnocksTheFoesOnItsWay()
        {
            At(1800);
            Spawn("Greyling", 1800, 5);
            Assert.True(Cast("Uruz", point: new Vector3(1800, 0, 20)));
            string charge = _host.Run("!wait 1");
            Assert.Contains("[hit] Greyling takes 15 from Ymir (25/40)", charge);
            Assert.InRange(Me.transform.position.z, 9f, 11f);
        }

        [Fact]
        public void GeboMendingLightAndOasisBloomHealAllies()
        {
            At(2000);
            _host.Run("!effect me Poison");
            int mark = _host.Output.Length;
            Assert.True(Cast("MendingLight", point: Me.transform.position));
            _host.Run("!tick");
            Assert.Contains("[status] Ymir -Poison", Since(mark));
            Assert.Contains("[topleft] Mending Light clears the affliction.", Since(mark));

            _host.Run("!join Astrid", "!hit Astrid 60");
            Character astrid = _host.World.FindCharacter("Astrid");
            Assert.True(Cast("Gebo", astrid));
            Assert.Equal(new[] { 70f, 85f }, new[] { Me.GetHealth(), astrid.GetHealth() });
            Assert.True(Cast("MendingLight", astrid));
            Assert.Equal(100f, astrid.GetHealth());

            _host.Run("!hit Astrid 30");
            mark = _host.Output.Length;
            Assert.True(Cast("OasisBloom", point: Me.transform.position));
            _host.Run("!wait 2.1");
            Assert.Equal(3, Count(Since(mark), "[hit] Astrid heals 6"));
            Assert.Contains("[status] Ymir +Oasis", Since(mark));
        }

        [Fact]
        public void SpellsRefuseWhereTheirRulesSay()
        {
            At(2200);
            int mark = _host.Output.Length;
            Assert.False(Cast("ChainLightning", point: new Vector3(2200, 0, 10)));
            Assert.False(Cast("Gebo", point: new Vector3(2200, 0, 10)));
            Assert.False(Cast("MendingLight", point: Me.transform.position));
            Assert.True(Cast("Uruz", point: new Vector3(2200, 0, 20)));
            _host.Run("!tick");
            Assert.False(Cast("Uruz", point: new Vector3(2200, 0, 20)));
            _host.Run("!wait 1", "!join Bera", "!hit Bera 50");
            Me.SetHealth(15.5f);
            Assert.False(Cast("Gebo", _host.World.FindCharacter("Bera")));
            foreach (string line in new[] { "No foe for the lightning to find.", "No wounded ally to receive your gift.", "Nobody here needs mending.",
                "No room to charge.", "You have too little life to give." })
                Assert.Contains("[center] " + line, Since(mark));
        }

        [Theory]
        [InlineData(2400, "Thurisaz", "[hit] Greyling takes 25 from Ymir")]
        [InlineData(2500, "Uruz", "[hit] Greyling takes 0 from Ymir")]
        [InlineData(2600, "Kenaz", "[hit] Greyling takes 30 from Ymir")]
        [InlineData(2700, "BrambleBlight", "[hit] Greyling takes 25 from Ymir")]
        [InlineData(2800, "ChainLightning", "[hit] Greyling takes 15 from Ymir")]
        [InlineData(2900, "Ansuz", "[hit] Greyling staggers")]
        [InlineData(3000, "Fehu", "[status] Ymir +Plenty's Echo")]
        [InlineData(3100, "Raidho", "[status] Ymir +Swift Step")]
        [InlineData(3200, "Gebo", "[hit] Ymir heals 20")]
        [InlineData(3300, "OasisBloom", "[hit] Ymir heals 12")]
        [InlineData(3400, "Wunjo", "[status] Ymir -Poison")]
        [InlineData(3500, "MendingLight", "[status] Ymir -Poison")]
        public void EachBurstRunsOnItsTarget(float x, string rune, string expected)
        {
            At(x);
            _host.Run("!hit me 30", "!effect me Poison");
            Character foe = Spawn("Greyling", Me.transform.position.x, 3);
            if (rune == "ChainLightning") Spawn("Greyling", Me.transform.position.x + 3, 3);
            int mark = _host.Output.Length;
            SpellRegistry.Get(rune).Burst(new BurstContext { Owner = Me, Target = foe, Point = foe.GetCenterPoint(), Rune = RuneCatalog.Get(rune),
                ItemPower = 100f, FromArmor = true });
            _host.Run("!tick");
            Assert.Contains(expected, Since(mark));
        }

        [Fact]
        public void WunjosCleanseCrossesTheNetworkOnlyAfterARecentCastAndInRange()
        {
            At(5000);
            _host.Run("!join Sigrun", "!wear Sigrun Runic_Spellbook", "runic_grant Sigrun Wunjo", "runic_setskill Sigrun all 60", "!effect me Poison");
            Assert.DoesNotContain("-Poison", _host.Run("!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me"));
            string cleansed = _host.Run("!send Sigrun Runic_Auth_Cast 1 Wunjo", "!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me");
            Assert.Contains("[status] Ymir -Poison", cleansed);
            Assert.Contains("[topleft] Joy washes your afflictions away.", cleansed);

            _host.Run("!effect me Poison", "runic_resetcd Sigrun", "!goto 5040 0", "!tick");
            Assert.DoesNotContain("-Poison", _host.Run("!send Sigrun Runic_Auth_Cast 2 Wunjo", "!send Sigrun Runic_AettFreyr_WunjoCleanse 1 @me"));
        }

        [Fact]
        public void AFrightenedCreatureRunsFromTheCasterWhileItsFearLasts()
        {
            At(6000);
            Character foe = Spawn("Greydwarf", 6000, 8);
            _host.Run("!wait 0.5");
            float Distance() => Vector3.Distance(foe.transform.position, Me.transform.position);
            float near = Distance();
            Assert.True(near < 6f);
            Assert.True(Cast("Ansuz", foe));
            Assert.Contains("[status] Greydwarf +Odin's Dread", _host.Output);
            _host.Run("!wait 3");
            Assert.True(Distance() > near + 5f);
            Assert.Contains("[status] Greydwarf -Odin's Dread", _host.Run("!wait 1.2"));
            float far = Distance();
            _host.Run("!wait 1");
            Assert.True(Distance() < far - 3f);
        }
    }
}
