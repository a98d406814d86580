/*
 * Harmony patches that suspend mouse capture, camera updates, player input and the crosshair while
 * the MenuInput flags are set, and report a text input as visible while Portals.IsOpen or
 * ChestNames.Editing holds. Prefixes that return false skip the patched game method, while
 * postfixes overwrite its result after it has run, so the flags are read again on every call.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified;

[HarmonyPatch]
internal static class MenuInputHooks
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static bool Capture()
    {
        // With the menu closed, the game's own capture logic runs. Otherwise the cursor is freed
        // and returning false skips the original, so it cannot grab the mouse again in the same
        // frame.
        if (!MenuInput.Open) return true;
        MenuInput.FreeCursor();
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    private static bool Camera() => !MenuInput.Blocked;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    private static void Controls(ref bool __result)
    {
        if (MenuInput.Blocked) __result = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    private static void Inventory(ref bool __result)
    {
        if (MenuInput.Blocked) __result = true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static void Crosshair(Hud __instance)
    {
        if (!MenuInput.Open) return;
        // Each Unity object is tested through its bool conversion, which is false for null or
        // destroyed objects. Text is cleared and objects are deactivated only when that changes
        // something, so the game's own crosshair update is overridden every frame without
        // redundant writes.
        if (__instance.m_hoverName && __instance.m_hoverName.text.Length > 0) __instance.m_hoverName.text = "";
        if (__instance.m_crosshair && __instance.m_crosshair.gameObject.activeSelf)
            __instance.m_crosshair.gameObject.SetActive(false);
        if (__instance.m_pieceHealthRoot && __instance.m_pieceHealthRoot.gameObject.activeSelf)
            __instance.m_pieceHealthRoot.gameObject.SetActive(false);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    private static void Typing(ref bool __result)
    {
        if (Portals.IsOpen || ChestNames.Editing) __result = true;
    }
}
