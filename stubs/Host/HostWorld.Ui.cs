// Stand-in for the player's eyes on the HUD and hands on the mouse: the spell bar as shown, the inventory key, pointing at,
// right-clicking and dragging what was drawn (or the bar), and typing into a text field.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddUiCommands()
        {
            AddCommand("hud", a => PrintHud());
            // Tab: the inventory opens or closes.
            AddCommand("inventory", a => { if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(); Tick(1); });
            AddCommand("hover", a => { if (Target(a, 1, a.Length, out Vector2 at)) { IMGUI.Pointer = at; Tick(2); } });
            AddCommand("rclick", a =>
            {
                if (!Target(a, 1, a.Length, out Vector2 at)) return;
                IMGUI.Mouse(EventType.MouseDown, at, 1);
                IMGUI.Mouse(EventType.MouseUp, at, 1);
                Tick(2);
            });
            // !drag FROM to TO: onto another drawn control; !drag bar by DX DY: the spell bar, DX right and DY up in pixels.
            AddCommand("drag", a => Drag(a));
            AddCommand("type", a => Type(string.Join(" ", a, 1, a.Length - 1)));
        }

        /// <summary>The centre of the drawn control whose text holds the words (buttons first), or of the spell bar for "bar".</summary>
        bool Target(string[] a, int from, int to, out Vector2 at)
        {
            string words = string.Join(" ", a, from, to - from);
            if (words == "bar")
            {
                Transform bar = Bar();
                at = default;
                if (bar == null || !bar.gameObject.activeInHierarchy) { HostLog.Print("[hud] the spell bar is not shown"); return false; }
                var c = new Vector3[4];
                ((RectTransform)bar).GetWorldCorners(c);
                at = new Vector2((c[0].x + c[2].x) * 0.5f, Screen.height - (c[0].y + c[2].y) * 0.5f);
                return true;
            }
            GUIControl hit = IMGUI.Drawn.Where(c => c.Visible && Flat(c.Text).IndexOf(Flat(words), StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Kind == "button" ? 0 : 1).FirstOrDefault();
            at = hit != null ? hit.Rect.center : default;
            if (hit == null) HostLog.Print("[gui] nothing drawn reads \"" + words + "\"");
            return hit != null;
        }

        static string Flat(string text) => Regex.Replace(text, @"\s+", " ").Trim();

        void Drag(string[] a)
        {
            int by = Array.IndexOf(a, "by"), onto = Array.IndexOf(a, "to");
            if (!Target(a, 1, by > 0 ? by : onto > 0 ? onto : a.Length, out Vector2 from)) return;
            Vector2 to;
            if (by > 0) to = from + new Vector2(F(a[by + 1]), -F(a[by + 2]));
            else if (onto < 0 || !Target(a, onto + 1, a.Length, out to)) return;
            IMGUI.Mouse(EventType.MouseDown, from);
            IMGUI.Mouse(EventType.MouseDrag, (from + to) * 0.5f);
            IMGUI.Mouse(EventType.MouseDrag, to);
            IMGUI.Mouse(EventType.MouseUp, to);
            Tick(2);
        }

        /// <summary>Clicks into the first drawn text field, clears it and types the text.</summary>
        void Type(string text)
        {
            GUIControl field = IMGUI.Drawn.FirstOrDefault(c => c.Kind == "field" && c.Visible);
            if (field == null) { HostLog.Print("[gui] no text field drawn"); return; }
            IMGUI.Mouse(EventType.MouseDown, field.Rect.center);
            IMGUI.Mouse(EventType.MouseUp, field.Rect.center);
            foreach (char _ in field.Text) IMGUI.Key(KeyCode.Backspace, '\0');
            foreach (char ch in text) IMGUI.Key(KeyCode.None, ch);
            Tick(2);
        }

        static Transform Bar() => Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform.Find("Runic Spell Bar") : null;

        /// <summary>The spell bar as the HUD shows it: its place, each slot's key, rune, glyph and cooldown, the charge pips, the move hint.</summary>
        void PrintHud()
        {
            Transform bar = Bar();
            if (bar == null || !bar.gameObject.activeInHierarchy) { HostLog.Print("[hud] spell bar hidden"); return; }
            var rt = (RectTransform)bar;
            HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[hud] spell bar at ({0:0.#}, {1:0.#}) scale {2:0.##}",
                rt.anchoredPosition.x, rt.anchoredPosition.y, rt.localScale.x));
            Transform row = bar.Find("Runic spell slots");
            foreach (Transform slot in Enumerable.Range(0, row.childCount).Select(row.GetChild).Where(s => s.gameObject.activeSelf))
            {
                TMP_Text[] texts = slot.GetComponentsInChildren<TMP_Text>();
                Image glyph = slot.Find("glyph").GetComponent<Image>(), wipe = slot.Find("cooldown").GetComponent<Image>();
                string rune = texts[0].text.Length > 0 ? texts[0].text : "empty";
                HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[hud] {0} {1}: {2}{3}{4}", slot.name.Replace("Runic spell ", ""), texts[1].text, rune,
                    glyph.enabled ? " (glyph " + glyph.sprite.name.Replace("Runic hud glyph ", "") + " #" + ColorUtility.ToHtmlStringRGB(glyph.color) + ")" : "",
                    wipe.enabled ? string.Format(CultureInfo.InvariantCulture, ", cooldown {0:0.00} \"{1}\"", wipe.fillAmount, texts[2].text) : ""));
            }
            Transform charge = bar.Find("Runic charge");
            if (charge.gameObject.activeSelf)
            {
                Image[] pips = charge.GetComponentsInChildren<Image>();
                HostLog.Print("[hud] charge " + pips.Count(p => p.color.a > 0.99f) + "/" + pips.Length + " #" + ColorUtility.ToHtmlStringRGB(pips[0].color));
            }
            TMP_Text hint = bar.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Runic spell bar move hint");
            if (hint != null) HostLog.Print("[hud] move hint \"" + hint.text + "\"" + (bar.Find("Runic spell bar move frame").gameObject.activeSelf ? " (framed)" : ""));
        }
    }
}
