/*
 * After every Inventory.Changed call, tells Containers to invalidate its counts.
 */
using HarmonyLib;

namespace ValheimUnified;

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
internal static class InventoryCountHooks
{
    private static void Postfix() => Containers.InvalidateCounts();
}
