// Stand-in for the game's ZDOMan: this session's id and every networked object's ZDO by id, the persistent ones kept in the world file.
using System;
using System.Collections.Generic;
using System.IO;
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

    /// <summary>ZDOs read from the world file whose objects ZNetScene has not built yet.</summary>
    internal List<ZDO> Unbuilt { get; } = new List<ZDO>();

    /// <summary>Writes the persistent ZDOs that have a live object (or are still waiting for one).</summary>
    internal void Save(BinaryWriter w)
    {
        List<ZDO> keep = new List<ZDO>();
        foreach (ZDO zdo in _objectsByID.Values)
        {
            if (zdo.Persistent && (Unbuilt.Contains(zdo) || ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null))
            {
                keep.Add(zdo);
            }
        }
        w.Write(keep.Count);
        foreach (ZDO zdo in keep)
        {
            zdo.Save(w);
        }
    }

    internal int Load(BinaryReader r)
    {
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Load(r);
            zdo.SetOwner(s_sessionID);
            zdo.Persistent = true;
            _objectsByID[zdo.m_uid] = zdo;
            Unbuilt.Add(zdo);
            if (zdo.m_uid.UserID == s_sessionID)
            {
                _nextUid = Math.Max(_nextUid, zdo.m_uid.ID + 1u);
            }
        }
        return count;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && _objectsByID.Remove(zdo.m_uid))
        {
            zdo.Invalidate();
            Unbuilt.Remove(zdo);
        }
    }
}
