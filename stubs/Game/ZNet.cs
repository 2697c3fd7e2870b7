// Stand-in for the game's ZNet: the session of a solo/host game (server and local client at once), its peers, world and network clock; saving keeps the world (clock, keys, terrain, objects) in worlds_local/<name>.db.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        if (m_world != null && ZDOMan.instance != null)
        {
            foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                c.Save();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile()));
            using (BinaryWriter w = new BinaryWriter(File.Create(WorldFile())))
            {
                w.Write(m_netTime);
                HashSet<string> keys = ZoneSystem.instance != null ? ZoneSystem.instance.GlobalKeys : new HashSet<string>();
                w.Write(keys.Count);
                foreach (string key in keys)
                {
                    w.Write(key);
                }
                Heightmap terrain = Heightmap.FindHeightmap(Vector3.zero);
                if (terrain != null)
                {
                    terrain.Save(w);
                }
                else
                {
                    w.Write(0);
                }
                ZDOMan.instance.Save(w);
            }
        }
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "World saved");
        }
    }

    /// <summary>Brings back the saved world (clock, global keys, terrain, objects); the number of objects, or -1 when there is none.</summary>
    internal int LoadWorld()
    {
        if (!File.Exists(WorldFile()))
        {
            return -1;
        }
        using (BinaryReader r = new BinaryReader(File.OpenRead(WorldFile())))
        {
            m_netTime = r.ReadDouble();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                ZoneSystem.instance.SetGlobalKey(r.ReadString());
            }
            Heightmap.FindHeightmap(Vector3.zero).Load(r);
            return ZDOMan.instance.Load(r);
        }
    }

    private string WorldFile() => Path.Combine(Directory.GetCurrentDirectory(), "worlds_local", m_world.m_name + ".db");

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => false;

    public string GetWorldName() => m_world != null ? m_world.m_name : null;

    public long GetUID() => ZDOMan.GetSessionID();

    public void SetNetTime(double time) => m_netTime = time;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public ZNetPeer GetServerPeer() => null;

    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    internal void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
}
