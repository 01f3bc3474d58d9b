using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Inscriptions
{
    /// <summary>
    /// The two Harmony postfixes in this class publish a player's inscriptions to its ZDO and draw
    /// the glow from what the ZDO holds.
    /// </summary>
    [HarmonyPatch]
    public static class InscriptionSync
    {
        // Packed weapon and armor inscriptions, published in the player's ZDO.
        internal static readonly int Inscribed2Hash = "calnevio_inscribed2".GetStableHashCode();
        internal static readonly int ArmorInscribedHash = "calnevio_armor_inscribed".GetStableHashCode();

        // The weapon's Runic Charge and the separate armor charge.
        internal static readonly int ChargeHash = "calnevio_charge".GetStableHashCode();
        internal static readonly int ArmorChargeHash = "calnevio_armor_charge".GetStableHashCode();

        // -------------------------------------------------------------------------------------
        // Pure pack/unpack of the bit layout.
        // -------------------------------------------------------------------------------------

        internal const int SlotRight = 0, SlotLeft = 1, SlotRightBack = 2, SlotLeftBack = 3;
        internal const int ArmorHelmet = 0, ArmorChest = 1, ArmorLegs = 2;
        /// <summary>
        /// Built on first use and never rebuilt. A rune's index is its catalog position plus one,
        /// so 0 stays free to mean "none".
        /// </summary>
        private static Dictionary<string, int> _indexById;
        private static bool _headlessLogged;

        /// <summary>1-based rune slot; 0 = none. Order is the catalog order.</summary>
        internal static int IndexOf(ItemDrop.ItemData item)
        {
            RuneDef rune = ItemRunes.GetInscription(item);
            if (rune == null) return 0;
            if (_indexById == null)
            {
                _indexById = new Dictionary<string, int>();
                // If two catalog entries share an Id, the later position wins.
                for (int i = 0; i < CalneVio.Core.RuneCatalog.All.Length; i++) _indexById[CalneVio.Core.RuneCatalog.All[i].Id] = i + 1;
            }
            int index;
            return _indexById.TryGetValue(rune.Id, out index) ? index : 0;
        }

        /// <summary>
        /// The inverse of IndexOf. Zero, or any index past the catalog, yields null.
        /// </summary>
        internal static RuneDef RuneAt(int index)
        {
            if (index < 1 || index > CalneVio.Core.RuneCatalog.All.Length) return null;
            return CalneVio.Core.RuneCatalog.All[index - 1];
        }

        /// <summary>
        /// Six bits per field: right at bits 0-5, left at 6-11, right back at 12-17, left back at
        /// 18-23, and the needed hits at 24-29. Bits 30-31 stay clear, so the value is never
        /// negative. Example: right 3, left 5, needed 4 gives 3 + 320 + 67108864 = 67109187. A rune
        /// index above 63 is masked and wraps.
        /// </summary>
        internal static int Pack(int right, int left, int rightBack, int leftBack, int needed)
        {
            return right & 0x3F | (left & 0x3F) << 6 | (rightBack & 0x3F) << 12 | (leftBack & 0x3F) << 18
                 | (Mathf.Clamp(needed, 0, 63) & 0x3F) << 24;
        }

        internal static int Slot(int packed, int slot) { return (packed >> (slot * 6)) & 0x3F; }

        /// <summary>The fire bar for the weapon. Older values (no field, value 0) mean 1.</summary>
        internal static int Needed(int packed) { return Mathf.Max(1, (packed >> 24) & 0x3F); }

        /// <summary>
        /// Same six-bit fields, but only three slots, so needed sits at bits 18-23. Example: helmet
        /// 2, no chest, legs 7, needed 5 gives 2 + 28672 + 1310720 = 1339394.
        /// </summary>
        internal static int PackArmor(int helmet, int chest, int legs, int needed)
        {
            return helmet & 0x3F | (chest & 0x3F) << 6 | (legs & 0x3F) << 12
                 | (Mathf.Clamp(needed, 0, 63) & 0x3F) << 18;
        }

        internal static int ArmorSlot(int packed, int slot) { return (packed >> (slot * 6)) & 0x3F; }

        /// <summary>The worn armor's fire bar. Older values (no field, value 0) mean 1.</summary>
        internal static int ArmorNeeded(int packed) { return Mathf.Max(1, (packed >> 18) & 0x3F); }

        // -------------------------------------------------------------------------------------

        internal static int PackFor(Humanoid h)
        {
            if (h == null) return 0;
            return Pack(IndexOf(h.m_rightItem), IndexOf(h.m_leftItem),
                IndexOf(h.m_hiddenRightItem), IndexOf(h.m_hiddenLeftItem),
                RunicCharge.HitsNeeded(h));
        }

        /// <summary>Packs the worn helmet, chest and legs inscriptions; 0 when none of them is inscribed.</summary>
        internal static int PackArmorFor(Humanoid h)
        {
            if (h == null) return 0;
            int helmet = ArmorIndexOf(h.m_helmetItem);
            int chest = ArmorIndexOf(h.m_chestItem);
            int legs = ArmorIndexOf(h.m_legItem);
            // Returning 0 here, rather than a value holding only the needed field, is what lets
            // Publish recognise an unmarked armor set.
            if ((helmet | chest | legs) == 0) return 0;  // unmarked
            return PackArmor(helmet, chest, legs, ArmorCharge.HitsNeeded());
        }

        private static int ArmorIndexOf(ItemDrop.ItemData item)
        {
            // An inscribed item that is not armor counts as no rune in an armor slot.
            if (!ItemRunes.IsArmor(item)) return 0;
            return IndexOf(item);
        }

        internal static void Publish(Humanoid h)
        {
            Player player = h as Player;
            // Only the owning client of a Player writes. Other humanoids and remote copies only
            // read.
            if (player == null || h.m_nview == null || !h.m_nview.IsValid() || !h.m_nview.IsOwner()) return;
            ZDO zdo = h.m_nview.GetZDO();
            if (zdo == null) return;

            int packed = PackFor(h);
            // Each value is compared first, so an unchanged one is not written again on every
            // equipment refresh.
            if (zdo.GetInt(Inscribed2Hash, 0) != packed) zdo.Set(Inscribed2Hash, packed, false);

            // An armor set without inscriptions packs 0 and also resets the armor charge.
            int armorPacked = PackArmorFor(h);
            if (zdo.GetInt(ArmorInscribedHash, 0) != armorPacked) zdo.Set(ArmorInscribedHash, armorPacked, false);
            if (armorPacked == 0 && zdo.GetInt(ArmorChargeHash, 0) != 0) zdo.Set(ArmorChargeHash, 0, false);

            CalneVio.Core.RunicGlowColor.Publish(player);
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        private static void SetupVisEquipment_Postfix(Humanoid __instance, bool isRagdoll)
        {
            // A ragdoll is a corpse copy; the live player has already published.
            if (isRagdoll) return;
            // Errors are logged and swallowed so a publishing failure cannot break vanilla
            // equipment setup.
            try { Publish(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("Runic: publishing inscriptions failed (visuals only): " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // THE GLOW. A player's inscribed items and armor are drawn in the
        // wearer's rune colour, filled by the charges read from the ZDO.
        // ------------------------------------------------------------------

        /// <summary>The dress state per visual, attached on demand to the visual's own GameObject.</summary>
        private static readonly Dictionary<VisEquipment, InscriptionDressState> States = new Dictionary<VisEquipment, InscriptionDressState>();
        /// <summary>
        /// VisEquipment objects found not to belong to a Player. They are kept so the GetComponent
        /// lookup runs once, not every frame.
        /// </summary>
        private static readonly HashSet<VisEquipment> Ignored = new HashSet<VisEquipment>();
        /// <summary>
        /// Also caches null for prefabs whose name does not match, so those are not split again.
        /// </summary>
        private static readonly Dictionary<int, string> ClassByHash = new Dictionary<int, string>();
        private static bool _warned;
        /// <summary>
        /// Counts new States entries; every 16th one triggers a Prune.
        /// </summary>
        private static int _prune;

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        private static void UpdateEquipmentVisuals_Postfix(VisEquipment __instance)
        {
            if (__instance == null || !__instance.m_isPlayer) return;
            // No graphics device (a dedicated server, or -batchmode -nographics): the glow is render
            // work, and nothing reads it there.
            if (InscriptionGlow.Headless)
            {
                if (!_headlessLogged)
                {
                    _headlessLogged = true;
                    Plugin.Log.LogInfo("Runic: no graphics device / dedicated server - inscription glow skipped here.");
                }
                return;
            }
            if (Ignored.Contains(__instance)) return;          // not a player's visual: once, not per frame

            try
            {
                InscriptionDressState state;
                // A destroyed component compares equal to null in Unity, so a stale entry is
                // replaced here.
                if (!States.TryGetValue(__instance, out state) || state == null)
                {
                    // Only a Player is dressed - not every creature carries VisEquipment. Read it once,
                    // remember it either way, and never attach a component where there is nothing to show.
                    if (__instance.GetComponent<Player>() == null) { Ignored.Add(__instance); return; }
                    // An existing component is reused, so a visual that drops out of States never
                    // gets a second one.
                    state = __instance.gameObject.GetComponent<InscriptionDressState>();
                    if (state == null) state = __instance.gameObject.AddComponent<InscriptionDressState>();
                    States[__instance] = state;
                    if (++_prune % 16 == 0) Prune();
                }

                int packed, charge, armorPacked, armorCharge;
                ReadState(__instance, out packed, out charge, out armorPacked, out armorCharge);

                // The wearer's paint.
                Color paint = RunicGlowColor.For(state.Wearer);
                state.TrackCharges(charge, armorCharge, packed, armorPacked, paint);

                int needed = Needed(packed);
                // Needed is at least 1, so this never divides by zero. Example: charge 3 of 4
                // gives 0.75; any charge above needed clamps to 1.
                float fill = Mathf.Clamp01((float)charge / needed);
                float flare = state.WeaponFlare;

                // The single | does not short-circuit, so every slot is synced even after an
                // earlier one reports a change.
                bool acted = state.Sync(SlotRight, RuneAt(Slot(packed, SlotRight)), __instance.m_rightItemInstance, true,
                                 __instance.m_currentRightItemQuality, fill, paint, flare)
                    | state.Sync(SlotLeft, RuneAt(Slot(packed, SlotLeft)), __instance.m_leftItemInstance, true,
                                 __instance.m_currentLeftItemQuality, fill, paint, flare)
                    | state.Sync(SlotRightBack, RuneAt(Slot(packed, SlotRightBack)), __instance.m_rightBackItemInstance,
                                 false, __instance.m_currentRightBackItemQuality, fill, paint, flare)
                    | state.Sync(SlotLeftBack, RuneAt(Slot(packed, SlotLeftBack)), __instance.m_leftBackItemInstance,
                                 false, __instance.m_currentLeftBackItemQuality, fill, paint, flare);

                int armorNeeded = ArmorNeeded(armorPacked);
                // The fill is measured against needed minus one. Example: needed 5, charge 2 gives
                // 2/4 = 0.5, and charge 4 already fills it. When needed is 1 the fill stays 0.
                float armorFill = armorNeeded > 1 ? Mathf.Clamp01(armorCharge / (float)(armorNeeded - 1)) : 0f;
                float armorFlare = state.ArmorFlare;
                acted = acted
                    | state.SyncArmor(ArmorHelmet, RuneAt(ArmorSlot(armorPacked, ArmorHelmet)), __instance, paint, armorFill, armorFlare)
                    | state.SyncArmor(ArmorChest, RuneAt(ArmorSlot(armorPacked, ArmorChest)), __instance, paint, armorFill, armorFlare)
                    | state.SyncArmor(ArmorLegs, RuneAt(ArmorSlot(armorPacked, ArmorLegs)), __instance, paint, armorFill, armorFlare);
                state.SyncSparks(__instance, armorPacked, armorCharge, armorNeeded, paint);

                // The LOD group is rebuilt only when at least one Sync reported a change.
                if (acted) __instance.UpdateLodgroup();
            }
            catch (Exception ex)
            {
                // Visuals never break the game, so log once and move on.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Runic: inscription glow failed (visuals only, logged once): " + ex); }
            }
        }

        /// <summary>From the ZDO when there is one, else from the worn items with no charge.</summary>
        private static void ReadState(VisEquipment vis, out int packed, out int charge, out int armorPacked, out int armorCharge)
        {
            ZDO zdo = vis.m_nview != null && vis.m_nview.IsValid() ? vis.m_nview.GetZDO() : null;
            if (zdo != null)
            {
                packed = zdo.GetInt(Inscribed2Hash, 0);
                charge = zdo.GetInt(ChargeHash, 0);
                armorPacked = zdo.GetInt(ArmorInscribedHash, 0);
                armorCharge = zdo.GetInt(ArmorChargeHash, 0);
            }
            else
            {
                Humanoid h = vis.GetComponent<Humanoid>();
                packed = PackFor(h);
                armorPacked = PackArmorFor(h);
                // Without a ZDO there is no charge to read, so both charges count as empty.
                charge = armorCharge = 0;
            }
        }

        /// <summary>The three worn pieces' armor class, or null when they disagree or there is no ZDO.</summary>
        internal static string ClassSetOf(VisEquipment vis)
        {
            ZDO zdo = vis.m_nview != null && vis.m_nview.IsValid() ? vis.m_nview.GetZDO() : null;
            int helmet, chest, leg;
            if (zdo != null)
            {
                // These are the vanilla item hashes of the worn armor, so the answer also works
                // for remote players.
                helmet = zdo.GetInt(ZDOVars.s_helmetItem, 0);
                chest = zdo.GetInt(ZDOVars.s_chestItem, 0);
                leg = zdo.GetInt(ZDOVars.s_legItem, 0);
            }
            else
            {
                return null;
            }
            string cls = ClassOf(helmet);
            // All three pieces must resolve to the same non-null class. An empty or unrecognised
            // slot gives null.
            if (cls == null || cls != ClassOf(chest) || cls != ClassOf(leg)) return null;
            return cls;
        }

        // The class token of an armor prefab named "Runic_Armor_<Class>_<...>_<...>", else null. Cached.
        private static string ClassOf(int itemHash)
        {
            // A hash of 0 is an empty slot.
            if (itemHash == 0 || ObjectDB.instance == null) return null;
            string cls;
            if (ClassByHash.TryGetValue(itemHash, out cls)) return cls;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null) return null;  // not cached - try again next time, do not remember it
            cls = null;
            string[] part = prefab.name.Split('_');
            // Only a name of exactly five underscore-separated parts matches. A name with one
            // extra underscore yields null.
            if (part.Length == 5 && part[0] == "Runic" && part[1] == "Armor") cls = part[2];
            ClassByHash[itemHash] = cls;
            return cls;
        }

        /// <summary>
        /// Unity's null check also catches destroyed objects. Dead keys are collected first because
        /// removing them while enumerating the dictionary would throw.
        /// </summary>
        private static void Prune()
        {
            List<VisEquipment> dead = new List<VisEquipment>();
            foreach (KeyValuePair<VisEquipment, InscriptionDressState> e in States)
                if (e.Key == null || e.Value == null) dead.Add(e.Key);
            foreach (VisEquipment vis in dead) States.Remove(vis);
            Ignored.RemoveWhere(delegate (VisEquipment v) { return v == null; });
        }
    }
}
