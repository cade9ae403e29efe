// Stand-in for the game's networked object data: ZDOID, Vector2s, ZDO, ZDOMan and ZDOVars.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 92821 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public uint m_dataRevision;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_distant;
    private ObjectType m_type;
    private Vector2s m_sector;
    private readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    public bool Persistent { get; set; }
    public bool Distant => m_distant;
    public ObjectType Type => m_type;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    private void Changed() => m_dataRevision++;

    private T Get<T>(int hash, T defaultValue) => m_data.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    private void Put(int hash, object value)
    {
        m_data[hash] = value;
        Changed();
    }

    public void Set(int hash, byte[] bytes) => Put(hash, bytes);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2s GetSector() => m_sector;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => !m_uid.IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        Changed();
    }

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
        {
            return;
        }
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            ZDOMan.instance?.MoveSector(this, m_sector, sector);
            m_sector = sector;
        }
        Changed();
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        Changed();
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
        Changed();
    }

    public void SetDistant(bool distant) => m_distant = distant;
    public void SetType(ObjectType type) => m_type = type;

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_dataRevision);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        pkg.Write(m_distant);
        pkg.Write((int)m_type);
        pkg.Write(m_data.Count);
        foreach (KeyValuePair<int, object> pair in m_data)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int v: pkg.Write((byte)0); pkg.Write(v); break;
                case long v: pkg.Write((byte)1); pkg.Write(v); break;
                case float v: pkg.Write((byte)2); pkg.Write(v); break;
                case string v: pkg.Write((byte)3); pkg.Write(v); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
                case Quaternion v: pkg.Write((byte)5); pkg.Write(v); break;
                case byte[] v: pkg.Write((byte)6); pkg.Write(v); break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        uint revision = pkg.ReadUInt();
        m_prefab = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        m_distant = pkg.ReadBool();
        m_type = (ObjectType)pkg.ReadInt();
        m_data.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: m_data[key] = pkg.ReadInt(); break;
                case 1: m_data[key] = pkg.ReadLong(); break;
                case 2: m_data[key] = pkg.ReadSingle(); break;
                case 3: m_data[key] = pkg.ReadString(); break;
                case 4: m_data[key] = pkg.ReadVector3(); break;
                case 5: m_data[key] = pkg.ReadQuaternion(); break;
                default: m_data[key] = pkg.ReadByteArray(); break;
            }
        }
        SetPosition(pos);
        m_dataRevision = revision;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, uint>> m_sent = new Dictionary<ZNetPeer, Dictionary<ZDOID, uint>>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do
        {
            id = new ZDOID(s_sessionID, m_nextUid++);
        }
        while (m_objectsByID.ContainsKey(id));
        ZDO zdo = Add(id, position);
        zdo.SetOwner(s_sessionID);
        if (prefabHash != 0)
        {
            zdo.SetPrefab(prefabHash);
        }
        return zdo;
    }

    private ZDO Add(ZDOID id, Vector3 position)
    {
        var zdo = new ZDO(id, position);
        m_objectsByID[id] = zdo;
        Sector(zdo.GetSector()).Add(zdo);
        return zdo;
    }

    private List<ZDO> Sector(Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            m_objectsBySector[sector] = list = new List<ZDO>();
        }
        return list;
    }

    public void MoveSector(ZDO zdo, Vector2s from, Vector2s to)
    {
        if (m_objectsBySector.TryGetValue(from, out List<ZDO> list))
        {
            list.Remove(zdo);
        }
        if (m_objectsByID.ContainsKey(zdo.m_uid))
        {
            Sector(to).Add(zdo);
        }
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null)
        {
            return;
        }
        ZNetScene.instance?.DestroyInstance(zdo);
        m_objectsByID.Remove(uid);
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list))
        {
            list.Remove(zdo);
        }
        zdo.m_uid = ZDOID.None;
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Math.Max(distance.m_area, distance.m_distantArea);
        for (int y = sector.y - reach; y <= sector.y + reach; y++)
        {
            for (int x = sector.x - reach; x <= sector.x + reach; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out List<ZDO> list))
                {
                    continue;
                }
                bool near = Math.Abs(x - sector.x) <= distance.m_area && Math.Abs(y - sector.y) <= distance.m_area;
                foreach (ZDO zdo in list)
                {
                    if (!zdo.Distant)
                    {
                        if (near)
                        {
                            sectorObjects.Add(zdo);
                        }
                    }
                    else if (distance.m_includeDistant || near)
                    {
                        (distantSectorObjects ?? sectorObjects).Add(zdo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gathers every matching ZDO in one call, sets index to the object count and always returns
    /// true; the game's method scans a slice per call and returns false until the scan is done.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    public void Save(BinaryWriter writer)
    {
        writer.Write(m_nextUid);
        List<ZDO> saved = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        writer.Write(saved.Count);
        foreach (ZDO zdo in saved)
        {
            var pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
            byte[] data = pkg.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    /// <summary>
    /// The version argument is never read in this stub, so every save is parsed in one fixed
    /// layout; the game's loader branches on the world version.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader, int version)
    {
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = GetZDO(id) ?? Add(id, Vector3.zero);
            zdo.Deserialize(pkg);
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                zdo.SetOwner(s_sessionID);
            }
        }
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_sent[peer] = new Dictionary<ZDOID, uint>();
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_sent.Remove(peer);
        if (ZNet.instance == null || !ZNet.instance.IsServer() || peer.m_uid == 0)
        {
            return;
        }
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.GetOwner() == peer.m_uid).ToList())
        {
            if (zdo.Persistent)
            {
                zdo.SetOwner(s_sessionID);
            }
            else
            {
                DestroyZDO(zdo);
            }
        }
    }

    /// <summary>
    /// Here dt is ignored and every ready peer is sent every ZDO whose revision it has not yet
    /// seen, wherever it is; the game paces sends with a timer and limits them to objects near each
    /// peer.
    /// </summary>
    public void Update(float dt)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.IsReady())
            {
                continue;
            }
            Dictionary<ZDOID, uint> sent = m_sent[peer];
            var pkg = new ZPackage();
            int count = 0;
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (sent.TryGetValue(zdo.m_uid, out uint revision) && revision == zdo.m_dataRevision)
                {
                    continue;
                }
                sent[zdo.m_uid] = zdo.m_dataRevision;
                pkg.Write(zdo.m_uid);
                zdo.Serialize(pkg);
                count++;
            }
            if (count > 0)
            {
                var msg = new ZPackage();
                msg.Write(count);
                msg.Write(pkg);
                peer.m_rpc.Invoke("ZDOData", msg);
            }
            if (m_destroySendList.Count > 0)
            {
                var destroyed = new ZPackage();
                destroyed.Write(m_destroySendList.Count);
                foreach (ZDOID id in m_destroySendList)
                {
                    destroyed.Write(id);
                }
                peer.m_rpc.Invoke("DestroyZDO", destroyed);
            }
        }
        m_destroySendList.Clear();
    }

    private ZNetPeer PeerOf(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    private void RPC_ZDOData(ZRpc rpc, ZPackage msg)
    {
        ZNetPeer peer = PeerOf(rpc);
        int count = msg.ReadInt();
        ZPackage pkg = msg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = GetZDO(id) ?? Add(id, Vector3.zero);
            zdo.Deserialize(pkg);
            if (peer != null && m_sent.TryGetValue(peer, out Dictionary<ZDOID, uint> sent))
            {
                sent[id] = zdo.m_dataRevision;
            }
        }
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                m_destroySendList.Add(id);
            }
            HandleDestroyedZDO(id);
        }
    }
}
