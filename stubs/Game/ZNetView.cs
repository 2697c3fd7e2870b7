// Stand-in for the game's ZNetView: gives a live networked object its ZDO (owned by this session) and its object RPCs, run in-process.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    /// <summary>The ZDO the next object ZNetScene builds takes instead of a new one.</summary>
    internal static ZDO m_initZDO;

    private void Awake()
    {
        m_functions = new Dictionary<int, Delegate>();
        m_zdo = null;
        if (ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void LateUpdate()
    {
        // Every owned view copies its transform into its ZDO each frame here; in the game the
        // separate ZSyncTransform component does that, on objects that have it.
        if (m_zdo != null && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy()
    {
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        // A call for another peer is dropped here, where the game's ZNetView routes it through
        // ZRoutedRpc.
        if (IsValid() && (targetID == self || targetID == Everybody)
            && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            ZRoutedRpc.Deliver(f, self, parameters);
        }
    }
}
