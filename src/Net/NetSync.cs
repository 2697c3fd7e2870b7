using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Camps;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Net
{
    /// <summary>Server-authoritative replication. One RPC carries every world-data message:
    /// snapshot, single-key delta, admin change request, time skip, notice, village action, ping.
    /// Dedicated server and listen host are the same code path (the host is the server).</summary>
    internal static class NetSync
    {
        /// <summary>
        /// These byte values are the wire format. If one is changed, peers running a different
        /// build misread each other's messages unless Protocol changes too.
        /// </summary>
        private enum Op : byte { RequestSnapshot = 1, Snapshot = 2, Delta = 3, SetRequest = 4, Ping = 5, Pong = 6, SkipDaysRequest = 7, Notice = 8, Village = 9 }
        /// <summary>
        /// Every package starts with this byte, and ReadHeader drops any package whose first byte
        /// differs.
        /// </summary>
        private const byte Protocol = 1;

        private static CustomRPC _rpc;
        private static readonly RateLimiter Limiter = new RateLimiter();
        private static bool _snapshotRequested;
        private static float _snapshotRequestTime;

        /// <summary>True once this client has received a full snapshot this session.</summary>
        public static bool HasSnapshot { get; private set; }
        /// <summary>
        /// These counters only ever increase; ResetSession leaves them alone.
        /// </summary>
        public static int SnapshotsSent { get; private set; }
        public static int DeltasSent { get; private set; }
        public static int RequestsDropped { get { return Limiter.Dropped; } }

        public static void Init()
        {
            // One RPC name serves both directions. Both handlers also check GameApi.IsServer, so a
            // package that reaches the wrong side is ignored.
            _rpc = NetworkManager.Instance.AddRPC("ValheimDynasty_Core", ServerReceive, ClientReceive);
        }

        // ------------------------------------------------------------
        // client side
        // ------------------------------------------------------------

        /// <summary>Client: (re)asks for the world data snapshot shortly after joining. The first request can fly
        /// off before the server peer exists, so it is retried until an answer arrives.</summary>
        public static void Tick()
        {
            // The server, including a listen host, holds the data itself and never requests a
            // snapshot.
            if (!GameApi.InWorld || GameApi.IsServer || ZRoutedRpc.instance == null) return;
            if (Player.m_localPlayer == null) return; // not spawned yet
            float t = Time.realtimeSinceStartup;
            // An unanswered request is repeated every 10 s of real time until a snapshot arrives.
            // For example, a request at t=30 with no answer is sent again on the first tick after
            // t=40.
            bool retry = _snapshotRequested && !HasSnapshot && (t - _snapshotRequestTime) > 10f;
            if (!_snapshotRequested || retry)
            {
                _snapshotRequested = true;
                _snapshotRequestTime = t;
                SendToServer(Begin(Op.RequestSnapshot));
            }
        }

        public static void ResetSession()
        {
            _snapshotRequested = false;
            HasSnapshot = false;
            // A value of -1 means no pong has arrived this session.
            LastPingMs = -1f;
            // This empties every per-peer bucket and zeroes the drop count.
            Limiter.Clear();
        }

        /// <summary>Asks the server to (re)write one key on the active world. Admins only server-side.</summary>
        public static void RequestSet(string key, string value)
        {
            ZPackage pkg = Begin(Op.SetRequest);
            pkg.Write(key);
            // The flag lets the server tell null apart from an empty string. The string slot is
            // always written so the read order stays fixed.
            pkg.Write(value != null);
            pkg.Write(value ?? string.Empty);
            SendToServer(pkg);
        }

        /// <summary>Asks the server to advance world time; the game then snaps everyone's sleep-skip to it.</summary>
        public static void RequestSkipDays(int days)
        {
            ZPackage pkg = Begin(Op.SkipDaysRequest);
            // The server clamps this to 1..400 and ignores it from non-admins.
            pkg.Write(days);
            SendToServer(pkg);
        }

        /// <summary>Round-trip to the server.</summary>
        public static void Ping()
        {
            ZPackage pkg = Begin(Op.Ping);
            // The server echoes this value back unchanged, so the round trip is measured on this
            // client's clock alone.
            pkg.Write((double)Time.realtimeSinceStartup);
            SendToServer(pkg);
        }

        public static float LastPingMs { get; private set; } = -1f;

        // ------------------------------------------------------------
        // server side
        // ------------------------------------------------------------

        /// <summary>Server: fan a world-data change out to every peer (called by ModData).</summary>
        internal static void BroadcastDelta(string key, string value)
        {
            if (!GameApi.IsServer || ZRoutedRpc.instance == null) return;
            ZPackage pkg = Begin(Op.Delta);
            pkg.Write(key);
            pkg.Write(value != null);
            pkg.Write(value ?? string.Empty);
            // Target 0 reaches every peer.
            Send(0L, pkg); // broadcast to all clients
            DeltasSent++;
        }

        private static void SendSnapshot(long target)
        {
            var entries = ModData.SnapshotCopy(); // full world data contents
            ZPackage pkg = Begin(Op.Snapshot);
            // Field order must match HandleClient: world name, schema 1, count, then key/value
            // pairs.
            pkg.Write(ModData.LoadedWorld ?? string.Empty);
            pkg.Write(1);
            pkg.Write(entries.Count);
            foreach (var kv in entries)
            {
                pkg.Write(kv.Key);
                // A null value arrives as an empty string here, whereas a delta carries null
                // through its flag.
                pkg.Write(kv.Value ?? string.Empty);
            }
            Send(target, pkg);
            SnapshotsSent++;
        }

        /// <summary>Client: shows a message on screen, without the chat's "Living World: " prefix.</summary>
        private static void ShowOnScreen(string message)
        {
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(message)) return;
            // The prefix is removed only when the message starts with it.
            string text = message.StartsWith("Living World: ") ? message.Substring("Living World: ".Length) : message;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Server: tells one client something. On a listen host the target is the host
        /// itself and must be applied locally — ZRoutedRpc.InvokeRoutedRPC(peer == self) does
        /// not loop back to ourselves, so a raw send would be an RPC to nobody.</summary>
        private static void Notice(long target, string message)
        {
            if (target == GameApi.LocalSessionId)
            {
                // chat commands answer with ephemeral feedback; anything else gets chat + a banner
                if (QuestNet.HandleNotice(message)) return;
                GameApi.Print(message);
                ShowOnScreen(message);
                return;
            }
            ZPackage pkg = Begin(Op.Notice);
            pkg.Write(message);
            Send(target, pkg);
        }

        /// <summary>
        /// Layout is header, action byte, village id. Callers append their own fields after this,
        /// in the order the server handler reads them.
        /// </summary>
        internal static ZPackage BeginVillage(VillageNet.Action action, string villageId)
        {
            ZPackage pkg = Begin(Op.Village);
            pkg.Write((byte)action);
            pkg.Write(villageId ?? "");
            return pkg;
        }

        internal static void SendVillage(ZPackage pkg)
        {
            if (GameApi.IsServer)
            {
                // a listen host's village panel is also the server: run the handler locally
                // (ZRoutedRpc doesn't deliver a send-to-self to yourself)
                Safe.Run("NetSync.VillageLocal", () => HandleServer(GameApi.LocalSessionId, pkg));
                return;
            }
            SendToServer(pkg);
        }

        // ------------------------------------------------------------
        // transport
        // ------------------------------------------------------------

        private static ZPackage Begin(Op op)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol); // byte; readers reject anything mismatched instead of misreading
            pkg.Write((byte)op);
            return pkg;
        }

        /// <summary>Client → server. On a listen host the "server" is this same process and the
        /// LOCAL session id — routing to a made-up id would be unroutable and silently dropped.</summary>
        private static void SendToServer(ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            long target = GameApi.ServerPeerId;
            // Zero means no server peer is known. Only the snapshot request is retried (by Tick);
            // any other request is logged and dropped.
            if (target == 0L)
            {
                DynastyPlugin.Log.LogWarning("Living World: no server connection yet; request not sent.");
                return;
            }
            Send(target, pkg);
        }

        private static void Send(long target, ZPackage pkg)
        {
            Safe.Run("NetSync.Send", () =>
            {
                // Sends made before Init are skipped because _rpc is still null.
                if (_rpc != null) _rpc.SendPackage(target, pkg);
            });
        }

        private static IEnumerator ServerReceive(long sender, ZPackage pkg)
        {
            Safe.Run("NetSync.ServerReceive", () => HandleServer(sender, pkg));
            // The coroutine shape is what the RPC registration expects. All work happens
            // synchronously before the yield.
            yield break;
        }

        private static IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            Safe.Run("NetSync.ClientReceive", () => HandleClient(pkg));
            yield break;
        }

        private static bool ReadHeader(ZPackage pkg, out Op op)
        {
            op = 0;
            pkg.SetPos(0); // SendPackage leaves the write cursor at the end; reads need it rewound
            byte proto = pkg.ReadByte();
            if (proto != Protocol)
            {
                DynastyPlugin.Log.LogWarning(string.Format("Ignoring Dynasty message with protocol {0} (expected {1}).", proto, Protocol));
                return false;
            }
            // The op byte is not range-checked. Values with no case in the switch fall through and
            // are ignored.
            op = (Op)pkg.ReadByte();
            return true;
        }

        private static void HandleServer(long sender, ZPackage pkg)
        {
            Op op;
            if (!GameApi.IsServer || !ReadHeader(pkg, out op)) return;
            // Ops that only the server sends are discarded before the limiter runs, so they cost
            // no token and are not counted as drops.
            if (op == Op.Snapshot || op == Op.Delta || op == Op.Pong || op == Op.Notice) return;
            // Every other op, pings and snapshot requests included, spends one token from the
            // sender's bucket.
            if (!Limiter.Allow(sender, ModConfig.MaxRequestsPerSecond.Value)) return;

            switch (op)
            {
                case Op.RequestSnapshot:
                    if (!ModData.IsLoaded) return; // nothing to send until the world has loaded here
                    SendSnapshot(sender);
                    break;

                case Op.SetRequest:
                {
                    // All three fields are read before any check so the read order matches
                    // RequestSet.
                    string key = pkg.ReadString();
                    bool has = pkg.ReadBool();
                    string value = pkg.ReadString();
                    if (!GameApi.SenderIsAdmin(sender))
                    {
                        Notice(sender, "Living World: only admins can change world data.");
                        break;
                    }
                    // The length is counted in characters. An invalid key or an oversized value
                    // refuses the whole request.
                    if (!ModData.ValidKey(key) || value.Length > 65536)
                    {
                        Notice(sender, "Living World: rejected invalid key or value.");
                        break;
                    }
                    // When the flag is false, null is passed on rather than the empty string that
                    // was on the wire.
                    ModData.ServerApply(key, has ? value : null);
                    DynastyPlugin.Log.LogInfo(GameApi.PeerName(sender) + " set world data '" + key + "'.");
                    break;
                }

                case Op.Ping:
                {
                    double t = pkg.ReadDouble();
                    ZPackage reply = Begin(Op.Pong);
                    reply.Write(t);
                    reply.Write(GameApi.NetTime);
                    Send(sender, reply);
                    break;
                }

                case Op.Village:
                {
                    VillageNet.Action action = (VillageNet.Action)pkg.ReadByte();
                    string villageId = pkg.ReadString();
                    // The callback captures sender, so replies reach the requester. That includes
                    // the host itself on the local path.
                    VillageNet.ServerHandle(sender, action, villageId, pkg, delegate(string msg) { Notice(sender, msg); });
                    break;
                }

                case Op.SkipDaysRequest:
                {
                    int days = pkg.ReadInt();
                    if (!GameApi.SenderIsAdmin(sender))
                    {
                        Notice(sender, "Living World: only admins can skip time.");
                        break;
                    }
                    ServerSkipDays(sender, days);
                    break;
                }
            }
        }

        /// <summary>Server: advances world time; the game snaps every client's sleep-skip to it.</summary>
        internal static void ServerSkipDays(long requester, int days)
        {
            // Zero or negative becomes 1, and 1000 becomes 400. For example, if a day lasted 1800
            // s, days=3 would add 5400 s to the current time.
            days = Mathf.Clamp(days, 1, 400);
            double seconds = GameApi.NetTime + days * GameApi.DayLengthSeconds;
            // On failure the requester gets a notice but nothing is logged.
            if (GameApi.TrySetNetTime(seconds))
            {
                DynastyPlugin.Log.LogInfo(string.Format("{0} skipped {1} day(s).", GameApi.PeerName(requester), days));
                Notice(requester, string.Format("Living World: skipped {0} day(s).", days));
            }
            else
            {
                Notice(requester, "Living World: this Valheim version doesn't allow setting world time.");
            }
        }

        private static void HandleClient(ZPackage pkg)
        {
            Op op;
            // A listen host returns here; its own feedback comes through the local paths in Notice
            // and SendVillage.
            if (GameApi.IsServer || !ReadHeader(pkg, out op)) return;

            switch (op)
            {
                case Op.Snapshot:
                {
                    string world = pkg.ReadString();
                    int schema = pkg.ReadInt();
                    int count = pkg.ReadInt();
                    // An out-of-range count discards the whole snapshot. HasSnapshot stays false,
                    // so Tick asks again 10 s later.
                    if (count < 0 || count > 1000000) return;
                    var entries = new Dictionary<string, string>(count);
                    for (int i = 0; i < count; i++)
                    {
                        string k = pkg.ReadString();
                        // With duplicate keys, the last value wins.
                        entries[k] = pkg.ReadString();
                    }
                    ModData.ClientApplySnapshot(entries, world);
                    // This is set only after the entries have been applied.
                    HasSnapshot = true;
                    DynastyPlugin.Log.LogInfo(string.Format("Received Dynasty world data from server ({0} entries, schema {1}).", count, schema));
                    break;
                }

                case Op.Delta:
                {
                    string key = pkg.ReadString();
                    bool has = pkg.ReadBool();
                    string value = pkg.ReadString();
                    // Deltas are applied whether or not a snapshot has arrived yet.
                    ModData.ClientApplyDelta(key, has ? value : null);
                    break;
                }

                case Op.Pong:
                {
                    double sent = pkg.ReadDouble();
                    pkg.ReadDouble(); // server NetTime (unused)
                    // For example, sent=100.000 and now=100.085 gives 85 ms.
                    LastPingMs = (float)((Time.realtimeSinceStartup - sent) * 1000.0);
                    GameApi.Print(string.Format("Living World: server round trip {0:0} ms.", LastPingMs));
                    break;
                }

                case Op.Notice:
                {
                    string message = pkg.ReadString();
                    // chat-command answers become ephemeral feedback; anything else is chat + a banner
                    if (!QuestNet.HandleNotice(message)) { GameApi.Print(message); ShowOnScreen(message); }
                    break;
                }
            }
        }
    }

    /// <summary>Per-peer token-bucket request limiter.</summary>
    internal sealed class RateLimiter
    {
        /// <summary>
        /// There is one bucket per sender id, holding up to perSecond tokens.
        /// </summary>
        private sealed class Bucket { public float Tokens; public float LastTime; }
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();
        private int _dropped;
        public int Dropped { get { return _dropped; } }

        public bool Allow(long sender, int perSecond)
        {
            float now = Time.realtimeSinceStartup;
            Bucket b;
            if (!_buckets.TryGetValue(sender, out b))
            {
                // A new sender starts full, so it can burst perSecond requests at once.
                b = new Bucket { Tokens = perSecond, LastTime = now };
                _buckets[sender] = b;
            }
            // The bucket refills at perSecond tokens per second, capped at perSecond. For example,
            // with perSecond=5, 0.2 tokens and 0.3 s elapsed gives 1.7 tokens; the request passes
            // and leaves 0.7.
            b.Tokens = Mathf.Min(perSecond, b.Tokens + (now - b.LastTime) * perSecond);
            b.LastTime = now;
            // If perSecond is 0 or less, the cap keeps tokens at or below zero, so every request
            // is denied.
            if (b.Tokens < 1f) { _dropped++; return false; }
            b.Tokens -= 1f;
            return true;
        }

        public void Clear()
        {
            _buckets.Clear();
            _dropped = 0;
        }
    }
}
