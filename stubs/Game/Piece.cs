// Stand-in for the game's Piece: something built with the hammer (or cultivator), with its cost, category and creator.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_cultivatedGroundOnly;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("creator", uid);
        }
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformId)
    {
        SetCreator(uid);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
    }

    public bool IsCreator()
    {
        return Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover)
            {
                continue;
            }
            int left = req.m_amount;
            int max = Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int n = Mathf.Min(left, max);
                left -= n;
                ItemDrop.DropItem(req.m_resItem.m_itemData, n, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(piece.transform.position, p) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}
