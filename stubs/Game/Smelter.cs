// Stand-in for the game's Smelter: takes fuel and ore, turns each ore into its product over time, and holds the products until emptied.
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour, Hoverable, Interactable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public MonoBehaviour m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        if (m_nview.GetZDO().GetFloat("lastTime", -1f) < 0f)
        {
            m_nview.GetZDO().Set("lastTime", Now());
        }
    }

    private static float Now()
    {
        return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
    }

    private ZDO Zdo()
    {
        return m_nview.GetZDO();
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? Zdo().GetFloat("fuel", 0f) : 0f;
    }

    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? Zdo().GetInt("queued", 0) : 0;
    }

    public int GetProcessedQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? Zdo().GetInt("spawnAmount", 0) : 0;
    }

    private ItemConversion GetConversion(string fromPrefab)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from != null && c.m_from.gameObject.name == fromPrefab)
            {
                return c;
            }
        }
        return null;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float now = Now();
        float acc = Zdo().GetFloat("accTime", 0f) + Mathf.Max(0f, now - Zdo().GetFloat("lastTime", now));
        Zdo().Set("lastTime", now);
        if (GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct)
        {
            Zdo().Set("accTime", 0f);
            return;
        }
        // m_windmill is never read, so output speed here never depends on wind. The game scales a
        // windmill-driven smelter's speed by its power.
        while (acc >= m_secPerProduct && GetQueueSize() > 0 && GetFuel() >= m_fuelPerProduct)
        {
            acc -= m_secPerProduct;
            string ore = Zdo().GetString("item0", "");
            int queued = GetQueueSize();
            for (int i = 1; i < queued; i++)
            {
                Zdo().Set("item" + (i - 1), Zdo().GetString("item" + i, ""));
            }
            Zdo().Set("queued", queued - 1);
            Zdo().Set("fuel", GetFuel() - m_fuelPerProduct);
            ItemConversion conv = GetConversion(ore);
            if (conv == null || conv.m_to == null)
            {
                continue;
            }
            if (GetProcessedQueueSize() > 0 && Zdo().GetString("spawnOre", "") != conv.m_to.gameObject.name)
            {
                RPC_EmptyProcessed(0L);
            }
            Zdo().Set("spawnOre", conv.m_to.gameObject.name);
            Zdo().Set("spawnAmount", GetProcessedQueueSize() + 1);
        }
        Zdo().Set("accTime", acc);
    }

    /// <summary>
    /// The RPC handlers here write the ZDO without checking IsOwner. The game's handlers return
    /// early on a peer that is not the owner.
    /// </summary>
    private void RPC_AddFuel(long sender)
    {
        if (GetFuel() <= m_maxFuel - 1)
        {
            Zdo().Set("fuel", GetFuel() + 1f);
        }
    }

    private void RPC_AddOre(long sender, string name, bool alt)
    {
        int queued = GetQueueSize();
        if (GetConversion(name) == null || queued >= m_maxOre)
        {
            return;
        }
        Zdo().Set("item" + queued, name);
        Zdo().Set("queued", queued + 1);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        int amount = GetProcessedQueueSize();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Zdo().GetString("spawnOre", "")) : null;
        Zdo().Set("spawnAmount", 0);
        if (prefab == null || amount <= 0)
        {
            return;
        }
        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, transform.position + transform.forward * 1.5f + Vector3.up, Quaternion.identity);
    }

    /// Empties the products if there are any, else feeds one fuel, else one ore the user carries.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (GetProcessedQueueSize() > 0)
        {
            m_nview.InvokeRPC("RPC_EmptyProcessed");
            return true;
        }
        Inventory inv = user.GetInventory();
        if (m_fuelItem != null && GetFuel() <= m_maxFuel - 1 && UseItem(user, inv.GetItem(m_fuelItem.m_itemData.m_shared.m_name)))
        {
            return true;
        }
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from != null && UseItem(user, inv.GetItem(c.m_from.m_itemData.m_shared.m_name)))
            {
                return true;
            }
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1)
            {
                return false;
            }
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name && GetQueueSize() < m_maxOre)
            {
                user.GetInventory().RemoveItem(item, 1);
                m_nview.InvokeRPC("RPC_AddOre", c.m_from.gameObject.name, false);
                return true;
            }
        }
        return false;
    }

    public string GetHoverText()
    {
        return Localize(m_name) + " (fuel " + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel + ", ore " + GetQueueSize() + "/" + m_maxOre
            + ", done " + GetProcessedQueueSize() + ")";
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
