// Stand-in for the game's Skills: a player's skill levels, their definitions, and their saving
// and loading through a ZPackage (version 2: count, then type, level and accumulator each).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private static bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    private SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    // Skills of types the game does not know are skipped.
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
