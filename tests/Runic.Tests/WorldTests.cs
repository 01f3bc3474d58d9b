using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CalneVio.Core;
using UnityEngine;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class WorldTests
    {
        private readonly HostFixture _host;
        public WorldTests(HostFixture host) { _host = host; }

        // The rune stones the player sees around a point: where each stands, the rune its hover names and its tier.
        private (Vector3 at, string rune, int tier)[] StonesAround(float x, float z)
        {
            string seen = _host.Run(Line("!goto {0} {1}", x, z), "!tick", "!objects 60");
            return Regex.Matches(seen, @"\[object\] Runic_RuneStone at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\): Rune Stone\\n<color=orange>([^<]+)</color>.*?Tier (\d)")
                .Select(m => (new Vector3(N(m.Groups[1].Value), N(m.Groups[2].Value), N(m.Groups[3].Value)), RuneCatalog.All.First(r => r.Label == m.Groups[4].Value).Id, int.Parse(m.Groups[5].Value))).ToArray();
        }

        private static float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string Line(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        [Fact]
        public void TheRuneStoneIsClonedFromTheDonorStoneAndRegistered()
        {
            GameObject stone = ZNetScene.instance.GetPrefab(RunicIds.RuneStone);
            Assert.NotNull(stone.GetComponent<CalneVio.Features.World.RuneStoneObject>());
            Assert.Null(stone.GetComponentInChildren<BossStone>(true));
            Assert.Equal(0.8f, stone.transform.localScale.x, 3);
        }

        [Fact]
        public void NewDungeonsAndCampsGetStonesOfTheAreasTierAndATestSpawnNone()
        {
            _host.Run("!biome Swamp 1000 0 200", "!location Crypt2 1000 0", "!location Greydwarf_camp1 1000 100", "!location Greydwarf_camp1 1000 -100 test");
            var dungeon = StonesAround(1020, 0);
            Assert.Single(dungeon);
            Assert.InRange(dungeon[0].tier, 1, 3);
            Assert.Equal(0f, dungeon[0].at.y, 2);
            Resources.FindObjectsOfTypeAll<DungeonGenerator>().Single(d => d.transform.position.x == 1000f).Save();
            Assert.Single(StonesAround(1020, 0));
            var camp = StonesAround(1000, 100).Where(s => Mathf.Abs(s.at.z - 100f) < 20f).ToArray();
            Assert.Single(camp);
            Assert.Equal(5f, Vector3.Distance(new Vector3(camp[0].at.x, 0f, camp[0].at.z), new Vector3(1000f, 0f, 100f)), 2);
            _host.Run("!wait 1");
            Assert.Equal(-0.05f, StonesAround(1000, 100).Single(s => Mathf.Abs(s.at.z - 100f) < 20f).at.y, 2);
            Assert.DoesNotContain(StonesAround(1000, -100), s => Mathf.Abs(s.at.z + 100f) < 20f);
        }

        [Fact]
        public void ReadingAStoneTeachesItsRuneAndAKnownOnesSecondUseBreaksIt()
        {
            _host.Run("runic_revoke me all", "!location Crypt2 2000 0");
            var stone = StonesAround(2020, 0).Single();
            Assert.Contains("[center] You are too far from the stone", _host.Run(Line("!goto {0} 30", stone.at.x), "!interact Runic_RuneStone"));
            string read = _host.Run(Line("!goto {0} 3", stone.at.x), "!interact Runic_RuneStone");
            Assert.Contains("[center] You learned the rune: " + RuneCatalog.Get(stone.rune).Label, read);
            Assert.Contains("learned 1 [" + stone.rune + "]", _host.Run("runic_who Ymir"));
            Assert.Empty(StonesAround(2020, 0));

            _host.Run("!location Crypt2 2200 0");
            stone = StonesAround(2220, 0).Single();
            _host.Run("runic_grant me " + stone.rune, Line("!goto {0} 3", stone.at.x));
            Assert.Contains("[center] You already know this rune: " + RuneCatalog.Get(stone.rune).Label, _host.Run("!interact Runic_RuneStone", "!wait 6"));
            Assert.Contains("[center] You already know this rune", _host.Run("!interact Runic_RuneStone"));
            Assert.Contains("[center] The stone breaks into Rune Shards", _host.Run("!interact Runic_RuneStone"));
            Assert.Empty(StonesAround(2220, 0));
        }
    }
}
