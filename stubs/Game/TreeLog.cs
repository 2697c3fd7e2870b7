// Stand-in for the game's TreeLog: a felled log; axe blows cut it into its sub-logs, the last ones into wood.
using UnityEngine;

public class TreeLog : Breakable
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];

    public TreeLog()
    {
        m_name = "Log";
        m_health = 60f;
    }

    public override void Damage(HitData hit)
    {
        if (!Wears(hit, hit == null ? 0f : hit.m_damage.m_chop))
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
}
