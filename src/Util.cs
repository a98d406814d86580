/*
 * Player and input helpers: checks for a living, non-teleporting local player, whether gameplay
 * input is free of overlays, menus and text fields, and which tool is held.
 */
namespace ValheimUnified;

internal static class Util
{
    internal static bool Local(Player p) => p && p == Player.m_localPlayer && !p.IsDead() && !p.IsTeleporting();

    internal static bool InputAllowed() => !InventoryLayers.Overlay(InventoryGui.instance) && !AdminBridge.AdminPanelOpen && !MenuInput.Blocked && !Portals.IsOpen && Player.m_localPlayer && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting() &&
        (Chat.instance == null || !Chat.instance.HasFocus()) &&
        !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();

    internal static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : "";

    /// <summary>
    /// Cultivator is tested before hoe on the lower-cased prefab name. Any other right-hand item
    /// with build pieces counts as Hammer, and no match gives "".
    /// </summary>
    internal static string Tool(Player p)
    {
        var prefab = Prefab(p?.GetRightItem()).ToLowerInvariant();
        if (prefab.Contains("cultivator")) return "Cultivator";
        if (prefab.Contains("hoe")) return "Hoe";
        if (p?.GetRightItem()?.m_shared.m_buildPieces != null) return "Hammer";
        return "";
    }

    /// <summary>
    /// Reads Tools/&lt;kind&gt;&lt;tool&gt;, so Stamina with a Hoe reads "StaminaHoe". No tool
    /// returns false.
    /// </summary>
    internal static bool ToolFlag(string kind, Player p) => Tool(p) is { Length: > 0 } tool && Settings.Get<bool>("Tools", kind + tool);

    internal static void Message(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, Lang.L(text)); }
}
