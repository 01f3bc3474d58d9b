// Stand-in for the game's own code of the world: the world generator's biomes and heights, the terrain, zones and
// locations, dungeons and their rooms, chests with their loot tables, inventories, world items, creature drops,
// and ZNetScene's making of objects from the ZDOs near the player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Meadows everywhere but where an area was given another biome; the height is the ground's.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    readonly List<(Vector3 centre, float radius, Heightmap.Biome biome)> m_areas = new List<(Vector3, float, Heightmap.Biome)>();

    public static void Initialize(World world) => instance = new WorldGenerator();

    // Host-facing: the land within the radius of the point is of this biome from now on.
    public void SetBiome(Vector3 centre, float radius, Heightmap.Biome biome) => m_areas.Add((centre, radius, biome));

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored. The areas are searched from the newest one, so
    /// where two overlap the later SetBiome wins, and any point outside every area is Meadows.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            Vector3 c = m_areas[i].centre;
            if ((wx - c.x) * (wx - c.x) + (wy - c.z) * (wy - c.z) <= m_areas[i].radius * m_areas[i].radius) return m_areas[i].biome;
        }
        return Heightmap.Biome.Meadows;
    }

    public float GetHeight(float wx, float wy) => Physics.groundHeight != null ? Physics.groundHeight(wx, wy) : 0f;
}

public partial class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public void Awake() => s_heightmaps.Add(this);
    public void OnDestroy() => s_heightmaps.Remove(this);

    // The stand-in's terrain is one heightmap under the whole world, never rebuilt.
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;
    public bool HaveQueuedRebuild() => false;
}

public partial class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
}

public partial class ZoneSystem
{
    public int m_activeArea = 2;
    public int m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public int m_terrainRayMask = LayerMask.GetMask("terrain");
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public enum SpawnMode { Full, Client, Ghost }

    public partial class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
        public float m_exteriorRadius;
    }

    // The world's generator and terrain, and the locations the world can place (the location prefabs the host holds).
    public void Start()
    {
        WorldGenerator.Initialize(ZNet.m_world);
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.transform.SetParent(transform, false);
        terrain.AddComponent<Heightmap>();
        Physics.groundCollider = terrain.AddComponent<MeshCollider>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Location location = prefab.GetComponent<Location>();
            if (location != null) m_locations.Add(new ZoneLocation { m_prefabName = prefab.name, m_prefab = prefab, m_exteriorRadius = location.m_exteriorRadius });
        }
    }

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    // A zone is loaded while it lies within the active area around the local player.
    public bool IsZoneLoaded(Vector3 point)
    {
        if (Player.m_localPlayer == null) return false;
        Vector2s zone = GetZone(point), here = GetZone(Player.m_localPlayer.transform.position);
        return Math.Abs(zone.x - here.x) <= m_activeArea && Math.Abs(zone.y - here.y) <= m_activeArea;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        if (!Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, m_terrainRayMask)) return false;
        height = hit.point.y;
        return true;
    }

    // Places a location: its prefab with what it holds, and the dungeons inside generated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool cheated)
    {
        // seed, spawnedGhostObjects and cheated go unused here, so the result does not depend on
        // the seed and no ghost objects are collected; the game seeds its randomness with seed and
        // adds ghost-mode objects to the list.
        GameObject go = UnityEngine.Object.Instantiate(location.m_prefab, pos, rot);
        foreach (DungeonGenerator dungeon in go.GetComponentsInChildren<DungeonGenerator>()) dungeon.Generate(mode);
        return go;
    }

    // The dev console's location test: the location placed at once where asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestSpawnLocation(string name, Vector3 pos, bool disableSave = true)
    {
        ZoneLocation location = GetLocation(name);
        if (location != null) SpawnLocation(location, UnityEngine.Random.Range(0, int.MaxValue), pos, Quaternion.identity, SpawnMode.Full, null, false);
    }
}

public partial class Room : MonoBehaviour
{
    public bool m_entrance, m_endCap, m_divider;
    public Vector3 m_size = new Vector3(8f, 4f, 8f);
}

// Rooms in a row from an entrance, picked by the dungeon's seed; the placed rooms are saved into its ZDO.
public partial class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeons, CampGrid, CampRadial }
    public static List<Room> m_placedRooms = new List<Room>();
    /// <summary>
    /// m_algorithm is ignored, and rooms always go in one row along local x with no overlap checks,
    /// where the game also builds camp grid and radial layouts. Each room's centre lies half its
    /// width past the previous room's edge: an entrance 8 wide sits at x 0 and a next room 6 wide
    /// sits at (8 + 6) / 2 = 7. Each room's y is half its height.
    /// </summary>
    public Algorithm m_algorithm;
    public int m_maxRooms = 4;
    public List<GameObject> m_rooms = new List<GameObject>();
    public int m_generatedSeed;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Vector3 p = transform.position;
        m_generatedSeed = (int)p.x * 4271 ^ (int)p.z * 7919;
        var rng = new System.Random(m_generatedSeed);
        m_placedRooms.Clear();
        List<GameObject> inner = m_rooms.FindAll(r => !r.GetComponent<Room>().m_entrance);
        float x = 0f, last = 0f;
        for (int i = 0; i < m_maxRooms; i++)
        {
            GameObject prefab = i == 0 ? m_rooms.Find(r => r.GetComponent<Room>().m_entrance) : inner[rng.Next(inner.Count)];
            Room room = UnityEngine.Object.Instantiate(prefab, transform).GetComponent<Room>();
            if (i > 0) x += (last + room.m_size.x) / 2f;
            last = room.m_size.x;
            room.transform.localPosition = new Vector3(x, room.m_size.y / 2f, 0f);
            m_placedRooms.Add(room);
        }
        if (mode != ZoneSystem.SpawnMode.Client) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("rooms", m_placedRooms.Count);
        for (int i = 0; i < m_placedRooms.Count; i++) zdo.Set("room" + i, Utils.GetPrefabName(m_placedRooms[i].gameObject).GetStableHashCode());
    }
}

[Serializable]
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    // Drops picked by weight, each a fresh item of its prefab with a stack in its range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            float pick = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight));
            DropData drop = pool.Last();
            foreach (DropData d in pool) { if (pick <= d.m_weight) { drop = d; break; } pick -= d.m_weight; }
            if (m_oneOfEach) pool.Remove(drop);
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Mathf.Min(UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1), item.m_shared.m_maxStackSize);
            result.Add(item);
        }
        return result;
    }
}

// An inventory's free slots, its change callback, and its items saved into a ZPackage by prefab name.
public partial class Inventory
{
    public Action m_onChanged;

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>
    /// This layout has no version, grid position, durability, quality, variant or crafter, unlike
    /// the game's inventory data, so a package written by one cannot be read by the other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write((int)item.m_worldLevel);
            pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            bool cheated = pkg.ReadBool();
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_worldLevel = (byte)worldLevel;
            item.m_cheated = cheated;
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }

    public override string ToString() =>
        string.Join(", ", m_inventory.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : Localization.instance.Localize(i.m_shared.m_name)) + " x" + i.m_stack));
}

// A chest: its loot table fills it once (the owner's first Awake); the inventory lives in the ZDO and is
// re-read every second when the ZDO changed. Opening it shows its contents.
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public uint m_lastRevision = uint.MaxValue;
    Inventory m_inventory;
    bool m_loading, m_inUse;
    float m_nextCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    public void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        CheckForChanges();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview.IsValid()) Load();
    }

    void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsOwner()) Save();
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        string data = zdo.GetString(ZDOVars.s_items);
        m_loading = true;
        if (data.Length > 0) m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
        m_lastRevision = zdo.DataRevision;
        return true;
    }

    // The host shows the contents when the chest is opened and closes it again at once.
    public bool IsInUse() => m_inUse;
    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        Load();
        HostLog.Print("[container] " + Localization.instance.Localize(m_name) + ": " + m_inventory);
        return true;
    }
}

public partial class ItemDrop
{
    public ZNetView m_nview;

    // A dropped item takes its data from its ZDO, or writes it there when the ZDO is new.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack) > 0) LoadFromZDO(m_itemData, m_nview.GetZDO());
        else SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_worldLevel, (int)itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_cheated, itemData.m_cheated ? 1 : 0);
    }

    /// <summary>
    /// Only stack, world level and the cheated flag travel through the ZDO in this stub; the game's
    /// item data also carries durability, quality, variant and crafter there.
    /// </summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, 1);
        itemData.m_worldLevel = (byte)zdo.GetInt(ZDOVars.s_worldLevel);
        itemData.m_cheated = zdo.GetInt(ZDOVars.s_cheated) != 0;
    }

    public partial class ItemData
    {
        public bool m_cheated;
    }
}

// What a creature leaves when it dies: its drop list rolled (amounts times its level) and dropped around it.
public partial class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    // At Awake (the game waits for Start), so a creature killed in the frame it spawned still drops.
    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    void OnDeath()
    {
        bool cheated = m_character.m_nview.GetZDO().GetInt(ZDOVars.s_cheated) != 0;
        DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f, cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return drops;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                GameObject go = UnityEngine.Object.Instantiate(drop.Key, centerPos + UnityEngine.Random.insideUnitSphere * dropArea, rot);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null) continue;
                item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_itemData.m_cheated = cheated;
                if (item.m_nview != null && item.m_nview.IsValid()) ItemDrop.SaveToZDO(item.m_itemData, item.m_nview.GetZDO());
                HostLog.Print("[drop] " + Localization.instance.Localize(item.m_itemData.m_shared.m_name) + " x" + item.m_itemData.m_stack);
            }
    }
}

public partial class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
}

public partial class ItemStand : MonoBehaviour { }

public partial class Character
{
    public Action m_onDeath;
    public int m_level = 1;

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public int GetLevel() => m_level;
    /// <summary>
    /// Levels below 1 become 1, and only the field changes; the game also writes the level into the
    /// ZDO and sets up the creature's health for it.
    /// </summary>
    public void SetLevel(int level) => m_level = Math.Max(1, level);
}

public partial class Player
{
    public static List<Player> GetAllPlayers() => GetAllCharacters().OfType<Player>().ToList();
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static partial class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetInt(ZDOVars.s_cheated) != 0;
}

public partial class ZNet
{
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

public partial class ZNetPeer
{
    public Vector3 m_refPos;
}

public partial class ZNetView
{
    public bool m_persistent, m_distant, m_syncInitialScale;
    public ZDO.ObjectType m_type;
    // Set while ZNetScene makes the object of a ZDO that already exists.
    internal static ZDO m_initZDO;
}

// The objects of the ZDOs in the player's active area are made; those whose ZDO was destroyed go.
public partial class ZNetScene
{
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public void Update()
    {
        if (ZDOMan.instance == null || Player.m_localPlayer == null) return;
        // Objects are removed only when their ZDO is no longer valid; objects whose ZDO leaves the
        // active area stay, where the game removes them.
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
            if (!pair.Key.IsValid() && pair.Value) { m_instances.Remove(pair.Key); UnityEngine.Object.Destroy(pair.Value.gameObject); }
        var near = new List<ZDO>();
        Vector2s zone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        for (int x = -area; x <= area; x++)
            for (int y = -area; y <= area; y++) ZDOMan.instance.FindObjects(new Vector2s(zone.x + x, zone.y + y), near);
        foreach (ZDO zdo in near)
        {
            if (m_instances.ContainsKey(zdo) || !m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) continue;
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision { get; private set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
}

public partial class ZDOMan
{
    // No other peer is connected to send the sector's changes to.
    public void SetDirtySector(ZDO zdo) { }
}

public static partial class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}
