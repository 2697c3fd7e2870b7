// Stand-in for the game's Inventory: a grid of item stacks (a player's pockets, a chest), stacking by item name, kept as text by prefab name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The bkg sprite is ignored and no item gets a grid cell. The game's Inventory keeps the
    /// background and places every item at a position in the width-by-height grid. Here, only the
    /// number of items against width times height limits room.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            w += item.GetWeight();
        }
        return w;
    }

    private static int MaxStack(ItemDrop.ItemData item)
    {
        return Mathf.Max(1, item.m_shared.m_maxStackSize);
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && MaxStack(a) > 1;
    }

    private int Room(ItemDrop.ItemData item)
    {
        int room = GetEmptySlots() * MaxStack(item);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (Stacks(have, item))
            {
                room += Mathf.Max(0, MaxStack(have) - have.m_stack);
            }
        }
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    /// Adds the whole stack, topping up stacks of the same item first; false (and nothing added) when it doesn't fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left > 0 && Stacks(have, item))
            {
                int n = Mathf.Min(left, MaxStack(have) - have.m_stack);
                if (n > 0)
                {
                    have.m_stack += n;
                    left -= n;
                }
            }
        }
        if (left > 0)
        {
            item.m_stack = left;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(drop.m_itemData, amount))
        {
            return false;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_durability = data.GetMaxDurability();
            data.m_stack = Mathf.Min(amount, MaxStack(data));
            amount -= data.m_stack;
            AddItem(data);
        }
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Remove(item))
        {
            Changed();
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public int CountItemsByType(ItemDrop.ItemData.ItemType type, int quality = -1, bool matchWorldLevel = true, bool onlyEquipped = false)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType == type && (quality < 0 || item.m_quality == quality) && (!onlyEquipped || item.m_equipped))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool match = isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name;
            if (match && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// The game's Inventory writes into a binary package and also keeps fields such as grid
    /// position, equipped state, variant and crafter. This text form keeps only prefab name, stack,
    /// quality and durability, and it skips items that have no drop prefab.
    /// </summary>
    internal string Save()
    {
        var parts = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_dropPrefab != null)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Utils.GetPrefabName(item.m_dropPrefab), item.m_stack, item.m_quality, item.m_durability));
            }
        }
        return string.Join(";", parts);
    }

    internal void Load(string saved)
    {
        foreach (string entry in saved.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = entry.Split(',');
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
            if (prefab == null)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1], CultureInfo.InvariantCulture);
            item.m_quality = int.Parse(f[2], CultureInfo.InvariantCulture);
            item.m_durability = float.Parse(f[3], CultureInfo.InvariantCulture);
            AddItem(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }
}
