// Stand-in for the game's items: ItemDrop, ItemData, Inventory, ObjectDB and Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo = 9,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Fish = 21
        }

        [Serializable]
        public class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public Vector2s m_gridPos;
        public bool m_equipped;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public ItemData m_itemData = new ItemData();

    public void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }
        // Only stack, quality and worldLevel are read back from the ZDO here and written by Save.
        // The game's drop also restores durability, variant, crafter and custom data.
        m_itemData = m_itemData.Clone();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
    }

    public void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set("stack", m_itemData.m_stack);
            zdo.Set("quality", m_itemData.m_quality);
            zdo.Set("worldLevel", m_itemData.m_worldLevel);
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.m_items.FirstOrDefault(p => p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name);
        }
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(prefab, position, rotation);
        go.name = prefab.name;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Pickup(Humanoid character)
    {
        // The item goes straight into the picker's inventory and the drop is destroyed at once.
        // The game first requires the picker to own the drop's network object, and requests
        // ownership when it does not.
        ItemData item = m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? item.m_dropPrefab;
        if (!character.GetInventory().AddItem(item))
        {
            return false;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
        return true;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private int FreeRoom(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
        {
            room += m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        }
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeRoom(item) >= (stack < 0 ? item.m_stack : stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item))
        {
            return false;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(i => max > 1 && Stacks(i, item)))
        {
            int add = Math.Min(remaining, max - existing.m_stack);
            if (add > 0)
            {
                existing.m_stack += add;
                remaining -= add;
            }
        }
        bool first = true;
        while (remaining > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(remaining, max);
            stack.m_gridPos = FindEmptySlot();
            m_inventory.Add(stack);
            remaining -= stack.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    private Vector2s FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    return new Vector2s(x, y);
                }
            }
        }
        return new Vector2s(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0)
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
            if (amount <= 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Only the prefab name, stack, quality and worldLevel are written, with no version number.
    /// Grid position, equipped state and durability are therefore lost. The game's inventory format
    /// stores these as well.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == item.m_shared.m_name);
            pkg.Write(prefab != null ? prefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        Action changed = m_onChanged;
        m_onChanged = null;
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_stack = stack;
                item.m_quality = quality;
                item.m_worldLevel = worldLevel;
                // Saved grid positions are not restored. AddItem merges each loaded item into
                // matching stacks and places the rest in the first empty slots.
                AddItem(item);
            }
        }
        m_onChanged = changed;
        Changed();
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    private void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        // This linear fallback also finds prefabs added to m_items after UpdateRegisters. The
        // game's lookup uses only the registered table and gives null for those.
        item = m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (item != null)
        {
            m_itemByHash[hash] = item;
        }
        return item;
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "msg_newpiece", "New piece" },
        { "msg_missingrequirement", "Missing requirement" },
        { "msg_nobuildzone", "A mystical force in the area stops you" },
        { "msg_cantremovenow", "You can't remove this" },
        { "msg_spawnpointset", "Spawn point set" },
        { "inventory_pickup", "Pick up" },
        { "piece_use", "Use" },
        { "piece_container_open", "Open" }
    };

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => Translate(m.Value.Substring(1)));
    }

    public string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string value))
        {
            return value;
        }
        // A missing key is turned into readable text. item_ keys are matched to prefab names, and
        // any other key is capitalised after its first underscore. The game instead shows a
        // missing key in square brackets.
        if (word.StartsWith("item_") && ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.m_items.FirstOrDefault(i => i != null && "item_" + i.name.ToLowerInvariant() == word);
            if (prefab != null)
            {
                return SplitCamelCase(prefab.name);
            }
        }
        int underscore = word.IndexOf('_');
        string rest = (underscore >= 0 ? word.Substring(underscore + 1) : word).Replace('_', ' ');
        return rest.Length > 0 ? char.ToUpperInvariant(rest[0]) + rest.Substring(1) : word;
    }

    public static string SplitCamelCase(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_')
            {
                sb.Append(' ');
                continue;
            }
            if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1])))
            {
                sb.Append(' ');
            }
            sb.Append(c);
        }
        return sb.ToString().Replace("  ", " ");
    }
}
