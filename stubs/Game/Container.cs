// Stand-in for the game's Container: a chest with an inventory; opening it (E) shows its contents and keeps it in use while the opener stays by it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public bool m_wagon;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private Inventory m_inventory;
    private ZNetView m_nview;
    private Humanoid m_user;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.Load(m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("items", "") : "");
    }

    /// Puts the contents into the ZDO, as the world is saved.
    internal void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set("items", m_inventory.Save());
    }

    private void Update()
    {
        if (m_user != null && (m_user.IsDead() || Vector3.Distance(m_user.transform.position, transform.position) > 4f))
        {
            SetInUse(false);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("InUse", 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        if (!inUse)
        {
            m_user = null;
        }
    }

    /// Opens the chest for the user: its contents are shown, and it stays in use until they walk away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || (IsInUse() && m_user != character))
        {
            return false;
        }
        m_user = character;
        SetInUse(true);
        var parts = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            parts.Add(Localize(item.m_shared.m_name) + " x" + item.m_stack);
        }
        // Here the contents are only listed in a center message, while the game opens its
        // inventory panel on the chest.
        character.Message(MessageHud.MessageType.Center, Localize(m_name) + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "empty"));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || IsInUse() && m_user != user || !m_inventory.CanAddItem(item))
        {
            return false;
        }
        user.GetInventory().RemoveItem(item);
        m_inventory.AddItem(item);
        user.Message(MessageHud.MessageType.Center, Localize(item.m_shared.m_name) + " put in the " + Localize(m_name));
        return true;
    }

    public string GetHoverText()
    {
        return Localize(m_name) + (m_inventory.NrOfItems() == 0 ? " (empty)" : "") + "\n[E] Open";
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
