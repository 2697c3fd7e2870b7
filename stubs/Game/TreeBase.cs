// Stand-in for the game's TreeBase: a standing tree; axe blows (chop damage at or above its tool tier) fell it into a log, a stump and its drops.
using UnityEngine;

public partial class TreeBase : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "Tree";
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f)
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set("health", health);
        if (health > 0f)
        {
            return;
        }
        m_dropWhenDestroyed.DropAt(transform.position);
        if (m_logPrefab != null)
        {
            Instantiate(m_logPrefab, transform.position + Vector3.up * 0.5f, transform.rotation);
        }
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
