// Stand-in for the game Valheim: status effects and the SEMan that runs a character's. Effects are
// made from the templates in ObjectDB by name hash; each runs its time and ends after its ttl
// (a ttl of 0 lasts until removed). Rested lasts longer the more comfort the player has; Cozy
// (resting) gives Rested after its delay.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    /// <summary>The display name's localization key.</summary>
    public string m_name = "";
    public string m_tooltip = "";
    /// <summary>How long it lasts, in seconds; 0: until removed.</summary>
    public float m_ttl;

    /// <summary>How long it has run.</summary>
    protected float m_time;
    protected Character m_character;

    /// <summary>The hash of the effect's (template's) name, by which it is added and found.</summary>
    public int NameHash() => name.GetStableHashCode();

    /// <summary>Runs once when the effect starts on a character.</summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetTooltipString() => m_tooltip;

    internal void ResetTime()
    {
        m_time = 0f;
    }
}

public class SE_Stats : StatusEffect
{
    /// <summary>The attack skill whose damage it changes (All: every attack), by m_damageModifier (1: no change).</summary>
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    /// <summary>The skill whose XP it raises (All: every skill), by m_raiseSkillModifier (0: no change).</summary>
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_staminaDrainPerSec;
    public float m_windMovementModifier;
    public float m_windRunStaminaModifier;

    /// <summary>The tooltip text and, with a ttl, the duration line "$se_ttl: &lt;color=orange&gt;ttl&lt;/color&gt;".</summary>
    public override string GetTooltipString()
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(m_tooltip))
        {
            sb.Append(m_tooltip).Append('\n');
        }
        if (m_ttl > 0f)
        {
            sb.Append("$se_ttl: <color=orange>" + m_ttl + "</color>\n");
        }
        return sb.ToString();
    }
}

/// <summary>Resting: after m_delay seconds of it the player is Rested.</summary>
public class SE_Cozy : SE_Stats
{
    public float m_delay = 20f;

    private bool m_rested;

    public override void Setup(Character character)
    {
        base.Setup(character);
        m_rested = false;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_rested && m_time >= m_delay && m_character != null)
        {
            m_rested = true;
            m_character.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
        }
    }
}

/// <summary>Rested: lasts m_baseTTL plus m_TTLPerComfortLevel for each comfort level the player has when it starts.</summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = character is Player player ? player.GetComfortLevel() : 0;
        m_ttl = m_baseTTL + m_TTLPerComfortLevel * comfort;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// Starts the effect of that name hash from its template in ObjectDB; one already running is
    /// returned as it is, or from its start again with resetTime. itemLevel and skillLevel (the
    /// level of what gives it) change none of the stand-in's effects; a ttl of 0 or more replaces
    /// the effect's own.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int ttl = -1)
    {
        StatusEffect running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
            }
            return running;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null)
        {
            return null;
        }
        StatusEffect effect = Start(template);
        if (ttl >= 0)
        {
            effect.m_ttl = ttl;
        }
        return effect;
    }

    /// <summary>Starts the effect from this template (a worn item's, say).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
            }
            return running;
        }
        return Start(statusEffect);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null)
        {
            return false;
        }
        m_statusEffects.Remove(effect);
        return true;
    }

    /// <summary>Runs each effect's time; those past their ttl end.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
        }
        m_statusEffects.RemoveAll(se => se.IsDone());
    }

    /// <summary>Adds the effects the HUD shows (all that run) to the list.</summary>
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        effects.AddRange(m_statusEffects);
    }

    // A copy of the template, named as it is (its name hash is the template's).
    private StatusEffect Start(StatusEffect template)
    {
        StatusEffect effect = Object.Instantiate(template);
        effect.name = template.name;
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }
}
