/*
 * Harmony hooks for the TeleportAnything module. The TeleportTo prefix captures cargo and hands it
 * to the postfix through __state, and the postfix starts the trip only when the teleport returned
 * true. Teleport.Interact sets PortalCargo.dungeon for the length of the call, and the finalizer
 * clears it even if Interact throws.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified;
[HarmonyPatch]
internal static class PortalCargoHooks {
  [HarmonyPrefix][HarmonyPatch(typeof(Player), "TeleportTo")] private static void Capture(Player __instance, Vector3 pos, out CargoTrip __state) =>
    __state = Modules.Try<CargoTrip>("TeleportAnything", () => PortalCargo.Capture(__instance, pos), null);
  [HarmonyPostfix][HarmonyPatch(typeof(Player), "TeleportTo")] private static void Start(bool __result, CargoTrip __state) {
    if (__result) Modules.Run("TeleportAnything", () => PortalCargo.Start(__state)); }
  [HarmonyPrefix][HarmonyPatch(typeof(Teleport), "Interact")] private static void DungeonBegin(Teleport __instance) { PortalCargo.dungeon = __instance; }
  [HarmonyFinalizer][HarmonyPatch(typeof(Teleport), "Interact")] private static System.Exception DungeonEnd(System.Exception __exception) { PortalCargo.dungeon = null; return __exception; }
  [HarmonyPrefix][HarmonyPatch(typeof(Vagon), "DetachAll")]
  private static bool Detach() {
    // While attaching is set, DetachAll is replaced by detaching only the carts attached to that
    // object.
    if (!PortalCargo.attaching) return true;
    Modules.Run("TeleportAnything", () => {
      foreach (Vagon cart in Vagon.m_instances)
        if (cart && cart.m_attachJoin && cart.m_attachJoin.connectedBody && cart.IsAttached(PortalCargo.attaching)) cart.Detach(); });
    return false;
  }
}
