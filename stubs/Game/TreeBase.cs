// Stand-in for the game's TreeBase: a standing tree; axe blows (chop damage at or above its tool tier) fell it into a log, a stump and its drops.
using UnityEngine;

public class TreeBase : Breakable
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    public TreeBase()
    {
        m_name = "Tree";
        m_health = 50f;
    }

    public override void Damage(HitData hit)
    {
        if (!Wears(hit, hit == null ? 0f : hit.m_damage.m_chop))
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
}
