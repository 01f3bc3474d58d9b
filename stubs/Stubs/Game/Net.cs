// Stand-in for the game's own code: ZNet (one process as a listen host; its world file keeps the clock), World, ZNetPeer, ISocket, ZRpc (a loopback rpc).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static event Action WorldSaveStarted;
    public static World m_world;
    /// <summary>
    /// Every process is the server in this stub and never joins another host; the game's ZNet runs
    /// as a client when it connects to a server.
    /// </summary>
    static bool m_isServer = true;
    static bool m_isDedicated;

    public List<string> m_adminList = new List<string>();
    public double m_netTime;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZDOMan();
        if (m_world != null && File.Exists(DbPath)) m_netTime = BitConverter.ToDouble(File.ReadAllBytes(DbPath), 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.instance = null;
    }

    public void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public static long GetUID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    public string GetWorldName() => m_world?.m_name;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<string>("RemoteCommand", RPC_RemoteCommand);
        peer.m_rpc.Register<string>("RemotePrint", RPC_RemotePrint);
    }

    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    // A client asks the server to run a console command; only an admin's is run.
    void RPC_RemoteCommand(ZRpc rpc, string command)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null && IsAdmin(peer.m_socket.GetHostName())) InternalCommand(rpc, command);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalCommand(ZRpc rpc, string command)
    {
        if (Console.instance != null) Console.instance.TryRunCommand(command, true, true);
    }

    public void RemoteCommand(string command)
    {
        if (IsServer()) InternalCommand(null, command);
        else GetServerPeer()?.m_rpc.Invoke("RemoteCommand", command);
    }

    public void RemotePrint(ZRpc rpc, string text)
    {
        if (rpc == null) RPC_RemotePrint(null, text);
        else rpc.Invoke("RemotePrint", text);
    }

    void RPC_RemotePrint(ZRpc rpc, string text)
    {
        if (Console.instance != null) Console.instance.Print(text);
    }

    // The world's file keeps its clock (the stand-in keeps no ZDOs in it).
    string DbPath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", m_world.m_name + ".db");

    public void Save(bool sync)
    {
        WorldSaveStarted?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
        File.WriteAllBytes(DbPath, BitConverter.GetBytes(m_netTime));
    }
}

public partial class World
{
    public string m_name = "";
}

public partial interface ISocket
{
    string GetHostName();
}

public partial class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket) { m_socket = socket; }
    public bool IsReady() => m_uid != 0L;
}

public partial class ZRpc
{
    readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    // The other end of the connection; while null, what this end sends arrives back at it (the same process).
    public ZRpc m_remote;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
            f(rpc, typeof(T) == typeof(ZPackage) ? (T)(object)pkg.ReadPackage() : (T)(object)pkg.ReadString());

    /// <summary>
    /// The handler runs at once, inside this call, and only strings and packages can be sent; the
    /// game's ZRpc serializes the call onto the peer's socket and also takes ints, floats, bools
    /// and other types, which throw here.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object p in parameters)
        {
            if (p is ZPackage z) pkg.Write(z);
            else if (p is string s) pkg.Write(s);
            else throw new ArgumentException("ZRpc: unsupported parameter " + p);
        }
        ZRpc to = m_remote ?? this;
        if (to.m_functions.TryGetValue(method.GetStableHashCode(), out Action<ZRpc, ZPackage> f))
            f(to, new ZPackage(pkg.GetArray()));
    }
}
