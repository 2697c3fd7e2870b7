// Stand-in for the game's Pickable: a bush or plant picked with E for its item, growing back after its respawn time (or gone for good).
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public EffectList m_pickEffector = new EffectList();
    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
            m_picked = m_nview.GetZDO().GetBool("picked", false);
        }
    }

    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float pickedAt = m_nview.GetZDO().GetFloat("picked_time", 0f);
        if (Now() - pickedAt > m_respawnTimeMinutes * 60f)
        {
            SetPicked(false);
        }
    }

    private static float Now()
    {
        return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public bool CanBePicked()
    {
        return !m_picked && m_nview != null && m_nview.IsValid();
    }

    public bool GetPicked()
    {
        return m_picked;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void RPC_Pick(long sender, int bonus)
    {
        // No ownership check is made here; the game's Pickable ignores this call unless the local
        // peer owns the object.
        if (!CanBePicked())
        {
            return;
        }
        int amount = m_amount + bonus;
        int max = Mathf.Max(1, m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int n = Mathf.Min(amount, max);
            amount -= n;
            Vector3 at = transform.position + Vector3.up * 0.4f + new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f));
            ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, n, at, Quaternion.identity);
        }
        SetPicked(true);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set("picked", picked);
        m_nview.GetZDO().Set("picked_time", Now());
        if (picked && m_respawnTimeMinutes <= 0f && m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public string GetHoverText()
    {
        return GetHoverName() + (m_picked ? " (picked)" : "\n[E] Pick");
    }

    public string GetHoverName()
    {
        string name = !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
            : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : this.name;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }
}
