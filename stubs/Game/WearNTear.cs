// Stand-in for the game's WearNTear: a built piece's health; blows wear it down and break it, dropping its resources.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null)
        {
            return;
        }
        // Subtracts the hit's total damage directly, with no resistances and no RPC to the owner.
        // The game's WearNTear applies its damage modifiers first.
        float health = GetHealth() - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            Remove();
        }
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health)
        {
            return false;
        }
        m_nview.GetZDO().Set("health", m_health);
        return true;
    }

    public void Remove()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_piece != null)
        {
            m_piece.DropResources();
        }
        // Destroys the piece at once and never plays m_destroyedEffect, unlike the game's
        // WearNTear.
        ZNetScene.instance.Destroy(gameObject);
    }
}
