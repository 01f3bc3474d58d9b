/*
 * Checks what the Runic items feature registers and how those items behave in the shared host. It
 * covers the cloned items and pieces as !items and !pieces list them, crafting at a placed
 * station, a class set's effect, rune tablets, live setting changes, and the looks built without
 * the asset bundle. Tests that depend on the inventory call Clear instead of restarting the host.
 * Tests that change a setting restore it, so later tests see the usual values.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CalneVio;
using CalneVio.Core;
using CalneVio.Features.Items;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class ItemsTests
    {
        private readonly HostFixture _host;
        public ItemsTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Unequips each item before emptying the list, so no equip slot keeps an item that is no
        /// longer in the inventory. ToList walks a copy and not the live list.
        /// </summary>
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
            // Every rune in the catalogue must have its own tablet item.
            foreach (RuneDef r in RuneCatalog.All) Assert.Contains("[item] Runic_Tablet_" + r.Id + " \"Rune Tablet: ", items);
            Assert.Contains("[item] Runic_Shard_T8 \"Deep North Rune Shard\" Material", items);
            Assert.Contains("[item] Runic_Shard_Wastes \"Wastes Rune Shard\" Material", items);
            // Three classes times four tiers times three pieces gives 36 armour items.
            Assert.Equal(36, Regex.Matches(items, @"\[item\] Runic_Armor_(Mage|SpellSword|Paladin)_T[1-4]_(Helmet|Chest|Legs) ").Count);
            // ObjectDB looks status effects up by the stable hash of their name.
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("Runic_SE_Set_SpellSword".GetStableHashCode()));
            Assert.NotNull(ZNetScene.instance.GetPrefab("Runic_Tablet_Othala"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("Runic_Shard_Wastes"));
            Assert.Contains("[item] Runic_Armor_Paladin_T2_Chest \"Frostrune Paladin Breastplate\" Chest armour 12 set Runic_Paladin", items);
            string pieces = _host.Run("!pieces");
            Assert.Contains("[piece] Runic_Station \"Runic Station\" at Workbench: Wood 20, Stone 10, HardAntler 2", pieces);
            Assert.Contains("[piece] Runic_Station_Ext8 \"Northern Rune Loom\" at Runic Station: Gold 6, MooseHide 4, SealHide 6", pieces);

            Clear();
            _host.Run("!give Runic_Spellbook", "!equip Runic_Spellbook");
            // Equipping the book puts it in the player's trinket slot.
            Assert.Equal("Runic_Spellbook", _host.World.Player.m_trinketItem.m_dropPrefab.name);
        }

        [Fact]
        public void ASpellbookIsCraftedAtAPlacedStationFromItsMaterialsOnly()
        {
            Clear();
            _host.Run("!goto 200 200", "!give Wood 30", "!give Stone 10", "!give HardAntler 3");
            // With no workbench near (200, 202) the station cannot be placed. The workbench at
            // (203, 200) then allows it.
            Assert.Contains("[center] Requires Workbench in range", _host.Run("!place Runic_Station 200 202"));
            _host.Run("!place piece_workbench 203 200", "!place Runic_Station 200 202");
            // Crafting is refused until the book's materials are in hand.
            Assert.Contains("[center] Missing requirements", _host.Run("!craft Runic_Spellbook"));
            string crafted = _host.Run("!give DeerHide 4", "!give LeatherScraps 6", "!give Resin 5", "!craft Runic_Spellbook");
            Assert.Contains("[host] at Runic Station level 1", crafted);
            Assert.Contains("[topleft] Crafted Runic Spellbook", crafted);
            Assert.Equal(new[] { "Runic_Spellbook" }, _host.World.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name));
            // Ext2 placed next to the station raises the level the crafting reports from 1 to 2.
            _host.Run("!give FineWood 10", "!give Bronze 3", "!give GreydwarfEye 10", "!place Runic_Station_Ext2 201 203");
            Assert.Contains("[host] at Runic Station level 2", _host.Run("!craft Runic_Spellbook"));
        }

        [Fact]
        public void AFullClassSetAppliesItsSetEffectAndClassBonuses()
        {
            Clear();
            Player p = _host.World.Player;
            // The Mage pieces are of mixed tiers (T1, T3, T1), so a set does not need matching
            // tiers.
            foreach (string piece in new[] { "Mage_T1_Helmet", "Mage_T3_Chest", "Mage_T1_Legs", "Paladin_T1_Legs" }) _host.Run("!give Runic_Armor_" + piece);
            string worn = _host.Run("!equip Runic_Armor_Mage_T1_Helmet", "!equip Runic_Armor_Mage_T3_Chest", "!equip Runic_Armor_Mage_T1_Legs");
            Assert.Contains("[status] Ymir +Mage", worn);
            // The full set lowers cooldowns to 0.8. Swapping in Paladin legs breaks the set and
            // the multiplier goes back to 1.
            Assert.Equal(0.8f, ClassBonuses.CooldownMultiplier(p));
            Assert.Contains("[status] Ymir -Mage", _host.Run("!equip Runic_Armor_Paladin_T1_Legs"));
            Assert.Equal(1f, ClassBonuses.CooldownMultiplier(p));
        }

        [Fact]
        public void UsingATabletLearnsItsRuneThenBreaksIntoShardsAndIsRateLimited()
        {
            Clear();
            // The 61-second wait lets a full minute pass, so earlier tablet uses do not count
            // toward the per-minute limit. Of the 4 tablets, the first teaches the rune, the
            // second breaks into shards and the third is refused, which leaves 2.
            _host.Run("runic_revoke me Berkano", "!wait 61", "!give Runic_Tablet_Berkano 4");
            Assert.Contains("[center] You learned Berkano", _host.Run("!use Runic_Tablet_Berkano", "!tick 5"));
            Assert.Matches(@"learned \d+ \[.*Berkano", _host.Run("runic_who"));
            Assert.Contains("[center] You already know Berkano. The tablet breaks into 2 Black Forest Rune Shard.", _host.Run("!use Runic_Tablet_Berkano", "!tick 5"));
            Assert.Contains("[inv] Runic_Shard_T2 \"Black Forest Rune Shard\" x2", _host.Run("!inv"));
            int limit = RunicConfig.TabletLearnsPerMinute.Value;
            // A limit of 2 is already reached by the two uses above, so the third use is refused
            // and its tablet is kept.
            RunicConfig.TabletLearnsPerMinute.Value = 2;
            Assert.Contains("[center] Too many at once. Wait a moment", _host.Run("!use Runic_Tablet_Berkano", "!tick 5"));
            RunicConfig.TabletLearnsPerMinute.Value = limit;
            Assert.Contains("[inv] Runic_Tablet_Berkano \"Rune Tablet: Berkano\" x2", _host.Run("!inv"));
        }

        [Fact]
        public void AnItemsSettingChangeReappliesArmourAndRecipes()
        {
            Assert.Contains("Helmet armour 6 set Runic_Mage | Runic Station lv1: DeerHide 10, Runic_Shard_T2 3", _host.Run("!items Runic_Armor_Mage_T1_Helmet"));
            ItemsConfig.ArmorMultiplierMage.Value = 2f;
            ItemsConfig.ArmorShardsPerPiece.Value = 5;
            // The output is captured and both settings are restored before the assertion, so a
            // failing check does not leave the doubled values behind. Armour 6 times 2 gives 12,
            // and the shard count follows the new 5.
            string changed = _host.Run("!items Runic_Armor_Mage_T1_Helmet");
            ItemsConfig.ArmorMultiplierMage.Value = 1f;
            ItemsConfig.ArmorShardsPerPiece.Value = 3;
            Assert.Contains("Helmet armour 12 set Runic_Mage | Runic Station lv1: DeerHide 10, Runic_Shard_T2 5", changed);
        }

        [Fact]
        public void TheLooksRunFromTheShippedDataAndKeepTheDonorLookWithoutTheBundle()
        {
            Assert.DoesNotContain("Feature Lost", _host.Output);
            Assert.DoesNotContain("[Error", _host.Output);
            // No error lines in the host's output and a ready ArmorSpec show that the shipped data
            // loaded.
            Assert.True(ArmorSpec.Ready);
            // Without the mask art the worn base layer is the donor's (120,110,100) times the class tint.
            var worn = (UnityEngine.Texture2D)PrefabCloner.Get("Runic_Armor_Paladin_T4_Chest").GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial.GetTexture("_ChestTex");
            var tint = ArmorSets.TintFor(RunicClass.Paladin);
            Assert.Equal(8, worn.width);
            // Each channel is the donor value times the tint, plus 0.5 so that the byte cast
            // rounds. For example, a red tint of 0.5 gives 120 × 0.5 + 0.5 = 60.5, which becomes
            // 60.
            Assert.Equal(new UnityEngine.Color32((byte)(120 * tint.r + 0.5f), (byte)(110 * tint.g + 0.5f), (byte)(100 * tint.b + 0.5f), 255), worn.GetPixels32()[0]);
            Assert.NotNull(ArmorLook.IconFor("Runic_Armor_Mage_T1_Helmet"));
            Assert.Equal("Runic_Icon_tablet_Fehu.png", PrefabCloner.Get("Runic_Tablet_Fehu").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
            Assert.Contains("'Runic_Station' keeps the vanilla donor look: the bundle 'Runic.Bundles.runic_assets' is not available.", _host.Output);
            // With no bundle, the station clone gets no visual child and keeps the donor's look.
            Assert.Null(PrefabCloner.Get("Runic_Station").transform.Find(StationLook.VisualChild));
        }
    }
}
