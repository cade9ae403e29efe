// Stand-in for the game's RPC layer: sockets, ZRpc (per connection) and ZRoutedRpc (peer to peer through the server).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool IsConnected();
    void Close();
}

public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly object m_sendLock = new object();
    private volatile bool m_connected = true;
    public string m_hostName;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                m_received.Enqueue(new ZPackage(reader.ReadBytes(length)));
            }
        }
        catch (Exception)
        {
        }
        m_connected = false;
    }

    public string GetHostName() => m_hostName;

    public void Send(ZPackage pkg)
    {
        if (!m_connected)
        {
            return;
        }
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
                m_stream.Flush();
            }
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage pkg) ? pkg : null;
    public bool IsConnected() => m_connected || !m_received.IsEmpty;

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Deserialize(typeof(T), pkg));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>
    /// Unlike the game's ZRpc, this stub sends no pings and has no timeout, so a peer counts as
    /// connected until the socket fails or is closed.
    /// </summary>
    public bool Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f))
            {
                try
                {
                    f(this, pkg);
                }
                catch (Exception ex)
                {
                    Debug.LogError("RPC handler failed: " + ex);
                }
            }
        }
        return m_socket.IsConnected();
    }

    /// <summary>
    /// Handles a narrower set of types than the game's serializer; any other type, or a null
    /// argument, throws ArgumentException.
    /// </summary>
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                default: throw new ArgumentException("Unsupported RPC parameter type " + p?.GetType());
            }
        }
    }

    public static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0;
    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        ZRpc.Serialize(parameters, args);
        var msg = new ZPackage();
        msg.Write(m_rpcMsgID++);
        msg.Write(m_id);
        msg.Write(targetPeerID);
        msg.Write(methodName.GetStableHashCode());
        msg.Write(args);
        if (m_server)
        {
            Route(msg, m_id, targetPeerID);
        }
        else
        {
            foreach (ZNetPeer peer in m_peers)
            {
                peer.m_rpc.Invoke("RoutedRPC", msg);
            }
        }
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            Handle(msg);
        }
    }

    private long GetServerPeerID()
    {
        if (m_server)
        {
            return m_id;
        }
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        return server != null ? server.m_uid : 0;
    }

    private void Route(ZPackage msg, long sender, long target)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady() && peer.m_uid != sender && (target == Everybody || target == peer.m_uid))
            {
                peer.m_rpc.Invoke("RoutedRPC", msg);
            }
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage msg)
    {
        msg.SetPos(4);
        long sender = msg.ReadLong();
        long target = msg.ReadLong();
        if (m_server && target != m_id)
        {
            Route(msg, sender, target);
        }
        if (target == m_id || target == Everybody)
        {
            Handle(msg);
        }
    }

    private void Handle(ZPackage msg)
    {
        msg.SetPos(4);
        long sender = msg.ReadLong();
        msg.ReadLong();
        int method = msg.ReadInt();
        ZPackage args = msg.ReadPackage();
        msg.SetPos(0);
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> f))
        {
            try
            {
                f(sender, args);
            }
            catch (Exception ex)
            {
                Debug.LogError("Routed RPC handler failed: " + ex);
            }
        }
    }
}
