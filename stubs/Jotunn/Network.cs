// Stand-in for Jotunn's RPCs and config sync: the host is server and client in one process, so packages reach the handlers here and now.
using System;
using System.Collections;
using System.Linq;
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

        // A package for the server runs the server handler as sent by the local peer; one for everybody
        // or a client runs the client handler as sent by the server.
        public void SendPackage(long target, ZPackage package)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (target == server)
            {
                Deliver(_onServerReceive, ZDOMan.GetSessionID(), package);
            }
            else
            {
                Deliver(_onClientReceive, server, package);
            }
        }

        private static void Deliver(CoroutineHandler handler, long sender, ZPackage package)
        {
            if (handler == null)
            {
                return;
            }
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
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            return new CustomRPC(name, serverReceive, clientReceive);
        }
    }

    public class SynchronizationManager
    {
        static SynchronizationManager()
        {
            ConfigFile.AnySettingChanged += OnSettingChanged;
        }

        public static event EventHandler<Utils.ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // An admin-only value changed in a running world is what the server sends to its clients.
        private static void OnSettingChanged(ConfigEntryBase entry)
        {
            if (ZNet.instance == null || !entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
            {
                return;
            }
            OnConfigurationSynchronized?.Invoke(null, new Utils.ConfigurationSynchronizationEventArgs(false));
        }
    }
}
