// Stand-in for the game's MineRock and MineRock5: rock and ore deposits that pickaxe blows break into their drops (their shared part is Rock).
using UnityEngine;

public class MineRock : Rock
{
}

public class MineRock5 : Rock
{
}

public abstract class Rock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "Rock";
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (Hit(m_nview, hit, m_health, m_minToolTier))
        {
            Break(m_nview, m_dropItems);
        }
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    private static bool Hit(ZNetView nview, HitData hit, float maxHealth, int minToolTier)
    {
        if (nview == null || !nview.IsValid() || hit == null || hit.m_toolTier < minToolTier || hit.m_damage.m_pickaxe <= 0f)
        {
            return false;
        }
        float health = nview.GetZDO().GetFloat("health", maxHealth) - hit.m_damage.m_pickaxe;
        nview.GetZDO().Set("health", health);
        return health <= 0f;
    }

    private static void Break(ZNetView nview, DropTable drops)
    {
        drops.DropAt(nview.transform.position);
        ZNetScene.instance.Destroy(nview.gameObject);
    }
}
