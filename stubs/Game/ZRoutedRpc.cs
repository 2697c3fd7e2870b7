// Stand-in for the game's ZRoutedRpc: named RPCs between peers; the host is the server, so calls for it (or everybody) run here at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly Dictionary<int, Delegate> _functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
    }

    public long GetServerPeerID() => m_id;

    public void Register(string name, Action<long> f) => _functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => _functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => _functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == m_id || targetPeerID == Everybody)
            && _functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            Deliver(f, m_id, parameters);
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
