// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// The heads-up display, messages, hotbar, tooltips, the pause menu, the camera and the smaller
// windows the plug-in asks about. Awake builds plain uGUI objects where the game loads assets.

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public RectTransform m_pieceHealthRoot;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public RectTransform m_staminaBar2Root;
    public TMP_Text m_staminaText;
    public float m_staminaBarBorderBuffer = 16f;
    public RectTransform m_eitrBarRoot;
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIndicatorRoot;
    public BuildHud m_buildUi;
    /// <summary>The player hid the HUD.</summary>
    public bool m_userHidden;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_rootObject = GuiParts.NewRect("hudroot", transform, 0, 0, 0, 0).gameObject;
        var root = m_rootObject.transform;
        m_hoverName = GuiParts.NewText("HoverName", root, "", 0, -60, 600, 80);
        m_crosshair = GuiParts.NewImage("Crosshair", root, 0, 0, 16, 16);
        m_pieceHealthRoot = GuiParts.NewRect("PieceHealth", root, 0, -30, 120, 12);
        m_pieceHealthRoot.gameObject.SetActive(false);
        m_gpRoot = GuiParts.NewRect("GuardianPower", root, -880, -420, 120, 120);
        m_gpName = GuiParts.NewText("Name", m_gpRoot, "", 0, -50, 160, 24);
        m_gpRoot.gameObject.SetActive(false);
        m_staminaBar2Root = GuiParts.NewRect("StaminaBar2", root, 0, -470, 300, 24);
        var fill = GuiParts.NewImage("bar", m_staminaBar2Root, 0, 0, 300, 24);
        var bar = fill.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill.rectTransform;
        bar.m_width = 300f;
        m_staminaText = GuiParts.NewText("StaminaText", m_staminaBar2Root, "", 0, 0, 300, 24);
        m_eitrBarRoot = GuiParts.NewRect("EitrBar", root, 0, -440, 300, 24);
        m_eitrBarRoot.gameObject.SetActive(false);
        m_shipHudRoot = GuiParts.NewRect("ShipHud", root, 700, -300, 300, 300).gameObject;
        m_shipWindIndicatorRoot = GuiParts.NewRect("WindIndicator", m_shipHudRoot.transform, 0, 0, 160, 160);
        m_shipHudRoot.SetActive(false);
        m_buildUi = GuiParts.NewRect("BuildHud", root, 0, 0, 0, 0).gameObject.AddComponent<BuildHud>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => instance && instance.m_userHidden;

    void Update()
    {
        if (m_rootObject.activeSelf == m_userHidden) m_rootObject.SetActive(!m_userHidden);
        var player = Player.m_localPlayer;
        if (!player) return;
        // The bow draw fraction is passed as 0, and UpdateCrosshair ignores it anyway. The game's
        // crosshair also shows how far the bow is drawn.
        UpdateCrosshair(player, 0f);
        UpdateGuardianPower(player);
        UpdateShipHud(player, Time.deltaTime);
    }

    /// <summary>Shows the crosshair and the hover text of what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player.GetHoverObject();
        string text = hover ? HoverText(hover) : "";
        m_hoverName.text = Localization.instance.Localize(text);
        if (!m_crosshair.gameObject.activeSelf) m_crosshair.gameObject.SetActive(true);
    }

    /// <summary>The text of the first component up from go that offers GetHoverText().</summary>
    static string HoverText(GameObject go)
    {
        foreach (var c in go.GetComponentsInParent<MonoBehaviour>())
        {
            var method = c.GetType().GetMethod("GetHoverText", Type.EmptyTypes);
            if (method != null && method.ReturnType == typeof(string)) return (string)method.Invoke(c, null) ?? "";
        }
        return "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGuardianPower(Player player)
    {
        bool has = player.m_guardianSE != null;
        if (m_gpRoot.gameObject.activeSelf != has) m_gpRoot.gameObject.SetActive(has);
        if (has) m_gpName.text = Localization.instance.Localize(player.m_guardianSE.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShipHud(Player player, float dt)
    {
        // This stub only switches the ship HUD on and off and ignores dt. The game also turns the
        // wind indicator and updates the ship readouts there each frame.
        bool sailing = player.GetControlledShip();
        if (m_shipHudRoot.activeSelf != sailing) m_shipHudRoot.SetActive(sailing);
    }
}

/// <summary>The build menu part of the HUD: the pieces placed lately.</summary>
public class BuildHud : MonoBehaviour
{
    public List<Piece> m_recentPieces = new List<Piece>();

    public void AddRecentPiece(Piece piece)
    {
        m_recentPieces.Remove(piece);
        m_recentPieces.Insert(0, piece);
    }
}

/// <summary>Messages to the player. Every message shown is kept in Shown, in order, for a run to read.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public struct Message
    {
        public MessageType Type;
        public string Text;
        public int Amount;
    }

    public static MessageHud instance { get; private set; }
    public readonly List<Message> Shown = new List<Message>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The message is only recorded and the icon argument is dropped. The game puts messages on
        // screen and shows the icon beside top-left ones.
        Shown.Add(new Message { Type = type, Text = Localization.instance.Localize(text), Amount = amount });
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    public bool m_smoothDrain = true;
    public bool m_smoothFill;
    float value = 1f, maxValue = 1f;

    public void SetValue(float value)
    {
        this.value = value;
        Resize();
    }

    public void SetMaxValue(float value)
    {
        maxValue = value;
        Resize();
    }

    public void SetWidth(float width)
    {
        m_width = width;
        Resize();
    }

    public void SetColor(Color color)
    {
        var image = m_bar ? m_bar.GetComponent<Image>() : null;
        if (image) image.color = color;
    }

    void Resize()
    {
        if (!m_bar) return;
        float fraction = maxValue > 0f ? Math.Min(1f, Math.Max(0f, value / maxValue)) : 0f;
        m_bar.sizeDelta = new Vector2(m_width * fraction, m_bar.sizeDelta.y);
    }
}

/// <summary>The hotbar: one element per column of the inventory's first row, each with a "binding" label.</summary>
public class HotkeyBar : MonoBehaviour
{
    [Serializable]
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public List<ElementData> m_elements = new List<ElementData>();
    public float m_elementSpace = 70f;

    void Awake() => GuiParts.Root(gameObject);

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player) UpdateIcons(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        var inventory = player && !player.IsDead() ? player.GetInventory() : null;
        int width = inventory != null ? inventory.GetWidth() : 0;
        if (m_elements.Count != width)
        {
            foreach (var old in m_elements) if (old.m_go) DestroyImmediate(old.m_go);
            m_elements.Clear();
            for (int x = 0; x < width; x++)
            {
                var go = GuiParts.NewRect("element", transform, x * m_elementSpace, 0, 64, 64).gameObject;
                m_elements.Add(new ElementData
                {
                    m_go = go,
                    m_icon = GuiParts.NewImage("icon", go.transform, 0, 0, 56, 56),
                    m_amount = GuiParts.NewText("amount", go.transform, "", 0, -22, 60, 20),
                });
                GuiParts.NewText("binding", go.transform, x < 8 ? (x + 1).ToString() : "", -22, 22, 20, 20);
            }
        }
        for (int x = 0; x < width; x++)
        {
            var item = inventory.GetItemAt(x, 0);
            var element = m_elements[x];
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }
}

/// <summary>A tooltip source: the topic and text shown when hovered (the stand-in draws no tooltips).</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }

    /// <summary>The stand-in shows no tooltip, so there is none to hide.</summary>
    public static void HideTooltip() { }
}

/// <summary>
/// The pause menu: m_menuDialog holds "MenuEntries" with the buttons Continue, Settings
/// (m_settingsButton), Logout and Exit. Escape opens and closes it.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }

    public GameObject m_root;
    public RectTransform m_menuDialog;
    public Button m_settingsButton;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_root = GuiParts.NewRect("Menu", transform, 0, 0, 0, 0).gameObject;
        m_menuDialog = GuiParts.NewRect("MenuDialog", m_root.transform, 0, 0, 400, 500);
        var entries = GuiParts.NewRect("MenuEntries", m_menuDialog, 0, 0, 360, 400);
        GuiParts.NewButton("Continue", entries, "$menu_continue", 0, 150, 300, 50, Hide);
        m_settingsButton = GuiParts.NewButton("Settings", entries, "$menu_settings", 0, 90, 300, 50, null);
        GuiParts.NewButton("Logout", entries, "$menu_logout", 0, 30, 300, 50, null);
        GuiParts.NewButton("Exit", entries, "$menu_exit", 0, -30, 300, 50, null);
        m_root.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else if (!InventoryGui.IsVisible()) Show();
    }

    public static bool IsVisible() => instance && instance.m_root.activeSelf;

    public void Show()
    {
        m_root.SetActive(true);
        UpdateNavigation();
    }

    public void Hide() => m_root.SetActive(false);

    /// <summary>The stand-in has no gamepad navigation to rebuild.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNavigation() { }
}

/// <summary>The text entry dialog; shown while m_panel is active.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    public GameObject m_panel;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_panel = GuiParts.NewRect("panel", transform, 0, 0, 500, 200).gameObject;
        m_panel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_panel.activeSelf;
}

/// <summary>The trader's window; shown while m_rootPanel is active.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    public GameObject m_rootPanel;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_rootPanel = GuiParts.NewRect("Store", transform, 0, 0, 600, 600).gameObject;
        m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_rootPanel.activeSelf;
}

/// <summary>The game's popup dialogs; shown while m_popup is active.</summary>
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance { get; private set; }
    public GameObject m_popup;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_popup = GuiParts.NewRect("Popup", transform, 0, 0, 500, 300).gameObject;
        m_popup.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_popup.activeSelf;
}

/// <summary>The text reader (runestones, intro); shown while m_root is active.</summary>
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance { get; private set; }
    public GameObject m_root;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        m_root = GuiParts.NewRect("TextViewer", transform, 0, 0, 600, 400).gameObject;
        m_root.SetActive(false);
    }

    public bool IsVisible() => m_root.activeSelf;
}

/// <summary>The start scene (main menu, character selection); exists only outside a game.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The graphics options; none exist until a run sets Instance.</summary>
public class GraphicsSettingsManager
{
    public class GraphicSettings
    {
        public ClutterSystem.Quality m_vegetation = ClutterSystem.Quality.High;
    }

    public static GraphicsSettingsManager Instance { get; set; }
    public GraphicSettings ActiveSettings = new GraphicSettings();
}

/// <summary>
/// The game camera: after each frame it sits at the local player's eye (kept m_minWaterDistance
/// above the water there) and locks the cursor unless a window is open.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_minWaterDistance = 0.3f;

    void Awake()
    {
        instance = this;
        if (!GetComponent<Camera>()) gameObject.AddComponent<Camera>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (!player || !player.m_eye) return;
        var position = player.m_eye.position;
        position.y = Math.Max(position.y, player.m_waterLevel + m_minWaterDistance);
        transform.position = position;
        transform.rotation = player.m_eye.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible() || UnifiedPopup.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
