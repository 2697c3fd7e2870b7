// Stand-in for the game's Bed: claimed by the first player to use it, then slept in at night by its owner.
using UnityEngine;

public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }

    public bool IsMine()
    {
        return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        Player player = human as Player;
        if (repeat || player == null)
        {
            return false;
        }
        if (GetOwner() == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, "Bed claimed");
            return true;
        }
        if (GetOwner() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "This is " + GetOwnerName() + "'s bed");
            return false;
        }
        // The game also requires a nearby fire, a roof, staying dry and no enemies close before
        // sleeping; this stub checks only that it is night.
        if (EnvMan.instance != null && !EnvMan.IsNight())
        {
            player.Message(MessageHud.MessageType.Center, "You can only sleep at night");
            return false;
        }
        player.AttachStart(m_spawnPoint != null ? m_spawnPoint : transform, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        long owner = GetOwner();
        return "Bed" + (owner == 0L ? " (unclaimed)\n[E] Claim" : " (" + GetOwnerName() + ")\n[E] Sleep");
    }

    public string GetHoverName()
    {
        return "Bed";
    }
}
