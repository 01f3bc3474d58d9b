/*
 * Draws an IMGUI rune-book window over the game while a spellbook item is equipped, with three
 * columns of runes, one per aett, and a row of loadout slots stored on the book. Tick runs each
 * frame: it opens and closes the window on the book key and closes it on death, on escape, when
 * the book is gone or when the inventory opens, and lets number keys slot the hovered rune. OnGUI
 * runs once per IMGUI event: LayoutAll rebuilds the shared rects, non-repaint events go to the
 * input handlers, and Repaint events draw from the same rects. Drag, hover, scroll, detail and
 * hex-box state live in static fields shared by both paths. A glow-colour row at the bottom edits
 * the player's saved colour through swatches, a reset button and a hex text box.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.UI
{
    /// <summary>
    /// The rune book: three aett columns to read from, four slots to load.
    /// </summary>
    internal static class SpellbookWindow
    {
        /// <summary>
        /// Control name given to the hex TextField so DrawGlowRow can tell from
        /// GUI.GetNameOfFocusedControl whether the user is typing in it.
        /// </summary>
        private const string HexControl = "runic_hex";
        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// Time.frameCount at the last real Close. It starts at -10 so it matches no early frame
        /// before the window has ever closed.
        /// </summary>
        internal static int ClosedFrame { get; private set; } = -10;
        /// <summary>
        /// Text currently in the hex box, which may be half-typed and not yet a valid colour.
        /// </summary>
        private static string _hex = "";

        /// <summary>The hex box is showing this colour — difference is the user typing.</summary>
        private static string _hexShownFor = "";
        private const int RowsPerColumn = 12;

        /// <summary>
        /// Window rect. OnGUI rebuilds it centred only when the wanted size changes.
        /// </summary>
        private static Rect _rect;
        /// <summary>
        /// Rune id shown in the detail pane and drawn with the highlighted style. Click,
        /// drag-equip, number-key equip and cast all set it, even when they then refuse.
        /// </summary>
        private static string _detailRune;
        /// <summary>
        /// Set during Repaint by hit-testing the pointer, and read on the next Tick by
        /// HoverSlotKeys.
        /// </summary>
        private static string _hoverRune;
        /// <summary>
        /// Rune pressed with the left button. It stays non-null until the left button is released,
        /// whether or not a real drag happened.
        /// </summary>
        private static string _dragRune;
        /// <summary>
        /// Pointer position at the press, used for the drag threshold.
        /// </summary>
        private static Vector2 _dragFrom;
        /// <summary>
        /// True only once the pointer has moved past the threshold while a rune is held. It decides
        /// between drop-to-slot and plain click on release.
        /// </summary>
        private static bool _dragging;
        /// <summary>
        /// Index of the first visible row in all three columns. It is kept within
        /// 0..maxRows-visibleRows by OnGUI and by the wheel handler.
        /// </summary>
        private static int _scrollRow;
        /// <summary>Typing in the hex box — 1-4 are the user's hex, not slot keys.</summary>
        private static bool _hexFocused;
        /// <summary>
        /// Screen rect of one visible rune row paired with its rune, for hit-testing.
        /// </summary>
        private struct Hit { public Rect Rect; public RuneDef Rune; }
        /// <summary>
        /// Only the rows visible at the current scroll position; LayoutAll clears and refills it on
        /// every event.
        /// </summary>
        private static readonly List<Hit> RuneHits = new List<Hit>();
        /// <summary>
        /// One rect per loadout slot; the same index is the slot index passed to ItemRunes.
        /// </summary>
        private static readonly Rect[] SlotRects = new Rect[ItemRunes.LoadoutSlots];
        /// <summary>
        /// Parallel to RunicGlowColor.Swatches: swatch i is drawn and clicked from Swatches[i].
        /// </summary>
        private static readonly Rect[] SwatchRects = new Rect[12];

        /// <summary>
        /// Built by EnsureStyles from the shared theme; null until the first OnGUI.
        /// </summary>
        private static GUIStyle _cell;
        private static GUIStyle _cellOn;
        private static GUIStyle _header;
        private static GUIStyle _detail;
        private static GUIStyle _ghost;
        private static GUIStyle _resetStyle;
        /// <summary>
        /// The theme Button style the cached styles were copied from. A different instance makes
        /// EnsureStyles rebuild them all.
        /// </summary>
        private static GUIStyle _themeButton;
        /// <summary>
        /// Height of one rune row, without the spacing between rows; computed in EnsureStyles.
        /// </summary>
        private static float _rowH;
        private static Rect _resetRect;
        private static Rect _hexRect;

        /// <summary>
        /// Area holding the three columns, their headers and the scrollbar; the wheel only scrolls
        /// inside it.
        /// </summary>
        private static Rect _colsRect;
        /// <summary>
        /// Set by Close and consumed by the next OnGUI to drop keyboard focus. It is checked before
        /// the IsOpen return so it still runs once the window is shut.
        /// </summary>
        private static bool _dropFocus;

        private static string L(string token) => Localization.instance.Localize(token);

        /// <summary>
        /// Clears transient selection, drag and scroll state. Setting _hexShownFor to null makes
        /// the first DrawGlowRow reload the box from the saved colour.
        /// </summary>
        internal static void Open()
        {
            IsOpen = true;
            _detailRune = null;
            _hoverRune = null;
            _dragRune = null;
            _dragging = false;
            _scrollRow = 0;
            _hexShownFor = null;
            ReleaseGameButtons();
            EnforceCursor();
        }

        /// <summary>
        /// Does nothing when already closed, so ClosedFrame keeps the frame of the actual close. It
        /// also ends any drag and hex typing.
        /// </summary>
        internal static void Close()
        {
            if (!IsOpen)
                return;

            ClosedFrame = Time.frameCount;
            IsOpen = false;
            _dragRune = null;
            _dragging = false;
            _hoverRune = null;
            _hexFocused = false;
            _dropFocus = true;
            ReleaseGameButtons();
        }

        /// <summary>
        /// Resets the listed attack, block and use buttons through ZInput. Tick calls this every
        /// frame the window is open, as well as on open and close.
        /// </summary>
        private static void ReleaseGameButtons()
        {
            foreach (string b in new[] { "Attack", "SecondaryAttack", "Block", "JoyAttack", "JoySecondaryAttack", "JoyBlock", "Use" })
            {
                ZInput.ResetButtonStatus(b);
            }
        }

        /// <summary>
        /// Unlocks and shows the cursor, and forces Cursor.visible when mouse input is active; it
        /// has no effect while the window is closed.
        /// </summary>
        internal static void EnforceCursor()
        {
            if (!IsOpen) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            if (!Cursor.visible && ZInput.IsMouseActive())
                Cursor.visible = true;
        }

        /// <summary>
        /// True when the inventory GUI exists and its animator's "visible" flag is set.
        /// </summary>
        private static bool InventoryOpen()
        {
            return InventoryGui.instance != null && InventoryGui.instance.m_animator != null
                && InventoryGui.instance.m_animator.GetBool("visible");
        }

        /// <summary>
        /// The order matters: close on a missing or dead player or no network, close if the book
        /// was unequipped, then escape or an open inventory close the window, then the book key
        /// toggles it, and only then number keys act.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || ZNet.instance == null)
            {
                Close();
                return;
            }

            ItemDrop.ItemData book = ItemRunes.EquippedSpellbook(player);
            if (IsOpen && book == null) { Close(); return; }

            if (IsOpen)
            {
                ReleaseGameButtons();
                if (ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    Close();
                    return;
                }

                if (InventoryOpen())
                {
                    Close();
                    return;
                }
            }

            // When open, the key always closes the window. When closed, chat focus, console, map,
            // menu, store, text input or a missing book all block opening.
            if (UIFeature.BookKey.Value.IsDown())
            {
                if (IsOpen)
                {
                    Close();
                    return;
                }

                if (Chat.instance != null && Chat.instance.HasFocus())
                    return;
                if (Console.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
                    return;
                if (StoreGui.instance != null && StoreGui.instance.m_rootPanel != null && StoreGui.instance.m_rootPanel.activeSelf)
                    return;
                if (TextInput.IsVisible())
                    return;

                if (book == null)
                {
                    player.Message(MessageHud.MessageType.Center, "$runic_ui_need_book");
                    return;
                }

                // The inventory is hidden before opening because the InventoryOpen check above
                // would otherwise close the window on the next Tick.
                if (InventoryOpen())
                    InventoryGui.instance.Hide();

                Open();
                return;
            }

            // Reached only on frames where the book key was not pressed.
            if (IsOpen)
                HoverSlotKeys(player, book);
        }

        /// <summary>
        /// Key k, on the top row or the keypad, slots the hovered rune into slot k, so pressing 3
        /// gives Alpha1 + 2 and slot index 2. Only the first pressed key in the loop is handled.
        /// Nothing happens while the hex box has focus or either Alt key is held.
        /// </summary>
        private static void HoverSlotKeys(Player player, ItemDrop.ItemData book)
        {
            if (_hoverRune == null || _hexFocused)
            {
                return;
            }

            if (UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt))
            {
                return;
            }

            for (int k = 0; k < ItemRunes.LoadoutSlots; k++)
            {
                if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha1 + k) || UnityEngine.Input.GetKeyDown(KeyCode.Keypad1 + k))
                {
                    RuneDef rune = RuneCatalog.Get(_hoverRune);
                    if (rune != null)
                    {
                        Equip(player, book, rune, k);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// A rune is usable from the book only when the player has learned it and AettSkills allows
        /// its tier.
        /// </summary>
        private static bool IsReady(Player player, RuneDef r) =>
            PlayerRunes.GetLearned(player).Contains(r.Id) && AettSkills.CanUse(player, r);

        /// <summary>
        /// Writes the rune into the given slot, replacing whatever was there. A refused rune still
        /// becomes the detail rune so the pane explains it.
        /// </summary>
        private static void Equip(Player player, ItemDrop.ItemData book, RuneDef r, int slot)
        {
            _detailRune = r.Id;
            if (!IsReady(player, r))
            {
                player.Message(MessageHud.MessageType.Center, "$runic_ui_cannot_slot");
                return;
            }

            ItemRunes.SetLoadoutSlot(book, slot, r.Id);
        }

        // A rune already in the loadout stays where it is; otherwise it takes the
        // first free slot.
        private static void ClickRune(Player player, ItemDrop.ItemData book, RuneDef r)
        {
            _detailRune = r.Id;
            if (!IsReady(player, r))
            {
                player.Message(MessageHud.MessageType.Center, "$runic_ui_cannot_slot");
                return;
            }

            // A rune already in the loadout is left in its slot rather than added again.
            string[] loadout = ItemRunes.GetLoadout(book);
            if (System.Array.IndexOf(loadout, r.Id) >= 0)
                return;

            // With every slot filled, the loop ends without a change and without a message.
            for (int i = 0; i < loadout.Length; i++)
            {
                if (string.IsNullOrEmpty(loadout[i]))
                {
                    ItemRunes.SetLoadoutSlot(book, i, r.Id);
                    return;
                }
            }
        }

        /// <summary>
        /// Casts straight from the book. It refuses unready runes, and refuses runes still on
        /// cooldown with the remaining time rounded up, so 2.3 s left shows as 3s. The window
        /// closes before TryCastRune is called.
        /// </summary>
        private static void CastRune(Player player, RuneDef r)
        {
            _detailRune = r.Id;
            if (!IsReady(player, r))
            {
                player.Message(MessageHud.MessageType.Center, "$runic_ui_cannot_cast");
                return;
            }

            float left = SpellCooldowns.Get(r.Id);
            if (left > 0f)
            {
                player.Message(MessageHud.MessageType.Center, r.NameToken + " $runic_ui_cooldown " + Mathf.CeilToInt(left) + "s");
                return;
            }

            Close();
            RunicCasting.TryCastRune(player, r.Id);
        }

        /// <summary>
        /// Scratch style reused by LabelFit for shrunken text.
        /// </summary>
        private static GUIStyle _fitStyle;
        /// <summary>
        /// Column width and scrollbar width from the last LayoutAll; DrawColumns places headers and
        /// the scrollbar with them.
        /// </summary>
        private static float _colW, _barW;

        /// <summary>
        /// Runs once per IMGUI event. Layout is recomputed on every event so input and drawing use
        /// identical rects. Input handlers run on non-repaint events, hover is sampled and
        /// everything is drawn on Repaint, and the glow row runs on all events because its
        /// TextField needs them.
        /// </summary>
        internal static void OnGUI()
        {
            // Keyboard focus is dropped here, inside OnGUI, where GUIUtility.keyboardControl takes
            // effect, and this happens even when the window is closed.
            if (_dropFocus)
            {
                _dropFocus = false;
                GUIUtility.keyboardControl = 0;
            }

            if (!IsOpen)
                return;

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData book = ItemRunes.EquippedSpellbook(player);
            if (player == null || book == null)
                return;

            SharedUI.ThemeOptions opts = SharedUI.ThemeOptions.Default;
            opts.Frame = SharedUI.FrameStyle.Runic;
            opts.Scale = UIFeature.UiScale.Value;
            SharedUI.GiltFrameTheme.EnsureBuilt(opts);
            EnsureStyles();
            RefreshColumns();

            // The scaled 980×920 size is capped to the screen minus 40 px on each axis, so the
            // window stays inside small screens.
            float w = Mathf.Min(SharedUI.GiltFrameTheme.S(980f), Screen.width - 40f);
            float h = Mathf.Min(SharedUI.GiltFrameTheme.S(920f), Screen.height - 40f);
            if (_rect.width != w || _rect.height != h)
                _rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);

            Rect body = SharedUI.GiltFrameTheme.Body(_rect);

            Event e = Event.current;
            bool repaint = e.type == EventType.Repaint;

            if (repaint)
            {
                SharedUI.GiltFrameTheme.DrawWindow(_rect, L("$runic_ui_book_title"));
            }

            string[] loadout = ItemRunes.GetLoadout(book);
            HashSet<string> learned = PlayerRunes.GetLearned(player);

            LayoutAll(body, out Rect slotsHeader, out Rect glowRow, out Rect detail, out int visibleRows, out int maxRows);
            // If the list got shorter or the window taller, the scroll row is pulled back so the
            // view doesn't run past the last row; it is never below 0.
            if (_scrollRow > maxRows - visibleRows)
            {
                _scrollRow = Mathf.Max(0, maxRows - visibleRows);
            }

            if (!repaint)
            {
                HandleInput(e, player, book, visibleRows, maxRows);
            }

            if (repaint)
            {
                _hoverRune = HitRune(e.mousePosition, out _)?.Id;
            }

            // This runs on every event type; it filters for left mouse-up itself and ignores
            // releases that end a drag.
            HandleGlowInput(e, player);

            if (repaint)
            {
                LabelFit(slotsHeader, L("$runic_ui_slots"), _header);
                DrawSlots(e, loadout);
                DrawColumns(e, player, learned, loadout, visibleRows, maxRows);
            }

            DrawGlowRow(player, repaint);

            if (repaint)
            {
                DrawDetail(detail);
                DrawGhost(e);
                // The footer's {0} is replaced by the book key label and {1} by the comma-joined
                // slot key labels.
                string footerText = L("$runic_ui_footer").Replace("{0}", RunicKeys.BookLabel).Replace("{1}", string.Join(", ", RunicKeys.SlotLabels));
                GUI.Label(SharedUI.GiltFrameTheme.FooterLine(_rect), footerText, SharedUI.GiltFrameTheme.Footer);
            }
        }

        /// <summary>
        /// Draws the text as is when it fits. Otherwise it copies the style and drops the font size
        /// one point at a time until the text fits or reaches 10. A style with fontSize 0 starts
        /// from 14, so text too wide at 14 tries 13, 12 and so on, and at 10 it is drawn even if
        /// still too wide.
        /// </summary>
        private static void LabelFit(Rect rect, string text, GUIStyle style)
        {
            GUIContent content = new GUIContent(text);
            if (style.CalcSize(content).x <= rect.width)
            {
                GUI.Label(rect, content, style);
                return;
            }

            // The copy is rebuilt only when the font changes; otherwise the colour, rich text and
            // alignment are refreshed on the reused copy.
            if (_fitStyle == null || _fitStyle.font != style.font)
                _fitStyle = new GUIStyle(style);

            _fitStyle.normal.textColor = style.normal.textColor;
            _fitStyle.richText = style.richText;
            _fitStyle.alignment = style.alignment;
            int hi = style.fontSize > 0 ? style.fontSize : 14;
            _fitStyle.fontSize = hi;
            while (_fitStyle.fontSize > 10 && _fitStyle.CalcSize(content).x > rect.width)
                _fitStyle.fontSize--;

            GUI.Label(rect, content, _fitStyle);
        }

        // Slots on top, columns in the middle, detail at the bottom: the three are one
        // idea, and each reads off the others. Computed once and shared by draw and
        // hit-testing so a row clicked is the row drawn.
        private static Rect _glowLabel, _glowPreview;

        private static void LayoutAll(Rect body, out Rect slotsHeader, out Rect glowRow,
                                      out Rect detail, out int visibleRows, out int maxRows)
        {
            // Top-down for the slots; bottom-up for the detail pane and glow row. The columns take
            // what is left between them, at least S(120).
            float gap = SharedUI.GiltFrameTheme.S(8f);
            float y = body.y;

            slotsHeader = new Rect(body.x, y, body.width, SharedUI.GiltFrameTheme.S(26f));
            y += slotsHeader.height;
            float slotH = SharedUI.GiltFrameTheme.S(66f);
            // The slots split the body width after three gaps between them.
            float slotW = (body.width - 3f * gap) / ItemRunes.LoadoutSlots;
            for (int i = 0; i < ItemRunes.LoadoutSlots; i++)
                SlotRects[i] = new Rect(body.x + i * (slotW + gap), y, slotW, slotH);
            y += slotH + gap;

            float detailH = SharedUI.GiltFrameTheme.S(96f);
            float glowH = SharedUI.GiltFrameTheme.S(40f);
            detail = new Rect(body.x, body.yMax - detailH, body.width, detailH);
            glowRow = new Rect(body.x, detail.y - gap - glowH, body.width, glowH);
            _colsRect = new Rect(body.x, y, body.width,
                Mathf.Max(SharedUI.GiltFrameTheme.S(120f), glowRow.y - gap - y));

            // Each row steps _rowH plus S(2) of spacing. The list area is the column height minus
            // the S(30) header. For example, a 400 px column with _rowH 38 gives listH 370 and
            // rowH 40, so 9 visible rows.
            float rowH = _rowH + SharedUI.GiltFrameTheme.S(2f);
            float listH = _colsRect.height - SharedUI.GiltFrameTheme.S(30f);
            visibleRows = Mathf.Max(1, Mathf.FloorToInt(listH / rowH));
            maxRows = 0;
            foreach (List<RuneDef> col in Columns)
            {
                maxRows = Mathf.Max(maxRows, col.Count);
            }

            // A half row under the list is a promise of more that the wheel can't keep.
            if (visibleRows > maxRows) visibleRows = maxRows;

            RuneHits.Clear();
            float cw = gap;
            // A scrollbar strip is reserved only when some column has more rows than fit. The
            // three columns share the remaining width with two gaps.
            float barW = maxRows > visibleRows ? SharedUI.GiltFrameTheme.S(8f) : 0f;
            float colW = (_colsRect.width - barW - 2f * cw) / 3f;
            for (int c = 0; c < 3; c++)
            {
                float cx = _colsRect.x + c * (colW + cw);
                List<RuneDef> col = Columns[c];
                for (int r = 0; r < visibleRows; r++)
                {
                    // The same scroll row applies to all columns; a shorter column simply stops
                    // early.
                    int idx = _scrollRow + r;
                    if (idx >= col.Count)
                    {
                        break;
                    }

                    // Rows start S(30) below the column top, under the headers that DrawColumns
                    // draws S(28) tall.
                    RuneHits.Add(new Hit { Rect = new Rect(cx, _colsRect.y + SharedUI.GiltFrameTheme.S(30f) + r * rowH, colW, _rowH), Rune = col[idx] });
                }
            }
            _colW = colW;
            _barW = barW;

            // LayoutGlow reads _resetStyle, so it depends on EnsureStyles having run earlier in
            // OnGUI.
            LayoutGlow(glowRow);
        }

        /// <summary>
        /// Lays the glow row out left to right: an S(120) label, twelve S(26) swatches with S(4)
        /// gaps, the preview square, an S(100) hex field, then the reset button, all centred
        /// vertically in the row.
        /// </summary>
        private static void LayoutGlow(Rect row)
        {
            float ss = SharedUI.GiltFrameTheme.S(26f);
            float sgap = SharedUI.GiltFrameTheme.S(4f);
            float x = row.x;
            float y = row.y + (row.height - ss) * 0.5f;
            _glowLabel = new Rect(x, row.y, SharedUI.GiltFrameTheme.S(120f), row.height);
            x += _glowLabel.width;
            for (int i = 0; i < SwatchRects.Length; i++)
            {
                SwatchRects[i] = new Rect(x, y, ss, ss);
                x += ss + sgap;
            }

            x += SharedUI.GiltFrameTheme.S(10f);
            _glowPreview = new Rect(x, y, ss, ss);
            x += ss + SharedUI.GiltFrameTheme.S(8f);
            _hexRect = new Rect(x, y - SharedUI.GiltFrameTheme.S(2f),
                SharedUI.GiltFrameTheme.S(100f), ss + SharedUI.GiltFrameTheme.S(4f));
            x += _hexRect.width + SharedUI.GiltFrameTheme.S(8f);
            // Sized to its text here, so a click tests the rect that is drawn.
            float resetW = Mathf.Max(SharedUI.GiltFrameTheme.S(80f), _resetStyle.CalcSize(new GUIContent(L("$runic_ui_reset"))).x + SharedUI.GiltFrameTheme.S(16f));
            _resetRect = new Rect(x, y - SharedUI.GiltFrameTheme.S(2f), resetW,
                ss + SharedUI.GiltFrameTheme.S(4f));
        }

        /// <summary>
        /// Returns the first row whose rect holds the point, or null with an empty rect. Only
        /// visible rows can be hit.
        /// </summary>
        private static RuneDef HitRune(Vector2 m, out Rect rect)
        {
            foreach (Hit h in RuneHits)
            {
                if (h.Rect.Contains(m))
                {
                    rect = h.Rect;
                    return h.Rune;
                }
            }

            rect = default;
            return null;
        }

        /// <summary>
        /// Returns the index of the slot under the point, or -1 when the point is over no slot.
        /// </summary>
        private static int SlotAt(Vector2 m)
        {
            for (int i = 0; i < SlotRects.Length; i++)
            {
                if (SlotRects[i].Contains(m))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Frame number of the last column rebuild; -1 forces a rebuild on the first call.
        /// </summary>
        private static int _columnsFrame = -1;
        // OnGUI fires several events a frame (Layout, Repaint, input): the columns
        // are sorted once per frame, not once per event.
        private static readonly List<RuneDef>[] Columns = { new List<RuneDef>(), new List<RuneDef>(), new List<RuneDef>() };

        /// <summary>
        /// Fills column c from RuneCatalog.OfAett for aett index c. Runes are sorted by tier, and
        /// runes of equal tier keep their order in RuneCatalog.All.
        /// </summary>
        private static void RefreshColumns()
        {
            if (_columnsFrame == Time.frameCount)
            {
                return;
            }

            _columnsFrame = Time.frameCount;
            for (int c = 0; c < 3; c++)
            {
                Columns[c].Clear();
                Columns[c].AddRange(RuneCatalog.OfAett((Aett)c).OrderBy(x => x.Tier).ThenBy(x => System.Array.IndexOf(RuneCatalog.All, x)));
            }
        }

        // Rune order isn't alphabetical — sort by tier — and the columns are
        // Freyr/Heimdall/Tyr.
        private static readonly string[] AettOrder = { "Freyr", "Heimdall", "Tyr" };

        /// <summary>
        /// Receives only non-repaint events. Left press on a row arms a possible drag and selects
        /// the rune. Release after a real drag drops the rune into the slot under the pointer;
        /// release without a drag on the same row slots it by ClickRune. Right release clears a
        /// slot or casts a rune.
        /// </summary>
        private static void HandleInput(Event e, Player player, ItemDrop.ItemData book, int visibleRows, int maxRows)
        {
            Vector2 m = e.mousePosition;
            if (e.type == EventType.ScrollWheel && _colsRect.Contains(m) && maxRows > visibleRows)
            {
                // Each wheel event moves exactly one row, whatever the delta size, and is clamped
                // to the scroll range.
                _scrollRow = Mathf.Clamp(_scrollRow + (e.delta.y > 0 ? 1 : -1), 0, maxRows - visibleRows);
                e.Use();
                return;
            }

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // Pressing anywhere outside the hex box also ends typing there, which lets number
                // keys reach HoverSlotKeys again.
                if (!_hexRect.Contains(m))
                    GUIUtility.keyboardControl = 0; // clicking away from the hex box leaves typing mode

                Rect rect;
                RuneDef r = HitRune(m, out rect);
                if (r != null)
                {
                    _dragRune = r.Id;
                    _dragFrom = m;
                    _dragging = false;
                    _detailRune = r.Id;
                    e.Use();
                    return;
                }

                int slot = SlotAt(m);
                string[] loadout = ItemRunes.GetLoadout(book);
                // A press on a filled slot only shows that rune's details; empty slots are
                // ignored.
                if (slot >= 0 && !string.IsNullOrEmpty(loadout[slot]))
                {
                    _detailRune = loadout[slot];
                    e.Use();
                }

                return;
            }

            if (e.type == EventType.MouseDrag && _dragRune != null && !_dragging)
            {
                // Squared distances avoid a square root. At scale 1 the limit is 36, so a 5,5 move
                // (50) starts a drag and a 4,4 move (32) does not.
                if ((m - _dragFrom).sqrMagnitude > SharedUI.GiltFrameTheme.S(6f) * SharedUI.GiltFrameTheme.S(6f))
                {
                    _dragging = true;
                }
            }

            // Drag events are consumed for as long as a rune is held, even below the threshold.
            if (e.type == EventType.MouseDrag && _dragRune != null)
            {
                e.Use();
            }

            // Everything except a left release with a rune held ends here. Among those, only a
            // right release does anything.
            if (e.type != EventType.MouseUp || e.button != 0 || _dragRune == null)
            {
                if (e.type == EventType.MouseUp && e.button == 1)
                {
                    int slot = SlotAt(m);
                    if (slot >= 0)
                    {
                        ItemRunes.SetLoadoutSlot(book, slot, "");
                        e.Use();
                        return;
                    }

                    Rect rect;
                    RuneDef r = HitRune(m, out rect);
                    if (r != null)
                    {
                        CastRune(player, r);
                        e.Use();
                    }
                }
                return;
            }

            // Drag state is cleared before acting, so it is reset even when the id no longer
            // resolves to a rune.
            RuneDef held = RuneCatalog.Get(_dragRune);
            bool wasDrag = _dragging;
            _dragRune = null;
            _dragging = false;
            if (held != null)
            {
                if (wasDrag)
                {
                    int slot = SlotAt(m);
                    if (slot >= 0)
                        Equip(player, book, held, slot);
                }
                else if (HitRune(m, out Rect rect) == held)
                    ClickRune(player, book, held);
            }

            e.Use();
        }

        /// <summary>
        /// Scales the colour channels by k and keeps alpha, so k 0.3 darkens without making the
        /// glyph transparent.
        /// </summary>
        private static Color Dim(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>
        /// Maps the rune's glyph index to a cell of the atlas, counting rows from the top, and
        /// flips the row because texture coordinates start at the bottom. With 8 columns and 4
        /// rows, index 10 gives column 2 and row 1, so the UV rect starts at u 0.25 and v 0.5.
        /// </summary>
        private static void DrawGlyph(Rect r, string runeId, Color tint)
        {
            int idx = RuneGlyphs.IndexOf(runeId);
            if (idx < 0)
            {
                return;
            }

            Texture2D atlas = RuneMaterials.Atlas;
            if (atlas == null)
            {
                return;
            }

            int col = idx % RuneRaster.Columns;
            int rowFromTop = idx / RuneRaster.Columns;
            float cellW = 1f / RuneRaster.Columns;
            float cellH = 1f / RuneRaster.Rows;
            // GUI.color is restored so the tint doesn't carry into later drawing.
            Color prev = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(r, atlas, new Rect(col * cellW, 1f - ((rowFromTop + 1) * cellH), cellW, cellH));
            GUI.color = prev;
        }

        /// <summary>
        /// Each slot shows its key label, then the rune's aett-coloured label and name, or the
        /// empty text. The slot is highlighted while a dragged rune hovers it or when it holds the
        /// detail rune.
        /// </summary>
        private static void DrawSlots(Event e, string[] loadout)
        {
            for (int i = 0; i < ItemRunes.LoadoutSlots; i++)
            {
                Rect r = SlotRects[i];
                RuneDef rune = RuneCatalog.Get(loadout[i]);
                bool dragTarget = _dragging && r.Contains(e.mousePosition);

                string label = rune != null ? L(rune.NameToken) : "";
                string text = "<color=#9A9182>" + RunicKeys.Slot(i) + "</color>\n"
                    + (rune != null
                        ? "<color=" + Hex(UIFeature.AettColor(rune.Aett)) + "><b>" + rune.Label + "</b></color>\n" + label
                        : "<color=#9A9182>" + L("$runic_ui_empty") + "</color>");

                GUIStyle style = dragTarget || (rune != null && rune.Id == _detailRune) ? _cellOn : _cell;
                style.Draw(r, new GUIContent(text), r.Contains(e.mousePosition), false, false, false);

                if (rune != null)
                {
                    // The glyph fills the slot height less S(14) and sits in the S(44) left
                    // padding of the cell style.
                    float side = r.height - SharedUI.GiltFrameTheme.S(14f);
                    DrawGlyph(new Rect(r.x + SharedUI.GiltFrameTheme.S(8f), r.y + (r.height - side) * 0.5f, side, side), rune.Id, UIFeature.AettColor(rune.Aett));
                }
            }
        }

        /// <summary>
        /// Draws each aett header with its skill level, then the visible rows from RuneHits. A
        /// scrollbar is added when rows overflow.
        /// </summary>
        private static void DrawColumns(Event e, Player player, HashSet<string> learned, string[] loadout, int visibleRows, int maxRows)
        {
            for (int c = 0; c < 3; c++)
            {
                Aett a = (Aett)c;
                // The same S(8) gap as LayoutAll, so headers line up over their rows.
                float cx = _colsRect.x + c * (_colW + SharedUI.GiltFrameTheme.S(8f));
                int skill = AettSkills.Level(player, a);
                GUI.Label(new Rect(cx, _colsRect.y, _colW, SharedUI.GiltFrameTheme.S(28f)), "<color=" + Hex(UIFeature.AettColor(a)) + ">" + UIFeature.AettName(a) + "</color>  "
                    + string.Format("<color={0}>{1} {2}</color>", "#9A9182", L("$runic_ui_skill"), skill), _header);
            }

            foreach (Hit h in RuneHits)
            {
                DrawRuneRow(e, player, h.Rect, h.Rune, learned.Contains(h.Rune.Id), loadout);
            }

            if (maxRows > visibleRows)
            {
                float track = _colsRect.y + SharedUI.GiltFrameTheme.S(30f);
                float height = visibleRows * (_rowH + SharedUI.GiltFrameTheme.S(2f));
                Rect bar = new Rect(_colsRect.xMax - _barW + SharedUI.GiltFrameTheme.S(2f),
                    track, SharedUI.GiltFrameTheme.S(4f), height);
                SharedUI.GiltFrameTheme.DrawFill(bar, new Color(0f, 0f, 0f, 0.4f));
                // Thumb height is track × visible / total, at least S(18), and its offset is the
                // scroll fraction. With 9 of 18 rows and a 360 px track, the thumb is 180 px and
                // sits at the bottom when _scrollRow is 9.
                float thumbH = Mathf.Max(SharedUI.GiltFrameTheme.S(18f), height * visibleRows / maxRows);
                float off = maxRows - visibleRows > 0 ? _scrollRow / (float)(maxRows - visibleRows) : 0f;
                SharedUI.GiltFrameTheme.DrawFill(new Rect(bar.x, bar.y + (height - thumbH) * off, bar.width, thumbH),
                    SharedUI.GiltFrameTheme.Metal(0.8f));
            }
        }

        /// <summary>
        /// Status is "unknown" for unlearned runes, the required level for learned but locked
        /// runes, and otherwise the slot key if loaded or "ready". Unlearned names show as ???.
        /// </summary>
        private static void DrawRuneRow(Event e, Player player, Rect row, RuneDef r, bool isLearned, string[] loadout)
        {
            bool ready = isLearned && AettSkills.CanUse(player, r);
            int slot = System.Array.IndexOf(loadout, r.Id);
            string status;
            if (!isLearned) status = "<color=#9A9182>" + L("$runic_ui_unknown") + "</color>";
            else if (!ready) status = string.Format("<color={0}>{1} {2}</color>", "#E0736B", L("$runic_ui_needs"), AettSkills.RequiredLevel(r.Tier));
            else status = slot >= 0 ? "<color=#87D278>" + RunicKeys.Slot(slot) + "</color>" : "<color=#87D278>" + L("$runic_ui_ready") + "</color>";

            string name = isLearned ? L(r.NameToken) : "???";
            string text = string.Format("<b>{0}</b>  <color={1}>T{2}</color>\n{3}  {4}", r.Label, "#9A9182", r.Tier, name, status);
            GUIStyle style = r.Id == _detailRune ? _cellOn : _cell;
            bool hover = row.Contains(e.mousePosition) && !_dragging;
            style.Draw(row, new GUIContent(text), hover, false, false, false);
            float glyphSize = row.height - SharedUI.GiltFrameTheme.S(8f);
            // Glyphs are full colour when ready, dimmed to 0.55 when learned but locked, and 0.3
            // when unknown. The row a rune is being dragged from draws its glyph at half alpha.
            Color glyphTint = ready ? UIFeature.AettColor(r.Aett) : Dim(UIFeature.AettColor(r.Aett), isLearned ? 0.55f : 0.3f);
            if (_dragging && _dragRune == r.Id) glyphTint.a = 0.5f;
            DrawGlyph(new Rect(row.x + SharedUI.GiltFrameTheme.S(6f), row.y + (row.height - glyphSize) * 0.5f, glyphSize, glyphSize), r.Id, glyphTint);
        }

        /// <summary>
        /// Shows a prompt when no rune is selected. Otherwise it shows label, name, tier, biome,
        /// cooldown class letter, the armour note and the spell and burst texts.
        /// </summary>
        private static void DrawDetail(Rect rect)
        {
            RuneDef r = RuneCatalog.Get(_detailRune);
            if (r == null)
            {
                GUI.Label(rect, "<color=#9A9182>" + L("$runic_ui_pick") + "</color>", _detail);
                return;
            }

            SharedUI.GiltFrameTheme.DrawRule(new Rect(rect.x, rect.y - SharedUI.GiltFrameTheme.S(2f), rect.width, 1f));
            // Any cooldown class other than Short or Medium is shown as L.
            string cd = r.Cooldown == CooldownClass.Short ? "S" : r.Cooldown == CooldownClass.Medium ? "M" : "L";
            string biome = L(r.BiomeToken);
            string armor = r.ArmorOk ? "  " + L("$runic_ui_armor_ok") : "";
            GUI.Label(rect,
                "<color=" + Hex(UIFeature.AettColor(r.Aett)) + "><b>" + r.Label + "</b></color> — " + L(r.NameToken) + "  "
                + string.Format("<color={0}>T{1} · {2} · {3}{4}</color>\n", "#9A9182", r.Tier, biome, cd, armor)
                + L("$runic_ui_spell") + ": " + L(r.SpellTextToken) + "\n" + L("$runic_ui_burst") + ": " + L(r.BurstTextToken),
                _detail);
        }

        /// <summary>
        /// Draws a label box with the glyph offset S(12), S(8) from the pointer, only while a drag
        /// is past the threshold.
        /// </summary>
        private static void DrawGhost(Event e)
        {
            if (!_dragging)
            {
                return;
            }

            RuneDef r = RuneCatalog.Get(_dragRune);
            if (r == null)
            {
                return;
            }

            Vector2 m = e.mousePosition;
            float w = SharedUI.GiltFrameTheme.S(190f);
            float h = SharedUI.GiltFrameTheme.S(34f);
            Rect ghost = new Rect(m.x + SharedUI.GiltFrameTheme.S(12f), m.y + SharedUI.GiltFrameTheme.S(8f), w, h);
            _ghost.Draw(ghost, new GUIContent("<color=" + Hex(UIFeature.AettColor(r.Aett)) + "><b>" + r.Label + "</b></color>"), false, false, false, false);
            DrawGlyph(new Rect(ghost.x + SharedUI.GiltFrameTheme.S(4f), ghost.y + SharedUI.GiltFrameTheme.S(3f), h - SharedUI.GiltFrameTheme.S(6f), h - SharedUI.GiltFrameTheme.S(6f)),
                r.Id, UIFeature.AettColor(r.Aett));
        }

        /// <summary>
        /// Acts only on a left release that does not end a rune drag. A swatch sets the colour and
        /// reset restores the default. Both null _hexShownFor and drop focus so the box reloads the
        /// new saved colour.
        /// </summary>
        private static void HandleGlowInput(Event e, Player player)
        {
            if (e.type != EventType.MouseUp || e.button != 0 || (_dragRune != null && _dragging))
            {
                return;
            }

            Vector2 m = e.mousePosition;
            for (int i = 0; i < SwatchRects.Length; i++)
            {
                if (SwatchRects[i].Contains(m))
                {
                    RunicGlowColor.Set(player, RunicGlowColor.Swatches[i]);
                    _hexShownFor = null;
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                    return;
                }
            }

            if (_resetRect.Contains(m))
            {
                RunicGlowColor.Reset(player);
                _hexShownFor = null;
                GUIUtility.keyboardControl = 0;
                e.Use();
            }
        }

        /// <summary>
        /// Runs on every event so the TextField receives key and mouse events. Drawing the
        /// swatches, preview and reset button happens only on Repaint.
        /// </summary>
        private static void DrawGlowRow(Player player, bool repaint)
        {
            float line = SharedUI.GiltFrameTheme.S(1f);

            Color saved = RunicGlowColor.Saved(player);
            string savedHex = ColorUtility.ToHtmlStringRGB(saved);
            // Tick reads this flag through HoverSlotKeys, so digits typed here don't also equip
            // runes.
            _hexFocused = GUI.GetNameOfFocusedControl() == HexControl;
            // Follow the saved colour while nobody's typing: a swatch or a reset
            // shows up here.
            if (!_hexFocused && _hexShownFor != savedHex)
            {
                _hex = savedHex;
                _hexShownFor = savedHex;
            }

            if (repaint)
            {
                GUI.Label(_glowLabel, L("$runic_ui_glow"), _header);
                for (int i = 0; i < SwatchRects.Length; i++)
                {
                    Color c = RunicGlowColor.Swatches[i];
                    SharedUI.GiltFrameTheme.DrawFill(SwatchRects[i], c);
                    // The swatch matching the saved colour's RGB hex gets a thicker gold outline.
                    bool current = ColorUtility.ToHtmlStringRGB(c) == savedHex;
                    SharedUI.GiltFrameTheme.DrawOutline(SwatchRects[i],
                        current ? SharedUI.GiltFrameTheme.GoldBright : new Color(0f, 0f, 0f, 0.7f), (current ? 2f : 1f) * line);
                }

                SharedUI.GiltFrameTheme.DrawFill(_glowPreview, saved);
                SharedUI.GiltFrameTheme.DrawOutline(_glowPreview, SharedUI.GiltFrameTheme.Metal(0.9f), 1f * line);
                GUIContent resetContent = new GUIContent(L("$runic_ui_reset"));
                _resetStyle.Draw(_resetRect, resetContent, _resetRect.Contains(Event.current.mousePosition), false, false, false);
            }

            GUI.SetNextControlName(HexControl);
            // A 7-character limit leaves room for a leading # and six hex digits.
            string typed = GUI.TextField(_hexRect, _hex, 7, SharedUI.GiltFrameTheme.Field);
            if (typed != _hex)
            {
                _hex = typed;
                // Only a parsable colour that differs from the saved one is stored. Half-typed
                // input leaves the saved colour alone, and null brings it back into the box once
                // the box loses focus. Setting _hexShownFor to the new value keeps the sync above
                // from overwriting what the user typed with the normalised form.
                _hexShownFor = null;
                if (RunicGlowColor.TryParseHex(typed, out Color c) && ColorUtility.ToHtmlStringRGB(c) != savedHex)
                {
                    RunicGlowColor.Set(player, c);
                    _hexShownFor = ColorUtility.ToHtmlStringRGB(c);
                }
            }
        }

        /// <summary>
        /// Builds the styles once, and again whenever GiltFrameTheme.Button is a different
        /// instance, since all the cell styles are copied from it and scaled with S.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_cell != null && _themeButton == SharedUI.GiltFrameTheme.Button) return;
            _themeButton = SharedUI.GiltFrameTheme.Button;

            _cell = new GUIStyle(SharedUI.GiltFrameTheme.Button)
            {
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(44f)), Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(6f)), Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(2f)), Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(2f))),
                margin = new RectOffset(0, 0, 0, 0)
            };

            // The selected style uses the active background for normal and hover, so a selected
            // row stays lit whether hovered or not.
            _cellOn = new GUIStyle(_cell);
            _cellOn.normal = _cellOn.active;
            _cellOn.hover = _cellOn.active;
            _cellOn.fontStyle = FontStyle.Bold;

            _header = new GUIStyle(SharedUI.GiltFrameTheme.Header) { richText = true, alignment = TextAnchor.MiddleLeft };
            _detail = new GUIStyle(SharedUI.GiltFrameTheme.Value) { richText = true, wordWrap = true, alignment = TextAnchor.UpperLeft };
            // A narrower left padding fits the smaller ghost glyph drawn S(4) in.
            _ghost = new GUIStyle(_cellOn) { padding = new RectOffset(Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(34f)), Mathf.RoundToInt(SharedUI.GiltFrameTheme.S(6f)), 0, 0) };
            _resetStyle = new GUIStyle(SharedUI.GiltFrameTheme.Button) { alignment = TextAnchor.MiddleCenter, margin = new RectOffset(0, 0, 0, 0) };

            // The row height is two lines of text at 300 px width, rounded up, and at least S(38).
            _rowH = Mathf.Max(SharedUI.GiltFrameTheme.S(38f), Mathf.Ceil(_cell.CalcHeight(new GUIContent("Ag\nAg"), 300f)));
        }

        /// <summary>
        /// Gives "#RRGGBB" for rich-text colour tags; alpha is dropped.
        /// </summary>
        internal static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
