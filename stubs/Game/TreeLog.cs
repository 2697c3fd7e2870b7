// Stand-in for the game's TreeLog: a felled log; axe blows cut it into its sub-logs, the last ones into wood.
using UnityEngine;

public partial class TreeLog : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "Log";
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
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
        if (m_subLogPrefab != null)
        {
            // The sub-logs lie end to end along this log, 2 m apart.
            int n = m_subLogPoints.Length;
            for (int i = 0; i < n; i++)
            {
                Vector3 at = transform.position + transform.forward * ((i - (n - 1) * 0.5f) * 2f);
                Instantiate(m_subLogPrefab, at, transform.rotation);
            }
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
