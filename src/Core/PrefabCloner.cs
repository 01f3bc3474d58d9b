using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core
{
    // Turns runtime clones into real game prefabs. Every clone is built by copying a live donor
    // prefab and renaming it; the Register* methods then add it to ObjectDB and ZNetScene so the
    // game can find, hover, stack and network it.
    //
    // PREFAB NAMES MUST NOT CONTAIN '(' OR ' '. ItemDrop stops at the first '(' or space, while
    // ZNetScene.m_namedPrefabs and ObjectDB.m_itemByHash hash the WHOLE name, so such a name would
    // land in a different bucket in each register.
    public static class PrefabCloner
    {
        /// <summary>
        /// The name the holder object gets in the scene. Code here reaches the holder through
        /// _holder, never by this name.
        /// </summary>
        private const string HolderName = "Runic_PrefabContainer";

        /// <summary>
        /// Keyed by the clone's new name. Entries are never removed, so a destroyed clone stays
        /// here until Adopt overwrites it. Readers must check IsAlive.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();

        // Clone names whose loss has already been reported, so each is logged once.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private static bool IsAlive(UnityEngine.Object o)
        {
            // Unity's custom null test - a destroyed object compares equal to null.
            return o != null && (UnityEngine.Object)o != null;
        }


        // Logs the first "lost" message per distinct clone name as an error.
        private static void LogLostOnce(string newName, string message)
        {
            // Add returns false for a name that was already reported, which stops the repeat.
            if (Reported.Add(newName))
            {
                Plugin.Log.LogError(message);
            }
        }

        // Holder for ALL clone roots, marked DontDestroyOnLoad so it survives scene changes.
        private static GameObject Holder
        {
            get
            {
                // Recreated when missing or destroyed. Clones that were under a destroyed holder
                // go with it, and the next Clone* call for their name makes them again.
                if (!IsAlive(_holder))
                {
                    _holder = new GameObject(HolderName);

                    // Inactive, so the clones parented under it stay dormant.
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                return _holder;
            }
        }

        private static GameObject _holder;

        // The live clone for a name, or null.
        public static GameObject Get(string prefabName)
        {
            GameObject clone;
            // Null both for a name never cloned and for a name whose clone was destroyed.
            if (Clones.TryGetValue(prefabName, out clone) && IsAlive(clone))
            {
                return clone;
            }
            return null;
        }

        // Every clone made this session.
        public static IEnumerable<GameObject> AllClones
        {
            // Not filtered by IsAlive, so destroyed clones can show up here.
            get { return Clones.Values; }
        }

        private static bool IsNameSafe(string name)
        {
            // Null is refused here as well as empty.
            if (string.IsNullOrEmpty(name))
            {
                Plugin.Log.LogError("Runic: refusing to clone with an empty prefab name.");
                return false;
            }
            if (name.IndexOf('(') >= 0 || name.IndexOf(' ') >= 0)
            {
                Plugin.Log.LogError("Runic: refusing to register prefab '" + name + "' - a prefab name may not contain '(' or a space. " +
                    "ItemDrop truncates at the first one while ZNetScene and ObjectDB hash the whole string, so the registers would disagree and the item would silently lose its drop prefab.");
                return false;
            }
            return true;
        }


        // True when a DIFFERENT object in ObjectDB or ZNetScene already owns this name's hash.
        // The registers are probed directly, because Get(name) only sees our own clones and would
        // miss a foreign owner.
        private static bool IsHashTakenByForeignObject(string name)
        {
            int hash = RunicHash.Of(name);
            // Our own live clone, or null before the first clone. Comparing against it lets a
            // re-check of an existing clone pass, while any other live holder of the hash counts
            // as foreign.
            GameObject owner = Get(name);

            // A register that is not up yet is skipped, not treated as a collision.
            if (ObjectDB.instance != null)
            {
                GameObject vanilla = ObjectDB.instance.GetItemPrefab(hash);
                if (IsAlive(vanilla) && vanilla != owner)
                {
                    Plugin.Log.LogError("Runic: name collision - ObjectDB already has an item named '" + name + "'. Skipping to avoid corrupting the vanilla entry.");
                    return true;
                }
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_namedPrefabs != null)
            {
                GameObject prefab;
                if (ZNetScene.instance.m_namedPrefabs.TryGetValue(hash, out prefab)
                    && IsAlive(prefab) && prefab != owner)
                {
                    Plugin.Log.LogError("Runic: name collision - ZNetScene already has a prefab named '" + name + "'. Skipping to avoid replacing it.");
                    return true;
                }
            }

            return false;
        }


        // Clone an ITEM (it has a full ItemDrop). Returns null if ObjectDB is not ready yet.
        public static GameObject CloneItem(string donorName, string newName)
        {
            // Returns the existing clone without comparing donors. A second call with the same new
            // name and a different donor gets the first clone back.
            GameObject existing = Get(newName);
            if (existing != null) return existing;

            // Checked before the ObjectDB test so a bad name is reported even while cloning is
            // deferred.
            if (!IsNameSafe(newName)) return null;

            // Null ObjectDB is the expected "not yet".
            if (ObjectDB.instance == null)
            {
                RunicConfig.LogDebug("CloneItem('" + newName + "') deferred: ObjectDB.instance is null.");
                return null;
            }

            // A missing donor is a permanent dependency miss: report it once per clone name.
            GameObject donor = ObjectDB.instance.GetItemPrefab(donorName);
            if (!IsAlive(donor))
            {
                LogLostOnce(newName, "Runic: Feature Lost - '" + newName + "'. Donor item prefab '" + donorName + "' was not found in ObjectDB. It may have been renamed by a game update or overridden by another mod.");
                return null;
            }

            // Checked only after the donor is found, so a missing donor is logged as lost rather
            // than as a collision.
            if (IsHashTakenByForeignObject(newName)) return null;

            return Adopt(donor, newName);
        }


        // Clone a scene-only prefab. Same contract.
        public static GameObject CloneScenePrefab(string donorName, string newName)
        {
            // Same early return as CloneItem. The donor name is not compared.
            GameObject existing = Get(newName);
            if (existing != null) return existing;

            if (!IsNameSafe(newName)) return null;

            // Null ZNetScene is the expected "not yet".
            if (ZNetScene.instance == null)
            {
                RunicConfig.LogDebug("CloneScenePrefab('" + newName + "') deferred: ZNetScene.instance is null.");
                return null;
            }

            // Same contract as CloneItem: a missing donor is reported once.
            GameObject donor = ZNetScene.instance.GetPrefab(donorName);
            if (!IsAlive(donor))
            {
                LogLostOnce(newName, "Runic: Feature Lost - '" + newName + "'. Donor scene prefab '" + donorName + "' was not found in ZNetScene.");
                return null;
            }

            if (IsHashTakenByForeignObject(newName)) return null;

            return Adopt(donor, newName);
        }


        private static GameObject Adopt(GameObject donor, string newName)
        {
            // worldPositionStays = false: the clone keeps the donor's local pose under the holder.
            GameObject clone = UnityEngine.Object.Instantiate(donor, Holder.transform, false);
            clone.name = newName;
            // Overwrites any stale entry left by a destroyed clone of the same name.
            Clones[newName] = clone;

            RunicConfig.LogDebug("Cloned '" + donor.name + "' -> '" + newName + "'.");
            return clone;
        }


        // ----------------------------------------------------------------------------------------
        // MAKE THE CLONE REAL. Each of these is a no-op if it is already done and returns false if
        // it cannot be done yet.
        // ----------------------------------------------------------------------------------------
        public static bool RegisterInObjectDb(GameObject clone)
        {
            if (!IsAlive(clone) || ObjectDB.instance == null) return false;

            // Registering a GameObject that carries no ItemDrop would make ObjectDB.GetAllItems
            // throw the first time anything asks for all items.
            if (clone.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogError("Runic: refusing to add '" + clone.name +
                    "' to ObjectDB.m_items - it has no ItemDrop component, which would crash ObjectDB.GetAllItems.");
                return false;
            }

            // Already listed: report success without a second Add, which would list the item
            // twice.
            if (ObjectDB.instance.m_items.Contains(clone)) return true;

            ObjectDB.instance.m_items.Add(clone);
            // Rebuilds ObjectDB's hash lookups from m_items so GetItemPrefab can find the new
            // item.
            ObjectDB.instance.UpdateRegisters();
            RunicConfig.LogDebug("Registered '" + clone.name + "' in ObjectDB.");
            return true;
        }


        public static bool RegisterInZNetScene(GameObject clone)
        {
            if (!IsAlive(clone) || ZNetScene.instance == null) return false;

            // The same RunicHash value that IsHashTakenByForeignObject checks.
            int hash = RunicHash.Of(clone.name);
            if (ZNetScene.instance.m_namedPrefabs == null)
            {
                Plugin.Log.LogError("Runic: ZNetScene.m_namedPrefabs is null; cannot register prefabs.");
                return false;
            }

            // Never overwrite a DIFFERENT prefab that already owns the hash.
            GameObject existing;
            // A destroyed occupant also blocks the slot. It does not equal the clone, so the call
            // fails instead of replacing it.
            if (ZNetScene.instance.m_namedPrefabs.TryGetValue(hash, out existing))
            {
                if (existing == clone) return true;
                Plugin.Log.LogError("Runic: hash collision registering '" + clone.name +
                    "' in ZNetScene - the slot is held by '" + (IsAlive(existing) ? existing.name : "a destroyed object") + "'. Skipping.");
                return false;
            }

            // Add to both the prefab list and the hash lookup.
            if (!ZNetScene.instance.m_prefabs.Contains(clone)) ZNetScene.instance.m_prefabs.Add(clone);
            // Add cannot hit a duplicate key, because an occupied hash already returned above. The
            // Contains test before it keeps a retry from listing the clone twice in m_prefabs.
            ZNetScene.instance.m_namedPrefabs.Add(hash, clone);
            RunicConfig.LogDebug(string.Format("Registered '{0}' in ZNetScene (hash {1}).", clone.name, hash));
            return true;
        }


        // True once ObjectDB holds real items.
        public static bool IsObjectDbReady()
        {
            // m_items.Count > 0 alone is too weak: the list can already be partly filled while
            // vanilla items such as "Wood" are not yet resolvable.
            return ObjectDB.instance != null &&
                   ObjectDB.instance.m_items != null &&
                   ObjectDB.instance.m_items.Count > 0 &&
                   ObjectDB.instance.GetItemPrefab("Wood") != null;
        }
    }
}
