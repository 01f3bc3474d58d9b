using System;
using System.Collections.Generic;
using UnityEngine;

using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.Inscriptions;

/// <summary>The cost of inscribing a rune onto an item, and where it gets paid.
///
///   * the ingredients are the rune's shard plus either its tier material or the wastes
///     material (never both). Each becomes a `Piece.Requirement`, checked through
///     `Player.HaveRequirementItems` and paid through `Player.ConsumeResources`, with the
///     station's `m_upgrader` flag passed on as `m_upgraderResource`;
///   * nothing is consumed before the authority approves the request
///     (`RunicAuthority.RequestInscribe`); a refusal or timeout costs nothing.</summary>
internal static class InscriptionCost
{
    internal const string StationName = "$runic_station";

    /// <summary>
    /// A station counts as the runic station purely by its m_name matching this token, so any
    /// station carrying that name qualifies.
    /// </summary>
    internal static bool IsRunicStation(CraftingStation station) =>
        station != null && station.m_name == StationName;

    /// <summary>The Runic Inscription station the player is currently using, or null.</summary>
    internal static CraftingStation CurrentRunicStation(Player player)
    {
        CraftingStation current = player != null ? player.GetCurrentCraftingStation() : null;
        return IsRunicStation(current) ? current : null;
    }

    /// <summary>The station's level (extensions included), 0 for no station.</summary>
    internal static int StationLevel(CraftingStation station) =>
        station != null ? station.GetLevel(true) : 0;

    /// <summary>Every item in the player's OWN inventory that passes <see cref="IsEligible"/>.
    /// Ordered equipped-first then by inventory position; the mouse-wheel window cycles this
    /// list.</summary>
    internal static List<ItemDrop.ItemData> Candidates(Player player)
    {
        var result = new List<ItemDrop.ItemData>();
        if (player == null) return result;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (IsEligible(player, item))
                result.Add(item);

        // Equipped items come first, then by row (y), then by column (x). For example, an equipped
        // item at (5,3) sorts before an unequipped one at (0,0), and (2,0) sorts before (0,1).
        result.Sort((a, b) =>
        {
            if (a.m_equipped != b.m_equipped)
                return a.m_equipped ? -1 : 1;
            int row = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            return row != 0 ? row : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        });
        return result;
    }

    /// <summary>True if <paramref name="item"/> (a) can carry a rune (`ItemRunes.CanBeInscribed`),
    /// (b) isn't inscribed already, (c) isn't the player's bare unarmed weapon, and (d) is in the
    /// player's inventory.  <see cref="Candidates"/> uses it to build the mouse-wheel list, and
    /// <see cref="Check"/> uses it to refuse a stale request.</summary>
    internal static bool IsEligible(Player player, ItemDrop.ItemData item)
    {
        // An item with no drop prefab is never eligible.
        if (player == null || item == null || item.m_shared == null || item.m_dropPrefab == null)
            return false;
        if (!ItemRunes.CanBeInscribed(item)) return false;   // right item type AND a model
        if (ItemRunes.IsInscribed(item)) return false; // one rune at a time; remove first
        // Compared by reference against the player's unarmed weapon item data.
        if (player.m_unarmedWeapon != null && item == player.m_unarmedWeapon.m_itemData)
            return false;                              // never the bare fists
        return player.GetInventory().ContainsItem(item);
    }

    /// <summary>One ingredient of a cost. Found by prefab name - the localized `m_name` is
    /// for display only.</summary>
    internal sealed class Line
    {
        public string  Prefab;
        public string  Label;       // display only
        public int     Need;
        public bool    Missing;     // the item isn't in ObjectDB - a broken config, not "not enough"
        public bool    Met;         // the player has it - decided by the GAME (HaveRequirementItems), once
        // The requirement handed to the game when checking and paying.
        public Piece.Requirement Req;

        /// <summary>How much of <see cref="Need"/> counts as present.</summary>
        public int Have => Met ? Need : 0;
    }

    /// <summary>What inscribing with <paramref name="rune"/> costs right now: the rune's shard
    /// plus the tier's material (or the wastes material), the open station's upgrader flag
    /// passed into each requirement.  The lacking test is Player.HaveRequirementItems itself.
    /// The material line is left out when no material is configured or its count is 0.</summary>
    internal static List<Line> Cost(Player player, RuneDef rune)
    {
        var lines = new List<Line>(2);
        if (rune == null) return lines;
        bool upgrader = StationIsUpgrader(player);
        // A negative configured shard count becomes 0, and a 0-count line is always met.
        lines.Add(MakeLine(RunicIds.ShardFor(rune), Mathf.Max(0, InscriptionsFeature.ShardCount.Value), upgrader));
        string material = rune.WastesOnly ? InscriptionsFeature.WastesMaterial?.Value
                                          : InscriptionsFeature.TierMaterial[Mathf.Clamp(rune.Tier, 1, 8)]?.Value;
        int materialCount = Mathf.Max(0, InscriptionsFeature.MaterialCount.Value);
        // The material line is omitted when the name is empty or the count is 0, so the cost can
        // be the shard alone.
        if (!string.IsNullOrEmpty(material) && materialCount > 0)
            lines.Add(MakeLine(material.Trim(), materialCount, upgrader));
        // The GAME's verdict, one requirement at a time.
        foreach (Line line in lines)
            line.Met = line.Need <= 0 || !line.Missing && Have(player, new[] { line.Req });
        return lines;
    }

    /// <summary>True when the station the player is using is flagged `m_upgrader`.</summary>
    private static bool StationIsUpgrader(Player player)
    {
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        return station != null && station.m_upgrader;
    }

    private static Line MakeLine(string prefab, int need, bool upgrader)
    {
        var line = new Line { Prefab = prefab, Need = need };
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            // A missing prefab with need 0 is not flagged as broken. Req stays null on this path.
            line.Missing = need > 0;
            line.Label = prefab;
            return line;
        }
        line.Label = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        line.Req = new Piece.Requirement
        {
            m_resItem = drop,
            m_amount = need,
            m_amountPerLevel = 0,
            m_extraAmountOnlyOneIngredient = 0,
            m_upgraderResource = upgrader,
            m_recover = false,
        };
        return line;
    }

    private static bool Have(Player player, Piece.Requirement[] reqs)
    {
        if (player == null || reqs == null) return false;
        // A throwaway, never-registered recipe - the game's own requirement check.
        var probe = ScriptableObject.CreateInstance<Recipe>();
        // The finally destroys the probe recipe even if HaveRequirementItems throws.
        try
        {
            probe.m_resources = reqs;
            return player.HaveRequirementItems(probe, false, 1, 1);
        }
        finally { UnityEngine.Object.Destroy(probe); }
    }

    private static Piece.Requirement[] Requirements(List<Line> lines)
    {
        var reqs = new List<Piece.Requirement>(lines.Count);
        foreach (Line line in lines)
        {
            // Zero-need and missing lines (null Req) are left out, so ConsumeResources never
            // receives a null requirement.
            if (line.Need <= 0 || line.Req == null) continue;
            reqs.Add(line.Req);
        }
        return reqs.ToArray();
    }

    /// <summary>Could the player pay <paramref name="rune"/>'s inscription cost right now?
    /// Purely advisory - <see cref="RequestInscribe"/> re-checks everything.</summary>
    internal static bool CanAfford(Player player, RuneDef rune)
    {
        foreach (Line line in Cost(player, rune))
            if (line.Need > 0 && !line.Met) return false;
        return true;
    }

    /// <summary>True from the moment an inscribe's rights were asked for until the answer
    /// comes back - one request at a time.</summary>
    internal static bool Pending { get; private set; }

    /// <summary>Client: ask the authority for the right to inscribe <paramref name="rune"/>
    /// onto the specific <paramref name="item"/> object the prompt is showing.  The gates are
    /// checked here first and again when the answer arrives; nothing is taken until approval,
    /// so refusal or timeout needs no refund.  <paramref name="done"/> gets (ok, token) back
    /// (ok=true means the rune was written); <paramref name="message"/> is the refusal token
    /// or the wait notice.  False only when nothing even started (another request is already
    /// pending, or the gate failed here) - the prompt stays.</summary>
    internal static bool RequestInscribe(Player player, ItemDrop.ItemData item, RuneDef rune,
        Action<bool, string> done, out string message)
    {
        message = "$runic_inscr_failed";
        // Only one request may be open at a time. A second one returns false with the waiting
        // token and starts nothing.
        if (Pending)
        {
            message = "$runic_inscr_waiting";
            return false;
        }
        // The gate runs before the latch is set, so a failed gate never leaves Pending stuck.
        if (!Check(player, item, rune, out message)) return false;
        Pending = true;
        try
        {
            RunicAuthority.RequestInscribe(rune.Id, verdict =>
            {
                // The latch is cleared first, so a throw later in this callback or inside done
                // cannot keep it set.
                Pending = false;
                bool ok = false;
                string msg = "$runic_inscr_failed";
                try
                {
                    Player p = Player.m_localPlayer;
                    if (verdict == null || !verdict.Approved)
                        msg = "$runic_refuse_" + (verdict != null && !string.IsNullOrEmpty(verdict.Reason)
                            ? verdict.Reason : "timeout");
                    else if (p == null || p != player)
                        // Changed characters while the request was open.
                        msg = "$runic_inscr_failed";
                    else
                        // SpendAndWrite's own Check re-reads the station, the learned
                        // state AND the item ownership - state may have moved meanwhile.
                        ok = SpendAndWrite(p, item, rune, out msg);
                }
                catch (Exception ex)
                {
                    // Report a throw as the normal failure token.
                    Plugin.Log.LogError($"Runic: inscribing with {rune.Id} failed after approval: {ex}");
                    ok = false;
                    msg = "$runic_inscr_failed";
                }
                done?.Invoke(ok, msg);
            });
        }
        catch
        {
            // The request threw synchronously: this callback will never run, so the latch must
            // not stay set.  Let the caller see the exception too.
            Pending = false;
            throw;
        }
        // The waiting token is returned only once the request has actually been sent.
        message = "$runic_inscr_waiting";
        return true;
    }

    /// <summary>Every gate an inscription has to pass, BEFORE anything is taken.</summary>
    private static bool Check(Player player, ItemDrop.ItemData item, RuneDef rune, out string message)
    {
        message = "$runic_inscr_failed";
        if (player == null || item == null || rune == null) return false;
        CraftingStation station = CurrentRunicStation(player);
        if (station == null) return false;
        if (StationLevel(station) < rune.Tier)
        {
            // The required tier is appended to the token, e.g. tier 3 gives
            // "$runic_inscr_station_level 3".
            message = $"$runic_inscr_station_level {rune.Tier}";
            return false;
        }
        if (!PlayerRunes.IsLearned(player, rune.Id))
        {
            message = "$runic_refuse_not_learned";
            return false;
        }
        if (!IsEligible(player, item)) return false;
        if (!ItemRunes.CanInscribeWith(item, rune))
        {
            message = "$runic_inscr_cannot_rune";
            return false;
        }
        // The cost, judged by the game's own requirement check.
        foreach (Line line in Cost(player, rune))
        {
            if (line.Need <= 0) continue;
            if (!line.Met)
            {
                message = "$runic_inscr_lacking";
                return false;
            }
        }
        // An uncatalogued rune, or an item already carrying a rune.
        if (RuneCatalog.Get(rune.Id) == null) return false;
        if (ItemRunes.IsInscribed(item)) return false;
        return true;
    }

    /// <summary>Take the cost, and write the rune into THIS item object - after approval
    /// (RequestInscribe is the only caller).  Re-checks the gates and re-reads the cost
    /// before consuming; a failed write refunds what was paid.</summary>
    private static bool SpendAndWrite(Player player, ItemDrop.ItemData item, RuneDef rune, out string message)
    {
        if (!Check(player, item, rune, out message)) return false;
        // Payment and any refund both use this one list, so a refund returns exactly the amounts
        // charged.
        List<Line> paying = Cost(player, rune);

        // The whole want list comes off in one game move.
        player.ConsumeResources(Requirements(paying), 1, -1, 1);

        // Inscribe runs only after the resources are gone. A false here triggers the refund below.
        if (!ItemRunes.Inscribe(item, rune.Id))
        {
            Plugin.Log.LogError($"Runic: inscribing '{item.m_shared.m_name}' with {rune.Id} failed after paying; refunding.");
            foreach (Line line in paying)
            {
                // Zero-need lines were never charged, so they are not refunded.
                if (line.Need > 0 && line.Prefab != null)
                    GiveOrDrop(player, ObjectDB.instance != null
                        ? ObjectDB.instance.GetItemPrefab(line.Prefab) : null, line.Need);
            }
            message = "$runic_inscr_failed";
            return false;
        }

        Plugin.Log.LogInfo($"Runic: inscribed '{item.m_shared.m_name}' (q{item.m_quality}) with {rune.Id}.");
        message = "$runic_inscr_done " + item.m_shared.m_name + ": " + rune.NameToken;
        // Published only after a successful write.
        InscriptionSync.Publish(player);
        return true;
    }
    #region Giving back (a refund after a failed write)
    /// <summary>A fresh stack of an ItemDrop prefab's item.</summary>
    private static ItemDrop.ItemData MakeItem(GameObject prefab, int stack)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        // The stack is at least 1, even when 0 or less is asked for.
        data.m_stack = Math.Max(1, stack);
        data.m_worldLevel = (byte)Game.m_worldLevel;
        return data;
    }

    /// <summary>`amount` of an ItemDrop prefab's item, in stacks of at most its max stack size:
    /// into the inventory when it fits, dropped at the player's feet otherwise.</summary>
    private static void GiveOrDrop(Player player, GameObject prefab, int amount)
    {
        if (player == null || amount <= 0) return;
        // A one-item probe, used only to read the max stack size. If it is null, the prefab has no
        // ItemDrop, and the refund is logged and skipped.
        ItemDrop.ItemData probe = MakeItem(prefab, 1);
        if (probe == null)
        {
            Plugin.Log.LogError($"Runic: could not refund {amount} x '{(prefab != null ? prefab.name : "?")}' (no item prefab).");
            return;
        }
        Inventory inventory = player.GetInventory();
        // Floored at 1, so the loop below always makes progress.
        int maxStack = Math.Max(1, probe.m_shared.m_maxStackSize);
        int left = amount;
        while (left > 0)
        {
            // The refund is split into stacks, e.g. 125 with a max stack of 50 gives 50, 50, 25.
            int take = Math.Min(left, maxStack);
            left -= take;
            ItemDrop.ItemData data = MakeItem(prefab, take);
            // When there is no inventory, or this stack can't be added, it is dropped instead, so
            // every chunk ends up somewhere.
            if (inventory == null || !inventory.CanAddItem(data, -1) || !inventory.AddItem(data))
            {
                // One unit above the player's position, jittered within 0.3, with a random yaw.
                Vector3 pos = player.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(MakeItem(prefab, take), take, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }
        }
    }
    #endregion
}
