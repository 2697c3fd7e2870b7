// Stand-in for the game's Destructible, DestructibleType and DropOnDestroyed: stumps and small things that any blow breaks, dropping their table.
using UnityEngine;

public enum DestructibleType
{
    None, Default, Tree, Character
}

public partial class Destructible : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 10f;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        float damage = m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        m_nview.GetZDO().Set("health", health);
        if (health > 0f)
        {
            return;
        }
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null)
        {
            drops.OnDestroyed();
        }
        if (m_spawnWhenDestroyed != null)
        {
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        string name = string.IsNullOrEmpty(m_name) ? Utils.GetPrefabName(gameObject) : m_name;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed()
    {
        m_dropWhenDestroyed.DropAt(transform.position);
    }
}
