// Stand-in for the game's Door: E swings it open away from the user or shuts it; a door with a key item opens only for its holder.
using UnityEngine;

public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    public ItemDrop m_keyItem;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsOpen()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("state", 0) != 0;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_keyItem != null && character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)
        {
            character.Message(MessageHud.MessageType.Center, "Locked");
            return false;
        }
        // The game also checks ward access and routes the change through an RPC to the owner; this
        // stub writes the state straight into the ZDO.
        m_nview.ClaimOwnership();
        bool inFront = Vector3.Dot(transform.forward, character.transform.position - transform.position) > 0f;
        m_nview.GetZDO().Set("state", IsOpen() ? 0 : inFront ? -1 : 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName() + (IsOpen() ? " (open)\n[E] Close" : " (closed)\n[E] Open");
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
