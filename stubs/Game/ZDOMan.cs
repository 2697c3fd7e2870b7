// Stand-in for the game's ZDOMan: this session's id and every networked object's ZDO by id.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, _nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        _objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && _objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && _objectsByID.Remove(zdo.m_uid))
        {
            zdo.Invalidate();
        }
    }
}
