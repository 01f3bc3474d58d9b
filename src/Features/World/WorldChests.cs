using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.World
{
    /// <summary>Tells world chests from chests that players built, which get no Runic loot.</summary>
    internal static class WorldChests
    {
        /// <summary>
        /// These buffers are shared by every call, so they are cleared before and after each use.
        /// </summary>
        private static readonly List<ZDO> ZoneBuffer = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly HashSet<ZDOID> Said = new HashSet<ZDOID>();

        /// <summary>True when the object has a creator, i.e. a player built it.</summary>
        internal static bool IsPlayerBuilt(ZDO zdo)
        {
            // A creator id of 0 counts as not built by a player.
            return zdo != null && zdo.GetLong(ZDOVars.s_creator) != 0L;
        }

        internal static bool IsPlayerBuilt(Container c)
        {
            var view = c != null ? c.m_nview : null;
            return view != null && view.IsValid() && IsPlayerBuilt(view.GetZDO());
        }

        /// <summary>Looks up the nearest object of the chest's prefab within half a metre of
        /// <paramref name="at"/> and tells whether a player built it.</summary>
        internal static bool IsPlayerBuiltAt(Container prefab, Vector3 at)
        {
            var man = ZDOMan.instance;
            if (man == null) return false;

            var hash = prefab != null ? RunicHash.Of(Utils.GetPrefabName(prefab.gameObject)) : 0;
            ZoneBuffer.Clear();
            Visited.Clear();
            // Only the zone that contains the point is searched.
            man.FindObjects(ZoneSystem.GetZone(at), ZoneBuffer, Visited);

            ZDO nearest = null;
            // This is a squared distance: 0.25 equals a 0.5 m radius. A later object at exactly
            // the same distance replaces the earlier one.
            var best = 0.25f;
            foreach (var zdo in ZoneBuffer)
            {
                if (zdo == null) continue;
                // With no prefab (hash 0), objects of any prefab can match.
                if (hash != 0 && zdo.GetPrefab() != hash) continue;
                var distance = (zdo.GetPosition() - at).sqrMagnitude;
                if (distance > best) continue;
                nearest = zdo;
                best = distance;
            }

            ZoneBuffer.Clear();
            // When nothing matches within 0.5 m, the result is false.
            return IsPlayerBuilt(nearest);
        }

        /// <summary>Logs once per chest that it was skipped as player-built.</summary>
        internal static void SaySkipped(Container c, string why)
        {
            var view = c != null ? c.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;

            // Once the set holds more than 4096 chests it is emptied all at once, so a chest may
            // be logged again after that.
            if (Said.Count > 4096) Said.Clear();
            if (!Said.Add(zdo.m_uid)) return;

            var name = Utils.GetPrefabName(c.gameObject);
            RunicConfig.LogDebug(string.Format("World: chest {0} at {1:F0} was built by a player ", name, c.transform.position)
                                 + $"(creator {zdo.GetLong(ZDOVars.s_creator)}): no Runic loot ({why}).");
        }

        internal static void SaySkipped(string chest, Vector3 at, string why)
        {
            RunicConfig.LogDebug(string.Format("World: chest {0} at {1:F0} was built by a player: no Runic loot ({2}).", chest, at, why));
        }
    }
}
