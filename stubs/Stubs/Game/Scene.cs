// Stand-in for the game's own code: ZNetScene, ZNetView, ObjectDB, ItemDrop, EffectList, TimedDestruction and the plain components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }

    // Destroys a networked object together with its ZDO (when this side owns it).
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // A ZDO made here takes only its position and prefab hash: m_persistent, m_type and
        // m_distant are never copied onto it and no rotation is set, where the game's ZNetView
        // writes all of these onto the ZDO it creates.
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public void OnDestroy()
    {
        // Only its own entry: the world may already have made the object again for the same ZDO.
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    /// <summary>
    /// This stub only sets the transform's scale; the game's ZNetView also writes the scale to the
    /// ZDO when m_syncInitialScale is set and this side owns the object.
    /// </summary>
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
}

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    float m_destroyAt = -1f;

    public void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Trigger(m_timeout);
    public void Trigger(float timeout) => m_destroyAt = Time.time + timeout;

    public void Update()
    {
        if (m_destroyAt < 0f || Time.time < m_destroyAt) return;
        m_destroyAt = -1f;
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) Destroy(gameObject);
        else if (view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public enum ItemType { None = 0, Material = 1, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Legs = 11, TwoHandedWeapon = 14, TwoHandedWeaponLeft = 22, Trinket = 24 }
        public enum AnimationState { Unarmed = 0, Staves = 12 }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_setName = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

[Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }

    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        /// <summary>
        /// Create never reads m_variant; the game's effect list hands a variant of 0 or more on to
        /// the made object's equipment visual.
        /// </summary>
        public int m_variant = -1;
        public bool m_attach;
    }
}

public partial class MeleeWeaponTrail : MonoBehaviour
{
    public Transform _base;
    public Transform _tip;
}

// Gameplay components a visual clone is stripped of.
public partial class Aoe : MonoBehaviour { }
public partial class EffectArea : MonoBehaviour { }
public partial class Demister : MonoBehaviour { }
public partial class ZSyncTransform : MonoBehaviour { }
public partial class Projectile : MonoBehaviour { }
public partial class SpawnAbility : MonoBehaviour { }
public partial class TerrainOp : MonoBehaviour { }
public partial class TerrainModifier : MonoBehaviour { }
public partial class CamShaker : MonoBehaviour { }
public partial class ZSFX : MonoBehaviour { }
