// Stand-in for the game's zone system: ZoneSystem (locations, zones, global keys), Location, LocationProxy and SoftReference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loads = 0;
        }

        public T Asset => m_asset;
        public bool IsValid => m_asset != null;
        public void Load() => m_loads++;
        public void Release() => m_loads = Math.Max(0, m_loads - 1);
    }
}

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public bool m_clearArea = true;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    public void Awake()
    {
        if (ZNetScene.InScene(gameObject))
        {
            s_allLocations.Add(this);
        }
    }

    public void OnDestroy() => s_allLocations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.m_noBuild)
            {
                Vector3 d = point - location.transform.position;
                if (d.x * d.x + d.z * d.z < location.m_exteriorRadius * location.m_exteriorRadius)
                {
                    return true;
                }
            }
        }
        return false;
    }
}

public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;
    private bool m_spawned;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (m_spawned || zdo == null || ZoneSystem.instance == null)
        {
            return;
        }
        m_spawned = true;
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location));
        if (location != null)
        {
            m_instance = ZoneSystem.instance.SpawnLocation(location, zdo.GetInt(ZDOVars.s_seed), zdo.GetPosition(), zdo.GetRotation(), ZoneSystem.SpawnMode.Client, null);
            if (m_instance != null)
            {
                m_instance.transform.SetParent(transform, true);
            }
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
        public bool m_prioritized;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromSimilar;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        public bool m_clearArea = true;
        public bool m_randomRotation = true;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    public const float m_zoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public int m_activeArea = 1;
    public float m_worldRadius = 10000f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, GameObject> m_loadedZones = new Dictionary<Vector2s, GameObject>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    public GameObject m_locationProxyPrefab;
    public bool m_locationsGenerated;
    private readonly List<(string name, Vector3 pos, bool placed)> m_pendingInstances = new List<(string, Vector3, bool)>();

    public void Awake()
    {
        instance = this;
        m_locationProxyPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("LocationProxy") : null;
        SetupLocations();
    }

    public void SetupLocations()
    {
        foreach (Location location in ZNetScene.PrefabRoot.GetComponentsInChildren<Location>(true))
        {
            if (location.transform.parent == ZNetScene.PrefabRoot && !m_locations.Any(l => l.m_prefabName == location.name))
            {
                m_locations.Add(GameAssets.VanillaLocation(location));
            }
        }
        s_locationsSetUp?.Invoke();
    }

    // Called once the game's own locations are set up, before the world loads (the start hands Jotunn's event to it).
    public static Action s_locationsSetUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    public ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.Hash == hash);
    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        if (map != null && map.GetWorldHeight(p, out float height))
        {
            return height;
        }
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p) : 0f;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
        SendGlobalKeys();
    }

    // The server hands its global keys to every client, on a change and when a peer joins.
    private void SendGlobalKeys()
    {
        if (ZRoutedRpc.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", string.Join("\n", m_globalKeys));
        }
    }

    private void RPC_GlobalKeys(long sender, string keys)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            m_globalKeys = new HashSet<string>(keys.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
    }
    public bool IsZoneLoaded(Vector2s zoneID) => m_loadedZones.ContainsKey(zoneID);
    public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances.Values;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearNonPlacedLocations()
    {
        foreach (Vector2s zone in m_locationInstances.Where(p => !p.Value.m_placed).Select(p => p.Key).ToList())
        {
            m_locationInstances.Remove(zone);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUnplacedLocations(ZoneLocation location)
    {
        foreach (Vector2s zone in m_locationInstances.Where(p => !p.Value.m_placed && p.Value.m_location == location).Select(p => p.Key).ToList())
        {
            m_locationInstances.Remove(zone);
        }
    }

    private int CountNrOfLocation(ZoneLocation location) => m_locationInstances.Values.Count(i => i.m_location != null && i.m_location.m_prefabName == location.m_prefabName);

    private bool HaveLocationInRange(ZoneLocation location, Vector3 p)
    {
        if (location.m_minDistanceFromSimilar <= 0f)
        {
            return false;
        }
        return m_locationInstances.Values.Any(i => i.m_location != null &&
            (i.m_location.m_prefabName == location.m_prefabName || location.m_group.Length > 0 && i.m_location.m_group == location.m_group) &&
            Vector3.Distance(i.m_position, p) < location.m_minDistanceFromSimilar);
    }

    public void GenerateLocations()
    {
        ClearNonPlacedLocations();
        var stopwatch = Stopwatch.StartNew();
        foreach (ZoneLocation location in m_locations.Where(l => l.m_enable && l.m_quantity > 0).OrderByDescending(l => l.m_prioritized || l.m_unique).ToList())
        {
            var iterations = new ZPackage();
            IEnumerator routine = GenerateLocationsTimeSliced(location, stopwatch, iterations);
            while (routine.MoveNext())
            {
            }
            iterations.SetPos(0);
            int count = iterations.Size() >= 4 ? iterations.ReadInt() : 0;
            int placed = CountNrOfLocation(location);
            if (placed < location.m_quantity)
            {
                UnityEngine.Debug.Log("Placed " + placed + "/" + location.m_quantity + " of " + location.m_prefabName + " after " + count + " iterations");
            }
        }
        m_locationsGenerated = true;
        SendLocationIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        int seed = (ZNet.World?.m_seed ?? 0) + location.Hash;
        var random = new System.Random(seed);
        int placed = CountNrOfLocation(location);
        int iterations = 0;
        iterationsPkg.SetPos(0);
        iterationsPkg.Write(iterations);
        int attempts = location.m_prioritized || location.m_unique ? 20000 : 5000;
        float maxDistance = location.m_maxDistance > 0f ? location.m_maxDistance : m_worldRadius;
        for (int i = 0; i < attempts && placed < location.m_quantity && !(location.m_unique && placed > 0); i++)
        {
            iterations++;
            iterationsPkg.SetPos(0);
            iterationsPkg.Write(iterations);
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            float distance = Mathf.Lerp(location.m_minDistance, maxDistance, Mathf.Sqrt((float)random.NextDouble()));
            Vector2s zone = GetZone(new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance));
            if (m_locationInstances.ContainsKey(zone) || m_generatedZones.Contains(zone))
            {
                continue;
            }
            Vector3 zonePos = GetZonePos(zone);
            float range = Mathf.Max(0f, m_zoneSize / 2f - location.m_exteriorRadius);
            for (int j = 0; j < 20; j++)
            {
                Vector3 p = zonePos + new Vector3(((float)random.NextDouble() * 2f - 1f) * range, 0f, ((float)random.NextDouble() * 2f - 1f) * range);
                float d = new Vector2(p.x, p.z).magnitude;
                if (d < location.m_minDistance || d > maxDistance)
                {
                    continue;
                }
                if ((WorldGenerator.instance.GetBiome(p) & location.m_biome) == 0)
                {
                    continue;
                }
                float height = WorldGenerator.instance.GetHeight(p);
                float altitude = height - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)
                {
                    continue;
                }
                if (HaveLocationInRange(location, p))
                {
                    continue;
                }
                WorldGenerator.instance.GetTerrainDelta(p, location.m_exteriorRadius, out float delta, out Vector3 _);
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta)
                {
                    continue;
                }
                p.y = height;
                RegisterLocation(location, p, false);
                placed++;
                break;
            }
            if (timeSliceStopwatch.Elapsed.TotalMilliseconds > 100)
            {
                yield return null;
                timeSliceStopwatch.Restart();
            }
        }
        iterationsPkg.SetPos(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            foreach (KeyValuePair<Vector3, string> icon in m_locationIcons)
            {
                icons[icon.Key] = icon.Value;
            }
            return;
        }
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location != null && (location.m_location.m_iconAlways || location.m_location.m_iconPlaced && location.m_placed))
            {
                icons[location.m_position] = location.m_location.m_prefabName;
            }
        }
    }

    public void SendLocationIcons()
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        var pkg = new ZPackage();
        pkg.Write(icons.Count);
        foreach (KeyValuePair<Vector3, string> icon in icons)
        {
            pkg.Write(icon.Key);
            pkg.Write(icon.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "LocationIcons", pkg);
    }

    private void RPC_LocationIcons(long sender, ZPackage pkg)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            return;
        }
        m_locationIcons.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_locationIcons[pkg.ReadVector3()] = pkg.ReadString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InsideClearArea(List<ClearArea> areas, Vector3 point)
    {
        foreach (ClearArea area in areas)
        {
            if (new Vector2(point.x - area.m_center.x, point.z - area.m_center.z).magnitude < area.m_radius)
            {
                return true;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        if (m_loadedZones.TryGetValue(zoneID, out root))
        {
            return true;
        }
        Vector3 zonePos = GetZonePos(zoneID);
        root = new GameObject("Zone " + zoneID.x + "," + zoneID.y);
        root.transform.position = zonePos;
        Heightmap hmap = root.AddComponent<Heightmap>();
        hmap.Regenerate();
        m_loadedZones[zoneID] = root;
        if (mode == SpawnMode.Full && !m_generatedZones.Contains(zoneID))
        {
            var clearAreas = new List<ClearArea>();
            if (m_locationInstances.TryGetValue(zoneID, out LocationInstance location) && !location.m_placed)
            {
                int seed = (ZNet.World?.m_seed ?? 0) + zoneID.x * 4271 + zoneID.y * 9187;
                Vector3 pos = location.m_position;
                pos.y = GetGroundHeight(pos);
                Quaternion rot = location.m_location.m_randomRotation ? Quaternion.Euler(0f, Math.Abs(seed % 16) * 22.5f, 0f) : Quaternion.identity;
                if (location.m_location.m_clearArea)
                {
                    clearAreas.Add(new ClearArea(pos, location.m_location.m_exteriorRadius));
                }
                CreateLocationProxy(location.m_location, seed, pos, rot);
                SpawnLocation(location.m_location, seed, pos, rot, SpawnMode.Full, new List<GameObject>());
                location.m_placed = true;
                m_locationInstances[zoneID] = location;
                SendLocationIcons();
            }
            PlaceVegetation(zoneID, zonePos, root.transform, hmap, clearAreas, mode, new List<GameObject>());
            m_generatedZones.Add(zoneID);
        }
        return true;
    }

    private void CreateLocationProxy(ZoneLocation location, int seed, Vector3 pos, Quaternion rot)
    {
        if (m_locationProxyPrefab == null)
        {
            return;
        }
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, m_locationProxyPrefab.name.GetStableHashCode());
        zdo.Persistent = true;
        zdo.SetRotation(rot);
        zdo.Set(ZDOVars.s_location, location.Hash);
        zdo.Set(ZDOVars.s_seed, seed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        location.m_prefab.Load();
        try
        {
            GameObject asset = location.m_prefab.Asset;
            if (asset == null)
            {
                return null;
            }
            GameObject root;
            if (mode == SpawnMode.Full)
            {
                root = Instantiate(asset, pos, rot);
                root.name = asset.name;
                foreach (ZNetView view in root.GetComponentsInChildren<ZNetView>(true))
                {
                    if (view.gameObject != root)
                    {
                        view.transform.SetParent(null, true);
                        spawnedGhostObjects?.Add(view.gameObject);
                    }
                }
                DestroyImmediate(root);
                return null;
            }
            ZNetView.m_forceDisableInit = true;
            try
            {
                root = Instantiate(asset, pos, rot);
                root.name = asset.name;
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            foreach (ZNetView view in root.GetComponentsInChildren<ZNetView>(true))
            {
                if (view != null)
                {
                    DestroyImmediate(view.gameObject);
                }
            }
            return root != null ? root : null;
        }
        finally
        {
            location.m_prefab.Release();
        }
    }

    /// <summary>
    /// This stub places at most four Beech1 prefabs per zone, only in Meadows or BlackForest, and
    /// ignores mode; the game picks what to place from its vegetation table.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        GameObject tree = ZNetScene.instance?.GetPrefab("Beech1");
        if (tree == null)
        {
            return;
        }
        var random = new System.Random((ZNet.World?.m_seed ?? 0) ^ zoneID.x * 7919 ^ zoneID.y * 104729);
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = zoneCenterPos + new Vector3((float)random.NextDouble() * 60f - 30f, 0f, (float)random.NextDouble() * 60f - 30f);
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p);
            if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest || InsideClearArea(clearAreas, p))
            {
                continue;
            }
            hmap.GetWorldHeight(p, out p.y);
            GameObject go = Instantiate(tree, p, Quaternion.identity);
            go.name = tree.name;
            spawnedObjects.Add(go);
        }
    }

    public void Update()
    {
        if (ZRoutedRpc.instance != null && m_rpcOwner != ZRoutedRpc.instance)
        {
            m_rpcOwner = ZRoutedRpc.instance;
            m_rpcOwner.Register<ZPackage>("LocationIcons", RPC_LocationIcons);
            m_rpcOwner.Register<string>("GlobalKeys", RPC_GlobalKeys);
        }
        if (ZNet.instance == null || !ZNet.instance.IsReady() || WorldGenerator.instance == null)
        {
            return;
        }
        if (ZNet.instance.IsServer() && !m_locationsGenerated)
        {
            ResolvePendingInstances();
            if (m_locationInstances.Count == 0)
            {
                GenerateLocations();
            }
            m_locationsGenerated = true;
        }
        if (ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count != m_lastPeerCount)
        {
            m_lastPeerCount = ZNet.instance.GetPeers().Count;
            SendLocationIcons();
            SendGlobalKeys();
        }
        SpawnMode mode = ZNet.instance.IsServer() ? SpawnMode.Full : SpawnMode.Client;
        foreach (Vector3 point in ZNetScene.ReferencePoints())
        {
            Vector2s center = GetZone(point);
            for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            {
                for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
                {
                    SpawnZone(new Vector2s(x, y), mode, out GameObject _);
                }
            }
        }
    }

    private ZRoutedRpc m_rpcOwner;
    private int m_lastPeerCount;

    private void ResolvePendingInstances()
    {
        foreach ((string name, Vector3 pos, bool placed) in m_pendingInstances)
        {
            ZoneLocation location = GetLocation(name);
            if (location != null)
            {
                RegisterLocation(location, pos, placed);
            }
        }
        m_pendingInstances.Clear();
    }

    public void Save(BinaryWriter writer)
    {
        writer.Write(m_generatedZones.Count);
        foreach (Vector2s zone in m_generatedZones)
        {
            writer.Write(zone.x);
            writer.Write(zone.y);
        }
        writer.Write(m_locationInstances.Count);
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            writer.Write(location.m_location.m_prefabName);
            writer.Write(location.m_position.x);
            writer.Write(location.m_position.y);
            writer.Write(location.m_position.z);
            writer.Write(location.m_placed);
        }
        writer.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys)
        {
            writer.Write(key);
        }
    }

    /// <summary>
    /// The version argument is not used, so zones, locations and global keys are always read in the
    /// order Save writes them; the game's loader varies by save version.
    /// </summary>
    public void Load(BinaryReader reader, int version)
    {
        m_generatedZones.Clear();
        int zones = reader.ReadInt32();
        for (int i = 0; i < zones; i++)
        {
            m_generatedZones.Add(new Vector2s(reader.ReadInt32(), reader.ReadInt32()));
        }
        m_locationInstances.Clear();
        m_pendingInstances.Clear();
        int locations = reader.ReadInt32();
        for (int i = 0; i < locations; i++)
        {
            m_pendingInstances.Add((reader.ReadString(), new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), reader.ReadBoolean()));
        }
        ResolvePendingInstances();
        m_globalKeys.Clear();
        int keys = reader.ReadInt32();
        for (int i = 0; i < keys; i++)
        {
            m_globalKeys.Add(reader.ReadString());
        }
    }
}
