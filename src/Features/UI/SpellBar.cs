using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CalneVio.Core;

namespace CalneVio.Features.UI;

/// <summary>
/// The equipped loadout, read from the HUD so it can be glanced at mid-fight. Each slot shows
/// its key, the rune's stave glyph and name, and wipes with a countdown; the row above the
/// slots shows how close the next volley is.
/// </summary>
internal static class SpellBar
{
    internal const string BarName = "Runic Spell Bar";
    internal const float DefaultOffsetY = 244f;

    private const float Cell = 52f;
    private const float Gap = 6f;
    /// <summary>
    /// 4 × 52 + 3 × 6 = 226 units across four slots and three gaps.
    /// </summary>
    private static float Width => ItemRunes.LoadoutSlots * Cell + 3f * Gap;

    // The charge row sits just above the slots.
    private const float RowGap = 4f;
    private const float PipH = 7f;
    private const float PipGap = 3f;
    private const float PipMaxW = 16f;

    private sealed class SlotView
    {
        public Image Well;
        public Image Rim;
        public Image Glyph;
        public Image Wipe;
        public TextMeshProUGUI Key;
        public TextMeshProUGUI Name;
        public TextMeshProUGUI Timer;
        public string KeyText;

        // String.Empty is a valid rune-free slot, so nothing slot-like may be empty at start.
        public string Rune = "\0";
        public int TimerValue = -1;
    }

    private static RectTransform _bar;
    private static RectTransform _pipRow;
    private static Image _moveFrame;
    private static Canvas _barCanvas;
    private static GraphicRaycaster _barRaycaster;
    private static bool _onTop;
    private static TextMeshProUGUI _moveHint;
    private static bool _dragging;
    private static Vector2 _placedAt;
    private static Vector2 _dragStartLocal;
    private static Vector2 _dragStartPos;
    private static Color _pipColor;
    private static int _builtForHud;
    private static TMP_Text _sample;
    private static readonly SlotView[] Slots = new SlotView[ItemRunes.LoadoutSlots];
    private static readonly List<Image> Pips = new();
    private static int _pipCount = -1;
    private static int _pipFilled = -1;
    private static int _hintState = -1;

    /// <summary>
    /// Both tests are needed: "is not null" catches a real null reference, while Unity's overloaded
    /// != also reports a destroyed object as null.
    /// </summary>
    private static bool IsAlive(Object o) => o is not null && o != null;

    /// <summary>
    /// True when VikingOS moved the bar after we did. The write does not announce itself, so
    /// this reads that it has diverged from what we last placed.
    /// </summary>
    internal static bool HeldElsewhere { get; private set; }

    /// <summary>
    /// True when the bar was hidden because another mod's panel was drawn over it. The
    /// Inscribe panel needs this: it sits where VikingOS pushes the bar, so a bar that stayed
    /// up would be drawn straight over it. Reads stay fresh up to one LateUpdate old, which a
    /// panel that opens mid-combat tolerates trivially.
    /// </summary>
    internal static bool UnderPanel { get; private set; }

    internal static void Build(Hud hud)
    {
        if (hud == null || hud.m_rootObject == null)
        {
            return;
        }

        // Recorded before the early returns, so LateUpdate rebuilds only when Hud.instance turns
        // out to be a different instance from this one.
        _builtForHud = hud.GetInstanceID();

        // Keep the existing bar while it still sits under this HUD rather than building a
        // second one.
        if (IsAlive(_bar) && _bar.parent == hud.m_rootObject.transform)
        {
            return;
        }

        Transform root = hud.m_rootObject.transform;
        _sample = hud.m_hoverName != null && hud.m_hoverName.font != null
            ? hud.m_hoverName
            : root.GetComponentInChildren<TMP_Text>(true);

        _bar = NewRect(BarName, root);
        _bar.anchorMin = _bar.anchorMax = new Vector2(0.5f, 0f);
        _bar.pivot = new Vector2(0.5f, 0f);
        // Height is 52 + 4 + 7 = 63 units: the slot row, the gap, then the charge row.
        _bar.sizeDelta = new Vector2(Width, Cell + RowGap + PipH);

        // The row holds the slots and starts at y=0, so the ribbon sits on the Hud's original
        // anchor and a default-offset bar is exactly where an unmoved install already had it.
        RectTransform row = NewRect("Runic spell slots", _bar);
        row.anchorMin = row.anchorMax = row.pivot = Vector2.zero;
        row.anchoredPosition = Vector2.zero;
        row.sizeDelta = new Vector2(Width, Cell);

        for (int i = 0; i < Slots.Length; i++)
        {
            Slots[i] = BuildSlot(row, i);
        }

        _pipRow = NewRect("Runic charge", _bar);
        _pipRow.anchorMin = _pipRow.anchorMax = _pipRow.pivot = Vector2.zero;
        _pipRow.anchoredPosition = new Vector2(0f, Cell + RowGap);
        _pipRow.sizeDelta = new Vector2(Width, PipH);
        Pips.Clear();
        // -1 matches no real count, so the first RefreshCharge always lays out and colours the
        // pips.
        _pipCount = _pipFilled = -1;

        _moveFrame = Fill(_bar, "Runic spell bar move frame", HudArt.Rim(), new Vector2(-6f, -6f));
        _moveFrame.type = Image.Type.Sliced;
        _moveFrame.color = new Color(HudArt.Gold.r, HudArt.Gold.g, HudArt.Gold.b, 0.75f);

        _moveHint = Text(_bar, 12f, TextAlignmentOptions.Bottom, HudArt.Gold, Vector2.zero);
        _moveHint.gameObject.name = "Runic spell bar move hint";
        RectTransform hintRt = _moveHint.rectTransform;
        hintRt.anchorMin = new Vector2(0f, 1f);
        hintRt.anchorMax = new Vector2(1f, 1f);
        hintRt.pivot = new Vector2(0.5f, 0f);
        hintRt.offsetMin = new Vector2(-60f, 8f);
        hintRt.offsetMax = new Vector2(60f, 26f);
        // The new hint holds no text yet, so the cached state of an earlier bar is dropped.
        _hintState = -1;
        ShowMoveMode(false);

        // The bar lives in the Hud canvas, which the vanilla draws put on the top canvas in
        // sorting order: a bar dragged down onto them painted straight over them. Its own
        // canvas and raycaster, off until it has to leave that tree, keep the bar and its
        // frame above whatever lands on it.
        _barCanvas = _bar.gameObject.AddComponent<Canvas>();
        _barRaycaster = _bar.gameObject.AddComponent<GraphicRaycaster>();
        // Off by default so the bar takes no clicks outside move mode; SetOnTop turns it on
        // together with override sorting.
        _barRaycaster.enabled = false;
        _onTop = false;
        ApplyPlacement();
        // Starts hidden; LateUpdate shows it once a player has a spellbook or an inscribed weapon.
        _bar.gameObject.SetActive(false);
    }

    private static void ShowMoveMode(bool on)
    {
        // The frame, and its raycast target, appear only when the drag can be ours; a bar held
        // elsewhere shows the hint text alone.
        bool framed = on && !HeldElsewhere;
        if (IsAlive(_moveFrame) && _moveFrame.gameObject.activeSelf != framed)
        {
            _moveFrame.gameObject.SetActive(framed);
        }

        if (IsAlive(_moveFrame))
        {
            _moveFrame.raycastTarget = framed;
        }

        SetOnTop(on);

        if (!IsAlive(_moveHint))
        {
            return;
        }

        if (_moveHint.gameObject.activeSelf != on)
        {
            _moveHint.gameObject.SetActive(on);
        }

        // _hintState caches the text shown, so the localized string is rebuilt only when the held
        // state flips, not every frame.
        int state = HeldElsewhere ? 1 : 0;
        if (on && state != _hintState)
        {
            _hintState = state;
            string key = state == 1 ? "$runic_ui_bar_held" : "$runic_ui_bar_move_hint";
            _moveHint.text = Localization.instance != null
                ? Localization.instance.Localize(key)
                : state == 1
                    ? "Placed by another layout mod (VikingOS: F10)."
                    : "Drag to move. Right-click to reset.";
        }
    }

    private static void SetOnTop(bool on)
    {
        // Skipped while the bar is inactive; LateUpdate calls ShowMoveMode every frame it is
        // shown, so the change catches up.
        if (!IsAlive(_barCanvas) || !_bar.gameObject.activeInHierarchy)
        {
            return;
        }

        if (!on)
        {
            if (_onTop)
            {
                _barCanvas.overrideSorting = false;
                _barRaycaster.enabled = false;
                _onTop = false;
            }

            return;
        }

        int order = OrderAbove();
        // Reapplied whenever the order moves, since an overlay that opens later over the bar
        // raises OrderAbove.
        if (!_onTop || !_barCanvas.overrideSorting || _barCanvas.sortingOrder != order)
        {
            _barCanvas.overrideSorting = true;
            _barCanvas.sortingOrder = order;
            _barRaycaster.enabled = true;
            _onTop = true;
        }
    }

    // The scan that sets this order is the only per-frame cost the bar would add, so it is
    // rerun at most twice a second.
    private static float _nextOrderCheck;
    private static int _orderAbove;

    private static int OrderAbove()
    {
        // Uses unscaled time so the 0.5 s throttle still runs while the game is paused.
        if (Time.unscaledTime < _nextOrderCheck)
        {
            return _orderAbove;
        }

        _nextOrderCheck = Time.unscaledTime + 0.5f;

        int above;
        Canvas own = _bar.GetComponentInParent<Canvas>(true);
        // The floor is the Hud root canvas order, so the bar never drops below its own tree.
        above = own is not null && own.rootCanvas != null ? own.rootCanvas.sortingOrder : 0;
        if (BarRect(out Rect mine))
        {
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Skips the bar's own canvas, canvases nested inside it, world-space canvases and
                // any canvas already below the floor.
                if (canvas == _barCanvas || !canvas.enabled
                    || canvas.renderMode == RenderMode.WorldSpace
                    || canvas.transform.IsChildOf(_bar)
                    || canvas.sortingOrder < above)
                {
                    continue;
                }

                foreach (Graphic g in canvas.GetComponentsInChildren<Graphic>(false))
                {
                    // Graphics owned by a nested canvas are left to that canvas's own pass;
                    // near-transparent or culled ones do not count as covering.
                    if (g.canvas != canvas || !g.enabled || g.color.a < 0.05f
                        || g.canvasRenderer.cull)
                    {
                        continue;
                    }

                    if (ScreenRect(g.rectTransform).Overlaps(mine))
                    {
                        above = Mathf.Max(above, canvas.sortingOrder);
                        // One overlapping graphic is enough to lift the floor to this canvas.
                        break;
                    }
                }
            }
        }

        // One above the highest overlapping canvas; with no overlap this is the root order + 1.
        _orderAbove = above + 1;
        return _orderAbove;
    }

    // The bar is ours to move: ours, visible, the inventory is open, and nobody else wrote it.
    private static bool Movable =>
        IsAlive(_bar) && _bar.gameObject.activeInHierarchy
        && InventoryGui.IsVisible() && !HeldElsewhere;

    /// <summary>
    /// Drag to move and right-click to reset while the inventory is open, read from the
    /// IMGUI mouse events.
    /// </summary>
    internal static void OnGUI()
    {
        Event ev = Event.current;
        if (ev == null)
        {
            return;
        }

        if (!Movable)
        {
            if (_dragging)
            {
                EndDrag();
            }

            return;
        }

        if (!ev.isMouse)
        {
            return;
        }

        RectTransform parent = _bar.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        Canvas canvas = _bar.GetComponentInParent<Canvas>();
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        // IMGUI counts y from the top; the UI counts it from the bottom.
        Vector2 screen = new(ev.mousePosition.x, Screen.height - ev.mousePosition.y);

        switch (ev.type)
        {
            case EventType.MouseDown:
                // An item being dragged in the inventory keeps the mouse, so the bar does not
                // start a drag under it.
                if (InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null)
                {
                    return;
                }

                if (!RectTransformUtility.RectangleContainsScreenPoint(_bar, screen, cam))
                {
                    return;
                }

                if (ev.button == 1)
                {
                    // Right-click only writes the default offsets to config; the bar is not moved
                    // here.
                    UIFeature.BarOffsetX.Value = 0f;
                    UIFeature.BarOffsetY.Value = DefaultOffsetY;
                    ev.Use();
                    return;
                }

                if (ev.button != 0)
                {
                    return;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, cam,
                        out _dragStartLocal))
                {
                    return;
                }

                // The drag is applied relative to where it began, so the bar does not jump to
                // centre on the cursor.
                _dragStartPos = _bar.anchoredPosition;
                _dragging = true;
                ev.Use();
                break;

            case EventType.MouseDrag:
                if (!_dragging)
                {
                    return;
                }

                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, cam,
                        out Vector2 now))
                {
                    _bar.anchoredPosition = ClampToParent(_dragStartPos + (now - _dragStartLocal), parent);
                }

                // Consumed even when the point conversion fails, so the drag does not fall through
                // to other IMGUI handlers.
                ev.Use();
                break;

            case EventType.MouseUp:
                if (!_dragging)
                {
                    return;
                }

                EndDrag();
                ev.Use();
                break;
        }
    }

    // A rect transform in the same top-left screen space the Inscribe panel announces.
    private static Rect ScreenRect(RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);

        Canvas c = rt.GetComponentInParent<Canvas>(true);
        if (c != null)
        {
            c = c.rootCanvas;
        }
        Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay
            ? c.worldCamera
            : null;

        // corners[0] is bottom-left, [2] top-right; the y flip is done after, so MinMax is
        // handed (left, top-of-screen, right, bottom-of-screen).
        Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        // E.g. a bar spanning y 100–163 on a 1080 px screen becomes top 917, bottom 980.
        return Rect.MinMaxRect(lo.x, Screen.height - hi.y, hi.x, Screen.height - lo.y);
    }

    // The bar in top-left screen space, with 30 units of headroom above it converted to
    // screen pixels by the bar's own on-screen scale.
    private static bool BarRect(out Rect r)
    {
        Vector3[] corners = new Vector3[4];
        _bar.GetWorldCorners(corners);

        Canvas c = _bar.GetComponentInParent<Canvas>(true);
        if (c != null)
        {
            c = c.rootCanvas;
        }
        Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay
            ? c.worldCamera
            : null;

        Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);

        // 30 units scaled by pixels per unit: a 63-unit bar drawn 126 px tall gives 30 × 126 / 63
        // = 60 px. The Max guards a zero-height rect.
        float pipLift = 30f * (hi.y - lo.y) / Mathf.Max(1f, _bar.rect.height);
        // The lift is taken off the top edge, so the rect grows upward over the space above the
        // charge row.
        r = Rect.MinMaxRect(lo.x, Screen.height - hi.y - pipLift, hi.x, Screen.height - lo.y);
        return true;
    }

    private static void EndDrag()
    {
        _dragging = false;
        if (!IsAlive(_bar))
        {
            return;
        }

        Vector2 at = _bar.anchoredPosition;
        UIFeature.BarOffsetX.Value = Mathf.Round(at.x);
        UIFeature.BarOffsetY.Value = Mathf.Round(at.y);
    }

    private static Vector2 ClampToParent(Vector2 at, RectTransform parent)
    {
        Rect pr = parent.rect;
        // A parent not yet laid out has no usable size, so the position passes through unclamped.
        if (pr.width <= 1f || pr.height <= 1f)
        {
            return at;
        }

        Vector3 scale = _bar.localScale;
        float barW = _bar.sizeDelta.x * scale.x;
        // The same 30 units of headroom that BarRect adds, so the hint above the bar stays on
        // screen.
        float barH = (_bar.sizeDelta.y + 30f) * scale.y;

        // Symmetric because the bar is anchored at bottom centre: a 1920-wide parent and a
        // 226-unit bar at scale 1 give ±847. A bar wider than its parent is pinned to centre.
        float maxX = Mathf.Max(0f, (pr.width - barW) * 0.5f);
        return new Vector2(
            Mathf.Clamp(at.x, -maxX, maxX),
            Mathf.Clamp(at.y, 0f, Mathf.Max(0f, pr.height - barH)));
    }

    private static SlotView BuildSlot(RectTransform row, int i)
    {
        SlotView v = new();
        RectTransform slot = NewRect("Runic spell slot " + (i + 1), row);
        slot.anchorMin = slot.anchorMax = slot.pivot = Vector2.zero;
        // Slots start at x = 0, 58, 116 and 174; the last one ends at 226, which is Width.
        slot.anchoredPosition = new Vector2(i * (Cell + Gap), 0f);
        slot.sizeDelta = new Vector2(Cell, Cell);

        v.Well = slot.gameObject.AddComponent<Image>();
        v.Well.sprite = HudArt.Socket();
        v.Well.type = Image.Type.Sliced;
        v.Well.raycastTarget = false;

        // Attuned-stone gilt when a rune is set, bare bone when the slot is empty.
        v.Rim = Fill(slot, "rim", HudArt.Rim(), Vector2.zero);
        v.Rim.type = Image.Type.Sliced;

        v.Glyph = Fill(slot, "glyph", null, new Vector2(5f, 5f));
        v.Glyph.preserveAspect = true;

        v.Wipe = Fill(slot, "cooldown", HudArt.White(), new Vector2(4f, 4f));
        v.Wipe.type = Image.Type.Filled;
        v.Wipe.fillMethod = Image.FillMethod.Radial360;

        // Counter-clockwise sweep from twelve o'clock: the unexpired share is what is left to draw.
        v.Wipe.fillOrigin = (int)Image.Origin360.Top;
        v.Wipe.fillClockwise = false;
        v.Wipe.color = new Color(0f, 0f, 0f, 0.62f);
        v.Wipe.fillAmount = 0f;
        v.Wipe.enabled = false;

        // The name bottom-centred under the glyph, the key in the top-left corner.
        v.Name = Text(slot, 10f, TextAlignmentOptions.Bottom, HudArt.Bone, new Vector2(2f, 3f));
        v.Name.enableAutoSizing = true;
        v.Name.fontSizeMin = 7f;
        v.Name.fontSizeMax = 10f;

        v.Key = Text(slot, 11f, TextAlignmentOptions.TopLeft, HudArt.Gold, new Vector2(5f, 3f));

        v.Timer = Text(slot, 18f, TextAlignmentOptions.Center, Color.white, Vector2.zero);
        v.Timer.fontStyle = FontStyles.Bold;

        return v;
    }

    internal static void ApplyPlacement()
    {
        if (!IsAlive(_bar))
        {
            return;
        }

        _placedAt = new Vector2(UIFeature.BarOffsetX.Value, UIFeature.BarOffsetY.Value);
        _bar.anchoredPosition = _placedAt;
        // The position was just written from config, so nothing has diverged yet.
        HeldElsewhere = false;

        // Scale is kept within 0.3 to 3 whatever the config holds.
        float scale = Mathf.Clamp(UIFeature.UiScale.Value, 0.3f, 3f);
        _bar.localScale = new Vector3(scale, scale, 1f);
    }

    internal static void LateUpdate()
    {
        if (!IsAlive(_bar))
        {
            if (Hud.instance != null && Hud.instance.GetInstanceID() != _builtForHud)
            {
                // A new Hud instance gets a fresh bar.
                Build(Hud.instance);
            }

            if (!IsAlive(_bar))
            {
                return;
            }
        }

        Player p = Player.m_localPlayer;
        ItemDrop.ItemData book = p != null ? ItemRunes.EquippedSpellbook(p) : null;
        bool inscribedWeapon = p != null
            && (ItemRunes.IsInscribed(p.m_rightItem) || ItemRunes.IsInscribed(p.m_leftItem));
        bool wanted = p != null && (book != null || inscribedWeapon) && UIFeature.ShowSpellBar.Value
            && !p.IsDead() && !Hud.IsUserHidden() && !p.InPlaceMode() && !Minimap.IsOpen()
            && !SpellbookWindow.IsOpen;

        // The Inscribe panel sits where VikingOS pushes this bar, so a bar that stayed up
        // would be drawn straight over it.
        UnderPanel = wanted && IsAlive(_bar)
            && RunicUiLayout.TryRead("InscribePanel", out Rect panel)
            && BarRect(out Rect barRect) && panel.Overlaps(barRect);
        if (UnderPanel)
        {
            wanted = false;
        }

        if (_bar.gameObject.activeSelf != wanted)
        {
            _bar.gameObject.SetActive(wanted);
        }

        // Published before the early return, so the Inscribe panel can step out from under
        // the bar when the bar reappears while that panel is open.
        Rect r = default;
        // Hidden and not under a panel publishes false with an empty rect.
        RunicUiLayout.Publish("SpellBar", (wanted || UnderPanel) && BarRect(out r), r);

        if (!wanted)
        {
            // A drag cut short by hiding is dropped without writing the offsets.
            _dragging = false;
            return;
        }

        // Skip our own mid-drag writes: the handshake reads as divergence and would flash the
        // frame every frame the bar is held.
        if (!_dragging)
        {
            // 0.25 squared is a tolerance of 0.5 units, so rounding on save does not read as a
            // move.
            HeldElsewhere = (_bar.anchoredPosition - _placedAt).sqrMagnitude > 0.25f;
        }

        ShowMoveMode(InventoryGui.IsVisible());

        bool hasSpells = book != null;
        for (int i = 0; i < Slots.Length; i++)
        {
            // The well sits on the slot object itself, so this hides whole slots when only an
            // inscribed weapon is held.
            if (Slots[i].Well.gameObject.activeSelf != hasSpells)
            {
                Slots[i].Well.gameObject.SetActive(hasSpells);
            }
        }

        if (hasSpells)
        {
            string[] loadout = ItemRunes.GetLoadout(book);
            for (int i = 0; i < Slots.Length; i++)
            {
                // Indexes 0–3, so the loadout must hold at least four entries.
                RefreshSlot(p, Slots[i], i, RuneCatalog.Get(loadout[i]));
            }
        }

        RefreshCharge(p);
    }

    private static void RefreshSlot(Player p, SlotView v, int index, RuneDef rune)
    {
        // The key belongs to the slot, so it holds while the slot stays empty.
        string key = RunicKeys.Slot(index);
        if (v.KeyText != key)
        {
            v.KeyText = key;
            v.Key.text = key;
        }

        // An empty slot stores string.Empty, which differs from the "\0" start value, so the first
        // refresh always paints.
        string id = rune?.Id ?? string.Empty;
        if (v.Rune != id)
        {
            v.Rune = id;
            Color aett = rune != null ? UIFeature.AettColor(rune.Aett) : HudArt.GoldDeep;
            // An empty slot keeps a 45%-alpha rim in the deep gold.
            v.Rim.color = rune != null ? aett : new Color(aett.r, aett.g, aett.b, 0.45f);
            v.Well.color = rune != null ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.85f);

            Sprite glyph = rune != null ? HudArt.Glyph(rune.Id) : null;
            v.Glyph.sprite = glyph;
            v.Glyph.color = aett;
            v.Glyph.enabled = glyph != null;

            v.Name.text = rune != null ? rune.Label : "";

            // Without a glyph the name takes the aett colour in its place.
            v.Name.color = glyph != null ? HudArt.Bone : aett;
        }

        float remaining = rune != null ? SpellCooldowns.Get(rune.Id) : 0f;
        bool cooling = remaining > 0f;
        if (v.Wipe.enabled != cooling)
        {
            v.Wipe.enabled = cooling;
        }

        if (cooling)
        {
            // E.g. 3 s left of a 12 s cooldown fills a quarter of the circle.
            v.Wipe.fillAmount = Mathf.Clamp01(remaining / FullCooldown(p, rune, remaining));
        }

        // From a minute up the timer counts minutes, below it seconds.
        bool seconds = remaining >= 60f;
        // 75 s left shows "2m"; 4.3 s left shows "5"; -1 when idle.
        int shown = !cooling ? -1 : seconds ? Mathf.CeilToInt(remaining / 60f) : Mathf.CeilToInt(remaining);
        // The 100 000 offset keeps 2 minutes and 2 seconds as different cache keys, so the suffix
        // changes with the unit.
        int timerKey = seconds ? shown + 100_000 : shown;
        if (v.TimerValue != timerKey)
        {
            v.TimerValue = timerKey;
            v.Timer.text = !cooling ? "" : seconds ? shown + "m" : shown.ToString();
        }
    }

    // The full cooldown, rebuilt from the rune's base and the current multipliers, and never
    // below what is still left.
    private static float FullCooldown(Player p, RuneDef rune, float remaining)
    {
        float full = (SpellRegistry.Get(rune.Id)?.BaseCooldown
                      ?? SpellRegistry.DefaultCooldown(rune.Cooldown))
                     * RunicConfig.CooldownMultiplier.Value * ClassBonuses.CooldownMultiplier(p);

        // Never below the time left, so the fill stays at or under 1, and never below 0.01, so the
        // division cannot be by zero.
        return Mathf.Max(full, remaining, 0.01f);
    }

    private static void RefreshCharge(Player p)
    {
        RuneDef inscribed = ItemRunes.GetInscription(p.m_rightItem)
                            ?? ItemRunes.GetInscription(p.m_leftItem);

        bool wanted = inscribed != null;
        if (_pipRow.gameObject.activeSelf != wanted)
        {
            _pipRow.gameObject.SetActive(wanted);
        }

        if (!wanted)
        {
            return;
        }

        // One pip per hit the next volley costs, net of the class reduction; the filled pips
        // are the hits already stored.
        ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
        // A player with no valid network view, or no stored charge, reads as 0.
        int charge = zdo != null ? zdo.GetInt("calnevio_charge", 0) : 0;

        // At least one pip: 5 hits less a reduction of 2 needs 3; a reduction past the total still
        // needs 1.
        int required = Mathf.Max(1,
            RunicConfig.ChargeHitsToBurst.Value - ClassBonuses.ChargeHitReduction(p));

        Color aett = UIFeature.AettColor(inscribed.Aett);

        if (required != _pipCount)
        {
            LayoutPips(required);
        }

        // LayoutPips resets _pipFilled to -1, so a new pip count always forces this recolour.
        if (charge == _pipFilled && aett == _pipColor)
        {
            return;
        }

        _pipFilled = charge;
        _pipColor = aett;
        for (int i = 0; i < Pips.Count; i++)
        {
            // A charge at or above the count fills every pip.
            Pips[i].color = i < charge
                ? aett
                : new Color(aett.r * 0.5f, aett.g * 0.5f, aett.b * 0.5f, 0.35f);
        }
    }

    // The row shows one pip per hit the next volley costs, centred over the slots, with each
    // pip's width capped.
    private static void LayoutPips(int n)
    {
        _pipCount = n;
        _pipFilled = -1;

        // Pips are only ever added; a smaller count hides the surplus below.
        while (Pips.Count < n)
        {
            RectTransform rt = NewRect("Runic charge pip", _pipRow);
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = HudArt.White();
            img.raycastTarget = false;
            Pips.Add(img);
        }

        // 3 pips: min(16, 73.3) = 16 wide, start (226 − 54) / 2 = 86. 20 pips: (226 − 57) / 20 ≈
        // 8.45 each.
        float pip = Mathf.Min(PipMaxW, (Width - (n - 1) * PipGap) / n);
        float start = (Width - (n * pip + (n - 1) * PipGap)) * 0.5f;

        for (int i = 0; i < Pips.Count; i++)
        {
            bool used = i < n;
            Pips[i].gameObject.SetActive(used);
            if (!used)
            {
                continue;
            }

            RectTransform rt = (RectTransform)Pips[i].transform;
            rt.anchoredPosition = new Vector2(start + i * (pip + PipGap), 0f);
            rt.sizeDelta = new Vector2(pip, PipH);
        }
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        // The parent's layer is inherited so the new object renders with the rest of the Hud.
        GameObject go = new(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        RectTransform rt = (RectTransform)go.transform;
        // false keeps local values, so anchors and sizes set afterwards are in parent units.
        rt.SetParent(parent, false);
        return rt;
    }

    private static Image Fill(Transform parent, string name, Sprite sprite, Vector2 inset)
    {
        RectTransform rt = NewRect(name, parent);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = inset;
        rt.offsetMax = -inset;
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// A text stretched over its parent, inset on each side.
    /// </summary>
    private static TextMeshProUGUI Text(
        Transform parent, float size, TextAlignmentOptions align, Color color, Vector2 inset)
    {
        RectTransform rt = NewRect("text", parent);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = inset;
        rt.offsetMax = -inset;
        TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();

        // The font comes from a Hud text so the bar matches the game; without a sample TextMeshPro
        // keeps its default font.
        if (_sample != null)
        {
            t.font = _sample.font;
            t.fontSharedMaterial = _sample.fontSharedMaterial;
        }

        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        return t;
    }
}
