// Stand-in for the game Valheim: a player's skills. A skill is learned the first time it is raised;
// its XP (the accumulator) fills up to the next level's requirement, then the level goes up by one
// and the accumulator starts again, up to level 100.
using System;
using System.Collections.Generic;
using System.Linq;

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Run,
        Swim,
        All = 999,
    }

    /// <summary>What the game knows of a skill.</summary>
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        /// <summary>The description's localization key.</summary>
        public string m_description = "";
        /// <summary>The XP one raise gives.</summary>
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        /// <summary>The XP gathered within the current level.</summary>
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        // The XP from this level to the next: (level + 1)^1.5 / 2 + 0.5, e.g. 63 at level 24.
        private float GetNextLevelRequirement()
        {
            return (float)Math.Pow(m_level + 1f, 1.5) * 0.5f + 0.5f;
        }

        internal void Raise(float xp)
        {
            if (m_level >= 100f)
            {
                return;
            }
            m_accumulator += xp;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level += 1f;
            }
            if (m_level >= 100f)
            {
                m_accumulator = 0f;
            }
        }
    }

    /// <summary>Every skill the game has, each with its description key "$skill_&lt;name&gt;_description".</summary>
    public List<SkillDef> m_skills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skills()
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type != SkillType.None && type != SkillType.All)
            {
                m_skills.Add(new SkillDef { m_skill = type, m_description = "$skill_" + type.ToString().ToLowerInvariant() + "_description" });
            }
        }
    }

    /// <summary>The skills learned so far, in the order of their type.</summary>
    public List<Skill> GetSkillList()
    {
        return m_skillData.Values.OrderBy(s => s.m_info.m_skill).ToList();
    }

    public float GetSkillLevel(SkillType skill)
    {
        return m_skillData.TryGetValue(skill, out Skill s) ? s.m_level : 0f;
    }

    /// <summary>Gives the skill factor times its step in XP, learning it first if need be.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (!m_skillData.TryGetValue(skill, out Skill s))
        {
            SkillDef def = m_skills.Find(d => d.m_skill == skill);
            if (def == null)
            {
                return;
            }
            s = new Skill(def);
            m_skillData[skill] = s;
        }
        s.Raise(s.m_info.m_increaseStep * factor);
    }
}
