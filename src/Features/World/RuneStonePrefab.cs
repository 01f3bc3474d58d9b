/*
 * Builds and registers a networked rune stone prefab, adds rune shard drops to starred creatures,
 * and writes rune stone ZDOs into newly generated dungeons and camps. Register reuses an already
 * built prefab, then one PrefabCloner can already return, then a model from a bundle, and last a
 * vanilla donor stone stripped of its behaviours. Placement creates ZDOs directly from the prefab
 * hash, so every path first checks that ZNetScene knows that hash. A per-dungeon ZDO flag makes a
 * dungeon get stones at most once, and a flag held while ZoneSystem.TestSpawnLocation runs
 * suppresses seeding during test spawns.
 */
using CalneVio.Core;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace CalneVio.Features.World
{
    internal static class RuneStonePrefab
    {
        internal const float Scale = 0.8f;

        private const string PrefabId = "Runic_RuneStone";

        private static GameObject _built;

        private static GameObject _holder;

        /// <summary>
        /// A destroyed Unity object still holds a reference but compares equal to null through
        /// Unity's overloaded operator, so this returns false for it and the prefab or holder is
        /// rebuilt.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o) => (object)o != null && o != null;

        internal static GameObject Prefab
        {
            get
            {
                // Prefers the prefab built here; once that is gone, falls back to whatever
                // PrefabCloner holds under the same id.
                return IsAlive(_built) ? _built : PrefabCloner.Get(PrefabId);
            }
        }

        /// <summary>
        /// CreateStone and PrefabReady both use this hash, so ZDOs resolve to whichever prefab
        /// Register put into ZNetScene under this id.
        /// </summary>
        internal static int Hash => RunicHash.Of(PrefabId);

        /// <summary>
        /// Tries sources in a fixed order: a live built prefab is dressed again and re-registered;
        /// otherwise a prefab PrefabCloner already has under the id; otherwise the bundle model;
        /// otherwise the first usable donor. If every source fails it logs an error and registers
        /// nothing.
        /// </summary>
        internal static void Register()
        {
            if (IsAlive(_built))
            {
                // The return value of DressPrefab is ignored here, so a prefab that was built
                // earlier is registered whether or not dressing succeeds again.
                RuneStoneLook.DressPrefab(_built);
                PrefabCloner.RegisterInZNetScene(_built);
                return;
            }
            GameObject clone = PrefabCloner.Get(PrefabId);
            if (clone == null)
            {
                // A successful bundle build is stored in _built, so later calls take the first
                // branch instead of building again.
                _built = BuildFromBundle();
                if (_built != null)
                {
                    PrefabCloner.RegisterInZNetScene(_built);
                    return;
                }
                // Donors are tried in array order; a donor missing from ZNetScene is skipped, and
                // the first one that clones successfully is dressed and used.
                string[] donors = Donors;
                for (int i = 0; i < donors.Length; i++)
                {
                    if (ZNetScene.instance.GetPrefab(donors[i]) == null)
                    {
                        continue;
                    }
                    clone = PrefabCloner.CloneScenePrefab(donors[i], PrefabId);
                    if (clone != null)
                    {
                        Dress(clone);
                        RunicConfig.LogDebug("World: rune stone built from donor '" + donors[i] + "'.");
                        break;
                    }
                }
                if (clone == null)
                {
                    Plugin.Log.LogError("Runic: Feature Lost - rune stones. No donor prefab (" + string.Join(", ", Donors) + ") was found in ZNetScene.");
                    return;
                }
            }
            // Reached both when PrefabCloner already had the id and when a donor clone was just
            // dressed.
            PrefabCloner.RegisterInZNetScene(clone);
        }

        private static readonly string[] Donors = new string[3] { "BossStone_TheElder", "BossStone_Eikthyr", "GraveStone_Broken_World" };

        private static GameObject BuildFromBundle()
        {
            GameObject model = RuneStoneBundle.Model;
            if (model == null || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject stone = null;
            try
            {
                // The holder is inactive and survives scene loads, so the stone instantiated under
                // it stays inactive and its added ZNetView is not woken as a live scene object;
                // one holder is shared by every build.
                if (!IsAlive(_holder))
                {
                    _holder = new GameObject("Runic_WorldPrefabHolder");
                    _holder.SetActive(value: false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                stone = UnityEngine.Object.Instantiate(model, _holder.transform, worldPositionStays: false);
                stone.name = "Runic_RuneStone";
                stone.transform.localPosition = Vector3.zero;
                stone.transform.localRotation = Quaternion.identity;
                stone.transform.localScale = Vector3.one;
                // If the project has no layer with this name, NameToLayer returns -1 and the stone
                // falls back to layer 0; every child is set to the same layer.
                int layer = LayerMask.NameToLayer("static_solid");
                if (layer < 0)
                {
                    layer = 0;
                }
                foreach (Transform transform in stone.GetComponentsInChildren<Transform>(includeInactive: true))
                {
                    transform.gameObject.layer = layer;
                }
                // Persistent, not distant and without initial scale sync: the same settings
                // CreateStone writes into each ZDO and Dress applies to donor clones.
                ZNetView view = stone.AddComponent<ZNetView>();
                view.m_persistent = true;
                view.m_distant = false;
                view.m_type = ZDO.ObjectType.Default;
                view.m_syncInitialScale = false;
                stone.AddComponent<RuneStoneObject>();
                // If dressing fails, the instance is destroyed and null is returned, so Register
                // goes on to the donor clones.
                if (!RuneStoneLook.DressPrefab(stone))
                {
                    UnityEngine.Object.DestroyImmediate(stone);
                    return null;
                }
                MeshFilter face = stone.GetComponent<MeshFilter>();
                RunicConfig.LogDebug($"World: rune stone built from the bundle ({face.sharedMesh.vertexCount} verts, layer {LayerMask.LayerToName(layer)}).");
                return stone;
            }
            catch (Exception ex)
            {
                // Any exception discards the partly built stone and returns null, which again
                // sends Register to the donor path.
                Plugin.Log.LogWarning($"Runic: building the rune stone from the bundle failed - using the cloned vanilla stone. {ex}");
                if (stone != null)
                {
                    UnityEngine.Object.DestroyImmediate(stone);
                }
                return null;
            }
        }

        /// <summary>
        /// Turns a cloned vanilla stone into an inert rune stone: it removes the BossStone item
        /// stands and effects, then every behaviour except a ZNetView on the root, then child
        /// ZNetViews and rigidbodies; it hides child particles, turns off lights, and finally gives
        /// the root a ZNetView, scales it down and adds RuneStoneObject.
        /// </summary>
        private static void Dress(GameObject clone)
        {
            foreach (BossStone stand in clone.GetComponentsInChildren<BossStone>(includeInactive: true))
            {
                // Stands and effects are destroyed while the BossStone references to them still
                // exist, and only when they are separate objects, since destroying the root would
                // destroy the clone itself.
                if (stand.m_itemStand != null && stand.m_itemStand.gameObject != clone)
                {
                    UnityEngine.Object.DestroyImmediate(stand.m_itemStand.gameObject);
                }
                if (stand.m_activeEffect != null && stand.m_activeEffect != clone)
                {
                    UnityEngine.Object.DestroyImmediate(stand.m_activeEffect);
                }
            }
            // The removal runs twice, so any behaviour the first pass left in place gets a second
            // attempt.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(includeInactive: true))
                {
                    if (behaviour == null || (behaviour is ZNetView && behaviour.gameObject == clone))
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            // Only the root may keep a ZNetView, so the object registers as one network object.
            foreach (ZNetView view in clone.GetComponentsInChildren<ZNetView>(includeInactive: true))
            {
                if (view != null && view.gameObject != clone)
                {
                    UnityEngine.Object.DestroyImmediate(view);
                }
            }
            foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(includeInactive: true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(includeInactive: true))
            {
                // Only child particle objects are deactivated; deactivating the root would disable
                // the whole prefab.
                if (ps != null && ps.gameObject != clone)
                {
                    ps.gameObject.SetActive(value: false);
                }
            }
            foreach (Light light in clone.GetComponentsInChildren<Light>(includeInactive: true))
            {
                if (light != null)
                {
                    light.enabled = false;
                }
            }
            ZNetView znv = clone.GetComponent<ZNetView>();
            if (znv == null)
            {
                znv = clone.AddComponent<ZNetView>();
            }
            znv.m_persistent = true;
            znv.m_distant = false;
            znv.m_type = ZDO.ObjectType.Default;
            znv.m_syncInitialScale = false;
            // Scale multiplies the donor's existing scale, e.g. a donor at 1.5 becomes 1.5 × 0.8 =
            // 1.2; stones built from the bundle keep scale 1.
            clone.transform.localScale *= Scale;
            clone.AddComponent<RuneStoneObject>();
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class ShardDrops
    {
        /// <summary>
        /// Adds at most one shard to the drop list of a dead, non-player, non-boss, untamed
        /// creature, and only on the client that owns its ZNetView, so one kill rolls once.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyLib.HarmonyPostfix]
        private static void GenerateDropList_Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__instance == null || __result == null)
                {
                    return;
                }
                Character victim = __instance.m_character;
                if (victim == null || victim.IsPlayer() || victim.IsBoss() || victim.IsTamed() || !victim.IsDead())
                {
                    return;
                }
                ZNetView nview = victim.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                int level = victim.GetLevel();
                // Level 1 is an unstarred creature and never drops shards; level 2 is one star and
                // level 3 or higher uses the two-star chance.
                if (level < 2)
                {
                    return;
                }
                float chance = ((level >= 3) ? WorldConfig.ShardChanceTwoStar.Value : WorldConfig.ShardChanceOneStar.Value);
                // Random.value can return exactly 0, so a chance of 0 is excluded explicitly; a
                // chance of 1 or more always drops.
                if (chance > 0f && UnityEngine.Random.value <= chance)
                {
                    // Creatures in a Wastes spot drop the Wastes shard; everywhere else the shard
                    // is chosen from the world tier at the creature's position. An unknown prefab
                    // adds nothing.
                    GameObject shardPrefab = WorldTiers.ItemPrefab((!WorldTiers.IsWastesSpot(victim.transform.position)) ? RunicIds.Shard(WorldTiers.TierAt(victim.transform.position)) : "Runic_Shard_Wastes");
                    if (!(shardPrefab == null))
                    {
                        __result.Add(new KeyValuePair<GameObject, int>(shardPrefab, 1));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a failed roll leaves the creature's normal
                // drops intact.
                Plugin.Log.LogError("Runic: shard drop roll failed: " + ex.Message);
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class StonePlacement
    {
        /// <summary>
        /// CreateStone stores 1 under this key for camp stones, whose height comes from the terrain
        /// generator, and 0 for dungeon stones, whose height comes from a floor raycast.
        /// </summary>
        internal const string ZdoNeedsSnap = "calnevio_stone_snap";

        /// <summary>
        /// Unseeded and shared, so rune choice and camp stone positions differ between runs;
        /// dungeon floor spots use their own seeded generator instead.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Shared result buffers for the non-allocating physics queries; a query returning more
        /// than 32 results has the extra results dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private static readonly Collider[] Overlaps = new Collider[32];

        private static bool _devSpawn;

        /// <summary>
        /// Runs after a dungeon saves, only on the server and only for the Dungeons algorithm, and
        /// does nothing during a test spawn.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(DungeonGenerator), "Save")]
        [HarmonyLib.HarmonyPostfix]
        private static void DungeonGenerator_Save_Postfix(DungeonGenerator __instance)
        {
            try
            {
                if (__instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeons)
                {
                    return;
                }
                if (_devSpawn)
                {
                    return;
                }
                ZNetView nview = __instance.m_nview;
                ZDO zdo = ((nview != null) ? nview.GetZDO() : null);
                // A non-zero "calnevio_dungeon_seeded" value means this dungeon was already
                // stocked.
                if (zdo == null || zdo.GetInt("calnevio_dungeon_seeded") != 0)
                {
                    return;
                }
                int want = WorldConfig.StonesPerDungeon.Value;
                if (want > 0 && PrefabReady())
                {
                    // The flag is set before placement, so a dungeon that gets fewer stones than
                    // wanted is not retried. It is not set when the count is zero or the prefab is
                    // missing, so a later save can still seed it.
                    zdo.Set("calnevio_dungeon_seeded", 1);
                    List<KeyValuePair<Vector3, Quaternion>> spots = FindFloorSpots(DungeonGenerator.m_placedRooms, want, __instance.m_generatedSeed);
                    int tier = WorldTiers.TierAt(__instance.transform.position);
                    // Runes are requested for the number of spots actually found, which can be
                    // below the configured count.
                    List<RuneDef> runes = WorldTiers.StoneRunes(tier, spots.Count, Rng, WorldTiers.IsWastesSpot(__instance.transform.position));
                    int placed = 0;
                    for (int i = 0; i < spots.Count && i < runes.Count; i++)
                    {
                        if (CreateStone(spots[i].Key, spots[i].Value, runes[i], false) != null)
                        {
                            placed++;
                        }
                    }
                    RunicConfig.LogDebug($"World: dungeon '{__instance.name}' (tier {tier}) got {placed}/{want} rune stone(s).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: placing rune stones in a new dungeon failed: " + ex);
            }
        }

        /// <summary>
        /// Picks up to want floor points, at most one per room. Entrance, end-cap and divider rooms
        /// are excluded, and the rest are shuffled with a generator seeded from the dungeon's
        /// generated seed, so the same dungeon yields the same rooms, spots and rotations.
        /// </summary>
        private static List<KeyValuePair<Vector3, Quaternion>> FindFloorSpots(List<Room> placed, int want, int seed)
        {
            List<KeyValuePair<Vector3, Quaternion>> spots = new List<KeyValuePair<Vector3, Quaternion>>();
            if (placed == null || placed.Count == 0)
            {
                return spots;
            }
            // Rooms placed during this generation may not yet be known to physics; syncing makes
            // the raycasts and overlap tests see them.
            Physics.SyncTransforms();
            HashSet<Room> placedSet = new HashSet<Room>();
            List<Room> candidates = new List<Room>();
            foreach (Room room in placed)
            {
                if (!(room == null))
                {
                    placedSet.Add(room);
                    if (!room.m_entrance && !room.m_endCap && !room.m_divider)
                    {
                        candidates.Add(room);
                    }
                }
            }
            System.Random r = new System.Random(seed ^ 0x52554E45);
            // Fisher–Yates shuffle: each position i swaps with a random index from 0 to i.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = r.Next(i + 1);
                Room tmp = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = tmp;
            }
            foreach (Room room in candidates)
            {
                if (spots.Count >= want)
                {
                    break;
                }
                Vector3 size = room.m_size;
                // Tries the centre, then a quarter of the room's width or depth to each side; e.g.
                // a room 20 wide also tests ±5 along its local x axis, rotated with the room.
                Vector3[] offsets = new Vector3[5]
                {
                    Vector3.zero,
                    new Vector3(size.x * 0.25f, 0f, 0f),
                    new Vector3(-size.x * 0.25f, 0f, 0f),
                    new Vector3(0f, 0f, size.z * 0.25f),
                    new Vector3(0f, 0f, (0f - size.z) * 0.25f)
                };
                foreach (Vector3 off in offsets)
                {
                    Vector3 worldCentre = room.transform.position + room.transform.rotation * off;
                    if (!FloorAt(worldCentre, size.y, placedSet, out var floor))
                    {
                        continue;
                    }
                    bool taken = false;
                    foreach (KeyValuePair<Vector3, Quaternion> chosen in spots)
                    {
                        // A floor point within 4 units of an earlier chosen spot is rejected, and
                        // the next offset in this room is tried.
                        if (Vector3.Distance(chosen.Key, floor) < 4f)
                        {
                            taken = true;
                            break;
                        }
                    }
                    if (!taken)
                    {
                        // Yaw in steps of 22.5°, i.e. one of 16 headings.
                        Quaternion rot = Quaternion.Euler(0f, r.Next(0, 16) * 22.5f, 0f);
                        spots.Add(new KeyValuePair<Vector3, Quaternion>(floor, rot));
                        break;
                    }
                }
            }
            return spots;
        }

        /// <summary>
        /// Finds the nearest walkable floor below the point that belongs to one of this dungeon's
        /// rooms, then requires an empty box above it. E.g. height 8 gives half 4: the ray starts
        /// 3.7 above the centre and runs 10 units down, ending 6.3 below it. Half is never below 1.
        /// </summary>
        private static bool FloorAt(Vector3 roomCentre, float roomHeight, HashSet<Room> rooms, out Vector3 floor)
        {
            floor = Vector3.zero;
            float half = Mathf.Max(1f, roomHeight * 0.5f);
            Vector3 origin = roomCentre + Vector3.up * (half - 0.3f);
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, half * 2f + 2f, -1, QueryTriggerInteraction.Ignore);
            bool found = false;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                // Surfaces with a normal y below 0.75 count as walls or steep slopes and are
                // ignored, as are hits on objects outside this dungeon's rooms.
                if (!(h.normal.y < 0.75f) && !(h.collider == null))
                {
                    Room owner = h.collider.GetComponentInParent<Room>();
                    if (!(owner == null) && rooms.Contains(owner) && !(h.distance >= best))
                    {
                        best = h.distance;
                        floor = h.point;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                return false;
            }
            // The box spans 0.3 to 2.1 above the floor and 0.6 to each side; any collider there
            // except one on a DungeonGenerator makes the spot unusable.
            int m = Physics.OverlapBoxNonAlloc(floor + Vector3.up * 1.2f, new Vector3(0.6f, 0.9f, 0.6f), Overlaps, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < m; j++)
            {
                Collider c = Overlaps[j];
                if (!(c == null) && !(c.GetComponent<DungeonGenerator>() != null))
                {
                    return false;
                }
            }
            return true;
        }

        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), "TestSpawnLocation")]
        [HarmonyLib.HarmonyPrefix]
        private static void ZoneSystem_TestSpawnLocation_Prefix()
        {
            _devSpawn = true;
        }

        /// <summary>
        /// The finalizer clears the flag even if TestSpawnLocation throws, and returning the
        /// exception lets it propagate unchanged.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), "TestSpawnLocation")]
        [HarmonyLib.HarmonyFinalizer]
        private static Exception ZoneSystem_TestSpawnLocation_Finalizer(Exception __exception)
        {
            _devSpawn = false;
            return __exception;
        }

        private static bool IsDevSpawn(bool cheated)
        {
            return cheated || _devSpawn;
        }

        /// <summary>
        /// Adds stones around a location only when it is a camp, the spawn is not client-side or a
        /// test or cheated spawn, and this is the server.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), "SpawnLocation", new System.Type[] { typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool) })]
        [HarmonyLib.HarmonyPostfix]
        private static void ZoneSystem_SpawnLocation_Postfix(ZoneSystem.ZoneLocation location, Vector3 pos, ZoneSystem.SpawnMode mode, bool cheated)
        {
            try
            {
                if (mode == ZoneSystem.SpawnMode.Client || location == null)
                {
                    return;
                }
                if (!IsDevSpawn(cheated) && !(ZNet.instance == null) && ZNet.instance.IsServer() && !(ZDOMan.instance == null) && !(WorldGenerator.instance == null))
                {
                    string prefabName = location.m_prefabName;
                    if (!WorldTiers.IsCamp(prefabName))
                    {
                        return;
                    }
                    int want = WorldConfig.StonesPerCamp.Value;
                    if (want <= 0 || !PrefabReady())
                    {
                        return;
                    }
                    int tier = WorldTiers.TierAt(pos);
                    List<RuneDef> runes = WorldTiers.StoneRunes(tier, want, Rng, WorldTiers.IsWastesSpot(pos));
                    // The ring radius is 40% of the location's exterior radius, clamped to 5–12;
                    // e.g. 20 gives 8 and 40 gives 16, clamped to 12.
                    float ring = Mathf.Clamp(location.m_exteriorRadius * 0.4f, 5f, 12f);
                    int placed = 0;
                    for (int i = 0; i < runes.Count; i++)
                    {
                        float angle = (float)(Rng.NextDouble() * Math.PI * 2.0);
                        Vector3 spot = pos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                        // The height comes from the world generator's terrain, not from the placed
                        // objects, which is why these stones are created with needsSnap set.
                        spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                        Quaternion rot = Quaternion.Euler(0f, Rng.Next(0, 360), 0f);
                        if (CreateStone(spot, rot, runes[i], needsSnap: true) != null)
                        {
                            placed++;
                        }
                    }
                    RunicConfig.LogDebug($"World: camp '{prefabName}' (tier {tier}) got {placed} rune stone(s).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: placing rune stones at a new camp failed: " + ex);
            }
        }

        private static bool PrefabReady()
        {
            return ZNetScene.instance != null && ZNetScene.instance.HasPrefab(RuneStonePrefab.Hash);
        }

        /// <summary>
        /// Creates the stone as a bare persistent ZDO instead of instantiating an object, so it
        /// appears when its zone loads. It returns null without creating anything when the rune is
        /// null, ZDOMan is missing or the prefab hash is not registered.
        /// </summary>
        internal static ZDO CreateStone(Vector3 pos, Quaternion rot, RuneDef rune, bool needsSnap)
        {
            if (rune == null || ZDOMan.instance == null || !PrefabReady())
            {
                return null;
            }
            int hash = RuneStonePrefab.Hash;
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.SetPrefab(hash);
            zdo.SetPosition(pos);
            zdo.SetRotation(rot);
            zdo.Persistent = true;
            zdo.Distant = false;
            zdo.Type = ZDO.ObjectType.Default;
            // The rune id and the snap flag are written as ZDO values, so they persist with the
            // stone.
            zdo.Set("calnevio_stone_rune", rune.Id);
            zdo.Set(ZdoNeedsSnap, needsSnap ? 1 : 0);
            // The ZDO's sector is marked dirty so the new stone is picked up like other changed
            // ZDOs there.
            ZDOMan.instance.SetDirtySector(zdo);
            return zdo;
        }
    }
}
