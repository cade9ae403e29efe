// Stand-in for the game's HUD, menus, camera and map: Hud, MessageHud, InventoryGui, Menu, GameCamera, UITooltip, Minimap, plus Sign, Raven and ZSFX.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each component sets a static instance in Awake and clears it in OnDestroy only if it still
/// points at itself, and it keeps its state in plain fields rather than drawn UI. Escape hides the
/// inventory before it toggles the menu, GameCamera locks the cursor only while the menu, console
/// and inventory are all hidden, and Minimap turns ZoneSystem location icons into pins once a
/// second.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildUi;
    public List<Piece> m_buildPieces = new List<Piece>();

    public void Awake()
    {
        instance = this;
        m_buildUi = new GameObject("BuildHud");
        m_buildUi.transform.SetParent(transform, false);
        m_buildUi.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateBuild(Player player)
    {
        m_buildPieces = player.m_buildPieces != null ? player.m_buildPieces.m_availablePieces.ToList() : new List<Piece>();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// The message is stored and printed rather than drawn, and icon is ignored, while the game
    /// shows the icon beside the text.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string message = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        m_messages.Add(message);
        System.Console.WriteLine("[" + type + "] " + message);
    }

    /// <summary>
    /// The message shows at once as a top-left message without the icon, whereas the game queues a
    /// separate unlock popup.
    /// </summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description) =>
        ShowMessage(MessageType.TopLeft, topic + ": " + description);
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_craftButton;
    public Container m_currentContainer;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
        var button = new GameObject("Craft");
        button.transform.SetParent(transform, false);
        m_craftButton = button.AddComponent<Button>();
        var tooltip = new GameObject("Tooltip");
        tooltip.transform.SetParent(transform, false);
        tooltip.SetActive(false);
        button.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            else
            {
                m_visible = !m_visible;
            }
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shakeIntensity;
    public bool m_mouseCaptured;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        if (Player.m_localPlayer != null)
        {
            transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        m_mouseCaptured = !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible();
        Cursor.lockState = m_mouseCaptured ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !m_mouseCaptured;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private float m_updateLocationsTimer;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        UpdateLocationPins(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer > 0f || ZoneSystem.instance == null)
        {
            return;
        }
        m_updateLocationsTimer = 1f;
        var icons = new Dictionary<Vector3, string>();
        ZoneSystem.instance.GetLocationIcons(icons);
        foreach (KeyValuePair<Vector3, PinData> pin in m_locationPins.ToList())
        {
            if (!icons.ContainsKey(pin.Key))
            {
                RemovePin(pin.Value);
                m_locationPins.Remove(pin.Key);
            }
        }
        foreach (KeyValuePair<Vector3, string> icon in icons)
        {
            if (m_locationPins.ContainsKey(icon.Key))
            {
                continue;
            }
            Sprite sprite = GetLocationIcon(icon.Value);
            if (sprite != null)
            {
                PinData pin = AddPin(icon.Key, PinType.None, "", false, false);
                pin.m_icon = sprite;
                m_locationPins[icon.Key] = pin;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetLocationIcon(string name) => m_locationIcons.FirstOrDefault(i => i.m_name == name)?.m_icon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Sign : MonoBehaviour, Hoverable, Interactable
{
    public TMPro.TMP_Text m_textWidget;
    public string m_name = "$piece_sign";
    public string m_defaultText = "";
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_text, text);
        }
    }

    public void Update()
    {
        if (m_textWidget != null)
        {
            m_textWidget.text = GetText();
        }
    }

    public string GetHoverText() => Localization.instance.Localize("\"" + GetText() + "\"\n[E] $piece_use");
    public string GetHoverName() => m_name;
    /// <summary>
    /// Interaction always refuses, so the sign's text cannot be edited by interacting, unlike in
    /// the game.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Raven : MonoBehaviour
{
    public bool m_isMunin;
    public GameObject m_visual;
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    public void Awake()
    {
        if (m_audioClips.Length > 0)
        {
            System.Console.WriteLine("[Sound] " + m_audioClips[0].name);
        }
    }
}
