using System;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Features.Inscriptions;

namespace CalneVio.Features.UI
{
    /// <summary>
    /// The UI feature: the spell bar on the HUD and the spellbook window, their settings and words,
    /// and the host that drives both every frame.
    /// </summary>
    public sealed class UIFeature : IRunicFeature
    {
        public string Name => "UI";

        public Type[] PatchTypes => Type.EmptyTypes;

        // All local: where the bar sits and how big the UI draws is each player's own choice.
        internal static ConfigEntry<float> BarOffsetX, BarOffsetY, UiScale;
        internal static ConfigEntry<bool> ShowSpellBar;
        internal static ConfigEntry<KeyboardShortcut> BookKey;

        public void Init()
        {
            const string section = "UI - Client";
            BarOffsetX = RunicConfig.Local(section, "Spell Bar Offset X", 0f,
                "Spell bar position across from the bottom centre of the screen. Drag the bar with the inventory open to set it.");
            BarOffsetY = RunicConfig.Local(section, "Spell Bar Offset Y", SpellBar.DefaultOffsetY,
                "Spell bar height above the bottom of the screen. Right-click the bar with the inventory open to reset both offsets.");
            UiScale = RunicConfig.Local(section, "UI Scale", 1f, "Size of the spell bar and the spellbook window (0.3 to 3).");
            ShowSpellBar = RunicConfig.Local(section, "Show Spell Bar", true,
                "Shows the spell slots and the Runic Charge on the HUD while a spellbook or an inscribed item is held.");
            BookKey = RunicConfig.Local(section, "Spellbook Key", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt),
                "Opens and closes the spellbook window.");

            // A drag, a reset or an edit of these moves the bar at once, and the bar keeps knowing
            // that the place is its own.
            BarOffsetX.SettingChanged += (_, __) => SpellBar.ApplyPlacement();
            BarOffsetY.SettingChanged += (_, __) => SpellBar.ApplyPlacement();
            UiScale.SettingChanged += (_, __) => SpellBar.ApplyPlacement();

            AddWords();

            var host = new GameObject("Runic_UIHost");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<UIHost>();
        }

        internal static Color AettColor(Aett aett) => InscriptionsFeature.AettColor(aett);

        internal static string AettName(Aett aett) => InscriptionsFeature.AettName(aett);

        private static void AddWords()
        {
            RunicWords.Add("$runic_ui_book_title", "Spellbook");
            RunicWords.Add("$runic_ui_slots", "Spell slots");
            // {0} is the book key, {1} the slot keys.
            RunicWords.Add("$runic_ui_footer", "{0}: open or close. Cast with {1}. Click a rune to slot it, drag it onto a slot or hover it and press 1-4. Right-click a slot to clear it, a rune to cast it.");
            RunicWords.Add("$runic_ui_need_book", "Equip a spellbook first.");
            RunicWords.Add("$runic_ui_cannot_slot", "You cannot use that rune yet.");
            RunicWords.Add("$runic_ui_cannot_cast", "You cannot cast that rune yet.");
            RunicWords.Add("$runic_ui_cooldown", "is ready in");
            RunicWords.Add("$runic_ui_empty", "empty");
            RunicWords.Add("$runic_ui_skill", "skill");
            RunicWords.Add("$runic_ui_unknown", "unknown");
            RunicWords.Add("$runic_ui_needs", "needs");
            RunicWords.Add("$runic_ui_ready", "ready");
            RunicWords.Add("$runic_ui_pick", "Click a rune to read about it.");
            RunicWords.Add("$runic_ui_armor_ok", "armor may carry it");
            RunicWords.Add("$runic_ui_spell", "Spell");
            RunicWords.Add("$runic_ui_burst", "Burst");
            RunicWords.Add("$runic_ui_glow", "Armor rune glow");
            RunicWords.Add("$runic_ui_reset", "Reset");
            RunicWords.Add("$runic_ui_bar_held", "Placed by another layout mod (VikingOS: F10).");
            RunicWords.Add("$runic_ui_bar_move_hint", "Drag to move. Right-click to reset.");
        }
    }

    /// <summary>Runs the spellbook window's input, the spell bar's refresh and both of their IMGUI passes.</summary>
    internal sealed class UIHost : MonoBehaviour
    {
        private void Update() => SpellbookWindow.Tick();

        private void LateUpdate()
        {
            // Builds the bar once the Hud exists, then keeps it in step with the player.
            SpellBar.LateUpdate();
            SpellbookWindow.EnforceCursor();
        }

        private void OnGUI()
        {
            SpellBar.OnGUI();
            SpellbookWindow.OnGUI();
        }
    }
}
