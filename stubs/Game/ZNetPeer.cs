// Stand-in for the game's ZNetPeer, ISocket and ZRpc: a player connected to this host, its connection and its host name.
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string _hostName;

    public ZSocket(string hostName)
    {
        _hostName = hostName;
    }

    public string GetHostName() => _hostName;
}

public class ZRpc
{
    private readonly ISocket _socket;

    public ZRpc(ISocket socket)
    {
        _socket = socket;
    }

    public ISocket GetSocket() => _socket;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
        m_playerName = playerName;
    }
}
