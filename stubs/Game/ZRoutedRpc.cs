// Stand-in for the game's ZRoutedRpc: named RPCs between peers, run here when they are for this peer or everybody, and carried over the peers' connections otherwise (a client sends through its server, which passes them on).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    public Action<long> m_onNewPeer;
    private readonly Dictionary<int, Delegate> _functions = new Dictionary<int, Delegate>();

    /// <summary>Raised for each new instance, so that libraries can register their RPCs on it.</summary>
    internal static event Action<ZRoutedRpc> Created;

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
        Created?.Invoke(this);
    }

    public long GetServerPeerID()
    {
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            return m_id;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server != null ? server.m_uid : 0L;
    }

    public void Register(string name, Action<long> f) => _functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => _functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => _functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            Run(m_id, methodName, parameters);
        }
        if (targetPeerID != m_id)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(m_id);
            pkg.Write(targetPeerID);
            pkg.Write(methodName);
            pkg.Write(parameters.Length);
            foreach (object p in parameters)
            {
                WriteParameter(pkg, p);
            }
            Route(pkg, targetPeerID, null);
        }
    }

    /// <summary>A routed call that came in from a peer: run here if it is for this peer or everybody, and passed on by the server to the others it is for.</summary>
    internal void HandleRoutedRPC(ZPackage pkg, ZNetPeer from)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        string methodName = pkg.ReadString();
        object[] parameters = new object[pkg.ReadInt()];
        for (int i = 0; i < parameters.Length; i++)
        {
            parameters[i] = ReadParameter(pkg);
        }
        if (target == m_id || target == Everybody)
        {
            Run(sender, methodName, parameters);
        }
        if (target != m_id && ZNet.instance.IsServer())
        {
            Route(pkg, target, from);
        }
    }

    private static void Route(ZPackage call, long target, ZNetPeer from)
    {
        if (ZNet.instance == null)
        {
            return;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            bool forPeer = !ZNet.instance.IsServer() || target == Everybody || peer.m_uid == target;
            if (forPeer && peer != from && peer.m_socket is ZSocket socket)
            {
                ZNet.Send(socket, "RoutedRPC", call);
            }
        }
    }

    private void Run(long sender, string methodName, object[] parameters)
    {
        if (_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            Deliver(f, sender, parameters);
        }
    }

    private static void WriteParameter(ZPackage pkg, object value)
    {
        // Only these five parameter types can be sent here; the game's routed RPCs also carry
        // others, such as float, Vector3, Quaternion and ZDOID.
        switch (value)
        {
            case ZPackage p: pkg.Write((byte)0); pkg.Write(p); break;
            case string s: pkg.Write((byte)1); pkg.Write(s); break;
            case int i: pkg.Write((byte)2); pkg.Write(i); break;
            case long l: pkg.Write((byte)3); pkg.Write(l); break;
            case bool b: pkg.Write((byte)4); pkg.Write(b); break;
            default: throw new ArgumentException("A routed RPC can't carry a " + value?.GetType().Name);
        }
    }

    private static object ReadParameter(ZPackage pkg)
    {
        switch (pkg.ReadByte())
        {
            case 0: return pkg.ReadPackage();
            case 1: return pkg.ReadString();
            case 2: return pkg.ReadInt();
            case 3: return pkg.ReadLong();
            default: return pkg.ReadBool();
        }
    }

    internal static void Deliver(Delegate f, long sender, object[] parameters)
    {
        object[] args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
