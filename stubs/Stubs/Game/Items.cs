// Stand-in for the game's own code: inventories, giving, equipping and using items, set effects, pieces and the Hammer's table, crafting stations with their extensions, recipes and crafting.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    // Room for the stack: free space on stacks of the same item plus the empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    // Tops up stacks of the same item first, then takes empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name) continue;
            int n = Mathf.Min(item.m_stack, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            item.m_stack -= n;
        }
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
            item.m_stack -= part.m_stack;
            part.m_gridPos = FreeSlot();
            m_inventory.Add(part);
        }
        m_onChanged?.Invoke();
        return true;
    }

    // A new item made from its ObjectDB prefab (given or crafted); null when unknown or there is no room.
    public ItemDrop.ItemData AddItem(string name, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize * m_width * m_height);
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToList())
        {
            if (amount <= 0) return;
            if (i.m_shared.m_name != name) continue;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public byte m_worldLevel;

        public enum HelmetHairType { Default, Hidden }

        public partial class SharedData
        {
            public string m_description = "";
            public string m_dlc = "";
            public bool m_questItem;
            public bool m_teleportable = true;
            public int m_variants;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_homeItemsStaminaModifier, m_heatResistanceModifier, m_jumpStaminaModifier, m_attackStaminaModifier,
                m_blockStaminaModifier, m_dodgeStaminaModifier, m_swimStaminaModifier, m_sneakStaminaModifier, m_runStaminaModifier;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public StatusEffect m_equipStatusEffect;
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public PieceTable m_buildPieces;
        }

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// Only helmet, chest, legs and trinket items count as equipment in this stub; the game
        /// also equips weapons, shields, tools and other hand-held items, which here cannot be used
        /// at all.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Trinket;
    }

    // A stack dropped into the world: a networked copy of its prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        HostLog.Print("[drop] " + Localization.instance.Localize(item.m_shared.m_name) + " x" + drop.m_itemData.m_stack);
        return drop;
    }
}

public partial class HitData
{
    // An armour's resistance to one damage type (only carried over here).
    public partial struct DamageModPair { }
}

public partial class Humanoid
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_helmetItem == item || m_chestItem == item || m_legItem == item || m_trinketItem == item || m_rightItem == item || m_leftItem == item);

    // Using an item from the inventory: equipment is put on or taken off; anything else has no use of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        // Food and other consumables get only this message in the stub, where the game would eat
        // or use them.
        if (!item.IsEquipable()) { Message(MessageHud.MessageType.Center, "You can't use " + Localization.instance.Localize(item.m_shared.m_name)); return; }
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    // The worn items' set effects: on while enough pieces of the set are worn.
    public void UpdateEquipmentStatusEffects()
    {
        var worn = new[] { m_helmetItem, m_chestItem, m_legItem, m_trinketItem }.Where(i => i != null).ToList();
        var want = new HashSet<StatusEffect>(worn.Where(i => i.m_shared.m_setStatusEffect != null && i.m_shared.m_setSize > 0
            && worn.Count(o => o.m_shared.m_setName == i.m_shared.m_setName) >= i.m_shared.m_setSize).Select(i => i.m_shared.m_setStatusEffect));
        foreach (StatusEffect se in m_setEffects.Where(se => !want.Contains(se)).ToList()) { GetSEMan().RemoveStatusEffect(se.NameHash()); m_setEffects.Remove(se); }
        foreach (StatusEffect se in want.Where(se => m_setEffects.Add(se))) GetSEMan().AddStatusEffect(se);
    }

    readonly HashSet<StatusEffect> m_setEffects = new HashSet<StatusEffect>();
}

public partial class Player
{
    CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    // A recipe can be made here: at its station (of the level it needs) and with the materials at hand.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name
            || m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel))) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
    }

    // Building a piece: its station must be in build range and its materials at hand; they are used up.
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos))
        {
            Message(MessageHud.MessageType.Center, "Requires " + Localization.instance.Localize(piece.m_craftingStation.m_name) + " in range");
            return false;
        }
        if (!piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        ConsumeResources(piece.m_resources, 0);
        Object.Instantiate(piece.gameObject, pos, rot);
        Message(MessageHud.MessageType.TopLeft, "Built " + Localization.instance.Localize(piece.m_name));
        return true;
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public string m_dlc = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory { Misc, Crafting }

    [System.Flags]
    public enum UsageTagFlags { None = 0, Furniture = 1 }

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class WearNTear : MonoBehaviour
{
    public GameObject[] m_fragmentRoots;
}

public partial class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public GameObject m_areaMarker;
    public Collider m_effectAreaCollider;
    public Transform m_connectionPoint;
    public Transform m_roofCheckPoint;

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    public static List<CraftingStation> GetAllStations() => m_allStations;

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Any(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);

    // Level 1, plus one per extension of this station in range (an extension counts once per kind unless it stacks).
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        return 1 + StationExtension.m_allExtensions.Count(e => e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
            && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance && (e.m_stack || kinds.Add(Utils.GetPrefabName(e.gameObject))));
    }
}

public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public Vector3 m_connectionOffset;

    public void Awake() => m_allExtensions.Add(this);
    public void OnDestroy() => m_allExtensions.Remove(this);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public int m_listSortWeight = 100;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public partial class ObjectDB
{
    public List<Recipe> m_recipes = new List<Recipe>();
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;

    public void Awake() => instance = this;

    // The craft button: the selected recipe is made from the player's materials at the current station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        if (m_craftUpgradeItem != null) { Upgrade(player); return; }
        if (!player.HaveRequirements(m_craftRecipe, false, 1)) { player.Message(MessageHud.MessageType.Center, "Missing requirements"); return; }
        string name = m_craftRecipe.m_item.gameObject.name;
        if (player.GetInventory().AddItem(name, m_craftRecipe.m_amount) == null)
        {
            player.Message(MessageHud.MessageType.Center, "Inventory full");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        player.Message(MessageHud.MessageType.TopLeft, "Crafted " + Localization.instance.Localize(m_craftRecipe.m_item.m_itemData.m_shared.m_name), m_craftRecipe.m_amount);
    }
}

public partial class Game
{
    public static int m_worldLevel;
}

public partial class Localization
{
    // "$1", "$2", ... in the text become the words, after the text's own tokens are translated.
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = words.Length; i > 0; i--) s = s.Replace("$" + i, words[i - 1]);
        return s;
    }
}

// Components a station's look switches off.
public partial class LightLod : MonoBehaviour { }
public partial class LightFlicker : MonoBehaviour { }
