/*
 * Checks the spell bar HUD, an inscribed weapon's charge pips, dragging the bar, and the spellbook
 * window, by reading the host's !hud and !gui text. Fresh restarts the host with a player who
 * knows Tiwaz and Laguz, has no cooldowns and aims at a Greyling, and each test uses its own x. A
 * bar moved by dragging is put back in the same test, so the next test sees the default place.
 */
using CalneVio.Core;
using CalneVio.Features.UI;
using UnityEngine;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class UiTests
    {
        private readonly HostFixture _host;
        public UiTests(HostFixture host) { _host = host; }

        // A fresh player at (x, 300) knowing Tiwaz and Laguz, no cooldowns, a Greyling 3 m north, aimed at.
        private void Fresh(int x, params string[] more)
        {
            _host.Restart();
            _host.Run("runic_revoke me all", "runic_grant me Tiwaz", "runic_grant me Laguz", "runic_resetcd me", $"!goto {x} 300",
                $"!spawn Greyling {x} 303", $"!aim {x} 303");
            _host.Run(more);
        }

        [Fact]
        public void TheBarShowsTheSlotsAndTheCooldownOfACastAndHidesWithNoBookOrTheMapOpen()
        {
            Fresh(300);
            // With no spellbook equipped the bar is hidden.
            Assert.Contains("[hud] spell bar hidden", _host.Run("!hud"));
            string hud = _host.Run("!give Runic_Spellbook", "!equip Runic_Spellbook", "runic_slot 1 Tiwaz", "!hud");
            // The bar's default place is (0, 244). Slot 1 holds Tiwaz and slot 2 is empty.
            Assert.Contains("[hud] spell bar at (0, 244) scale 1\n[hud] slot 1 Alt+1: Tiwaz (glyph Tiwaz #DB4738)\n[hud] slot 2 Alt+2: empty", hud);
            hud = _host.Run("!press LeftAlt+Alpha1", "!wait 1", "!hud");
            Assert.Contains("[hud] slot 1 Alt+1: Tiwaz (glyph Tiwaz #DB4738), cooldown 0.90 \"10\"", hud);
            // Opening the map with M hides the bar, and a second M brings it back.
            Assert.Contains("[hud] spell bar hidden", _host.Run("!press M", "!hud"));
            Assert.Contains("[hud] slot 1", _host.Run("!press M", "!hud"));
        }

        [Fact]
        public void AnInscribedSwordWithoutABookShowsOnlyItsChargePips()
        {
            Fresh(340, "!give Wood 30", "!give Stone 10", "!give HardAntler 2", "!place piece_workbench 343 300", "!place Runic_Station 340 298",
                "!give SwordBronze", "!equip SwordBronze", "!give Runic_Shard_T1 3", "!give Resin 3", "!interact Runic_Station", "!click Bronze sword",
                "!click Tyr's Mark", "!click Inscribe", "!click Inscribe permanently", "!tick 5", "!close", "!spawn Troll");
            // The whole HUD text is compared, so without a book only the bar line and the charge
            // line may appear. Zero pips use a dimmer colour than the two filled below.
            Assert.Equal("[hud] spell bar at (0, 244) scale 1\n[hud] charge 0/5 #6E241C\n", _host.Run("!hud"));
            Assert.Contains("[hud] charge 2/5 #DB4738", _host.Run("!attack Troll", "!attack Troll", "!hud"));
        }

        [Fact]
        public void ABarDraggedWithTheInventoryOpenStaysOursAndARightClickPutsItBack()
        {
            Fresh(310, "!give Runic_Spellbook", "!equip Runic_Spellbook");
            // Dragging without the inventory open leaves the bar at its default place.
            Assert.Contains("[hud] spell bar at (0, 244) scale 1", _host.Run("!drag bar by 100 50", "!hud"));
            string hud = _host.Run("!inventory", "!drag bar by 100 50", "!hud");
            // With the inventory open, a drag of (100, 50) moves the bar from (0, 244) to (100,
            // 294). The new place is stored in the UIFeature settings.
            Assert.Contains("[hud] spell bar at (100, 294) scale 1", hud);
            // The bar knows the place it was dragged to is its own, so the frame stays up for the next drag.
            Assert.Contains("[hud] move hint \"Drag to move. Right-click to reset.\" (framed)", hud);
            Assert.Equal((100f, 294f), (UIFeature.BarOffsetX.Value, UIFeature.BarOffsetY.Value));
            // A right-click puts the bar back at (0, 244) and resets the stored offset.
            Assert.Contains("[hud] spell bar at (0, 244) scale 1", _host.Run("!rclick bar", "!hud"));
            Assert.Equal(SpellBar.DefaultOffsetY, UIFeature.BarOffsetY.Value);
            // The second !inventory closes the inventory again.
            _host.Run("!inventory");
            // The next login builds a new HUD, and its bar shows the hint too.
            Fresh(310, "!give Runic_Spellbook", "!equip Runic_Spellbook");
            Assert.Contains("[hud] move hint \"Drag to move. Right-click to reset.\"", _host.Run("!inventory", "!hud"));
            _host.Run("!inventory");
        }

        [Fact]
        public void TheBookWindowSlotsByClickDragAndKeyClearsByRightClickAndCastsARune()
        {
            Fresh(320);
            Assert.Contains("[center] Equip a spellbook first.", _host.Run("!press LeftAlt+B"));
            // Clicking a rune in the open book fills the first free slot, Alt+1.
            string gui = _host.Run("!give Runic_Spellbook", "!equip Runic_Spellbook", "!press LeftAlt+B", "!click Tyr's Mark", "!gui");
            Assert.Contains("[gui] box \"Alt+1\\nTiwaz\\nTyr's Mark\"", gui);
            // An unknown rune shows as "???". A rune the skill is too low for shows the level it
            // needs.
            Assert.Contains("[gui] box \"Tiwaz  T1\\nTyr's Mark  Alt+1\"\n[gui] box \"Berkano  T2\\n???  unknown\"\n[gui] box \"Laguz  T2\\nUndertow  needs 10\"", gui);
            Assert.Contains("[gui] label \"Tiwaz — Tyr's Mark  T1 · Meadows · S", gui);
            // The bar hides while the book is open.
            Assert.Contains("[hud] spell bar hidden", _host.Run("!hud"));
            Assert.Contains("[center] You cannot use that rune yet.", _host.Run("!hover Undertow", "!press Alpha3"));
            // With the skill at 10, pressing 3 over the hovered Undertow puts it in Alt+3.
            // Dragging Tiwaz to Alt+2 moves it and empties Alt+1.
            gui = _host.Run("runic_setskill me TyrsAett 10", "!press Alpha3", "!drag Tiwaz T1 to Alt+2", "!gui");
            Assert.Contains("[gui] box \"Alt+1\\nempty\"\n[gui] box \"Alt+2\\nTiwaz\\nTyr's Mark\"\n[gui] box \"Alt+3\\nLaguz\\nUndertow\"", gui);
            Assert.Contains("[gui] box \"Alt+3\\nempty\"", _host.Run("!rclick Alt+3", "!gui"));
            // A right-click on a rune closes the book and casts it.
            Assert.Contains("[status] Greyling +Tyr's Mark", _host.Run("!rclick Tiwaz T1", "!wait 1"));
            Assert.True(SpellCooldowns.Get("Tiwaz") > 0f);
            Assert.Contains("[hud] slot 2 Alt+2: Tiwaz (glyph Tiwaz #DB4738), cooldown", _host.Run("!hud"));
        }

        [Fact]
        public void AHexCodeSetsTheGlowColourForEveryoneAndResetClearsIt()
        {
            Fresh(330, "!give Runic_Spellbook", "!equip Runic_Spellbook", "!press LeftAlt+B");
            Player p = _host.World.Player;
            _host.Run("!type #3366FF");
            // The typed colour is stored in the player's custom data without its '#', and it is
            // the colour returned for that player.
            Assert.Equal("3366FF", p.m_customData[RunicIds.PlayerGlowColor]);
            Assert.Equal("3366FF", ColorUtility.ToHtmlStringRGB(RunicGlowColor.For(p)));
            Assert.Contains("[gui] field \"3366FF\"", _host.Run("!press Escape", "!press LeftAlt+B", "!gui"));
            // Reset removes the key, so the default colour applies again.
            _host.Run("!click Reset");
            Assert.False(p.m_customData.ContainsKey(RunicIds.PlayerGlowColor));
            Assert.Equal(RunicGlowColor.Default, RunicGlowColor.For(p));
            // Esc and opening the inventory close the book.
            Assert.DoesNotContain("Spellbook", _host.Run("!press Escape", "!gui"));
            Assert.DoesNotContain("Spellbook", _host.Run("!press LeftAlt+B", "!inventory", "!gui"));
            // This closes the inventory that the check above opened.
            _host.Run("!inventory");
        }
    }
}
