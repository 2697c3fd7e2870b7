// Stand-in for the game's Destructible, DestructibleType and DropOnDestroyed: stumps and small things that any blow breaks, dropping their table.
using UnityEngine;

public enum DestructibleType
{
    None, Default, Tree, Character
}

public class Destructible : Breakable
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public GameObject m_spawnWhenDestroyed;

    public Destructible()
    {
        m_name = "";
        m_health = 10f;
    }

    public override void Damage(HitData hit)
    {
        // The game also applies the object's damage resistances before taking health; this stub
        // subtracts the raw damage.
        float damage = hit == null ? 0f : m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.GetTotalDamage();
        if (!Wears(hit, damage))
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

    public override string GetHoverName()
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
