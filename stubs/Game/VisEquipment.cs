// Stand-in for the game's VisEquipment: a humanoid's look (body model, hair, beard, colours), kept in its ZDO.
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public SkinnedMeshRenderer m_bodyModel;
    private ZNetView _nview;
    private int _model;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    public void SetModel(int index)
    {
        _model = index;
        Zdo?.Set("ModelIndex", index);
    }

    public int GetModelIndex()
    {
        return Zdo != null ? Zdo.GetInt("ModelIndex", _model) : _model;
    }

    public void SetHairItem(int hash)
    {
        Zdo?.Set("HairItem", hash);
    }

    public void SetBeardItem(int hash)
    {
        Zdo?.Set("BeardItem", hash);
    }

    public void SetSkinColor(Vector3 color)
    {
        Zdo?.Set("SkinColor", color);
    }

    public void SetHairColor(Vector3 color)
    {
        Zdo?.Set("HairColor", color);
    }
}
