// Stand-in for the game's session layer: ZNet (hosted, dedicated server, client), ZNetPeer and World.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PlatformUserID
{
    public string m_id;
}

public class World
{
    public static string m_savePath = ".";
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        // The UID is derived from the name and seed, so the same world always gets the same UID.
        // The game generates a random UID when a world is created.
        m_uid = ((long)name.GetStableHashCode() << 32) ^ (uint)m_seed;
    }

    public string GetDBPath() => Path.Combine(m_savePath, "worlds", m_name + ".db");
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    public const string Version = "0.1.0";
    public static ZNet instance;
    public static bool m_loadError;
    public static World World;
    public static bool m_isServer = true;
    public static int m_listenPort;
    public static string m_connectHost;
    public static int m_connectPort;
    public static string m_hostName;
    public static bool m_requestAdmin;
    public static List<string> m_adminList = new List<string>();
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public static ConnectionStatus m_externalError = ConnectionStatus.None;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private TcpListener m_listener;
    private bool m_localAdmin;
    private float m_saveTimer;

    public void Awake()
    {
        instance = this;
        long session = 0;
        while (session == 0)
        {
            session = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        }
        m_zdoMan = new ZDOMan(session);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(session);
        if (m_isServer)
        {
            ServerLoadWorld();
            m_connectionStatus = ConnectionStatus.Connected;
            if (m_listenPort > 0)
            {
                // Hosting uses a plain TCP listener on loopback only. The game hosts through its
                // platform's networking.
                m_listener = new TcpListener(IPAddress.Loopback, m_listenPort);
                m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_listener.Start();
                Debug.Log("Server listening on 127.0.0.1:" + m_listenPort);
            }
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            try
            {
                var client = new TcpClient();
                client.Connect(m_connectHost ?? "127.0.0.1", m_connectPort);
                var peer = new ZNetPeer(new ZSocket(client), true);
                m_peers.Add(peer);
                OnNewConnection(peer);
            }
            catch (Exception ex)
            {
                m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
                Debug.LogError("Connection failed: " + ex.Message);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        string path = World?.GetDBPath();
        if (path == null || !File.Exists(path))
        {
            return;
        }
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Only a version, the ZDOs and the zones are read here, and Save writes the same.
                // The game's world file also holds the network time and other systems' state.
                int version = reader.ReadInt32();
                m_zdoMan.Load(reader, version);
                ZoneSystem.instance?.Load(reader, version);
            }
        }
        catch (Exception ex)
        {
            m_loadError = true;
            Debug.LogError("World load failed: " + ex.Message);
        }
    }

    public void Save()
    {
        if (!m_isServer || World == null || m_loadError)
        {
            return;
        }
        string path = World.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(1);
            m_zdoMan.Save(writer);
            ZoneSystem.instance?.Save(writer);
        }
    }

    public void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()), false);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.m_rpc.Update())
            {
                Disconnect(peer);
            }
        }
        UpdatePeerPositions();
        m_zdoMan.Update(Time.deltaTime);
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > 1200f)
        {
            m_saveTimer = 0;
            Save();
        }
    }

    private void UpdatePeerPositions()
    {
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO character = m_zdoMan.GetZDO(peer.m_characterID);
            if (character != null)
            {
                peer.m_refPos = character.GetPosition();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        if (peer.m_server)
        {
            SendPeerInfo(peer.m_rpc, "");
        }
    }

    /// <summary>
    /// The password argument is ignored and no password is written into PeerInfo. The game's client
    /// sends a password hash that the server checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(Version);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        pkg.Write(Game.m_playerName ?? "");
        pkg.Write(m_hostName ?? Game.m_playerName ?? "");
        pkg.Write(m_requestAdmin);
        if (m_isServer)
        {
            pkg.Write(World.m_name);
            pkg.Write(World.m_seedName);
            pkg.Write(World.m_uid);
            ZNetPeer peer = GetPeer(rpc);
            pkg.Write(peer != null && IsAdmin(peer.m_socket.GetHostName()));
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
        {
            return;
        }
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        // The version is the only check made here. The game's server can also refuse with
        // ErrorPassword, ErrorBanned, ErrorFull or ErrorAlreadyConnected, which this stub never
        // sends.
        if (version != Version)
        {
            if (m_isServer)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
            }
            else
            {
                SetExternalError(ConnectionStatus.ErrorVersion);
            }
            Disconnect(peer);
            return;
        }
        peer.m_refPos = pkg.ReadVector3();
        peer.m_playerName = pkg.ReadString();
        string hostName = pkg.ReadString();
        bool requestAdmin = pkg.ReadBool();
        if (m_isServer)
        {
            if (requestAdmin && !m_adminList.Contains(hostName))
            {
                m_adminList.Add(hostName);
            }
            if (peer.m_socket is ZSocket socket)
            {
                socket.m_hostName = hostName;
            }
            peer.m_uid = uid;
            SendPeerInfo(rpc, "");
        }
        else
        {
            World = new World(pkg.ReadString(), pkg.ReadString()) { m_uid = pkg.ReadLong() };
            m_localAdmin = pkg.ReadBool();
            peer.m_uid = uid;
            m_connectionStatus = ConnectionStatus.Connected;
        }
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        Debug.Log((m_isServer ? "Peer connected: " : "Connected to server: ") + peer.m_playerName + " " + uid);
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        SetExternalError((ConnectionStatus)error);
        Debug.LogError("Connection refused: " + (ConnectionStatus)error);
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            Disconnect(peer);
        }
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.m_characterID = id;
            peer.m_playerID = m_zdoMan.GetZDO(id)?.GetLong(ZDOVars.s_playerID) ?? peer.m_playerID;
        }
    }

    public void SetCharacterID(ZDOID id)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_rpc.Invoke("CharacterID", id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
        {
            return;
        }
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_socket.Close();
        Debug.Log("Peer disconnected: " + peer.m_playerName);
        if (peer.m_server)
        {
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }
        m_listener?.Stop();
        m_listener = null;
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => World?.m_uid ?? 0;
    public List<ZNetPeer> GetPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;
    public bool IsReady() => m_isServer ? World != null : GetServerPeer() != null;
    public static ConnectionStatus GetConnectionStatus() => m_externalError != ConnectionStatus.None ? m_externalError : m_connectionStatus;

    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public static void SetExternalError(ConnectionStatus error)
    {
        m_externalError = error;
    }
}
