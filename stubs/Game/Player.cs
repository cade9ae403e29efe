// Stand-in for the game's characters: Character, Humanoid, Player and PlayerController.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    public static List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = "";
    public bool m_noPlacementCost;
    public PieceTable m_buildPieces;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public float m_placeDistance = 3f;
    public float m_maxInteractDistance = 3.5f;
    public GameObject m_hovering;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer(string playerName)
    {
        m_localPlayer = this;
        m_playerName = playerName;
        // The ID is derived from the name, so a name always maps to the same ID. It is masked to
        // 31 bits and has bit 32 set, so it is never zero. The game takes the ID from the saved
        // character profile.
        m_playerID = (long)("player:" + playerName).GetStableHashCode() & 0x7fffffffL | 0x100000000L;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_playerID, m_playerID);
            zdo.Set(ZDOVars.s_playerName, m_playerName);
            ZNet.instance?.SetCharacterID(zdo.m_uid);
        }
        LoadProfile();
        GameObject hammer = ObjectDB.instance?.GetItemPrefab("Hammer");
        m_buildPieces = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        UpdateAvailablePiecesList();
    }

    private string ProfilePath() => Path.Combine(World.m_savePath, "characters", m_playerName + ".fch");

    /// <summary>
    /// The profile holds only a version, the inventory and the known recipes. The game's character
    /// file also stores stats, skills and more.
    /// </summary>
    public void SaveProfile()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes)
        {
            pkg.Write(recipe);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath()));
        File.WriteAllBytes(ProfilePath(), pkg.GetArray());
    }

    public void LoadProfile()
    {
        if (!File.Exists(ProfilePath()))
        {
            return;
        }
        var pkg = new ZPackage(File.ReadAllBytes(ProfilePath()));
        pkg.ReadInt();
        m_inventory.Load(pkg);
        int recipes = pkg.ReadInt();
        for (int i = 0; i < recipes; i++)
        {
            m_knownRecipes.Add(pkg.ReadString());
        }
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool NoCostCheat() => m_noPlacementCost;

    private void OnInventoryChanged()
    {
        bool added = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            added |= m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (added)
        {
            UpdateAvailablePiecesList();
        }
    }

    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name))
        {
            MessageHud.instance?.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
        }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            foreach (GameObject go in m_buildPieces.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    AddKnownPiece(piece);
                }
            }
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        }
        Hud.instance?.UpdateBuild(this);
    }

    public bool HaveSeenRequirements(Piece piece) =>
        (piece.m_resources ?? new Piece.Requirement[0]).All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));

    /// <summary>
    /// Crafting stations are not checked here. The game also requires a nearby station when the
    /// piece names one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
        {
            return HaveSeenRequirements(piece);
        }
        if (m_noPlacementCost)
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req.m_resItem == null || req.m_amount <= 0)
            {
                continue;
            }
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.m_amount : have == 0)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement req in requirements ?? new Piece.Requirement[0])
        {
            if (req.m_resItem != null && req.m_amount > 0)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
    }

    public bool Build(string pieceName)
    {
        UpdateAvailablePiecesList();
        Piece piece = m_buildPieces?.FindPiece(pieceName);
        if (piece == null)
        {
            Message(MessageHud.MessageType.Center, "Unknown piece " + pieceName);
            return false;
        }
        m_buildPieces.SetSelected(piece);
        return TryPlacePiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        if (m_buildPieces == null || !m_buildPieces.m_availablePieces.Contains(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        // The piece goes a fixed distance ahead of the player at ground height. The game places it
        // at the aimed, snapped placement ghost.
        Vector3 pos = transform.position + transform.forward * m_placeDistance;
        pos.y = WorldGenerator.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        Quaternion rot = transform.rotation;
        if (Location.IsInsideNoBuildLocation(pos))
        {
            Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        return PlacePiece(piece, pos, rot, true, false);
    }

    /// <summary>
    /// doAttack and pieceSpawnInCopies are ignored, and no placement effects play. The game also
    /// triggers the piece's place effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool pieceSpawnInCopies)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name;
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(m_playerID);
        }
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources);
        }
        Message(MessageHud.MessageType.TopLeft, "Placed " + Localization.instance.Localize(piece.m_name));
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer)
        {
            MessageHud.instance?.ShowMessage(type, msg);
        }
    }

    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.RPC_Remove(ZDOMan.GetSessionID());
        }
        else
        {
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            return false;
        }
        // Recovered resources go straight into the inventory. The game drops them as items on the
        // ground.
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req.m_recover && req.m_resItem != null)
            {
                m_inventory.AddItem(Utils.GetPrefabName(req.m_resItem.gameObject), req.m_amount);
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !Chat.IsChatting();

    public GameObject GetHoverObject()
    {
        if (m_hovering != null && m_hovering.activeInHierarchy && Vector3.Distance(m_hovering.transform.position, transform.position) <= m_maxInteractDistance + 2f)
        {
            return m_hovering;
        }
        // Every loaded component is scanned to find the nearest one in reach. The game finds the
        // hover object by a raycast from the camera.
        GameObject best = null;
        float bestDistance = m_maxInteractDistance;
        foreach (MonoBehaviour component in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        {
            if ((component is Interactable || component is Hoverable) && component.gameObject.activeInHierarchy && component.gameObject != gameObject)
            {
                float distance = Vector3.Distance(component.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    best = component.gameObject;
                    bestDistance = distance;
                }
            }
        }
        return best;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public void Update()
    {
        if (this == m_localPlayer && Input.GetKeyDown(KeyCode.E) && TakeInput())
        {
            Interact(GetHoverObject(), false, false);
        }
        if (m_nview != null && m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else if (m_nview != null && m_nview.IsValid())
        {
            transform.position = m_nview.GetZDO().GetPosition();
            transform.rotation = m_nview.GetZDO().GetRotation();
        }
    }
}

public class PlayerController : MonoBehaviour
{
    public static float m_inputDelay;

    public static void SetTakeInputDelay(float delayInSeconds) => m_inputDelay = Mathf.Max(m_inputDelay, delayInSeconds);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look = false) => m_inputDelay <= 0f && Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();

    public float m_speed = 5f;

    public void Update()
    {
        m_inputDelay = Mathf.Max(0f, m_inputDelay - Time.deltaTime);
        Player player = Player.m_localPlayer;
        if (player == null || !TakeInput())
        {
            return;
        }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += player.transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= player.transform.forward;
        if (Input.GetKey(KeyCode.D)) move += (player.transform.rotation * Vector3.right);
        if (Input.GetKey(KeyCode.A)) move -= (player.transform.rotation * Vector3.right);
        if (move != Vector3.zero)
        {
            Vector3 p = player.transform.position + move.normalized * m_speed * Time.deltaTime;
            p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            player.transform.position = p;
        }
    }
}
