using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Runic's own thin layer over ZRpc. It is registered on each connection from
    /// <c>ZNet.OnNewConnection</c>, and ZRoutedRpc is not used.
    ///
    /// There are three directions:
    ///   ToServer   a client asks the server to act. The server resolves the sender from
    ///              the peer, never from anything in the package.
    ///   ToClient   the server pushes a result to one player.
    ///   Broadcast  one player announces to the whole world. The server relays it.
    ///
    /// The relay is done here, not at every call site. When the server receives a
    /// Broadcast from a connection, it forwards the message to every other ready peer.
    /// It skips the peer the message came from. Unless the server is dedicated, it also
    /// runs the host's own handler.
    ///
    /// On the server, the sender is a <see cref="RunicSender"/> built from the
    /// connection: platform identity, admin flag, and the character ZDO. A server
    /// handler can run on a dedicated server, which has no local player.
    ///
    /// A message that no plugin has registered is not delivered. A send with no name or
    /// no package fails softly and returns false.
    /// </summary>
    [HarmonyPatch]
    public static class RunicRpc
    {
        /// <summary>
        /// The cap is checked on the bytes from GetArray, both when a broadcast is sent and again
        /// when it is relayed.
        /// </summary>
        public const int MaxBroadcastBytes = 4096;
        private const float BroadcastPerSecond = 20f;
        private const float BroadcastBurst = 40f;

        private enum Kind { ToServer, ToClient, Broadcast }

        private sealed class Entry
        {
            public string Name;
            public Kind Kind;
            public Action<RunicSender, ZPackage> ServerHandler;   // ToServer
            public Action<ZPackage> ClientHandler;                // ToClient and Broadcast
            public Func<RunicSender, ZPackage, bool> RelayFilter; // Broadcast, server side
        }

        private sealed class Budget
        {
            public float Tokens = BroadcastBurst;
            public float Last = Time.realtimeSinceStartup;
        }

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly Queue<Action> LocalQueue = new Queue<Action>();
        private static readonly Dictionary<long, Budget> Budgets = new Dictionary<long, Budget>();
        /// <summary>
        /// It starts far in the past so the first warning is always logged. There is a single timer
        /// for every kind of warning, so one warning can silence a different one for a minute.
        /// </summary>
        private static float _lastWarn = -999f;

        // --- registration -------------------------------------------------------------

        public static void RegisterToServer(string name, Action<RunicSender, ZPackage> handler)
        {
            if (string.IsNullOrEmpty(name) || handler == null) return;
            Add(new Entry { Name = name, Kind = Kind.ToServer, ServerHandler = handler });
        }

        public static void RegisterToClient(string name, Action<ZPackage> handler)
        {
            if (string.IsNullOrEmpty(name) || handler == null) return;
            Add(new Entry { Name = name, Kind = Kind.ToClient, ClientHandler = handler });
        }

        // If relayFilter is given, the server checks it before it forwards a received
        // broadcast. A filter that throws drops the message instead of relaying it.
        public static void RegisterBroadcast(string name, Action<ZPackage> handler, Func<RunicSender, ZPackage, bool> relayFilter = null)
        {
            if (string.IsNullOrEmpty(name) || handler == null) return;
            Add(new Entry { Name = name, Kind = Kind.Broadcast, ClientHandler = handler, RelayFilter = relayFilter });
        }

        private static void Add(Entry e)
        {
            // A second registration under the same name replaces the first. Every delivery path
            // looks the entry up by name when a message arrives, so the newest kind and handler
            // apply even on connections attached earlier.
            Entries[e.Name] = e;

            // A mod is expected to register at Awake, long before the world is up. A late
            // registration must still reach the connections that already exist.
            ZNet net = ZNet.instance;
            if (net == null) return;
            bool server = net.IsServer();
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // A failure on one connection is logged, and the remaining connections still get
                // the entry.
                try { Attach(peer, e, server); }
                catch (Exception ex) { Plugin.Log.LogWarning("Runic: late registration of " + e.Name + " on a connection failed: " + ex.Message); }
            }
        }

        // A postfix, so it runs once the connection object is fully built.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void ZNet_OnNewConnection_Postfix(ZNet __instance, ZNetPeer peer)
        {
            // A peer without a ZRpc cannot take registrations, so none are attempted.
            if (peer?.m_rpc == null || __instance == null) return;
            bool server = __instance.IsServer();

            foreach (Entry e in Entries.Values)
            {
                try { Attach(peer, e, server); }
                catch (Exception ex) { Plugin.Log.LogError($"Runic: Feature Lost - message {e.Name} on a new connection. Reason: {ex}"); }
            }
        }

        private static void Attach(ZNetPeer peer, Entry e, bool server)
        {
            if (peer?.m_rpc == null) return;
            string n = e.Name;

            // Each lambda captures its own peer, so the sender is always resolved from the
            // connection the message arrived on. A server only listens for ToServer and Broadcast,
            // and a client only for ToClient and Broadcast. A name is never bound on a side that
            // has no handler for it.
            if (server)
            {
                // A ToServer message from the host's own client side never reaches ZRpc.
                // It is dispatched locally instead.
                if (e.Kind == Kind.ToServer)
                    peer.m_rpc.Register<ZPackage>(n, (rpc, pkg) => OnFromClient(n, peer, pkg));
                else if (e.Kind == Kind.Broadcast)
                    peer.m_rpc.Register<ZPackage>(n, (rpc, pkg) => OnRelay(n, peer, pkg));
            }
            else if (e.Kind == Kind.ToClient || e.Kind == Kind.Broadcast)
            {
                peer.m_rpc.Register<ZPackage>(n, (rpc, pkg) => OnFromServer(n, pkg));
            }
        }

        // --- one code path for a local player and a remote one -------------------------

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void ZNet_Awake_Postfix()
        {
            // A message still queued from the last session must not land on the next one.
            LocalQueue.Clear();
            // The rate budgets belong to one world, so a new session starts every uid at a full
            // burst.
            Budgets.Clear();
        }

        /// <summary>
        /// True when <see cref="SendToServer"/> has somewhere to send to. A caller can use
        /// it to explain why nothing happened.
        /// </summary>
        public static bool CanReachServer
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;   // main menu: there is no world to reach
                // The host and the server are the same program, so a host can always send
                // to itself.
                if (net.IsServer()) return true;
                return net.GetServerPeer()?.m_rpc != null;
            }
        }

        /// <summary>
        /// Sends a request to the world server. If this machine is the server, it has no
        /// peer to send to. The message is then queued and run on the server handler on a
        /// later frame, so the server side cannot reach back into a call that is still
        /// running.
        ///
        /// Returns false when there is no server to talk to, when the server has no peer
        /// connection yet, or when the name is not registered as ToServer on the server.
        /// </summary>
        public static bool SendToServer(string name, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || pkg == null || name == null) return false;

            if (net.IsServer())
            {
                // On the host, only a name registered locally as ToServer is accepted, because
                // there is no remote side to reject it.
                if (!Entries.TryGetValue(name, out Entry same) || same.Kind != Kind.ToServer) return false;
                // The handler gets a copy of the bytes, not the caller's package, because
                // a package is drained as it is read.
                byte[] bytes = pkg.GetArray();
                LocalQueue.Enqueue(() => DispatchLocalServer(name, new ZPackage(bytes)));
                return true;
            }

            ZNetPeer server = net.GetServerPeer();
            if (server?.m_rpc == null) return false;
            server.m_rpc.Invoke(name, pkg);
            return true;
        }

        /// <summary>
        /// Sends from the server to one player. If the target is the server's own uid, the
        /// message is queued and dispatched locally on a later frame.
        /// </summary>
        public static bool SendToClient(long peerUid, string name, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || pkg == null || name == null) return false;

            // On a host the local player has no peer of its own, so its uid is matched here before
            // any peer lookup.
            if (peerUid == ZNet.GetUID())
            {
                // Both ToClient and Broadcast entries have a client handler, so either kind can be
                // delivered locally.
                if (!Entries.TryGetValue(name, out Entry same) || same.Kind == Kind.ToServer) return false;
                byte[] bytes = pkg.GetArray();
                LocalQueue.Enqueue(() => DispatchLocalClient(name, new ZPackage(bytes)));
                return true;
            }

            ZNetPeer peer = net.GetPeer(peerUid);
            if (peer?.m_rpc == null) return false;
            peer.m_rpc.Invoke(name, pkg);
            return true;
        }

        /// <summary>
        /// Sends from one player to the whole world. The server relays the message to its
        /// peers, and a client sends it to the server. The announcing machine is also told
        /// here, on a later frame, unless it is a dedicated server with no local player.
        /// </summary>
        public static bool Broadcast(string name, ZPackage pkg)
        {
            if (name == null || pkg == null) return false;
            if (!Entries.TryGetValue(name, out Entry e) || e.Kind != Kind.Broadcast) return false;

            byte[] bytes = pkg.GetArray();
            if (bytes.Length > MaxBroadcastBytes)
            {
                Warn($"broadcast {name} is {bytes.Length} bytes, over the {MaxBroadcastBytes}-byte cap; not sent");
                return false;
            }

            ZNet net = ZNet.instance;
            if (net != null)
            {
                // The server passes no exception, so every ready peer receives it. A client sends
                // only to the server, which relays it onward. Client sends are not rate-limited
                // here, because the server applies the budget when it relays.
                if (net.IsServer()) RelayToPeers(name, bytes, null);
                else net.GetServerPeer()?.m_rpc?.Invoke(name, new ZPackage(bytes));

                // On a dedicated server it returns before the local queue. Everywhere else,
                // including the main menu where there is no ZNet, the announcing machine's handler
                // runs on a later pump.
                if (IsDedicated(net)) return true;   // no connection is the local player
            }

            LocalQueue.Enqueue(() => DispatchLocalClient(name, new ZPackage(bytes)));
            return true;
        }

        // --- server side --------------------------------------------------------------

        // Runs the queued local messages. A message queued during this run waits for the
        // next call.
        internal static void PumpLocal()
        {
            // The count is taken before the loop, so an action that queues another message cannot
            // keep this loop running.
            int n = LocalQueue.Count;
            while (n-- > 0 && LocalQueue.Count > 0)
            {
                Action a = LocalQueue.Dequeue();
                try { a(); }
                catch (Exception ex) { Plugin.Log.LogError("Runic: a local authority message failed: " + ex); }
            }
        }

        internal static void ClearLocal() => LocalQueue.Clear();

        private static void OnFromClient(string name, ZNetPeer peer, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || peer == null) return;
                if (!peer.IsReady()) return;                                 // no character yet, so no identity
                if (!Entries.TryGetValue(name, out Entry e) || e.Kind != Kind.ToServer) return;

                RunicSender sender = ResolvePeer(peer);
                if (sender == null) return;

                try { e.ServerHandler(sender, pkg); }
                catch (Exception ex) { Plugin.Log.LogError($"Runic: server handler {name} failed for {sender}: {ex}"); }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Runic: handling {name} failed: {ex}"); }
        }

        // --- client side --------------------------------------------------------------

        private static void OnFromServer(string name, ZPackage pkg)
        {
            try
            {
                // Only a pure client runs the handler here. A host receives its ToClient and
                // Broadcast messages through the local queue or the relay.
                if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null) return;
                if (!Entries.TryGetValue(name, out Entry e) || e.ClientHandler == null || e.Kind == Kind.ToServer) return;
                e.ClientHandler(pkg);
            }
            catch (Exception ex) { Plugin.Log.LogError($"Runic: handling {name} failed: {ex}"); }
        }

        // --- the server relay ---------------------------------------------------------

        private static void OnRelay(string name, ZNetPeer origin, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null || origin == null) return;
                // Relay only from a peer that is ready. A connection that has not finished
                // joining cannot use the server as an open pipe to everyone else.
                if (!origin.IsReady()) return;
                if (!Entries.TryGetValue(name, out Entry e) || e.Kind != Kind.Broadcast) return;

                byte[] bytes = pkg.GetArray();
                if (bytes.Length > MaxBroadcastBytes)
                {
                    Warn($"{origin.m_playerName} sent a {bytes.Length}-byte {name}; dropped (cap {MaxBroadcastBytes})");
                    return;
                }
                // The size check comes first, so an oversized message costs no tokens. The rate
                // check comes before the filter, so a flood never reaches ResolvePeer or the
                // filter.
                if (!Spend(origin.m_uid))
                {
                    Warn($"{origin.m_playerName} sent broadcasts faster than {BroadcastPerSecond:0}/s; extra ones dropped");
                    return;
                }
                if (e.RelayFilter != null)
                {
                    RunicSender sender = ResolvePeer(origin);
                    bool allowed;
                    // The filter reads its own package built from the bytes, so it cannot drain
                    // what is relayed. A peer that resolves to null is treated as refused.
                    try { allowed = sender != null && e.RelayFilter(sender, new ZPackage(bytes)); }
                    catch (Exception) { allowed = false; }
                    if (!allowed) return;
                }

                RelayToPeers(name, bytes, origin);

                // A hosting client is not one of its own peers, so its handler runs here.
                // The originator gets nothing back.
                if (!IsDedicated(net))
                {
                    try { e.ClientHandler(new ZPackage(bytes)); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Runic: broadcast " + name + " failed on the host: " + ex.Message); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Runic: relaying {name} failed: {ex}"); }
        }

        private static void RelayToPeers(string name, byte[] bytes, ZNetPeer except)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            ZPackage shared = null;
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // The origin is skipped, and so is any peer that is not ready or has no character
                // yet. Such a peer misses this broadcast for good, since nothing is kept for
                // later.
                if (peer == null || peer == except || peer.m_rpc == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                // One package is sent to every peer. It is built only once some peer is
                // going to receive it.
                if (shared == null) shared = new ZPackage(bytes);
                try { peer.m_rpc.Invoke(name, shared); }
                catch (Exception ex) { Plugin.Log.LogWarning("Runic: relaying " + name + " to " + peer.m_playerName + " failed: " + ex.Message); }
            }
        }

        // --- local dispatch -----------------------------------------------------------

        private static void DispatchLocalServer(string name, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            // The world may have gone down between the send and this frame.
            if (net == null || !net.IsServer()) return;
            if (!Entries.TryGetValue(name, out Entry e) || e.Kind != Kind.ToServer) return;

            // A local ToServer request always runs as admin, because ResolveLocal sets IsAdmin for
            // whoever is at this machine.
            RunicSender sender = ResolveLocal();
            try { e.ServerHandler(sender, pkg); }
            catch (Exception ex) { Plugin.Log.LogError($"Runic: server handler {name} failed for {sender}: {ex}"); }
        }

        private static void DispatchLocalClient(string name, ZPackage pkg)
        {
            // A ToServer entry has no client handler, so it is refused here as well.
            if (!Entries.TryGetValue(name, out Entry e) || e.ClientHandler == null || e.Kind == Kind.ToServer) return;
            // A ToClient always comes from a server. If there is no world any more, it has
            // nowhere to go. A Broadcast still runs.
            if (e.Kind == Kind.ToClient && ZNet.instance == null) return;
            e.ClientHandler(pkg);
        }

        // --- abuse guard --------------------------------------------------------------

        private static bool Spend(long uid)
        {
            float now = Time.realtimeSinceStartup;
            if (!Budgets.TryGetValue(uid, out Budget b))
            {
                // Clearing drops every peer's state, so every peer gets a fresh burst of 40 on its
                // next broadcast.
                if (Budgets.Count > 512) Budgets.Clear();   // bounded; peers churn
                b = new Budget { Last = now };
                Budgets[uid] = b;
            }
            // Token bucket refilled at 20 per second and capped at 40. A peer left with 10 tokens
            // that sends again 0.5 s later has 10 + 0.5 × 20 = 20 tokens, and this send leaves 19.
            // A new uid starts at 40 with Last set to now, so it can send 40 at once and then
            // about 20 a second.
            b.Tokens = Mathf.Min(BroadcastBurst, b.Tokens + (now - b.Last) * BroadcastPerSecond);
            b.Last = now;
            if (b.Tokens < 1f) return false;
            b.Tokens -= 1f;
            return true;
        }

        private static bool IsDedicated(ZNet net)
        {
            // If IsDedicated throws, the machine is treated as a host, so local handlers still
            // run.
            try { return net != null && net.IsDedicated(); }
            catch (Exception) { return false; }
        }

        // --- identity -----------------------------------------------------------------

        /// <summary>
        /// Whoever is at this machine right now, treated as an admin. The character fields
        /// are filled only when there is a local player.
        /// </summary>
        public static RunicSender ResolveLocal()
        {
            Player lp = Player.m_localPlayer;
            RunicSender s = new RunicSender
            {
                Uid      = ZNet.GetUID(),
                IsLocal  = true,
                IsAdmin  = true,
                PlatformId = LocalPlatformId(),
            };
            // The local host name is the platform id, which keeps HostName non-empty like a remote
            // sender's.
            s.HostName = s.PlatformId;

            if (lp != null)
            {
                s.PlayerId   = lp.GetPlayerID();
                s.Name       = lp.GetPlayerName();
                s.Character  = lp.m_nview != null ? lp.m_nview.GetZDO() : null;
                if (s.Character != null) s.CharacterId = s.Character.m_uid;
            }
            return s;
        }

        /// <summary>
        /// The sender behind one received message, on the server. The name, character and
        /// admin flag are read again from the connection for every message, and never
        /// taken from the package.
        /// </summary>
        public static RunicSender ResolvePeer(ZNetPeer peer)
        {
            if (peer == null) return null;
            RunicSender s = new RunicSender
            {
                Uid = peer.m_uid,
                Peer = peer,
                Name = peer.m_playerName,
                CharacterId = peer.m_characterID,
            };
            try { s.HostName = peer.m_socket != null ? peer.m_socket.GetHostName() : null; }
            catch (Exception) { s.HostName = null; }
            // This is null when the socket gives no host name.
            s.PlatformId = NormalisePlatformId(s.HostName);

            // An empty host name is never admin.
            try { s.IsAdmin = !string.IsNullOrEmpty(s.HostName) && ZNet.instance != null && ZNet.instance.IsAdmin(s.HostName); }
            catch (Exception) { s.IsAdmin = false; }

            if (!peer.m_characterID.IsNone() && ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.IsValid())
                {
                    s.Character = zdo;
                    // This is 0 when the character ZDO has no player id.
                    s.PlayerId  = zdo.GetLong(ZDOVars.s_playerID, 0L);
                    string nick = zdo.GetString(ZDOVars.s_playerName, "");
                    if (!string.IsNullOrEmpty(nick)) s.Name = nick;  // the name the game shows above the head
                }
            }
            return s;
        }

        /// <summary>
        /// The sender for a uid. It works on the server only, and is null elsewhere or when
        /// no peer has that uid.
        /// </summary>
        public static RunicSender ResolveUid(long uid)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return null;
            // The host's own uid has no peer, so it is resolved as the local sender.
            if (uid == ZNet.GetUID()) return ResolveLocal();
            return ResolvePeer(net.GetPeer(uid));
        }

        // A host name that does not parse as a platform id is taken to be a Steam id. If
        // the id shows as empty, the host name itself is kept.
        internal static string NormalisePlatformId(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            if (!PlatformUserID.TryParse(host, out PlatformUserID id)) id = new PlatformUserID("Steam", host);
            string shown = id.ToString();
            return string.IsNullOrEmpty(shown) ? host : shown;
        }

        private static string LocalPlatformId()
        {
            try
            {
                IDistributionPlatform platform = PlatformManager.DistributionPlatform;
                if (platform?.LocalUser != null)
                {
                    string shown = platform.LocalUser.PlatformUserID.ToString();
                    if (!string.IsNullOrEmpty(shown)) return shown;
                }
            }
            catch (Exception) { /* no platform service at all */ }
            // "local" is used when there is no platform user or no readable id.
            return "local";
        }

        private static void Warn(string why)
        {
            float now = Time.realtimeSinceStartup;
            // 60 s is measured on realtimeSinceStartup, so pausing or time scaling does not
            // stretch it.
            if (now - _lastWarn < 60f) return;   // at most one warning a minute
            _lastWarn = now;
            Plugin.Log.LogWarning("Runic: " + why + ".");
        }
    }
}
