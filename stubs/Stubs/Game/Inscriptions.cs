// Stand-in for the game's own code the inscriptions use: items in hand, attacks and their hits, arrows, blocking and
// parrying, stagger and stamina, the visual equipment, the inventory screen with its grid and crafting panel, the
// hotbar, item tooltips, station levels and upgrading an item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public bool m_equipped;
        public int m_quality = 1;

        public partial class SharedData
        {
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower, m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Attack m_attack = new Attack();
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            HitData.DamageTypes per = m_shared.m_damagesPerLevel;
            per.Modify(Mathf.Max(0, m_quality - 1));
            d.Add(per);
            return d;
        }

        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        // The text shown over an item in the inventory: its name, quality and what it does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var text = new System.Text.StringBuilder(item.m_shared.m_name);
            text.Append("\nQuality: ").Append(qualityLevel);
            float damage = item.GetDamage().GetTotalDamage(), block = item.GetBaseBlockPower(), armor = item.GetArmor(qualityLevel, worldLevel);
            if (damage > 0f) text.Append("\nDamage: ").Append(damage.ToString("0.#", CultureInfo.InvariantCulture));
            if (block > 0f) text.Append("\nBlock: ").Append(block.ToString("0.#", CultureInfo.InvariantCulture));
            if (armor > 0f) text.Append("\nArmor: ").Append(armor.ToString("0.#", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }
}

public partial class Inventory
{
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    // The first empty slot, row by row.
    Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public partial class HitData
{
    public bool m_ignorePVP;

    public partial struct DamageTypes
    {
        public void Add(DamageTypes o)
        {
            m_damage += o.m_damage; m_blunt += o.m_blunt; m_slash += o.m_slash; m_pierce += o.m_pierce; m_fire += o.m_fire;
            m_frost += o.m_frost; m_lightning += o.m_lightning; m_poison += o.m_poison; m_spirit += o.m_spirit;
        }
    }
}

public partial class Character
{
    public bool m_blocking;
    float m_staggerDamage;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool IsBlocking() => false;
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / StaggerLimit);
    float StaggerLimit => Mathf.Max(1f, GetMaxHealth() * 0.4f);

    // Stagger damage builds up and drains away; reaching the limit staggers the character and empties it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < StaggerLimit) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    protected void UpdateStagger(float dt) => m_staggerDamage = Mathf.Max(0f, m_staggerDamage - StaggerLimit * 0.2f * dt);
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public float m_blockTimer = -1f;
    public Attack m_currentAttack;
    VisEquipment m_visEquipment;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return this is Player p && p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;

    // The held weapon's attack starts now and strikes a moment later.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (m_currentAttack != null && !m_currentAttack.m_done)) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        return m_currentAttack.Start(this, weapon);
    }

    // The block timer runs from the moment the block is raised (-1 while down), and stagger drains.
    protected void UpdateCombat(float dt)
    {
        m_blockTimer = IsBlocking() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
        UpdateStagger(dt);
        m_currentAttack?.Update(dt);
    }

    // A raised guard facing the attacker takes the hit: the guard's block power (more on a parry) is taken off the
    // damage, the blocked part costs stamina, and the whole blow weighs on the guard as stagger.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (attacker != null && Vector3.Dot(attacker.transform.position - transform.position, transform.forward) < 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBaseBlockPower() * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage(), blocked = Mathf.Min(total, power);
        UseStamina(10f * blocked / Mathf.Max(1f, power));
        hit.ApplyModifier(total > 0f ? (total - blocked) / total : 0f);
        HostLog.Print("[hit] " + GetHoverName() + (parry ? " parries " : " blocks ") + blocked.ToString("0.#", CultureInfo.InvariantCulture)
            + (attacker != null ? " from " + attacker.GetHoverName() : ""));
        AddStaggerDamage(total, hit.m_dir);
        return true;
    }

    public virtual void UseStamina(float v) { }

    // Hands the equipment to the visual: what is held and worn, by prefab name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetItem(VisEquipment.Right, m_rightItem);
        visEq.SetItem(VisEquipment.Left, m_leftItem);
        visEq.SetItem(VisEquipment.RightBack, m_hiddenRightItem);
        visEq.SetItem(VisEquipment.LeftBack, m_hiddenLeftItem);
        visEq.SetItem(VisEquipment.Helmet, m_helmetItem);
        visEq.SetItem(VisEquipment.Chest, m_chestItem);
        visEq.SetItem(VisEquipment.Legs, m_legItem);
    }

    // The equipped marks follow the slots, and the visual is told.
    void UpdateHeldAndWorn()
    {
        ItemDrop.ItemData[] slots = { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_trinketItem };
        foreach (ItemDrop.ItemData i in GetInventory().GetAllItems()) i.m_equipped = Array.IndexOf(slots, i) >= 0;
        if (m_visEquipment == null) m_visEquipment = GetComponent<VisEquipment>();
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }
}

public partial class Player
{
    public ItemDrop m_unarmedWeapon;
    public float m_stamina = 100f, m_maxStamina = 100f;

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    // The stand-in's player keeps PvP off and has no dodge roll.
    public bool IsPVPEnabled() => false;
    public bool IsDodgeInvincible() => false;

    // Stamina comes back while the guard is down.
    void UpdatePlayerCombat(float dt)
    {
        UpdateCombat(dt);
        if (!IsBlocking()) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * dt);
    }
}

// One swing or shot of a weapon: it strikes after its wind-up, hitting in a cone in front (melee), all around a
// point ahead (area) or by firing its projectile.
[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Projectile, None, Area }
    public AttackType m_attackType;
    public float m_attackRange = 1.5f, m_attackAngle = 90f, m_attackHitTime = 0.3f, m_attackRayWidth = 0.5f;
    public float m_projectileVel = 30f;
    public GameObject m_attackProjectile;
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public bool m_done;
    float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_done = false;
        return true;
    }

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        if (m_time < m_attackHitTime) return;
        m_done = true;
        OnAttackTrigger();
    }

    void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Projectile: FireProjectile(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.None: break;
            default: DoMeleeAttack(); break;
        }
    }

    HitData Hit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = target.GetCenterPoint(), m_blockable = true, m_dodgeable = true,
            m_dir = (target.transform.position - m_character.transform.position).normalized, m_hitType = HitData.HitType.PlayerHit };
        hit.SetAttacker(m_character);
        return hit;
    }

    // Every other character within reach and inside the swing's angle in front is hit once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            Vector3 to = c.transform.position - t.position;
            if (c == m_character || c.IsDead() || to.magnitude > m_attackRange + c.GetRadius()) continue;
            if (Vector3.Dot(to.normalized, t.forward) < Mathf.Cos(m_attackAngle * 0.5f * Mathf.Deg2Rad)) continue;
            c.Damage(Hit(c));
        }
    }

    // Everything within the attack's ray width around the point of impact ahead is hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Vector3 at = m_character.transform.position + m_character.transform.forward * m_attackRange;
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, at) <= m_attackRayWidth + c.GetRadius() + m_attackRange * 0.5f)
                c.Damage(Hit(c));
    }

    void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        Transform t = m_character.transform;
        Vector3 from = m_character.GetCenterPoint() + t.forward * 0.5f;
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_blockable = true, m_dodgeable = true, m_hitType = HitData.HitType.PlayerHit };
        hit.SetAttacker(m_character);
        UnityEngine.Object.Instantiate(m_attackProjectile, from, t.rotation).GetComponent<Projectile>().Setup(m_character, t.forward * m_projectileVel, 0f, hit, m_weapon, null);
    }
}

// What a character shows held and worn: each item's "attach" model (armour: its "attach_skin" models) is made under
// the character when the item in that slot changes.
public partial class VisEquipment : MonoBehaviour
{
    public const int Right = 0, Left = 1, RightBack = 2, LeftBack = 3, Helmet = 4, Chest = 5, Legs = 6;
    public bool m_isPlayer;
    public ZNetView m_nview;
    public GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance, m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances = new List<GameObject>(), m_legItemInstances = new List<GameObject>();
    public int m_currentRightItemQuality, m_currentLeftItemQuality, m_currentRightBackItemQuality, m_currentLeftBackItemQuality;
    readonly int[] m_want = new int[7], m_have = new int[7], m_quality = new int[7], m_haveQuality = new int[7];

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetItem(int slot, ItemDrop.ItemData item)
    {
        m_want[slot] = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        m_quality[slot] = item != null ? item.m_quality : 0;
    }

    public void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        for (int slot = 0; slot < 7; slot++)
        {
            if (m_want[slot] == m_have[slot] && m_quality[slot] == m_haveQuality[slot]) continue;
            m_have[slot] = m_want[slot];
            m_haveQuality[slot] = m_quality[slot];
            GameObject prefab = m_want[slot] != 0 ? ObjectDB.instance.GetItemPrefab(m_want[slot]) : null;
            if (slot >= Chest)
            {
                List<GameObject> list = slot == Chest ? m_chestItemInstances : m_legItemInstances;
                foreach (GameObject go in list) Destroy(go);
                list.Clear();
                if (prefab != null)
                    foreach (Transform child in prefab.transform.children.Where(c => c.name == "attach_skin").ToList()) list.Add(Attach(child.gameObject));
                continue;
            }
            GameObject made = prefab != null && prefab.transform.Find("attach") != null ? Attach(prefab.transform.Find("attach").gameObject) : null;
            switch (slot)
            {
                case Right: Destroy(m_rightItemInstance); m_rightItemInstance = made; m_currentRightItemQuality = m_quality[slot]; break;
                case Left: Destroy(m_leftItemInstance); m_leftItemInstance = made; m_currentLeftItemQuality = m_quality[slot]; break;
                case RightBack: Destroy(m_rightBackItemInstance); m_rightBackItemInstance = made; m_currentRightBackItemQuality = m_quality[slot]; break;
                case LeftBack: Destroy(m_leftBackItemInstance); m_leftBackItemInstance = made; m_currentLeftBackItemQuality = m_quality[slot]; break;
                case Helmet: Destroy(m_helmetItemInstance); m_helmetItemInstance = made; break;
            }
        }
    }

    GameObject Attach(GameObject model)
    {
        GameObject go = Instantiate(model, transform, false);
        go.name = model.transform.parent.name;
        return go;
    }

    // A LOD group only chooses which renderers draw at a distance; nothing is drawn here.
    public void UpdateLodgroup() { }
}

// The inventory screen: the player's grid and, beside it, the crafting panel, on an overlay canvas.
public partial class InventoryGui
{
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public ItemDrop.ItemData m_craftUpgradeItem;
    bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Start()
    {
        var root = new GameObject("InventoryGui_Canvas", typeof(RectTransform), typeof(Canvas));
        root.transform.SetParent(transform, false);
        m_playerGrid = Panel(root.transform, "Player", new Vector2(-380f, 120f), new Vector2(640f, 330f)).gameObject.AddComponent<InventoryGrid>();
        m_crafting = Panel(root.transform, "Crafting", new Vector2(380f, 0f), new Vector2(560f, 620f));
        root.SetActive(false);
    }

    internal static RectTransform Panel(Transform parent, string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = at;
        rt.sizeDelta = size;
        return rt;
    }

    // Opened with the inventory key or at a station; the crafting panel shows the current station's recipes.
    public void Show()
    {
        m_visible = true;
        transform.Find("InventoryGui_Canvas").gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_craftUpgradeItem = null;
        transform.Find("InventoryGui_Canvas").gameObject.SetActive(false);
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    public void Update()
    {
        if (m_visible && Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }

    // The upgrade button: the selected item comes back one quality higher at its slot (a new item of its prefab),
    // for the materials of that quality.
    void Upgrade(Player player)
    {
        ItemDrop.ItemData old = m_craftUpgradeItem;
        int quality = old.m_quality + 1;
        if (quality > old.m_shared.m_maxQuality) { player.Message(MessageHud.MessageType.Center, "Already at its best"); return; }
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) { player.Message(MessageHud.MessageType.Center, "Missing requirements"); return; }
        Vector2i slot = old.m_gridPos;
        bool equipped = old.m_equipped;
        if (equipped) player.UnequipItem(old);
        player.GetInventory().RemoveItem(old);
        ItemDrop.ItemData made = player.GetInventory().AddItem(old.m_dropPrefab.name, 1);
        made.m_gridPos = slot;
        made.m_quality = quality;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (equipped) player.EquipItem(made);
        player.Message(MessageHud.MessageType.TopLeft, "Upgraded " + Localization.instance.Localize(made.m_shared.m_name) + " to quality " + quality);
    }
}

// The grid of one inventory: one element (cell) per slot, each with the icon of the item in it.
public partial class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<Element> m_elements = new List<Element>();

    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Transform transform => m_go.transform;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.m_width, h = m_inventory.m_height;
        if (m_elements.Count != w * h)
        {
            foreach (Element e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = Cell(transform, "Element" + x + "_" + y, new Vector2(x * 70f, -y * 70f)) });
        }
        foreach (Element e in m_elements) ShowItem(e.m_go, m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y));
    }

    public Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    internal static GameObject Cell(Transform parent, string name, Vector2 at)
    {
        RectTransform rt = InventoryGui.Panel(parent, name, at, new Vector2(64f, 64f));
        var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(rt, false);
        return rt.gameObject;
    }

    internal static void ShowItem(GameObject cell, ItemDrop.ItemData item)
    {
        Image icon = cell.transform.Find("icon").GetComponent<Image>();
        icon.enabled = item != null;
        icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
    }
}

// The hud: its canvas holds the hotbar.
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public void Awake()
    {
        instance = this;
        var root = new GameObject("hudroot", typeof(RectTransform), typeof(Canvas));
        root.transform.SetParent(transform, false);
        InventoryGui.Panel(root.transform, "HotKeyBar", new Vector2(0f, -480f), new Vector2(600f, 70f)).gameObject.AddComponent<HotkeyBar>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }
}

// The hotbar: the items of the inventory's first row, one element per slot.
public partial class HotkeyBar : MonoBehaviour
{
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public partial class ElementData
    {
        public GameObject m_go;
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        Inventory inventory = player.GetInventory();
        m_items = inventory.GetAllItems().Where(i => i.m_gridPos.y == 0).OrderBy(i => i.m_gridPos.x).ToList();
        while (m_elements.Count < inventory.GetWidth())
            m_elements.Add(new ElementData { m_go = InventoryGrid.Cell(transform, "Element" + m_elements.Count, new Vector2(m_elements.Count * 70f, 0f)) });
        for (int x = 0; x < m_elements.Count; x++) InventoryGrid.ShowItem(m_elements[x].m_go, inventory.GetItemAt(x, 0));
    }
}

public partial class CraftingStation : Interactable
{
    public bool m_upgrader;

    // Using the station: the inventory opens with this station current.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!(user is Player player) || InventoryGui.instance == null) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public int GetLevel(bool checkExtensions) => checkExtensions ? GetLevel() : 1;
}

// A part of a weapon's upgraded glow: its particle intensity follows the item's quality.
public partial class ParticleIntensityScaler : MonoBehaviour
{
    public Gradient intensityColorGradient;
    public float intensity, itemDropLevelMultiplier = 0.5f;
    public int maxQuality = 2;

    public void ApplyIntensity()
    {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = intensity > 0f;
        }
    }
}

public partial class LightLod
{
    public bool m_lightLod = true, m_shadowLod = true;
    public float m_lightDistance = 40f;
}

public partial class MeleeWeaponTrail
{
    public Color[] _colors = new Color[0];
}
