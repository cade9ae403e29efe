// Stand-in for the game's networked scene: ZNetScene (prefab registry, instances) and ZNetView (object bound to a ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private bool m_created;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null || ZDOMan.instance == null || !ZNetScene.InScene(gameObject))
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetType(m_type);
            m_zdo.SetDistant(m_distant);
            m_zdo.SetRotation(transform.rotation);
            m_created = true;
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void Start()
    {
        if (m_created && m_zdo != null && m_zdo.IsValid())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private static GameObject s_prefabRoot;
    private readonly HashSet<int> m_misses = new HashSet<int>();
    private int m_missCount;

    public static Transform PrefabRoot
    {
        get
        {
            if (s_prefabRoot == null)
            {
                s_prefabRoot = new GameObject("_Prefabs");
                s_prefabRoot.SetActive(false);
            }
            return s_prefabRoot.transform;
        }
    }

    public static bool InScene(GameObject go) => s_prefabRoot == null || !go.transform.IsChildOf(s_prefabRoot.transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>
    /// Unlike the game, which looks prefabs up only in the dictionary built in Awake, this stub
    /// falls back to scanning both lists. That catches prefabs added after Awake. Misses are
    /// cached, and the cache is cleared whenever the combined list count changes.
    /// </summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        int count = m_prefabs.Count + m_nonNetViewPrefabs.Count;
        if (count != m_missCount)
        {
            m_missCount = count;
            m_misses.Clear();
        }
        if (m_misses.Contains(hash))
        {
            return null;
        }
        prefab = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null)
        {
            m_namedPrefabs[hash] = prefab;
        }
        else
        {
            m_misses.Add(hash);
        }
        return prefab;
    }

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view)
        {
            m_instances.Remove(zdo);
        }
    }

    public bool HaveInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            go.name = prefab.name;
            return go;
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public void DestroyInstance(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    /// <summary>
    /// Unlike the game's ZNetScene, this stub only creates instances for valid ZDOs near the
    /// reference points. It never destroys instances that have moved out of range.
    /// </summary>
    public void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null)
        {
            return;
        }
        var near = new List<ZDO>();
        foreach (Vector3 point in ReferencePoints())
        {
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(2, 4, true), near);
        }
        foreach (ZDO zdo in near)
        {
            if (zdo.IsValid() && !HaveInstance(zdo))
            {
                CreateObject(zdo);
            }
        }
    }

    public static List<Vector3> ReferencePoints()
    {
        var points = new List<Vector3>();
        if (Player.m_localPlayer != null)
        {
            points.Add(Player.m_localPlayer.transform.position);
        }
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            points.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));
        }
        return points;
    }
}
