using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;
using CalneVio.Features.Inscriptions;

namespace CalneVio.Features.Items
{
    /// <summary>
    /// Using a magic tablet from the inventory teaches its rune.
    ///
    /// The click is Humanoid.UseItem. The authority decides whether the rune
    /// is learned; the tablet is consumed only once it answers. A tablet of a
    /// rune already known breaks into rune shards.
    /// </summary>
    [HarmonyPatch]
    public static class TabletUse
    {
        /// <summary>
        /// One pending request per rune id. A second click on the same rune while the first waits
        /// is swallowed and sends nothing.
        /// </summary>
        private static readonly HashSet<string> InFlight = new HashSet<string>();
        private static bool _loggedFailure;

        [HarmonyPatch(typeof(Humanoid), "UseItem"), HarmonyPrefix,
         HarmonyPriority(Priority.High)]
        private static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            try
            {
                RuneDef rune = TabletRune(item);
                if (rune == null)
                {
                    return true;
                }
                Player player = __instance as Player;
                // Returning false also skips vanilla UseItem for a non-local Humanoid using a
                // tablet.
                if (player == null || player != Player.m_localPlayer)
                {
                    // Only the local player's tablets are handled; any other
                    // use of a tablet is swallowed.
                    return false;
                }
                Inventory inv = inventory != null ? inventory : player.GetInventory();
                // The clicked item must still be in the inventory, or nothing is asked of the
                // server.
                if (inv == null || !inv.ContainsItem(item))
                {
                    return false;
                }
                if (!InFlight.Add(rune.Id))
                {
                    return false;
                }
                // Captured now so ConsumeTablet can still find another copy by prefab name if this
                // instance is gone when the answer arrives.
                string tabletPrefab = item.m_dropPrefab.name;
                try
                {
                    // The callback runs later. By then inv and item may no longer hold the tablet,
                    // which ConsumeTablet handles.
                    RunicAuthority.RequestLearnFromTablet(rune.Id, verdict =>
                    {
                        InFlight.Remove(rune.Id);
                        try
                        {
                            OnVerdict(verdict, rune, inv, item, tabletPrefab);
                        }
                        catch (Exception ex) { LogOnce("tablet verdict failed", ex); }
                    });
                }
                catch
                {
                    // Without this the rune stays in InFlight and every later click on it is
                    // swallowed. The rethrow reaches the outer catch, which returns true.
                    InFlight.Remove(rune.Id);
                    throw;
                }

                // Consume the click: no message, no animation, and - the reason
                // this can't wait - no vanilla consume underneath that would
                // eat the tablet before the server agreed to anything.
                return false;
            }
            catch (Exception ex)
            {
                LogOnce("tablet use failed", ex);
                // On an exception, vanilla UseItem runs as if this patch were absent.
                return true;
            }
        }

        private static void OnVerdict(LearnVerdict verdict, RuneDef rune,
            Inventory inv, ItemDrop.ItemData item, string tabletPrefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // A null verdict is handled the same as a timeout.
            LearnOutcome outcome = verdict != null ? verdict.Outcome : LearnOutcome.Timeout;
            switch (outcome)
            {
                case LearnOutcome.Learned:
                    if (!ConsumeTablet(player, inv, item, tabletPrefab))
                    {
                        // The server consumed one the client no longer has -
                        // state diverged, so say so rather than pretend.
                        Plugin.Log.LogWarning(
                            $"Runic: learned {rune.Id} from a tablet that left the inventory before the server answered.");
                    }
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("$runic_msg_tablet_learned",
                            rune.Label, Localization.instance.Localize(rune.NameToken)));
                    break;

                case LearnOutcome.AlreadyKnown:
                    BreakIntoShards(player, rune, inv, item, tabletPrefab);
                    break;

                default:
                    // Nothing was consumed, so the same tablet can be tried
                    // again.
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("$runic_refuse_" + ReasonFor(outcome)));
                    break;
            }
        }

        /// <summary>
        /// A copy of a rune you already know breaks into rune shards. With
        /// DuplicateTabletShards at 0, or no shard item in this install, the
        /// tablet is still spent but gives nothing.
        /// </summary>
        private static void BreakIntoShards(Player player, RuneDef rune,
            Inventory inv, ItemDrop.ItemData item, string tabletPrefab)
        {
            // Shards are given only for a tablet actually removed here. If none is left, this
            // reports the rune as already known and gives nothing.
            if (!ConsumeTablet(player, inv, item, tabletPrefab))
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$runic_refuse_already_known"));
                return;
            }
            // A negative setting counts the same as 0.
            int amount = ItemsConfig.DuplicateTabletShards.Value;
            GameObject shard = PrefabCloner.Get(RunicIds.ShardFor(rune));
            if (amount <= 0 || shard == null || shard.GetComponent<ItemDrop>() == null)
            {
                // The tablet was spent, but there is nothing to give.
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$runic_msg_tablet_known_nothing", rune.Label));
                return;
            }
            GiveOrDrop(player, shard, amount);
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$runic_msg_tablet_known",
                    rune.Label, amount.ToString(),
                    Localization.instance.Localize(
                        BasicItems.ShardNameTokenFor(rune))));
        }

        /// <summary>
        /// Removes one copy of the tablet. Prefers the exact instance the click
        /// was about, then falls back to any copy of that tablet in the
        /// player's inventory.
        /// </summary>
        private static bool ConsumeTablet(Player player, Inventory inv,
            ItemDrop.ItemData item, string tabletPrefab)
        {
            if (inv != null && inv.ContainsItem(item))
            {
                // Removes one from the clicked stack, not the whole stack.
                inv.RemoveOneItem(item);
                return true;
            }
            Inventory own = player.GetInventory();
            if (own == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData it in own.GetAllItems())
            {
                // Takes the first stack whose prefab name matches, skipping items with no drop
                // prefab.
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == tabletPrefab)
                {
                    own.RemoveOneItem(it);
                    return true;
                }
            }
            return false;
        }

        private static string ReasonFor(LearnOutcome outcome)
        {
            switch (outcome)
            {
                case LearnOutcome.NotReady:
                    return "not_ready";
                case LearnOutcome.RateLimited:
                    return "rate_limited";
                case LearnOutcome.UnknownRune:
                    return "unknown_rune";
                case LearnOutcome.AlreadyKnown:
                    return "already_known";
                default:
                    // Also covers Timeout and any unlisted outcome, so the key becomes
                    // "$runic_refuse_timeout".
                    return "timeout";
            }
        }

        /// <summary>
        /// The tablet's rune, or null, keyed off the item's prefab name.
        /// </summary>
        internal static RuneDef TabletRune(ItemDrop.ItemData item)
        {
            GameObject prefab = item?.m_dropPrefab;
            if (prefab == null)
            {
                return null;
            }
            return BasicItems.TabletRunes.TryGetValue(prefab.name, out RuneDef rune) ? rune : null;
        }

        private static ItemDrop.ItemData MakeItem(GameObject prefab, int stack)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            // Works on a copy, so the prefab's own ItemData is not the one added or dropped.
            ItemDrop.ItemData value = drop.m_itemData.Clone();
            value.m_dropPrefab = prefab;
            // A stack of 0 or below becomes 1.
            value.m_stack = Math.Max(1, stack);
            value.m_worldLevel = (byte)Game.m_worldLevel;
            return value;
        }

        /// <summary>Fills the inventory in full stacks and drops whatever
        /// doesn't fit at the player's feet.</summary>
        private static void GiveOrDrop(Player player, GameObject prefab, int amount)
        {
            if (player == null || prefab == null || amount <= 0)
            {
                return;
            }
            // Used only to read the max stack size.
            ItemDrop.ItemData scratch = MakeItem(prefab, 1);
            if (scratch == null)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            // A max stack of 0 or less is treated as 1, so the loop always moves forward. For
            // example, 25 shards with a max of 10 give parts of 10, 10 and 5.
            int max = Math.Max(1, scratch.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0)
            {
                int n = Math.Min(left, max);
                left -= n;
                ItemDrop.ItemData part = MakeItem(prefab, n);
                // Any part that can't be added in full is dropped whole, using a fresh instance
                // rather than the rejected one.
                if (inv == null || !inv.CanAddItem(part, -1) || !inv.AddItem(part))
                {
                    // Spawns one unit above the player, jittered within 0.3, so several dropped
                    // stacks don't spawn on the exact same point.
                    Vector3 pos = player.transform.position + Vector3.up
                                  + UnityEngine.Random.insideUnitSphere * 0.3f;
                    ItemDrop.DropItem(MakeItem(prefab, n), n, pos,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                }
            }
        }

        private static void LogOnce(string what, Exception ex)
        {
            // A single flag covers both the click and the verdict path, so only the first failure
            // of either is logged.
            if (_loggedFailure)
            {
                return;
            }
            _loggedFailure = true;
            Plugin.Log.LogError($"Runic: {what} (logged once): {ex}");
        }
    }
}
