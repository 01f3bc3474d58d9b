// Stand-in for the game's own code: Skills (skill definitions, levels, raising, cheats, save/load).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110,
        All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            if (m_accumulator < Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    public Player m_player;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_player = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill(GetSkillDef(skillType));
            m_skillData.Add(skillType, skill);
        }
        return skill;
    }

    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : Mathf.Clamp01(GetSkill(skillType).m_level / 100f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor)) return;
        m_player.Message((int)before == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
            "$msg_skillup $skill_" + skill.m_info.m_skill.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type.ToString().ToLower() != name.ToLower()) continue;
            Skill skill = GetSkill(type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (showMessage) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
            Console.instance.Print("Skill " + type + " = " + skill.m_level);
            return;
        }
        Console.instance.Print("Skill not found " + name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type.ToString().ToLower() != name.ToLower()) continue;
            m_skillData.Remove(type);
            Console.instance.Print("Skill " + type + " reset");
            return;
        }
        Console.instance.Print("Skill not found " + name);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version read here is not checked: every entry is read with an accumulator, where the
        // game reads one only for version 2 and later.
        pkg.ReadInt();
        m_skillData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
