// Stand-in for the game's prefabs: the vanilla objects the mod looks up by name, built in code with only the
// components and values the mod reads (art is blank).
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        private static Transform _holder;

        /// <summary>Fills ObjectDB's items and status effects and ZNetScene's prefabs before their Awake.</summary>
        public static void Build(Transform holder, ObjectDB db, ZNetScene scene)
        {
            _holder = holder;
            GameObject player = Character<Player>("Player", "Player", global::Character.Faction.Players, 100f);
            // Only Swords, ElementalMagic and BloodMagic get a skill definition on this player,
            // where the game's player prefab lists one for each of its skills.
            Skills skills = player.AddComponent<Skills>();
            foreach (Skills.SkillType type in new[] { Skills.SkillType.Swords, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic })
                skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
            scene.m_prefabs.Add(player);
            scene.m_prefabs.Add(Character<Humanoid>("Greyling", "Greyling", global::Character.Faction.ForestMonsters, 40f));
            db.m_StatusEffects.Add(Effect<StatusEffect>("Wet"));
            db.m_items.Add(Item("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemDrop.ItemData.ItemType.Trinket));
            // Each feature's donors live in a Prefabs.<Feature>.cs part of their own.
            AddItemsPrefabs(db, scene); AddCastingPrefabs(db, scene); AddSpellPrefabs(db, scene); AddHeimdallPrefabs(db, scene); AddFreyrPrefabs(db, scene);
            AddInscriptionsPrefabs(db, scene); AddWorldPrefabs(db, scene); AddPartnerPrefabs(db, scene);
        }

        static partial void AddItemsPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddCastingPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddSpellPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddHeimdallPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddFreyrPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddInscriptionsPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddWorldPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddPartnerPrefabs(ObjectDB db, ZNetScene scene);

        public static GameObject Object(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_holder, false);
            return go;
        }

        public static GameObject Character<T>(string name, string displayName, global::Character.Faction faction, float health) where T : global::Character
        {
            GameObject go = Object(name);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            T c = go.AddComponent<T>();
            c.m_name = displayName;
            c.m_faction = faction;
            c.m_health = health;
            Transform eye = Object("Eye").transform;
            eye.SetParent(go.transform, false);
            eye.localPosition = new Vector3(0f, 1.6f, 0f);
            c.m_eye = eye;
            return go;
        }

        public static GameObject Item(string name, string displayName, ItemDrop.ItemData.ItemType type)
        {
            GameObject go = Object(name);
            go.AddComponent<ZNetView>();
            ItemDrop.ItemData item = go.AddComponent<ItemDrop>().m_itemData;
            item.m_shared.m_name = displayName;
            item.m_shared.m_itemType = type;
            item.m_dropPrefab = go;
            return go;
        }

        public static T Effect<T>(string name) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            return se;
        }
    }
}
