// Stand-in for the game's SEMan: the status effects a character has, added by effect or by name hash, ticking down each frame.
using System.Collections.Generic;

public partial class SEMan
{
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The nview argument is dropped, so this stub never writes status effects to the network
    /// object. The game's manager keeps it and syncs effects through it.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime)
            {
                have.ResetTime();
            }
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }
}
