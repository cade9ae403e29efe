// Stand-in for the game's building pieces and interactable components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class HitData
{
    public float m_damage;
    public Vector3 m_point;

    /// <summary>
    /// Returns the one damage field; the game's HitData keeps separate damage types and sums them.
    /// </summary>
    public float GetTotalDamage() => m_damage;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture,
        Max
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_allowAltGroundPlacement;
    public int m_comfort;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (ZNetScene.InScene(gameObject))
        {
            s_allPieces.Add(this);
        }
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Piece m_selectedPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            m_enabledPieces.Add(piece);
            bool known = noPlacementCost || knownRecipies.Contains(piece.m_name);
            if (!known || hideUnavailable && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            int category = Mathf.Clamp((int)piece.m_category, 0, (int)Piece.PieceCategory.Max - 1);
            m_availablePiecesByCategory[category].Add(piece);
        }
    }

    public Piece FindPiece(string name)
    {
        return m_pieces.Where(go => go != null).Select(go => go.GetComponent<Piece>()).FirstOrDefault(p => p != null &&
            (p.gameObject.name == name || p.m_name == name || string.Equals(Localization.instance.Localize(p.m_name), name, StringComparison.OrdinalIgnoreCase)));
    }

    public void SetSelected(Piece piece) => m_selectedPiece = piece;
}

public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    private float m_updateTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        UpdateVisual();
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer >= 1f)
        {
            m_updateTimer = 0f;
            UpdateWear(Time.time);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        // Only redraws the wear state here; the game's UpdateWear also applies rain and water
        // damage and checks structural support.
        UpdateVisual();
    }

    private float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    private void UpdateVisual()
    {
        float fraction = GetHealth() / Mathf.Max(1f, m_health);
        if (m_new != null)
        {
            m_new.SetActive(fraction > 0.75f);
        }
        if (m_worn != null)
        {
            m_worn.SetActive(fraction > 0.25f && fraction <= 0.75f);
        }
        if (m_broken != null)
        {
            m_broken.SetActive(fraction <= 0.25f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Calls the handler directly in this stub, where the game sends RPC_Damage through the
        // ZNetView.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // Subtracts the raw total with no resistances; the game's WearNTear applies its damage
        // modifiers first.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 10f;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_fire";
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public bool m_disableCoverCheck;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;
    public bool m_blocked;
    public bool m_wet;
    private float m_timer;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= 1f)
        {
            m_timer = 0f;
            UpdateFireplace();
        }
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        CheckEnv();
        float fuel = GetFuel();
        if (!m_infiniteFuel && fuel > 0f && !m_blocked && !m_wet)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - 1f / m_secPerFuel));
        }
        if (IsBurning())
        {
            UpdateIgnite();
            UpdateSnowMelt();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckEnv()
    {
        // Always clears both flags here, so fuel burns anywhere; the game's Fireplace tests its
        // surroundings for cover and rain.
        m_blocked = false;
        m_wet = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIgnite()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnowMelt()
    {
    }

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[E] $piece_use");

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_fuelItem == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f || user.GetInventory().CountItems(fuel) == 0)
        {
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 4;
    public int m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data != null)
        {
            m_inventory.Load(new ZPackage(data));
        }
        m_inventory.m_onChanged = Save;
    }

    private void Save()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            var pkg = new ZPackage();
            m_inventory.Save(pkg);
            m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        }
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $piece_container_open");

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Opens for anyone in this stub; the game's Container also checks ward and owner access
        // and whether another player already has it open.
        if (hold)
        {
            return false;
        }
        InventoryGui.instance?.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    private string GetAttached() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string attached = GetAttached();
        return Localization.instance.Localize(m_name + (attached.Length > 0 ? " ( " + attached + " )\n[E] $piece_itemstand_take" : " ( $piece_itemstand_empty )"));
    }

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        string attached = GetAttached();
        if (hold || attached.Length == 0)
        {
            return false;
        }
        if (!user.GetInventory().AddItem(attached, 1))
        {
            return false;
        }
        m_nview.GetZDO().Set("item", "");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetAttached().Length > 0 || item.m_dropPrefab == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
        return true;
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    private long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner") : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("$piece_bed" + (GetOwner() == 0 ? "\n[E] $piece_bed_claim" : "\n[E] $piece_bed_sleep"));

    public string GetHoverName() => "$piece_bed";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        // Only claims an unowned bed here; the game's Bed also checks ownership, exposure, heat
        // and nearby enemies, and starts sleep.
        if (GetOwner() == 0)
        {
            m_nview.GetZDO().Set("owner", player.GetPlayerID());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "";
    public string m_name = "";
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>
/// This class and the ones below are empty shells here, while the game's versions carry their own
/// behaviour.
/// </summary>
public class ArmorStand : MonoBehaviour
{
}

public class CookingStation : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
}

public class Fermenter : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class TerrainOp : MonoBehaviour
{
}

public class SnapToGround : MonoBehaviour
{
}
