// Stand-in for the game's shared part of trees, logs, rocks and destructibles: a name, health in the ZDO worn down by blows of the right kind and tool tier, and the hover text.
using UnityEngine;

public abstract class Breakable : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name;
    public float m_health;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    protected ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public abstract void Damage(HitData hit);

    /// <summary>Takes the blow's damage off the health in the ZDO; true when that breaks it.</summary>
    protected bool Wears(HitData hit, float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null || hit.m_toolTier < m_minToolTier || damage <= 0f)
        {
            return false;
        }
        float health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        m_nview.GetZDO().Set("health", health);
        return health <= 0f;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
