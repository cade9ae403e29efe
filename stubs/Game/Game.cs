// Stand-in for the game's main scene: Game (sets the world up, spawns the player, saves) and the vanilla prefabs it ships.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Create stores the world, player name and dedicated flag in statics and adds Game. Awake resets
/// shared static state and builds each manager on its own inactive child, running the setup
/// callback before activation so the component's Awake already sees its data. GameAssets builds the
/// item, piece and other prefabs from embedded Items.txt and Pieces.txt plus fixed lists, and
/// caches them until any one of them is destroyed. Update creates a WorldGenerator when none
/// exists. When the run is not dedicated and the network is ready, it spawns the local player near
/// the StartTemple icon: on a server once locations are generated, and on a client once icons
/// arrive or after three seconds.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static string m_playerName = "Player";
    public static bool m_dedicated;
    public bool m_shuttingDown;
    private float m_readyTime;

    public static Game Create(World world, string playerName, bool dedicated)
    {
        ZNet.World = world;
        m_playerName = playerName;
        m_dedicated = dedicated;
        return new GameObject("_GameMain").AddComponent<Game>();
    }

    public void Awake()
    {
        instance = this;
        ZNet.m_loadError = false;
        ZNet.m_externalError = ZNet.ConnectionStatus.None;
        WorldGenerator.instance = null;
        Terminal.m_cheat = false;
        Player.m_debugMode = false;
        PlayerController.m_inputDelay = 0f;
        Physics.Raycaster = Raycast;
        Add<ObjectDB>(db => db.m_items.AddRange(GameAssets.Items()));
        Add<ZNetScene>(scene =>
        {
            scene.m_prefabs.AddRange(GameAssets.All());
            scene.m_nonNetViewPrefabs.AddRange(scene.m_prefabs.Where(p => p.GetComponent<ZNetView>() == null).ToList());
            scene.m_prefabs.RemoveAll(p => p.GetComponent<ZNetView>() == null);
            scene.m_nonNetViewPrefabs.Add(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.gameObject);
        });
        if (ZNet.World != null)
        {
            new WorldGenerator(ZNet.World);
        }
        Add<ZoneSystem>(null);
        Add<ZNet>(null);
        if (ZNet.World != null && WorldGenerator.instance == null)
        {
            new WorldGenerator(ZNet.World);
        }
        Add<ClutterSystem>(null);
        Add<Minimap>(minimap => minimap.m_locationIcons.AddRange(GameAssets.LocationIcons()));
        Add<Hud>(null);
        Add<MessageHud>(null);
        Add<InventoryGui>(null);
        Add<Menu>(null);
        Add<Chat>(null);
        Add<Console>(null);
        Add<GameCamera>(null);
        Add<PlayerController>(null);
    }

    private T Add<T>(Action<T> setup) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    public void Update()
    {
        if (WorldGenerator.instance == null && ZNet.World != null)
        {
            new WorldGenerator(ZNet.World);
        }
        if (m_dedicated || Player.m_localPlayer != null || ZNet.instance == null || !ZNet.instance.IsReady() || WorldGenerator.instance == null)
        {
            return;
        }
        m_readyTime += Time.deltaTime;
        if (ZNet.instance.IsServer() ? ZoneSystem.instance.m_locationsGenerated : ZoneSystem.instance.m_locationIcons.Count > 0 || m_readyTime > 3f)
        {
            SpawnPlayer(FindSpawnPoint());
        }
    }

    public Vector3 FindSpawnPoint()
    {
        Vector3 p = Vector3.zero;
        var icons = new Dictionary<Vector3, string>();
        ZoneSystem.instance.GetLocationIcons(icons);
        foreach (KeyValuePair<Vector3, string> icon in icons)
        {
            if (icon.Value == "StartTemple")
            {
                p = icon.Key + new Vector3(0f, 0f, 4f);
            }
        }
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        return p;
    }

    public Player SpawnPlayer(Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = Instantiate(prefab, position, Quaternion.identity);
        go.name = prefab.name;
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer(m_playerName);
        return player;
    }

    public void Shutdown()
    {
        if (m_shuttingDown)
        {
            return;
        }
        m_shuttingDown = true;
        SavePlayerProfile();
        ZNet.instance?.Save();
        Destroy(gameObject);
    }

    public void OnApplicationQuit()
    {
        if (!m_shuttingDown)
        {
            SavePlayerProfile();
            ZNet.instance?.Save();
        }
    }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.SaveProfile();
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            WorldGenerator.instance = null;
        }
    }

    /// <summary>
    /// Only rays pointing down, with summed horizontal components of at most 0.01, can hit, and
    /// they hit only the ZoneSystem ground height; layerMask is ignored and pieces or other
    /// colliders are never hit, whereas Unity's raycasts test colliders in any direction against
    /// the mask.
    /// </summary>
    private static RaycastHit[] Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
    {
        if (ZoneSystem.instance == null || direction.y >= 0f || Mathf.Abs(direction.x) + Mathf.Abs(direction.z) > 0.01f)
        {
            return new RaycastHit[0];
        }
        float ground = ZoneSystem.instance.GetGroundHeight(origin);
        float distance = origin.y - ground;
        if (distance < 0f || distance > maxDistance)
        {
            return new RaycastHit[0];
        }
        return new[] { new RaycastHit { point = new Vector3(origin.x, ground, origin.z), normal = Vector3.up, distance = distance } };
    }
}

public static class GameAssets
{
    private static List<GameObject> s_items;
    private static List<GameObject> s_others;
    // Optional content whose item prefabs are registered (Items.txt lines tagged with its name); set by the start.
    public static string[] Content = new string[0];

    public static Sprite Icon(string name)
    {
        Sprite sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static GameObject Prefab(string name, bool net = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(ZNetScene.PrefabRoot, false);
        if (net)
        {
            go.AddComponent<ZNetView>().m_persistent = true;
        }
        return go;
    }

    private static IEnumerable<string> Resource(string name)
    {
        using (Stream stream = typeof(GameAssets).Assembly.GetManifestResourceStream(name))
        {
            if (stream == null)
            {
                yield break;
            }
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        yield return line;
                    }
                }
            }
        }
    }

    public static IEnumerable<(string name, int stack)> ItemList()
    {
        var items = new List<(string, int)>();
        foreach (string line in Resource("Items.txt"))
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || Content.Contains(parts[2], StringComparer.OrdinalIgnoreCase))
            {
                items.Add((parts[0], parts.Length > 1 && int.TryParse(parts[1], out int stack) ? stack : 1));
            }
        }
        foreach ((string name, int stack) in new[] { ("Coins", 999), ("Wood", 50), ("Stone", 50), ("Resin", 50), ("Hammer", 1) })
        {
            if (!items.Any(i => i.Item1 == name))
            {
                items.Add((name, stack));
            }
        }
        return items;
    }

    public static List<GameObject> Items()
    {
        if (s_items != null && s_items.All(i => i != null))
        {
            return s_items;
        }
        s_items = new List<GameObject>();
        foreach ((string name, int stack) in ItemList())
        {
            GameObject go = Prefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = Math.Max(1, stack);
            drop.m_itemData.m_shared.m_icons = new[] { Icon(name) };
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_itemType = name.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy
                : name == "Hammer" ? ItemDrop.ItemData.ItemType.Tool : name == "Coins" ? ItemDrop.ItemData.ItemType.Misc : ItemDrop.ItemData.ItemType.Material;
            s_items.Add(go);
        }
        GameObject table = Prefab("_HammerPieceTable", false);
        table.AddComponent<PieceTable>();
        s_items.First(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        return s_items;
    }

    public static List<GameObject> All()
    {
        List<GameObject> items = Items();
        if (s_others != null && s_others.All(i => i != null))
        {
            return items.Concat(s_others).ToList();
        }
        s_others = new List<GameObject>();
        PieceTable hammer = items.First(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        ItemDrop wood = items.First(i => i.name == "Wood").GetComponent<ItemDrop>();
        ItemDrop stone = items.First(i => i.name == "Stone").GetComponent<ItemDrop>();

        GameObject AddPiece(string name, string token, Piece.PieceCategory category, params (ItemDrop item, int amount)[] resources)
        {
            GameObject go = Prefab(name);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_icon = Icon(name);
            piece.m_category = category;
            piece.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.item, m_amount = r.amount }).ToArray();
            go.AddComponent<WearNTear>();
            var visual = new GameObject("New");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f)) };
            visual.AddComponent<MeshRenderer>();
            go.GetComponent<WearNTear>().m_new = visual;
            hammer.m_pieces.Add(go);
            s_others.Add(go);
            return go;
        }

        GameObject sign = AddPiece("sign", "$piece_sign", global::Piece.PieceCategory.Furniture, (wood, 1));
        var text = new GameObject("Text");
        text.transform.SetParent(sign.transform, false);
        sign.AddComponent<Sign>().m_textWidget = text.AddComponent<TMPro.TextMeshProUGUI>();
        GameObject workbench = AddPiece("piece_workbench", "$piece_workbench", global::Piece.PieceCategory.Crafting, (wood, 10));
        Renderer[] renderers = workbench.GetComponentsInChildren<Renderer>(true);
        workbench.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.2f, renderers), new LOD(0.05f, renderers) });
        AddPiece("wood_pole2", "$piece_woodpole2", global::Piece.PieceCategory.Building, (wood, 1));
        AddPiece("darkwood_roof_top_67", "$piece_darkwood_roof_top_67", global::Piece.PieceCategory.Building, (wood, 2));
        AddPiece("wood_wall_half", "$piece_woodwallhalf", global::Piece.PieceCategory.Building, (wood, 1));
        AddPiece("wood_floor", "$piece_woodfloor", global::Piece.PieceCategory.Building, (wood, 1));
        AddPiece("stone_wall_1x1", "$piece_stonewall1x1", global::Piece.PieceCategory.Building, (stone, 2));
        AddPiece("piece_chest_wood", "$piece_chest", global::Piece.PieceCategory.Furniture, (wood, 10)).AddComponent<Container>();
        Fireplace fire = AddPiece("fire_pit", "$piece_firepit", global::Piece.PieceCategory.Misc, (stone, 5), (wood, 2)).AddComponent<Fireplace>();
        fire.m_fuelItem = wood;
        AddPiece("bed", "$piece_bed", global::Piece.PieceCategory.Furniture, (wood, 8)).AddComponent<Bed>();
        AddPiece("itemstand", "$piece_itemstand", global::Piece.PieceCategory.Furniture, (wood, 1)).AddComponent<ItemStand>();
        GameObject armorStand = AddPiece("ArmorStand", "$piece_armorstand", global::Piece.PieceCategory.Furniture, (wood, 8));
        armorStand.AddComponent<ArmorStand>();
        var slot = new GameObject("slot");
        slot.transform.SetParent(armorStand.transform, false);
        slot.AddComponent<Switch>().m_hoverText = "$piece_armorstand";

        foreach (string line in Resource("Pieces.txt"))
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (s_others.Any(o => o.name == parts[0]))
            {
                continue;
            }
            GameObject piece = AddPiece(parts[0], "$piece_" + parts[0].ToLowerInvariant(), global::Piece.PieceCategory.Building, (wood, 1));
            Type component = parts.Length > 1 ? typeof(Game).Assembly.GetType(parts[1]) : null;
            if (component != null && typeof(Component).IsAssignableFrom(component))
            {
                piece.AddComponent(component);
            }
        }
        GameObject player = Prefab("Player");
        player.GetComponent<ZNetView>().m_persistent = false;
        player.AddComponent<Player>();
        s_others.Add(player);
        GameObject proxy = Prefab("LocationProxy");
        proxy.AddComponent<LocationProxy>();
        s_others.Add(proxy);
        GameObject compiler = Prefab("_TerrainCompiler");
        compiler.AddComponent<TerrainComp>();
        s_others.Add(compiler);
        GameObject tree = Prefab("Beech1");
        tree.AddComponent<Destructible>();
        s_others.Add(tree);
        foreach (string name in new[] { "sfx_coins_placed", "sfx_gui_craftitem_end", "sfx_build_hammer_wood" })
        {
            GameObject sfx = Prefab(name, false);
            sfx.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name } };
            s_others.Add(sfx);
        }
        GameObject raven = Prefab("Raven", false);
        Raven munin = raven.AddComponent<Raven>();
        munin.m_isMunin = true;
        munin.m_visual = new GameObject("visual");
        munin.m_visual.transform.SetParent(raven.transform, false);
        munin.m_visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
        munin.m_visual.AddComponent<MeshRenderer>();
        foreach (string name in new[] { "StartTemple", "Vendor_BlackForest" })
        {
            GameObject location = Prefab(name, false);
            location.AddComponent<Location>().m_noBuild = name != "StartTemple";
        }
        return items.Concat(s_others).ToList();
    }

    public static ZoneSystem.ZoneLocation VanillaLocation(Location location)
    {
        var zone = new ZoneSystem.ZoneLocation
        {
            m_prefabName = location.name,
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(location.gameObject),
            m_exteriorRadius = location.m_exteriorRadius,
            m_interiorRadius = location.m_interiorRadius
        };
        if (location.name == "StartTemple")
        {
            zone.m_unique = true;
            zone.m_prioritized = true;
            zone.m_maxDistance = 300f;
            zone.m_maxTerrainDelta = 10f;
            zone.m_iconAlways = true;
            zone.m_randomRotation = false;
        }
        else
        {
            zone.m_biome = Heightmap.Biome.BlackForest;
            zone.m_minDistance = 600f;
            zone.m_maxDistance = 3000f;
            zone.m_maxTerrainDelta = 6f;
            zone.m_iconPlaced = true;
        }
        return zone;
    }

    public static IEnumerable<Minimap.LocationSpriteData> LocationIcons()
    {
        yield return new Minimap.LocationSpriteData { m_name = "StartTemple", m_icon = Icon("mapicon_start") };
        yield return new Minimap.LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = Icon("mapicon_trader") };
    }
}
