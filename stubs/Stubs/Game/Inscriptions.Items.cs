// Stand-in for the game's inventory, stations and recipes, in the forms the Items issue gives them (held here until
// that issue lands; then its own files take their place).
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

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (item.m_stack == 0) return true;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality) continue;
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
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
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
        public int m_quality = 1;
        public byte m_worldLevel;

        public partial class SharedData
        {
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
        }

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        HostLog.Print("[drop] " + Localization.instance.Localize(item.m_shared.m_name) + " x" + drop.m_itemData.m_stack);
        return drop;
    }
}

public partial class Humanoid
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public partial class Player
{
    CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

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

public partial class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);
    public static List<CraftingStation> GetAllStations() => m_allStations;
    public int GetLevel() => 1;
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        if (m_craftUpgradeItem != null) { Upgrade(player); return; }
        if (!player.HaveRequirementItems(m_craftRecipe, false, 1)) { player.Message(MessageHud.MessageType.Center, "Missing requirements"); return; }
        if (player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, player.GetPlayerID(), player.GetPlayerName()) == null) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
    }
}

public partial class Game
{
    public static int m_worldLevel;
}

public partial class LightLod : MonoBehaviour { }
