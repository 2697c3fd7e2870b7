using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDynasty.Core
{
    /// <summary>
    /// A single place that knows how to read and drive Valheim's own world-time and networking,
    /// resolved through reflection so the mod keeps compiling and loading if a member is renamed in a future game update.
    /// If something is not found, the caller gets a neutral fallback value.
    /// </summary>
    internal static class GameApi
    {
        /// <summary>
        /// Each lookup runs once, when the class is first used. A null result disables that path,
        /// and the member using it falls back.
        /// </summary>
        private static readonly MethodInfo GetWorldNameMethod = AccessTools.Method(typeof(ZNet), "GetWorldName");
        private static readonly FieldInfo WorldField = AccessTools.Field(typeof(ZNet), "m_world");
        private static readonly MethodInfo SetNetTimeMethod = AccessTools.Method(typeof(ZNet), "SetNetTime", new[] { typeof(double) });
        private static readonly MethodInfo IsAdminMethod = AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) });
        private static readonly MethodInfo GetSessionIdMethod = AccessTools.Method(typeof(ZDOMan), "GetSessionID");
        private static readonly FieldInfo IsModdedField = AccessTools.Field(typeof(Game), "isModded");

        private static readonly MethodInfo RpcServerPeerIdMethod = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        private static readonly MethodInfo ZNetServerPeerMethod = AccessTools.Method(typeof(ZNet), "GetServerPeer");

        public static bool InWorld => ZNet.instance != null;

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public static bool IsDedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

        public static NetRole Role
        {
            get
            {
                if (ZNet.instance == null)
                {
                    return NetRole.None;
                }
                // Any non-server is a client. Only a server is then split into dedicated or
                // solo/host.
                if (!ZNet.instance.IsServer())
                {
                    return NetRole.Client;
                }
                return ZNet.instance.IsDedicated() ? NetRole.DedicatedServer : NetRole.SoloOrHost;
            }
        }

        public static string WorldName
        {
            get
            {
                ZNet znet = ZNet.instance;
                if (znet == null)
                {
                    return null;
                }

                // GetWorldName is tried first. A null, empty or throwing result falls through to
                // the world object's m_name.
                if (GetWorldNameMethod != null)
                {
                    string name = Safe.Get<string>("GameApi.GetWorldName", () => GetWorldNameMethod.Invoke(znet, null) as string);
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }

                if (WorldField != null)
                {
                    // Works whether m_world is static or per instance.
                    object world = WorldField.IsStatic ? WorldField.GetValue(null) : WorldField.GetValue(znet);
                    if (world != null)
                    {
                        // Looked up on the runtime type on every call, since the world's type is
                        // only known here.
                        FieldInfo name = AccessTools.Field(world.GetType(), "m_name");
                        string value = name?.GetValue(world) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>The shared network clock Valheim's day/night cycle runs on. 0 until <see cref="InWorld"/>.</summary>
        public static double NetTime => ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds();

        /// <summary>World-time length of one whole day in seconds (EnvMan.m_dayLengthSec); a fallback until env data is ready.</summary>
        public static double DayLengthSeconds
        {
            get
            {
                EnvMan env = EnvMan.instance;
                // Zero or negative means environment data isn't ready. The 1800 s fallback matches
                // GameCalendar.Compute, so both agree on day length.
                return env == null || env.m_dayLengthSec <= 0L ? 1800d : env.m_dayLengthSec;
            }
        }

        /// <summary>Sets the shared network clock. Server only.</summary>
        public static bool TrySetNetTime(double seconds)
        {
            // On a client this returns false without touching the clock.
            if (!IsServer || SetNetTimeMethod == null)
            {
                return false;
            }
            return Safe.Get<bool>("GameApi.SetNetTime", () =>
            {
                // Returns true once the call has run. A throw is handled inside Safe.Get.
                SetNetTimeMethod.Invoke(ZNet.instance, new object[] { seconds });
                return true;
            });
        }

        /// <summary>The peer ID of the server as seen from this connection (0 if it can't be told apart).</summary>
        public static long ServerPeerId
        {
            get
            {
                if (ZRoutedRpc.instance != null && RpcServerPeerIdMethod != null)
                {
                    // The routed-RPC ID is preferred. Zero means unknown, and the ZNet server
                    // peer's UID is tried next.
                    long id = Safe.Get<long>("GameApi.ServerPeerId", () => (long)RpcServerPeerIdMethod.Invoke(ZRoutedRpc.instance, null));
                    if (id != 0L)
                    {
                        return id;
                    }
                }
                if (ZNet.instance != null && ZNetServerPeerMethod != null)
                {
                    ZNetPeer peer = Safe.Get<ZNetPeer>("GameApi.GetServerPeer", () => ZNetServerPeerMethod.Invoke(ZNet.instance, null) as ZNetPeer);
                    if (peer != null)
                    {
                        return peer.m_uid;
                    }
                }
                return 0L;
            }
        }

        /// <summary>This game instance's session ID (ZDOMan's static counter); 0 if it can't be read.</summary>
        public static long LocalSessionId
        {
            get
            {
                // Used only when the method is static, since it is invoked with no instance.
                if (GetSessionIdMethod != null && GetSessionIdMethod.IsStatic)
                {
                    return Safe.Get<long>("GameApi.GetSessionID", () => (long)GetSessionIdMethod.Invoke(null, null));
                }
                return 0L;
            }
        }

        /// <summary>
        /// Is the player behind <paramref name="sender"/> an admin of this world's host? (Local peer on solo/host,
        /// otherwise the host's server-admin list.) Only meaningful on the authoritative game.
        /// </summary>
        public static bool SenderIsAdmin(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                return false;
            }
            // On a non-dedicated server the local player is the host, recognised by its own
            // session ID. A dedicated server always checks the admin list.
            if (!znet.IsDedicated() && sender == LocalSessionId)
            {
                return true; // solo / listen host owns the game
            }
            return Safe.Get<bool>("GameApi.SenderIsAdmin", () =>
            {
                ZNetPeer peer = znet.GetPeer(sender);
                // An unknown peer, a missing socket or a missing IsAdmin lookup all count as not
                // admin.
                if (peer == null || peer.m_socket == null || IsAdminMethod == null)
                {
                    return false;
                }
                // The admin list is matched against the socket's host-name string.
                string host = peer.m_socket.GetHostName();
                return (bool)IsAdminMethod.Invoke(znet, new object[] { host });
            });
        }

        /// <summary>Player name for a peer UID, for log lines; falls back to the UID itself.</summary>
        public static string PeerName(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null)
            {
                return sender.ToString();
            }
            return Safe.Get<string>("GameApi.PeerName", () =>
            {
                ZNetPeer peer = znet.GetPeer(sender);
                // Falls back to the numeric UID when the peer is gone or has no name yet.
                return peer == null || string.IsNullOrEmpty(peer.m_playerName) ? sender.ToString() : peer.m_playerName;
            }, sender.ToString());
        }

        /// <summary>
        /// Sets the game's "this install is modded" flag so the game shows its own in-game modded notice.
        /// Server and clients both run Game.Awake, so the notice shows for everyone.
        /// </summary>
        public static void FlagGameAsModded()
        {
            if (IsModdedField == null)
            {
                DynastyPlugin.Log.LogWarning("Could not find Game.isModded; the in-game modded notice may not show.");
                return;
            }
            // isModded is static, so the target passed to SetValue is null. This only ever sets it
            // to true.
            Safe.Run("GameApi.FlagGameAsModded", () => IsModdedField.SetValue(null, true));
        }

        /// <summary>Writes to the in-game console and the BepInEx log at once, since the console is where people look.</summary>
        public static void Print(string message)
        {
            DynastyPlugin.Log.LogInfo(message);
            // The log write comes first, so the message is kept even when no console exists; ?.
            // then skips the print.
            Safe.Run("GameApi.Print", () => Console.instance?.Print(message));
        }
    }
}
