/*
 * Exercises Runic's links to add-ons loaded in the same host: Ninefall's realm tiers and boss
 * tablets, loot in HearthShare's per-player chest share, and the Wastes runes, land tier and
 * shards. Each test turns a link off, either with its setting (NinefallLink) or by taking the
 * add-on out of BepInEx's Chainloader.PluginInfos, and then checks the fallback. Drop chances are
 * raised to 1 so the random drops always happen, and finally blocks put them back.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CalneVio.Core;
using CalneVio.Features.World;
using UnityEngine;
using Xunit;

namespace Runic.Tests
{
    // The host loads Ninefall, HearthShare and the Wastes before Runic; "without" is the link switched off, or the
    // add-on taken out of the loader's table.
    [Collection("host")]
    public sealed class PartnerTests
    {
        private readonly HostFixture _host;
        public PartnerTests(HostFixture host) { _host = host; }

        private Player Me => _host.World.Player;

        [Fact]
        public void NinefallRealmsSetTheTierAndItsBossesDropTheirTiersTabletsWhileTheLinkIsOn()
        {
            float one = WorldConfig.ShardChanceOneStar.Value;
            // A one-star chance of 1 makes the shard drop certain.
            WorldConfig.ShardChanceOneStar.Value = 1f;
            try
            {
                // The template spawns a boar 3 m north and raises it to level 2 (one star), spawns
                // Surtr 3 m south, kills both and lists nearby objects. The '|' split turns it
                // into separate commands.
                const string KillBoth = "!spawn Boar {0} 3|!level Boar 2|!kill Boar|!spawn Surtr {0} -3|!kill Surtr|!objects 6";
                string seen = _host.Run(("!realm Jotunheim 9000 0 100|!goto 9000 0|" + string.Format(KillBoth, 9000)).Split('|'));
                // With the link on, the realm sets the boar's shard to T5 and Surtr drops its
                // tier's tablet.
                Assert.Contains("[object] Runic_Shard_T5 x1", seen);
                Assert.Contains("[object] Runic_Tablet_RallyingLight x1", seen);
                WorldConfig.NinefallLink.Value = false;
                seen = _host.Run(("!goto 9050 0|" + string.Format(KillBoth, 9050)).Split('|'));
                // With the link off, the same kills give the T1 shard and no tablet.
                Assert.Contains("[object] Runic_Shard_T1 x1", seen);
                Assert.DoesNotContain("Runic_Tablet", seen);
            }
            finally { WorldConfig.ShardChanceOneStar.Value = one; WorldConfig.NinefallLink.Value = true; }
        }

        [Fact]
        public void HearthSharesPersonalShareGetsRunicLootExceptFromAPlayerBuiltChest()
        {
            float tablets = WorldConfig.ChestTabletChance.Value, shards = WorldConfig.ChestShardChance.Value;
            WorldConfig.ChestTabletChance.Value = WorldConfig.ChestShardChance.Value = 1f;
            try
            {
                _host.Run("!biome Mountain 9500 0 100");
                // The first flag marks the chest as player-built, as the second chest at z 43
                // shows with true.
                _host.World.PlaceChest("TreasureChest_meadows", new Vector3(9500f, 0f, 3f), false, false);
                // The Mountain biome gives T4 shards in the player's share.
                Assert.Matches(@"\[container\] Treasure chest \(Ymir's share\): .*Runic_Tablet_\w+ x1, Runic_Shard_T4 x\d\n",
                    _host.Run("!goto 9500 0", "!interact TreasureChest"));
                _host.World.PlaceChest("TreasureChest_meadows", new Vector3(9500f, 0f, 43f), true, false);
                string built = _host.Run("!goto 9500 40", "!interact TreasureChest");
                // The player-built chest still has a share, but nothing in it is from Runic.
                Assert.Matches(@"\[container\] Treasure chest \(Ymir's share\): \w+ x\d", built);
                Assert.DoesNotContain("Runic_", built);
            }
            finally { WorldConfig.ChestTabletChance.Value = tablets; WorldConfig.ChestShardChance.Value = shards; }
        }

        [Fact]
        public void WastesRunesAreLearnedAndCastAndItsLandIsTierSevenWithItsShardOnlyWithTheAddOn()
        {
            float one = WorldConfig.ShardChanceOneStar.Value;
            WorldConfig.ShardChanceOneStar.Value = 1f;
            CastingTests.Ready(_host, true, 70);
            try
            {
                // The 61-second wait clears the per-minute tablet limit left by earlier tests.
                Assert.Contains("[center] You learned Ingwaz+Dagaz: Sunforge Brand",
                    _host.Run("!wait 61", "!give Runic_Tablet_SunforgeBrand", "!use Runic_Tablet_SunforgeBrand", "!tick 5"));
                _host.Run("!realm Wastes 9800 0 100", "!goto 9800 0", "!spawn Troll 9800 1.5", "!aim Troll");
                Assert.True(RunicCasting.TryCastRune(Me, "SunforgeBrand"));
                Assert.Contains("[hit] Troll takes", _host.Run("!wait 2.5"));
                // In the Wastes a one-star boar drops the Wastes shard instead of a numbered one.
                Assert.Contains("[object] Runic_Shard_Wastes x1", _host.Run("!spawn Boar 9800 -3", "!level Boar 2", "!kill Boar", "!objects 5"));
                string boss = _host.Run("!spawn Wastes_colossus 9800 -10", "!kill Wastes_colossus", "!goto 9800 -10", "!objects 3");
                Assert.Contains("[object] Runic_Tablet_Sirocco x1", boss);
                Assert.DoesNotContain("Runic_Tablet_Fehu", boss);

                // The entry is kept so the finally block can put it back. Without it, Runic treats
                // the add-on as absent.
                PluginInfo wastes = Chainloader.PluginInfos[WastesCompat.PluginGuid];
                Chainloader.PluginInfos.Remove(WastesCompat.PluginGuid);
                try
                {
                    // Resetting cooldowns first means a failed cast comes from the missing add-on
                    // and not from the earlier cast.
                    _host.Run("runic_cdreset", "!goto 9850 0", "!spawn Troll 9850 1.5", "!aim Troll");
                    Assert.False(RunicCasting.TryCastRune(Me, "SunforgeBrand"));
                    Assert.Contains("[object] Runic_Shard_T1 x1", _host.Run("!spawn Boar 9850 -3", "!level Boar 2", "!kill Boar", "!objects 5"));
                }
                finally { Chainloader.PluginInfos[WastesCompat.PluginGuid] = wastes; }
            }
            finally { WorldConfig.ShardChanceOneStar.Value = one; }
        }

        [Fact]
        public void OasisBloomCoolsThePlayerInTheWastesAndLeavesHeatResistanceAsItEnds()
        {
            CastingTests.Ready(_host, true, 70, "OasisBloom");
            _host.Run("runic_setskill me FreyrsAett 70", "!realm Wastes 9700 0 100", "!goto 9700 0", "!heat 0.8", "!press LeftAlt+Alpha1");
            // Heat starts at 0.8 and falls to 0.50 two seconds after the cast, then to 0.00 twelve
            // seconds later, when Heat Resistance remains with about 170 seconds left.
            Assert.Contains("[heat] Ymir 0.50", _host.Run("!wait 2", "!heat"));
            string ended = _host.Run("!wait 12", "!heat", "!status me");
            Assert.Contains("[heat] Ymir 0.00", ended);
            // Newlines become spaces so that .* can span the status lines.
            Assert.Matches(@"\[status\] Ymir \+Heat Resistance.*Heat Resistance 17\d\.\ds", ended.Replace("\n", " "));

            // Outside the Wastes the spell still applies Oasis, but the heat stays at 0.80.
            _host.Run("runic_cdreset", "!goto 9600 -150", "!heat 0.8", "!press LeftAlt+Alpha1");
            string outside = _host.Run("!wait 2", "!heat");
            Assert.Contains("[status] Ymir +Oasis", outside);
            Assert.Contains("[heat] Ymir 0.80", outside);
        }

        [Theory]
        [InlineData(0.5f, @"\[hit\] Troll takes 229\.5 from Ymir")]
        [InlineData(0f, @"\[hit\] Troll takes 153 from Ymir")]
        public void SunforgeBrandBurnsHarderByDayInTheWastes(float timeOfDay, string expected)
        {
            CastingTests.Ready(_host, true, 70, "SunforgeBrand");
            // The invariant culture writes the time as "0.5" and never as "0,5".
            _host.Run("!realm Wastes 9900 0 100", "!goto 9900 0", "!time " + timeOfDay.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "!spawn Troll 9900 1.5", "!aim Troll");
            Assert.Matches(new Regex(expected), _host.Run("!press LeftAlt+Alpha1", "!wait 2.5"));
        }
    }
}
