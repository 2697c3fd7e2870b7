// Stand-in for Jotunn's RPCs and config sync: packages travel as the game's routed RPCs; the server's admin-only config values reach each client when it joins and when they change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler _onServerReceive;
        private readonly CoroutineHandler _onClientReceive;

        internal CustomRPC(string name, CoroutineHandler onServerReceive, CoroutineHandler onClientReceive)
        {
            Name = name;
            _onServerReceive = onServerReceive;
            _onClientReceive = onClientReceive;
        }

        public string Name { get; }

        /// <summary>
        /// The package goes out as one routed RPC, just as it is. Jotunn splits large packages into
        /// fragments, compresses them and rebuilds them on arrival.
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, Name, package);
        }

        internal void Register(ZRoutedRpc rpc) => rpc.Register<ZPackage>(Name, Receive);

        // A package that reaches the server runs the server handler; one that reaches a client, the client handler.
        private void Receive(long sender, ZPackage package)
        {
            Deliver(ZNet.instance != null && ZNet.instance.IsServer() ? _onServerReceive : _onClientReceive, sender, package);
        }

        private static void Deliver(CoroutineHandler handler, long sender, ZPackage package)
        {
            if (handler == null)
            {
                return;
            }
            // The handler's enumerator runs to its end inside this RPC call, and anything it
            // yields is ignored, so a yield never waits. Jotunn runs these handlers as coroutines,
            // which can spread over several frames.
            IEnumerator steps = handler(sender, new ZPackage(package.GetArray()));
            while (steps.MoveNext())
            {
            }
        }
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
            InitialSynchronization = initialSynchronization;
        }

        public bool InitialSynchronization { get; }
    }
}

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        private readonly List<CustomRPC> _rpcs = new List<CustomRPC>();

        private NetworkManager()
        {
            ZRoutedRpc.Created += rpc => _rpcs.ForEach(r => r.Register(rpc));
        }

        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            CustomRPC rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs.Add(rpc);
            if (ZRoutedRpc.instance != null)
            {
                rpc.Register(ZRoutedRpc.instance);
            }
            return rpc;
        }
    }

    public class SynchronizationManager
    {
        private const string SyncRpc = "JotunnConfigSync";
        private static bool _applying;

        static SynchronizationManager()
        {
            ConfigFile.AnySettingChanged += OnSettingChanged;
            ZRoutedRpc.Created += rpc =>
            {
                rpc.Register<ZPackage>(SyncRpc, OnSyncReceived);
                rpc.m_onNewPeer += peer => Send(peer, true, AdminOnlyEntries());
            };
        }

        public static event EventHandler<Utils.ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // An admin-only value changed in a running world is what the server sends to its clients.
        private static void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_applying || ZNet.instance == null || !IsAdminOnly(entry))
            {
                return;
            }
            OnConfigurationSynchronized?.Invoke(null, new Utils.ConfigurationSynchronizationEventArgs(false));
            Send(ZRoutedRpc.Everybody, false, new[] { entry });
        }

        private static bool IsAdminOnly(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);

        private static IEnumerable<ConfigEntryBase> AdminOnlyEntries()
        {
            return UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().SelectMany(p => p.Config.Entries).Where(IsAdminOnly);
        }

        private static void Send(long target, bool initial, IEnumerable<ConfigEntryBase> entries)
        {
            if (ZRoutedRpc.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(initial);
            List<ConfigEntryBase> list = entries.ToList();
            pkg.Write(list.Count);
            foreach (ConfigEntryBase entry in list)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpc, pkg);
        }

        private static void OnSyncReceived(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            bool initial = pkg.ReadBool();
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                values[new ConfigDefinition(pkg.ReadString(), pkg.ReadString())] = pkg.ReadString();
            }
            _applying = true;
            try
            {
                // The server's values hold for this session; the client's own file keeps its own.
                foreach (ConfigEntryBase entry in AdminOnlyEntries().Where(e => values.ContainsKey(e.Definition)))
                {
                    entry.OwnValue ??= entry.GetSerializedValue();
                    entry.SetSerializedValue(values[entry.Definition]);
                }
            }
            finally
            {
                _applying = false;
            }
            OnConfigurationSynchronized?.Invoke(null, new Utils.ConfigurationSynchronizationEventArgs(initial));
        }
    }
}
