// Stand-in for Valheim's network session: ZNet (the session, its peers, time, admin and ban
// lists), ZNetPeer, the per-connection ZRpc, the routed ZRoutedRpc, SyncedList and the platform
// user (UserInfo). For now a session is a local server; RPCs travel as real ZPackages in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// A platform account id, such as `Steam_76561190000000001`.
public struct PlatformUserID
{
    private readonly string m_text;

    public PlatformUserID(string text) { m_text = text ?? ""; }

    public override string ToString() => m_text ?? "";
}

public class UserInfo
{
    public PlatformUserID UserId { get; private set; }

    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID(Stubs.ValheimSession.PlatformId) };
}

/// A list of ids kept in a text file, one a line (admins, bans).
public class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();

    internal SyncedList(string path, string defaultText)
    {
        m_path = path;
        if (File.Exists(path))
            m_list.AddRange(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")));
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "// " + defaultText + "\n");
        }
    }

    public List<string> GetList() => m_list;

    public bool Contains(string s) => m_list.Contains(s);

    public void Add(string s)
    {
        if (m_list.Contains(s)) return;
        m_list.Add(s);
        Save();
    }

    public void Remove(string s)
    {
        if (m_list.Remove(s)) Save();
    }

    private void Save()
    {
        File.WriteAllLines(m_path, m_list);
        Stubs.Host.Game($"{Path.GetFileName(m_path)} written ({m_list.Count})");
    }
}

/// The far end of a connection: reports its host name.
public interface ISocket
{
    string GetHostName();
}

/// A connection's remote procedure calls, by name; parameters travel in a ZPackage.
public class ZRpc
{
    private readonly Dictionary<string, (Type[] Types, Delegate Handler)> m_functions = new Dictionary<string, (Type[], Delegate)>();
    private readonly ISocket m_socket;

    /// Where packages go: the other end's Receive (later a socket).
    internal Action<ZPackage> m_send;

    internal ZRpc(ISocket socket) { m_socket = socket; }

    internal ISocket GetSocket() => m_socket;

    internal void Register(string name, Action<ZRpc> f) => m_functions[name] = (Type.EmptyTypes, f);
    internal void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (new[] { typeof(T) }, f);
    internal void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, f);

    internal void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (var p in parameters) pkg.WriteObject(p);
        m_send?.Invoke(new ZPackage(pkg.GetArray()));
    }

    /// A package that came in: runs the handler it names.
    internal void Receive(ZPackage pkg)
    {
        string method = pkg.ReadString();
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new List<object> { this };
        args.AddRange(f.Types.Select(pkg.ReadObject));
        f.Handler.DynamicInvoke(args.ToArray());
    }
}

/// RPCs addressed to a session (or to everybody); the server relays those for others.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    internal const long Everybody = 0L;

    private readonly Dictionary<string, (Type[] Types, Delegate Handler)> m_functions = new Dictionary<string, (Type[], Delegate)>();

    internal ZRoutedRpc()
    {
        instance = this;
    }

    internal void Register(string name, Action<long> f) => m_functions[name] = (Type.EmptyTypes, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (new[] { typeof(T) }, f);
    internal void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, f);
    internal void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (new[] { typeof(T), typeof(U), typeof(V) }, f);

    internal void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZNet.GetUID());
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        var body = new ZPackage();
        foreach (var p in parameters) body.WriteObject(p);
        pkg.Write(body);
        Route(new ZPackage(pkg.GetArray()));
    }

    /// Delivers here when the package is for this session or everybody (peers come later).
    internal void Route(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        string method = pkg.ReadString();
        ZPackage body = pkg.ReadPackage();
        if (target != Everybody && target != ZNet.GetUID())
        {
            Stubs.Host.Game($"rpc {method} for {target}: no such peer");
            return;
        }
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new List<object> { sender };
        args.AddRange(f.Types.Select(body.ReadObject));
        try
        {
            f.Handler.DynamicInvoke(args.ToArray());
        }
        catch (TargetInvocationException e)
        {
            Stubs.Host.Print($"[Error  :   Valheim] rpc {method}: {e.InnerException}");
        }
    }
}

public class ZNetPeer
{
    internal ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    internal Vector3 m_refPos;
    internal bool m_server;

    internal ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public Vector3 GetRefPos() => m_refPos;
}

/// The session: this machine's id, the world, its time, the peers, and the admin and ban lists.
public class ZNet : MonoBehaviour
{
    public class CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName = "";
    }

    public class PlayerInfo
    {
        public string m_name = "";
        public ZDOID m_characterID = ZDOID.None;
        public CrossNetworkUserInfo m_userInfo = new CrossNetworkUserInfo();
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    /// The world this server runs (null on a client).
    public static World World { get; private set; }

    private bool m_isServer = true;
    private double m_netTime;
    private Vector3 m_referencePosition;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private SyncedList m_adminList;
    private SyncedList m_bannedList;
    /// On a client: the admin list the server sent.
    private readonly List<string> m_adminListForClient = new List<string>();

    public static long GetUID() => ZDOMan.GetSessionID();

    private void Awake()
    {
        instance = this;
        World = Stubs.ValheimSession.World;
        if (World != null && !World.Load()) World.m_netTime = Stubs.ValheimSession.StartTime;
        new ZDOMan(Stubs.ValheimSession.SessionId);
        new ZRoutedRpc();
        string dir = Stubs.ValheimSession.SaveFolder;
        m_adminList = new SyncedList(Path.Combine(dir, "adminlist.txt"), "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(Path.Combine(dir, "bannedlist.txt"), "List banned players ID  ONE per line");
        m_netTime = World != null ? World.m_netTime : 0d;
        if (World != null && !World.m_playerHistory.Any(u => u.m_id.ToString() == Stubs.ValheimSession.PlatformId))
            World.m_playerHistory.Add(new CrossNetworkUserInfo { m_id = new PlatformUserID(Stubs.ValheimSession.PlatformId), m_displayName = Stubs.ValheimSession.PlayerName });
    }

    private void Update()
    {
        if (m_isServer) m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        World = null;
    }

    public bool IsServer() => m_isServer;

    public string GetWorldName() => World != null ? World.m_name : "";

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    internal Vector3 GetReferencePosition() => m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    /// On a client, the connection to the server; null on the server.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    public List<string> GetAdminList() => m_isServer ? m_adminList.GetList() : m_adminListForClient;

    /// The players in the session: this one (if it has a character) and each peer's.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var me = Player.m_localPlayer;
        if (me)
            list.Add(new PlayerInfo
            {
                m_name = Stubs.ValheimSession.PlayerName,
                m_characterID = me.GetZDOID(),
                m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(Stubs.ValheimSession.PlatformId), m_displayName = Stubs.ValheimSession.PlayerName },
                m_position = me.transform.position,
            });
        foreach (var peer in m_peers.Where(p => !p.m_characterID.IsNone()))
            list.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_characterID = peer.m_characterID,
                m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(peer.m_socket.GetHostName()), m_displayName = peer.m_playerName },
                m_position = peer.m_refPos,
            });
        return list;
    }

    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f;
        ping = 0;
        outByteSec = inByteSec = 0f;
    }

    /// Saves the world: its time, global keys and player history, to the world's file.
    internal void Save(bool sync)
    {
        if (!m_isServer || World == null) return;
        World.m_netTime = m_netTime;
        World.Save();
    }

    /// Prints on the console of the one who asked: here for a local command (rpc null).
    public void RemotePrint(ZRpc rpc, string text)
    {
        if (rpc == null)
        {
            if (Console.instance) Console.instance.AddString(text);
        }
        else rpc.Invoke("RemotePrint", text);
    }

    internal void Kick(string user)
    {
        if (m_isServer) RPC_Kick(null, user);
    }

    internal void Ban(string user)
    {
        if (m_isServer) RPC_Ban(null, user);
    }

    internal void Unban(string user)
    {
        if (!m_isServer) return;
        m_bannedList.Remove(user);
        RemotePrint(null, "Unbanning user " + user);
    }

    internal void PrintBanned()
    {
        RemotePrint(null, "Banned users");
        foreach (string id in m_bannedList.GetList()) RemotePrint(null, id);
    }

    private ZNetPeer FindPeer(string user) => m_peers.FirstOrDefault(p =>
        string.Equals(p.m_playerName, user, StringComparison.OrdinalIgnoreCase) || p.m_socket.GetHostName() == user);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Kick(ZRpc rpc, string user)
    {
        ZNetPeer peer = FindPeer(user);
        if (peer == null)
        {
            RemotePrint(rpc, "No player " + user);
            return;
        }
        RemotePrint(rpc, "Kicking user " + user);
        InternalKick(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Ban(ZRpc rpc, string user)
    {
        ZNetPeer peer = FindPeer(user);
        string id = peer != null ? peer.m_socket.GetHostName() : user;
        RemotePrint(rpc, "Banning user " + user);
        m_bannedList.Add(id);
        if (peer != null) InternalKick(peer);
    }

    private void InternalKick(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Stubs.Host.Game($"{peer.m_playerName} disconnected (kicked)");
    }

    /// A console line sent by a peer (rpc) or typed here (null), run on this server.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalCommand(ZRpc rpc, string command)
    {
        if (Console.instance) Console.instance.TryRunCommand(command, false, rpc != null);
    }

    private void SendAdminList()
    {
        foreach (var peer in m_peers) peer.m_rpc.Invoke("AdminList", AdminPackage());
        Stubs.Host.Game($"admin list sent ({m_adminList.GetList().Count})");
    }

    private ZPackage AdminPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(m_adminList.GetList().Count);
        foreach (string id in m_adminList.GetList()) pkg.Write(id);
        return pkg;
    }

    private bool ListContainsId(SyncedList list, string id) => list.Contains(id);

    /// A new connection: its RPCs are set up before the peers introduce themselves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("AdminList", (rpc, pkg) =>
        {
            m_adminListForClient.Clear();
            for (int n = pkg.ReadInt(); n > 0; n--) m_adminListForClient.Add(pkg.ReadString());
        });
        peer.m_rpc.Register<string>("RemotePrint", (rpc, text) => { if (Console.instance) Console.instance.AddString(text); });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPeerInfo(ZRpc rpc, string password = "")
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(global::Version.GetVersionString(false));
        pkg.Write(Stubs.ValheimSession.PlayerName);
        pkg.Write(m_referencePosition);
        pkg.Write(password ?? "");
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        string version = pkg.ReadString();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        Stubs.Host.Game($"peer {peer.m_playerName} ({peer.m_uid}, {version}) introduced itself");
    }
}
