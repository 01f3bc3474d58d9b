/*
 * A Harmony prefix on Character.OnDeath turns a boss kill into rune tablet drops, running only on
 * the machine that owns the dead character's network object. The prefab hash is mapped to a tier
 * by a lazily built table, with a fallback to NinefallCompat when that link is switched on. The
 * tier then selects runes from RuneCatalog, and each rune's tablet prefab is looked up through
 * WorldTiers. The tablets go to CharacterDrop.DropItems, one set each, or one set per nearby
 * player as counted by CountPlayersNear. A weak table keyed on the Character stops a second drop,
 * and a name set limits each missing-prefab warning to one per rune.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.World
{
    /// <summary>
    /// When a boss dies, drops the tablets of every rune its tier owns, once per boss and
    /// optionally one set per player nearby.
    /// </summary>
    [HarmonyPatch]
    internal static class BossDrops
    {
        /// <summary>
        /// Prefab names paired with the tier that a rune's Tier must equal to drop from that boss.
        /// The names are hashed with GetStableHashCode only on the first lookup.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] Bosses = {
            new KeyValuePair<string, int>("Eikthyr", 1),
            new KeyValuePair<string, int>("gd_king", 2),
            new KeyValuePair<string, int>("Bonemass", 3),
            new KeyValuePair<string, int>("Dragon", 4),
            new KeyValuePair<string, int>("GoblinKing", 5),
            new KeyValuePair<string, int>("SeekerQueen", 6),
            new KeyValuePair<string, int>("Fader", 7),
            new KeyValuePair<string, int>("FrozenKing", 8),
        };

        /// <summary>Ragnaros is the Wastes boss and not its own tier.</summary>
        private const string RagnarosPrefab = "Wastes_colossus";
        /// <summary>
        /// Sentinel that differs both from 0 (not a boss) and from every positive tier, and it
        /// switches rune selection to WastesOnly runes.
        /// </summary>
        private const int WastesBoss = -1;

        /// <summary>Players counted around the corpse for the one-set-per-player mode.</summary>
        private const float PlayerRange = 64f;
        /// <summary>
        /// Upper bound on sets in per-player mode: with 14 players in range, each tablet still
        /// drops 10 times.
        /// </summary>
        private const int MaxSets = 10;

        /// <summary>
        /// Prefab hash to tier. It stays null until the first BossTier call builds it.
        /// </summary>
        private static Dictionary<int, int> _tierByPrefabHash;

        /// <summary>0 = the boss is not one of ours.</summary>
        private static int BossTier(ZDO zdo)
        {
            return BossTier(zdo.GetPrefab());
        }

        /// <summary>
        /// Own table first, then the compat lookup. Negative compat results become 0, so only the
        /// Ragnaros entry can yield WastesBoss.
        /// </summary>
        private static int BossTier(int hash)
        {
            if (_tierByPrefabHash == null)
            {
                // Built in a local and assigned last, so a throw partway through leaves the field
                // null and the next call rebuilds it.
                var tiers = new Dictionary<int, int>();
                foreach (var entry in Bosses)
                    tiers[entry.Key.GetStableHashCode()] = entry.Value;
                // Added after the loop, so it overwrites any Bosses entry with the same hash.
                tiers[RagnarosPrefab.GetStableHashCode()] = WastesBoss;
                _tierByPrefabHash = tiers;
            }

            int known;
            if (_tierByPrefabHash.TryGetValue(hash, out known))
                return known;

            // With the link off, any hash outside the table means "not a boss".
            int granted = WorldConfig.NinefallLinkOn ? NinefallCompat.BossTierByHash(hash) : 0;
            return granted < 0 ? 0 : granted;
        }

        /// <summary>Each boss drops once, even if its death is handled twice.</summary>
        private static readonly ConditionalWeakTable<Character, object> Dropped =
            new ConditionalWeakTable<Character, object>();

        /// <summary>
        /// Rune ids already warned about. A missing tablet prefab is logged once per rune, not on
        /// every boss kill.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Runs after other prefixes. __runOriginal is false when an earlier prefix has cancelled
        /// OnDeath, and in that case no tablets drop.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void OnDeath_Prefix(Character __instance, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal || __instance == null || __instance.IsPlayer())
                    return;
                ZNetView nview = __instance.m_nview;
                // Only the ZDO owner continues, so in multiplayer one machine spawns the drops.
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                    return;

                int tier = BossTier(nview.GetZDO());
                if (tier == 0) return;
                // ConditionalWeakTable.Add throws on a key that is already present, so the check
                // must come first. The boss is marked before any tablets are found, so a kill that
                // drops nothing is not retried either.
                if (Dropped.TryGetValue(__instance, out _)) return;
                Dropped.Add(__instance, null);

                var tablets = new List<GameObject>();
                foreach (var rune in RuneCatalog.All)
                {
                    // A boss of tier 3 takes runes with Tier 3 that are not WastesOnly. The Wastes
                    // boss takes WastesOnly runes that RuneCatalog.Available accepts, whatever
                    // their Tier.
                    bool mine = tier == WastesBoss ? rune.WastesOnly && RuneCatalog.Available(rune)
                                                   : rune.Tier == tier && !rune.WastesOnly;
                    if (!mine) continue;

                    var tablet = WorldTiers.ItemPrefab(RunicIds.Tablet(rune.Id));
                    if (tablet != null) tablets.Add(tablet);
                    else if (Warned.Add(rune.Id))
                        Plugin.Log.LogWarning("Runic: tablet prefab for " + rune.Id
                                            + " is missing; the boss of "
                                            + (tier == WastesBoss ? "the Wastes" : "tier " + tier)
                                            + " will not drop it.");
                }
                // No rune matched, or every matching prefab was missing.
                if (tablets.Count == 0) return;

                // An unbound entry counts as off.
                bool perPlayer = WorldConfig.BossOnePerPlayer != null
                              && WorldConfig.BossOnePerPlayer.Value;
                Vector3 point = __instance.GetCenterPoint();
                // 3 players in range gives 3 sets, and 0 players still gives 1. The count is
                // clamped only in per-player mode.
                int sets = perPlayer ? Mathf.Clamp(CountPlayersNear(point, PlayerRange), 1, MaxSets) : 1;

                // Each tablet is paired with the set count as its amount, so every tablet drops
                // `sets` times.
                var drops = new List<KeyValuePair<GameObject, int>>(tablets.Count);
                foreach (var tablet in tablets)
                    drops.Add(new KeyValuePair<GameObject, int>(tablet, sets));

                ZDO zdo = nview.GetZDO();
                // The ZDO's s_cheated value is passed to DropItems as a flag only when it equals
                // 2.
                bool cheated = zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
                // Dropped one metre above the body's centre point.
                CharacterDrop.DropItems(drops, point + Vector3.up, 1f, cheated);

                RunicConfig.LogDebug("World: boss " + (tier == WastesBoss ? "Ragnaros" : "tier " + tier)
                                   + " dropped " + tablets.Count + " tablet(s) x " + sets + " set(s).");
            }
            catch (System.Exception exception)
            {
                // Every failure is caught here, so nothing is thrown out of the prefix into the
                // death handling.
                Plugin.Log.LogError("Runic: boss tablet drop failed: " + exception);
            }
        }

        /// <summary>Distinct players whose characters stand within range. A player
        /// whose character has no ZDO yet still counts as one.</summary>
        private static int CountPlayersNear(Vector3 point, float range)
        {
            // A ZDOID set, so a player found both in the player list and among the peers counts
            // once.
            var ids = new HashSet<ZDOID>();
            int unresolved = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                if (Vector3.Distance(player.transform.position, point) > range) continue;
                ZDOID id = player.GetZDOID();
                // A player without a ZDOID cannot be deduplicated and is added to the count
                // separately.
                if (id == ZDOID.None) unresolved++;
                else ids.Add(id);
            }

            // A dedicated server may not have every peer's character in its player list.
            ZNet zn = ZNet.instance;
            if (zn != null && zn.IsServer())
            {
                foreach (ZNetPeer peer in zn.GetPeers())
                {
                    if (peer == null || peer.m_characterID == ZDOID.None) continue;
                    // The peer's reference position stands in for the character position the
                    // server may not have.
                    if (Vector3.Distance(peer.m_refPos, point) > range) continue;
                    ids.Add(peer.m_characterID);
                }
            }

            // Two listed players with ids, plus one without an id, plus a peer whose id matches a
            // listed player, gives 2 + 1 = 3.
            return ids.Count + unresolved;
        }
    }
}
