// Stand-in for the game's ZNetPeer, ISocket, ZSocket and ZRpc: a player connected to this game, its connection (packages over TCP on this machine, or none for a body the host adds) and its host name.
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string _hostName;
    private readonly TcpClient _client;
    private readonly BinaryWriter _writer;
    private readonly ConcurrentQueue<ZPackage> _received = new ConcurrentQueue<ZPackage>();
    private volatile bool _connected;

    public ZSocket(string hostName)
    {
        _hostName = hostName;
    }

    public ZSocket(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        _hostName = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        _writer = new BinaryWriter(client.GetStream());
        _connected = true;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => _hostName;

    public bool IsConnected() => _client == null || _connected;

    public void Send(ZPackage pkg)
    {
        if (!_connected)
        {
            return;
        }
        try
        {
            byte[] data = pkg.GetArray();
            _writer.Write(data.Length);
            _writer.Write(data);
            _writer.Flush();
        }
        catch (IOException)
        {
            _connected = false;
        }
    }

    public ZPackage Recv() => _received.TryDequeue(out ZPackage pkg) ? pkg : null;

    /// <summary>Waits up to the timeout for the next package (the joining client's handshake).</summary>
    public ZPackage Recv(int timeoutMs)
    {
        for (int waited = 0; _connected && waited < timeoutMs && _received.IsEmpty; waited += 10)
        {
            Thread.Sleep(10);
        }
        return Recv();
    }

    public void Close()
    {
        _connected = false;
        _client?.Close();
    }

    private void ReadLoop()
    {
        try
        {
            BinaryReader reader = new BinaryReader(_client.GetStream());
            while (_connected)
            {
                _received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            }
        }
        catch (System.Exception e) when (e is IOException || e is System.ObjectDisposedException)
        {
        }
        _connected = false;
    }
}

/// <summary>
/// Only holds the socket. The game's ZRpc also registers and invokes remote methods over it.
/// </summary>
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
