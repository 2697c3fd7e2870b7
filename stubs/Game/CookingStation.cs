// Stand-in for the game's CookingStation: raw items put on its slots cook over time (over a burning fire if it needs one) and are taken off cooked.
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_requireFire = true;
    public int m_slots = 2;
    public EffectList m_doneEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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

    private bool HaveFire()
    {
        if (!m_requireFire)
        {
            return true;
        }
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
        {
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 1.5f)
            {
                return true;
            }
        }
        return false;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        bool? fire = null;
        for (int i = 0; i < m_slots; i++)
        {
            ItemConversion conv = GetConversion(zdo.GetString("slot" + i, ""));
            if (conv == null)
            {
                continue;
            }
            fire = fire ?? HaveFire();
            if (!fire.Value)
            {
                return;
            }
            float t = zdo.GetFloat("slot" + i + "_t", 0f) + Time.deltaTime;
            zdo.Set("slot" + i + "_t", t);
            // Cooked items never spoil here, while in the game a finished item left on the station
            // past its time burns into an overcooked item.
            if (t >= conv.m_cookTime && conv.m_to != null)
            {
                zdo.Set("slot" + i, "");
                zdo.Set("done" + i, conv.m_to.gameObject.name);
            }
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
        {
            string done = zdo.GetString("done" + i, "");
            GameObject prefab = done != "" && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(done) : null;
            if (prefab != null && user.GetInventory().AddItem(prefab, 1))
            {
                zdo.Set("done" + i, "");
                user.Message(MessageHud.MessageType.TopLeft, "Took " + ItemName(done));
                return true;
            }
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid() || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null)
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
        {
            if (zdo.GetString("slot" + i, "") == "" && zdo.GetString("done" + i, "") == "")
            {
                user.GetInventory().RemoveItem(item, 1);
                zdo.Set("slot" + i, item.m_dropPrefab.name);
                zdo.Set("slot" + i + "_t", 0f);
                return true;
            }
        }
        return false;
    }

    public string GetHoverText()
    {
        var slots = new List<string>();
        if (m_nview != null && m_nview.IsValid())
        {
            for (int i = 0; i < m_slots; i++)
            {
                string raw = m_nview.GetZDO().GetString("slot" + i, "");
                string done = m_nview.GetZDO().GetString("done" + i, "");
                slots.Add(done != "" ? ItemName(done) + " (done)" : raw != "" ? ItemName(raw) + " (cooking)" : "empty");
            }
        }
        return GetHoverName() + ": " + string.Join(", ", slots) + (HaveFire() ? "" : " - needs a fire");
    }

    private static string ItemName(string prefabName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        string name = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefabName;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
