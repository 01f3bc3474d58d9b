/*
 * Checks the world side of Runic: the cloned rune stone, the stones placed at new dungeons and
 * camps, reading stones, and runic loot from chests, bosses and starred creatures. StonesAround
 * moves the player to a point and parses the listed stones into their position, rune id and tier,
 * and the tests reason over those tuples. Tests that raise drop chances or turn on per-player boss
 * drops restore them in finally blocks for the shared host.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CalneVio.Core;
using CalneVio.Features.World;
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

        /// <summary>
        /// Both helpers use the invariant culture, so positions always parse and print with '.' as
        /// the decimal mark.
        /// </summary>
        private static float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string Line(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        [Fact]
        public void TheRuneStoneIsClonedFromTheDonorStoneAndRegistered()
        {
            GameObject stone = ZNetScene.instance.GetPrefab(RunicIds.RuneStone);
            Assert.NotNull(stone.GetComponent<CalneVio.Features.World.RuneStoneObject>());
            Assert.Null(stone.GetComponentInChildren<BossStone>(true));
            // The stone's scale is checked to three decimals.
            Assert.Equal(0.8f, stone.transform.localScale.x, 3);
        }

        [Fact]
        public void NewDungeonsAndCampsGetStonesOfTheAreasTierAndATestSpawnNone()
        {
            // The locations marked test at z -100 and z -200 must get no stone, unlike the crypt
            // and camp above them.
            _host.Run("!biome Swamp 1000 0 200", "!location Crypt2 1000 0", "!location Greydwarf_camp1 1000 100", "!location Greydwarf_camp1 1000 -100 test",
                "!location Crypt2 1000 -200 test");
            var dungeon = StonesAround(1020, 0);
            Assert.Single(dungeon);
            Assert.InRange(dungeon[0].tier, 1, 3);
            Assert.Equal(0f, dungeon[0].at.y, 2);
            // Saving the dungeon must not add a second stone.
            Resources.FindObjectsOfTypeAll<DungeonGenerator>().Single(d => d.transform.position == new Vector3(1000f, 0f, 0f)).Save();
            Assert.Single(StonesAround(1020, 0));
            // Only stones within 20 m of the camp's z are kept, so other stones in view do not
            // count.
            var camp = StonesAround(1000, 100).Where(s => Mathf.Abs(s.at.z - 100f) < 20f).ToArray();
            Assert.Single(camp);
            // The camp's stone stands 5 m from the camp centre, measured on the ground plane.
            Assert.Equal(5f, Vector3.Distance(new Vector3(camp[0].at.x, 0f, camp[0].at.z), new Vector3(1000f, 0f, 100f)), 1);
            _host.Run("!wait 1");
            // A second later the stone rests at y -0.05.
            Assert.Equal(-0.05f, StonesAround(1000, 100).Single(s => Mathf.Abs(s.at.z - 100f) < 20f).at.y, 2);
            Assert.DoesNotContain(StonesAround(1000, -100), s => Mathf.Abs(s.at.z + 100f) < 20f);
            Assert.Empty(StonesAround(1020, -200));
        }

        [Fact]
        public void ReadingAStoneTeachesItsRuneAndAKnownOnesSecondUseBreaksIt()
        {
            _host.Run("runic_revoke me all", "!location Crypt2 2000 0");
            var stone = StonesAround(2020, 0).Single();
            // The player stands 30 m from the stone and is refused, then at 3 m learns its rune.
            Assert.Contains("[center] You are too far from the stone", _host.Run(Line("!goto {0} 30", stone.at.x), "!interact Runic_RuneStone"));
            string read = _host.Run(Line("!goto {0} 3", stone.at.x), "!interact Runic_RuneStone");
            Assert.Contains("[center] You learned the rune: " + RuneCatalog.Get(stone.rune).Label, read);
            Assert.Contains("learned 1 [" + stone.rune + "]", _host.Run("runic_who Ymir"));
            // A stone whose rune was learned is gone afterwards.
            Assert.Empty(StonesAround(2020, 0));

            _host.Run("!location Crypt2 2200 0");
            stone = StonesAround(2220, 0).Single();
            _host.Run("runic_grant me " + stone.rune, Line("!goto {0} 3", stone.at.x));
            // Once the rune is known, two reads only repeat the message, and the third breaks the
            // stone into two of its tier's shards.
            Assert.Contains("[center] You already know this rune: " + RuneCatalog.Get(stone.rune).Label, _host.Run("!interact Runic_RuneStone", "!wait 6"));
            Assert.Contains("[center] You already know this rune", _host.Run("!interact Runic_RuneStone"));
            Assert.Contains("[center] The stone breaks into Rune Shards", _host.Run("!interact Runic_RuneStone"));
            Assert.Empty(StonesAround(2220, 0));
            Assert.Contains("[object] " + RunicIds.ShardFor(RuneCatalog.Get(stone.rune)) + " x2 at", _host.Run(Line("!goto {0} 0", stone.at.x), "!tick", "!objects 2"));
        }

        [Fact]
        public void ChestRollsGetTabletsAndShardsOldChestsOneTopUpAndPlayerBuiltChestsNothing()
        {
            float tablets = WorldConfig.ChestTabletChance.Value, shards = WorldConfig.ChestShardChance.Value;
            WorldConfig.ChestTabletChance.Value = WorldConfig.ChestShardChance.Value = 1f;
            try
            {
                _host.Run("!biome Mountain 4000 0 300", "!goto 4000 0");
                Container chest = _host.World.PlaceChest("TreasureChest_meadows", new Vector3(4000f, 0f, 5f), false, false);
                var roll = chest.m_defaultItems.GetDropListItems().Select(i => i.m_dropPrefab.name).ToList();
                // Substring(13) strips the 13 characters of "Runic_Tablet_" to get the rune id. In
                // the Mountain, tablets must be of tier 4 or lower.
                Assert.Contains(roll, n => n.StartsWith("Runic_Tablet_") && RuneCatalog.Get(n.Substring(13)).Tier <= 4);
                Assert.Contains("Runic_Shard_T4", roll);
                Assert.Matches(@"\[container\] Treasure chest: .*Runic_Tablet_\w+ x1, Runic_Shard_T4 x[12]\n", _host.Run("!wait 2", "!interact TreasureChest"));

                _host.World.PlaceChest("TreasureChest_meadows", new Vector3(4000f, 0f, -40f), false, true);
                string opened = _host.Run("!goto 4000 -38", "!wait 2", "!interact TreasureChest");
                // With the second flag set, the chest holds only one runic top-up, and reading it
                // again after 3 seconds shows the same contents.
                Assert.Matches(@"\[container\] Treasure chest: Runic_Tablet_\w+ x1, Runic_Shard_T4 x[12]\n", opened);
                Assert.Equal(opened, _host.Run("!wait 3", "!interact TreasureChest"));

                Container built = _host.World.PlaceChest("TreasureChest_meadows", new Vector3(4000f, 0f, 40f), true, false);
                Assert.DoesNotContain(built.m_defaultItems.GetDropListItems(), i => i.m_dropPrefab.name.StartsWith("Runic_"));
                Assert.DoesNotContain("Runic_", _host.Run("!goto 4000 38", "!wait 2", "!interact TreasureChest"));
            }
            finally { WorldConfig.ChestTabletChance.Value = tablets; WorldConfig.ChestShardChance.Value = shards; }
        }

        [Fact]
        public void AKilledBossDropsItsTiersTabletsOneSetPerNearbyPlayerWhenAsked()
        {
            string killed = _host.Run("!goto 5000 0", "!spawn Eikthyr 5000 4", "!kill Eikthyr", "!objects 8");
            foreach (RuneDef rune in RuneCatalog.All.Where(r => r.Tier == 1 && !r.WastesOnly))
                Assert.Single(Regex.Matches(killed, "\\[object\\] Runic_Tablet_" + rune.Id + " x1"));
            Assert.DoesNotContain("Runic_Tablet_Kenaz", killed);

            WorldConfig.BossOnePerPlayer.Value = true;
            try
            {
                // With a second player joined and the per-player option on, each tier-2 tablet
                // drops twice.
                killed = _host.Run("!goto 5100 0", "!join Hild", "!spawn gd_king 5100 4", "!kill gd_king", "!objects 8");
                foreach (RuneDef rune in RuneCatalog.All.Where(r => r.Tier == 2 && !r.WastesOnly))
                    Assert.Equal(2, Regex.Matches(killed, "\\[object\\] Runic_Tablet_" + rune.Id + " x1").Count);
            }
            finally { WorldConfig.BossOnePerPlayer.Value = false; }
        }

        [Fact]
        public void StarredWildCreaturesMayDropAShardOfTheAreasTier()
        {
            float one = WorldConfig.ShardChanceOneStar.Value;
            WorldConfig.ShardChanceOneStar.Value = 1f;
            try
            {
                string seen = _host.Run("!biome Plains 6000 0 100", "!goto 6000 0", "!spawn Boar 6000 3", "!level Boar 2", "!kill Boar", "!objects 6");
                // A one-star boar in the Plains drops a T5 shard, and an unstarred boar drops
                // none.
                Assert.Contains("[object] Runic_Shard_T5 x1", seen);
                Assert.DoesNotContain("Runic_Shard", _host.Run("!goto 6050 0", "!spawn Boar 6050 3", "!kill Boar", "!objects 6"));
            }
            finally { WorldConfig.ShardChanceOneStar.Value = one; }
        }
    }
}
