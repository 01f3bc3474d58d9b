/*
 * Adds inscription cues to the inventory through Harmony postfixes that run after the game's own
 * methods. The tooltip postfix appends a coloured block naming the item's rune and its burst, and
 * stating how many hits fill the charge. The grid and hotbar postfixes first hide every badge
 * already on their cells, then find or create a badge on each cell that holds an inscribed item
 * and tint it by aett. All badges share one sprite drawn in code and cached for the session, and
 * each badge is found again by its object name.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using CalneVio.Core;

namespace CalneVio.Features.Inscriptions
{
    // Inventory cues for inscriptions: a tooltip line, and a small aett badge on the icons of
    // inscribed items in the backpack grid and the hotbar. The badge piggybacks on the game's own
    // icon update and is a fixed child of each cell.
    [HarmonyPatch]
    public static class InscriptionUi
    {
        /// <summary>
        /// Badges are looked up by this child name, so no other child of a cell may use it.
        /// </summary>
        private const string BadgeName = "Runic_InscrBadge";
        private static Sprite _disc;

        // ---------------- Tooltip ----------------

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void GetTooltip_Postfix(ItemDrop.ItemData item, bool crafting, bool appending,
            ref string __result)
        {
            // Skipped for crafting previews and appended tooltips; any failure below is logged and
            // leaves the game's tooltip unchanged.
            if (appending || crafting || item == null)
                return;
            try
            {
                RuneDef rune = ItemRunes.GetInscription(item);
                if (rune == null)
                    return;
                string hex = ColorUtility.ToHtmlStringRGB(InscriptionsFeature.AettColor(rune.Aett));
                bool blocker = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                bool isArmor = ItemRunes.IsArmor(item);
                // Armor shows the armor charge's hit count; other items ask RunicCharge, using the
                // local player.
                int needed = isArmor ? ArmorCharge.HitsNeeded() : RunicCharge.HitsNeeded(Player.m_localPlayer);
                string unknownSpellLine = SpellRegistry.Get(rune.Id) == null
                    ? "\n<color=#888888>$runic_inscr_unknown_spell</color>" : "";
                // Shields use the blocks wording, other weapons the hits wording, and armor the
                // hits-taken wording.
                string fillToken = isArmor ? "$runic_inscr_charge_taken"
                    : (blocker ? "$runic_inscr_charge_blocks" : "$runic_inscr_charge_hits");
                // The $ tokens stay in the text as they are; their English wording is registered
                // in InscriptionWords.
                __result += "\n\n<color=#" + hex + ">"
                    + (isArmor ? "$runic_inscr_tooltip_armor" : "$runic_inscr_tooltip") + ": " + rune.Label
                    + " (" + rune.NameToken + ")</color>"
                    + string.Format("\n{0} · T{1}", InscriptionsFeature.AettName(rune.Aett), rune.Tier)
                    + "\n" + (isArmor ? "$runic_inscr_burst_armor" : "$runic_inscr_burst")
                    + ": <color=#" + hex + ">" + rune.BurstTextToken + "</color>"
                    + string.Format("\n<color=orange>{0}</color> {1}", needed, fillToken)
                    + (isArmor ? "\n$runic_inscr_armor_note" : "")
                    + unknownSpellLine;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: inscription tooltip failed (cosmetic): " + ex.Message);
            }
        }

        // ---------------- Icon badge ----------------

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPostfix]
        private static void UpdateGui_Postfix(InventoryGrid __instance)
        {
            if (__instance == null || __instance.m_inventory == null || __instance.m_elements == null)
                return;
            try
            {
                // Clear first. Inventory elements are reused across full rebuilds and the grid can
                // shrink or scroll, so a last-frame badge must never linger on an empty cell.
                foreach (var element in __instance.m_elements)
                {
                    var stale = FindBadge(element != null ? element.transform : null);
                    if (stale != null) stale.enabled = false;
                }
                // The width is needed to map an item's grid position to its element.
                int width = __instance.m_inventory.GetWidth();
                foreach (var item in __instance.m_inventory.GetAllItems())
                {
                    RuneDef rune = ItemRunes.GetInscription(item);
                    if (rune == null) continue;
                    var element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                    if (element == null) continue;
                    // An existing badge is reused, otherwise one is made; a null from MakeBadge
                    // leaves the cell without a badge.
                    var badge = FindBadge(element.transform) ?? MakeBadge(element.transform);
                    if (badge == null) continue;
                    badge.color = InscriptionsFeature.AettColor(rune.Aett);
                    badge.enabled = true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: inventory inscription badge failed (cosmetic): " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyPostfix]
        private static void UpdateIcons_Postfix(HotkeyBar __instance)
        {
            if (__instance == null || __instance.m_elements == null || __instance.m_items == null)
                return;
            try
            {
                foreach (var el in __instance.m_elements)
                {
                    var stale = FindBadge(el != null && el.m_go != null ? el.m_go.transform : null);
                    if (stale != null) stale.enabled = false;
                }
                foreach (var item in __instance.m_items)
                {
                    RuneDef rune = ItemRunes.GetInscription(item);
                    if (rune == null) continue;
                    // The hotbar uses the item's grid column as its element index, and columns
                    // outside the element list are skipped.
                    int x = item.m_gridPos.x;
                    if (x < 0 || x >= __instance.m_elements.Count) continue;
                    var el = __instance.m_elements[x];
                    if (el == null || el.m_go == null) continue;
                    var badge = FindBadge(el.m_go.transform) ?? MakeBadge(el.m_go.transform);
                    if (badge == null) continue;
                    badge.color = InscriptionsFeature.AettColor(rune.Aett);
                    badge.enabled = true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: hotbar inscription badge failed (cosmetic): " + ex.Message);
            }
        }

        private static Image FindBadge(Transform cell)
        {
            if (cell == null) return null;
            var t = cell.Find(BadgeName);
            return t != null ? t.GetComponent<Image>() : null;
        }

        private static Image MakeBadge(Transform cell)
        {
            var disc = Disc();
            if (disc == null) return null;
            var go = new GameObject(BadgeName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(cell, false);
            // As the last sibling, the badge draws above the cell's icon and its other children.
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            // Setting the pivot and both anchors at the top-right corner places the 11 px badge 4
            // px in from that corner, whatever the cell size.
            var anchor = new Vector2(1f, 1f);
            rt.pivot = anchor;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.anchoredPosition = new Vector2(-4f, -4f);
            rt.sizeDelta = new Vector2(11f, 11f);
            var img = go.GetComponent<Image>();
            img.sprite = disc;
            // Off, so the badge never takes hover or clicks from the cell underneath.
            img.raycastTarget = false;
            return img;
        }

        // A soft white diamond, tinted per aett at draw time. Generated once; bundled art is not needed.
        private static Sprite Disc()
        {
            if (_disc != null)
                return _disc;
            const int n = 24;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = BadgeName };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Hidden, and neither saved nor unloaded with scenes, so the cached sprite stays
            // usable for the whole session.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // The sum of the axis distances to the centre, divided by half the width,
                    // gives 0 at the centre and 1 on the diamond's edge; for the corner pixel
                    // (0,0), d = (11.5 + 11.5) / 12 ≈ 1.92, which makes it transparent.
                    float d = (Mathf.Abs(x + 0.5f - c) + Mathf.Abs(y + 0.5f - c)) / c;
                    float a = Mathf.Clamp01((1f - d) * 6f);           // diamond falloff, soft rim
                    float centre = Mathf.Clamp01((d - 0.6f) * 3f);    // lighter middle, deeper rim
                    // Alpha stays 1 up to d = 5/6 and fades to 0 at d = 1; brightness stays 1 up
                    // to d = 0.6 and drops to 0.35 by d ≈ 0.93.
                    float v = 1f - centre * 0.65f;
                    px[y * n + x] = new Color(v, v, v, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false);
            _disc = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            _disc.hideFlags = HideFlags.HideAndDontSave;
            return _disc;
        }
    }
}
