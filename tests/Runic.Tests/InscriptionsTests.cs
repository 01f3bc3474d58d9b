/*
 * Drives the Runic station's inscription flow through the shared host's text commands and checks
 * what it prints. AtStation restarts the host and builds a player who knows Tiwaz and Berkano
 * beside a workbench and a level-1 station. Inscribe then pays the tier-1 cost and clicks through
 * item, rune, Inscribe and the permanent confirmation. The tests read back the GUI, inventory,
 * tooltips, gear and HUD lines to check the cost, the tier gate, the server's distance check,
 * charge counting, looks and upgrades. A test that changes a feature setting sets it back before
 * it ends, because every class in the collection works on the same host.
 */
using CalneVio;
using CalneVio.Features.Inscriptions;
using Xunit;

namespace Runic.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "host" collection one after another and gives them the same
    /// HostFixture instance.
    /// </summary>
    [Collection("host")]
    public sealed class InscriptionsTests
    {
        private readonly HostFixture _host;
        public InscriptionsTests(HostFixture host) { _host = host; }

        // A fresh player beside a workbench and a Runic station built at (x, -100), a bronze sword equipped and a wood
        // shield carried, knowing Tiwaz and Berkano.
        private void AtStation(int x, params string[] more)
        {
            _host.Restart();
            // The workbench goes down before the station because the station needs a workbench in
            // range. Wood 30, Stone 10 and HardAntler 2 cover the station's Wood 20, Stone 10 and
            // HardAntler 2 listed in ItemsTests.
            _host.Run("runic_revoke me all", "runic_grant me Tiwaz", "runic_grant me Berkano", $"!goto {x} -100", "!give Wood 30", "!give Stone 10",
                "!give HardAntler 2", $"!place piece_workbench {x + 3} -100", $"!place Runic_Station {x} -98", "!give SwordBronze", "!give ShieldWood",
                "!equip SwordBronze");
            // The extra commands run after the standard setup, so they can use the station and
            // gear it built.
            _host.Run(more);
        }

        // The tier-1 cost in hand, the station opened, the item and rune chosen and confirmed.
        private string Inscribe(string item, string rune) =>
            _host.Run("!give Runic_Shard_T1 3", "!give Resin 3", "!interact Runic_Station", "!click " + item, "!click " + rune, "!click Inscribe",
                "!click Inscribe permanently", "!tick 5");

        [Fact]
        public void TheStationsPanelShowsItsLevelTheItemsTheFittingRunesAndTheMarkedCost()
        {
            // Only the shards are given and no resin, so the cost list ticks the shards, crosses
            // the resin and leaves Inscribe off.
            AtStation(-100, "!give Runic_Shard_T1 3", "!interact Runic_Station");
            string gui = _host.Run("!gui");
            Assert.Contains("Runic Station · station is level 1", gui);
            // The equipped sword is listed first with "equipped" in its label, and the shield's
            // button must come straight after it.
            Assert.Contains("[gui] button \"Bronze sword  ★1 · equipped\"\n[gui] button \"Wood shield  ★1\"", gui);
            // Berkano is a tier-2 rune, so it is listed but marked as needing level 2 while the
            // station is level 1.
            Assert.Contains("T2 · Needs station level 2\"", gui);
            gui = _host.Run("!click Bronze sword", "!click Tiwaz", "!gui");
            // The Burst line appears only once both an item and a rune are chosen.
            Assert.Contains("[gui] label \"Burst: ", gui);
            Assert.Contains("[gui] image \"Runic_Tick\"\n[gui] label \"3 × Meadows Rune Shard\"", gui);
            Assert.Contains("[gui] image \"Runic_Cross\"\n[gui] label \"3 × Resin\"", gui);
            Assert.Contains("[gui] button \"Inscribe\" (off)", gui);
        }

        [Fact]
        public void ConfirmingPaysTheCostAndCutsTheRuneIntoTheItem()
        {
            AtStation(-110);
            // Inscribe gives exactly 3 shards and 3 resin, and a cost of 3 of each leaves neither
            // in the inventory.
            Assert.Contains("[center] The rune is cut into Bronze sword", Inscribe("Bronze sword", "Tiwaz"));
            string inv = _host.Run("!inv");
            Assert.DoesNotContain("Runic_Shard_T1", inv);
            Assert.DoesNotContain("Resin", inv);
            Assert.Contains("Inscribed: Tiwaz", _host.Run("!tooltip SwordBronze"));
        }

        [Fact]
        public void TheButtonStaysOffBelowTheRunesTierAndCancelKeepsTheItemUncut()
        {
            // The tier-2 materials are in hand here, so the button stays off only because the
            // station is level 1.
            AtStation(-120, "!give Runic_Shard_T2 3", "!give GreydwarfEye 3", "!interact Runic_Station", "!click Wood shield", "!click Berkano");
            Assert.Contains("[gui] button \"Inscribe\" (off)", _host.Run("!gui"));
            // Switching to Tiwaz with its tier-1 cost in hand turns the button on, and Cancel
            // backs out of the confirmation step.
            string gui = _host.Run("!give Runic_Shard_T1 3", "!give Resin 3", "!click Tiwaz", "!click Inscribe", "!click Cancel", "!gui");
            // The newline right after the label proves that no " (off)" follows it.
            Assert.Contains("[gui] button \"Inscribe\"\n", gui);
            Assert.DoesNotContain("Inscribed", _host.Run("!tooltip ShieldWood"));
            // The resin is still held, so cancelling took nothing.
            Assert.Contains("Resin", _host.Run("!inv"));
        }

        [Fact]
        public void TheServerRefusesAnInscriptionFarFromTheStationAndNothingIsPaid()
        {
            // The confirmation opens at the station, then the player moves 30 m south from (-130,
            // -100) to (-130, -130) with the panel still open.
            AtStation(-130, "!give Runic_Shard_T1 3", "!give Resin 3", "!interact Runic_Station", "!click Bronze sword", "!click Tiwaz", "!click Inscribe",
                "!goto -130 -130");
            Assert.Contains("[center] You need to stand at a Runic station", _host.Run("!click Inscribe permanently", "!tick 5"));
            Assert.DoesNotContain("Inscribed", _host.Run("!tooltip SwordBronze"));
            // The shards are still held, so the refused request took no payment.
            Assert.Contains("Runic_Shard_T1", _host.Run("!inv"));
        }

        [Fact]
        public void HitsWithAnInscribedSwordChargeItAndTheFifthBursts()
        {
            AtStation(-140);
            Inscribe("Bronze sword", "Tiwaz");
            _host.Run("!close", "!spawn Troll");
            // Four hits leave the charge at 4. The fifth, below, resets it to 0, puts Tyr's Mark
            // on the troll and plays the gear spray.
            Assert.Contains("[gear] Ymir charge 4,", _host.Run("!attack Troll", "!attack Troll", "!attack Troll", "!attack Troll", "!gear"));
            string burst = _host.Run("!attack Troll", "!gear");
            Assert.Contains("[status] Troll +Tyr's Mark", burst);
            Assert.Contains("[gear] Ymir charge 0,", burst);
            Assert.Contains("[gear] Runic_GearSpray", burst);
        }

        [Fact]
        public void AnArrowFromAnInscribedBowChargesIt()
        {
            AtStation(-190, "!give Bow", "!equip Bow");
            Inscribe("Crude bow", "Tiwaz");
            // The troll stands 8 m north of the player at (-190, -92), so the hit comes from an
            // arrow and not from the blade.
            Assert.Contains("[gear] Ymir charge 1,", _host.Run("!close", "!spawn Troll -190 -92", "!attack Troll", "!gear"));
        }

        [Fact]
        public void AHeldBlockAddsOneAParryMoreAndABrokenGuardNothing()
        {
            AtStation(-150);
            Inscribe("Wood shield", "Tiwaz");
            // Setting the parry weight to 2 lets the test tell a parry (+2) from a held block
            // (+1). The sequence is: a parry gives 2, a second 5-damage hit a second later gives
            // 3, and a 40-damage hit that breaks the guard leaves it at 3.
            InscriptionsFeature.ParryChargeHits.Value = 2;
            _host.Run("!close", "!equip ShieldWood", "!spawn Troll", "!block");
            Assert.Contains("parries", _host.Run("!hit me 5 Troll"));
            Assert.Contains("[gear] Ymir charge 2,", _host.Run("!gear"));
            _host.Run("!wait 1", "!hit me 5 Troll");
            Assert.Contains("[gear] Ymir charge 3,", _host.Run("!gear"));
            _host.Run("!hit me 40 Troll");
            Assert.Contains("[gear] Ymir charge 3,", _host.Run("!gear"));
            // Sets the shared setting back to 1 for the tests that follow.
            InscriptionsFeature.ParryChargeHits.Value = 1;
        }

        [Fact]
        public void HitsTakenInInscribedArmourChargeItAndTheFifthBurstsItsRune()
        {
            // Placing Ext2 brings the station to level 2, which the tier-2 Berkano needs. Of the
            // 13 GreydwarfEye, 10 pay for Ext2 as in ItemsTests and 3 pay the T2 cost next to the
            // three T2 shards.
            AtStation(-160, "!give FineWood 10", "!give Bronze 3", "!give GreydwarfEye 13", "!place Runic_Station_Ext2 -159 -97", "!give HelmetBronze",
                "!equip HelmetBronze", "!give Runic_Shard_T2 3", "!interact Runic_Station", "!click HelmetBronze", "!click Berkano", "!click Inscribe",
                "!click Inscribe permanently", "!tick 5", "!close", "!spawn Troll");
            // Four 10-damage hits give armour charge 4. The fifth fires Berkano, which heals the
            // player and empties the charge.
            Assert.Contains("armour charge 4", _host.Run("!hit me 10 Troll", "!hit me 10 Troll", "!hit me 10 Troll", "!hit me 10 Troll", "!gear"));
            string burst = _host.Run("!hit me 10 Troll", "!gear");
            Assert.Contains("[hit] Ymir heals", burst);
            Assert.Contains("armour charge 0", burst);
        }

        [Fact]
        public void TheInscribedSwordShowsItsRuneInHandOnItsTooltipAndOnItsSlot()
        {
            AtStation(-170);
            Inscribe("Bronze sword", "Tiwaz");
            Assert.Contains("[gear] right SwordBronze: RuneGlow, RuneBlade, Runic_RuneBlade playing, trail #", _host.Run("!gear"));
            Assert.Contains("5</color> hits fill the Runic Charge", _host.Run("!tooltip SwordBronze"));
            // Any hotbar digit is accepted, because only the badge colour on the sword's slot
            // matters here.
            Assert.Matches(@"\[slot\] hotbar \d SwordBronze badge #DB4738", _host.Run("!slots"));
        }

        [Fact]
        public void AnUpgradedSwordKeepsItsRune()
        {
            AtStation(-180);
            Inscribe("Bronze sword", "Tiwaz");
            // The extension is placed beside the workbench that AtStation built at x + 3 = -177.
            string up = _host.Run("!close", "!give Wood 5", "!place piece_workbench_ext1 -176 -101", "!interact piece_workbench", "!upgrade SwordBronze", "!tooltip SwordBronze");
            Assert.Contains("[topleft] Upgraded Bronze sword to quality 2", up);
            Assert.Contains("Quality: 2", up);
            Assert.Contains("Inscribed: Tiwaz", up);
        }
    }
}
