/*
 * Runs Harvest.Created for every ItemDrop after its Awake, inside the AreaHarvest module wrapper.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified;

[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class HarvestDropHooks
{
    private static void Postfix(ItemDrop __instance)
        => Modules.Run("AreaHarvest", () => Harvest.Created(__instance));
}
