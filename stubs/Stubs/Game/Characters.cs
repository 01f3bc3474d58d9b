// Stand-in for the game's own code: Character (health, hits, status effects), Humanoid (equipment slots), Player, HitData.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    SEMan m_seman;
    CapsuleCollider m_collider;
    float m_hp;
    bool m_dead;

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
        m_hp = m_health;
    }

    public void Update()
    {
        if (!m_dead) m_seman.Update(Time.deltaTime);
        UpdateMotion(Time.deltaTime);
    }

    public void OnDestroy()
    {
        s_characters.Remove(this);
        if ((object)Player.m_localPlayer == this) Player.m_localPlayer = null;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0f;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void SetHealth(float health)
    {
        m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_hp <= 0f && !m_dead) OnDeath();
    }

    public void Heal(float hp, bool showText = true)
    {
        // The showText argument is ignored in this stub: a heal only writes a log line and never
        // shows the floating heal number that the game shows when showText is true.
        if (hp <= 0f || m_dead) return;
        float before = m_hp;
        SetHealth(m_hp + hp);
        if (m_hp > before) HostLog.Print("[hit] " + GetHoverName() + " heals " + F(m_hp - before) + " (" + F(m_hp) + "/" + F(GetMaxHealth()) + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Here the hit is applied at once by calling RPC_Damage on this client with the local id
        // as sender, whereas the game's Character.Damage sends it as an RPC through the ZNetView
        // to the instance's owner.
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || m_hp <= 0f) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        m_seman.OnDamaged(hit, attacker);
        float damage = Mathf.Max(0f, hit.GetTotalDamage());
        m_hp = Mathf.Max(0f, m_hp - damage);
        HostLog.Print("[hit] " + GetHoverName() + " takes " + F(damage) + (attacker != null ? " from " + attacker.GetHoverName() : "")
            + " (" + F(m_hp) + "/" + F(GetMaxHealth()) + ")");
        OnHit(hit, damage);
        if (m_hp <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        HostLog.Print("[hit] " + GetHoverName() + " dies");
        m_onDeath?.Invoke();
        if (this is Player) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true); }
        else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_trinketItem;

    /// <summary>
    /// The triggerEquipEffects argument is ignored here and in UnequipItem: this stub only fills or
    /// clears the slot fields and never plays the item's equip effects, which the game does when
    /// the argument is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; if (m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = null; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: m_leftItem = item; m_rightItem = null; break;
            default: return false;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        SetupEquipment();
    }

    // What others see worn: the item prefab hashes on the character's ZDO.
    void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
        UpdateHeldAndWorn();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_helmetItem, Hash(m_helmetItem));
        zdo.Set(ZDOVars.s_chestItem, Hash(m_chestItem));
        zdo.Set(ZDOVars.s_legItem, Hash(m_legItem));
        zdo.Set(ZDOVars.s_trinketItem, Hash(m_trinketItem));
    }

    static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_hardDeathCooldown = 600f;
    Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Update() { base.Update(); UpdateHotbarInput(); UpdatePlayerCombat(Time.deltaTime); }

    /// <summary>
    /// An empty body in this stub: spawnValkyrie is ignored and nothing happens on spawn, unlike
    /// the game, which on a first spawn with spawnValkyrie true brings in the valkyrie arrival.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Character c in GetAllCharacters())
            if (c is Player p && Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "";
    public override string GetHoverName() => GetPlayerName();

    public Skills GetSkills()
    {
        if (m_skills == null) m_skills = GetComponent<Skills>();
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class HitData
{
    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    ZDOID m_attacker = ZDOID.None;

    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        GameObject go = HaveAttacker() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}
