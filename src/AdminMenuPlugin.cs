/*
 * Checks BepInEx's chainloader for a companion admin-menu plugin under either of two GUIDs and
 * returns the first one found, in array order.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUnified;

internal static class AdminMenuPlugin
{
    internal static readonly string[] Guids = { "welvotra.adminmenu", "local.valheim.adminmenu" };
    internal static PluginInfo Find()
    {
        foreach (string guid in Guids)
            if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)) return info;
        return null;
    }
    internal static bool Present => Find() != null;
}
