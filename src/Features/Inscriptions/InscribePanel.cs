using System;
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;
using GiltFrameTheme = SharedUI.GiltFrameTheme;

namespace CalneVio.Features.Inscriptions
{
    /// <summary>The inscription panel. It docks beside the vanilla crafting panel while a runic
    /// station is open on the menu.</summary>
    internal static class InscribePanel
    {
        private static bool _open;
        // The station we opened for. Null until the player stands at one.
        private static CraftingStation _station;
        private static int _stationLevel;

        // What the player has chosen so far.
        private static ItemDrop.ItemData _item;
        private static RuneDef _rune;

        // What the two choices cost, counted on refresh rather than on every paint. Null is
        // the cost of nothing chosen.
        private static List<InscriptionCost.Line> _lines;
        private static RuneDef _linesRune;

        // Whether the confirm step is showing.
        private static bool _confirming;

        // Picker scroll positions. Kept across paints or every refresh snaps the lists back
        // to the top while the player is reading them.
        private static Vector2 _itemScroll, _runeScroll;

        /// <summary>The key this window's rect is published under, for the panels sharing
        /// the screen.</summary>
        internal const string MailKey = "InscribePanel";

        private static Rect _rect;

        // The player opened the window from its fold tab although it does not fit.
        private static bool _unfolded;

        // The last placement, re-measured every half second or when the screen size
        // changes (Place).
        private static Rect _placed;
        private static bool _placedFits;
        private static float _nextPlace;
        private static int _placedW, _placedH;

        /// <summary>Whether the window is drawn this frame, and its rect when it is.</summary>
        internal static bool Drawn { get; private set; }
        internal static Rect DrawnRect { get; private set; }

        // The picker styles, built from the theme rather than restyled over it.
        private static GUIStyle _themeButton;
        private static GUIStyle _cell, _cellOn, _act, _actMain, _hint, _detail;
        private static float _rowH, _actionH;

        // Availability marks, drawn rather than typed. Small white textures, tinted where
        // they are drawn.
        private static Texture2D _tick, _cross;

        // Clicks are noted here and carried out after the paint, so the layout does not
        // change mid-paint.
        private static Action _pending;

        // Next time the lists and terms are refreshed.
        private static float _nextRefresh;

        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        private static readonly List<RuneDef> Runes = new List<RuneDef>();

        // The fold tab's rect, set by Place when the window does not fit.
        private static Rect _tab;

        // The smallest the window may be made to fit beside the bench.
        private const float MinWidth = 300f;
        private const float MinHeight = 510f;


        private static void SetDrawn(bool drawn, Rect r = default(Rect))
        {
            Drawn = drawn;
            // DrawnRect keeps the last drawn rect while hidden.
            if (drawn) DrawnRect = r;
            // Published for the panels sharing the screen.
            RunicUiLayout.Publish(MailKey, drawn, r);
        }

        private static Texture2D TickMark()
        {
            // The marks are made once and cached; HideAndDontSave keeps them across scene loads.
            if (_tick != null) return _tick;
            return _tick = Mark(true);
        }

        private static Texture2D CrossMark()
        {
            if (_cross != null) return _cross;
            return _cross = Mark(false);
        }

        private static Texture2D Mark(bool tick)
        {
            // Made on first use, inside an OnGUI call.
            Texture2D tex = new Texture2D(24, 24, TextureFormat.RGBA32, false)
            {
                name = tick ? "Runic_Tick" : "Runic_Cross", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
            };

            // This must match the texture's 24×24, or SetPixels gets an array of the wrong length.
            const int n = 24;
            var px = new Color[n * n];

            // Coverage, not on/off: a plain threshold alpha-tests the strokes into jagged
            // runs.
            void Line(Vector2 a, Vector2 b)
            {
                for (var yy = 0; yy < n; yy++)
                    for (var xx = 0; xx < n; xx++)
                    {
                        // Distances are measured from pixel centres, hence the +0.5.
                        Vector2 p = new Vector2(xx + 0.5f, yy + 0.5f), ab = b - a;
                        // t is clamped to 0..1 so the distance is to the segment and not to the
                        // infinite line, which rounds the stroke ends.
                        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude),
                            d = Vector2.Distance(p, a + ab * t);
                        // Pixels within 1.4 px of the segment are solid and fade to nothing at 2.4
                        // px. For example, d = 1.9 gives an alpha of 0.5, so a stroke is about 2.8
                        // px solid with a 1 px soft edge.
                        float cov = Mathf.Clamp01(2.4f - d);
                        // Keeping the larger coverage rather than overwriting means that where two
                        // strokes meet, the joint keeps the stronger edge instead of being thinned
                        // by the second stroke's fringe.
                        if (cov > px[yy * n + xx].a) px[yy * n + xx] = new Color(1f, 1f, 1f, cov);
                    }
            }

            // The texture starts as transparent white. The max test above needs alpha 0 as its
            // floor, and white lets GUI.color tint the mark to any colour.
            for (var i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, 0f);

            if (tick)
            {
                Line(new Vector2(4, 12), new Vector2(9, 6));
                Line(new Vector2(9, 6), new Vector2(20, 18));
            }
            else
            {
                Line(new Vector2(5, 5), new Vector2(19, 19));
                Line(new Vector2(5, 19), new Vector2(19, 5));
            }

            tex.SetPixels(px);
            // No mipmaps are uploaded, matching the texture made without a mip chain.
            tex.Apply(false);
            return tex;
        }


        /// <summary>Closes the window and forgets the choices and the fold state.</summary>
        internal static void Close()
        {
            _open = false;
            _station = null;
            _item = null;
            _rune = null;
            _lines = null;
            _linesRune = null;
            _confirming = false;
            // A click noted before closing is dropped, so it cannot act on the cleared panel.
            _pending = null;
            _unfolded = false;
            // Zero forces placement to be re-measured on the next paint.
            _nextPlace = 0f;
            SetDrawn(false);
        }


        /// <summary>Watch for the panel: open whenever a runic station is the open one, close
        /// the moment the crafting view is left or the station changes.</summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            CraftingStation station = InventoryGui.IsVisible() ? InscriptionCost.CurrentRunicStation(p) : null;
            if (station == null)
            {
                if (_open) Close();
                return;
            }

            // A different station object counts as a new station.
            if (!_open || station != _station)
            {
                // Closed first, so nothing chosen at another station carries over
                Close();
                _open = true;
                _station = station;
                _nextRefresh = 0f; // and the term read follows at once, not on the next refresh
            }

            // Unscaled time keeps refreshing while the game's time scale is zero.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            // The level of what the player is standing at, re-read four times a second.
            _stationLevel = InscriptionCost.StationLevel(station);

            // Refresh the shortlists: the usable items the player carries, and the runes they
            // can choose between, in a stable order.
            Items.Clear();
            Items.AddRange(InscriptionCost.Candidates(p));

            Runes.Clear();
            foreach (var id in PlayerRunes.GetLearned(p))
            {
                RuneDef d = RuneCatalog.Get(id);
                // A learned rune that is not available is left out.
                if (d == null || !RuneCatalog.Available(d)) continue;

                // With an item chosen the list holds only what that item can take
                if (_item != null && !ItemRunes.CanInscribeWith(_item, d)) continue;
                Runes.Add(d);
            }
            // Ordinal comparison keeps the order independent of the culture, so rows do not
            // reshuffle.
            Runes.Sort((a, b) =>
                a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : a.Aett != b.Aett
                    ? a.Aett.CompareTo(b.Aett) : string.CompareOrdinal(a.Id, b.Id));

            // A chosen item or rune that left the list is quietly unchosen rather than left
            // dangling.
            if (_item != null && !Items.Contains(_item))
            {
                _item = null;
                _confirming = false;
            }

            // This check runs after the rune list was filtered by the chosen item, so picking an
            // item that cannot take the chosen rune unchooses the rune on this refresh.
            if (_rune != null && !Runes.Contains(_rune))
            {
                _rune = null;
                _confirming = false;
            }

            // Recounted on every refresh (see _lines).
            _lines = _rune != null && _item != null ? InscriptionCost.Cost(p, _rune) : null;
            _linesRune = _lines != null ? _rune : null;
        }


        /// <summary>Draws the panel: the item and rune pickers, the cost, and the confirm
        /// step, or the fold tab when the window does not fit.</summary>
        internal static void OnGUI()
        {
            if (!_open) return;

            Player p = Player.m_localPlayer;
            if (p == null) return;

            // The theme is re-read on every paint, and the styles below are checked against
            // it, so a swapped sheet moves the window's own GUIStyles with it.
            SharedUI.ThemeOptions opts = SharedUI.ThemeOptions.Default;
            opts.Frame = SharedUI.FrameStyle.Runic;
            GiltFrameTheme.EnsureBuilt(opts);
            EnsureStyles();

            // Placement is re-measured every half second, or at once when the screen size
            // changes.
            if (Time.unscaledTime >= _nextPlace || Screen.width != _placedW || Screen.height != _placedH)
            {
                _nextPlace = Time.unscaledTime + 0.5f;

                _placedW = Screen.width;
                _placedH = Screen.height;
                _placed = Place(out _placedFits);
            }

            _rect = _placed;
            bool fits = _placedFits;
            // The tab shows only when the window does not fit and the player has not unfolded it.
            if (!fits && !_unfolded)
            {
                // The tab reserves nothing.
                SetDrawn(false);
                DrawTab();
                // A tab click is noted in _pending, so it must also run on this path.
                RunPending();
                return;
            }

            SetDrawn(true, _rect);

            // An opaque back over the whole rect before any art draws, when the window is
            // shown although it does not fit.
            if (!fits) GiltFrameTheme.DrawFill(_rect, OpaqueBack);
            GiltFrameTheme.DrawWindow(_rect, L("$runic_inscr_title"));
            if (!fits)
            {
                // The hide button, top-right.
                float w = GiltFrameTheme.S(70f), h = _actionH;
                if (GUI.Button(new Rect(_rect.xMax - w - GiltFrameTheme.S(52f), _rect.y + GiltFrameTheme.S(26f), w, h),
                        L("$runic_inscr_hide"), _act))
                    _pending = delegate { _unfolded = false; };
            }

            GUILayout.BeginArea(GiltFrameTheme.Body(_rect));

            // The level of the station the player stands at.
            GUILayout.Label(string.Format("<color={0}>{1} · {2} {3}</color>",
                "#9A9182", L("$runic_station"), L("$runic_inscr_station_now"),
                _stationLevel), _hint);
            GUILayout.Space(GiltFrameTheme.S(4f));

            // The confirm step needs both choices. If a refresh drops one, the pickers show again.
            if (_confirming && _item != null && _rune != null)
                DrawConfirm(p);
            else
                DrawPickers(p);

            GUILayout.EndArea();

            GUI.Label(GiltFrameTheme.FooterLine(_rect), L("$runic_inscr_footer"), GiltFrameTheme.Footer);

            RunPending();
        }

        /// <summary>Carries out the click noted in _pending, after the paint.</summary>
        private static void RunPending()
        {
            if (_pending == null) return;
            // _pending is cleared before running, so an action that notes another click leaves it
            // for the next paint.
            Action act = _pending;
            _pending = null;
            act();
        }


        /// <summary>Where the fold tab sits.</summary>
        internal static Rect TabRect()
        {
            return _tab;
        }

        /// <summary>Where the fold tab goes: above or beside the crafting panel when there is
        /// room, else the free spot nearest its top-right corner.</summary>
        private static Rect PlaceTab(Rect craft, List<Rect> obstacles)
        {
            float w = GiltFrameTheme.S(150f), h = _actionH + GiltFrameTheme.S(6f);
            Vector2 anchor = new Vector2(craft.xMax, craft.yMin);
            var sides = new List<Rect>
            {
                new Rect(Mathf.Min(craft.xMax, Screen.width - 10f) - w, craft.yMin - h - 6f, w, h),
                new Rect(craft.xMin - w - 8f, craft.yMin, w, h)
            };

            foreach (Rect r in sides)
                if (OnScreen(r) && Free(r, obstacles, false, default(Rect))) return r;

            // No side fits: the nearest open spot, else the first side nudged clear of the
            // top edge.
            Rect best = default(Rect);
            float bestDist = float.MaxValue;
            const float step = 12f;
            // This grid search runs only when neither side is free. The squared distance is enough
            // for picking the nearest centre. On a 1920×1080 screen it tests on the order of ten
            // thousand rects.
            for (float y = 10f; y + h <= Screen.height - 10f; y += step)
            for (float x = 10f; x + w <= Screen.width - 10f; x += step)
            {
                Rect c = new Rect(x, y, w, h);
                float d = (c.center - anchor).sqrMagnitude;
                if (d < bestDist && Free(c, obstacles, false, default(Rect)))
                {
                    best = c;
                    bestDist = d;
                }
            }

            if (bestDist < float.MaxValue) return best;

            Rect corner = sides[0];
            // A spot pushed off the top falls back to the panel's top edge.
            if (corner.y < 6f) corner.y = craft.yMin;
            return corner;
        }

        /// <summary>Draws the fold tab; clicking it opens the window.</summary>
        private static void DrawTab()
        {
            if (GUI.Button(TabRect(), L("$runic_inscr_title") + "  «", _actMain))
                _pending = delegate { _unfolded = true; };
        }

        // The pickers: the item from what the player carries, the rune from what the player
        // knows, then the cost and the Inscribe button.
        private static void DrawPickers(Player p)
        {
            // The two lists share the height left after the rows around them.
            float listH = Mathf.Max(GiltFrameTheme.S(90f), (_rect.height - GiltFrameTheme.S(330f)) * 0.5f);

            GUILayout.Label(L("$runic_inscr_item"), GiltFrameTheme.Header);
            if (Items.Count == 0)
                GUILayout.Label(L("$runic_inscr_no_items"), _hint);
            else
            {
                _itemScroll = GUILayout.BeginScrollView(_itemScroll, GUILayout.Height(listH));
                for (var i = 0; i < Items.Count; i++)
                {
                    ItemDrop.ItemData it = Items[i];
                    bool on = it == _item;
                    // The grey colour tag stays open across the armour and equipped tags, so the
                    // closing tag must stay last.
                    string label = string.Format("{0}  <color={1}>★{2}",
                        L(it.m_shared.m_name), "#9A9182", it.m_quality)
                        + (ItemRunes.IsArmor(it) ? " · " + L("$runic_inscr_armor_tag") : "")
                        + (it.m_equipped ? " · " + L("$runic_inscr_equipped") : "") + "</color>";
                    if (GUILayout.Button(label, on ? _cellOn : _cell))
                    {
                        ItemDrop.ItemData pick = it;
                        // The change waits for RunPending because IMGUI paints twice per frame,
                        // once for layout and once to draw; changing the lists between the two
                        // passes would break GUILayout. Zeroing _nextRefresh makes the next Tick
                        // rebuild the rune list for the new item at once.
                        _pending = delegate { _item = pick; _lines = null; _nextRefresh = 0f; };
                    }
                }

                GUILayout.EndScrollView();
            }

            GUILayout.Space(GiltFrameTheme.S(6f));
            GUILayout.Label(L("$runic_inscr_rune"), GiltFrameTheme.Header);
            if (Runes.Count == 0)
                GUILayout.Label(L(_item != null ? "$runic_inscr_no_runes_item" : "$runic_inscr_no_runes"), _hint);
            else
            {
                _runeScroll = GUILayout.BeginScrollView(_runeScroll, GUILayout.Height(listH));
                for (var i = 0; i < Runes.Count; i++)
                {
                    RuneDef d = Runes[i];
                    bool on = d == _rune;
                    string aettHex = "#" + ColorUtility.ToHtmlStringRGB(InscriptionsFeature.AettColor(d.Aett));

                    // The rune's own colour, and its tier: a tier above the station's level
                    // is marked red with the level it needs.
                    string need = _stationLevel >= d.Tier ? string.Format("<color={0}>T{1}</color>", "#9A9182", d.Tier)
                        : string.Format("<color={0}>T{1} · {2} {3}</color>", "#E0736B", d.Tier,
                            L("$runic_inscr_station_level"), d.Tier);

                    if (GUILayout.Button(
                            "<color=" + aettHex + ">" + d.Label + "</color>  " + L(d.NameToken) + "  " + need,
                            on ? _cellOn : _cell))
                    {
                        RuneDef pick = d;
                        _pending = delegate { _rune = pick; _lines = null; _nextRefresh = 0f; };
                    }
                }

                GUILayout.EndScrollView();
            }


            GUILayout.Space(GiltFrameTheme.S(6f));

            // The cost of what is chosen; Inscribe is pressable only when it can be paid.
            bool ready;
            DrawSummary(p, out ready);

            // Inscribe opens the confirm step.
            if (InscriptionCost.Pending) GUILayout.Label(L("$runic_inscr_waiting"), _hint);
            // GUI.enabled is global IMGUI state and is reset below, or every later control would
            // draw disabled.
            GUI.enabled = ready && !InscriptionCost.Pending;
            if (GUILayout.Button(L("$runic_inscr_button"), _actMain))
                _pending = delegate { _confirming = true; };
            GUI.enabled = true;
        }

        // The burst text and the cost of the chosen item and rune; ready when all of it can
        // be paid at this station.
        private static void DrawSummary(Player p, out bool ready)
        {
            // Every early return leaves the button off.
            ready = false;

            if (_item == null)
            {
                GUILayout.Label(L("$runic_inscr_pick_item"), _hint);
                return;
            }

            if (_rune == null)
            {
                GUILayout.Label(L("$runic_inscr_pick_rune"), _hint);
                return;
            }

            // What the rune does. Armour reads its own words, and how many hits taken charge
            // its burst.
            bool armor = ItemRunes.IsArmor(_item);
            GUILayout.Label(L(armor ? "$runic_inscr_burst_armor" : "$runic_inscr_burst")
                + ": " + L(_rune.BurstTextToken), _detail);
            if (armor)
                GUILayout.Label(string.Format("<color={0}>{1} {2}</color>",
                    "#9A9182", InscriptionsFeature.ArmorHitsToBurst.Value, L("$runic_inscr_charge_taken")), _detail);

            GUILayout.Label(L("$runic_inscr_cost"), GiltFrameTheme.Header);

            // Until the cost has been counted for this rune, it reads as checking.
            ready = true;
            // _linesRune catches lines counted for an earlier rune. Lines are only recounted on
            // the next refresh, so without this check a switched rune would briefly show the old
            // rune's cost as payable.
            if (_lines == null || _linesRune != _rune)
            {
                GUILayout.Label(L("$runic_inscr_cost_checking"), _hint);
                ready = false;
            }
            else
                foreach (InscriptionCost.Line line in _lines)
                {
                    // A line with nothing needed is neither shown nor allowed to block ready.
                    if (line.Need <= 0) continue;
                    string tag = line.Met ? "#87D278" : "#E0736B";

                    GUILayout.BeginHorizontal();
                    // GUI.color tints every later draw, so it is saved and restored around the
                    // mark.
                    Color before = GUI.color;
                    GUI.color = line.Met ? new Color(0.53f, 0.82f, 0.47f) : new Color(0.88f, 0.45f, 0.42f);
                    GUILayout.Label(line.Met ? TickMark() : CrossMark(),
                        GUILayout.Width(_markSize), GUILayout.Height(_markSize));
                    GUI.color = before;
                    GUILayout.Label(string.Format("{0} × <color={1}>{2}</color>", line.Need, tag, line.Label), _detail);
                    GUILayout.EndHorizontal();
                    if (!line.Met) ready = false;
                }

            // A station below the rune's tier is said in red and keeps the button off.
            if (_stationLevel < _rune.Tier)
            {
                ready = false;
                GUILayout.Label(string.Format("<color={0}>{1} {2}</color>",
                    "#E0736B", L("$runic_inscr_station_level"), _rune.Tier), _detail);
            }
        }


        /// <summary>The confirm step: what will be inscribed, the warning and the cost again,
        /// with Confirm and Cancel. Confirm posts the request.</summary>
        private static void DrawConfirm(Player p)
        {
            string aettHex = "#" + ColorUtility.ToHtmlStringRGB(InscriptionsFeature.AettColor(_rune.Aett));
            GUILayout.Label(string.Format("{0}  ★{1}", L(_item.m_shared.m_name), _item.m_quality), GiltFrameTheme.Header);
            GUILayout.Label(string.Format("<color={0}>{1}</color> · {2} · {3} T{4}",
                aettHex, _rune.Label, L(_rune.NameToken), InscriptionsFeature.AettName(_rune.Aett), _rune.Tier), _detail);

            GUILayout.Space(GiltFrameTheme.S(8f));
            GUILayout.Label("<color=#E0736B>" + L("$runic_inscr_warning") + "</color>", _detail);
            GUILayout.Space(GiltFrameTheme.S(8f));

            // The cost again, at the moment of confirming.
            bool ready;
            DrawSummary(p, out ready);
            GUILayout.FlexibleSpace();

            bool waiting = InscriptionCost.Pending;
            if (waiting) GUILayout.Label(L("$runic_inscr_waiting"), _hint);

            GUILayout.BeginHorizontal();
            GUI.enabled = ready && !waiting;
            if (GUILayout.Button(L("$runic_inscr_confirm"), _actMain))
                _pending = delegate { Confirm(p); };
            GUILayout.Space(Gap);
            // Cancel is off while waiting, because closing the confirm step would not stop a
            // request already sent.
            GUI.enabled = !waiting; // Cancel never cancels a request already gone
            if (GUILayout.Button(L("$runic_inscr_cancel"), _act, GUILayout.Width(GiltFrameTheme.S(110f))))
                _pending = delegate { _confirming = false; };
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        private static void Confirm(Player p)
        {
            // Remembered: the choices may change before the answer arrives
            ItemDrop.ItemData item = _item;
            RuneDef rune = _rune;
            string hold;
            // A true result means the request went out and the callback answers later. A false
            // result means it was held back, and hold carries the reason shown below.
            if (InscriptionCost.RequestInscribe(p, item, rune, delegate(bool ok, string msg)
                {
                    Player pl = Player.m_localPlayer;
                    if (pl != null) pl.Message(MessageHud.MessageType.Center, L(msg));
                    // A landed inscription clears the choices it used.
                    if (ok && _item == item) _item = null;
                    if (ok && _rune == rune) _rune = null;
                    _confirming = false;
                    _nextRefresh = 0f;
                }, out hold))
                return;

            p.Message(MessageHud.MessageType.Center, L(hold));
            _confirming = false;
            _nextRefresh = 0f;
        }

        /// <summary>Where the window goes: beside the crafting panel on whichever side has
        /// room, smaller if need be, else any free spot. When not even the smallest size
        /// fits, fits is false and the fold tab is placed.</summary>
        internal static Rect Place(out bool fits)
        {
            fits = true;
            float cw = Mathf.Min(GiltFrameTheme.S(440f), Screen.width - 20f);
            float ch = Mathf.Min(GiltFrameTheme.S(640f), Screen.height - 40f);

            InventoryGui gui = InventoryGui.instance;
            RectTransform craft = gui != null ? gui.m_crafting : null;

            // No crafting panel on screen: the right edge, centred.
            if (craft == null || !craft.gameObject.activeInHierarchy) return new Rect(Screen.width - cw - 20f, (Screen.height - ch) * 0.5f, cw, ch);

            // The crafting panel's own box on screen.
            Rect seat = ScreenRect(craft);

            // Everything else on screen, and the spell bar when it is up.
            List<Rect> obstacles = Obstacles();
            bool barUp;
            Rect barR;
            barUp = RunicUiLayout.TryRead("SpellBar", out barR);

            // The minimum a window on this sheet may be
            float boxW = Mathf.Min(GiltFrameTheme.S(MinWidth), cw), boxH = Mathf.Min(GiltFrameTheme.S(MinHeight), ch);

            // Two passes: the first keeps clear of the spell bar, the second does not.
            for (int pass = 0; pass < 2; pass++)
            {
                bool avoidBar = pass == 0 && barUp;
                // The last placement stands while it is still free.
                if (_placedFits && _placed.width > 0f && OnScreen(_placed) && Free(_placed, obstacles, avoidBar, barR))
                    return _placed;

                // Right of the panel, then left of it, shrinking as needed
                for (float th = ch; th >= boxH - 0.5f; th -= 40f)
                {
                    // The outer Max keeps the clamp range from inverting when th is taller than
                    // the screen allows; the top is then pinned at 10.
                    float ty = Mathf.Clamp(seat.yMin, 10f, Mathf.Max(10f, Screen.height - th - 10f));
                    for (float tw = cw; tw >= boxW - 0.5f; tw -= 20f)
                    {
                        // The right side tries only the spot hard against the panel, so OnScreen
                        // guards against running off the right edge.
                        Rect t = new Rect(seat.xMax + 12f, ty, tw, th);
                        if (OnScreen(t) && Free(t, obstacles, avoidBar, barR)) return t;
                    }

                    for (float tw = cw; tw >= boxW - 0.5f; tw -= 20f)
                    for (float x = seat.xMin - 12f - tw; x >= 10f; x -= 10f)
                    {
                        Rect t = new Rect(x, ty, tw, th);
                        if (Free(t, obstacles, avoidBar, barR)) return t;
                    }
                }

                // Neither side clears it: any other free space on screen.
                for (float th = ch; th >= boxH - 0.5f; th -= 60f)
                for (float tw = cw; tw >= boxW - 0.5f; tw -= 40f)
                for (float y = 10f; y + th <= Screen.height - 10f; y += 24f)
                for (float x = Screen.width - 10f - tw; x >= 10f; x -= 24f)
                {
                    Rect t = new Rect(x, y, tw, th);
                    if (Free(t, obstacles, avoidBar, barR)) return t;
                }
            }

            // No room at all: the window folds to its tab.
            fits = false;
            _tab = PlaceTab(seat, obstacles);
            // Even when nothing fits, a full-size rect at the right edge is returned, for when the
            // player unfolds the window from its tab.
            return new Rect(Screen.width - cw - 10f, Mathf.Clamp(seat.yMin, 10f, Mathf.Max(10f, Screen.height - ch - 10f)), cw, ch);
        }

        private static bool OnScreen(Rect r)
        {
            return r.xMin >= 9.5f && r.yMin >= 9.5f
                   && r.xMax <= Screen.width - 9.5f && r.yMax <= Screen.height - 9.5f;
        }

        /// <summary>Whether a rect, grown by a 6px clearance, misses every obstacle, and the
        /// spell bar when asked to avoid it.</summary>
        private static bool Free(Rect r, List<Rect> obstacles, bool avoidBar, Rect bar)
        {
            // The spell bar is tested unpadded, while obstacles get the 6 px clearance. A 300-wide
            // rect at x = 100 is tested as 94..406.
            if (avoidBar && r.Overlaps(bar)) return false;
            Rect padded = new Rect(r.x - 6f, r.y - 6f, r.width + 12f, r.height + 12f);
            foreach (Rect o in obstacles)
                if (padded.Overlaps(o)) return false;
            return true;
        }

        /// <summary>The screen geometry of everything the game's canvases are drawing, as
        /// rects. The canvases are searched fresh each time, because windows come and
        /// go.</summary>
        internal static List<Rect> Obstacles()
        {
            var rects = new List<Rect>();
            Transform selfCanvas = Hud.instance != null ? Hud.instance.transform : null;
            float screenArea = Screen.width * (float)Screen.height;

            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only root canvases are walked, since GetComponentsInChildren already reaches the
                // nested ones. World-space canvases have no fixed screen box.
                if (!c.isRootCanvas || !c.enabled || c.renderMode == RenderMode.WorldSpace) continue;
                // Passing false leaves out inactive objects.
                foreach (UnityEngine.UI.Graphic g in c.GetComponentsInChildren<UnityEngine.UI.Graphic>(false))
                {
                    // The visible ones only: an invisible tree is no obstacle
                    if (!Visible(g)) continue;

                    // The HUD's own graphics are no obstacle.
                    if (selfCanvas != null && g.transform.IsChildOf(selfCanvas)) continue;

                    // Nor are tooltips.
                    if (InTooltip(g.transform)) continue;

                    Rect r = ScreenRect(g.rectTransform);

                    // Hairlines and fillers thinner than 4px are skipped.
                    if (r.width < 4f || r.height < 4f) continue;

                    // A rect half the screen or more is a fullscreen fog/backdrop, not
                    // something to avoid
                    if (r.width * r.height > screenArea * 0.5f) continue;
                    // Rects wholly off screen are skipped.
                    if (r.xMax < 0 || r.yMax < 0 || r.xMin > Screen.width || r.yMin > Screen.height) continue;
                    rects.Add(r);
                }
            }

            // A rect inside another's is dropped
            rects.Sort((a, b) => (b.width * b.height).CompareTo(a.width * a.height));
            var kept = new List<Rect>();
            foreach (Rect r in rects)
            {
                bool inside = false;
                foreach (Rect k in kept)
                    if (k.xMin <= r.xMin + 0.5f && k.yMin <= r.yMin + 0.5f
                        && k.xMax >= r.xMax - 0.5f && k.yMax >= r.yMax - 0.5f) { inside = true; break; }
                if (!inside) kept.Add(r);
            }

            return kept;
        }

        /// <summary>Whether a graphic is going to draw the pixels it holds: enabled, not
        /// effectively transparent, and not culled by its canvas.</summary>
        internal static bool Visible(UnityEngine.UI.Graphic g)
        {
            // The 0.05 floors treat nearly transparent graphics as invisible.
            return g.enabled && g.color.a >= 0.05f
                   && g.canvasRenderer != null && !g.canvasRenderer.cull
                   && g.canvasRenderer.GetInheritedAlpha() >= 0.05f;
        }

        /// <summary>Whether the transform lies under a tooltip.</summary>
        private static bool InTooltip(Transform t)
        {
            // Within eight levels of the source, by name.
            for (int n = 0; t != null && n < 8; n++, t = t.parent)
                if (t.name.IndexOf("tooltip", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>A transform's rect as screen pixels, top-left origin: overlay canvases
        /// ignore the camera, the others use their world camera.</summary>
        internal static Rect ScreenRect(RectTransform rt)
        {
            // Corners, never the rect plus pivot, so a rotated rect still gives its true
            // extent
            var wc = new Vector3[4];
            rt.GetWorldCorners(wc);
            Canvas rootCanvas = rt.GetComponentInParent<Canvas>(true);
            if (rootCanvas != null) rootCanvas = rootCanvas.rootCanvas;
            // Overlay canvases take a null camera here; the others need their world camera to
            // project.
            Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;
            // wc[0] is the bottom-left corner and wc[2] the top-right one.
            Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, wc[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, wc[2]);
            // IMGUI's origin is top-left, so y is flipped. On a 1080 screen, min.y 100 and max.y
            // 300 become 780..980.
            return Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        }


        // ---- Drawing -------------------------------------------------------

        /// <summary>Gap between the confirm buttons.</summary>
        private static float Gap { get { return GiltFrameTheme.S(8f); } }

        private static void EnsureStyles()
        {
            // The reference comparison rebuilds every style when the theme hands out a new Button
            // style, which is how a swapped sheet reaches these copies.
            if (_cell != null && _themeButton == GiltFrameTheme.Button) return;

            _themeButton = GiltFrameTheme.Button;

            // Height from measurement, not from a guess at padding.
            var measure = new GUIContent("Ag");
            // "Ag" measures both an ascender and a descender. The row is as tall as the taller of
            // the two theme styles.
            _rowH = Mathf.Ceil(Mathf.Max(GiltFrameTheme.Button.CalcHeight(measure, 200f),
                GiltFrameTheme.Value.CalcHeight(measure, 200f)));
            _actionH = Mathf.Ceil(Mathf.Max(_rowH, GiltFrameTheme.Primary.CalcHeight(measure, 200f)));

            // The theme's own padding, except on the side the label starts at.
            RectOffset rp = GiltFrameTheme.Button.padding;

            _cell = InRow(GiltFrameTheme.Button, _rowH);
            _cell.alignment = TextAnchor.MiddleLeft;
            _cell.richText = true;
            _cell.wordWrap = false; // the long pick labels below
            _cell.padding = new RectOffset(Mathf.RoundToInt(GiltFrameTheme.S(10f)), rp.right, rp.top, rp.bottom);

            // The selected row: the sheet's own pressed art.
            _cellOn = new GUIStyle(_cell);
            // The selected row reuses the sheet's pressed background, so the choice reads as held
            // down.
            _cellOn.normal.background = GiltFrameTheme.Button.active.background;
            _cellOn.hover.background = GiltFrameTheme.Button.active.background;
            _cellOn.normal.textColor = GiltFrameTheme.GoldBright;
            _cellOn.hover.textColor = GiltFrameTheme.GoldBright;

            _act = InRow(GiltFrameTheme.Button, _actionH);
            _actMain = InRow(GiltFrameTheme.Primary, _actionH);

            // The cost marks, at text height.
            _markSize = Mathf.Ceil(_rowH * 0.8f);

            _hint = Wrapped(GiltFrameTheme.Note);
            _hint.richText = true;
            _detail = Wrapped(GiltFrameTheme.Value);
            _detail.richText = true;
        }

        private static GUIStyle InRow(GUIStyle from, float height)
        {
            var s = new GUIStyle(from) { fixedHeight = height, margin = new RectOffset(0, 0, 2, 2) };
            // Top and bottom left alignments become middle left so text centres in the fixed
            // height; other alignments are kept.
            if (s.alignment == TextAnchor.UpperLeft || s.alignment == TextAnchor.LowerLeft)
                s.alignment = TextAnchor.MiddleLeft;
            return s;
        }

        private static GUIStyle Wrapped(GUIStyle from)
        {
            return new GUIStyle(from)
            {
                alignment = TextAnchor.UpperLeft, wordWrap = true, fixedHeight = 0f,
                margin = new RectOffset(0, 0, 1, 3)
            };
        }

        // Localized text, or the token itself before localization is up
        private static string L(string token)
        {
            // Before Localization exists, tokens show raw.
            return global::Localization.instance != null ? global::Localization.instance.Localize(token) : token;
        }

        // The opaque back drawn under the window when it is shown although it does not fit.
        private static readonly Color OpaqueBack = new Color(0.09f, 0.07f, 0.05f, 1f);

        // Mark size on the screen (measured in EnsureStyles)
        private static float _markSize = 16f;
    }
}
