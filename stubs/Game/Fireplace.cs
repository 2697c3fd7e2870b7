// Stand-in for the game's Fireplace: a fire that burns its fuel down over world time and is fed with its fuel item.
using UnityEngine;

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 1f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("lastTime", -1f) < 0f)
        {
            m_nview.GetZDO().Set("fuel", m_startFuel);
            m_nview.GetZDO().Set("lastTime", (float)Now());
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float now = (float)Now();
        float passed = Mathf.Max(0f, now - zdo.GetFloat("lastTime", now));
        zdo.Set("lastTime", now);
        if (!m_infiniteFuel && passed > 0f)
        {
            zdo.Set("fuel", Mathf.Max(0f, GetFuel() - passed / m_secPerFuel));
        }
    }

    private static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || GetFuel() > 0f;
    }

    public void AddFuel(float fuel)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // AddFuel writes the new fuel straight to the ZDO from whichever peer calls it and makes
        // no owner check, unlike Update; the game's Fireplace instead sends the added fuel to the
        // owner by an RPC.
        m_nview.GetZDO().Set("fuel", Mathf.Clamp(GetFuel() + fuel, 0f, m_maxFuel));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || m_infiniteFuel)
        {
            return false;
        }
        ItemDrop.ItemData fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null)
        {
            user.Message(MessageHud.MessageType.Center, "You have no " + Localize(m_fuelItem.m_itemData.m_shared.m_name));
            return false;
        }
        return UseItem(user, fuel);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_infiniteFuel || m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        AddFuel(1f);
        user.Message(MessageHud.MessageType.Center, "Added " + Localize(item.m_shared.m_name) + " to " + Localize(m_name));
        return true;
    }

    public string GetHoverText()
    {
        return Localize(m_name) + (m_infiniteFuel ? "" : " ( " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )")
            + (IsBurning() ? ", burning" : ", out") + (m_fuelItem != null ? "\n[E] Add " + Localize(m_fuelItem.m_itemData.m_shared.m_name) : "");
    }

    public string GetHoverName()
    {
        return Localize(m_name);
    }

    private static string Localize(string text)
    {
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
