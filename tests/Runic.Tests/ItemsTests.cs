using System.Linq;
using System.Text.RegularExpressions;
using CalneVio.Core;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class ItemsTests
    {
        private readonly HostFixture _host;
        public ItemsTests(HostFixture host) { _host = host; }

        private void Clear()
        {
            _host.World.Player.GetInventory().GetAllItems().ToList().ForEach(i => _host.World.Player.UnequipItem(i));
            _host.World.Player.GetInventory().GetAllItems().Clear();
        }

        [Fact]
        public void TheItemStagesCloneEveryItemAndPutTheStationInTheHammer()
        {
            string items = _host.Run("!items Runic_");
            Assert.Contains("[item] Runic_Spellbook \"Runic Spellbook\" Trinket", items);
            foreach (RuneDef r in RuneCatalog.All) Assert.Contains("[item] Runic_Tablet_" + r.Id + " \"Rune Tablet: ", items);
            Assert.Contains("[item] Runic_Shard_T8 \"Deep North Rune Shard\" Material", items);
            Assert.Contains("[item] Runic_Shard_Wastes \"Wastes Rune Shard\" Material", items);
            Assert.Equal(36, Regex.Matches(items, @"\[item\] Runic_Armor_(Mage|SpellSword|Paladin)_T[1-4]_(Helmet|Chest|Legs) ").Count);
            Assert.Contains("[item] Runic_Armor_Paladin_T2_Chest \"Frostrune Paladin Breastplate\" Chest armour 12 set Runic_Paladin", items);
            string pieces = _host.Run("!pieces");
            Assert.Contains("[piece] Runic_Station \"Runic Station\" at Workbench: Wood 20, Stone 10, HardAntler 2", pieces);
            Assert.Contains("[piece] Runic_Station_Ext8 \"Northern Rune Loom\" at Runic Station: Gold 6, MooseHide 4, SealHide 6", pieces);

            Clear();
            _host.Run("!give Runic_Spellbook", "!equip Runic_Spellbook");
            Assert.Equal("Runic_Spellbook", _host.World.Player.m_trinketItem.m_dropPrefab.name);
        }
    }
}
