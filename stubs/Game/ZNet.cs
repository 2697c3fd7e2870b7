// Stand-in for the game's ZNet: the session of a solo/host game (server and local client at once), its peers, world and network clock.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;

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
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "World saved");
        }
    }

    public bool IsServer() => true;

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
