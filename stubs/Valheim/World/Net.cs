// Stand-in for Valheim's network session: ZNet (the session, its peers, time, admin and ban
// lists), ZNetPeer, the per-connection ZRpc, the routed ZRoutedRpc, SyncedList and the platform
// user (UserInfo). A server (`--serve PORT`) and its clients (`--join PORT`) are separate host
// processes joined over TCP on 127.0.0.1; the frame loop polls the sockets (nothing runs in the
// background). Without either option the session is a local server with no peers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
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

/// One TCP connection on 127.0.0.1. Packages travel as their length and bytes; the first one each
/// side sends is its platform id, which the other side knows it by (its host name).
internal class ZSocket : ISocket
{
    private readonly TcpClient m_tcp;
    private readonly MemoryStream m_received = new MemoryStream();
    private readonly Queue<ZPackage> m_packages = new Queue<ZPackage>();
    private string m_hostName;
    private bool m_closed;

    internal ZSocket(TcpClient tcp, string myId)
    {
        m_tcp = tcp;
        m_tcp.NoDelay = true;
        m_tcp.SendTimeout = 2000;
        var hello = new ZPackage();
        hello.Write(myId);
        Send(hello);
    }

    public string GetHostName() => m_hostName ?? "";

    /// The other side has said who it is.
    internal bool Introduced => m_hostName != null;

    internal void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            NetworkStream stream = m_tcp.GetStream();
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException || e is ObjectDisposedException)
        {
            Close();
        }
    }

    /// Reads what has come in without waiting; false once the connection is closed (packages that
    /// came before stay to be taken).
    internal bool Poll()
    {
        if (m_closed) return false;
        try
        {
            while (m_tcp.Available > 0)
            {
                var chunk = new byte[m_tcp.Available];
                m_received.Write(chunk, 0, m_tcp.GetStream().Read(chunk, 0, chunk.Length));
            }
            if (m_tcp.Client.Poll(0, SelectMode.SelectRead) && m_tcp.Available == 0) Close();
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException || e is ObjectDisposedException)
        {
            Close();
        }
        byte[] all = m_received.ToArray();
        int pos = 0;
        while (all.Length - pos >= 4 && all.Length - pos - 4 >= BitConverter.ToInt32(all, pos))
        {
            var data = new byte[BitConverter.ToInt32(all, pos)];
            Array.Copy(all, pos + 4, data, 0, data.Length);
            pos += 4 + data.Length;
            if (m_hostName == null) m_hostName = new ZPackage(data).ReadString();
            else m_packages.Enqueue(new ZPackage(data));
        }
        m_received.SetLength(0);
        m_received.Write(all, pos, all.Length - pos);
        return !m_closed;
    }

    /// The next package that came in, or null.
    internal ZPackage Next() => m_packages.Count > 0 ? m_packages.Dequeue() : null;

    internal void Close()
    {
        m_closed = true;
        m_tcp.Close();
    }
}

/// A connection's remote procedure calls, by name; parameters travel in a ZPackage.
public class ZRpc
{
    private readonly Dictionary<string, (Type[] Types, Delegate Handler)> m_functions = new Dictionary<string, (Type[], Delegate)>();
    private readonly ISocket m_socket;

    internal ZRpc(ISocket socket) { m_socket = socket; }

    internal ISocket GetSocket() => m_socket;

    internal void Register(string name, Action<ZRpc> f) => m_functions[name] = (Type.EmptyTypes, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (new[] { typeof(T) }, f);
    internal void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, f);
    internal void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name] = (new[] { typeof(T), typeof(U), typeof(V) }, f);

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (var p in parameters) pkg.WriteObject(p);
        (m_socket as ZSocket)?.Send(pkg);
    }

    /// A package that came in: runs the handler it names.
    internal void Receive(ZPackage pkg)
    {
        string method = pkg.ReadString();
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new List<object> { this };
        args.AddRange(f.Types.Select(pkg.ReadObject));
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
        var body = new ZPackage();
        foreach (var p in parameters) body.WriteObject(p);
        Route(Pack(ZNet.GetUID(), targetPeerID, methodName, body), null);
    }

    private static ZPackage Pack(long sender, long target, string method, ZPackage body)
    {
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(body);
        return new ZPackage(pkg.GetArray());
    }

    /// A routed package made here (from null) or come from a peer. It is handled here when it is
    /// for this session or everybody; a server passes it on to the peer it names (everybody's to
    /// every other peer) under the sender it came from, a client hands what is not its own to
    /// the server.
    internal void Route(ZPackage pkg, ZNetPeer from)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        string method = pkg.ReadString();
        ZPackage body = pkg.ReadPackage();
        ZNet net = ZNet.instance;
        bool server = !net || net.IsServer();
        if (server && from != null) sender = from.m_uid;
        bool passed = false;
        if (net && target != ZNet.GetUID())
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != from && peer.m_uid != 0 && (server ? target == Everybody || target == peer.m_uid : peer.m_server))
                {
                    peer.m_rpc.Invoke("RoutedRPC", Pack(sender, target, method, body));
                    passed = true;
                }
        if (target != Everybody && target != ZNet.GetUID())
        {
            if (!passed) Stubs.Host.Game($"rpc {method} for {target}: no such peer");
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
    public ZRpc m_rpc;
    public ISocket m_socket;
    /// The peer's session id, known once it has introduced itself (0 before).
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

    /// Seconds of wall time, for connection time-outs and the ping.
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double Now => Clock.Elapsed.TotalSeconds;
    /// Seconds a client has to connect and be let in, and an arriving connection to say who it is.
    private const double JoinTimeout = 20d;

    private bool m_isServer = true;
    private double m_netTime;
    private Vector3 m_referencePosition;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private SyncedList m_adminList;
    private SyncedList m_bannedList;
    /// On a client: the admin list the server sent.
    private readonly List<string> m_adminListForClient = new List<string>();
    /// On a client: the players the server last listed, and the world's name and id.
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private string m_worldName = "";
    private long m_worldUID;
    /// A server's listener and the connections that have not yet said who they are (with when
    /// they came).
    private TcpListener m_listener;
    private readonly List<(ZSocket Socket, double Since)> m_arriving = new List<(ZSocket, double)>();
    /// A client's way in: the port, the connection being made, and until when it may take.
    private int m_joinPort;
    private TcpClient m_joining;
    private Task m_joinTask;
    private ZSocket m_joinSocket;
    private double m_joinUntil, m_retryAt;
    private bool m_joined;
    private int m_ping;
    private float m_nextSync, m_nextReport;
    /// The peer whose console line runs now (null for a local one): its output goes back there.
    private ZRpc m_commandRpc;

    public static long GetUID() => ZDOMan.GetSessionID();

    private void Awake()
    {
        instance = this;
        m_joinPort = Stubs.ValheimSession.JoinPort;
        m_isServer = m_joinPort == 0;
        World = m_isServer ? Stubs.ValheimSession.World : null;
        if (World != null && !World.Load()) World.m_netTime = Stubs.ValheimSession.StartTime;
        new ZDOMan(Stubs.ValheimSession.SessionId);
        new ZRoutedRpc();
        string dir = Stubs.ValheimSession.SaveFolder;
        m_adminList = new SyncedList(Path.Combine(dir, "adminlist.txt"), "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(Path.Combine(dir, "bannedlist.txt"), "List banned players ID  ONE per line");
        m_netTime = World != null ? World.m_netTime : 0d;
        if (World != null && !World.m_playerHistory.Any(u => u.m_id.ToString() == Stubs.ValheimSession.PlatformId))
            World.m_playerHistory.Add(new CrossNetworkUserInfo { m_id = new PlatformUserID(Stubs.ValheimSession.PlatformId), m_displayName = Stubs.ValheimSession.PlayerName });
        if (m_isServer && Stubs.ValheimSession.ServePort > 0) Listen(Stubs.ValheimSession.ServePort);
        m_joinUntil = Now + JoinTimeout;
    }

    private void Listen(int port)
    {
        try
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Stubs.Host.Game($"server {GetWorldName()} open on 127.0.0.1:{port}");
        }
        catch (SocketException e)
        {
            m_listener = null;
            Stubs.Host.Game($"cannot serve on 127.0.0.1:{port}: {e.Message}");
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        Accept();
        Connect();
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            var socket = (ZSocket)peer.m_socket;
            bool open = socket.Poll();
            for (ZPackage pkg = socket.Next(); pkg != null && m_peers.Contains(peer); pkg = socket.Next()) peer.m_rpc.Receive(pkg);
            if (!open) Disconnect(peer, m_isServer ? "left" : "the server closed the connection");
        }
        Sync();
    }

    /// A server lets new connections in once they have said who they are.
    private void Accept()
    {
        if (m_listener == null) return;
        while (m_listener.Pending()) m_arriving.Add((new ZSocket(m_listener.AcceptTcpClient(), Stubs.ValheimSession.PlatformId), Now));
        foreach (var arriving in m_arriving.ToList())
        {
            bool open = arriving.Socket.Poll();
            if (arriving.Socket.Introduced) OnNewConnection(new ZNetPeer(arriving.Socket, false));
            else if (open && Now < arriving.Since + JoinTimeout) continue;
            else arriving.Socket.Close();
            m_arriving.Remove(arriving);
        }
    }

    /// A client connects to the server (trying again for a while if nobody listens yet), then
    /// introduces itself; it is in the world once the server's PeerInfo comes back.
    private void Connect()
    {
        if (m_joinPort == 0 || m_joined) return;
        if (Now > m_joinUntil)
        {
            GiveUp(m_peers.Count > 0 ? "no answer from the server" : "nobody serves there");
            return;
        }
        if (m_peers.Count > 0) return;
        if (m_joinSocket == null)
        {
            if (m_joinTask == null)
            {
                if (Now < m_retryAt) return;
                m_joining = new TcpClient();
                m_joinTask = m_joining.ConnectAsync(IPAddress.Loopback, m_joinPort);
                return;
            }
            if (!m_joinTask.IsCompleted) return;
            if (m_joinTask.Status != TaskStatus.RanToCompletion)
            {
                m_joining.Dispose();
                m_joinTask = null;
                m_retryAt = Now + 0.25d;
                return;
            }
            m_joinSocket = new ZSocket(m_joining, Stubs.ValheimSession.PlatformId);
        }
        bool open = m_joinSocket.Poll();
        if (m_joinSocket.Introduced)
        {
            var peer = new ZNetPeer(m_joinSocket, true);
            m_joinSocket = null;
            OnNewConnection(peer);
            SendPeerInfo(peer.m_rpc);
        }
        else if (!open) GiveUp("the server closed the connection");
    }

    private void GiveUp(string why)
    {
        Stubs.Host.Game($"could not join 127.0.0.1:{m_joinPort}: {why}");
        m_joinPort = 0;
        m_joinSocket?.Close();
        foreach (ZNetPeer peer in m_peers) ((ZSocket)peer.m_socket).Close();
        m_peers.Clear();
        Leave();
    }

    /// A client without its server goes back to the main menu.
    private void Leave()
    {
        if (Game.instance) Game.instance.Logout(m_joined, true);
    }

    /// Each second a server tells its clients the time and who plays; a client tells it where
    /// its character is (four times a second) and asks for a ping.
    private void Sync()
    {
        if (m_isServer && Time.unscaledTime >= m_nextSync)
        {
            m_nextSync = Time.unscaledTime + 1f;
            foreach (ZNetPeer peer in m_peers.Where(p => p.m_uid != 0))
            {
                peer.m_rpc.Invoke("NetTime", m_netTime);
                peer.m_rpc.Invoke("PlayerList", PlayerPackage());
            }
        }
        ZNetPeer server = GetServerPeer();
        if (server == null || !m_joined) return;
        if (Time.unscaledTime >= m_nextReport && Player.m_localPlayer)
        {
            m_nextReport = Time.unscaledTime + 0.25f;
            Transform body = Player.m_localPlayer.transform;
            server.m_rpc.Invoke("CharacterID", Player.m_localPlayer.GetZDOID(), body.position, body.rotation);
        }
        if (Time.unscaledTime >= m_nextSync)
        {
            m_nextSync = Time.unscaledTime + 1f;
            server.m_rpc.Invoke("Ping", Now);
        }
    }

    private ZPackage PlayerPackage()
    {
        var pkg = new ZPackage();
        List<PlayerInfo> players = GetPlayerList();
        pkg.Write(players.Count);
        foreach (PlayerInfo p in players)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_userInfo.m_id.ToString());
            pkg.Write(p.m_position);
        }
        return pkg;
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) ((ZSocket)peer.m_socket).Close();
        foreach (var arriving in m_arriving) arriving.Socket.Close();
        m_joinSocket?.Close();
        m_joining?.Dispose();
        m_listener?.Stop();
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        World = null;
    }

    public bool IsServer() => m_isServer;

    /// A server is in its world at once; a client once the server has let it in.
    internal bool InWorld() => m_isServer || m_joined;

    public string GetWorldName() => World != null ? World.m_name : m_worldName;

    public long GetWorldUID() => World != null ? World.m_uid : m_worldUID;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    internal Vector3 GetReferencePosition() => m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    /// On a client, the connection to the server; null on the server.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    public List<string> GetAdminList() => m_isServer ? m_adminList.GetList() : m_adminListForClient;

    /// The players in the session: on a server this one (if it has a character) and each peer's,
    /// on a client the server's last list.
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players.ToList();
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
        ping = m_ping;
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

    /// A client sends a console line to the server, which runs it if the client is an admin.
    internal void RemoteCommand(string command) => GetServerPeer()?.m_rpc.Invoke("RemoteCommand", command);

    internal void Kick(string user)
    {
        if (m_isServer) RPC_Kick(m_commandRpc, user);
    }

    internal void Ban(string user)
    {
        if (m_isServer) RPC_Ban(m_commandRpc, user);
    }

    internal void Unban(string user)
    {
        if (!m_isServer) return;
        m_bannedList.Remove(user);
        RemotePrint(m_commandRpc, "Unbanning user " + user);
    }

    internal void PrintBanned()
    {
        RemotePrint(m_commandRpc, "Banned users");
        foreach (string id in m_bannedList.GetList()) RemotePrint(m_commandRpc, id);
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
        peer.m_rpc.Invoke("Disconnect", "kicked");
        Disconnect(peer, "kicked");
    }

    /// A connection ends: its socket closes; a server forgets the peer's character, a client
    /// leaves the world.
    private void Disconnect(ZNetPeer peer, string why)
    {
        if (!m_peers.Remove(peer)) return;
        ((ZSocket)peer.m_socket).Close();
        if (!m_isServer)
        {
            Stubs.Host.Game("disconnected from the server: " + why);
            Leave();
            return;
        }
        ZDOMan.instance?.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
        Stubs.Host.Game($"{peer.m_playerName} disconnected ({why})");
    }

    /// A console line sent by a peer (rpc) or typed here (null), run on this server; what it
    /// prints goes back to whoever sent it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalCommand(ZRpc rpc, string command)
    {
        if (!Console.instance) return;
        m_commandRpc = rpc;
        try
        {
            Console.instance.Run(command, false, rpc != null, text => RemotePrint(rpc, text));
        }
        finally
        {
            m_commandRpc = null;
        }
    }

    private void RPC_RemoteCommand(ZRpc rpc, string command)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        Stubs.Host.Game($"{peer.m_playerName} sends console> {command}");
        if (!ListContainsId(m_adminList, peer.m_socket.GetHostName()))
        {
            RemotePrint(rpc, "You are not admin");
            return;
        }
        InternalCommand(rpc, command);
    }

    private void SendAdminList()
    {
        foreach (var peer in m_peers.Where(p => p.m_uid != 0)) peer.m_rpc.Invoke("AdminList", AdminPackage());
        Stubs.Host.Game($"admin list sent ({m_adminList.GetList().Count})");
    }

    private ZPackage AdminPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(m_adminList.GetList().Count);
        foreach (string id in m_adminList.GetList()) pkg.Write(id);
        return pkg;
    }

    /// Whether the list holds the id, written with or without its platform prefix (`Steam_`).
    private bool ListContainsId(SyncedList list, string id)
    {
        int cut = id.IndexOf('_');
        return list.Contains(id) || (cut >= 0 && list.Contains(id.Substring(cut + 1)));
    }

    /// A new connection: its RPCs are set up before the peers introduce themselves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRpc rpc = peer.m_rpc;
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register<ZPackage>("RoutedRPC", (from, pkg) => ZRoutedRpc.instance?.Route(pkg, peer));
        rpc.Register<string>("Disconnect", (from, why) => Disconnect(peer, why));
        if (m_isServer)
        {
            rpc.Register<ZDOID, Vector3, Quaternion>("CharacterID", (from, id, pos, rot) =>
            {
                if (id != peer.m_characterID) ZDOMan.instance?.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
                peer.m_characterID = id;
                peer.m_refPos = pos;
                ZDOMan.instance?.Mirror(id, pos, rot);
            });
            rpc.Register<string>("RemoteCommand", RPC_RemoteCommand);
            rpc.Register<double>("Ping", (from, sent) => from.Invoke("Pong", sent));
            return;
        }
        rpc.Register<ZPackage>("AdminList", (from, pkg) =>
        {
            m_adminListForClient.Clear();
            for (int n = pkg.ReadInt(); n > 0; n--) m_adminListForClient.Add(pkg.ReadString());
            Stubs.Host.Game($"admin list received ({m_adminListForClient.Count})");
        });
        rpc.Register<ZPackage>("PlayerList", (from, pkg) =>
        {
            m_players.Clear();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                var info = new PlayerInfo { m_name = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = true };
                info.m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(pkg.ReadString()), m_displayName = info.m_name };
                info.m_position = pkg.ReadVector3();
                m_players.Add(info);
            }
        });
        rpc.Register<double>("NetTime", (from, time) => m_netTime = time);
        rpc.Register<double>("Pong", (from, sent) => m_ping = (int)Math.Round((Now - sent) * 1000d));
        rpc.Register<string>("RemotePrint", (from, text) => { if (Console.instance) Console.instance.AddString(text); });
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
        pkg.Write(GetWorldName());
        pkg.Write(m_netTime);
        pkg.Write(GetWorldUID());
        rpc.Invoke("PeerInfo", pkg);
    }

    /// The other side's introduction. A server lets the client in (unless banned or its session
    /// is already here) and answers with its own; a client is then in the server's world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        pkg.ReadString();
        string world = pkg.ReadString();
        double time = pkg.ReadDouble();
        long worldUid = pkg.ReadLong();
        string id = peer.m_socket.GetHostName();
        if (!m_isServer)
        {
            peer.m_uid = uid;
            m_worldName = world;
            m_worldUID = worldUid;
            m_netTime = time;
            m_joined = true;
            Stubs.Host.Game($"joined {world} on 127.0.0.1:{m_joinPort}, hosted by {peer.m_playerName}");
            return;
        }
        string refused = ListContainsId(m_bannedList, id) ? "banned"
            : uid == GetUID() || m_peers.Any(p => p.m_uid == uid) ? "this session is here already" : null;
        if (refused != null)
        {
            rpc.Invoke("Disconnect", refused);
            Disconnect(peer, refused);
            return;
        }
        peer.m_uid = uid;
        if (World != null && !World.m_playerHistory.Any(u => u.m_id.ToString() == id))
            World.m_playerHistory.Add(new CrossNetworkUserInfo { m_id = new PlatformUserID(id), m_displayName = peer.m_playerName });
        Stubs.Host.Game($"{peer.m_playerName} joined ({id}, {version})");
        SendPeerInfo(rpc);
        SendAdminList();
        if (ZoneSystem.instance) ZoneSystem.instance.SendGlobalKeys(uid);
        m_nextSync = 0f;
    }
}
