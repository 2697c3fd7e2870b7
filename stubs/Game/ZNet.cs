// Stand-in for the game's ZNet: the session (a solo/host game, a server that other games on this machine join over TCP, or a client of one), its peers, world and network clock, and bodies for the players of the other games where they stand; saving keeps the world (clock, keys, terrain, objects) in worlds_local/<name>.db.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
    public bool m_isDedicated;
    /// <summary>Set on a client once its server has gone; the game then leaves the world.</summary>
    public bool m_serverLost;
    private TcpListener _listener;
    private ZNetPeer _serverPeer;
    /// <summary>Bodies of the other games' players: on a server by their peer's uid, on a client by player id.</summary>
    private readonly Dictionary<long, Player> _bodies = new Dictionary<long, Player>();

    private void Awake()
    {
        instance = this;
        if (File.Exists("adminlist.txt"))
        {
            foreach (string line in File.ReadAllLines("adminlist.txt"))
            {
                if (line.Trim().Length > 0 && !line.StartsWith("//"))
                {
                    m_adminList.Add(line.Trim());
                }
            }
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (_listener != null && _listener.Pending())
        {
            // Accept blocks the main thread for up to five seconds waiting for the joiner's
            // PeerInfo. The game's ZNet runs this handshake as RPCs without blocking.
            Accept(new ZSocket(_listener.AcceptTcpClient()));
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!(peer.m_socket is ZSocket socket))
            {
                continue;
            }
            for (ZPackage pkg = socket.Recv(); pkg != null; pkg = socket.Recv())
            {
                // Each package is a kind string followed by a body package. The game's ZNet
                // instead registers named RPCs on each peer's ZRpc.
                string kind = pkg.ReadString();
                if (kind == "NetTime" && !m_isServer)
                {
                    m_netTime = pkg.ReadPackage().ReadDouble();
                }
                else if (kind == "Player" && m_isServer)
                {
                    ZPackage body = pkg.ReadPackage();
                    Place(peer.m_uid, body.ReadLong(), body.ReadString(), body.ReadVector3(), peer);
                }
                else if (kind == "Players" && !m_isServer)
                {
                    ZPackage list = pkg.ReadPackage();
                    HashSet<long> present = new HashSet<long>();
                    for (int n = list.ReadInt(); n > 0; n--)
                    {
                        long id = list.ReadLong();
                        present.Add(id);
                        // On a client, other players show up as bodies built from this list. In
                        // the game, they come from the players' networked objects.
                        Place(id, id, list.ReadString(), list.ReadVector3(), null);
                    }
                    RemoveBodies(key => !present.Contains(key));
                }
                else if (kind == "RoutedRPC" && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.HandleRoutedRPC(pkg.ReadPackage(), peer);
                }
            }
            if (!socket.IsConnected())
            {
                Disconnect(peer);
            }
            else if (m_isServer)
            {
                ZPackage time = new ZPackage();
                time.Write(m_netTime);
                Send(socket, "NetTime", time);
                // Each client hears of everybody else who is in, where they stand.
                _bodies.TryGetValue(peer.m_uid, out Player own);
                List<Player> others = Player.GetAllPlayers().Where(p => p != own).ToList();
                ZPackage list = new ZPackage();
                list.Write(others.Count);
                foreach (Player p in others)
                {
                    list.Write(p.GetPlayerID());
                    list.Write(p.GetPlayerName());
                    list.Write(p.transform.position);
                }
                Send(socket, "Players", list);
            }
            else if (Player.m_localPlayer != null)
            {
                // A client keeps telling its server who its player is and where it stands.
                ZPackage body = new ZPackage();
                body.Write(Player.m_localPlayer.GetPlayerID());
                body.Write(Player.m_localPlayer.GetPlayerName());
                body.Write(Player.m_localPlayer.transform.position);
                Send(socket, "Player", body);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in m_peers)
        {
            (peer.m_socket as ZSocket)?.Close();
        }
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Takes joining games on this machine at that port.</summary>
    internal void Listen(int port)
    {
        // Binds to loopback, so only games on this machine can join, unlike the game's server,
        // which is reached over the network.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        System.Console.WriteLine("[Net] " + (m_isDedicated ? "Dedicated server" : "Server") + " listening on port " + port + ".");
    }

    /// <summary>Joins the server at that port on this machine: says who this peer is and waits for the server's answer.</summary>
    internal void Connect(int port, string playerName)
    {
        m_isServer = false;
        TcpClient client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        ZSocket socket = new ZSocket(client);
        ZPackage info = new ZPackage();
        info.Write(GetUID());
        info.Write(playerName);
        Send(socket, "PeerInfo", info);
        ZPackage answer = socket.Recv(10000);
        if (answer == null || answer.ReadString() != "ServerInfo")
        {
            socket.Close();
            throw new IOException("the server at port " + port + " did not answer");
        }
        answer = answer.ReadPackage();
        _serverPeer = new ZNetPeer(socket, answer.ReadLong(), "Server");
        m_netTime = answer.ReadDouble();
        m_peers.Add(_serverPeer);
        System.Console.WriteLine("[Net] Connected to the server at port " + port + ".");
    }

    private void Accept(ZSocket socket)
    {
        ZPackage info = socket.Recv(5000);
        if (info == null || info.ReadString() != "PeerInfo")
        {
            socket.Close();
            return;
        }
        info = info.ReadPackage();
        ZNetPeer peer = new ZNetPeer(socket, info.ReadLong(), info.ReadString());
        ZPackage answer = new ZPackage();
        answer.Write(GetUID());
        answer.Write(m_netTime);
        Send(socket, "ServerInfo", answer);
        m_peers.Add(peer);
        System.Console.WriteLine("[Net] " + peer.m_playerName + " joined from " + socket.GetHostName() + " (peer " + peer.m_uid + ").");
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, peer.m_playerName + " has joined");
        }
        ZRoutedRpc.instance?.m_onNewPeer?.Invoke(peer.m_uid);
    }

    private void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (peer == _serverPeer)
        {
            _serverPeer = null;
            m_serverLost = true;
            System.Console.WriteLine("[Net] Lost the connection to the server.");
            return;
        }
        RemoveBodies(key => key == peer.m_uid);
        System.Console.WriteLine("[Net] " + peer.m_playerName + " has left.");
    }

    /// <summary>Keeps a body for another game's player where that player stands.</summary>
    private void Place(long key, long playerID, string name, Vector3 position, ZNetPeer peer)
    {
        if (!_bodies.TryGetValue(key, out Player body) || body == null)
        {
            _bodies[key] = body = GameWorld.AddBody(peer, playerID, name, position);
        }
        body.transform.position = position;
    }

    private void RemoveBodies(Func<long, bool> gone)
    {
        foreach (long key in _bodies.Keys.Where(gone).ToList())
        {
            if (_bodies[key] != null)
            {
                UnityEngine.Object.Destroy(_bodies[key].gameObject);
            }
            _bodies.Remove(key);
        }
    }

    /// <summary>Sends one package of that kind over a peer's connection.</summary>
    internal static void Send(ZSocket socket, string kind, ZPackage body)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(kind);
        pkg.Write(body);
        socket.Send(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        // The sync argument is ignored: saving always runs on the calling thread, where the game's
        // ZNet can also save in the background.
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

    public bool IsDedicated() => m_isDedicated;

    public string GetWorldName() => m_world != null ? m_world.m_name : null;

    public long GetUID() => ZDOMan.GetSessionID();

    public void SetNetTime(double time) => m_netTime = time;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public ZNetPeer GetServerPeer() => _serverPeer;

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>
    /// Returns a copy of every peer. The game's ZNet returns only peers that have finished joining.
    /// </summary>
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    internal void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
}
