/*
 * Appends Comfort.Hover's text to every bed's hover text while ComfortInfo is active. Any
 * exception is passed to Modules.Fault, and the text stays as the game built it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
[HarmonyPatch]
internal static class ComfortHooks
{
    [HarmonyPostfix, HarmonyPatch(typeof(Bed), "GetHoverText")]
    private static void Hover(Bed __instance, ref string __result)
    {
        if (!Modules.Active("ComfortInfo"))
        {
            return;
        }
        try
        {
            __result += Comfort.Hover(__instance);
        }
        catch (Exception ex)
        {
            Modules.Fault("ComfortInfo", "Hover", ex, null);
        }
    }
}
}
