// Stand-in for the game's ZNetScene: the networked prefabs by name and hash, and the live networked objects by ZDO.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        GameContent.Build();
        foreach (GameObject prefab in GameContent.Prefabs)
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    /// Builds the objects of the ZDOs brought back from the world file, once their prefabs exist.
    private void Update()
    {
        if (ZDOMan.instance == null || ZDOMan.instance.Unbuilt.Count == 0)
        {
            return;
        }
        // Builds every unbuilt object whose prefab is known, on every frame, wherever it stands.
        // The game's ZNetScene creates objects only within the active area around players.
        foreach (ZDO zdo in ZDOMan.instance.Unbuilt.ToArray())
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                continue;
            }
            ZDOMan.instance.Unbuilt.Remove(zdo);
            ZNetView.m_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab = GetPrefab(name.GetStableHashCode());
        if (prefab != null)
        {
            return prefab;
        }
        foreach (GameObject p in m_prefabs)
        {
            if (p != null && p.name == name)
            {
                return p;
            }
        }
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    /// Called by each ZNetView once it has its ZDO, and when it goes.
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo)
    {
        if (zdo != null)
        {
            m_instances.Remove(zdo);
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView nview;
        return zdo != null && m_instances.TryGetValue(zdo, out nview) ? nview : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Key.m_uid == id && kv.Value != null)
            {
                return kv.Value.gameObject;
            }
        }
        return null;
    }

    public int InstanceCount()
    {
        return m_instances.Count;
    }

    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            m_instances.Remove(zdo);
            // Deletes the ZDO whether or not this session owns it. The game's ZNetScene destroys
            // the ZDO only when it is the owner.
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }
}
