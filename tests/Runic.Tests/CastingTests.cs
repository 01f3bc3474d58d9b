/*
 * Tests casting from the spellbook. This covers the Alt+number slot keys, the cooldown and its
 * mage-set reduction, and learn xp that is paid only after the void window. It also covers the
 * refusal messages, the aett skills in the game's skill commands, and how spell visuals are
 * relayed and drawn by distance. Every test starts from Ready, which the Freyr and Heimdall tests
 * reuse, to bring the shared host to a known player, inventory, loadout and skill state.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CalneVio;
using CalneVio.Core.Authority;
using Xunit;

namespace Runic.Tests
{
    [Collection("host")]
    public sealed class CastingTests
    {
        /// <summary>
        /// Record key of the local player. TyrXp reads this record, and the raiseskill answers echo
        /// the key.
        /// </summary>
        private const string Key = "Steam_76561190000000001:4711";
        private readonly HostFixture _host;
        public CastingTests(HostFixture host) { _host = host; }

        /// <summary>The player alone at the origin facing north, whole and without effects, only these runes learned and
        /// slotted in order in a new spellbook (worn, first in the inventory; or none), the Tyr skill set, no cooldowns.</summary>
        internal static void Ready(HostFixture host, bool book, int tyr, params string[] runes)
        {
            Player p = host.World.Player;
            // Removes every other character so foes spawned by earlier tests cannot be picked as
            // targets. ToList copies the list before anything is destroyed.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != p).ToList()) ZNetScene.instance.Destroy(c.gameObject);
            // Copies the effects before removing them one by one, so the player starts with no
            // status effects.
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects().ToList()) p.GetSEMan().RemoveStatusEffect(se.NameHash());
            p.SetHealth(p.GetMaxHealth());
            // Unequips every item and then empties the inventory, so the book given next is the
            // first and only item.
            p.GetInventory().GetAllItems().ToList().ForEach(i => p.UnequipItem(i));
            p.GetInventory().GetAllItems().Clear();
            // Gives and wears a fresh book and revokes every rune, so only the runes passed in end
            // up learned.
            host.Run("!goto 0 0", "!aim 0 10", "!give Runic_Spellbook", "!equip Runic_Spellbook", "runic_revoke me all");
            // Rune i goes to slot i+1. For example, Ready(host, true, 0, "Tiwaz", "Laguz") puts
            // Tiwaz in slot 1 and Laguz in slot 2, matching the LeftAlt+Alpha keys the tests
            // press.
            for (int i = 0; i < runes.Length; i++) host.Run("runic_grant me " + runes[i], "runic_slot " + (i + 1) + " " + runes[i]);
            host.Run("runic_setskill me TyrsAett " + tyr, "runic_cdreset", "!wait 0.3");
            // Without a book, the runes stay learned but the worn book and its loadout are
            // removed, so a cast finds no spellbook.
            if (book) return;
            p.UnequipItem(p.m_trinketItem);
            p.GetInventory().GetAllItems().Clear();
        }

        /// <summary>
        /// Accumulated xp of Tyr's Aett, the third entry of the record's per-aett array. The
        /// void-window tests compare it before and after the window.
        /// </summary>
        private float TyrXp => RunicStore.Get(Key).Accum[2];

        [Fact]
        public void RunicSlotSetsTheBooksLoadoutAndRunicStatusAndTheAliasesAnswer()
        {
            Ready(_host, false, 0);
            // Ready(false) left the trinket slot empty, so the slot command refuses.
            Assert.Contains("[console] Runic: no spellbook equipped (trinket slot).", _host.Run("runic_slot 1 Tiwaz"));
            _host.Run("!give Runic_Spellbook", "!equip Runic_Spellbook");
            Assert.Contains("[console] Runic: taught 1 rune(s)", _host.Run("runic_learn Tiwaz"));
            // Rune names match in any case, and the loadout line shows all four slots with - for
            // empty ones.
            Assert.Contains("[console] Runic: loadout = 1: -  2: Tiwaz  3: -  4: -", _host.Run("runic_slot 2 TIWAZ"));
            string status = _host.Run("runic_grant me Laguz", "runic_slot 1 Laguz", "runic_status");
            // The loadout is stored in the worn book's custom data as the four slot names joined
            // by commas, with empty text for unused slots.
            Assert.Equal("Laguz,Tiwaz,,", _host.World.Player.m_trinketItem.m_customData["calnevio.loadout"]);
            Assert.Contains("[console] Runic: learned 2/36: Tiwaz, Laguz", status);
            Assert.Matches(@"\[console\] Runic: skills: FreyrsAett \d+  HeimdallsAett \d+  TyrsAett \d+\n", status);
            // Laguz shows its skill requirement because Tyr's Aett is at 0 here.
            Assert.Contains("[console] Runic: loadout = 1: Laguz [skill 10]  2: Tiwaz  3: -  4: -", status);
            Assert.Contains("[console] Runic: cooldowns: (none)", status);
            Assert.Contains("[console] Runic: 36/36 spells implemented.", status);
            Assert.Contains("[console] Runic: removed 1 rune(s)", _host.Run("runic_forget Tiwaz"));
            Assert.Contains("[console] Runic: cleared every cooldown", _host.Run("runic_cdreset"));
        }

        [Fact]
        public void AltOneCastsTheSlottedRuneOnTheAimedFoeStartsTheCooldownAndPaysTheXpAfterTheVoidWindow()
        {
            // Tyr's Aett is set to 70, the level the +34% damage-taken check expects.
            Ready(_host, true, 70, "Tiwaz");
            _host.Run("!spawn Greyling 0 5", "!aim Greyling");
            float xp = TyrXp;
            string cast = _host.Run("!press LeftAlt+Alpha1", "!tick 5", "!status Greyling", "runic_status");
            Assert.Contains("[status] Greyling +Tyr's Mark", cast);
            Assert.Contains("Damage taken: +34%", cast);
            float left = float.Parse(Regex.Match(cast, @"cooldowns: Tiwaz ([\d.]+)s").Groups[1].Value, CultureInfo.InvariantCulture);
            // The shown cooldown must lie between the full 10 s (scaled by the multiplier) and 0.3
            // s less, which allows for the five ticks run after the press.
            Assert.InRange(left, 10f * RunicConfig.CooldownMultiplier.Value - 0.3f, 10f * RunicConfig.CooldownMultiplier.Value);
            // No xp yet, because it is held back until the void window has passed.
            Assert.Equal(xp, TyrXp);
            // Waits out the window plus 0.2 s, after which exactly 1 xp of Tyr's Aett has been
            // paid.
            _host.Run("!wait " + (RunicConfig.CastVoidWindow.Value + 0.2f).ToString(CultureInfo.InvariantCulture));
            Assert.Equal(xp + 1f, TyrXp);
        }

        [Fact]
        public void TheCasterWearingAMageSetGetsTheShorterCooldown()
        {
            Ready(_host, true, 0, "Tiwaz");
            // Wears all three first-tier mage pieces, so the Tiwaz cooldown is checked at 8 s
            // instead of 10 s.
            foreach (string piece in new[] { "Helmet", "Chest", "Legs" }) _host.Run("!give Runic_Armor_Mage_T1_" + piece, "!equip Runic_Armor_Mage_T1_" + piece);
            string cast = _host.Run("!spawn Greyling 0 5", "!aim Greyling", "!press LeftAlt+Alpha1", "!tick 5", "runic_status");
            float left = float.Parse(Regex.Match(cast, @"cooldowns: Tiwaz ([\d.]+)s").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(left, 8f * RunicConfig.CooldownMultiplier.Value - 0.3f, 8f * RunicConfig.CooldownMultiplier.Value);
        }

        [Fact]
        public void ASpellWithoutATargetVoidsTheCastAndGivesTheCooldownBackWithoutXp()
        {
            Ready(_host, true, 70, "Tiwaz");
            // Aims at an empty point 30 m ahead so the spell finds no foe.
            _host.Run("!aim 0 30");
            float xp = TyrXp;
            string cast = _host.Run("!press LeftAlt+Alpha1", "!tick 5", "runic_status");
            Assert.Contains("[center] No foe in sight", cast);
            // A voided cast hands its cooldown back at once, and even after the void window no xp
            // is paid.
            Assert.Contains("[console] Runic: cooldowns: (none)", cast);
            _host.Run("!wait " + (RunicConfig.CastVoidWindow.Value + 0.2f).ToString(CultureInfo.InvariantCulture));
            Assert.Equal(xp, TyrXp);
        }

        [Fact]
        public void RefusalsShowTheirText()
        {
            Ready(_host, false, 0, "Tiwaz");
            Assert.Contains("[center] Equip a spellbook to cast spells", _host.Run("!press LeftAlt+Alpha1"));
            Ready(_host, true, 0, "Tiwaz", "Laguz", "Mannaz");
            // Laguz sits in slot 2 and needs Tyr's Aett 10, which the skill of 0 does not meet.
            Assert.Contains("[center] Undertow needs Tyr's Aett 10", _host.Run("!press LeftAlt+Alpha2"));
            _host.Run("runic_setskill me TyrsAett 30", "runic_revoke me Laguz", "!spawn Greyling 0 5", "!aim Greyling");
            // With the skill now met but the rune revoked, slot 2 still holds Laguz and the cast
            // is refused as unlearned.
            Assert.Contains("[center] Undertow: You have not learned this rune", _host.Run("!press LeftAlt+Alpha2"));
            _host.Run("!press LeftAlt+Alpha1", "!tick 3");
            // Casting Mannaz three ticks after Tiwaz is refused as too fast. This spacing between
            // casts is separate from each rune's own cooldown.
            Assert.Contains("[center] Kinship: Too fast", _host.Run("!press LeftAlt+Alpha3", "!tick 3"));
            // Tiwaz itself is still on its own cooldown.
            Assert.Matches(@"\[center\] Tyr's Mark is ready in \d+s", _host.Run("!press LeftAlt+Alpha1"));
        }

        [Fact]
        public void WhileASlotComboIsHeldTheHotbarItemDoesNotFire()
        {
            Ready(_host, true, 0);
            // With an empty loadout, Alt+1 casts nothing and must not reach hotbar slot 1, so the
            // book stays worn. Plain Alpha1 then uses the first inventory item, the book, and
            // takes it off.
            _host.Run("!press LeftAlt+Alpha1");
            Assert.NotNull(_host.World.Player.m_trinketItem);
            _host.Run("!press Alpha1");
            Assert.Null(_host.World.Player.m_trinketItem);
        }

        [Fact]
        public void TheAettSkillsAreInTheSkillListAndRaiseskillAndResetskillGoToTheServer()
        {
            Ready(_host, false, 0);
            string skills = _host.Run("runic_setskill me all 0", "!skills");
            Assert.Contains("[skills] Freyr's Aett 0 (icon StaffLightning)", skills);
            Assert.Contains("[skills] Heimdall's Aett 0 (icon StaffIceShards)", skills);
            Assert.Contains("[skills] Tyr's Aett 0 (icon StaffShield)", skills);
            // raiseskill adds to the server's level: 0 + 12 = 12, then 12 + 8 = 20. The skill name
            // matches in any case.
            Assert.Contains("[console] Runic: Ymir (" + Key + "): TyrsAett = 12.", _host.Run("raiseskill TyrsAett 12"));
            Assert.Contains("[console] Runic: Ymir (" + Key + "): TyrsAett = 20.", _host.Run("raiseskill tyrsaett 8"));
            Assert.Contains("[skills] Tyr's Aett 20", _host.Run("!skills"));
            Assert.Contains("[console] Runic: Ymir (" + Key + "): TyrsAett = 0.", _host.Run("resetskill TyrsAett"));
        }

        [Fact]
        public void SpellVisualsAreRelayedThroughTheServersFilterAndDrawnByClientsInRange()
        {
            Ready(_host, true, 0, "Tiwaz");
            _host.Run("!join Astrid", "!spawn Greyling 0 5", "!aim Greyling", "!press LeftAlt+Alpha1", "!tick 3");
            string drawn = _host.Run("!fx");
            // The hit effect lands at the target 4 to 5 m ahead, and the glyph is drawn just in
            // front of the caster.
            Assert.Matches(@"\[fx\] Runic_fx_bloodweapon_hit at \(0, [45]", drawn);
            Assert.Contains("[fx] Runic_FxGlyph at (0, 0.6)", drawn);
            // Astrid's machine got them; sent back as her own from nearby, the server relays both kinds.
            int before = Count("Runic_fx_bloodweapon_hit"), glyphs = Count("Runic_FxGlyph");
            Assert.Contains("[peer] Astrid sends 5 spell visuals", _host.Run("!peerfx Astrid 5 5"));
            Assert.Equal(before + 1, Count("Runic_fx_bloodweapon_hit"));
            Assert.Equal(glyphs + 1, Count("Runic_FxGlyph"));
            // From 200 m away the server drops her spell effects (too far from them) but not her rune effects.
            _host.Run("runic_cdreset", "!wait 0.3", "!press LeftAlt+Alpha1", "!tick 3");
            before = Count("Runic_fx_bloodweapon_hit"); glyphs = Count("Runic_FxGlyph");
            // The peer now reports from 200 m away, so only the rune glyph passes the server's
            // filter.
            _host.Run("!peerfx Astrid 0 200");
            Assert.Equal(before, Count("Runic_fx_bloodweapon_hit"));
            Assert.Equal(glyphs + 1, Count("Runic_FxGlyph"));
            // A client 100 m from an effect does not draw the spell effect; the rune effects reach 120 m.
            _host.Run("runic_cdreset", "!wait 0.3", "!press LeftAlt+Alpha1", "!tick 3", "!goto 0 100");
            before = Count("Runic_fx_bloodweapon_hit"); glyphs = Count("Runic_FxGlyph");
            _host.Run("!peerfx Astrid 5 5");
            Assert.Equal(before, Count("Runic_fx_bloodweapon_hit"));
            Assert.Equal(glyphs + 1, Count("Runic_FxGlyph"));
        }

        /// <summary>
        /// Counts the lines the !fx command lists for one effect name. The trailing space stops a
        /// name from also matching a longer one.
        /// </summary>
        private int Count(string fx) => Regex.Matches(_host.Run("!fx"), @"\[fx\] " + fx + " ").Count;
    }
}
