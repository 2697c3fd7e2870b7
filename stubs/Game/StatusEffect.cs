// Stand-in for the game's StatusEffect and SE_Stats: a named effect on a character that runs out after m_ttl seconds (0: never).
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
}
